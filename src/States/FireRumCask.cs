using RoR2;
using UnityEngine;

namespace CommandoDrone.States {
    // Lobs a rum cask along FireJunkBall's arc, slower and with its own damage type.
    public class FireRumCask : FireJunkBall {
        public const float RumDamageCoefficient = 1.5f;
        protected override GameObject Projectile => RumCask.Prefab;
        protected override float Damage => RumDamageCoefficient;
        /// <summary>
        /// At a lower horizontal speed than the junk, each arc takes longer and so flies higher to
        /// cover the same distance.
        /// </summary>
        protected override float HorizontalSpeed => 28f;
        /// <summary>
        /// Raw damage type value, used as written.
        /// </summary>
        protected override DamageTypeCombo DamageType => new DamageTypeCombo((RoR2.DamageType)16384, DamageTypeExtended.Generic, DamageSource.Primary);
    }
}
