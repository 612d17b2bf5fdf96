/*
 * Tracks which stakes should show their area markers, and trims each outline where plots meet.
 * NoteHover, TogglePin and SetGhost record up to three anchors. Each Tick drops anchors that are
 * destroyed, expired or out of range, collects every placed stake within OverlayRange of a
 * remaining anchor, and switches markers on or off by comparing that set with those already shown.
 * The placement ghost's marker is handled apart from placed stakes. TrimToOutline then hides
 * projector segments that lie inside a neighbouring plot.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HazelStakes
{
    internal static class TerritoryOverlay
    {
        /// <summary>
        /// Stakes whose marker Tick has switched on; the other collections are scratch space
        /// cleared and reused on each Tick.
        /// </summary>
        private static readonly HashSet<HazelStake> Shown = new HashSet<HazelStake>();
        private static readonly HashSet<HazelStake> Wanted = new HashSet<HazelStake>();
        private static readonly List<HazelStake> Stale = new List<HazelStake>();
        private static readonly List<HazelStake> Drawn = new List<HazelStake>();
        private static readonly List<Vector3> Neighbours = new List<Vector3>();

        /// <summary>
        /// A Harmony field reference to CircleProjector's private segment list, read directly on
        /// each Tick.
        /// </summary>
        private static readonly AccessTools.FieldRef<CircleProjector, List<GameObject>> SegmentsOf =
            AccessTools.FieldRefAccess<CircleProjector, List<GameObject>>("m_segments");

        private static HazelStake _hovered;
        /// <summary>
        /// The hover lapses HoverLinger seconds after the last NoteHover, so hovering has to keep
        /// calling NoteHover to stay shown.
        /// </summary>
        private static float _hoverTime;
        private static HazelStake _pinned;
        private static HazelStake _ghost;
        // Markers follow the ghost only while it is placeable; an indicator for
        // a pole you are not about to set down just gets in the way.
        private static bool _ghostShown;

        // CircleProjector pads the outline out past the effect radius, tile for
        // tile, so neighbouring plots join into one uninterrupted contour.
        // Where two huts actually touch, each overhangs the other's boundary by
        // only centimetres; a small tolerance trims those too without ever
        // reaching across to a different plot, half a metre away.
        private const float EdgeTolerance = 0.05f;

        internal static HazelStake Ghost => _ghost;
        internal static bool IsPinned => _pinned;

        internal static void NoteHover(HazelStake stake)
        {
            _hovered = stake;
            _hoverTime = Time.time;
        }

        internal static void TogglePin(HazelStake stake)
        {
            // A toggle clears any pin, whichever stake holds it, and pins the given stake only
            // when nothing is pinned. Example: with A pinned, TogglePin(B) leaves nothing pinned.
            _pinned = _pinned ? null : stake;
        }

        internal static void SetGhost(HazelStake ghost)
        {
            // A replaced ghost has its marker switched off; resetting _ghostShown lets the next
            // Tick send SetMarker for the new ghost if it is showing.
            if (_ghost && _ghost != ghost)
            {
                _ghost.SetMarker(false);
            }
            _ghost = ghost;
            _ghostShown = false;
        }

        /// <summary>
        /// Clears every reference to the stake but leaves its marker untouched.
        /// </summary>
        internal static void Forget(HazelStake stake)
        {
            if (_hovered == stake) _hovered = null;
            if (_pinned == stake) _pinned = null;
            if (_ghost == stake) _ghost = null;
            Shown.Remove(stake);
        }

        internal static void Reset()
        {
            // Unlike Forget, Reset switches markers off; the Unity null check skips stakes that
            // are already destroyed.
            foreach (var stake in Shown)
            {
                if (stake) stake.SetMarker(false);
            }
            Shown.Clear();
            if (_ghost) _ghost.SetMarker(false);
            _hovered = null;
            _pinned = null;
            _ghost = null;
            _ghostShown = false;
        }

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if (!player)
            {
                // Reset runs only while some state remains, so later Ticks without a player do no
                // work.
                if (Shown.Count > 0 || _hovered || _pinned || _ghost || _ghostShown)
                {
                    Reset();
                }
                return;
            }

            var rangeSqr = HazelStakesPlugin.OverlayRange.Value * HazelStakesPlugin.OverlayRange.Value;
            // A destroyed Unity object compares equal to null but is not a C# null, so these lines
            // drop references left behind by destroyed stakes.
            if (!_hovered) _hovered = null;
            if (!_ghost) _ghost = null;
            if (!_pinned) _pinned = null;
            if (_hovered && Time.time - _hoverTime > HazelStakesPlugin.HoverLinger.Value) _hovered = null;
            // A pin lapses once the player is beyond OverlayRange of the pinned stake; the range
            // is squared so it can be compared with sqrMagnitude.
            if (_pinned && (player.transform.position - _pinned.transform.position).sqrMagnitude > rangeSqr) _pinned = null;

            // The ghost counts as an anchor only while its object is active in the hierarchy.
            var ghostShowing = _ghost && _ghost.gameObject.activeInHierarchy;

            Wanted.Clear();
            if (_hovered || _pinned || ghostShowing)
            {
                foreach (var stake in HazelStake.Placed)
                {
                    if (!stake) continue;
                    var position = stake.transform.position;
                    // A stake is wanted when it lies within OverlayRange, measured in full 3D
                    // distance, of any live anchor.
                    if ((_hovered && Near(_hovered, position, rangeSqr)) ||
                        (_pinned && Near(_pinned, position, rangeSqr)) ||
                        (ghostShowing && Near(_ghost, position, rangeSqr)))
                    {
                        Wanted.Add(stake);
                    }
                }
            }

            // Removals are gathered first because a HashSet cannot be changed while it is being
            // enumerated.
            Stale.Clear();
            foreach (var stake in Shown)
            {
                if (!Wanted.Contains(stake)) Stale.Add(stake);
            }
            foreach (var stake in Stale)
            {
                if (stake) stake.SetMarker(false);
                Shown.Remove(stake);
            }
            foreach (var stake in Wanted)
            {
                // Add returns true only for a newly shown stake, so SetMarker(true) is sent once
                // each time a stake appears.
                if (Shown.Add(stake)) stake.SetMarker(true);
            }

            // The ghost's marker follows ghostShowing and is sent only when that value changes.
            if (_ghost && ghostShowing != _ghostShown)
            {
                _ghost.SetMarker(ghostShowing);
                _ghostShown = ghostShowing;
            }

            TrimToOutline(HazelStakesPlugin.Radius.Value);
        }

        // Drawn after the wanted markers have been switched on, so the whole
        // set is known and every outline piece can ask which plots meet it.
        private static void TrimToOutline(float radius)
        {
            Drawn.Clear();
            foreach (var stake in Shown)
            {
                if (stake) Drawn.Add(stake);
            }
            if (_ghost && _ghostShown) Drawn.Add(_ghost);
            if (Drawn.Count == 0) return;

            // With radius 10, inset is 9.95 m and reach is 20 m. Only plots whose centres are
            // closer than two radii, so that their circles can overlap, count as neighbours, and a
            // segment is hidden when it lies less than 9.95 m from a neighbour's centre. A radius
            // of 0.05 or less gives an inset of 0, which hides nothing.
            var inset = Mathf.Max(0f, radius - EdgeTolerance);
            var insetSqr = inset * inset;
            var reachSqr = 4f * radius * radius;
            foreach (var plot in Drawn)
            {
                var projector = plot.Projector;
                if (!projector) continue;
                var segments = SegmentsOf(projector);
                if (segments == null) continue;

                var centre = plot.transform.position;
                Neighbours.Clear();
                foreach (var other in Drawn)
                {
                    if (other == plot) continue;
                    var otherPosition = other.transform.position;
                    if (FlatSqr(otherPosition, centre) < reachSqr) Neighbours.Add(otherPosition);
                }

                foreach (var segment in segments)
                {
                    if (!segment) continue;
                    var active = true;
                    var position = segment.transform.position;
                    foreach (var neighbour in Neighbours)
                    {
                        if (FlatSqr(neighbour, position) >= insetSqr) continue;
                        active = false;
                        break;
                    }
                    // Segments are also switched back on, so an outline returns once its neighbour
                    // is gone; SetActive is called only when the state changes.
                    if (segment.activeSelf != active) segment.SetActive(active);
                }
            }
        }

        /// <summary>
        /// Measures horizontal distance only, so plots at different heights still join.
        /// </summary>
        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        private static bool Near(HazelStake anchor, Vector3 position, float rangeSqr)
        {
            return (anchor.transform.position - position).sqrMagnitude <= rangeSqr;
        }
    }
}
