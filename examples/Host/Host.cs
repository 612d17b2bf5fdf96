/*
 * Plays the game and BepInEx for the plug-in, and no more: loads it as BepInEx's chainloader does,
 * makes the game's prefabs when the world loads, and turns each command into what a player or a
 * server would do, then runs a frame. All that happens to stakes is the plug-in's own code.
 */
using System;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HazelStakes
{
    /// <summary>
    /// Owns the one manager object that holds Jotunn and the plug-in. Each call to Run carries out
    /// one command and then advances one frame of FrameTime. Dispose destroys the manager, if it
    /// still exists, and ends the loop.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Each frame advances the game by 1/30 s, so "wait" turns seconds into a count of frames.
        /// </summary>
        private const float FrameTime = 1f / 30f;
        private readonly GameObject _manager;
        /// <summary>
        /// Stays null until "start". Commands that use the player before then throw
        /// NullReferenceException, and Run reports that as a failed command.
        /// </summary>
        private Player _player;
        /// <summary>
        /// This is the piece the player looks at, and Frame polls its hover text. _hoverText keeps
        /// the last text reported, so a hover line is printed only when the text changes.
        /// </summary>
        private Piece _looked;
        private string _hoverText;

        public Host()
        {
            // One manager object: Jotunn first, as the plug-in depends on it, then the plug-in.
            _manager = new GameObject("BepInEx_Manager");
            _manager.AddComponent<Jotunn.Main>();
            Plugin = _manager.AddComponent<HazelStakesPlugin>();
        }

        public HazelStakesPlugin Plugin { get; }
        public Player Player => _player;

        /// <summary>Runs one command and a frame; false once the command was quit.</summary>
        public bool Run(string line)
        {
            // Words are split on single spaces with empty entries dropped, so "set  A  B" and "set
            // A B" read alike.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A blank line runs no frame and keeps the loop going.
            if (words.Length == 0) return true;
            try
            {
                Command(words);
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or NullReferenceException)
            {
                Say($"cannot do '{line}': {e.Message}");
            }
            // The frame runs even after a failed command or "quit", so a pending Object.Destroy
            // takes effect before Run returns.
            Frame();
            return words[0] != "quit";
        }

        private void Command(string[] words)
        {
            switch (words[0])
            {
                case "set":
                    // Section and key are one word each, and the rest of the line is rejoined with
                    // single spaces as the value. For example, "set General Radius 30" passes "30"
                    // to the entry.
                    var entry = Plugin.Config[words[1], words[2]];
                    if (entry == null) Say($"no setting [{words[1]}] {words[2]}");
                    else entry.SetSerializedValue(string.Join(" ", words.Skip(3)));
                    break;
                case "sync":
                    // The value is the rest of the line, and a false result is reported.
                    if (!SynchronizationManager.Instance.ApplyFromServer(words[1], string.Join(" ", words.Skip(2))))
                        Say($"the server does not set {words[1]}");
                    break;
                case "start":
                    StartWorld();
                    break;
                case "give":
                    // An unknown prefab name gives null, which fails inside AddItem. A non-numeric
                    // count throws FormatException. Run reports both.
                    _player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(words[1]), int.Parse(words[2]));
                    break;
                case "craft":
                    Craft();
                    break;
                case "equip":
                    // Only the first stake in inventory order is equipped. Equipping a build item
                    // gives the player a placement ghost.
                    var stake = _player.GetInventory().GetAllItems().FirstOrDefault(IsStake);
                    if (stake == null) Say("no stake to equip");
                    else _player.EquipItem(stake);
                    break;
                case "move":
                    // Coordinates are x and z with height 0: "move 10 5" puts the player at (10,
                    // 0, 5).
                    _player.transform.position = Point(words);
                    break;
                case "place":
                    // The player reads this flag in its next Update, so the piece is placed during
                    // the frame that Run runs next.
                    _player.m_placePressed = true;
                    break;
                case "look":
                    // Without two coordinates this clears the look. With them, it picks the
                    // nearest player-placed piece within 2 m. Clearing _hoverText makes the next
                    // frame report the text again, even if it is unchanged.
                    _looked = words.Length < 3 ? null : Nearest(Point(words), 2f);
                    _hoverText = null;
                    // The message appears only when exactly two coordinates were given.
                    if (words.Length == 3 && !_looked) Say("nothing there");
                    break;
                case "use":
                    // "use hold" passes hold as true. A missing piece or one with no Interactable
                    // does nothing.
                    _looked?.GetComponent<Interactable>()?.Interact(_player, words.Length > 1 && words[1] == "hold", false);
                    break;
                case "wait":
                    // The loop runs from 1, so the extra frame that Run adds completes the count.
                    // "wait 1" rounds 1 / (1/30) to 30, runs 29 frames here, and reaches 30 with
                    // Run's frame.
                    for (var i = 1; i < Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) / FrameTime); i++) Frame();
                    break;
                case "destroy":
                    // The distance limit is float.MaxValue, so any player-placed piece counts,
                    // however far it is.
                    var piece = Nearest(Point(words), float.MaxValue);
                    if (!piece) Say("nothing to destroy");
                    else Object.Destroy(piece.gameObject);
                    break;
                case "spawn":
                    // Nothing is spawned. The command only reports whether the point, taken at
                    // height 0, lies inside an enabled player-base area.
                    var refused = EffectArea.IsPointInsideArea(Point(words), EffectArea.Type.PlayerBase);
                    Say($"spawn at {words[1]} {words[2]}: {(refused ? "refused, inside a player base" : "allowed")}");
                    break;
                case "status":
                    Status();
                    break;
                case "quit":
                    // Destroying the manager removes both Jotunn and the plug-in at the end of the
                    // frame that Run runs next.
                    Object.Destroy(_manager);
                    break;
                default:
                    Say($"unknown command '{words[0]}'");
                    break;
            }
        }

        // The HUD asks the hovered object for its text every frame.
        private void Frame()
        {
            // Unity's bool test is also false once the looked-at piece has been destroyed, so
            // polling stops by itself.
            if (_looked)
            {
                var text = _looked.GetComponent<Hoverable>()?.GetHoverText();
                if (text != _hoverText) Say($"hover: {_hoverText = text}");
            }
            PlayerLoop.RunFrame(FrameTime);
        }

        private void StartWorld()
        {
            // The game keeps its prefabs out of the world, so none of them wakes.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            // Both objects are active, so their Awake sets the static instance that "give" and
            // "craft" read from.
            var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            var db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            foreach (var name in new[] { "Wood", "Feathers", "LeatherScraps", "GreydwarfEye", "Stone", "Hammer" })
            {
                var item = Prefab(prefabs, name);
                // The shared name is built from the prefab name, so "GreydwarfEye" becomes
                // "$item_greydwarfeye". The inventory counts and removes items by this name, so
                // recipe requirements match items through it.
                item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                db.m_items.Add(item);
            }

            var firePit = Prefab(prefabs, "fire_pit");
            var firePiece = firePit.AddComponent<Piece>();
            firePiece.m_name = "$piece_firepit";
            firePiece.m_groundOnly = firePiece.m_noInWater = firePiece.m_notOnWood = true;
            var fireWear = firePit.AddComponent<WearNTear>();
            fireWear.m_health = 1000f;
            fireWear.m_materialType = WearNTear.MaterialType.Stone;
            fireWear.m_burnable = false;
            // The base area is a 25 m sphere under the fire pit. Since the prefab sits under the
            // inactive root, only an active copy of the pit enables the area and makes "spawn"
            // refuse near it.
            var playerBase = Prefab(firePit, "PlayerBase");
            playerBase.layer = LayerMask.NameToLayer("character_trigger");
            playerBase.AddComponent<SphereCollider>().radius = 25f;
            playerBase.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
            firePit.AddComponent<Fireplace>().m_playerBaseObject = playerBase;

            // The workbench's ring: 80 segments over its 20 m build range.
            var segment = Prefab(prefabs, "AreaMarker_segment");
            var material = new Material(Shader.Find("Particles/Standard Unlit")) { name = "area_marker" };
            material.SetColor("_Color", new Color(1f, 1f, 1f, 0.5f));
            material.SetColor("_EmissionColor", new Color(2f, 1f, 0.5f));
            segment.AddComponent<MeshRenderer>().sharedMaterial = material;
            segment.AddComponent<BoxCollider>();
            var workbench = Prefab(prefabs, "piece_workbench");
            var station = workbench.AddComponent<CraftingStation>();
            station.m_rangeBuild = 20f;
            station.m_areaMarker = Prefab(workbench, "AreaMarker");
            var projector = station.m_areaMarker.AddComponent<CircleProjector>();
            projector.m_prefab = segment;
            projector.m_radius = 20f;
            projector.m_nrOfSegments = 80;

            var pole = Prefab(prefabs, "wood_pole2");
            pole.AddComponent<Piece>().m_name = "$piece_woodpole2";
            pole.AddComponent<WearNTear>();
            pole.AddComponent<ZNetView>();
            pole.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "wood_pole" };
            pole.AddComponent<BoxCollider>();
            // Only the buildable pieces go into the scene's prefab list. Items are registered in
            // the object database above.
            scene.m_prefabs.AddRange(new[] { firePit, workbench, pole });

            // The prefabs and both databases are filled before LoadWorld runs. The player is
            // created afterwards, and its Awake makes it the local player.
            Jotunn.Main.LoadWorld();
            _player = new GameObject("Player").AddComponent<Player>();
            Say("world loaded");
        }

        private static GameObject Prefab(GameObject parent, string name)
        {
            var prefab = new GameObject(name);
            // With worldPositionStays false the child keeps a zero local position. Under the
            // inactive root, the child stays inactive.
            prefab.transform.SetParent(parent.transform, false);
            return prefab;
        }

        // At the workbench, by the recipe that the object database holds now.
        private void Craft()
        {
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.name == HazelStakesPlugin.ItemPrefabName);
            var inventory = _player.GetInventory();
            if (recipe == null)
            {
                Say("no stake recipe");
                return;
            }
            // All shortfalls are gathered before anything is taken, so a failed craft removes
            // nothing. If 2 Wood are needed and 1 is held, the output is "missing: 2 Wood".
            var missing = recipe.m_resources
                .Where(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
                .Select(r => $"{r.m_amount} {r.m_resItem.name}").ToList();
            if (missing.Count > 0)
            {
                Say($"cannot craft, missing: {string.Join(", ", missing)}");
                return;
            }
            foreach (var r in recipe.m_resources) inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
            // The result arrives as one new stack of the recipe's amount.
            inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
            Say($"crafted {recipe.m_amount} {recipe.m_item.name}");
        }

        private void Status()
        {
            // FindObjectsOfType sees only active stakes, both ghosts and placed ones. A stake
            // missing its protection or marker child throws, and Run reports that.
            foreach (var stake in Object.FindObjectsOfType<HazelStake>())
            {
                var protection = stake.transform.Find(HazelStake.ProtectionName);
                var marker = stake.transform.Find(HazelStake.MarkerName).gameObject;
                var segments = marker.transform.Cast<Transform>().ToList();
                // The colour comes from the first segment whose renderer has a material. It prints
                // "-" when there is none.
                var colour = segments.Select(s => s.GetComponent<Renderer>()?.sharedMaterial).FirstOrDefault(m => m)?.GetColor("_Color");
                Say(string.Format(CultureInfo.InvariantCulture,
                    "{0} at {1:0.#} {2:0.#}: placed {3}, protection {4} r={5:0.#}, ring {6} r={7:0.#}, segments {8}/{9}, colour {10}",
                    stake.IsPlaced ? "stake" : "ghost", stake.transform.position.x, stake.transform.position.z, stake.IsPlaced,
                    protection.gameObject.activeInHierarchy ? "on" : "off", protection.GetComponent<SphereCollider>().radius,
                    marker.activeInHierarchy ? "shown" : "hidden", stake.Projector.m_radius,
                    segments.Count(s => s.gameObject.activeSelf), stake.Projector.m_nrOfSegments, colour?.ToString() ?? "-"));
            }
            Say($"pinned: {(TerritoryOverlay.IsPinned ? "yes" : "no")}");
            // Before "start" there is no player, so only the pinned line is printed.
            if (!_player) return;
            var held = _player.m_rightItem;
            Say($"held: {(held == null ? "nothing" : $"{held.m_dropPrefab.name} x{held.m_stack}")}");
            Say($"inventory: {string.Join(", ", _player.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}"))}");
        }

        /// <summary>
        /// A stake is recognised by its drop prefab's name, not by its item name.
        /// </summary>
        private static bool IsStake(ItemDrop.ItemData item) => item.m_dropPrefab.name == HazelStakesPlugin.ItemPrefabName;

        private static Vector3 Point(string[] words) => new Vector3(
            float.Parse(words[1], CultureInfo.InvariantCulture), 0f, float.Parse(words[2], CultureInfo.InvariantCulture));

        /// <summary>
        /// Height is ignored, so pieces are compared on the ground plane alone.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

        // The placed piece nearest the point, within the distance.
        private static Piece Nearest(Vector3 point, float within) => Object.FindObjectsOfType<Piece>()
            .Where(p => p.IsPlacedByPlayer() && FlatDistance(p.transform.position, point) <= within)
            .OrderBy(p => FlatDistance(p.transform.position, point)).FirstOrDefault();

        private static void Say(string text) => Console.WriteLine(text);

        /// <summary>The game quits: the plug-in is unloaded if it is still there, and every object goes.</summary>
        public void Dispose()
        {
            // The manager is already gone after "quit", and this test skips destroying it a second
            // time.
            if (_manager) Object.Destroy(_manager);
            PlayerLoop.Quit();
        }
    }
}
