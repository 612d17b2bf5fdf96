/*
 * Registers a placeable stake and a craftable item that grants it, once Jotunn reports the vanilla
 * prefabs as available. The stake is cloned from a vanilla pole. It copies the campfire's
 * placement rules and durability, and gets two inactive children: a PlayerBase trigger and a ring
 * projector, both sized from the server radius. The ring segment is cloned once from the workbench
 * projector into a persistent, disabled template, and its own material copies are tinted from the
 * client colour. Config edits and server syncs push the radius to the prefab, to placed stakes and
 * to the ghost, and rebuild the item recipe from parsed text. LateUpdate drives the overlay each
 * frame, and OnDestroy unhooks events and frees what the plugin owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace HazelStakes
{
    /// <summary>
    /// A stake driven into the ground. The ground inside its ring stops
    /// producing monsters.
    ///
    /// The stake is a clone of the Hedgerow Stake (wood_pole2) with the
    /// campfire's ground requirements and wear, so it stands anywhere a
    /// campfire stands. It carries its own PlayerBase root with a
    /// PlayerBase EffectArea, and a ring cloned from the workbench's
    /// CircleProjector segment.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class HazelStakesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.valheim.hazelstakes";
        public const string PluginName = "HazelStakes";
        /// <summary>
        /// With VersionStrictness.Patch, every peer must carry this exact version, down to the
        /// patch number.
        /// </summary>
        public const string PluginVersion = "0.1.1";

        /// <summary>
        /// The piece's requirement names ItemPrefabName, so the item must be registered before the
        /// piece is used.
        /// </summary>
        internal const string PrefabName = "HazelStake";
        internal const string ItemPrefabName = "HazelStakeItem";
        /// <summary>
        /// Name of the private piece table; the item's m_buildPieces points at it, so equipping the
        /// item offers only the stake.
        /// </summary>
        private const string StakePieceTable = "HazelStakePieces";
        private const string StandInPrefab = "wood_pole2";      // the Hedgerow Stake, source of the collider and mesh blueprint
        private const string CampfirePrefab = "fire_pit";       // placement and wear parity reference
        private const string WorkbenchPrefab = "piece_workbench"; // the ring blueprint, and the stake's station
        /// <summary>
        /// Used when the configured recipe fails to parse at registration; TryParseRecipe defines
        /// the accepted format.
        /// </summary>
        private const string DefaultRecipe = "Wood:2,Feathers:1,LeatherScraps:1,GreydwarfEye:1";

        internal static ManualLogSource Log;
        /// <summary>
        /// Static so the other classes of the plugin can read current values without a plugin
        /// reference.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<float> OverlayRange;
        internal static ConfigEntry<Color> RingColour;
        internal static ConfigEntry<float> HoverLinger;

        /// <summary>
        /// Stays null until RegisterStake clones the piece; ApplyRadius checks it before touching
        /// the prefab.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// The workbench recipe built by Jotunn; ApplyRecipe does nothing while this is null.
        /// </summary>
        private static Recipe _itemRecipe;
        /// <summary>
        /// Inactive holder for the ring segment template, kept across scenes and destroyed in
        /// OnDestroy.
        /// </summary>
        private static GameObject _templateRoot;
        private static GameObject _segmentTemplate;
        /// <summary>
        /// Source of the segment prefab and of the mask copied into every stake's projector.
        /// </summary>
        private static CircleProjector _benchProjector;
        /// <summary>
        /// Copies made in BuildRingTemplate; the plugin tints them in place and destroys them on
        /// shutdown.
        /// </summary>
        private static readonly List<Material> OwnedMaterials = new List<Material>();
        /// <summary>
        /// Ring density, as segments per metre of radius; 4 is kept only if the workbench gives no
        /// usable count or range. At 4 per metre a 25 m ring gets 100 segments.
        /// </summary>
        private static float _segmentsPerMetre = 4f;
        /// <summary>
        /// Limits the per-material tint log to the first tint run; later colour changes tint
        /// silently.
        /// </summary>
        private static bool _tintReported;
        /// <summary>
        /// Every one of these that a material has is tinted, not just the first found.
        /// </summary>
        private static readonly string[] ColourProperties = { "_Color", "_TintColor", "_BaseColor" };

        private Harmony _harmony;
        private StakeArtwork _artwork;

        private void Awake()
        {
            Log = Logger;
            // Server entries carry this attribute, which is how Jotunn marks an entry as
            // admin-only and server-synchronised; the Client entries go without it.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // Bounded to 1–100 m; the value feeds the trigger sphere, the projector radius and the
            // segment count.
            Radius = Config.Bind("Server", "Radius", 25f,
                new ConfigDescription(
                    "Metres around a stake in which natural spawns are blocked. " +
                    "Also the radius of its ring. 25 matches the campfire.",
                    new AcceptableValueRange<float>(1, 100), adminOnly));
            // No value range here: the text is validated only when parsed, by TryParseRecipe.
            Recipe = Config.Bind("Server", "Recipe", DefaultRecipe,
                new ConfigDescription(
                    "Workbench ingredients for one stake: comma-separated 'Item:amount' pairs using " +
                    "vanilla item prefab names. Keep it at least as costly as a campfire (5 stone, 2 " +
                    "wood). An invalid entry leaves the previous recipe in place.",
                    null, adminOnly));
            OverlayRange = Config.Bind("Server", "OverlayRange", 64f,
                new ConfigDescription(
                    "Metres from a hovered, pinned, or held stake within which other stakes show their rings. " +
                    "Pinning also ends beyond this distance from the pinned stake.",
                    new AcceptableValueRange<float>(10, 256), adminOnly));
            RingColour = Config.Bind("Client", "RingColour", new Color(1f, 0.62f, 0.18f, 1f),
                "Tint of stake rings, so they cannot be confused with the white workbench ring.");
            HoverLinger = Config.Bind("Client", "HoverLinger", 0.5f,
                new ConfigDescription(
                    "Seconds the rings stay on after the crosshair leaves a stake.",
                    new AcceptableValueRange<float>(0, 10)));

            // These handlers run on local edits; they do not cover values received from the
            // server, hence the sync hook below.
            Radius.SettingChanged += (_, _) => ApplyRadius();
            Recipe.SettingChanged += (_, _) => ApplyRecipe();
            RingColour.SettingChanged += (_, _) => TintOwnedMaterials();
            // After a server sync both server-set values are re-applied, since the synced radius
            // or recipe may differ from the local one.
            SynchronizationManager.OnConfigurationSynchronized += (_, _) => { ApplyRadius(); ApplyRecipe(); };
            AddLocalization();

            // RegisterStake removes itself from this event in its finally block, so it runs at
            // most once.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterStake;
            // ApplyRecipe returns early until both the item recipe and ObjectDB items exist, so
            // whichever of these two events fires once both exist is the one that applies it.
            PieceManager.OnPiecesRegistered += ApplyRecipe;
            ItemManager.OnItemsRegistered += ApplyRecipe;

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(PlacementPatches));
            Log.LogInfo($"[HazelStakes] {PluginName} {PluginVersion} loaded (Jotunn {Jotunn.Main.Version})");
        }

        /// <summary>
        /// Runs after the frame's Update calls.
        /// </summary>
        private void LateUpdate() => TerritoryOverlay.Tick();

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterStake;
            PieceManager.OnPiecesRegistered -= ApplyRecipe;
            ItemManager.OnItemsRegistered -= ApplyRecipe;
            // The overlay is reset before the ring materials it may be showing are destroyed.
            TerritoryOverlay.Reset();
            foreach (var mat in OwnedMaterials)
            {
                if (mat) Destroy(mat);
            }
            OwnedMaterials.Clear();
            if (_templateRoot) Destroy(_templateRoot);
            // Null if registration stopped before StakeArtwork.Load.
            _artwork?.Dispose();
            _harmony?.UnpatchSelf();
        }

        private static void AddLocalization()
        {
            // These keys back the "$..." names used in the item and piece configs.
            var localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "piece_hazelstake", "Hazel stake" },
                { "piece_hazelstake_description", "A marked hazel pole. No monster rises from the ground within twenty-five paces of it." },
                { "item_hazelstake", "Hazel stake" },
                { "item_hazelstake_description", "A marked hazel pole. Equip to plant it and mark your territory." },
                { "hazelstake_pin", "Pin territory" },
                { "hazelstake_unpin", "Unpin territory" }
            });
        }

        /// <summary>
        /// Registration order matters: the piece table before the item that points to it, the item
        /// before the piece that costs it, and the ring template before AddMarker reads it. Any
        /// exception is logged and leaves the stake unregistered.
        /// </summary>
        private void RegisterStake()
        {
            try
            {
                var campfire = PrefabManager.Instance.GetPrefab(CampfirePrefab);
                var workbench = PrefabManager.Instance.GetPrefab(WorkbenchPrefab);
                var standIn = PrefabManager.Instance.GetPrefab(StandInPrefab);
                // All three prefabs are needed: the campfire for rules and wear, the workbench for
                // the ring and station, the pole as the clone source.
                if (!campfire || !workbench || !standIn)
                {
                    Log.LogError($"[HazelStakes] vanilla prefab missing ({CampfirePrefab}: {(bool)campfire}, " +
                                 $"{WorkbenchPrefab}: {(bool)workbench}, {StandInPrefab}: {(bool)standIn}); " +
                                 "the stake is not registered.");
                    return;
                }
                _artwork = StakeArtwork.Load(standIn);

                // The recipe must parse before Jotunn sees the ingredient
                // config; an invalid one falls back to the default.
                List<KeyValuePair<string, int>> recipe;
                // Jotunn needs concrete requirements now, so a bad config value falls back to the
                // default here rather than blocking registration.
                if (!TryParseRecipe(Recipe.Value, out recipe, out var parseError))
                {
                    Log.LogWarning($"[HazelStakes] Recipe '{Recipe.Value}' is invalid ({parseError}); " +
                                   $"using '{DefaultRecipe}'.");
                    TryParseRecipe(DefaultRecipe, out recipe, out _);
                }

                // Private table: the stake never appears in the vanilla
                // category tabs. Anyone can still use it.
                var table = new CustomPieceTable(StakePieceTable, new PieceTableConfig { CanRemovePieces = false });
                // With a single piece, the category buttons would only add clutter.
                table.PieceTable.m_hideAdvancedMenu = true; // no category buttons, nothing to scroll pages of
                if (!PieceManager.Instance.AddPieceTable(table))
                {
                    throw new InvalidOperationException("Jotunn rejected the stake piece table");
                }

                // The workbench sells the stake; the item, not the
                // placement, is what the crafter pays for.
                var item = new CustomItem(ItemPrefabName, "Hammer",
                    new ItemConfig
                    {
                        Name = "$item_hazelstake",
                        Description = "$item_hazelstake_description",
                        CraftingStation = WorkbenchPrefab,
                        MinStationLevel = 1,
                        Amount = 1,
                        StackSize = 50,
                        Weight = 1f,
                        Requirements = recipe
                            .Select(r => new RequirementConfig(r.Key, r.Value, 0, true))
                            .ToArray()
                    });
                var shared = item.ItemDrop.m_itemData.m_shared;
                // Linking the private table makes the equipped item open it as its build menu.
                shared.m_buildPieces = table.PieceTable;
                shared.m_useDurability = false;
                shared.m_maxQuality = 1;
                shared.m_canBeReparied = false;
                _artwork.ApplyItem(item.ItemPrefab);
                if (!ItemManager.Instance.AddItem(item))
                {
                    throw new InvalidOperationException("Jotunn rejected 'HazelStakeItem'");
                }
                // Kept so later recipe edits can replace its m_resources in place.
                _itemRecipe = item.Recipe.Recipe;

                var config = new PieceConfig
                {
                    Name = "$piece_hazelstake",
                    Description = "$piece_hazelstake_description",
                    PieceTable = StakePieceTable,
                    Category = PieceCategories.All,
                    Usage = new[] { PieceUsages.Misc },
                    Requirements = new[] { new RequirementConfig(ItemPrefabName, 1, 0, true) }
                };
                // Cloned from the Hedgerow Stake; a failed clone leaves the prefab null, which is
                // logged and ends registration.
                var custom = new CustomPiece(PrefabName, StandInPrefab, config);
                if (!custom.PiecePrefab)
                {
                    Log.LogError($"[HazelStakes] could not clone '{StandInPrefab}'; the stake is not registered.");
                    return;
                }
                _prefab = custom.PiecePrefab;

                _artwork.Apply(_prefab);
                // Must precede AddMarker, which reads _segmentTemplate and _benchProjector set
                // here.
                BuildRingTemplate(workbench);
                ConfigurePiece(_prefab, campfire);
                AddProtection(_prefab);
                AddMarker(_prefab);
                // Added after the child objects exist, so the component is added onto a prefab
                // that already has its PlayerBase and AreaMarker children.
                _prefab.AddComponent<HazelStake>();

                if (!PieceManager.Instance.AddPiece(custom))
                {
                    throw new InvalidOperationException("Jotunn rejected 'HazelStake'");
                }
                ReportCampfire(campfire);
                Log.LogInfo($"[HazelStakes] registered '{PrefabName}' with Hedgerow Stake artwork, " +
                            $"radius {Radius.Value:0.#} m, recipe {FormatRecipe(recipe)}");
            }
            catch (Exception e)
            {
                // A failure after the clone can leave _prefab set even though the piece was never
                // added.
                Log.LogError($"[HazelStakes] failed to register the stake: {e}");
            }
            finally
            {
                // In finally so the handler is detached on success, on early return and on
                // exception alike.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterStake;
            }
        }

        /// <summary>Campfire build behaviour and durability, and no targeting or comfort.</summary>
        private static void ConfigurePiece(GameObject prefab, GameObject campfire)
        {
            var piece = prefab.GetComponent<Piece>();
            var source = campfire.GetComponent<Piece>();
            // Cleared so placing a stake needs no nearby crafting station.
            piece.m_craftingStation = null;

            // Soft-ground, water, wood, slope, ceiling and "not a floor":
            // copied from the campfire rather than re-derived from the mesh.
            piece.m_groundPiece = source.m_groundPiece;
            piece.m_groundOnly = source.m_groundOnly;
            piece.m_cultivatedGroundOnly = source.m_cultivatedGroundOnly;
            piece.m_waterPiece = source.m_waterPiece;
            piece.m_noInWater = source.m_noInWater;
            piece.m_notOnWood = source.m_notOnWood;
            piece.m_notOnTiltingSurface = source.m_notOnTiltingSurface;
            piece.m_inCeilingOnly = source.m_inCeilingOnly;
            piece.m_notOnFloor = source.m_notOnFloor;
            piece.m_onlyInTeleportArea = source.m_onlyInTeleportArea;
            piece.m_allowedInDungeons = source.m_allowedInDungeons;
            piece.m_vegetationGroundOnly = source.m_vegetationGroundOnly;

            // No comfort bonus, and enemies do not pick the stake as a target.
            piece.m_comfort = 0;
            piece.m_primaryTarget = false;
            piece.m_randomTarget = false;

            var wear = prefab.GetComponent<WearNTear>();
            var campfireWear = campfire.GetComponent<WearNTear>();
            // Copied only when both components exist; otherwise the stake keeps the pole's values
            // and an error is logged.
            if (wear && campfireWear)
            {
                wear.m_health = campfireWear.m_health;
                wear.m_materialType = campfireWear.m_materialType;
                wear.m_damages = campfireWear.m_damages;
                wear.m_minToolTier = campfireWear.m_minToolTier;
                wear.m_burnable = campfireWear.m_burnable;
                wear.m_ashDamageImmune = campfireWear.m_ashDamageImmune;
                wear.m_ashDamageResist = campfireWear.m_ashDamageResist;
                wear.m_supports = campfireWear.m_supports;
            }
            else
            {
                Log.LogError($"[HazelStakes] WearNTear missing (stake: {(bool)wear}, campfire: " +
                             $"{(bool)campfireWear}); durability is not at campfire parity.");
            }
            // Set outside the copy, so it holds even when the campfire reference is missing.
            if (wear) wear.m_noRoofWear = false;

            // Aoe components inherited from the clone source are removed immediately, so they are
            // already gone when the piece is registered.
            foreach (var leftover in prefab.GetComponentsInChildren<Aoe>(includeInactive: true))
            {
                DestroyImmediate(leftover);
            }

            Log.LogInfo($"[HazelStakes] campfire parity: health {wear?.m_health}, material {wear?.m_materialType}, " +
                        $"groundOnly {piece.m_groundOnly}, noInWater {piece.m_noInWater}, notOnWood {piece.m_notOnWood}, " +
                        $"allowedInDungeons {piece.m_allowedInDungeons}, rain wear off, static target off");
        }

        private static void AddProtection(GameObject prefab)
        {
            // Starts inactive, so neither the trigger nor the EffectArea runs on the prefab;
            // clones carry it inactive too.
            var root = new GameObject("PlayerBase");
            root.SetActive(false);
            root.transform.SetParent(prefab.transform, false);
            // Trigger colliders on this layer are the ones characters overlap against.
            root.layer = LayerMask.NameToLayer("character_trigger");

            var zone = root.AddComponent<SphereCollider>();
            zone.isTrigger = true;
            // Radius at registration time; later changes go through HazelStake.ApplyRadius.
            zone.radius = Radius.Value;

            var area = root.AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.PlayerBase;
        }

        /// <summary>
        /// The stake's ground ring: a CircleProjector drawing the cloned
        /// workbench segment at the configured radius.
        /// </summary>
        private static void AddMarker(GameObject prefab)
        {
            // Inactive like the protection root, so the projector does not build segments on the
            // prefab.
            var root = new GameObject("AreaMarker");
            root.SetActive(false);
            root.transform.SetParent(prefab.transform, false);

            var projector = root.AddComponent<CircleProjector>();
            projector.m_prefab = _segmentTemplate;
            projector.m_radius = Radius.Value;
            // Scales the segment count with the radius so the ring keeps the workbench's spacing.
            projector.m_nrOfSegments = SegmentsFor(Radius.Value);
            projector.m_turns = 1f;
            projector.m_sliceLines = false;
            // Zero speed keeps the ring still.
            projector.m_speed = 0f;
            // The mask is copied only when a workbench projector was found.
            if (_benchProjector) projector.m_mask = _benchProjector.m_mask;
        }

        /// <summary>
        /// The ring segment: a clone of the workbench's own CircleProjector
        /// segment, waiting in a disabled template root, never placed in
        /// the world.
        /// </summary>
        private static void BuildRingTemplate(GameObject workbench)
        {
            var station = workbench.GetComponent<CraftingStation>();
            // Prefers the projector on the station's area marker; otherwise any projector under
            // the workbench, inactive ones included.
            _benchProjector = station && station.m_areaMarker
                ? station.m_areaMarker.GetComponent<CircleProjector>()
                : workbench.GetComponentInChildren<CircleProjector>(includeInactive: true);
            // The exception is caught by RegisterStake, which then stops before the piece is
            // added.
            if (!_benchProjector || !_benchProjector.m_prefab)
            {
                throw new InvalidOperationException("piece_workbench has no CircleProjector segment to clone");
            }
            // Density is segments divided by the build range, or by the projector radius when the
            // range is not positive. For example, 80 segments over 20 m gives 4 per metre.
            var benchRadius = station && station.m_rangeBuild > 0
                ? station.m_rangeBuild
                : _benchProjector.m_radius;
            if (benchRadius > 0f && _benchProjector.m_nrOfSegments > 0)
            {
                _segmentsPerMetre = _benchProjector.m_nrOfSegments / benchRadius;
            }

            // Persistent and disabled: nothing in it Awakes.
            _templateRoot = new GameObject("HazelStakes_Templates");
            _templateRoot.SetActive(false);
            // Survives scene loads, so every stake placed later can still use the segment.
            DontDestroyOnLoad(_templateRoot);

            // Instantiated under the inactive root, so the copy's components do not wake or show
            // in the world.
            _segmentTemplate = Instantiate(_benchProjector.m_prefab, _templateRoot.transform);
            _segmentTemplate.name = "HazelStake_ring_segment";

            // Render components only: colliders are stripped. Materials are
            // copied and owned so tinting never writes through into the
            // shared segment asset.
            foreach (var col in _segmentTemplate.GetComponentsInChildren<Collider>(includeInactive: true))
            {
                DestroyImmediate(col);
            }
            // Null material slots stay null in the copy, so slot positions still line up with the
            // renderer's submeshes.
            foreach (var renderer in _segmentTemplate.GetComponentsInChildren<Renderer>(includeInactive: true))
            {
                var owned = renderer.sharedMaterials
                    .Select(m => m
                        ? new Material(m) { name = m.name + " (HazelStake)" }
                        : null)
                    .ToArray();
                // Only real materials are tracked for tinting and destruction.
                OwnedMaterials.AddRange(owned.Where(m => m));
                renderer.sharedMaterials = owned;
            }
            TintOwnedMaterials();
            Log.LogInfo($"[HazelStakes] ring cloned from piece_workbench segment '{_benchProjector.m_prefab.name}': " +
                        $"{_benchProjector.m_nrOfSegments} segments at {benchRadius:0.#} m, " +
                        $"{OwnedMaterials.Count} material(s) copied");
        }

        /// <summary>
        /// Recolours every cloned material's colour and emission channels in
        /// place (re-run on colour change). Each colour channel keeps its
        /// alpha, scaled by the tint's; a lit emission channel keeps its
        /// intensity.
        /// </summary>
        private static void TintOwnedMaterials()
        {
            var tint = RingColour.Value;
            foreach (var mat in OwnedMaterials)
            {
                if (!mat) continue;
                var done = new List<string>();
                foreach (var prop in ColourProperties)
                {
                    if (!mat.HasProperty(prop)) continue;
                    var old = mat.GetColor(prop);
                    // The colour takes the tint's RGB, and its alpha is the old alpha times the
                    // tint's. An old alpha of 0.5 with a tint alpha of 1 stays 0.5.
                    mat.SetColor(prop, new Color(tint.r, tint.g, tint.b, old.a * tint.a));
                    done.Add(prop);
                }
                if (mat.HasProperty("_EmissionColor"))
                {
                    var old = mat.GetColor("_EmissionColor");
                    // Brightness is the strongest emission channel. Old emission (2, 1, 0.5) gives
                    // 2, so the new emission is the tint times 2. A black emission is left alone.
                    var intensity = Mathf.Max(old.r, Mathf.Max(old.g, old.b));
                    if (intensity > 0f)
                    {
                        mat.SetColor("_EmissionColor", new Color(tint.r, tint.g, tint.b) * intensity);
                        done.Add("_EmissionColor");
                    }
                }
                // Each material is logged with which properties were tinted, or with a note that
                // none were found.
                if (!_tintReported)
                {
                    Log.LogInfo($"[HazelStakes] ring material '{mat.name}' shader '{mat.shader?.name}': " +
                                (done.Count > 0 ? "tinted " + string.Join(", ", done) : "no colour property found"));
                }
            }
            _tintReported = true;
        }

        /// <summary>
        /// Campfire investigation, logged at registration: each of the
        /// fire_pit's player-base EffectAreas, by path, radius and layer.
        /// </summary>
        private static void ReportCampfire(GameObject campfire)
        {
            var fireplace = campfire.GetComponent<Fireplace>();
            // Without a Fireplace this is empty, so nothing is reported as under a burning-state
            // object.
            var burningObjects = fireplace
                ? new[] { fireplace.m_enabledObject, fireplace.m_enabledObjectLow, fireplace.m_enabledObjectHigh,
                          fireplace.m_fullObject, fireplace.m_halfObject, fireplace.m_emptyObject }
                : Array.Empty<GameObject>();
            var areas = campfire.GetComponentsInChildren<EffectArea>(includeInactive: true);
            for (var i = 0; i < areas.Length; i++)
            {
                var area = areas[i];
                // A bit test, so an area whose type combines PlayerBase with other flags still
                // counts.
                if ((area.m_type & EffectArea.Type.PlayerBase) == 0) continue;
                var collider = area.GetComponent<Collider>();
                // Sphere radius is scaled by the x world scale. Other colliders report half their
                // bounds diagonal; an area without a collider reports 0.
                var radius = collider is SphereCollider sphere
                    ? sphere.radius * area.transform.lossyScale.x
                    : collider ? collider.bounds.extents.magnitude : 0f;
                var underPlayerBase = fireplace && fireplace.m_playerBaseObject &&
                                      area.transform.IsChildOf(fireplace.m_playerBaseObject.transform);
                var underBurningState = burningObjects.Any(o =>
                    o && area.transform.IsChildOf(o.transform));
                Log.LogInfo($"[HazelStakes] {CampfirePrefab} player-base area at '{PathOf(area.transform, campfire.transform)}': " +
                            $"type {area.m_type}, radius {radius:0.##} m, layer {LayerMask.LayerToName(area.gameObject.layer)}, " +
                            $"under m_playerBaseObject {underPlayerBase}, under a burning-state object {underBurningState}");
            }
        }

        /// <summary>
        /// Builds a slash path from root to t by walking parents. Child "A" under "B" under the
        /// root gives "root/B/A". If t is not under root, the walk stops at the top of t's
        /// hierarchy and the root's name is still put first.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            while (t && t != root)
            {
                parts.Add(t.name);
                t = t.parent;
            }
            parts.Add(root.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Ring segment count for a radius, at the workbench ring's density.
        /// </summary>
        internal static int SegmentsFor(float radius)
        {
            // Clamped to 8–400. At 4 per metre, a 1 m radius gives 4, raised to 8, and a 100 m
            // radius gives exactly 400.
            return Mathf.Clamp(Mathf.RoundToInt(radius * _segmentsPerMetre), 8, 400);
        }

        private static void ApplyRadius()
        {
            var r = Radius.Value;
            // Updating the prefab means future placements start with the new radius, as do the
            // already placed stakes and the ghost below.
            if (_prefab) HazelStake.ApplyRadius(_prefab, r);
            foreach (var stake in HazelStake.Placed) stake.ApplyRadius(r);
            if (TerritoryOverlay.Ghost) TerritoryOverlay.Ghost.ApplyRadius(r);
        }

        private static void ApplyRecipe()
        {
            // Does nothing until the item recipe exists and ObjectDB is populated, since names
            // cannot be resolved before then.
            if (!_itemRecipe || !ObjectDB.instance || ObjectDB.instance.m_items.Count == 0) return;
            if (!TryParseRecipe(Recipe.Value, out var recipe, out var error))
            {
                Log.LogWarning($"[HazelStakes] Recipe '{Recipe.Value}' is invalid ({error}); keeping the current recipe.");
                return;
            }
            // All or nothing: one unknown item returns before m_resources is touched, so the last
            // good recipe stays.
            var requirements = new List<Piece.Requirement>();
            foreach (var r in recipe)
            {
                var item = ObjectDB.instance.GetItemPrefab(r.Key)?.GetComponent<ItemDrop>();
                if (!item)
                {
                    Log.LogWarning($"[HazelStakes] Recipe item '{r.Key}' is not a known item; keeping the current recipe.");
                    return;
                }
                // m_recover is set to true on every ingredient.
                requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Value, m_recover = true });
            }
            _itemRecipe.m_resources = requirements.ToArray();
            Log.LogInfo($"[HazelStakes] workbench recipe applied: {FormatRecipe(recipe)}");
        }

        /// <summary>
        /// Splits on commas, then on one colon per part. "Wood:2,Feathers:1" gives (Wood, 2) and
        /// (Feathers, 1). An empty part, such as from a trailing comma, or a second colon fails the
        /// whole text. Duplicate names stay as separate entries. Item names are not checked here.
        /// </summary>
        internal static bool TryParseRecipe(string text, out List<KeyValuePair<string, int>> recipe, out string error)
        {
            recipe = new List<KeyValuePair<string, int>>();
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "empty";
                return false;
            }
            foreach (var part in text.Split(','))
            {
                var halves = part.Split(':');
                if (halves.Length != 2 || string.IsNullOrWhiteSpace(halves[0]) ||
                    !int.TryParse(halves[1].Trim(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount < 1 || amount > 999)
                {
                    error = $"'{part.Trim()}' is not 'Item:amount' with an amount from 1 to 999";
                    return false;
                }
                recipe.Add(new KeyValuePair<string, int>(halves[0].Trim(), amount));
            }
            return true;
        }

        /// <summary>
        /// Lists the amount before the name: "2 Wood, 1 Feathers".
        /// </summary>
        private static string FormatRecipe(IEnumerable<KeyValuePair<string, int>> recipe) =>
            string.Join(", ", recipe.Select(r => $"{r.Value} {r.Key}"));
    }
}
