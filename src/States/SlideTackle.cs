/*
 * CutlassDash variant that only overrides the attack damage coefficient, setting it to 2.5.
 */
namespace CommandoDrone.States {
  public class SlideTackle : CutlassDash {
    public const float TackleDamageCoefficient = 2.5f;
    public const float Cooldown = 6;
    public const float TriggerRange = 15;

    protected override float AttackDamageCoefficient => TackleDamageCoefficient;
  }
}
