using RoR2;
using UnityEngine;

namespace CommandoDrone.States {
    // FireGunBurst with twice the shots, aim held near the plane's nose.
    public class FirePlaneBurst : FireGunBurst {
        public const int Multiplier = 2;

        protected override int BurstMultiplier => Multiplier;
        // Aim clamped to within GunSwivel degrees of the nose.
        protected override Vector3 AimDirection(Vector3 aim) => Vector3.RotateTowards(transform.forward, aim, PlaneFlyState.GunSwivel * Mathf.Deg2Rad, 0f);
    }
}
