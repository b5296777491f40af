/*
 * Sets up the referee's kit: a whistle buff that adds flat armor and shows a yellow aura, a
 * stacking yellow-card debuff, red and yellow cards thrown as orbs, an offside flag projectile and
 * a whistle blast effect. Init has to run first, because Card, Taunt and FoulPlay read the statics
 * it fills. Card.Throw hands a CardOrb to OrbManager. When the orb lands it shows the card above
 * the victim, deals damage, raises the global hit events and then runs that card's own effect.
 * FoulPlay counts the damage its body takes on the server and throws red cards once the count
 * reaches the limit, using the same EnemiesNear search that Taunt uses.
 */
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2BepInExPack;
using UnityEngine;
using RoR2BepInExPack.GameAssetPathsBetter;

namespace CommandoDrone;

/// <summary>
/// Sarge Hector, refereeing matches with his whistle, his fouls and his cards.
/// </summary>
internal static class Referee
{
    // ----- tuning --------------------------------------------------------

    public const float WhistleArmor = 100f;
    /// <summary>
    /// FoulPlay counts each damage instance, whatever its size, so the tenth hit taken sets off the
    /// cards.
    /// </summary>
    public const int FoulsForRedCard = 10;
    /// <summary>
    /// Multiplies the attacker's damage stat in Throw, so a body with 12 damage deals 108 with each
    /// red card.
    /// </summary>
    public const float RedCardDamageCoefficient = 9f;
    public const float RedCardDisableDuration = 8f;
    public const float RedCardRange = 40f;
    /// <summary>
    /// This is an upper bound: fewer visible enemies means fewer cards.
    /// </summary>
    public const int RedCardTargets = 4;
    public const float YellowCardDamageMultiplier = 2f;
    /// <summary>
    /// Each of the three stacks doubles one later non-DoT hit and is then used up, so the victim
    /// takes three doubled hits in all.
    /// </summary>
    public const int YellowCardHits = 3;

    /// <summary>
    /// Any stack that no hit uses up wears off after this many seconds.
    /// </summary>
    private const float YellowCardDuration = 10f;
    private const float ThrownCardSize = 1.2f;
    private const float CardShowTime = 2f;
    private const float CardScale = 2f;
    /// <summary>
    /// Metres above the victim's radius, measured from its core.
    /// </summary>
    private const float CardHeight = 3f;
    private const float CardSpinDegreesPerSecond = 180f;
    private const float FlagSize = 2.5f;
    private const float FlagBlastRadius = 1.5f;
    private const float FlagTumbleDegreesPerSecond = 900f;
    private const float AuraSize = 0.75f;

    /// <summary>The whistle's blast radius.</summary>
    internal const float WhistleBlastSize = 15f;

    /// <summary>
    /// The 0.35 alpha keeps the tinted aura see-through.
    /// </summary>
    private static readonly Color AuraYellow = new(1f, 0.85f, 0.1f, 0.35f);

    // ----- assets --------------------------------------------------------

    internal static GameObject Flag;
    internal static GameObject WhistleBlast;
    internal static BuffDef WhistleBuff;
    internal static BuffDef YellowCardDebuff;
    internal static Card RedCard;
    internal static Card YellowCard;

    /// <summary>
    /// The same burst is used for the card impact and the flag's blast.
    /// </summary>
    private static GameObject cardHitEffect;

