/*
 * Checks the smaller rules that the job tests rely on: the recipe text format, segment counts, the
 * pin toggle when two stakes are involved, tinting a black emission, and the fallbacks when the
 * recipe or the game prefab is bad.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace HazelStakes.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Spaces around names, amounts and commas are trimmed, and a repeated item stays as two
        /// entries; a trailing comma, an extra colon, an empty name, a non-number, 0, 1000 or blank
        /// text all fail.
        /// </summary>
        [Theory]
        [InlineData(" Wood : 2 , Stone:1", "Wood 2, Stone 1")]
        [InlineData("Wood:999,Wood:1", "Wood 999, Wood 1")]
        [InlineData("Wood:2,", null)]
        [InlineData("Wood:2:1", null)]
        [InlineData(":2", null)]
        [InlineData("Wood:two", null)]
        [InlineData("Wood:0", null)]
        [InlineData("Wood:1000", null)]
        [InlineData(" ", null)]
        public void TryParseRecipe_TakesItemAmountPairsFrom1To999(string text, string expected)
        {
            var parsed = HazelStakesPlugin.TryParseRecipe(text, out var recipe, out var error);
            Assert.Equal(expected, parsed ? string.Join(", ", recipe.Select(r => $"{r.Key} {r.Value}")) : null);
            // The error is set exactly when parsing fails.
            Assert.Equal(parsed, error == null);
        }

        [Fact]
        public void SegmentsFor_KeepsTheWorkbenchDensityWithin8To400()
        {
            using var session = new Session("start");
            // The density is four segments per metre, clamped: 1 m gives 4, raised to 8; 25 m
            // gives 100; 150 m gives 600, capped at 400.
            Assert.Equal(new[] { 8, 100, 400 }, new[] { 1f, 25f, 150f }.Select(HazelStakesPlugin.SegmentsFor));
        }

        [Fact]
        public void Use_OnAnotherStakeWhileOneIsPinned_OnlyUnpins()
        {
            using var session = Session.WithStakes(2);
            // With stake 0 pinned, using stake 30 only unpins, and a second use then pins stake
            // 30.
            session.Run("place", "move 30 0", "place", "look 0 0", "use", "look 30 0", "use");
            Assert.False(TerritoryOverlay.IsPinned);
            session.Run("use");
            Assert.True(TerritoryOverlay.IsPinned);
        }

        [Fact]
        public void Tint_LeavesABlackEmissionBlack()
        {
            using var session = Session.WithStakes(1);
            session.Run("wait 0.1");
            var material = JobTests.RingMaterial(TerritoryOverlay.Ghost);
            material.SetColor("_EmissionColor", Color.black);
            session.Run("set Client RingColour 0000FF");
            Assert.Equal(Color.black, material.GetColor("_EmissionColor"));
            Assert.Equal(new Color(0f, 0f, 1f, 0.5f), material.GetColor("_Color"));
        }

        [Fact]
        public void WorldLoad_WithAnInvalidRecipe_RegistersTheDefault()
        {
            // The recipe is set before start, so registration sees the invalid value and falls
            // back to the default costs.
            using var session = new Session("set Server Recipe Wood:0", "start");
            Assert.Contains("Recipe 'Wood:0' is invalid", session.Log);
            Assert.Contains("missing: 2 Wood, 1 Feathers, 1 LeatherScraps, 1 GreydwarfEye", session.Run("craft"));
        }

        [Fact]
        public void WorldLoad_WithoutAGamePrefab_RegistersNothing()
        {
            using var session = new Session();
            // The game's fire_pit is gone by the time the plug-in looks for it.
            var register = (Action)Delegate.CreateDelegate(typeof(Action), session.Host.Plugin, "RegisterStake");
            PrefabManager.OnVanillaPrefabsAvailable -= register;
            PrefabManager.OnVanillaPrefabsAvailable += () => ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "fire_pit");
            PrefabManager.OnVanillaPrefabsAvailable += register;
            session.Run("start");
            Assert.Contains("vanilla prefab missing (fire_pit: False", session.Log);
            Assert.Null(ZNetScene.instance.GetPrefab("HazelStake"));
            Assert.Null(ObjectDB.instance.GetItemPrefab("HazelStakeItem"));
        }
    }
}
