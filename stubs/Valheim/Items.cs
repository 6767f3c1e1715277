// Stand-in for the game's (Valheim's) item types: items, inventories, the item database, recipes and pieces.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>A world item (and, on a prefab, the item's definition).</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// The game's ItemDrop also loads the item's stack, durability and other state from its ZDO
    /// when it wakes. This stub only links the instance to its prefab, so an instance keeps the
    /// prefab's item values until a caller such as DropItem assigns m_itemData.
    /// </summary>
    private void Awake()
    {
        // A world instance refers to its prefab, never to itself.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ZNetView.GetPrefabName(gameObject.name)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    /// <summary>Spawns a world item holding a copy of item with the given stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data; the shared data stays shared, as in the game.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0
            ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max);
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch or ItemType.Attach_Atgeir;
        public bool IsTwoHanded() => m_shared.m_itemType is ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft
            or ItemType.Bow or ItemType.Attach_Atgeir;
        public bool IsEquipable() => m_shared.m_itemType is ItemType.Tool or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest
            or ItemType.Legs or ItemType.Shoulder or ItemType.Ammo or ItemType.Torch or ItemType.Utility or ItemType.Attach_Atgeir;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>The stats lines the game shows for an item, localized.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool isOverridingTooltip = false)
        {
            SharedData s = item.m_shared;
            var text = new StringBuilder();
            void Line(bool show, string token, float value, string format, string unit = "")
            {
                if (show) text.Append('\n').Append(token).Append(": <color=orange>").Append(value.ToString(format, CultureInfo.InvariantCulture)).Append(unit).Append("</color>");
            }
            text.Append(s.m_name).Append('\n').Append(s.m_description).Append('\n');
            if (item.IsWeapon() || s.m_itemType == ItemType.Tool)
                text.Append('\n').Append(item.IsTwoHanded() ? "$item_twohanded" : "$item_onehanded");
            Line(true, "$item_weight", s.m_weight * (stackOverride > 0 ? stackOverride : item.m_stack), "0.0");
            Line(s.m_useDurability, "$item_durability", item.GetDurabilityPercentage() * 100f, "0", "%");
            int levels = Mathf.Max(0, qualityLevel - 1);
            float damage = s.m_damages.GetTotalDamage() + levels * s.m_damagesPerLevel.GetTotalDamage();
            Line(item.IsWeapon() && damage > 0f, "$item_damage", damage, "0");
            Line(item.IsWeapon() && s.m_attackForce > 0f, "$item_knockback", s.m_attackForce, "0");
            Line(item.IsWeapon() && s.m_backstabBonus > 0f, "$item_backstab", s.m_backstabBonus, "0.#", "x");
            bool blocks = (item.IsWeapon() || s.m_itemType == ItemType.Shield) && s.m_blockPower > 0f;
            Line(blocks, "$item_blockpower", s.m_blockPower + levels * s.m_blockPowerPerLevel, "0");
            Line(blocks && s.m_deflectionForce > 0f, "$item_deflection", s.m_deflectionForce, "0");
            Line(blocks && s.m_timedBlockBonus > 1f, "$item_parrybonus", s.m_timedBlockBonus, "0.#", "x");
            return Localization.instance.Localize(text.ToString());
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow,
            Knives, Staves, Greatsword, MagicItem, DualAxes
        }

        /// <summary>What every item of one kind shares (prefab definition).</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public PieceTable m_buildPieces;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_blockable;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_blockAdrenaline;
            public float m_perfectBlockAdrenaline;
            public float m_foodRegen;
        }
    }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    /// <summary>Adds one stack (at most the item's maximum stack size) of the prefab's item.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_equipped = false;
        item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
        return AddItem(item);
    }

    /// <summary>Fills the existing stacks of the same item first, then takes a free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
            foreach (ItemDrop.ItemData stack in m_inventory)
            {
                if (left <= 0) break;
                if (!SameStack(stack, item)) continue;
                int move = Mathf.Min(left, item.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += move;
                left -= move;
            }
        if (left > 0)
        {
            item.m_stack = left;
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize), free = GetEmptySlots() * max;
        if (max > 1)
            foreach (ItemDrop.ItemData existing in m_inventory)
                if (SameStack(existing, item)) free += max - existing.m_stack;
        return free >= stack;
    }

    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_stack < a.m_shared.m_maxStackSize;

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item)) return false;
        if (amount >= item.m_stack) m_inventory.Remove(item);
        else item.m_stack -= amount;
        Changed();
        return true;
    }

    /// <summary>Removes amount of the items with this display name, from any stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!ContainsItem(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Changed() => m_onChanged?.Invoke();

    /// <summary>Writes every stack: prefab name, stack, durability, slot, state and custom data.</summary>
    public void Save(ZPackage pkg)
    {
        // The game's inventory package holds more per item than this one, such as the world level.
        // Data written here is therefore not in the game's layout, and only Load below reads it
        // back.
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> data in item.m_customData) { pkg.Write(data.Key); pkg.Write(data.Value); }
        }
    }

    /// <summary>Rebuilds the stacks from the item prefabs in ObjectDB (unknown prefabs are dropped).</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var customData = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) customData[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) { Debug.LogWarning("Inventory.Load: unknown item " + name); continue; }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = customData;
            item.m_gridPos = pos.x >= 0 && pos.x < m_width && pos.y >= 0 && pos.y < m_height && GetItemAt(pos.x, pos.y) == null ? pos : FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>The item database: item prefabs, recipes and status effects.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    /// <summary>
    /// Unlike the game, whose ObjectDB registers its items as soon as it wakes, this one only sets
    /// the instance. The hash lookup is filled later, by GetItemPrefab on a miss.
    /// </summary>
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null) return item;
        UpdateRegisters(); // items added straight to m_items are registered on first lookup
        return m_itemByHash.TryGetValue(hash, out item) && item != null ? item : null;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>A buildable piece and what it costs.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max, All = 100 }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

/// <summary>The pieces a build tool (Hammer, Hoe, Cultivator) can place.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>Random extra drops.</summary>
[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>The items of one roll: between m_dropMin and m_dropMax picks of the drops.</summary>
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (IsEmpty() || UnityEngine.Random.value > m_dropChance) return result;
        for (int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1); n > 0; n--)
        {
            // This stub picks each drop uniformly and never reads m_weight. The game weights each
            // pick by the drop's m_weight.
            DropData drop = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            for (int s = UnityEngine.Random.Range(Mathf.Max(1, drop.m_stackMin), Mathf.Max(1, drop.m_stackMax) + 1); s > 0; s--)
                result.Add(drop.m_item);
        }
        return result;
    }
}

/// <summary>Turns mead bases into meads (the conversions are data here).</summary>
public class Fermenter : MonoBehaviour
{
    public string m_name = "Fermentation barrel";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}
