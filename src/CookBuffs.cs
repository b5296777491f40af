/*
 * Builds the Cook's seven dishes and the logic that hands them to allies. Init makes each dish
 * through Make, which registers a BuffDef and an orb effect, then hooks stat calculation and
 * server damage so those buffs take effect. Serve runs only on the server and sends one FoodOrb
 * per nearby ally; each orb spawns its visual in Begin and calls Apply on arrival, which adds a
 * timed buff or, for the egg, heals. AutoServe fires the body's secondary skill on the
 * authoritative side when allies are near. Init must run before anything reads Dishes or the
 * private dish fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using RoR2BepInExPack.GameAssetPathsBetter;

namespace CommandoDrone
{
    // The Cook's dish roster: each dish except the egg is a timed buff given to nearby
    // allies on Serve. The egg heals directly instead of granting a buff.
    internal static class CookBuffs
    {
        /// <summary>
        /// Allies compares squared distances, so the real threshold is 50 * 50 = 2500.
        /// </summary>
        internal const float Range = 50f;

        /// <summary>
        /// Passed to HealthComponent.HealFraction, so an ally with 300 max health regains 180.
        /// </summary>
        internal const float HealFraction = 0.6f; // HEAL food: 60% of max health, direct

        /// <summary>
        /// Base burn length in seconds, scaled by proc coefficient: a coefficient of 0.5 gives a 2
        /// second burn.
        /// </summary>
        private const float IgniteDuration = 4f;

        // size of the dish model riding each food orb
        private const float FoodSize = 0.7f;

        /// <summary>
        /// Make gives every dish this duration, but only buff dishes use it, in Apply.
        /// </summary>
        internal const float BuffDuration = 10f;

        /// <summary>
        /// One roster entry, pairing the orb visual with a buff, or with no buff for the egg.
        /// </summary>
        internal sealed class Dish
        {
            internal string name;

            // null for Egg (healing, no buff)
            internal BuffDef buff;
            internal float duration;
            internal GameObject orbEffect;

            /// <summary>
            /// Title and description are null for the egg and are only read when buff tooltips are
            /// written.
            /// </summary>
            internal string title;
            internal string description;
        }

        /// <summary>
        /// Fixed order set by Init; Serve shuffles a copy and never reorders this array.
        /// </summary>
        internal static Dish[] Dishes;
        /// <summary>
        /// The hooks below test for these buffs directly, so the fields must be set before any
        /// stats are recalculated.
        /// </summary>
        private static Dish damage, speed, cooldown, attackSpeed, crit, ignite;

        internal static void Init()
        {
            damage = Make("Pork", new Color(0.9f, 0.30f, 0.20f),
                "Salted Pork", "Increases <style=cIsDamage>damage</style> by <style=cIsDamage>50%</style>.");
            speed = Make("Hardtack", new Color(0.40f, 0.80f, 1.0f),
                "Hardtack", "Increases <style=cIsUtility>movement speed</style> by <style=cIsUtility>35%</style>.");
            attackSpeed = Make("RumBottle", new Color(1.0f, 0.85f, 0.30f),
                "Bottle o' Rum", "Increases <style=cIsDamage>attack speed</style> by <style=cIsDamage>100%</style>.");
            crit = Make("BeerMug", new Color(0.95f, 0.20f, 0.25f),
                "Mug of Beer", "Increases <style=cIsDamage>critical chance</style> by <style=cIsDamage>50%</style> and <style=cIsDamage>critical damage</style> by <style=cIsDamage>50%</style>.");
            // With hasBuff false the buff stays null, which sends the egg down the heal branch in
            // Apply and keeps it out of AddBuffTooltips.
            Dish egg = Make("Egg", Color.white, null, null, hasBuff: false);
            ignite = Make("Pepper", new Color(1.0f, 0.5f, 0.1f),
                "Red Pepper", "Attacks <style=cIsDamage>ignite</style> enemies on hit.");
            cooldown = Make("Porridge", new Color(0.65f, 0.45f, 0.25f),
                "Porridge", "Reduces <style=cIsUtility>skill cooldowns</style> by <style=cIsUtility>50%</style>.");

            Dishes = new[] { damage, speed, attackSpeed, crit, egg, ignite, cooldown };

            // buff tooltips are bound by token once the game has loaded and again on
            // language change
            RoR2Application.onLoad += AddBuffTooltips;
            Language.onCurrentLanguageChanged += AddBuffTooltips;

            // Most bonuses are additive multipliers that sum with other sources; the cooldown one
            // multiplies, so two halving sources give 0.25. The crit bonus is percentage points.
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                if (body.HasBuff(damage.buff)) { args.damageMultAdd += 0.5f; }
                if (body.HasBuff(speed.buff)) { args.moveSpeedMultAdd += 0.35f; }
                if (body.HasBuff(cooldown.buff)) { args.allSkills.cooldownMultiplier *= 0.5f; }
                if (body.HasBuff(attackSpeed.buff)) { args.attackSpeedMultAdd += 1f; }
                if (body.HasBuff(crit.buff)) { args.critAdd += 50; args.critDamageMultAdd += 0.5f; }
            };

            // Pepper: every hit with a proc coefficient that is not itself a DoT ignites
            // the victim, the burn scaled by the proc coefficient
            GlobalEventManager.onServerDamageDealt += report =>
            {
                DamageInfo info = report.damageInfo;
                // Burn ticks carry a DoT index, so they fail this test and cannot trigger new
                // burns themselves.
                if (report.attackerBody && report.victim && report.attackerBody.HasBuff(ignite.buff)
                    && info.procCoefficient > 0f && info.dotIndex == DotController.DotIndex.None)
                {
                    InflictDotInfo dot = new()
                    {
                        victimObject = report.victim.gameObject,
                        attackerObject = report.attacker,
                        dotIndex = DotController.DotIndex.Burn,
                        duration = IgniteDuration * info.procCoefficient,
                        damageMultiplier = 1f
                    };
                    DotController.InflictDot(ref dot);
                }
            };
        }

        /// <summary>
        /// Writes each buff's title and description under tokens built from its name, such as
        /// "LG_TOKEN_NAME_bdCookHectorPork". Does nothing while no language is loaded.
        /// </summary>
        private static void AddBuffTooltips()
        {
            Language current = Language.currentLanguage;
            if (current == null)
            {
                return;
            }
            // Unity's object truth test skips the egg, whose buff is null.
            foreach (Dish dish in Dishes.Where(d => d.buff))
            {
                current.SetStringByToken("LG_TOKEN_NAME_" + dish.buff.name, dish.title);
                current.SetStringByToken("LG_TOKEN_DESCRIPTION_" + dish.buff.name, dish.description);
            }
        }

        /// <summary>
        /// Every dish gets an orb effect, but only buff dishes create and register a BuffDef. All
        /// asset names come from the food key: "Pork" gives buff "bdCookHectorPork", effect
        /// "CookHectorPorkOrbEffect", model "Food Pork" and icon "texBuffHectorPork".
        /// </summary>
        private static Dish Make(string food, Color color, string title, string description, bool hasBuff = true)
        {
            Dish dish = new()
            {
                name = food,
                duration = BuffDuration,
                orbEffect = CreateOrbEffect("CookHector" + food + "OrbEffect", "Food " + food, FoodSize),
                title = title,
                description = description,
            };
            if (!hasBuff)
            {
                return dish;
            }

            dish.buff = ScriptableObject.CreateInstance<BuffDef>();
            dish.buff.name = "bdCookHector" + food;
            dish.buff.buffColor = color;
            // Non-stacking, so a second serve of the same dish never adds a second stack.
            dish.buff.canStack = false;
            dish.buff.isDebuff = false;
            Texture2D icon = CustomModel.LoadTexture("texBuffHector" + food);
            // If the texture does not load, the buff keeps no icon sprite.
            if (icon)
            {
                // The sprite covers the whole texture, with a centred pivot.
                dish.buff.iconSprite = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f));
            }

            ContentAddition.AddBuffDef(dish.buff);
            return dish;
        }

        // vanilla caffeinator orb effect with its can hidden and the dish model attached, scaled to `size`
        internal static GameObject CreateOrbEffect(string name, string modelName, float size)
        {
            GameObject effect = PrefabAPI.InstantiateClone(DroneSurvivor.Load<GameObject>(RoR2_DLC1_VendingMachine.VendingMachineOrbEffect_prefab), name, false);

            // The true argument includes inactive children, so hidden can meshes are found too.
            Renderer[] cans = effect.GetComponentsInChildren<Renderer>(true)
                .Where(r => r is MeshRenderer or SkinnedMeshRenderer)
                .ToArray();
            Transform parent = cans.Length > 0 ? cans[0].transform : effect.transform; // the dish rides the can's transform when there is one
            if (cans.Length == 0)
            {
                CommandoDronePlugin.Log.LogWarning("Caffeinator orb effect has no can renderer; the dish rides the effect root");
            }

            foreach (Renderer can in cans)
            {
                // Hiding every can renderer leaves the dish as the only visible model.
                can.enabled = false;
            }

            Transform dish = CustomModel.InstantiateModel(modelName).transform;
            dish.SetParent(parent, false);
            Vector3 parentScale = parent.lossyScale;
            // Cancels the parent's world scale so the dish ends up about `size` world units: with
            // a parent scale of 2, the local scale is 0.35, giving 0.7. The 0.0001 floor stops
            // division by zero.
            dish.localScale = Vector3.one * (size / Mathf.Max(parentScale.x, parentScale.y, parentScale.z, 0.0001f));

            // Registering the effect lets EffectManager spawn it by reference over the network.
            ContentAddition.AddEffect(effect);
            return effect;
        }

        // nearby allies of cook's team (alive, in range)
        private static IEnumerable<CharacterBody> Allies(CharacterBody cook)
        {
            // Excludes the cook itself, dead bodies and bodies without a main hurt box, since an
            // orb needs a hurt box to target. The query is lazy and reruns on each enumeration.
            return TeamComponent.GetTeamMembers(cook.teamComponent.teamIndex)
                .Select(t => t.body)
                .Where(b => b && b != cook && b.healthComponent && b.healthComponent.alive && b.mainHurtBox
                    && (b.corePosition - cook.corePosition).sqrMagnitude <= Range * Range);
        }

        // Server-only: a food orb per nearby ally, each carrying a dish from a shuffled roster.
        // Returns the ally count.
        internal static int Serve(CharacterBody cook)
        {
            // Clients get 0 and spawn nothing, because orbs and buffs are handled on the server.
            if (!NetworkServer.active)
            {
                return 0;
            }
            CharacterBody[] allies = Allies(cook).ToArray();
            // Shuffling with random sort keys builds a new array, so Dishes keeps its order.
            Dish[] dishes = Dishes.OrderBy(_ => Random.value).ToArray();
            for (int i = 0; i < allies.Length; i++)
            {
                // The modulo wraps the roster: up to seven allies get distinct dishes, and an
                // eighth gets dishes[0] again.
                OrbManager.instance.AddOrb(new FoodOrb { origin = cook.corePosition, target = allies[i].mainHurtBox, dish = dishes[i % dishes.Length] });
            }
            return allies.Length;
        }

        // buff dishes add a timed buff; the egg heals a fraction of max health directly
        private static void Apply(CharacterBody ally, Dish dish)
        {
            // The ally may die or be destroyed while the orb is in flight.
            if (!ally || !ally.healthComponent || !ally.healthComponent.alive)
            {
                return;
            }

            if (dish.buff)
            {
                ally.AddTimedBuff(dish.buff, dish.duration);
            }
            else
            {
                // The default proc chain mask means the heal carries no proc history.
                ally.healthComponent.HealFraction(HealFraction, default);
            }
        }

        private sealed class FoodOrb : Orb
        {
            internal Dish dish;
            private const float Speed = 25f;

            public override void Begin()
            {
                // Flight time is distance / 25, clamped: 10 units gives 0.4, raised to 0.6; 30
                // gives 1.2; 100 gives 4, capped at 2.
                duration = Mathf.Clamp(distanceToTarget / Speed, 0.6f, 2f);
                // Without a target, no visual is spawned, but the orb still runs for its duration,
                // and OnArrival checks the target again.
                if (!target)
                {
                    return;
                }

                EffectData data = new()
                {
                    origin = origin,
                    genericFloat = duration,
                    scale = 1f,
                };
                data.SetHurtBoxReference(target);
                // The true argument sends the effect to clients as well.
                EffectManager.SpawnEffect(dish.orbEffect, data, true);
            }

            public override void OnArrival()
            {
                if (target && target.healthComponent)
                {
                    Apply(target.healthComponent.body, dish);
                }
            }
        }

        // Automatic serving: the authority fires the secondary skill whenever it is ready,
        // allies are within Range and at least MinInterval has passed since the last serve
        internal sealed class AutoServe : MonoBehaviour
        {
            private const float MinInterval = 10f;

            private CharacterBody body;
            /// <summary>
            /// Starts at 0, so the first serve may happen as soon as the other conditions hold.
            /// </summary>
            private float nextServe;

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
            }

            private void FixedUpdate()
            {
                // Without a skill locator the skill is null and the checks below return early.
                GenericSkill skill = body.skillLocator ? body.skillLocator.secondary : null;
                // The cheap checks run first, so the ally scan only runs once the skill is ready
                // and the interval has passed.
                if (!body.hasEffectiveAuthority || !skill || Time.fixedTime < nextServe || !skill.IsReady()
                    || !Allies(body).Any())
                {
                    return;
                }
                // The interval only restarts when the skill actually fired, so a failed attempt is
                // retried on the next fixed step.
                if (skill.ExecuteIfReady())
                {
                    nextServe = Time.fixedTime + MinInterval;
                }
            }
        }
    }
}