    internal static void Init()
    {
        WhistleBuff = ScriptableObject.CreateInstance<BuffDef>();
        WhistleBuff.name = "bdCommandoDroneRefereeWhistle";
        WhistleBuff.iconSprite = DroneSurvivor.Load<BuffDef>(RoR2_Base_EnergizedOnEquipmentUse.bdEnergized_asset).iconSprite;
        WhistleBuff.buffColor = new Color(1f, 0.85f, 0.1f);
        // Because the buff does not stack, the HasBuff check below adds the 100 armor once,
        // however often the buff is applied.
        WhistleBuff.canStack = false;
        WhistleBuff.isDebuff = false;
        ContentAddition.AddBuffDef(WhistleBuff);
        // Runs on every stat recalculation and adds the armor only while the buff is present.
        RecalculateStatsAPI.GetStatCoefficients += delegate(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (body.HasBuff(WhistleBuff))
            {
                args.armorAdd += WhistleArmor;
            }
        };

        YellowCardDebuff = ScriptableObject.CreateInstance<BuffDef>();
        YellowCardDebuff.name = "bdCommandoDroneYellowCard";
        YellowCardDebuff.iconSprite = WhistleBuff.iconSprite;
        YellowCardDebuff.buffColor = new Color(1f, 0.9f, 0.1f);
        YellowCardDebuff.canStack = true;
        YellowCardDebuff.isDebuff = true;
        ContentAddition.AddBuffDef(YellowCardDebuff);
        // Wraps damage processing so the damage is doubled before the original method applies it.
        On.RoR2.HealthComponent.TakeDamageProcess += (orig, self, damageInfo) =>
        {
            // DoT ticks are excluded, so they neither get doubled nor use up stacks.
            if (self.body && self.body.HasBuff(YellowCardDebuff) && damageInfo.dotIndex == DotController.DotIndex.None)
            {
                damageInfo.damage *= YellowCardDamageMultiplier;
                // Each qualifying hit removes one stack, the oldest, so three stacks last for
                // exactly three hits.
                self.body.RemoveOldestTimedBuff(YellowCardDebuff);
            }
            // The original is called on every path, so the damage goes through whether or not a
            // stack applied.
            orig(self, damageInfo);
        };

        cardHitEffect = DroneSurvivor.Load<GameObject>(RoR2_Base_Commando.OmniExplosionVFXFMJ_prefab);

        RedCard = new Card("Red Card",
            delegate(CharacterBody victim)
            {
                // Locks all of the victim's skills for RedCardDisableDuration seconds.
                victim.AddTimedBuff(DLC2Content.Buffs.DisableAllSkills, RedCardDisableDuration);
            });
        YellowCard = new Card("Yellow Card",
            delegate(CharacterBody victim)
            {
                // Clearing first means a second card resets the victim to three fresh stacks
                // instead of piling up to six.
                victim.ClearTimedBuffs(YellowCardDebuff);
                for (var i = 0; i < YellowCardHits; i++)
                {
                    victim.AddTimedBuff(YellowCardDebuff, YellowCardDuration);
                }
            });

        // A flag projectile without gravity that tumbles at 900°/s and bursts in a 1.5 m radius
        // with the card-hit effect.
        Flag = GalleyProjectiles.Create("CommandoDroneOffsideFlag", "Offside Flag",
            FlagSize, gravity: false, FlagBlastRadius, cardHitEffect, FlagTumbleDegreesPerSecond);

        // One ramp is shared by the aura tint and the whistle blast.
        var ramp = PlainRamp();
        var aura = PrefabAPI.InstantiateClone(
            DroneSurvivor.Load<GameObject>(RoR2_Base_TeamWarCry.TeamWarCryAura_prefab),
            "CommandoDroneWhistleAura", false);
        RumCask.Tint(aura, AuraYellow, AuraYellow, ramp);
        var effect = aura.GetComponent<TemporaryVisualEffect>();
        (effect.visualTransform ? effect.visualTransform : aura.transform).localScale = Vector3.one * AuraSize;
        effect.visualTransform = null;
        // The aura shows on any body for as long as it has the whistle buff.
        TempVisualEffectAPI.AddTemporaryVisualEffect(aura, (CharacterBody body) => body.HasBuff(WhistleBuff));

        WhistleBlast = RumCask.CreateExplosion("CommandoDroneWhistleBlast", Color.white, new Color(0.85f, 0.85f, 0.85f), ramp);
    }

