// Stand-in for Jotunn's configuration classes (Jotunn.Configs): what a custom item, piece or vegetation is made from.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>Tag object for a BepInEx setting, read by configuration managers.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
        public int? Order;
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>The game's requirement, with Item resolved to its ItemDrop prefab (null when unknown).</summary>
        internal Piece.Requirement GetRequirement()
        {
            GameObject prefab = string.IsNullOrEmpty(Item) ? null : PrefabManager.Instance.GetPrefab(Item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) Main.Log.LogWarning("Requirement item not found: " + Item);
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> requirements) =>
            requirements.Select(r => r.GetRequirement()).Where(r => r.m_resItem != null).ToArray();
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Prefab name of the crafting station (e.g. "piece_workbench"); empty crafts by hand.</summary>
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(string item, int amount, int amountPerLevel) =>
            Requirements = Requirements.Append(new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = amountPerLevel }).ToArray();
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The piece table: the name of a tool item holding one (e.g. "Cultivator") or of a PieceTable prefab.</summary>
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(string item, int amount, bool recover) =>
            Requirements = Requirements.Append(new RequirementConfig { Item = item, Amount = amount, Recover = recover }).ToArray();
    }

    public class VegetationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public float Min { get; set; }
        public float Max { get; set; } = 1f;
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float MaxTilt { get; set; } = 90f;
        public int GroupSizeMin { get; set; } = 1;
        public int GroupSizeMax { get; set; } = 1;
        public float GroupRadius { get; set; }
    }
}
