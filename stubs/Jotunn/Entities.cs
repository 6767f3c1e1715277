// Stand-in for Jotunn's entity classes (Jotunn.Entities): custom prefabs, items, recipes, pieces, effects, vegetation, commands.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored in this stub; in Jotunn, true makes it swap the prefab's mock
        /// references for the vanilla objects they name.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
        public GameObject Prefab { get; }
    }

    public class CustomRecipe
    {
        /// <summary>
        /// Both flags are ignored here, unlike Jotunn, where they make it resolve mock references
        /// in the recipe and its requirements.
        /// </summary>
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) => Recipe = recipe;
        public Recipe Recipe { get; }
    }

    public class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored here, unlike Jotunn, which then resolves mock references in the
        /// status effect.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
        public StatusEffect StatusEffect { get; }
    }

    /// <summary>An item cloned from a vanilla item; with a config it also gets its recipe.</summary>
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public CustomItem(string name, string basePrefabName, ItemConfig config) : this(name, basePrefabName)
        {
            if (ItemDrop == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(config.Name)) shared.m_name = config.Name;
            if (!string.IsNullOrEmpty(config.Description)) shared.m_description = config.Description;
            if (config.Requirements.Length == 0 && string.IsNullOrEmpty(config.CraftingStation)) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_amount = config.Amount;
            recipe.m_enabled = true;
            recipe.m_resources = RequirementConfig.Resolve(config.Requirements);
            if (!string.IsNullOrEmpty(config.CraftingStation))
            {
                GameObject station = PrefabManager.Instance.GetPrefab(config.CraftingStation);
                recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                if (recipe.m_craftingStation == null) Main.Log.LogWarning("Crafting station not found: " + config.CraftingStation);
            }
            Recipe = new CustomRecipe(recipe, true, true);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }
    }

    /// <summary>A building piece cloned from a vanilla piece prefab, named and priced from its config.</summary>
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PieceTable = config.PieceTable;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece == null) return;
            if (!string.IsNullOrEmpty(config.Name)) Piece.m_name = config.Name;
            if (!string.IsNullOrEmpty(config.Description)) Piece.m_description = config.Description;
            Piece.m_resources = RequirementConfig.Resolve(config.Requirements);
            if (Enum.TryParse(config.Category, true, out Piece.PieceCategory category)) Piece.m_category = category;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal string PieceTable { get; }
    }

    /// <summary>A vegetation entry for ZoneSystem, filled from its config.</summary>
    public class CustomVegetation
    {
        /// <summary>
        /// fixReference is ignored in this stub, unlike Jotunn, which resolves the prefab's mock
        /// references when it is true.
        /// </summary>
        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig config)
        {
            Prefab = prefab;
            Vegetation = new ZoneSystem.ZoneVegetation
            {
                m_name = prefab.name, m_prefab = prefab, m_enable = true, m_biome = config.Biome,
                m_min = config.Min, m_max = config.Max, m_minAltitude = config.MinAltitude, m_maxAltitude = config.MaxAltitude,
                m_maxTilt = config.MaxTilt, m_groupSizeMin = config.GroupSizeMin, m_groupSizeMax = config.GroupSizeMax, m_groupRadius = config.GroupRadius,
            };
        }

        public GameObject Prefab { get; }
        public ZoneSystem.ZoneVegetation Vegetation { get; }
    }

    /// <summary>A console command; CommandManager puts it into the game's console.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args, Terminal context);
    }

    /// <summary>Translations of one mod, by language.</summary>
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations = new();

        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            if (!Translations.TryGetValue(language, out Dictionary<string, string> table)) Translations[language] = table = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> word in words) table[word.Key] = word.Value;
            LocalizationManager.Instance.ApplyTranslations();
        }
    }
}
