// Stand-in for MonoMod HookGen's `On.` classes (not the real detours): events whose subscribers wrap the game method.
namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess;

        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public static event hook_Heal Heal;

        /// Stand-in only: runs the hooks (last subscribed outermost), the innermost `orig` being `original`.
        public static void RunTakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamageProcess original)
        {
            var next = original;
            foreach (hook_TakeDamageProcess hook in TakeDamageProcess?.GetInvocationList() ?? new System.Delegate[0])
            {
                var inner = next;
                next = (s, d) => hook(inner, s, d);
            }
            next(self, damageInfo);
        }

        /// Stand-in only: as RunTakeDamageProcess, for Heal.
        public static float RunHeal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen, orig_Heal original)
        {
            var next = original;
            foreach (hook_Heal hook in Heal?.GetInvocationList() ?? new System.Delegate[0])
            {
                var inner = next;
                next = (s, a, p, n) => hook(inner, s, a, p, n);
            }
            return next(self, amount, procChainMask, nonRegen);
        }
    }

    public static class SetStateOnHurt
    {
        public delegate void orig_OnTakeDamageServer(global::RoR2.SetStateOnHurt self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnTakeDamageServer(orig_OnTakeDamageServer orig, global::RoR2.SetStateOnHurt self, global::RoR2.DamageReport damageReport);
        public static event hook_OnTakeDamageServer OnTakeDamageServer;

        public delegate void orig_SetShock(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetShock(orig_SetShock orig, global::RoR2.SetStateOnHurt self, float duration);
        public static event hook_SetShock SetShock;

        /// Stand-in only: runs the hooks (last subscribed outermost), the innermost `orig` being `original`.
        public static void RunOnTakeDamageServer(global::RoR2.SetStateOnHurt self, global::RoR2.DamageReport damageReport, orig_OnTakeDamageServer original)
        {
            var next = original;
            foreach (hook_OnTakeDamageServer hook in OnTakeDamageServer?.GetInvocationList() ?? new System.Delegate[0])
            {
                var inner = next;
                next = (s, r) => hook(inner, s, r);
            }
            next(self, damageReport);
        }

        /// Stand-in only: as RunOnTakeDamageServer, for SetShock.
        public static void RunSetShock(global::RoR2.SetStateOnHurt self, float duration, orig_SetShock original)
        {
            var next = original;
            foreach (hook_SetShock hook in SetShock?.GetInvocationList() ?? new System.Delegate[0])
            {
                var inner = next;
                next = (s, d) => hook(inner, s, d);
            }
            next(self, duration);
        }
    }
}

namespace On.EntityStates.Drone
{
    public static class DeathState
    {
        public delegate void orig_OnImpactServer(global::EntityStates.Drone.DeathState self, UnityEngine.Vector3 contactPoint);
        public delegate void hook_OnImpactServer(orig_OnImpactServer orig, global::EntityStates.Drone.DeathState self, UnityEngine.Vector3 contactPoint);
        public static event hook_OnImpactServer OnImpactServer;

        /// Stand-in only: runs the hooks (last subscribed outermost), the innermost `orig` being `original`.
        public static void RunOnImpactServer(global::EntityStates.Drone.DeathState self, UnityEngine.Vector3 contactPoint, orig_OnImpactServer original)
        {
            var next = original;
            foreach (hook_OnImpactServer hook in OnImpactServer?.GetInvocationList() ?? new System.Delegate[0])
            {
                var inner = next;
                next = (s, p) => hook(inner, s, p);
            }
            next(self, contactPoint);
        }
    }
}
