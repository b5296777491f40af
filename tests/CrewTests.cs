/*
 * Drives whole runs through the Game and World helpers to check the drone crew a survivor summons
 * from its Drone1 and Drone2 loadout rows. It covers their names, spawn point, team and discovery,
 * how the owner's items are copied onto them, how a killed drone becomes a wreck that repairs
 * itself or is called back, and how the crew's lifetime follows the owner's master. Small helpers
 * read a body's display name, its minion list, a drone's permanent item count and whether its
 * master's BaseAI is enabled. Crash kills a drone and steps the world until its master reports a
 * different body. Every test starts a fresh run through Game.Start and belongs to the "game"
 * collection, so xUnit runs these tests one after another, never in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;
using K = RoR2BepInExPack.GameAssetPathsBetter;

namespace CommandoDrone.Tests;

/// <summary>Jobs 19-20: the crew picked in the rows Drone1 and Drone2, its items, its wrecks and repair.</summary>
[Collection("game")]
public class CrewTests
{
    /// <summary>
    /// Reads the base name token through Host.Text, so a wreck and its flying drone compare equal
    /// by name even though their body indices differ.
    /// </summary>
    static string Name(CharacterBody body) => Host.Text(body.baseNameToken);

    // The owner's crew, in summoning order.
    static CharacterBody[] Crew(CharacterBody owner) => owner.GetMinionBodies().ToArray();

    /// <summary>
    /// Counts only permanent stacks on the drone's master inventory; every item-sync assertion
    /// below compares against this count.
    /// </summary>
    static int Count(CharacterBody drone, ItemDef item) => drone.master.inventory.GetItemCountPermanent(item.itemIndex);

    // Kills the drone with an enemy's hit and steps until its master's body changes (the wreck).
    static CharacterBody Crash(CharacterBody drone)
    {
        // The master is kept because the drone's body is replaced when the wreck spawns; polling
        // the master is how the new body is found.
        var master = drone.master;
        // The huge damage kills in one hit, and the zero proc coefficient keeps items from
        // proccing; the attacker is a freshly spawned enemy, so the kill is an enemy's.
        drone.healthComponent.TakeDamage(new DamageInfo { attacker = Game.Enemy(30f, 30f).gameObject, damage = 1e6f, position = drone.corePosition, procCoefficient = 0f });
        // Capped at 500 steps, so a drone that never becomes a wreck ends the loop; the caller
        // then gets the same body back and fails its assertions instead of hanging.
        for (var i = 0; i < 500 && master.GetBody() == drone; i++) World.Step();
        return master.GetBody();
    }

    /// <summary>
    /// Wrecks are expected to have their BaseAI disabled and repaired drones to have it enabled;
    /// the component is read straight off the master.
    /// </summary>
    static bool AIOn(CharacterBody body) => body.master.GetComponent<BaseAI>().enabled;

    /// <summary>
    /// Each row gives a survivor, the picks for Drone1 and Drone2, and the expected crew names
    /// joined by '|'; The Scallywag Twins pick brings two bodies, so the captain's crew has three.
    /// </summary>
    [Theory]
    [InlineData("CommandoDrone", "Pvt. P4RTS", "Sgt. SCRAP-SPER", "Pvt. P4RTS|Sgt. SCRAP-SPER")]
    [InlineData("CaptainArghHat", "Cook Hector", "The Scallywag Twins", "Cook Hector|Scallywag Sam|Scallywag Will")]
    public void Job19_CrewIsSummonedAboveThePlayerAndHoldsHisItems(string survivor, string pick1, string pick2, string names)
    {
        var profile = LocalUserManager.readOnlyLocalUsersList[0].userProfile;
        // Discoveries are cleared first, so the later check proves that summoning itself
        // discovered each drone's pickup.
        profile.discoveredPickups.Clear();
        var starts = new Dictionary<CharacterBody, Vector3>();
        // Records each body's position at its Start, before stepping moves it; the handler is
        // removed in finally, so a throwing Game.Start cannot leave it writing into this
        // dictionary for later tests.
        Action<CharacterBody> started = b => starts[b] = b.transform.position;
        CharacterBody.onBodyStartGlobal += started;
        CharacterBody owner;
        try { owner = Game.Start(survivor, pick1, pick2); }
        finally { CharacterBody.onBodyStartGlobal -= started; }

        var crew = Crew(owner);
        Assert.Equal(names.Split('|'), crew.Select(Name));
        // Summoned 2 m above the player's feet, on his team; seeing them discovers their drones.
        var feet = starts[owner] + (owner.footPosition - owner.transform.position);
        Assert.All(crew, d => Assert.Equal(feet + Vector3.up * 2f, starts[d]));
        Assert.All(crew, d => Assert.Equal(TeamIndex.Player, d.teamComponent.teamIndex));
        // Maps each drone body to its DroneCatalog index, then to that drone's pickup index, and
        // checks the local profile has discovered it.
        Assert.All(crew, d => Assert.True(profile.HasDiscoveredPickup(PickupCatalog.FindPickupIndex(DroneCatalog.GetDroneIndexFromBodyIndex(d.bodyIndex)))));

        // Items: at most 1 + the drone's upgrades per item; no-tier and can't-copy items stay with the owner.
        var items = owner.master.inventory;
        // With three Tier1A on the owner and one DroneUpgradeHidden on the first drone, that
        // drone's cap is 1 + 1 = 2, so it holds 2 of the 3; every other drone has no upgrade and
        // is capped at 1.
        items.GiveItemPermanent(StandInContent.Items.Tier1A.itemIndex, 3);
        items.GiveItemPermanent(StandInContent.Items.NoTierItem.itemIndex, 2);
        items.GiveItemPermanent(StandInContent.Items.CannotCopyItem.itemIndex, 2);
        crew[0].master.inventory.GiveItemPermanent(DLC3Content.Items.DroneUpgradeHidden.itemIndex, 1);
        // Expected counts in summoning order: 2 for crew[0], then 1 for each remaining drone.
        Assert.Equal(new[] { 2 }.Concat(Enumerable.Repeat(1, crew.Length - 1)), crew.Select(d => Count(d, StandInContent.Items.Tier1A)));
        Assert.All(crew, d => Assert.Equal(0, Count(d, StandInContent.Items.NoTierItem) + Count(d, StandInContent.Items.CannotCopyItem)));
        // Taking the owner's stacks away must take the copies away too, so a drone never keeps
        // more than its owner has.
        items.RemoveItemPermanent(StandInContent.Items.Tier1A.itemIndex, 3);
        Assert.All(crew, d => Assert.Equal(0, Count(d, StandInContent.Items.Tier1A)));
    }

    [Fact]
    public void Job20_ADeadDroneCrashesIntoAWreckThatRepairsAndFliesAgain()
    {
        var owner = Game.Start("CommandoDrone", "Pvt. P4RTS");
        var drone = Crew(owner)[0];
        // The last live position and body index are kept to compare against the wreck and, later,
        // the repaired drone.
        var (fell, live) = (drone.transform.position, drone.bodyIndex);
        var wreck = Crash(drone);

        // Where it hit the ground: 1 HP, AI off.
        Assert.NotEqual(live, wreck.bodyIndex);
        Assert.Equal(Name(drone), Name(wreck));
        // The wreck rests on the ground, taken as y = 0 within 5 cm, and ProjectOnPlane drops the
        // height so only the horizontal distance from where the drone died, under 5 m, is checked.
        Assert.Equal(0f, wreck.transform.position.y, 0.05f);
        Assert.True(Vector3.ProjectOnPlane(wreck.transform.position - fell, Vector3.up).magnitude < 5f);
        Assert.Equal(1f, wreck.healthComponent.health);
        Assert.False(AIOn(wreck));

        // Repaired to full over 30 s, then the flying drone 1 m above the wreck.
        Game.Steps(29f);
        // At 29 of the 30 s the master still has the same wreck, healed to at least 90% but still
        // at least 1 HP short of full.
        Assert.Same(wreck, drone.master.GetBody());
        Assert.InRange(wreck.healthComponent.health, 0.9f * wreck.healthComponent.fullHealth, wreck.healthComponent.fullHealth - 1f);
        // Another 1.5 s passes the 30 s mark with slack, by which point the master must have a
        // new, flying body.
        Game.Steps(1.5f);
        var repaired = drone.master.GetBody();
        Assert.Equal(live, repaired.bodyIndex);
        // The flying drone appears exactly 1 m above the wreck, whose position is still read from
        // the wreck object held here.
        Assert.Equal(wreck.transform.position + Vector3.up, repaired.transform.position);
        Assert.Equal(repaired.healthComponent.fullHealth, repaired.healthComponent.health);
        Assert.True(AIOn(repaired));
    }

    [Fact]
    public void RowsStartOnRotatedPicksSoTheDefaultCrewIsTheFirstTwo()
    {
        // Reads each variant's display name in the Drone1 and Drone2 skill families of
        // CoachHatTrick's body prefab, in family order.
        var skills = Host.Survivor("CoachHatTrick").bodyPrefab.GetComponent<SkillLocator>();
        string[] Row(string row) => skills.FindSkill(row).skillFamily.variants.Select(v => Host.Text(v.skillDef.skillNameToken)).ToArray();
        Assert.Equal(new[] { "Soccer Drones", "Referee Drone", "R0CK-Y" }, Row("Drone1"));
        // Drone2 is Drone1 rotated by one, so the first variant of each row gives the first two
        // drones of the list and the two rows never default to the same drone.
        Assert.Equal(new[] { "Referee Drone", "R0CK-Y", "Soccer Drones" }, Row("Drone2"));

        // With no picks, the crew is the first two.
        var byDefault = Crew(Game.Start("CoachHatTrick")).Select(Name).ToArray();
        // Picking the defaults explicitly gives the same crew; picking R0CK-Y then Soccer Drones
        // gives a different one.
        Assert.Equal(Crew(Game.Start("CoachHatTrick", "Soccer Drones", "Referee Drone")).Select(Name), byDefault);
        Assert.NotEqual(Crew(Game.Start("CoachHatTrick", "R0CK-Y", "Soccer Drones")).Select(Name), byDefault);
    }

    [Fact]
    public void ItemSyncIgnoresItsOwnChangesAndRecoversFromAThrow()
    {
        var owner = Game.Start("CommandoDrone", "Pvt. P4RTS", "Sgt. SCRAP-SPER");
        var crew = Crew(owner);
        var drone = crew[0].master.inventory;
        // A drone's own change runs the sync again, which takes it back to the owner's count.
        drone.GiveItemPermanent(StandInContent.Items.Tier1A.itemIndex, 2);
        Assert.Equal(0, Count(crew[0], StandInContent.Items.Tier1A));

        // The sync does not run again from inside itself (the second drone is not reached yet when the
        // first one's change is heard), and a listener throwing mid-sync does not leave the guard shut.
        var seen = -1;
        // Records the second drone's Tier1B count at the moment the first drone's change is heard,
        // then throws; a 0 means the sync had not reached the second drone yet.
        Action fail = () => { seen = Count(crew[1], StandInContent.Items.Tier1B); throw new InvalidOperationException(); };
        drone.onInventoryChanged += fail;
        // The exception escapes the owner's GiveItemPermanent, which shows the listener ran inside
        // the sync.
        Assert.Throws<InvalidOperationException>(() => owner.master.inventory.GiveItemPermanent(StandInContent.Items.Tier1B.itemIndex, 1));
        drone.onInventoryChanged -= fail;
        Assert.Equal(0, seen);
        // A later owner change must still sync both drones, including the Tier1B the throw left
        // unsynced: each ends with 1 Tier1A and 1 Tier1B.
        owner.master.inventory.GiveItemPermanent(StandInContent.Items.Tier1A.itemIndex, 1);
        Assert.All(crew, d => Assert.Equal((1, 1), (Count(d, StandInContent.Items.Tier1A), Count(d, StandInContent.Items.Tier1B))));
    }

    [Fact]
    public void AWreckOrALostDroneComesBackFlyingAtTheOwner()
    {
        var owner = Game.Start("CaptainArghHat", "Cook Hector", "The Scallywag Twins");
        var crew = Crew(owner);
        // Live body indices, kept so the returning bodies can be checked as flying drones rather
        // than wrecks.
        var live = crew.Select(d => d.bodyIndex).ToArray();
        Crash(crew[0]);

        // The owner's next body calls the wreck back as the flying drone.
        owner = owner.master.Respawn(new Vector3(10f, 0f, 0f), Quaternion.identity);
        var feet = owner.footPosition;
        World.Step();
        var back = crew[0].master.GetBody();
        Assert.Equal(live[0], back.bodyIndex);
        Assert.Equal(feet + Vector3.up * 2f, back.transform.position);

        // A wreck whose body is gone comes back, flying, at the owner after 30 s.
        var wreck = Crash(crew[1]);
        // Destroying the wreck's GameObject leaves the master with no body; at 29.5 s Unity's bool
        // check on GetBody() is still false, and by 30.5 s the flying body is there with its AI
        // on.
        UnityEngine.Object.Destroy(wreck.gameObject);
        Game.Steps(29.5f);
        Assert.False(crew[1].master.GetBody());
        Game.Steps(1f);
        Assert.Equal(live[1], crew[1].master.GetBody().bodyIndex);
        Assert.True(AIOn(crew[1].master.GetBody()));
    }

    [Fact]
    public void TheCrewGoesWithTheOwnersMasterButNotWithHisBody()
    {
        var owner = Game.Start("CoachHatTrick", "Soccer Drones", "Referee Drone");
        var masters = Crew(owner).Select(d => d.master).ToArray();
        // Killing only the owner's body leaves every drone master alive and with a body a second
        // later.
        owner.healthComponent.Suicide();
        Game.Steps(1f);
        Assert.All(masters, m => Assert.True(m && m.GetBody()));
        // Destroying the owner's master must take the crew's masters with it; after one step
        // Unity's bool check on each destroyed master is false.
        UnityEngine.Object.Destroy(owner.master.gameObject);
        World.Step();
        Assert.All(masters, m => Assert.False(m));
    }

    [Fact]
    public void EachWingmanMapsToItsVanillaBodyInTheCombinerTable()
    {
        // Maps the body index of each of the three vanilla drone prefabs back to its asset key, so
        // a failing assertion names the prefab rather than a number.
        var vanilla = new[] { K.RoR2_Base_Drones.Drone1Body_prefab, K.RoR2_Base_Drones.Drone2Body_prefab, K.RoR2_DLC3_Drones.JunkDroneBody_prefab }
            .ToDictionary(key => BodyCatalog.FindBodyIndex((GameObject)GameAssets.Load(key)), key => key);
        var expected = new Dictionary<string, string>
        {
            ["Referee Drone"] = K.RoR2_Base_Drones.Drone2Body_prefab,
            ["Sgt. SCRAP-SPER"] = K.RoR2_DLC3_Drones.JunkDroneBody_prefab,
            ["Cook Hector"] = K.RoR2_DLC3_Drones.JunkDroneBody_prefab,
            ["R0CK-Y"] = K.RoR2_DLC3_Drones.JunkDroneBody_prefab,
        };
        // Skips the game's three drone defs, leaving the wingmen; Referee Drone must map to
        // Drone2Body, the three listed names to JunkDroneBody and every other wingman to
        // Drone1Body, and each must appear in doNotDestroy.
        foreach (var drone in DroneCatalog.allDroneDefs.Skip(3))
        {
            var body = BodyCatalog.FindBodyIndex(drone.bodyPrefab);
            var name = Host.Text(drone.nameToken);
            Assert.Equal(expected.GetValueOrDefault(name, K.RoR2_Base_Drones.Drone1Body_prefab), vanilla[DroneCombinerController.droneCompatibilityLUT[body]]);
            Assert.Contains(body, DroneCombinerController.doNotDestroy);
        }
    }
}
