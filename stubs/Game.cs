/*
 * Stand-in for the game's own classes, which do not run here: the members that the plug-in uses,
 * under the game's names, with the behaviour its code relies on. The local player equips items,
 * keeps a placement ghost for a build item and places pieces; EffectArea answers whether a point
 * lies in a player base, which is where the game refuses to spawn monsters; CircleProjector lays
 * its segments on a ring; Localization fills in $tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Humanoid : MonoBehaviour
{
    public ItemDrop.ItemData m_rightItem;

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (m_rightItem == item) m_rightItem = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>Stand-in only: set by the host when the place key is pressed.</summary>
    public bool m_placePressed;
    private readonly Inventory m_inventory = new Inventory();
    private GameObject m_placementGhost;

    public Inventory GetInventory() => m_inventory;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (this == m_localPlayer && m_rightItem?.m_shared.m_buildPieces) UpdatePlacement(true, Time.deltaTime);
    }

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.EquipItem(item, triggerEquipEffects);
        SetupPlacementGhost();
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        SetupPlacementGhost();
    }

    // The ghost stands at the aim point, here the player's own position; a press places the piece
    // there and takes its requirements out of the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        var place = takeInput && m_placePressed;
        m_placePressed = false;
        if (!m_placementGhost) return;
        m_placementGhost.transform.position = transform.position;
        if (!place) return;
        var piece = Instantiate(m_rightItem.m_shared.m_buildPieces.m_pieces[0], transform.position, Quaternion.identity)
            .GetComponent<Piece>();
        piece.SetCreator(1);
        foreach (var requirement in piece.m_resources)
        {
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        }
    }

    // The ghost is the build table's piece, made with its network view left uninitialised.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        var table = m_rightItem?.m_shared.m_buildPieces;
        if (!table || table.m_pieces.Count == 0) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(table.m_pieces[0], transform.position, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;
    }
}

/// <summary>Stacks are kept in the order added, not merged; a stack that reaches 0 leaves.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            var taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
            if (amount == 0) return;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public int m_maxStackSize = 1;
        public float m_weight = 1f;
        public PieceTable m_buildPieces;
        public bool m_useDurability = true;
        public int m_maxQuality = 4;
        public bool m_canBeReparied = true;
        public Sprite[] m_icons = Array.Empty<Sprite>();
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;
    public bool m_groundPiece, m_groundOnly, m_cultivatedGroundOnly, m_waterPiece, m_noInWater, m_notOnWood;
    public bool m_notOnTiltingSurface, m_inCeilingOnly, m_notOnFloor, m_onlyInTeleportArea, m_vegetationGroundOnly;
    public bool m_allowedInDungeons, m_primaryTarget, m_randomTarget;
    public int m_comfort;
    private long m_creator;

    public void SetCreator(long uid) => m_creator = uid;
    public bool IsPlacedByPlayer() => m_creator != 0;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_hideAdvancedMenu;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while a ghost is made, so that its view never joins the network.</summary>
    public static bool m_forceDisableInit;
    private bool m_valid;

    private void Awake() => m_valid = !m_forceDisableInit;

    public bool IsValid() => m_valid;
}

public struct HitData
{
    [Serializable]
    public struct DamageModifiers { }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public bool m_burnable = true, m_ashDamageImmune, m_ashDamageResist, m_supports = true, m_noRoofWear = true;
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public GameObject[] m_fragmentRoots;
}

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh;
    public GameObject m_fullObject, m_halfObject, m_emptyObject, m_playerBaseObject;
}

public class Aoe : MonoBehaviour { }

public class CraftingStation : MonoBehaviour
{
    public GameObject m_areaMarker;
    public float m_rangeBuild = 10f;
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

/// <summary>Lists itself while enabled; a point inside an area's sphere is inside the area.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0, PlayerBase = 4
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;

    private void OnEnable() => s_allAreas.Add(this);
    private void OnDisable() => s_allAreas.Remove(this);

    public static bool IsPointInsideArea(Vector3 point, Type type) => s_allAreas.Any(area =>
        (area.m_type & type) != 0 && area.GetComponent<SphereCollider>() is { } sphere && sphere.enabled &&
        (point - area.transform.position).magnitude <= sphere.radius * area.transform.lossyScale.x);
}

/// <summary>
/// From Start on keeps m_nrOfSegments copies of m_prefab as its children, evenly on a circle of
/// m_radius, rebuilt when the count changes and moved when the radius does. It never sets a
/// segment's active flag.
/// </summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public LayerMask m_mask;
    public float m_turns = 1f;
    public float m_speed = 10f;
    public bool m_sliceLines;
    private List<GameObject> m_segments = new List<GameObject>();
    private float m_laidRadius = -1f;

    private void Start() => UpdateSegments();
    private void Update() => UpdateSegments();

    private void UpdateSegments()
    {
        if (m_segments.Count != m_nrOfSegments)
        {
            foreach (var segment in m_segments) Destroy(segment);
            m_segments = Enumerable.Range(0, m_nrOfSegments).Select(_ => Instantiate(m_prefab, transform)).ToList();
            m_laidRadius = -1f;
        }
        if (m_laidRadius == m_radius) return;
        m_laidRadius = m_radius;
        for (var i = 0; i < m_segments.Count; i++)
        {
            var angle = 2f * Mathf.PI * i / m_segments.Count;
            m_segments[i].transform.localPosition = new Vector3(Mathf.Sin(angle) * m_radius, 0f, Mathf.Cos(angle) * m_radius);
        }
    }
}

/// <summary>Replaces each $token with its translation in the selected language, and $KEY_ names with keys.</summary>
public class Localization
{
    public static readonly Localization instance = new Localization();
    private static readonly Dictionary<string, string> Keys = new Dictionary<string, string> { { "Use", "E" } };
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => "English";

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m =>
        m.Groups[1].Value.StartsWith("KEY_") && Keys.TryGetValue(m.Groups[1].Value[4..], out var key) ? key
        : m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}