    /// <summary>
    /// A black-to-white 1D ramp for the burst shader to remap through.
    /// </summary>
    internal static Texture2D PlainRamp()
    {
        // Clamp wrapping pins lookups beyond either end to pure black or pure white.
        var ramp = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (var i = 0; i < 64; i++)
        {
            // Dividing by 63 makes pixel 0 exactly 0 and pixel 63 exactly 1; pixel 32 gets about
            // 0.508, and alpha follows the same value.
            var shade = i / 63f;
            ramp.SetPixel(i, 0, new Color(shade, shade, shade, shade));
        }
        // Without Apply, the SetPixel writes never reach the GPU copy the shader samples.
        ramp.Apply();
        return ramp;
    }

    /// <summary>Turns nearby enemies' attention on a body - the whistle, mostly.</summary>
    internal static void Taunt(CharacterBody body, float radius, float attention)
    {
        // No line of sight is required, so the taunt reaches enemies behind walls.
        foreach (var enemy in EnemiesNear(body, radius, needSight: false))
        {
            var master = enemy.healthComponent.body.master;
            var ai = master ? master.GetComponent<RoR2.CharacterAI.BaseAI>() : null;
            // Enemies without a master or a BaseAI are skipped, so only AI-driven bodies get
            // redirected.
            if (ai)
            {
                // Overwrites the AI's current target with this body and sets its attention to the
                // given value.
                ai.currentEnemy.gameObject = body.gameObject;
                ai.currentEnemy.bestHurtBox = body.mainHurtBox;
                ai.enemyAttention = attention;
            }
        }
    }

    /// <summary>Living enemies' hurtboxes within a distance of a body.</summary>
    internal static IEnumerable<HurtBox> EnemiesNear(CharacterBody body, float range, bool needSight)
    {
        // Searches from the body's core for every team hostile to it, with one hurtbox per entity
        // and no sorting.
        var search = new BullseyeSearch
        {
            searchOrigin = body.corePosition,
            maxDistanceFilter = range,
            teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
            filterByLoS = needSight,
            filterByDistinctEntity = true,
            sortMode = BullseyeSearch.SortMode.None,
        };
        search.RefreshCandidates();
        // The Where is lazy: the alive check runs each time the result is enumerated.
        return search.GetResults().Where(h => h.healthComponent && h.healthComponent.alive);
    }

    // ----- a card: a different buff, and a different way of dealing it -----

    internal sealed class Card
    {
        private readonly GameObject orbEffect;
        private readonly GameObject shownEffect;
        private readonly System.Action<CharacterBody> onHit;

        internal Card(string modelName, System.Action<CharacterBody> onHit)
        {
            // "Red Card" becomes "CommandoDroneRedCard", which serves as the prefix for this
            // card's asset names.
            var name = "CommandoDrone" + modelName.Replace(" ", "");
            this.onHit = onHit;
            orbEffect = CookBuffs.CreateOrbEffect(name + "OrbEffect", modelName, ThrownCardSize);

            // The card shown above the head when it lands.
            var prefab = new GameObject(name + "Effect",
                typeof(EffectComponent), typeof(VFXAttributes), typeof(DestroyOnTimer));
            // The registered prefab is the clone; the temporary source object is destroyed
            // straight away.
            shownEffect = PrefabAPI.InstantiateClone(prefab, name + "Effect", false);
            Object.Destroy(prefab);
            // Always priority keeps the shown card from being culled under VFX limits.
            shownEffect.GetComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
            // The shown card removes itself after CardShowTime seconds.
            shownEffect.GetComponent<DestroyOnTimer>().duration = CardShowTime;

            var model = CustomModel.InstantiateModel(modelName);
            model.transform.localScale *= CardScale;
            model.transform.SetParent(shownEffect.transform, false);
            // Doubled in size and spun about the vertical axis at 180°/s.
            model.AddComponent<RotateObject>().rotationSpeed = new Vector3(0f, CardSpinDegreesPerSecond, 0f);
            // Registration lets EffectManager spawn it by prefab.
            ContentAddition.AddEffect(shownEffect);
        }

