using EntityStates.Captain.Weapon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace CommandoDrone.States {
    // Fires the Captain's taser projectile; shocks dealt by this body last ShockDuration instead of the vanilla five seconds.
    public class FireStunShot : FireFlintlock {
        public const float StunDamageCoefficient = 1.5f;
        public const float ShockDuration = 2f;
        private const float VanillaShockDuration = 5f;
        // Same muzzle as the flintlock's shot.
        private const string MuzzleName = "Muzzle";

        protected override float Damage => StunDamageCoefficient;

        // Shortens shocks dealt by this body.
        internal static void Init() {
            // SetShock has no attacker parameter, so OnTakeDamageServer flags the hits that come from this body.
            On.RoR2.SetStateOnHurt.OnTakeDamageServer += (orig, self, damageReport) => {
                // Only hits from the drone body's prefab are flagged; any other attacker leaves
                // the flag false.
                hardhatHit = damageReport.attackerBody && damageReport.attackerBody.bodyIndex == BodyCatalog.FindBodyIndex(DroneSurvivor.BodyPrefab);
                // The finally clears the flag even if orig throws, so it never carries over into
                // unrelated SetShock calls.
                try { orig(self, damageReport); } finally { hardhatHit = false; }
            };
            // Scales the duration instead of replacing it; e.g. 5 s times 2/5 gives 2 s, and other
            // lengths scale the same way.
            On.RoR2.SetStateOnHurt.SetShock += (orig, self, duration) => orig(self, hardhatHit ? duration * (ShockDuration / VanillaShockDuration) : duration);
        }

        private static bool hardhatHit;

        protected override void Fire() {
            Util.PlaySound(FireTazer.attackString, gameObject);
            if (FireTazer.muzzleflashEffectPrefab)
                EffectManager.SimpleMuzzleFlash(FireTazer.muzzleflashEffectPrefab, gameObject, MuzzleName, false);

            if (!isAuthority)
                return;

            Ray aimRay = GetAimRay();
            Transform muzzle = FindModelChild(MuzzleName);
            // The speed and damage type are left at the FireProjectileInfo defaults.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                projectilePrefab = FireTazer.projectilePrefab,
                position = muzzle ? muzzle.position : aimRay.origin,
                rotation = Util.QuaternionSafeLookRotation(aimRay.direction),
                owner = gameObject,
                damage = damageStat * Damage,
                force = FireTazer.force,
                crit = RollCrit(),
            });
        }
    }
}
