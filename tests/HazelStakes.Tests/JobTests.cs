/*
 * Each test builds its own Session, drives the plug-in with typed commands (start, give, craft,
 * place, move, look, use, wait, set, sync, quit), and then checks the returned text, the status
 * lines, the log and the engine objects directly. The small helpers above the tests read the
 * Harmony patch state, find a placed stake by its x position, and list a stake's ring segments and
 * ring material. Disposing the session with using restores the console between tests.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HazelStakes.Tests
{
    /// <summary>One test a job, as a player or the server runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Returns true only when Player.UpdatePlacement has patch info whose owners include the
        /// plug-in's GUID; with no patch info, the null-conditional makes the result false.
        /// </summary>
        internal static bool Patched() => Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "UpdatePlacement"))?
            .Owners.Contains(HazelStakesPlugin.PluginGuid) == true;

        /// <summary>
        /// Single throws unless exactly one placed stake sits at this x, so the ghost never
        /// matches; exact float equality holds because tests place stakes at whole-number
        /// positions.
        /// </summary>
        internal static HazelStake StakeAt(float x) =>
            Object.FindObjectsOfType<HazelStake>().Single(s => s.IsPlaced && s.transform.position.x == x);

        /// <summary>
        /// The projector's direct child transforms are the ring segments, so counts and active
        /// flags can be checked one by one.
        /// </summary>
        internal static GameObject[] Segments(HazelStake stake) =>
            stake.Projector.transform.Cast<Transform>().Select(t => t.gameObject).ToArray();

        /// <summary>
        /// Takes the shared material of the first renderer found under the projector, so a test can
        /// tint it or check that it has been destroyed.
        /// </summary>
        internal static Material RingMaterial(HazelStake stake) =>
            stake.Projector.GetComponentInChildren<Renderer>().sharedMaterial;

        [Fact]
        public void Load_BindsSettingsAddsTextsAndPatches()
        {
            using var session = new Session();
            Assert.Contains("HazelStakes 0.1.1 loaded (Jotunn", session.Log);
            // Each name splits at the space into section and key, so "Server Radius" is looked up
            // as section Server, key Radius.
            Assert.All(new[] { "Server Radius", "Server Recipe", "Server OverlayRange", "Client RingColour", "Client HoverLinger" },
                name => Assert.NotNull(session.Host.Plugin.Config[name.Split(' ')[0], name.Split(' ')[1]]));
            Assert.Equal("Pin territory", Localization.instance.Localize("$hazelstake_pin"));
            Assert.True(Patched());
        }

        [Fact]
        public void WorldLoad_RegistersACraftableStakeCloneWithItsRingAndProtection()
        {
            using var session = new Session("start");
            var item = ObjectDB.instance.GetItemPrefab("HazelStakeItem");
            // Single also asserts that exactly one recipe produces the stake item.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.gameObject == item);
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            // The order and amounts are those of the default recipe, which RuleTests also expects
            // when an invalid recipe is set.
            Assert.Equal(new[] { "2 Wood", "1 Feathers", "1 LeatherScraps", "1 GreydwarfEye" },
                recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
            var stake = ZNetScene.instance.GetPrefab("HazelStake");
            var table = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Equal(new[] { stake }, table.m_pieces);
            Assert.Equal("HedgerowIcon", stake.GetComponent<Piece>().m_icon.name);
            Assert.NotNull(stake.transform.Find("HedgerowVisual"));
            Assert.True(stake.GetComponent<Piece>().m_groundOnly);
            Assert.Equal(1000f, stake.GetComponent<WearNTear>().m_health);
            var protection = stake.transform.Find("PlayerBase").gameObject;
            var marker = stake.transform.Find("AreaMarker").gameObject;
            // Both are inactive on the prefab; Place_ProtectsTheGroundAroundAPlacedStakeOnly shows
            // protection switched on only for a placed stake.
            Assert.False(protection.activeSelf || marker.activeSelf);
            // The default radius of 25 matches the fire_pit player-base radius reported in the log
            // below.
            Assert.Equal(25f, protection.GetComponent<SphereCollider>().radius);
            Assert.Equal(25f, marker.GetComponent<CircleProjector>().m_radius);
            Assert.Contains("fire_pit player-base area at 'fire_pit/PlayerBase': type PlayerBase, radius 25 m", session.Log);
        }

        [Fact]
        public void Recipe_EditsAndSyncsChangeWhatCraftingCosts()
        {
            // The second edit names an unknown item, and crafting still asks for Wood:3,Stone:1,
            // so the invalid edit leaves the previous recipe in force.
            using var session = new Session("start", "set Server Recipe Wood:3,Stone:1", "set Server Recipe Wood:5,Wod:2");
            Assert.Contains("Recipe item 'Wod' is not a known item", session.Log);
            Assert.Contains("cannot craft, missing: 3 Wood, 1 Stone", session.Run("craft"));
            // A synced value replaces the local one: after Stone:2 arrives, two Stone are enough
            // to craft.
            session.Run("sync Recipe Stone:2", "give Stone 2");
            Assert.Contains("crafted 1 HazelStakeItem", session.Run("craft"));
            Assert.Equal("inventory: HazelStakeItem x1", session.Status("inventory"));
        }

        [Fact]
        public void Place_ProtectsTheGroundAroundAPlacedStakeOnly()
        {
            using var session = Session.WithStakes(2);
            Assert.Contains("spawn at 0 0: allowed", session.Run("spawn 0 0"));
            session.Run("place");
            Assert.StartsWith("stake at 0 0: placed True, protection on r=25", session.Status("stake at 0 0"));
            Assert.Contains("protection off", session.Status("ghost"));
            // x=10 lies inside the 25 m protection of the stake at the origin, while x=80 lies
            // outside it.
            Assert.Contains("refused", session.Run("spawn 10 0"));
            Assert.Contains("allowed", session.Run("spawn 80 0"));
            // Placed holds only the real stake, not the ghost shown while placing.
            Assert.Single(HazelStake.Placed);
        }

        [Fact]
        public void KeepInHand_EquipsTheNextStakeStackUntilNoneIsLeft()
        {
            using var session = Session.WithStakes(2);
            session.Run("place");
            // After the first stack is used up, the second crafted stake is equipped
            // automatically.
            Assert.Equal("held: HazelStakeItem x1", session.Status("held"));
            session.Run("move 30 0", "place");
            Assert.Equal("held: nothing", session.Status("held"));
        }

        [Fact]
        public void Rings_ShowWhileAStakeIsHeldHoveredOrPinned()
        {
            using var session = Session.WithStakes(2);
            session.Run("place", "move 40 0");
            Assert.Contains("ring shown", session.Status("stake at 0 0"));
            Assert.Contains("ring shown", session.Status("ghost"));
            // At 40 m the stake's ring shows while a stake is held, but at 100 m it is hidden, so
            // the held-stake display has a range somewhere between those distances.
            session.Run("move 100 0");
            Assert.Contains("ring hidden", session.Status("stake at 0 0"));
            // With both stakes placed, nothing is held, so hover alone must show the ring; it
            // lingers 0.3 s after looking away but is gone by 0.8 s.
            session.Run("place", "move 50 0", "look 0 0", "look", "wait 0.3");
            Assert.Contains("ring shown", session.Status("stake at 0 0"));
            Assert.Contains("ring hidden", session.Status("stake at 100 0"));
            session.Run("wait 0.5");
            Assert.Contains("ring hidden", session.Status("stake at 0 0"));
            // Pinning keeps the ring shown even after looking away for a full second.
            session.Run("look 0 0", "use", "look", "wait 1");
            Assert.Contains("ring shown", session.Status("stake at 0 0"));
        }

        [Fact]
        public void HoverAndPin_UseTogglesThePinAndIgnoresTheRest()
        {
            using var session = Session.WithStakes(2);
            session.Run("place", "move 30 0");
            Assert.Contains("hover: Hazel stake\n[<color=yellow><b>E</b></color>] Pin territory", session.Run("look 0 0"));
            Assert.Contains("Unpin territory", session.Run("use"));
            // A held use does not toggle, so the pin stays on.
            session.Run("use hold");
            Assert.True(TerritoryOverlay.IsPinned);
            // Use by another Humanoid, and use on the ghost, both leave the pin unchanged.
            StakeAt(0).Interact(new GameObject("Other").AddComponent<Humanoid>(), false, false);
            Assert.True(TerritoryOverlay.IsPinned);
            TerritoryOverlay.Ghost.Interact(session.Host.Player, false, false);
            Assert.True(TerritoryOverlay.IsPinned);
            // Moving 200 m away clears the pin.
            session.Run("move 200 0");
            Assert.Equal("pinned: no", session.Status("pinned"));
        }

        [Fact]
        public void Outlines_HideSegmentsInsideANeighboursPlotUntilItGoes()
        {
            using var session = Session.WithStakes(2);
            session.Run("place", "move 30 0", "place", "look 0 0", "use", "wait 0.2");
            // Squared to compare with sqrMagnitude: a segment shows only when it lies at least
            // 24.95 m from the neighbour's centre, that is, outside the neighbour's 25 m plot,
            // with 0.05 m of slack.
            var inset = (25f - 0.05f) * (25f - 0.05f);
            foreach (var (plot, neighbour) in new[] { (StakeAt(0), StakeAt(30)), (StakeAt(30), StakeAt(0)) })
            {
                var segments = Segments(plot);
                // 100 segments for r=25 matches SegmentsFor(25).
                Assert.Equal(100, segments.Length);
                Assert.Contains(segments, s => !s.activeSelf);
                Assert.All(segments, s => Assert.Equal(
                    (s.transform.position - neighbour.transform.position).sqrMagnitude >= inset, s.activeSelf));
            }
            // Once the neighbour is destroyed, every segment of the remaining plot shows again.
            session.Run("destroy 30 0", "wait 0.1");
            Assert.All(Segments(StakeAt(0)), s => Assert.True(s.activeSelf));
        }

        [Fact]
        public void Radius_EditsAndSyncsResizeThePrefabPlacedStakesAndTheGhost()
        {
            using var session = Session.WithStakes(2);
            session.Run("place", "move 10 0", "set Server Radius 10", "wait 0.1");
            Assert.Contains("protection on r=10, ring shown r=10, segments", session.Status("stake at 0 0"));
            // Segment counts follow SegmentsFor: r=10 gives 40 here and r=40 gives 160 below.
            Assert.Contains("/40,", session.Status("ghost"));
            session.Run("sync Radius 40", "wait 0.1");
            Assert.Contains("/160,", session.Status("stake at 0 0"));
            Assert.Equal(160, Segments(TerritoryOverlay.Ghost).Length);
            Assert.Equal(40f, ZNetScene.instance.GetPrefab("HazelStake").transform.Find("PlayerBase").GetComponent<SphereCollider>().radius);
            // After the resize to 40 m, x=35 falls inside the stake's protection.
            Assert.Contains("refused", session.Run("spawn 35 0"));
        }

        [Fact]
        public void RingColour_EditRetintsTheRingsKeepingAlphaAndEmission()
        {
            using var session = Session.WithStakes(1);
            session.Run("wait 0.1", "set Client RingColour 00FF0080");
            // Alpha 0x80/255 is about 0.502, and the ring shows half that, 0.251, just as
            // full-alpha blue comes out at 0.5 in RuleTests.
            Assert.EndsWith("colour RGBA(0.000, 1.000, 0.000, 0.251)", session.Status("ghost"));
            Assert.Equal(new Color(0f, 2f, 0f, 2f), RingMaterial(TerritoryOverlay.Ghost).GetColor("_EmissionColor"));
        }

        [Fact]
        public void Removal_ForgetsADisabledOrDestroyedStake()
        {
            using var session = Session.WithStakes(2);
            session.Run("place", "move 30 0", "place", "look 30 0", "use", "look 0 0", "wait 0.1");
            var (left, right) = (StakeAt(0), StakeAt(30));
            Assert.True(right.Projector.gameObject.activeSelf);
            // Disabling the pinned stake clears the pin, hides its projector and drops it from
            // Placed.
            right.gameObject.SetActive(false);
            Assert.False(TerritoryOverlay.IsPinned);
            Assert.False(right.Projector.gameObject.activeSelf);
            Assert.Equal(new[] { left }, HazelStake.Placed);
            session.Run("destroy 0 0");
            Assert.Empty(HazelStake.Placed);
            Assert.False(left.Projector.gameObject.activeSelf);
        }

        [Fact]
        public void Unload_HidesRingsFreesWhatItOwnsAndUnpatches()
        {
            using var session = Session.WithStakes(2);
            session.Run("place", "wait 0.1");
            var (stake, ghost) = (StakeAt(0), TerritoryOverlay.Ghost);
            var ringMaterial = RingMaterial(stake);
            var artwork = stake.transform.Find("HedgerowVisual").GetComponent<MeshRenderer>().sharedMaterial;
            session.Run("quit");
            Assert.False(stake.Projector.gameObject.activeSelf || ghost.Projector.gameObject.activeSelf);
            // A destroyed Unity object converts to false, so both materials must have been
            // destroyed on quit.
            Assert.False(ringMaterial || artwork);
            Assert.False(Patched());
            var before = session.Log.Length;
            // Slicing the log from the earlier length checks only new output: reloading a world
            // after quit must not apply the recipe again.
            Jotunn.Main.LoadWorld();
            Assert.DoesNotContain("recipe applied", session.Log[before..]);
        }
    }
}
