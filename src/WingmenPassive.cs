/*
 * Builds the wingman drones at load time and runs each player's crew during play. Init creates,
 * for each kind index, a cloned body, master, DroneDef, loadout pick and wreck body, stores them
 * in parallel static arrays, and installs hooks on body start and on a drone's crash impact. On
 * the server, a WingmenPassive component goes on the master of a player whose body is one of three
 * survivor prefabs. It reads that player's Drone1 and Drone2 loadout rows, summons the matching
 * drones and mirrors the owner's items onto them. Each fixed tick it heals wrecks back into live
 * drones, revives missing ones after RepairTime, steps the soccer ball and applies the coach's
 * current play to the team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using GameAssetPathsBetter = RoR2BepInExPack.GameAssetPathsBetter;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace CommandoDrone
{
    // Summons the wingmen picked in the owner's drone loadout rows. They follow their owner,
    // share the owner's items, turn into wrecks when destroyed and are repaired within 30 seconds.
    internal sealed class WingmenPassive : MonoBehaviour
    {
        /// <summary>
        /// Used twice: a wreck heals fullHealth / RepairTime per second, so from 1 HP it is back to
        /// full in about 30 seconds, and a slot with no body at all is revived beside the owner
        /// once its timer reaches this value.
        /// </summary>
        public const float RepairTime = 30f;
        /// <summary>
        /// The display names below are registered as language strings. SamName, WillName,
        /// GalleyName, SoccerName and RefereeName are also passed to CustomModel.Apply as the model
        /// name, so renaming one of them changes that lookup as well.
        /// </summary>
        public const string GunnerName = "Pvt. P4RTS";
        public const string JunkName = "Sgt. SCRAP-SPER";
        public const string PlaneName = "Lt. W1NG-NUT";
        public const string CookName = "Cook Hector";
        public const string TwinsName = "The Scallywag Twins";
        public const string GalleyName = "Galley de Ruyter";
        // Per second.
        public const float GalleyMoveSpeed = 14f;
        /// <summary>
        /// Passed as the scale to CustomModel.Apply, for the galley body only.
        /// </summary>
        private const float GalleyScale = 2f;
        public const string SamName = "Scallywag Sam";
        public const string WillName = "Scallywag Will";
        /// <summary>
        /// Not shown to players as a drone name: it is the model name both soccer bodies are built
        /// from, while their names come from DronaldoName and DrooneyName.
        /// </summary>
        public const string SoccerName = "Soccer Drone";
        public const string DronaldoName = "Cristiano Dronaldo";
        public const string DrooneyName = "Wayne Drooney";
        public const string RefereeName = "Referee Drone";
        public const string BoxerName = "R0CK-Y";
        // Per second.
        public const float PlaneMoveSpeed = 26f;
        // Indices into the parallel arrays below.
        private const int GunnerKind = 0;
        private const int JunkKind = 1;
        private const int PlaneKind = 2;
        private const int CookKind = 3;
        private const int SamKind = 4;
        private const int WillKind = 5;
        private const int GalleyKind = 6;
        private const int SoccerKind = 7;
        private const int RefereeKind = 8;
        private const int BoxerKind = 9;
        /// <summary>
        /// SamKind, WillKind and DrooneyKind have skill defs but are not offered as picks anywhere
        /// in this file; OnOwnerBodyStart reaches them through the twins pick and the soccer pick,
        /// each of which expands into two kinds.
        /// </summary>
        private const int DrooneyKind = 10;

        /// <summary>
        /// Indexed by kind and filled once by Init. Each array has originalBodyKeys.Length entries,
        /// and the kind constants must stay in step with the order of originalBodyKeys and with the
        /// order of the master initializer in Init.
        /// </summary>
        private static GameObject[] wingmanMasterPrefabs;
        private static GameObject[] wingmanBodyPrefabs;
        /// <summary>
        /// Built last in Init from the finished live bodies; IsWreck matches bodies against these
        /// by body index.
        /// </summary>
        private static GameObject[] wreckBodyPrefabs;
        /// <summary>
        /// Asset key of the vanilla body each kind is cloned from, also used by
        /// RegisterWithDroneSystems to tell the drone combiner which vanilla body each wingman
        /// counts as.
        /// </summary>
        private static string[] originalBodyKeys;
        private static DroneDef[] wingmanDroneDefs;
        /// <summary>
        /// Loadout picks, compared by reference in OnOwnerBodyStart to turn a chosen row back into
        /// its kind index.
        /// </summary>
        private static SkillDef[] wingmanSkillDefs;
        /// <summary>
        /// Shared pick standing for both SamKind and WillKind; it has no kind of its own and no
        /// entry in the arrays.
        /// </summary>
        private static SkillDef twinsPick;

        /// <summary>
        /// Set on every cloned master in CreateWingmanMaster; SetupBoxerDrone then raises the
        /// boxer's to BoxerAttentionDuration.
        /// </summary>
        private const float EnemyAttentionDuration = 2f;
        private const float BoxerAttentionDuration = 15f;

        /// <summary>
        /// Distances in metres for the LeashToLeader and ChaseEnemy drivers. ApplyPlayToDrone
        /// switches between them when the coach changes play, so a drone heads back to its leader
        /// once farther than 60 m with no play, 120 m on offence and 20 m on defence.
        /// </summary>
        private const float NormalLeash = 60f;
        private const float OffensiveLeash = 120f;
        private const float DefensiveLeash = 20f;
        private const float NormalChase = 90f;

        // How often the owner's play reaches out to his crew.
        private const float PlayTick = 0.5f;

        /// <summary>
        /// One slot per entry of kinds, with repairTimers the same length; all three stay null
        /// until the owner's body first starts. A slot is null when summoning failed, and otherwise
        /// keeps the same master across deaths because destroyOnBodyDeath is turned off.
        /// </summary>
        private CharacterMaster[] drones;
        /// <summary>
        /// Kind index of each slot, fixed when the component first sees an owner body; later
        /// loadout changes are not read again.
        /// </summary>
        private int[] kinds;
        /// <summary>
        /// Seconds a slot has gone with no body at all; reset whenever the slot has a live body or
        /// is revived.
        /// </summary>
        private float[] repairTimers;
        private CharacterMaster master;
        /// <summary>
        /// Re-entry guard: giving or removing items on a drone fires that drone's
        /// onInventoryChanged, which is also subscribed to SyncInventories.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// At most one ball per owner, created once a soccer drone is alive and destroyed along
        /// with this component.
        /// </summary>
        private SoccerBall ball;
        /// <summary>
        /// Current coach play; the enum's default value means no play, and StepPlay does nothing
        /// while it holds.
        /// </summary>
        private CoachSurvivor.Play play;
        /// <summary>
        /// Fixed time at which StepPlay next hands out buffs; SetPlay sets it to zero so a new play
        /// takes effect on the very next tick.
        /// </summary>
        private float nextPlayTick;

        /// <summary>
        /// Pick lists for other survivors' drone rows. Both read ExperimentalContent on each access
        /// and build a new array, and both need Init to have filled wingmanSkillDefs and twinsPick
        /// first. The galley and the boxer are listed only while experimental content is on.
        /// </summary>
        internal static SkillDef[] CrewPicks => CommandoDronePlugin.ExperimentalContent.Value
            ? new[] { wingmanSkillDefs[CookKind], twinsPick, wingmanSkillDefs[GalleyKind] }
            : new[] { wingmanSkillDefs[CookKind], twinsPick };
        /// <summary>
        /// The soccer pick here stands for two drones, SoccerKind and DrooneyKind, as expanded in
        /// OnOwnerBodyStart.
        /// </summary>
        internal static SkillDef[] CoachPicks => CommandoDronePlugin.ExperimentalContent.Value
            ? new[] { wingmanSkillDefs[SoccerKind], wingmanSkillDefs[RefereeKind], wingmanSkillDefs[BoxerKind] }
            : new[] { wingmanSkillDefs[SoccerKind], wingmanSkillDefs[RefereeKind] };

        /// <summary>
        /// Runs once at plugin load, and its order matters: arrays are sized from originalBodyKeys,
        /// masters are created (which fills the body, DroneDef and skill arrays), each body and
        /// master is then customised, and wreck bodies are cloned last from the customised live
        /// bodies. Work needing body indices waits for RoR2Application.onLoad.
        /// </summary>
        internal static void Init()
        {
            // One entry per kind, in kind order. Only kind 8 clones Drone2Body, matching the
            // Drone2 master and DroneDef it is given below; the rest use Drone1 or the junk drone.
            originalBodyKeys = new[]
            {
                GameAssetPathsBetter.RoR2_Base_Drones.Drone1Body_prefab,
                GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDroneBody_prefab,
                GameAssetPathsBetter.RoR2_Base_Drones.Drone1Body_prefab,
                GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDroneBody_prefab,
                GameAssetPathsBetter.RoR2_Base_Drones.Drone1Body_prefab,
                GameAssetPathsBetter.RoR2_Base_Drones.Drone1Body_prefab,
                GameAssetPathsBetter.RoR2_Base_Drones.Drone1Body_prefab,
                GameAssetPathsBetter.RoR2_Base_Drones.Drone1Body_prefab,
                GameAssetPathsBetter.RoR2_Base_Drones.Drone2Body_prefab,
                GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDroneBody_prefab,
                GameAssetPathsBetter.RoR2_Base_Drones.Drone1Body_prefab,
            };
            // Description shared by both soccer drones. A format such as :0% prints a coefficient
            // of 1.5 as 150%.
            var coachIntro =
                $"{DronaldoName} and {DrooneyName}, a pair of drones on one pick. They slide tackle enemies for " +
                $"<style=cIsDamage>{States.SlideTackle.TackleDamageCoefficient:0%} damage</style>, " +
                $"and pass a ball around, storing <style=cIsDamage>{SoccerBall.DamagePerPass:0%} damage</style> per pass. " +
                $"At <style=cIsDamage>{SoccerBall.FullDamage:0%}</style> the ball is shot at the healthiest enemy in sight within {SoccerBall.ShotRange}m. " +
                $"Every drone over 2 adds <style=cIsUtility>{SoccerBall.ExtraDroneSpeed:0%} ball speed</style> " +
                $"and <style=cIsDamage>{SoccerBall.ExtraDroneDamage:0%} shot damage</style>.";
            // Lore text shared by both soccer drones.
            var coachLore =
                "Order: \"Ballon D'rone\" Winners (x2)\n" +
                "Tracking Number: 07*********\n" +
                "Estimated Delivery: Before the transfer window closes\n" +
                "Shipping Method: Fragile (the Egos)\n" +
                "Shipping Address: Touchline, Petrichor V\n\n" +
                $"Coach,\n\n" +
                $"As requested, I've sent you Ballon D'rone winner {DronaldoName}, bringing the flair, skill moves and footballing swagger us humans can only dream of. Alongside him comes the hard-working and often angry {DrooneyName}, who will run through a Stone Titan if you point him at one. He has, actually. Twice.\n\n" +
                "I'm told the crowd out there is mostly Lemurians. These two will rile them up, or kill them. Possibly both, in that order.\n\n" +
                "The fee was paid in Lunar Coins. Please don't ask where they came from.";

            // Sized before the master initializer runs, because CreateWingmanMaster writes the
            // body, DroneDef and skill into these arrays at its kind index.
            wingmanBodyPrefabs = new GameObject[originalBodyKeys.Length];
            wingmanDroneDefs = new DroneDef[originalBodyKeys.Length];
            wingmanSkillDefs = new SkillDef[originalBodyKeys.Length];
            // Each element's position must equal the kind it passes, since wingmanMasterPrefabs is
            // later indexed by kind while the other arrays are filled through the kind argument.
            // Kinds called without a lore argument register no _LORE token.
            wingmanMasterPrefabs = new[]
            {
                CreateWingmanMaster(GunnerKind, GameAssetPathsBetter.RoR2_Base_Drones.Drone1Master_prefab, GameAssetPathsBetter.RoR2_Base_Drones.Drone1_asset,
                    "CommandoDroneGunnerWingman", "WINGMAN_GUNNER", GunnerName, "texIconPvtP4RTS",
                    $"Fires bursts from its swivelling gun, and a piercing sniper shot for <style=cIsDamage>{States.FireSniperShot.DamageCoefficient:0%} damage</style> every 8 seconds.",
                    "\"Why did you bolt a monocle to it?\"\n\n\"It was the only optic I could salvage. It seems to like it, though.\"\n\n\"And the rifle?\"\n\n\"Same story. Half of this thing used to be something else.\""),
                CreateWingmanMaster(JunkKind, GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDroneMaster_prefab, GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDrone_asset,
                    "CommandoDroneJunkWingman", "WINGMAN_JUNK", JunkName, "texIconB3RN13",
                    $"Lobs a ball of junk for <style=cIsDamage>{States.FireJunkBall.DamageCoefficient:0%} damage</style> every 5 seconds, and flies Bombing Runs over enemies, " +
                    $"dropping <style=cIsDamage>10 bombs</style> for <style=cIsDamage>{States.BombDash.BombDamageCoefficient:0%} damage</style> each.",
                    "\"That one still rattles when it flies.\"\n\n\"It's carrying half the scrapyard. Every piece it picks up, it throws back at something.\"\n\n\"Did you teach it that?\"\n\n\"No. It figured that out on its own.\""),
                CreateWingmanMaster(PlaneKind, GameAssetPathsBetter.RoR2_Base_Drones.Drone1Master_prefab, GameAssetPathsBetter.RoR2_Base_Drones.Drone1_asset,
                    "CommandoDronePlaneWingman", "WINGMAN_PLANE", PlaneName, "texIconPlaneWingman",
                    $"Swoops in on enemies, firing bursts from its nose gun and twin rockets for " +
                    $"<style=cIsDamage>2x{States.FireTwinRockets.DamageCoefficient:0%} damage</style>, then hits the Afterburner for " +
                    $"<style=cIsUtility>+100% movement speed</style>."),
                CreateWingmanMaster(CookKind, GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDroneMaster_prefab, GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDrone_asset,
                    "CaptainArghHatCookWingman", "WINGMAN_COOK", CookName, "texIconCookHector",
                    $"Lobs casks of rum for <style=cIsDamage>{States.FireRumCask.RumDamageCoefficient:0%} damage</style> that <style=cIsDamage>weaken</style> enemies, and every 18 seconds " +
                    $"cooks up a different dish for each ally within 50m.",
                    "Rum, beer, porridge or salted pork, Cook Hector makes it all! How, you ask, does a drone make food out of nothing on an alien planet?\n\nYou do NOT want to know."),
                CreateWingmanMaster(SamKind, GameAssetPathsBetter.RoR2_Base_Drones.Drone1Master_prefab, GameAssetPathsBetter.RoR2_Base_Drones.Drone1_asset,
                    "CaptainArghHatSamWingman", "WINGMAN_SAM", SamName, "texIconScallywagSam",
                    $"Gets up close and blasts enemies with his blunderbuss for " +
                    $"<style=cIsDamage>8x{States.FireBlunderbuss.DamageCoefficient:0%} damage</style>, " +
                    "knocking himself back with every shot.",
                    "\"Why are there two of them?\"\n\n\"The captain asked for one deckhand. The fabricator misheard.\"\n\n\"And the hats?\"\n\n\"They fought over the hats.\""),
                CreateWingmanMaster(WillKind, GameAssetPathsBetter.RoR2_Base_Drones.Drone1Master_prefab, GameAssetPathsBetter.RoR2_Base_Drones.Drone1_asset,
                    "CaptainArghHatWillWingman", "WINGMAN_WILL", WillName, "texIconScallywagWill",
                    $"Charges into melee, lunging in with his cutlass for <style=cIsDamage>{States.SwingCutlass.DamageCoefficient:0%} damage</style> to everything in front of him.",
                    "\"Is that one tattooed?\"\n\n\"Painted. He did it himself, with a marker and a lot of patience.\"\n\n\"Whose name is in the heart?\"\n\n\"Sam's. Don't tell Sam.\""),
                CreateWingmanMaster(GalleyKind, GameAssetPathsBetter.RoR2_Base_Drones.Drone1Master_prefab, GameAssetPathsBetter.RoR2_Base_Drones.Drone1_asset,
                    "CaptainArghHatGalleyWingman", "WINGMAN_GALLEY", GalleyName, "texIconGalleyDeRuyter",
                    $"Fires harpoons from its bow for <style=cIsDamage>{States.FireHarpoon.DamageCoefficient:0%} damage</style>, swings about to Loose the Cannons for " +
                    $"<style=cIsDamage>2x{States.FireBroadside.DamageCoefficient:0%} damage</style>, and makes anchor runs over enemies for " +
                    $"<style=cIsDamage>{States.DropAnchor.DamageCoefficient:0%} damage</style> in a 10m radius."),
                CreateWingmanMaster(SoccerKind, GameAssetPathsBetter.RoR2_Base_Drones.Drone1Master_prefab, GameAssetPathsBetter.RoR2_Base_Drones.Drone1_asset,
                    "CommandoDroneSoccerWingman", "WINGMAN_SOCCER", DronaldoName, "texIconSoccerDrone", coachIntro, coachLore),
                CreateWingmanMaster(RefereeKind, GameAssetPathsBetter.RoR2_Base_Drones.Drone2Master_prefab, GameAssetPathsBetter.RoR2_Base_Drones.Drone2_asset,
                    "CommandoDroneRefereeWingman", "WINGMAN_REFEREE", RefereeName, "texIconRefereeDrone",
                    $"Throws his offside flag at enemies for <style=cIsDamage>{States.FlagOffside.DamageCoefficient:0%} damage</style>. " +
                    $"Blows his whistle every 12 seconds, gaining <style=cIsUtility>100 armor</style> " +
                    $"and <style=cIsUtility>taunting</style> enemies within 35m for 4 seconds. " +
                    $"Every 10 hits he takes, he shows up to 4 enemies in sight within 40m a red card, bosses first, " +
                    $"dealing <style=cIsDamage>{Referee.RedCardDamageCoefficient:0%} damage</style> and <style=cIsUtility>disabling</style> their skills for 8 seconds.",
                    "\"Why did you build that thing a referee drone?\"\n\n\"It started shouting at me about cards and refereeing decisions. I thought building it a referee would get it off my back.\"\n\n\"And how has that turned out?\"\n\n\"I've been getting cards thrown at me for two days, I'm being shouted at every second of the day unless I'm exercising, and the coach has tried shoving me into the trash compactor while talking about substituting me.\""),
                CreateWingmanMaster(BoxerKind, GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDroneMaster_prefab, GameAssetPathsBetter.RoR2_DLC3_Drones.JunkDrone_asset,
                    "CommandoDroneBoxerWingman", "WINGMAN_BOXER", BoxerName, "texIconBoxerDrone",
                    $"Gets in enemies' faces and punches them for <style=cIsDamage>{States.BoxerPunch.DamageCoefficient:0%} damage</style>; " +
                    $"every 3rd punch is an uppercut for <style=cIsDamage>{States.BoxerPunch.DamageCoefficient * States.BoxerPunch.UppercutMultiplier:0%} damage</style> that knocks them up. " +
                    $"Every 8 seconds he shuffles in front of an enemy up to 40m away, " +
                    $"<style=cIsUtility>taunting</style> enemies within 40m for 5 seconds. " +
                    $"Every 10 seconds he puts his guard up for 5 seconds, " +
                    $"<style=cIsUtility>blocking all damage from the front</style>, then punches back for <style=cIsDamage>2x the damage he blocked</style>."),
                CreateWingmanMaster(DrooneyKind, GameAssetPathsBetter.RoR2_Base_Drones.Drone1Master_prefab, GameAssetPathsBetter.RoR2_Base_Drones.Drone1_asset,
                    "CommandoDroneDrooneyWingman", "WINGMAN_DROONEY", DrooneyName, "texIconSoccerDrone", coachIntro, coachLore),
            };
            // Only the pick is renamed; the DroneDef and body keep the WINGMAN_SOCCER _NAME token,
            // so the loadout shows one plural name while each drone in play keeps its own.
            wingmanSkillDefs[SoccerKind].skillNameToken = "WELDETOR_COMMANDODRONE_WINGMAN_SOCCER_PICK_NAME";
            LanguageAPI.Add("WELDETOR_COMMANDODRONE_WINGMAN_SOCCER_PICK_NAME", "Soccer Drones");
            // The provider reads wingmanDroneDefs when the content manager loads it, by which time
            // Init has filled the array.
            ContentManager.collectContentPackProviders += add => add(new DroneContent());
            // Setup runs after every master exists and edits the same body and master prefabs that
            // were just registered.
            SetupSniperDrone(wingmanBodyPrefabs[GunnerKind], wingmanMasterPrefabs[GunnerKind]);
            SetupJunkDrone(wingmanBodyPrefabs[JunkKind], wingmanMasterPrefabs[JunkKind]);
            SetupPlaneDrone(wingmanBodyPrefabs[PlaneKind], wingmanMasterPrefabs[PlaneKind]);
            SetupCookDrone(wingmanBodyPrefabs[CookKind], wingmanMasterPrefabs[CookKind]);
            SetupSamDrone(wingmanBodyPrefabs[SamKind], wingmanMasterPrefabs[SamKind]);
            SetupWillDrone(wingmanBodyPrefabs[WillKind], wingmanMasterPrefabs[WillKind]);
            SetupGalleyDrone(wingmanBodyPrefabs[GalleyKind], wingmanMasterPrefabs[GalleyKind]);
            SoccerBall.Init();
            // Registered once for both soccer bodies, which share the SlideTackle state but get
            // separate skill defs through their own tackle keys.
            ContentAddition.AddEntityState<States.SlideTackle>(out _);
            SetupSoccerDrone(wingmanBodyPrefabs[SoccerKind], wingmanMasterPrefabs[SoccerKind], "WINGMAN_SLIDETACKLE");
            SetupSoccerDrone(wingmanBodyPrefabs[DrooneyKind], wingmanMasterPrefabs[DrooneyKind], "WINGMAN_SLIDETACKLE_DROONEY");
            SetupRefereeDrone(wingmanBodyPrefabs[RefereeKind], wingmanMasterPrefabs[RefereeKind]);
            SetupBoxerDrone(wingmanBodyPrefabs[BoxerKind], wingmanMasterPrefabs[BoxerKind]);
            // Last step of prefab building: CreateWreck copies the name token and portrait from
            // each live body and hands the finished live body to CustomModel.ApplyWreck.
            wreckBodyPrefabs = Enumerable.Range(0, originalBodyKeys.Length).Select(CreateWreck).ToArray();

            // One pick for both deckhands.
            twinsPick = DroneSurvivor.CreateSkillDef("WINGMAN_TWINS_PICK", typeof(EntityStates.Idle), "Weapon", 0f, wingmanSkillDefs[SamKind].icon);
            // Like every wingman pick, the twins pick runs the Idle state with no cooldown; it
            // only marks a loadout choice and is matched by reference in OnOwnerBodyStart. Its
            // icon is borrowed from Sam's pick.
            LanguageAPI.Add(twinsPick.skillNameToken, TwinsName);
            LanguageAPI.Add(twinsPick.skillDescriptionToken,
                $"Two small deckhands on one pick. {SamName} blasts enemies up close with his blunderbuss; {WillName} cuts into them with his cutlass.");
            // ExperimentalContent is read once here, so the plane joins these rows only if the
            // setting is on when Init runs, unlike CrewPicks and CoachPicks, which read it on each
            // access.
            AddDroneRows(DroneSurvivor.BodyPrefab, CommandoDronePlugin.ExperimentalContent.Value
                ? new[] { wingmanSkillDefs[GunnerKind], wingmanSkillDefs[JunkKind], wingmanSkillDefs[PlaneKind] }
                : new[] { wingmanSkillDefs[GunnerKind], wingmanSkillDefs[JunkKind] });
            // Body index lookups wait until the game has loaded, when the new bodies have catalog
            // entries.
            RoR2Application.onLoad += RegisterWithDroneSystems;

            CharacterBody.onBodyStartGlobal += body =>
            {
                // Summoning, respawning and item changes happen only on the server, and only for
                // masters a player controls.
                if (!NetworkServer.active || !body.master || !body.master.playerCharacterMasterController) return;
                // Per player, so each survivor gets a crew of his own.
                if (body.bodyIndex != BodyCatalog.FindBodyIndex(DroneSurvivor.BodyPrefab)
                    && body.bodyIndex != BodyCatalog.FindBodyIndex(PirateSurvivor.BodyPrefab)
                    && body.bodyIndex != BodyCatalog.FindBodyIndex(CoachSurvivor.BodyPrefab)) return;
                // Reuses a component already on the master, so a later body start keeps the crew
                // and slots built the first time and only revives them.
                var passive = body.master.GetComponent<WingmenPassive>();
                if (!passive) passive = body.master.gameObject.AddComponent<WingmenPassive>();
                passive.OnOwnerBodyStart(body);
            };

            // When one of the crew crashes, it respawns as its wreck where it hit the ground.
            On.EntityStates.Drone.DeathState.OnImpactServer += (orig, self, contactPoint) =>
            {
                // The hook receives the dying drone's death state; its body leads to the master
                // that will be respawned.
                var master = self.characterBody ? self.characterBody.master : null;
                // Crashing drones without the Wingman marker go through the vanilla impact handler
                // unchanged.
                if (!master || !master.GetComponent<Wingman>()) { orig(self, contactPoint); return; }
                // Found by prefab reference; the master's bodyPrefab is the live one here because
                // the swap below puts it back right after respawning.
                var kind = Array.IndexOf(wingmanBodyPrefabs, master.bodyPrefab);
                // Neither this return nor the respawn path below calls the vanilla handler. The
                // body check skips the respawn when the master has already moved on to another
                // body.
                if (kind < 0 || master.GetBody() != self.characterBody) return;
                // bodyPrefab is swapped only for the duration of Respawn, so the wreck spawns now
                // while later Respawn calls from FixedUpdate and ReviveDrone bring back the live
                // body. Only the yaw of the crashed body is kept, leaving the wreck level on the
                // ground.
                master.bodyPrefab = wreckBodyPrefabs[kind];
                master.Respawn(contactPoint, Quaternion.Euler(0, self.characterBody.transform.eulerAngles.y, 0));
                master.bodyPrefab = wingmanBodyPrefabs[kind];
            };
            // A wreck starts at 1 HP with its AI switched off.
            CharacterBody.onBodyStartGlobal += body =>
            {
                // Runs on the server for every body a Wingman master spawns, live or wreck.
                if (!NetworkServer.active || !body.master || !body.master.GetComponent<Wingman>()) return;
                var inert = IsWreck(body);
                // Live bodies get their AI back, wreck bodies have it switched off.
                body.master.GetComponent<BaseAI>()?.SetBaseAIEnabled(!inert);
                if (!inert) return;
                // Starting at 1 HP, the wreck needs nearly the whole RepairTime of healing in
                // FixedUpdate before it respawns.
                body.healthComponent.Networkhealth = 1f;
                body.healthComponent.isRepairing = true;
            };

            // Seeing a wingman discovers its drone for every local user.
            CharacterBody.onBodyStartGlobal += body =>
            {
                // Has no server check, so it runs on clients too, for any body start; wreck bodies
                // have their own body indices and so never match.
                var kind = Array.FindIndex(wingmanBodyPrefabs, bodyPrefab => body.bodyIndex == BodyCatalog.FindBodyIndex(bodyPrefab));
                if (kind < 0) return;
                // The pickup comes from the wingman's own DroneDef, registered through
                // DroneContent; each local user's profile discovers it, and users without a
                // profile are skipped.
                var pickup = PickupCatalog.FindPickupIndex(wingmanDroneDefs[kind].droneIndex);
                foreach (var localUser in LocalUserManager.readOnlyLocalUsersList) localUser.userProfile?.DiscoverPickup(pickup);
            };
        }

        /// <summary>
        /// Adds two loadout rows, Drone1 and Drone2, each offering every pick, titled LOADOUT_DRONE
        /// and hidden on character select. Row i rotates the list left by i so the rows default to
        /// different picks: with picks [A, B, C], Drone1 lists [A, B, C] and Drone2 lists [B, C,
        /// A]. With a single pick both rows default to it.
        /// </summary>
        internal static void AddDroneRows(GameObject bodyPrefab, SkillDef[] picks)
        {
            for (var i = 0; i < 2; i++)
            {
                var skill = DroneSurvivor.AddSkill(bodyPrefab, "Drone" + (i + 1),
                    picks.Skip(i).Concat(picks.Take(i)).ToArray());
                skill.loadoutTitleToken = "LOADOUT_DRONE";
                skill.hideInCharacterSelect = true;
            }
        }

        /// <summary>
        /// Builds one kind: clones the vanilla body, gives it name, skills and lore tokens and a
        /// portrait, registers it, copies the vanilla DroneDef onto it, creates its loadout pick,
        /// and finally clones and registers the vanilla master pointed at the new body. The body,
        /// DroneDef and pick are stored at index kind; only the master is returned.
        /// </summary>
        private static GameObject CreateWingmanMaster(int kind, string masterKey, string droneDefKey, string name, string tokenKey, string displayName, string iconName, string skills, string lore = null)
        {
            var body = PrefabAPI.InstantiateClone(DroneSurvivor.Load<GameObject>(originalBodyKeys[kind]), name + "Body");
            // Every token for this kind starts with this prefix, so the _NAME, _SKILLS and _LORE
            // keys stay paired between body, DroneDef and pick.
            var token = "WELDETOR_COMMANDODRONE_" + tokenKey;
            body.GetComponent<CharacterBody>().baseNameToken = token + "_NAME";
            var portrait = CustomModel.LoadTexture(iconName);
            // The sprite covers the whole texture with a centred pivot; when the texture is
            // missing both the portrait and the sprite are skipped.
            var skillIcon = portrait ? Sprite.Create(portrait, new Rect(0, 0, portrait.width, portrait.height), new Vector2(0.5f, 0.5f)) : null;
            // With no texture the body keeps the vanilla portrait, the DroneDef keeps its vanilla
            // icon and the pick falls back to the Drone1 gun icon.
            if (portrait) body.GetComponent<CharacterBody>().portraitIcon = portrait;
            else CommandoDronePlugin.Log.LogWarning("Bundle has no " + iconName + ", keeping the vanilla icon");
            LanguageAPI.Add(token + "_NAME", displayName);
            LanguageAPI.Add(token + "_SKILLS", skills);
            if (lore != null) LanguageAPI.Add(token + "_LORE", lore);
            // The clone is moved to the layer LayerIndex gives for the player team.
            body.layer = LayerIndex.GetAppropriateFakeLayerForTeam(TeamIndex.Player).intVal;
            // Picks the solid colliders of hurt boxes that are not on the root object and have no
            // Rigidbody of their own, and gives each a kinematic Rigidbody without gravity.
            foreach (var collider in body.GetComponentsInChildren<HurtBox>(true).Select(h => h.GetComponent<Collider>()).Where(c => c && !c.isTrigger && c.gameObject != body && !c.GetComponent<Rigidbody>()))
            {
                var rigidbody = collider.gameObject.AddComponent<Rigidbody>();
                rigidbody.isKinematic = true;
                rigidbody.useGravity = false;
            }
            ContentAddition.AddBody(body);
            wingmanBodyPrefabs[kind] = body;

            // A copy, so the vanilla DroneDef asset is left as it was; the copy is pointed at the
            // new body and shares the body's tokens.
            var droneDef = UnityEngine.Object.Instantiate(DroneSurvivor.Load<DroneDef>(droneDefKey));
            droneDef.name = name;
            droneDef.bodyPrefab = body;
            droneDef.nameToken = token + "_NAME";
            droneDef.skillDescriptionToken = token + "_SKILLS";
            // No broken-drone spawn card and no remote body; the wingman can be combined but not
            // dropped or scrapped.
            droneDef.droneBrokenSpawnCard = null;
            droneDef.remoteOpBody = null;
            droneDef.canDrop = false;
            droneDef.canScrap = false;
            droneDef.canCombine = true;
            // A custom sprite replaces the icon, and the addressable icon reference is set to an
            // empty key alongside it.
            if (skillIcon)
            {
                droneDef.iconSprite = skillIcon;
                droneDef.iconSpriteReference = new AssetReferenceT<Sprite>("");
            }
            wingmanDroneDefs[kind] = droneDef;

            // The pick is a marker skill: Idle state, Weapon machine, no cooldown. It shares the
            // body's name and skills tokens so the loadout shows the drone's name and description.
            var skill = DroneSurvivor.CreateSkillDef(tokenKey + "_PICK", typeof(EntityStates.Idle), "Weapon", 0f, skillIcon ?? DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Drones.Drone1BodyGun_asset).icon);
            skill.skillNameToken = token + "_NAME";
            skill.skillDescriptionToken = token + "_SKILLS";
            wingmanSkillDefs[kind] = skill;

            // The cloned master spawns the new body and forgets enemies after
            // EnemyAttentionDuration; its vanilla AI drivers are replaced later by the Setup
            // methods.
            var master = PrefabAPI.InstantiateClone(DroneSurvivor.Load<GameObject>(masterKey), name + "Master");
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            master.GetComponent<BaseAI>().enemyAttentionDuration = EnemyAttentionDuration;
            ContentAddition.AddMaster(master);
            return master;
        }

        /// <summary>
        /// Clones the broken gunner drone body as the wreck for one kind, named after the live body
        /// with Body replaced by WreckBody. The hologram, purchase interaction and highlight are
        /// removed from the clone, the live body's name token and portrait are copied over, the
        /// custom wreck look is applied and the clone is registered as a body of its own.
        /// </summary>
        private static GameObject CreateWreck(int kind)
        {
            var wreck = PrefabAPI.InstantiateClone(DroneSurvivor.Load<GameObject>(GameAssetPathsBetter.RoR2_DLC3_Drones.DTGunnerDroneBrokenBody_prefab), wingmanBodyPrefabs[kind].name.Replace("Body", "WreckBody"));
            UnityEngine.Object.DestroyImmediate(wreck.GetComponent<RoR2.Hologram.HologramProjector>());
            UnityEngine.Object.DestroyImmediate(wreck.GetComponent<PurchaseInteraction>());
            UnityEngine.Object.DestroyImmediate(wreck.GetComponent<Highlight>());
            var live = wingmanBodyPrefabs[kind].GetComponent<CharacterBody>();
            var wreckBody = wreck.GetComponent<CharacterBody>();
            wreckBody.baseNameToken = live.baseNameToken;
            wreckBody.portraitIcon = live.portraitIcon;
            CustomModel.ApplyWreck(wreck, wingmanBodyPrefabs[kind]);
            ContentAddition.AddBody(wreck);
            return wreck;
        }

        /// <summary>
        /// True when the body's index matches any wreck prefab; each call looks up the wreck body
        /// indices again, and it runs per drone on every fixed tick.
        /// </summary>
        private static bool IsWreck(CharacterBody body) => Array.Exists(wreckBodyPrefabs, wreck => body.bodyIndex == BodyCatalog.FindBodyIndex(wreck));

        /// <summary>
        /// Keeps the vanilla Drone1 skills and adds the sniper shot as a secondary on its own
        /// Sniper state machine. The vanilla drivers are then swapped for the list below; the AI
        /// tries drivers in the order they were added and takes the first whose range and readiness
        /// fit.
        /// </summary>
        private static void SetupSniperDrone(GameObject body, GameObject master)
        {
            CustomModel.Apply(body, "Gunner Wingman");

            ContentAddition.AddEntityState<States.FireSniperShot>(out _);
            DroneSurvivor.EnsureStateMachine(body, "Sniper");
            var snipeSkill = DroneSurvivor.CreateSkillDef("WINGMAN_SNIPER", typeof(States.FireSniperShot), "Sniper", 8f, DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Drones.Drone1BodyGun_asset).icon);
            var skillLocator = body.GetComponent<SkillLocator>();
            skillLocator.secondary = DroneSurvivor.AddSkill(body, "Secondary", snipeSkill);

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            // Worked order: with the leader 70 m away the leash wins; an enemy at 50 m with the
            // snipe ready gets Snipe; with the snipe cooling, an enemy at 5 m makes the drone
            // flee, at 20 m it strafes firing and at 60 m it chases firing. With no enemy it idles
            // within 20 m of the leader, else returns.
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: NormalLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            AddDriver(master, "Snipe", skillSlot: SkillSlot.Secondary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 100f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "FleeCloseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 8f, movement: AISkillDriver.MovementType.FleeMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            // requireReady is off for both gun drivers, so the drone keeps strafing or chasing
            // while its primary is on cooldown.
            AddDriver(master, "StrafeEnemyGun", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 30f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, requireReady: false);
            AddDriver(master, "ChaseEnemyGun", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: NormalChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, requireReady: false);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: DefensiveLeash, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// The junk look is applied, then the vanilla skills are replaced by a junk ball primary on
        /// the Weapon machine and a bombing run utility on the Body machine, whose PrioritySkill
        /// interrupt priority governs what it can cut into.
        /// </summary>
        private static void SetupJunkDrone(GameObject body, GameObject master)
        {
            CustomModel.ApplyJunkLook(body, "Junk Attachments", "texJunkDroneCamo");

            ContentAddition.AddEntityState<States.FireJunkBall>(out _);
            DroneSurvivor.EnsureStateMachine(body, "Weapon");
            var skillLocator = body.GetComponent<SkillLocator>();
            // All vanilla GenericSkills are destroyed first, so only the slots added below exist.
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            var junkIcon = DroneSurvivor.Load<Sprite>(GameAssetPathsBetter.RoR2_DLC3_Drones.texJunkDroneIcon_png_texJunkDroneIcon_);
            skillLocator.primary = DroneSurvivor.AddSkill(body, "Primary", DroneSurvivor.CreateSkillDef("WINGMAN_JUNKBALL", typeof(States.FireJunkBall), "Weapon", 5f, junkIcon));
            var bombingRunSkill = DroneSurvivor.CreateSkillDef("WINGMAN_BOMBINGRUN", typeof(States.BombDash), "Body", 7f, junkIcon);
            bombingRunSkill.interruptPriority = InterruptPriority.PrioritySkill;
            skillLocator.utility = DroneSurvivor.AddSkill(body, "Utility", bombingRunSkill);

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: NormalLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            // Driver order: beyond 60 m from the leader it returns first; an enemy within 15 m
            // with the run ready triggers BombingRun; otherwise within 8 m it flees; up to 45 m it
            // lobs junk while strafing when the ball is ready; then it strafes to 30 m or chases
            // to 90 m.
            AddDriver(master, "BombingRun", skillSlot: SkillSlot.Utility, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 15f, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "FleeCloseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 8f, movement: AISkillDriver.MovementType.FleeMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "JunkBall", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 45f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "StrafeEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 30f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "ChaseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: NormalChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: DefensiveLeash, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// Makes the plane a custom flyer: PlaneFlyState becomes both the initial and main state of
        /// its Body machine, move speed is set to PlaneMoveSpeed and impact damage on its motor is
        /// turned off. Guns and rockets share the Weapon machine; the afterburner runs on a Boost
        /// machine and is marked non-combat.
        /// </summary>
        private static void SetupPlaneDrone(GameObject body, GameObject master)
        {
            CustomModel.Apply(body, "Plane Wingman");
            body.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<ArmAimer>().maxAimAngle = 30f;
            ContentAddition.AddEntityState<States.PlaneFlyState>(out _);
            ContentAddition.AddEntityState<States.FirePlaneBurst>(out _);
            ContentAddition.AddEntityState<States.FireTwinRockets>(out _);
            ContentAddition.AddEntityState<States.Afterburner>(out _);
            body.GetComponent<CharacterBody>().baseMoveSpeed = PlaneMoveSpeed;
            body.GetComponent<RigidbodyMotor>().canTakeImpactDamage = false;
            var bodyMachine = EntityStateMachine.FindByCustomName(body, "Body");
            bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(States.PlaneFlyState));
            DroneSurvivor.EnsureStateMachine(body, "Weapon");
            DroneSurvivor.EnsureStateMachine(body, "Boost");
            var skillLocator = body.GetComponent<SkillLocator>();
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            var gunIcon = DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Drones.Drone1BodyGun_asset).icon;
            skillLocator.primary = DroneSurvivor.AddSkill(body, "Primary", DroneSurvivor.CreateSkillDef("WINGMAN_GUNBURST", typeof(States.FirePlaneBurst), "Weapon", 0f, gunIcon));
            // The primary's only variant is the skill def just created; Any lets other skills on
            // the Weapon machine interrupt the burst.
            skillLocator.primary.skillFamily.variants[0].skillDef.interruptPriority = InterruptPriority.Any;
            skillLocator.secondary = DroneSurvivor.AddSkill(body, "Secondary", DroneSurvivor.CreateSkillDef("WINGMAN_TWINROCKETS", typeof(States.FireTwinRockets), "Weapon", 6f, DroneSurvivor.Load<Sprite>(GameAssetPathsBetter.RoR2_Base_Missile.texMissileLauncherIcon_png_texMissileLauncherIcon_)));
            var boostSkill = DroneSurvivor.CreateSkillDef("WINGMAN_AFTERBURNER", typeof(States.Afterburner), "Boost", 10f, gunIcon);
            boostSkill.isCombatSkill = false;
            skillLocator.utility = DroneSurvivor.AddSkill(body, "Utility", boostSkill);

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            // No driver here names a skill slot: these drivers only steer the plane toward an
            // enemy within 90 m or back to its leader.
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: NormalLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            AddDriver(master, "AttackEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: NormalChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: DefensiveLeash, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// The cook gets a rum cask primary on the Weapon machine and a non-combat CookUp secondary
        /// on its own Cook machine, with CookBuffs.AutoServe added to the body. No driver below
        /// uses the secondary slot.
        /// </summary>
        private static void SetupCookDrone(GameObject body, GameObject master)
        {
            CustomModel.ApplyJunkLook(body, "Hector Attachments", "texHectorWood");
            RumCask.Init();

            ContentAddition.AddEntityState<States.FireRumCask>(out _);
            ContentAddition.AddEntityState<States.CookUp>(out _);
            DroneSurvivor.EnsureStateMachine(body, "Weapon");
            DroneSurvivor.EnsureStateMachine(body, "Cook");
            body.AddComponent<CookBuffs.AutoServe>();
            var skillLocator = body.GetComponent<SkillLocator>();
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            var junkIcon = DroneSurvivor.Load<Sprite>(GameAssetPathsBetter.RoR2_DLC3_Drones.texJunkDroneIcon_png_texJunkDroneIcon_);
            skillLocator.primary = DroneSurvivor.AddSkill(body, "Primary", DroneSurvivor.CreateSkillDef("WINGMAN_RUMCASK", typeof(States.FireRumCask), "Weapon", 4f, junkIcon));
            var cookSkill = DroneSurvivor.CreateSkillDef("WINGMAN_COOKUP", typeof(States.CookUp), "Cook", States.CookUp.Cooldown, junkIcon);
            cookSkill.isCombatSkill = false;
            skillLocator.secondary = DroneSurvivor.AddSkill(body, "Secondary", cookSkill);

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            // Leash and chase ranges the cook's drivers are built with.
            const float cookLeash = 45f;
            const float cookChase = 90f;
            // Unlike most wingmen the cook has both a flee driver and a rum driver: an enemy
            // within 8 m makes it back off, then casks fly up to 45 m while it strafes.
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: cookLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            AddDriver(master, "FleeCloseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 8f, movement: AISkillDriver.MovementType.FleeMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "RumCask", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 45f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "StrafeEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 30f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "ChaseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: cookChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: DefensiveLeash, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// Sam's arm aimer kicks up to 60 degrees on a shot, and the vanilla skills are replaced by
        /// a single blunderbuss primary whose cooldown comes from the state.
        /// </summary>
        private static void SetupSamDrone(GameObject body, GameObject master)
        {
            CustomModel.Apply(body, SamName);
            body.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<ArmAimer>().gunKickAngle = 60f;

            ContentAddition.AddEntityState<States.FireBlunderbuss>(out _);
            DroneSurvivor.EnsureStateMachine(body, "Weapon");
            var skillLocator = body.GetComponent<SkillLocator>();
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            skillLocator.primary = DroneSurvivor.AddSkill(body, "Primary", DroneSurvivor.CreateSkillDef("WINGMAN_BLUNDERBUSS", typeof(States.FireBlunderbuss), "Weapon", States.FireBlunderbuss.Cooldown, DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Drones.Drone1BodyGun_asset).icon));

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: NormalLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            // The blunderbuss fires within 12 m when ready; while it cools, an enemy 4 to 25 m
            // away is chased at a sprint and one under 4 m makes him stop and hover, so at 10 m on
            // cooldown he closes in and at 3 m he holds still. Beyond 25 m he chases to 90 m.
            AddDriver(master, "Blunderbuss", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 12f, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, direct: true);
            AddDriver(master, "CloseInOnEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 4f, maxDistance: 25f, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, sprint: true, direct: true);
            AddDriver(master, "HoverAtEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 4f, movement: AISkillDriver.MovementType.Stop, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "ChaseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: NormalChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, sprint: true);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: DefensiveLeash, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// Will swings from a cutlass hit box added to his body, and the lunge angle is set on his
        /// arm aimer; his only skill is the cutlass primary.
        /// </summary>
        private static void SetupWillDrone(GameObject body, GameObject master)
        {
            CustomModel.Apply(body, WillName);
            body.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<ArmAimer>().lungeAngle = -95;
            PirateSurvivor.AddCutlassHitBox(body, 3.5f, new Vector3(5f, 5f, 7f));

            ContentAddition.AddEntityState<States.SwingCutlass>(out _);
            DroneSurvivor.EnsureStateMachine(body, "Weapon");
            var skillLocator = body.GetComponent<SkillLocator>();
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            skillLocator.primary = DroneSurvivor.AddSkill(body, "Primary", DroneSurvivor.CreateSkillDef("WINGMAN_CUTLASS", typeof(States.SwingCutlass), "Weapon", States.SwingCutlass.Cooldown, DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Merc.MercBodyAssaulter_asset).icon));

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: NormalLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            // Cutlass within 6 m when ready; otherwise he stays on any enemy within 25 m at a
            // sprint, moving straight at it, and farther enemies are chased to 90 m. He has no
            // flee driver.
            AddDriver(master, "Cutlass", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 6f, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, direct: true);
            AddDriver(master, "StayOnEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 25f, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, sprint: true, direct: true);
            AddDriver(master, "ChaseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: NormalChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, sprint: true);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: DefensiveLeash, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// The galley is scaled up, its body collider is fitted to the Hull object, SailSway is
        /// added on its arm aimer, and its Body machine runs GalleyFlyState at GalleyMoveSpeed.
        /// Harpoon and broadside share the Weapon machine, the harpoon with Any priority and the
        /// broadside with PrioritySkill, so a ready broadside can cut in on harpoon fire; the
        /// anchor runs on its own Anchor machine.
        /// </summary>
        private static void SetupGalleyDrone(GameObject body, GameObject master)
        {
            CustomModel.Apply(body, GalleyName, scale: GalleyScale);
            var model = body.GetComponent<ModelLocator>().modelTransform;
            model.GetComponentInChildren<ArmAimer>().gunKickAngle = 15f;
            model.GetComponentInChildren<ArmAimer>().gameObject.AddComponent<SailSway>();
            CustomModel.FitBodyCollider(body, "Hull");
            var characterBody = body.GetComponent<CharacterBody>();
            characterBody.baseMoveSpeed = GalleyMoveSpeed;
            GalleyProjectiles.Init();

            ContentAddition.AddEntityState<States.GalleyFlyState>(out _);
            ContentAddition.AddEntityState<States.FireHarpoon>(out _);
            ContentAddition.AddEntityState<States.FireBroadside>(out _);
            ContentAddition.AddEntityState<States.DropAnchor>(out _);
            var bodyMachine = EntityStateMachine.FindByCustomName(body, "Body");
            bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(States.GalleyFlyState));
            DroneSurvivor.EnsureStateMachine(body, "Weapon");
            DroneSurvivor.EnsureStateMachine(body, "Anchor");

            var skillLocator = body.GetComponent<SkillLocator>();
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            var harpoonSkill = DroneSurvivor.CreateSkillDef("WINGMAN_HARPOON", typeof(States.FireHarpoon), "Weapon", 0f, DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Drones.Drone1BodyGun_asset).icon);
            harpoonSkill.interruptPriority = InterruptPriority.Any;
            skillLocator.primary = DroneSurvivor.AddSkill(body, "Primary", harpoonSkill);
            var broadsideSkill = DroneSurvivor.CreateSkillDef("WINGMAN_BROADSIDE", typeof(States.FireBroadside), "Weapon", States.FireBroadside.Cooldown, DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Toolbot.ToolbotBodyFireGrenadeLauncher_asset).icon);
            broadsideSkill.interruptPriority = InterruptPriority.PrioritySkill;
            skillLocator.secondary = DroneSurvivor.AddSkill(body, "Secondary", broadsideSkill);
            skillLocator.utility = DroneSurvivor.AddSkill(body, "Utility", DroneSurvivor.CreateSkillDef("WINGMAN_ANCHOR", typeof(States.DropAnchor), "Anchor", States.DropAnchor.Cooldown, DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Toolbot.ToolbotBodyFireGrenadeLauncher_asset).icon));

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: NormalLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            // Anchor runs come before the broadside and the harpoon, each chosen only while its
            // skill is ready and an enemy is within range.
            AddDriver(master, "AnchorsAway", skillSlot: SkillSlot.Utility, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 40f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "Broadside", skillSlot: SkillSlot.Secondary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 40f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "Harpoon", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 60f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "ChaseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: NormalChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            // With no enemy to fight, a leader closer than 15 m makes the galley move away, 15 to
            // 40 m lets it idle, and beyond that it returns, so at rest it sits between 15 and 40
            // m from its leader.
            AddDriver(master, "GiveLeaderRoom", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: 15f, movement: AISkillDriver.MovementType.FleeMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: 40f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// Shared by both soccer bodies. The arm aimer's max angle is zero, a tackle hit box and
        /// dash trails are added, and the only skill is the slide tackle on the Body machine;
        /// tackleKey gives each body a separate skill def.
        /// </summary>
        private static void SetupSoccerDrone(GameObject body, GameObject master, string tackleKey)
        {
            CustomModel.Apply(body, SoccerName);
            body.GetComponent<ModelLocator>().modelTransform.GetComponentInChildren<ArmAimer>().maxAimAngle = 0f;
            PirateSurvivor.AddCutlassHitBox(body, 1.5f, new Vector3(5f, 4f, 6f));
            PirateSurvivor.AddDashTrails(body);

            var skillLocator = body.GetComponent<SkillLocator>();
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            skillLocator.primary = DroneSurvivor.AddSkill(body, "Primary", DroneSurvivor.CreateSkillDef(tackleKey, typeof(States.SlideTackle), "Body", States.SlideTackle.Cooldown, DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Merc.MercBodyAssaulter_asset).icon));

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: NormalLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            // The tackle fires whenever it is ready and an enemy is within
            // States.SlideTackle.TriggerRange; otherwise the drone stays on enemies within 25 m,
            // straight at them, and chases farther ones to 90 m.
            AddDriver(master, "SlideTackle", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: States.SlideTackle.TriggerRange, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, direct: true);
            AddDriver(master, "StayOnEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 25f, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, sprint: true, direct: true);
            AddDriver(master, "ChaseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: NormalChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, sprint: true);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: DefensiveLeash, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// The referee gets the FoulPlay component, RefereeFlyState as its Body machine state, the
        /// offside flag on the Weapon machine and the whistle on a separate Whistle machine.
        /// </summary>
        private static void SetupRefereeDrone(GameObject body, GameObject master)
        {
            CustomModel.Apply(body, RefereeName);
            Referee.Init();
            body.AddComponent<Referee.FoulPlay>();

            var skillLocator = body.GetComponent<SkillLocator>();
            ContentAddition.AddEntityState<States.FlagOffside>(out _);
            ContentAddition.AddEntityState<States.BlowWhistle>(out _);
            DroneSurvivor.EnsureStateMachine(body, "Weapon");
            DroneSurvivor.EnsureStateMachine(body, "Whistle");
            ContentAddition.AddEntityState<States.RefereeFlyState>(out _);
            var bodyMachine = EntityStateMachine.FindByCustomName(body, "Body");
            bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(States.RefereeFlyState));
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            var refIcon = DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Drones.Drone1BodyGun_asset).icon;
            var offsideSkill = DroneSurvivor.CreateSkillDef("WINGMAN_OFFSIDE", typeof(States.FlagOffside), "Weapon", 0f, refIcon);
            offsideSkill.interruptPriority = InterruptPriority.Any;
            skillLocator.primary = DroneSurvivor.AddSkill(body, "Primary", offsideSkill);
            skillLocator.secondary = DroneSurvivor.AddSkill(body, "Secondary", DroneSurvivor.CreateSkillDef("WINGMAN_WHISTLE", typeof(States.BlowWhistle), "Whistle", States.BlowWhistle.Cooldown, refIcon));

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: NormalLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            // The whistle needs no line of sight and is blown as soon as it is ready and an enemy
            // is within the taunt radius; flags are thrown up to 40 m.
            AddDriver(master, "Whistle", skillSlot: SkillSlot.Secondary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: States.BlowWhistle.TauntRadius, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: false);
            AddDriver(master, "Offside", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 40f, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "ChaseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: NormalChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: DefensiveLeash, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// The boxer's RigidbodyDirection is replaced by Boxer.FaceAim, gloves go on the model, and
        /// the Combo, Guard and Taunter components go on the body. Punch and block share the Weapon
        /// machine; the shuffle runs on the Body machine as a non-combat skill.
        /// </summary>
        private static void SetupBoxerDrone(GameObject body, GameObject master)
        {
            CustomModel.ApplyJunkLook(body, "Boxer Attachments", null);
            body.GetComponent<ModelLocator>().modelTransform.gameObject.AddComponent<Boxer.Gloves>();
            PirateSurvivor.AddCutlassHitBox(body, 3f, new Vector3(4f, 4f, 6f));
            Boxer.Init();
            body.AddComponent<States.BoxerPunch.Combo>();
            body.AddComponent<Boxer.Guard>();
            body.AddComponent<Boxer.Taunter>();
            UnityEngine.Object.DestroyImmediate(body.GetComponent<RigidbodyDirection>());
            body.AddComponent<Boxer.FaceAim>();

            ContentAddition.AddEntityState<States.BoxerPunch>(out _);
            ContentAddition.AddEntityState<States.BlockStance>(out _);
            ContentAddition.AddEntityState<States.AliShuffle>(out _);
            DroneSurvivor.EnsureStateMachine(body, "Weapon");
            var skillLocator = body.GetComponent<SkillLocator>();
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            var mercIcon = DroneSurvivor.Load<SkillDef>(GameAssetPathsBetter.RoR2_Base_Merc.MercBodyAssaulter_asset).icon;
            var punchSkill = DroneSurvivor.CreateSkillDef("WINGMAN_PUNCH", typeof(States.BoxerPunch), "Weapon", 0f, mercIcon);
            punchSkill.interruptPriority = InterruptPriority.Any;
            skillLocator.primary = DroneSurvivor.AddSkill(body, "Primary", punchSkill);
            skillLocator.secondary = DroneSurvivor.AddSkill(body, "Secondary", DroneSurvivor.CreateSkillDef("WINGMAN_BLOCK", typeof(States.BlockStance), "Weapon", States.BlockStance.Cooldown, mercIcon));
            var aliSkill = DroneSurvivor.CreateSkillDef("WINGMAN_ALISHUFFLE", typeof(States.AliShuffle), "Body", States.AliShuffle.Cooldown, mercIcon);
            aliSkill.isCombatSkill = false;
            skillLocator.utility = DroneSurvivor.AddSkill(body, "Utility", aliSkill);

            foreach (var driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            // The boxer keeps its enemy for BoxerAttentionDuration rather than
            // EnemyAttentionDuration, and its master gets a Boxer.Focus component.
            master.GetComponent<BaseAI>().enemyAttentionDuration = BoxerAttentionDuration;
            master.AddComponent<Boxer.Focus>();
            AddDriver(master, "LeashToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: NormalLeash, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: true, sprint: true);
            // The shuffle is used only between 8 m and States.AliShuffle.Range; under 12 m with
            // the block ready it guards even without line of sight; under 5 m it punches. An enemy
            // at 4 m thus gets a block if ready, else a punch once in sight.
            AddDriver(master, "AliShuffle", skillSlot: SkillSlot.Utility, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 8f, maxDistance: States.AliShuffle.Range, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, direct: true);
            AddDriver(master, "BlockStance", skillSlot: SkillSlot.Secondary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 12f, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: false, direct: true);
            AddDriver(master, "Punch", skillSlot: SkillSlot.Primary, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 5f, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, direct: true);
            AddDriver(master, "StayOnEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: 25f, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, sprint: true, direct: true);
            AddDriver(master, "ChaseEnemy", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentEnemy, minDistance: 0f, maxDistance: NormalChase, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtCurrentEnemy, needsLoS: true, sprint: true);
            AddDriver(master, "IdleNearLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: DefensiveLeash, movement: AISkillDriver.MovementType.StrafeMovetarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
            AddDriver(master, "ReturnToLeader", skillSlot: SkillSlot.None, target: AISkillDriver.TargetType.CurrentLeader, minDistance: 0f, maxDistance: Mathf.Infinity, movement: AISkillDriver.MovementType.ChaseMoveTarget, aim: AISkillDriver.AimType.AtMoveTarget, needsLoS: false);
        }

        /// <summary>
        /// Adds one driver to the master; call order is the AI's priority order. Readiness is
        /// required only when a skill slot is named, and line of sight only for enemy targets, so
        /// leader drivers ignore needsLoS: LeashToLeader passes true yet never waits for sight of
        /// the leader. direct makes the driver ignore the node graph and move straight at its
        /// target.
        /// </summary>
        private static void AddDriver(GameObject master, string name, SkillSlot skillSlot, AISkillDriver.TargetType target, float minDistance, float maxDistance, AISkillDriver.MovementType movement, AISkillDriver.AimType aim, bool needsLoS = true, bool sprint = false, bool requireReady = true, bool direct = false)
        {
            var driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = skillSlot;
            driver.requireSkillReady = requireReady && skillSlot != SkillSlot.None;
            driver.moveTargetType = target;
            driver.minDistance = minDistance;
            driver.maxDistance = maxDistance;
            driver.selectionRequiresTargetLoS = needsLoS && target == AISkillDriver.TargetType.CurrentEnemy;
            driver.activationRequiresTargetLoS = driver.selectionRequiresTargetLoS;
            driver.movementType = movement;
            driver.aimType = aim;
            driver.shouldSprint = sprint;
            driver.ignoreNodeGraph = direct;
        }

        /// <summary>
        /// Runs once after game load. Each wingman body index is mapped, in the drone combiner's
        /// compatibility table, to the index of the vanilla body it was cloned from, and is added
        /// to the combiner's doNotDestroy set; wreck bodies are not registered.
        /// </summary>
        private static void RegisterWithDroneSystems()
        {
            for (var i = 0; i < wingmanBodyPrefabs.Length; i++)
            {
                var body = BodyCatalog.FindBodyIndex(wingmanBodyPrefabs[i]);
                DroneCombinerController.droneCompatibilityLUT[body] = BodyCatalog.FindBodyIndex(DroneSurvivor.Load<GameObject>(originalBodyKeys[i]));
                DroneCombinerController.doNotDestroy.Add(body);
            }
        }

        /// <summary>
        /// Added by the body-start hook in Init. Subscribing here means any change to the owner's
        /// items is pushed to every drone.
        /// </summary>
        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            master.inventory.onInventoryChanged += SyncInventories;
        }

        private void OnDestroy()
        {
            // Guards against the master or its inventory already being gone during teardown.
            if (master && master.inventory) master.inventory.onInventoryChanged -= SyncInventories;
            if (ball) Destroy(ball.gameObject);
            // Removing the component removes the crew: the ball is destroyed and every drone
            // master is unsubscribed and killed with TrueKill. drones is null when no owner body
            // has started yet.
            foreach (var drone in drones ?? Array.Empty<CharacterMaster>())
            {
                if (!drone) continue;
                drone.inventory.onInventoryChanged -= SyncInventories;
                drone.TrueKill();
            }
        }

        private void OnOwnerBodyStart(CharacterBody owner)
        {
            // Slots are built once per component, from the Drone1 and Drone2 rows. A missing row
            // is dropped and a pick that is not a wingman pick maps to -1 and is filtered out.
            // Example: Drone1 on the soccer pick and Drone2 on the referee give kinds [7, 10, 8],
            // three slots; the same pick in both rows gives two drones of that kind.
            if (drones == null)
            {
                // The twins' pick and the soccer pick each bring two drones.
                kinds = new[] { "Drone1", "Drone2" }
                    .Select(owner.skillLocator.FindSkill)
                    .Where(pick => pick)
                    .SelectMany(pick => pick.skillDef == twinsPick ? new[] { SamKind, WillKind }
                        : pick.skillDef == wingmanSkillDefs[SoccerKind] ? new[] { SoccerKind, DrooneyKind }
                        : new[] { Array.IndexOf(wingmanSkillDefs, pick.skillDef) })
                    .Where(kind => kind >= 0)
                    .ToArray();
                drones = new CharacterMaster[kinds.Length];
                repairTimers = new float[kinds.Length];
            }
            // Revives every slot next to the new body: missing masters are summoned and absent or
            // wrecked bodies respawn, while live drones stay where they are.
            for (var i = 0; i < drones.Length; i++) ReviveDrone(i, owner);
        }

        /// <summary>
        /// Each tick, per slot: a wreck heals toward full and respawns live one metre above where
        /// it lies; a live body clears the slot's timer; a slot with no body counts up and is
        /// revived beside the owner after RepairTime. Example: at 50 ticks per second a 300 HP
        /// wreck gains 10 HP per second, 0.2 per tick.
        /// </summary>
        private void FixedUpdate()
        {
            if (drones == null) return;
            // owner is null while the player has no body; wrecks still repair then, but empty
            // slots wait until a body exists.
            var owner = master.GetBody();
            for (var i = 0; i < drones.Length; i++)
            {
                var body = drones[i] ? drones[i].GetBody() : null;
                if (body && IsWreck(body))
                {
                    // A wreck repairs itself to full health over RepairTime, then flies again.
                    var health = body.healthComponent;
                    health.Heal(health.fullHealth / RepairTime * Time.fixedDeltaTime, default, false);
                    // Respawn uses the master's bodyPrefab, which the crash hook has already set
                    // back to the live body, so the wreck is replaced by a flying drone.
                    if (health.health >= health.fullHealth) drones[i].Respawn(body.transform.position + Vector3.up, body.transform.rotation);
                }
                else if (body)
                {
                    repairTimers[i] = 0f;
                }
                else
                {
                    // A slot with no master also counts here; ReviveDrone then tries the summon
                    // again.
                    repairTimers[i] += Time.fixedDeltaTime;
                    if (repairTimers[i] >= RepairTime && owner) ReviveDrone(i, owner);
                }
            }
            // Both run every tick even with no soccer drones or play; StepPlay checks its own
            // timer.
            StepSoccerBall();
            StepPlay(owner);
        }

        /// <summary>
        /// While a play is set and the owner is alive, every 0.5 seconds each living, non-wreck
        /// member of the owner's team, other players included, gets the play's buff for 1 second,
        /// so the buff does not lapse between ticks; the defensive play also heals each of them 1%
        /// of full health per tick, 2% per second.
        /// </summary>
        private void StepPlay(CharacterBody owner)
        {
            if (play == default || !owner || !owner.healthComponent.alive || Time.fixedTime < nextPlayTick) return;
            nextPlayTick = Time.fixedTime + PlayTick;
            var buff = play == CoachSurvivor.Play.Offensive ? CoachSurvivor.OffensiveBuff : CoachSurvivor.DefensiveBuff;
            foreach (var member in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex).ToArray())
            {
                var body = member.body;
                // Dead bodies and wrecks are skipped, so wrecks get neither the buff nor the heal.
                if (!body || !body.healthComponent || !body.healthComponent.alive || IsWreck(body)) continue;
                body.AddTimedBuff(buff, 1f);
                if (play == CoachSurvivor.Play.Defensive) body.healthComponent.HealFraction(0.01f, default);
            }
        }

        /// <summary>
        /// Called with the coach's chosen play: stores it, makes the next tick apply it at once,
        /// retunes the drivers of every existing drone and strips the opposite play's buff from
        /// team members who carry it. Setting no play makes oldBuff the offensive buff, so only
        /// that one is cleared; a leftover defensive buff runs out within its 1 second.
        /// </summary>
        internal void SetPlay(CoachSurvivor.Play newPlay)
        {
            play = newPlay;
            nextPlayTick = 0f;
            // Drones summoned later get the play from ReviveDrone instead.
            foreach (var drone in (drones ?? Array.Empty<CharacterMaster>()).Where(d => d)) ApplyPlayToDrone(drone);
            var bodies = TeamComponent.GetTeamMembers(master.teamIndex).Select(t => t.body).Where(b => b).ToArray();
            var oldBuff = play == CoachSurvivor.Play.Offensive ? CoachSurvivor.DefensiveBuff : CoachSurvivor.OffensiveBuff;
            foreach (var body in bodies.Where(b => b.HasBuff(oldBuff))) body.ClearTimedBuffs(oldBuff);
        }

        /// <summary>
        /// Sets ranges by driver name: LeashToLeader to 120 m on offence, 20 m on defence and 60 m
        /// otherwise; ChaseEnemy to 150 m on offence or 90 m otherwise. The referee never takes the
        /// offensive values, yet its ChaseEnemy and Offside drivers always move straight at the
        /// target; on offence every drone's ChaseEnemy does too. Drivers with other names keep
        /// their settings.
        /// </summary>
        private void ApplyPlayToDrone(CharacterMaster drone)
        {
            var isReferee = drone.bodyPrefab == wingmanBodyPrefabs[RefereeKind];
            var offensive = play == CoachSurvivor.Play.Offensive && !isReferee;
            foreach (var driver in drone.GetComponents<AISkillDriver>())
            {
                if (driver.customName == "LeashToLeader")
                    driver.minDistance = offensive ? OffensiveLeash : play == CoachSurvivor.Play.Defensive ? DefensiveLeash : NormalLeash;
                else if (driver.customName == "ChaseEnemy")
                    driver.maxDistance = offensive ? 150f : NormalChase;
                if (driver.customName == "ChaseEnemy" || driver.customName == "Offside")
                    driver.ignoreNodeGraph = offensive | isReferee;
            }
        }

        /// <summary>
        /// The first referee slot whose body is alive and not a wreck, or null when there is none;
        /// an owner with no slots yet also gives null.
        /// </summary>
        internal CharacterBody LivingReferee() =>
            Enumerable.Range(0, drones?.Length ?? 0)
                .Where(i => kinds[i] == RefereeKind && drones[i])
                .Select(i => drones[i].GetBody())
                .FirstOrDefault(b => b && b.healthComponent.alive && !IsWreck(b));

        /// <summary>
        /// Gathers the living, non-wreck soccer bodies in slot order, spawns the ball at the first
        /// one when there is no ball yet, and steps the ball every tick, with an empty list once
        /// all players are down; the ball is not removed here.
        /// </summary>
        private void StepSoccerBall()
        {
            List<CharacterBody> players = Enumerable.Range(0, drones.Length)
                .Where(i => (kinds[i] == SoccerKind || kinds[i] == DrooneyKind) && drones[i])
                .Select(i => drones[i].GetBody())
                .Where(b => b && b.healthComponent.alive && !IsWreck(b))
                .ToList();
            if (!ball && players.Count > 0) ball = SoccerBall.Spawn(players[0]);
            if (ball) ball.Step(players);
        }

        /// <summary>
        /// Resets the slot's timer and places the drone 2 m above the owner's feet. An empty slot
        /// summons a new master with the owner as summoner, at ambient level and outside the team
        /// member limit; a failed summon leaves the slot empty for FixedUpdate to retry after
        /// RepairTime. An existing master is respawned only when it has no body or a wreck.
        /// </summary>
        private void ReviveDrone(int i, CharacterBody owner)
        {
            repairTimers[i] = 0f;
            var position = owner.footPosition + Vector3.up * 2f;
            if (!drones[i])
            {
                drones[i] = new MasterSummon
                {
                    masterPrefab = wingmanMasterPrefabs[kinds[i]],
                    position = position,
                    rotation = owner.transform.rotation,
                    summonerBodyObject = owner.gameObject,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true,
                }.Perform();
                if (!drones[i]) return;
                // Keeping the master after body death is what lets the crash hook and Respawn
                // reuse it for wrecks and repairs.
                drones[i].destroyOnBodyDeath = false;
                ApplyPlayToDrone(drones[i]);
                // The Wingman marker is what the crash and wreck hooks in Init look for. The
                // subscription makes a change on this drone, such as a new upgrade raising its
                // cap, resync every drone, and the first sync hands it the owner's items.
                drones[i].gameObject.AddComponent<Wingman>();
                drones[i].inventory.onInventoryChanged += SyncInventories;
                SyncInventories();
                return;
            }
            if (!drones[i].GetBody() || IsWreck(drones[i].GetBody())) drones[i].Respawn(position, owner.transform.rotation);
        }

        // Each drone holds the owner's items, capped per stack by its upgrade level.
        private void SyncInventories()
        {
            // Nested calls from the drones' own inventory events return here while a sync is
            // running.
            if (syncing) return;
            syncing = true;
            try
            {
                foreach (var drone in drones ?? Array.Empty<CharacterMaster>())
                {
                    if (!drone) continue;
                    // The cap is one plus the drone's effective DroneUpgradeHidden count. Example:
                    // the owner holds 5 of an item and the drone has 2 upgrades, so the cap is 3;
                    // a drone holding 1 is given 2 more, one holding 4 loses 1, and an item the
                    // owner lacks is taken away entirely.
                    var cap = 1 + drone.inventory.GetItemCountEffective(DLC3Content.Items.DroneUpgradeHidden);
                    foreach (var item in ItemCatalog.allItems)
                    {
                        var itemDef = ItemCatalog.GetItemDef(item);
                        // Untiered items and items tagged CannotCopy are neither given nor
                        // removed.
                        if (itemDef.tier == ItemTier.NoTier || itemDef.ContainsTag(ItemTag.CannotCopy)) continue;
                        var wanted = Mathf.Min(master.inventory.GetItemCountEffective(item), cap);
                        // The owner's effective count is compared with the drone's permanent
                        // count, and only permanent stacks are given or taken.
                        var have = drone.inventory.GetItemCountPermanent(item);
                        if (have < wanted) drone.inventory.GiveItemPermanent(item, wanted - have);
                        else if (have > wanted) drone.inventory.RemoveItemPermanent(item, have - wanted);
                    }
                }
            }
            finally
            {
                // Cleared in finally so an exception during one sync does not block every later
                // one.
                syncing = false;
            }
        }

        /// <summary>
        /// Empty marker on each summoned crew master; the hooks in Init use it to tell wingmen from
        /// other drones.
        /// </summary>
        private sealed class Wingman : MonoBehaviour { }

        /// <summary>
        /// Content pack provider for the wingman DroneDefs: the load step fills the pack from
        /// wingmanDroneDefs, the generate step copies it into the game's output and the finalize
        /// step only reports completion.
        /// </summary>
        private sealed class DroneContent : IContentPackProvider
        {
            public string identifier => "com.Weldetor.CommandoDrone.Drones";
            private readonly ContentPack pack = new ContentPack();
            public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                pack.identifier = identifier;
                // Reads the array at load time, so Init must have created every DroneDef before
                // content loading starts.
                pack.droneDefs.Add(wingmanDroneDefs);
                args.ReportProgress(1f);
                yield break;
            }
            public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
            public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
        }
    }
}