        /// <summary>Throws the card at somebody.</summary>
        internal void Throw(CharacterBody thrower, CharacterBody attacker, HurtBox target,
            float damageCoefficient, DamageTypeCombo damageType)
        {
            // Damage and crit are fixed when the card is thrown, so changes to the attacker during
            // the flight do not affect it. The thrower only supplies the start point, and the
            // attacker is credited with the hit.
            OrbManager.instance.AddOrb(new CardOrb
            {
                card = this,
                origin = thrower.corePosition,
                target = target,
                attacker = attacker.gameObject,
                damage = attacker.damage * damageCoefficient,
                crit = attacker.RollCrit(),
                damageType = damageType,
            });
        }

        private sealed class CardOrb : Orb
        {
            private const float Speed = 40f;

            internal Card card;
            internal GameObject attacker;
            internal float damage;
            internal bool crit;
            internal DamageTypeCombo damageType;

            public override void Begin()
            {
                // Flight time is distance / 40, clamped: 8 m gives 0.3 s, 20 m gives 0.5 s and 100
                // m gives 1.5 s, so long throws fly faster.
                duration = Mathf.Clamp(distanceToTarget / Speed, 0.3f, 1.5f);
                // With no target there is no visual; the orb still runs, and OnArrival returns
                // early.
                if (!target)
                {
                    return;
                }
                // genericFloat carries the flight time so the thrown-card visual arrives with the
                // orb.
                var data = new EffectData { origin = origin, genericFloat = duration, scale = 1f };
                data.SetHurtBoxReference(target);
                EffectManager.SpawnEffect(card.orbEffect, data, transmit: true);
            }

            public override void OnArrival()
            {
                // By the time the orb arrives, the target may be gone or dead.
                var health = target ? target.healthComponent : null;
                if (!health || !health.alive)
                {
                    return;  // The card is wasted, like with any other miss.
                }
                var victim = health.body;
                EffectManager.SpawnEffect(card.shownEffect, new EffectData
                {
                    origin = victim.corePosition + Vector3.up * (victim.radius + CardHeight),
                }, transmit: true);
                EffectManager.SimpleEffect(cardHitEffect, victim.corePosition, Quaternion.identity, transmit: true);

                var info = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = attacker,
                    damage = damage,
                    crit = crit,
                    position = victim.corePosition,
                    procCoefficient = 1f,
                    damageType = damageType,
                };
                health.TakeDamage(info);
                // TakeDamage alone does not raise these hit events; calling them lets on-hit
                // effects run as they do for other attacks.
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
                // The card's own effect comes last, after the damage.
                card.onHit(victim);
            }
        }
    }

    // ----- fouls ---------------------------------------------------------

    /// <summary>Counts the hits Hector takes; enough of them gets you a red card.</summary>
    internal sealed class FoulPlay : MonoBehaviour, IOnTakeDamageServerReceiver
    {
        private CharacterBody body;
        private int fouls;

        private void Awake()
        {
            // Cached once, so this component has to live on the CharacterBody's object.
            body = GetComponent<CharacterBody>();
        }

        public void OnTakeDamageServer(DamageReport damageReport)
        {
            // The pre-increment means the tenth hit brings the count to 10 and passes this check.
            if (++fouls < FoulsForRedCard)
            {
                return;
            }
            // Picks visible enemies within 40 m, bosses and champions first (key 0), shuffled
            // within each group by the random key, and takes at most four.
            var targets = EnemiesNear(body, RedCardRange, needSight: true)
                .OrderBy(h => h.healthComponent.body.isBoss || h.healthComponent.body.isChampion ? 0 : 1)
                .ThenBy(_ => Random.value)
                .Take(RedCardTargets).ToArray();
            if (targets.Length == 0)
            {
                // The count stays at or above the limit, so the very next hit tries again.
                return;  // Nobody around to book - the count carries on.
            }
            // The count resets only when at least one card is actually thrown.
            fouls = 0;
            foreach (var target in targets)
            {
                // This body is both thrower and attacker, and each card deals 9× its damage.
                RedCard.Throw(body, body, target, RedCardDamageCoefficient, DamageTypeCombo.GenericSpecial);
            }
        }
    }
}
