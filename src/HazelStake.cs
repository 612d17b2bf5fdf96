/*
 * Attaches to each stake to size its guarded collider and boundary ring from the configured
 * radius, tell a player-placed stake from a placement ghost, and pass look-and-use input to the
 * territory overlay. Awake sizes the instance, then Start decides whether it counts as placed, and
 * only then switches on protection and joins the shared Placed set. The enable, disable and
 * destroy callbacks keep that set in step afterwards. Hover and interact calls feed the overlay,
 * which holds the pin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HazelStakes
{
    public class HazelStake : MonoBehaviour, Hoverable, Interactable
    {
        internal const string ProtectionName = "PlayerBase"; // guarded-area collider on every stake
        internal const string MarkerName = "AreaMarker";     // boundary ring
        /// <summary>
        /// Shared by all instances and holding only stakes judged placed in Start; because a
        /// HashSet ignores duplicates, a stake that OnEnable adds again is not listed twice.
        /// </summary>
        internal static readonly HashSet<HazelStake> Placed = new HashSet<HazelStake>();

        private ZNetView _nview;
        private Piece _piece;
        private GameObject _protection;
        private GameObject _marker;
        private CircleProjector _projector;
        private bool _placed;

        internal bool IsPlaced => _placed;
        internal CircleProjector Projector => _projector;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            _protection = transform.Find(ProtectionName)?.gameObject;
            _marker = transform.Find(MarkerName)?.gameObject;
            _projector = _marker ? _marker.GetComponent<CircleProjector>() : null;

            // Every instance gets its own radius before anything else reads the zone.
            ApplyRadius(HazelStakesPlugin.Radius.Value);
        }

        private void Start()
        {
            // Tell a placed stake from a ghost.
            _placed = _nview && _nview.IsValid() && _piece && _piece.IsPlacedByPlayer();
            // A ghost returns here, so this code never switches on its protection and it never
            // joins Placed.
            if (!_placed)
            {
                return;
            }

            if (_protection) _protection.SetActive(true);

            Placed.Add(this);
        }

        private void OnEnable()
        {
            // On the first enable Start has not yet run and _placed is still false, so nothing is
            // added; Start makes that first add.
            if (_placed) Placed.Add(this);
        }

        private void OnDisable()
        {
            if (!_placed) return;
            Placed.Remove(this);
            TerritoryOverlay.Forget(this);
            // Clears the ring's own active flag, so it stays hidden if the stake is enabled again.
            SetMarker(false);
        }

        private void OnDestroy()
        {
            // The stake's gone: drop any pin on it.
            Placed.Remove(this);
            TerritoryOverlay.Forget(this);
        }

        // The marker's toggled, not destroyed, and only flipped when its state differs.
        internal void SetMarker(bool visible)
        {
            if (_marker && _marker.activeSelf != visible) _marker.SetActive(visible);
        }

        // Instances each carry their own protection clone, so radius is set one instance at a
        // time.
        internal void ApplyRadius(float radius) => ApplyRadius(gameObject, radius);

        /// <summary>
        /// Static so it can size any stake object by looking up its children by name; a missing
        /// collider or ring child is skipped rather than failing.
        /// </summary>
        internal static void ApplyRadius(GameObject stake, float radius)
        {
            Transform protection = stake.transform.Find(ProtectionName);
            SphereCollider col = protection ? protection.GetComponent<SphereCollider>() : null;
            if (col) col.radius = radius;

            // The ring is drawn at exactly the collider's radius.
            Transform marker = stake.transform.Find(MarkerName);
            CircleProjector projector = marker ? marker.GetComponent<CircleProjector>() : null;
            if (projector)
            {
                projector.m_radius = radius;
                projector.m_nrOfSegments = HazelStakesPlugin.SegmentsFor(radius);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use, ghosts and other players' input are ignored.
            if (hold || !_placed || user != Player.m_localPlayer) return false;
            TerritoryOverlay.TogglePin(this);
            // Returns false in every case, including after a toggle.
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText()
        {
            if (!_placed) return "";
            // Reported on every hover-text request, so the overlay learns which stake is being
            // looked at.
            TerritoryOverlay.NoteHover(this);
            string action = TerritoryOverlay.IsPinned ? "$hazelstake_unpin" : "$hazelstake_pin";
            // $KEY_Use is the key's name rather than one hardcoded, so a rebind shows through.
            return Localization.instance.Localize($"{_piece.m_name}\n[<color=yellow><b>$KEY_Use</b></color>] {action}");
        }

        public string GetHoverName()
        {
            if (!_piece) return "";
            return _piece.m_name;
        }

        public float GetHoverOffset() => 0f;
    }
}
