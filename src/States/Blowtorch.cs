using EntityStates.Drone.DroneWeapon;
using RoR2;

namespace CommandoDrone.States
{
	/// <summary>
	/// The drone flamethrower with the stock settings and a higher total damage.
	/// </summary>
	public class Blowtorch : Flamethrower
	{
		public const float TotalDamageCoefficient = 12f;

		/// <summary>
		/// A template instance of the stock flamethrower; its effect, range, duration and tick rate
		/// are copied before base.OnEnter uses them.
		/// </summary>
		private static Flamethrower vanilla;

		public override void OnEnter()
		{
			if (vanilla == null)
			{
				vanilla = (Flamethrower)EntityStateCatalog.InstantiateState(typeof(Flamethrower));
			}

			flamethrowerEffectPrefab = vanilla.flamethrowerEffectPrefab;
			maxDistance = vanilla.maxDistance;
			baseFlamethrowerDuration = vanilla.baseFlamethrowerDuration;
			tickFrequency = vanilla.tickFrequency;
			// Only the total damage differs from the stock flamethrower.
			totalDamageCoefficient = TotalDamageCoefficient;

			base.OnEnter();
		}
	}
}
