// Stand-in for MonoMod HookGen's `On.` classes (not the real detours): events whose subscribers wrap the game method.
/// Stand-in only: wraps `original` in each subscriber of a hook event, the last subscribed outermost.
internal static class HookChain
{
    public static TOrig Wrap<THook, TOrig>(THook hooks, TOrig original, System.Func<THook, TOrig, TOrig> wrap) where THook : System.Delegate
    {
        foreach (THook hook in hooks?.GetInvocationList() ?? new System.Delegate[0]) original = wrap(hook, original);
        return original;
    }
}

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
            global::HookChain.Wrap(TakeDamageProcess, original, (hook, inner) => (s, d) => hook(inner, s, d))(self, damageInfo);
        }

        /// Stand-in only: as RunTakeDamageProcess, for Heal.
        public static float RunHeal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen, orig_Heal original)
        {
            return global::HookChain.Wrap(Heal, original, (hook, inner) => (s, a, p, n) => hook(inner, s, a, p, n))(self, amount, procChainMask, nonRegen);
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
            global::HookChain.Wrap(OnTakeDamageServer, original, (hook, inner) => (s, r) => hook(inner, s, r))(self, damageReport);
        }

        /// Stand-in only: as RunOnTakeDamageServer, for SetShock.
        public static void RunSetShock(global::RoR2.SetStateOnHurt self, float duration, orig_SetShock original)
        {
            global::HookChain.Wrap(SetShock, original, (hook, inner) => (s, d) => hook(inner, s, d))(self, duration);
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
            global::HookChain.Wrap(OnImpactServer, original, (hook, inner) => (s, p) => hook(inner, s, p))(self, contactPoint);
        }
    }
}
