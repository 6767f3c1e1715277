/*
 * Registers the mod's items with Jotunn by cloning existing game prefabs: three raw buds, three
 * seeds, three ground herbs, a pipe and a mortar. Each clone gets its display token and
 * description, and its drop prefab points at the clone. The pipe and mortar also get workbench
 * recipes, custom stats and stripped combat values, and the asset classes replace the visuals. A
 * source prefab that cannot be found through PrefabManager or ZNetScene is logged, and that item
 * is skipped.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimHerbSmoking;

/// <summary>Creates and registers the herb, ground-herb, and pipe items.</summary>
internal static class ItemRegistry
{
    public const string RawBlack = "HerbSmoking_RawBlack";
    public const string RawSwamp = "HerbSmoking_RawSwamp";
    public const string RawMist = "HerbSmoking_RawMist";
    public const string SeedBlack = "HerbSmoking_SeedBlack";
    public const string SeedSwamp = "HerbSmoking_SeedSwamp";
    public const string SeedMist = "HerbSmoking_SeedMist";
    public const string CuredBlack = "HerbSmoking_CuredBlack";
    public const string CuredSwamp = "HerbSmoking_CuredSwamp";
    public const string CuredMist = "HerbSmoking_CuredMist";
    public const string Pipe = "HerbSmoking_WoodenPipe";
    public const string Mortar = "HerbSmoking_MortarAndPestle";

    internal static string RemoveCombatTooltip(string tooltip)
    {
        // Labels are the localized token texts without a trailing colon, plus English defaults, so
        // lines match in both the current language and English.
        string[] tokens = { "$item_onehanded", "$item_twohanded", "$item_knockback",
            "$item_backstab", "$item_blockpower", "$item_deflection",
            "$item_parryforce", "$item_parrybonus", "$item_parryadrenaline",
            "$item_durability" };
        string[] defaults = { "One-handed", "Two-handed", "Knockback", "Backstab",
            "Block power", "Parry force", "Parry bonus", "Parry adrenaline", "Durability" };
        string[] labels = tokens.Select(token => Localization.instance
            .Localize(token).Trim().TrimEnd(':')).Where(label => label.Length > 0)
            .Concat(defaults).ToArray();
        // After CRLF is normalized to LF, any line containing a label anywhere, ignoring case, is
        // dropped.
        string[] lines = tooltip.Replace("\r", "").Split('\n').Where(line =>
            !labels.Any(label => line.IndexOf(label, System.StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
        // Turns three consecutive newlines left behind by removed lines into two; Replace makes a
        // single pass.
        return string.Join("\n", lines).Replace("\n\n\n", "\n\n");
    }

    private static void RemoveCombatProperties(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData data = item.m_shared;
        // As a Tool the item loses combat handling; the block, parry and force values are zeroed
        // as well. The mortar stays a two-handed item for its held animation.
        if (data.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) data.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        data.m_blockPower = 0.0f;
        data.m_blockPowerPerLevel = 0.0f;
        data.m_deflectionForce = 0.0f;
        data.m_deflectionForcePerLevel = 0.0f;
        data.m_timedBlockBonus = 0.0f;
        data.m_blockAdrenaline = 0.0f;
        data.m_perfectBlockAdrenaline = 0.0f;
        data.m_attackForce = 0.0f;
        data.m_backstabBonus = 0.0f;
        data.m_blockable = false;
    }

    /// <summary>Registers the raw buds, ground herbs, and pipe with Jotunn.</summary>
    public static void Register()
    {
        // Clones take their base data from existing game prefabs; raw and cured buds are reskinned
        // afterwards inside AddClone.
        AddClone(RawBlack, "Resin", "$herbsmoking_raw_black");
        AddClone(RawSwamp, "Ooze", "$herbsmoking_raw_swamp");
        AddClone(RawMist, "Resin", "$herbsmoking_raw_mist");
        AddSeed(SeedBlack, "CarrotSeeds", "$herbsmoking_seed_black");
        AddSeed(SeedSwamp, "TurnipSeeds", "$herbsmoking_seed_swamp");
        AddSeed(SeedMist, "OnionSeeds", "$herbsmoking_seed_mist");
        AddClone(CuredBlack, "Resin", "$herbsmoking_cured_black");
        AddClone(CuredSwamp, "Ooze", "$herbsmoking_cured_swamp");
        AddClone(CuredMist, "Resin", "$herbsmoking_cured_mist");
        // Crafted at the workbench; the ingredient costs come from the settings.
        AddClone(Pipe, "Tankard", "$herbsmoking_pipe", "piece_workbench",
            "FineWood", Plugin.Settings.PipeFineWoodCost.Value,
            "SurtlingCore", Plugin.Settings.PipeSurtlingCoreCost.Value,
            "Resin", Plugin.Settings.PipeResinCost.Value);
        // The mortar recipe is fixed at 8 Stone and 2 FineWood.
        AddClone(Mortar, "Tankard", "$herbsmoking_mortar", "piece_workbench", "Stone", 8, "FineWood", 2);
    }

    private static void AddSeed(string name, string sourceName, string display)
    {
        // Looks in Jotunn's prefab cache first, then in the live scene.
        GameObject source = PrefabManager.Instance.GetPrefab(sourceName) ?? ZNetScene.instance?.GetPrefab(sourceName);
        if (source == null) { Plugin.Log.LogError("Missing seed source prefab: " + sourceName); return; }
        // Built without an ItemConfig, so no crafting recipe is registered for seeds.
        CustomItem item = new CustomItem(name, sourceName);
        if (item.ItemDrop == null || item.ItemDrop.m_itemData == null || item.ItemDrop.m_itemData.m_shared == null)
        {
            Plugin.Log.LogError("Could not initialize custom seed item: " + name);
            return;
        }
        // Dropping the item spawns the clone instead of the source prefab.
        item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
        item.ItemDrop.m_itemData.m_shared.m_name = display;
        item.ItemDrop.m_itemData.m_shared.m_description = SeedDescription(name);
        ItemManager.Instance.AddItem(item);
        // Styling runs after AddItem, on the registered prefab.
        SeedAssets.StyleItem(name, item.ItemPrefab);
        Plugin.Log.LogInfo("Registered herb seed item " + name + ".");
    }

    /// <summary>
    /// Any name other than the black or swamp seed gets the mist description.
    /// </summary>
    private static string SeedDescription(string name) => name switch
    {
        SeedBlack => "$herbsmoking_seed_black_desc",
        SeedSwamp => "$herbsmoking_seed_swamp_desc",
        _ => "$herbsmoking_seed_mist_desc",
    };

    /// <summary>
    /// Raw and cured buds get fixed English text rather than localization tokens, and the pipe gets
    /// its token. Any other name, such as the mortar, falls back to the display token until it is
    /// overwritten later.
    /// </summary>
    private static string BudDescription(string name, string fallback) => name switch
    {
        RawBlack => "A fragrant bud from the forest shade.",
        RawSwamp => "A pungent bud from the sodden earth.",
        RawMist => "A pale bud with a strange, sweet scent.",
        CuredBlack => "Ground forest herb. Rich and fragrant.",
        CuredSwamp => "Ground swamp herb. An earthy, biting scent.",
        CuredMist => "Ground veilweed. Its sweet scent lingers.",
        Pipe => "$herbsmoking_pipe_desc",
        _ => fallback,
    };

    private static void AddClone(string name, string prefab, string display,
        string station = "", string ingredient = "", int amount = 0,
        string ingredient2 = "", int amount2 = 0, string ingredient3 = "", int amount3 = 0)
    {
        GameObject source = PrefabManager.Instance.GetPrefab(prefab)
            ?? ZNetScene.instance?.GetPrefab(prefab);
        if (source == null)
        {
            Plugin.Log.LogError("Missing item source prefab: " + prefab);
            return;
        }
        CustomItem item;
        // A non-empty station makes a recipe yielding one item. Each ingredient is added only if
        // its amount is above zero, so a pipe cost of 0 in the settings drops that ingredient.
        if (station.Length > 0)
        {
            ItemConfig config = new ItemConfig { Name = name, Description = display,
                CraftingStation = station, Amount = 1 };
            if (amount > 0) config.AddRequirement(ingredient, amount, 0);
            if (amount2 > 0) config.AddRequirement(ingredient2, amount2, 0);
            if (amount3 > 0) config.AddRequirement(ingredient3, amount3, 0);
            item = new CustomItem(name, prefab, config);
        }
        else item = new CustomItem(name, prefab);
        if (item.ItemDrop == null || item.ItemDrop.m_itemData == null || item.ItemDrop.m_itemData.m_shared == null)
        {
            Plugin.Log.LogError("Could not initialize custom item: " + name);
            return;
        }
        item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
        item.ItemDrop.m_itemData.m_shared.m_name = display;
        item.ItemDrop.m_itemData.m_shared.m_description = BudDescription(name, display);
        // The pipe stacks to one and weighs 0.5. It starts at durability 0 of a fixed 100, with no
        // drain; it is kept when broken and cannot be repaired.
        if (name == Pipe)
        {
            item.ItemDrop.m_itemData.m_shared.m_description = "$herbsmoking_pipe_desc";
            item.ItemDrop.m_itemData.m_shared.m_weight = 0.5f;
            item.ItemDrop.m_itemData.m_shared.m_useDurability = true;
            item.ItemDrop.m_itemData.m_shared.m_maxDurability = 100.0f;
            item.ItemDrop.m_itemData.m_shared.m_durabilityPerLevel = 0.0f;
            item.ItemDrop.m_itemData.m_shared.m_durabilityDrain = 0.0f;
            item.ItemDrop.m_itemData.m_shared.m_destroyBroken = false;
            item.ItemDrop.m_itemData.m_shared.m_canBeReparied = false;
            item.ItemDrop.m_itemData.m_durability = 0.0f;
            item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 1;
        }
        // Assets load here, before AddItem; ReplaceItem runs after it.
        if (name == Pipe) PipeAssets.Load();
        if (name == Mortar)
        {
            MortarAssets.Load();
            item.ItemDrop.m_itemData.m_shared.m_description = "$herbsmoking_mortar_desc";
            // The mortar is set up as a two-handed club so it has a held animation;
            // RemoveCombatProperties keeps it two-handed and strips its combat values.
            item.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            item.ItemDrop.m_itemData.m_shared.m_weight = 2.0f;
            item.ItemDrop.m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedClub;
            item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 1;
            item.ItemDrop.m_itemData.m_shared.m_useDurability = false;
        }
        // Stripped both before and after AddItem; the mortar's type is already TwoHandedWeapon by
        // now, so RemoveCombatProperties leaves it two-handed.
        if (name == Pipe || name == Mortar) RemoveCombatProperties(item.ItemDrop.m_itemData);
        ItemManager.Instance.AddItem(item);
        if (name == Pipe || name == Mortar) RemoveCombatProperties(item.ItemDrop.m_itemData);
        // Only raw and cured buds get replacement visuals here; seeds are styled through
        // SeedAssets in AddSeed.
        if (name == RawBlack || name == RawSwamp || name == RawMist)
            BudAssets.ReplaceItem(name, item.ItemPrefab);
        if (name == CuredBlack || name == CuredSwamp || name == CuredMist)
            GroundHerbAssets.ReplaceItem(name, item.ItemPrefab);
        if (name == Pipe) PipeAssets.ReplaceItem(item.ItemPrefab);
        if (name == Mortar) MortarAssets.ReplaceItem(item.ItemPrefab);
        Plugin.Log.LogInfo("Registered herb item " + name + ".");
    }
}
