namespace CommandoDrone.States {
    // CutlassDash with a higher damage coefficient.
    public class HardTackle : CutlassDash {
        public const float TackleDamageCoefficient = 3f;
        public const float Cooldown = 6f;

        protected override float AttackDamageCoefficient => TackleDamageCoefficient;
    }
}
