/*
 * A small working replacement of the Jotunn mod library, written from what the plug-in calls: it
 * finds the game's prefabs, clones custom items and pieces under an inactive holder, puts them into
 * the game's object database, scene and piece tables when the world loads, raising its events in
 * the game's order, adds translations, and takes admin-only config values sent by a server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    /// <summary>The library's own plug-in; loading it starts its managers afresh.</summary>
    [BepInPlugin(ModGuid, "Jotunn", Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string Version = "2.0.0";

        private void Awake()
        {
            PrefabManager.Instance = new PrefabManager();
            ItemManager.Instance = new ItemManager();
            PieceManager.Instance = new PieceManager();
            SynchronizationManager.Instance = new SynchronizationManager();
        }

        /// <summary>Stand-in only: the host has loaded a world and made the game's prefabs.</summary>
        public static void LoadWorld()
        {
            PrefabManager.Instance.VanillaPrefabsAvailable();
            ItemManager.Instance.Register();
            PieceManager.Instance.Register();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private GameObject _holder;

        internal PrefabManager() => OnVanillaPrefabsAvailable = null;

        public static PrefabManager Instance { get; internal set; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Inactive, so that nothing cloned under it wakes.</summary>
        internal Transform Holder
        {
            get
            {
                if (!_holder)
                {
                    _holder = new GameObject("JotunnPrefabs");
                    _holder.SetActive(false);
                }
                return _holder.transform;
            }
        }

        public GameObject GetPrefab(string name) =>
            (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null) ??
            (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);

        internal GameObject Clone(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (!source) return null;
            var clone = UnityEngine.Object.Instantiate(source, Holder);
            clone.name = name;
            return clone;
        }

        internal void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class ItemManager
    {
        private readonly List<CustomItem> _items = new List<CustomItem>();

        internal ItemManager() => OnItemsRegistered = null;

        public static ItemManager Instance { get; internal set; } = new ItemManager();
        public static event Action OnItemsRegistered;

        public bool AddItem(CustomItem item)
        {
            if (!item.ItemPrefab || _items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            _items.Add(item);
            return true;
        }

        internal void Register()
        {
            foreach (var item in _items)
            {
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
                ObjectDB.instance.m_recipes.Add(item.Recipe.Resolve());
            }
            OnItemsRegistered?.Invoke();
        }
    }

    public class PieceManager
    {
        private readonly List<CustomPieceTable> _tables = new List<CustomPieceTable>();
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        internal PieceManager() => OnPiecesRegistered = null;

        public static PieceManager Instance { get; internal set; } = new PieceManager();
        public static event Action OnPiecesRegistered;

        public bool AddPieceTable(CustomPieceTable table)
        {
            if (_tables.Any(t => t.PieceTable.name == table.PieceTable.name)) return false;
            _tables.Add(table);
            return true;
        }

        public bool AddPiece(CustomPiece piece)
        {
            if (!piece.PiecePrefab || _pieces.Any(p => p.PiecePrefab.name == piece.PiecePrefab.name)) return false;
            _pieces.Add(piece);
            return true;
        }

        internal void Register()
        {
            foreach (var piece in _pieces)
            {
                ZNetScene.instance.m_prefabs.Add(piece.PiecePrefab);
                _tables.First(t => t.PieceTable.name == piece.PieceConfig.PieceTable).PieceTable.m_pieces.Add(piece.PiecePrefab);
                piece.Piece.m_resources = RequirementConfig.Resolve(piece.PieceConfig.Requirements);
            }
            OnPiecesRegistered?.Invoke();
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        /// <summary>
        /// Every call makes a new, empty CustomLocalization here, whereas Jotunn keeps one per mod
        /// and hands back that same one.
        /// </summary>
        public CustomLocalization GetLocalization() => new CustomLocalization();
    }

    public class SynchronizationManager
    {
        internal SynchronizationManager() => OnConfigurationSynchronized = null;

        public static SynchronizationManager Instance { get; internal set; } = new SynchronizationManager();
        public static event EventHandler OnConfigurationSynchronized;

        /// <summary>
        /// Stand-in only: a value that the server sent for the entry of that key. Only admin-only
        /// entries take it; says whether any did.
        /// </summary>
        public bool ApplyFromServer(string key, string value)
        {
            var entries = UnityEngine.Object.FindObjectsOfType<BaseUnityPlugin>().SelectMany(p => p.Config.Values)
                .Where(e => e.Definition.Key == key &&
                            e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly))
                .ToList();
            foreach (var entry in entries)
            {
                entry.Synchronising = true;
                try
                {
                    entry.SetSerializedValue(value);
                }
                finally
                {
                    entry.Synchronising = false;
                }
            }
            if (entries.Count > 0) OnConfigurationSynchronized?.Invoke(this, EventArgs.Empty);
            return entries.Count > 0;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.Clone(name, basePrefabName);
            if (!ItemPrefab) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            itemConfig.Apply(ItemDrop.m_itemData.m_shared);
            Recipe = new CustomRecipe(itemConfig, ItemDrop);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }

    public class CustomRecipe
    {
        private readonly ItemConfig _config;

        internal CustomRecipe(ItemConfig config, ItemDrop item)
        {
            _config = config;
            Recipe = new Recipe
            {
                name = "Recipe_" + item.name, m_item = item, m_amount = config.Amount, m_minStationLevel = config.MinStationLevel
            };
        }

        public Recipe Recipe { get; }

        internal Recipe Resolve()
        {
            Recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(_config.CraftingStation)?.GetComponent<CraftingStation>();
            Recipe.m_resources = RequirementConfig.Resolve(_config.Requirements);
            return Recipe;
        }
    }

    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PieceConfig = pieceConfig;
            PiecePrefab = PrefabManager.Instance.Clone(name, baseName);
            if (!PiecePrefab) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
    }

    public class CustomPieceTable
    {
        public CustomPieceTable(string name, PieceTableConfig config)
        {
            // The config argument is ignored here, so settings such as CanRemovePieces never reach
            // the table, unlike Jotunn, which applies them to the piece table it builds.
            var table = new GameObject(name);
            table.transform.SetParent(PrefabManager.Instance.Holder, false);
            PieceTable = table.AddComponent<PieceTable>();
        }

        public PieceTable PieceTable { get; }
    }

    public class CustomLocalization
    {
        /// <summary>Texts for the language that the game shows go into its Localization.</summary>
        public void AddTranslation(in string language, Dictionary<string, string> translations)
        {
            // Translations for any other language are dropped at once, and Localization.instance
            // must already exist; Jotunn instead stores every language and adds the right one when
            // the game's localization loads.
            if (language != Localization.instance.GetSelectedLanguage()) return;
            foreach (var pair in translations) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public int StackSize { get; set; } = 1;
        public float Weight { get; set; } = 1f;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        internal void Apply(ItemDrop.SharedData shared)
        {
            shared.m_name = Name;
            shared.m_description = Description;
            shared.m_maxStackSize = StackSize;
            shared.m_weight = Weight;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        /// <summary>
        /// Category is kept but never read in this stub, so a piece gets no category from it,
        /// unlike Jotunn, which sets the piece's category from this value.
        /// </summary>
        public string Category { get; set; }
        public string[] Usage { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    public class PieceTableConfig
    {
        public bool CanRemovePieces { get; set; } = true;
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }

        /// <summary>Names are looked up in the object database; an unknown item is left out.</summary>
        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> requirements) => requirements
            .Select(r => (config: r, item: ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>()))
            .Where(r => r.item)
            .Select(r => new Piece.Requirement
            {
                m_resItem = r.item, m_amount = r.config.Amount, m_amountPerLevel = r.config.AmountPerLevel, m_recover = r.config.Recover
            })
            .ToArray();
    }

    public static class PieceCategories
    {
        public const string All = "All";
    }

    public static class PieceUsages
    {
        public const string Misc = "Misc";
    }

    public class ConfigurationManagerAttributes
    {
        /// <summary>Marks an entry that the server sets for everyone.</summary>
        public bool IsAdminOnly { get; set; }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
