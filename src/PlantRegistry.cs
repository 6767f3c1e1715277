/*
 * Builds three kinds of cultivable herb plants, one for each entry in Plants. For each entry it
 * creates a harvestable grown bush cloned from the shared herb bush prefab, a Cultivator piece
 * that grows into that bush in the entry's biome, and a wild clone of the bush that spawns as
 * world vegetation. Register needs HerbBushRegistry.BushPrefab and the seed and raw item prefabs
 * to exist already. The wild vegetation entries are kept in a static list so a WildChance setting
 * change can update them while the game runs.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimHerbSmoking
{
    internal static class PlantRegistry
    {
        /// <summary>
        /// Each tuple holds the plant prefab base name, the biome it grows in, the seed item prefab
        /// name and the harvested raw item prefab name.
        /// </summary>
        internal static readonly (string plant, Heightmap.Biome biome, string seed, string raw)[] Plants =
        {
            ("HerbSmoking_PlantSkog", Heightmap.Biome.BlackForest, "HerbSmoking_SeedBlack", "HerbSmoking_RawBlack"),
            ("HerbSmoking_PlantMyr", Heightmap.Biome.Swamp, "HerbSmoking_SeedSwamp", "HerbSmoking_RawSwamp"),
            ("HerbSmoking_PlantMist", Heightmap.Biome.Mistlands, "HerbSmoking_SeedMist", "HerbSmoking_RawMist")
        };

        /// <summary>
        /// Filled by Register and read by the WildChance change handler.
        /// </summary>
        private static readonly List<CustomVegetation> Vegetation = new List<CustomVegetation>();

        public static bool Register()
        {
            PrefabManager prefabs = PrefabManager.Instance;
            // ZoneSystem.instance may be null at this point, so the null-conditional yields null
            // and nothing is logged. The entry is only logged for comparison and is never copied
            // into the configs below.
            ZoneSystem.ZoneVegetation vanillaReference = ZoneSystem.instance?.m_vegetation.Find(entry =>
                entry.m_prefab != null && entry.m_prefab.name.StartsWith("BlueberryBush"));
            if (vanillaReference != null)
                Plugin.Log.LogInfo($"Vanilla BlueberryBush density reference: min={vanillaReference.m_min}, max={vanillaReference.m_max}, group={vanillaReference.m_groupSizeMin}-{vanillaReference.m_groupSizeMax}, radius={vanillaReference.m_groupRadius}.");
            GameObject herbBush = HerbBushRegistry.BushPrefab;
            // The method returns before the loop, so a missing base bush registers no plants at
            // all.
            if (herbBush == null)
            {
                Plugin.Log.LogError("Herb bush base prefab was not registered.");
                return false;
            }

            foreach (var data in Plants)
            {
                GameObject raw = prefabs.GetPrefab(data.raw);

                // For example, HerbSmoking_PlantSkog gives HerbSmoking_PlantSkog_Grown. Its
                // HerbSmoking_Plant prefix is also matched by RuntimeSettings.Harvest when the
                // bush is picked.
                GameObject grown = prefabs.CreateClonedPrefab(data.plant + "_Grown", herbBush);
                HerbBushRegistry.ApplyAuthoredFoliage(grown, data.raw);
                BudAssets.ReplaceBushBerries(data.raw, grown);
                HerbBushRegistry.EnhanceBushEffects(grown, data.raw, false);
                Pickable pickable = grown.GetComponent<Pickable>();
                HerbBushRegistry.BindHarvestVisual(grown);
                // Each pick drops two of the raw item, raises no skill and adds no extra drops.
                // The bush regrows after 360 minutes, and its hover name comes from the raw item.
                pickable.m_itemPrefab = raw;
                pickable.m_amount = 2;
                pickable.m_dontScale = true;
                pickable.m_pickRaiseSkill = Skills.SkillType.None;
                pickable.m_extraDrops = new DropTable();
                pickable.m_overrideName = raw.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                pickable.m_respawnTimeMinutes = 360;
                prefabs.AddPrefab(new CustomPrefab(grown, fixReference: false));

                // The seed's shared name serves as the piece name and the plant name, and the seed
                // is also the single build cost.
                ItemDrop.ItemData seed = prefabs.GetPrefab(data.seed).GetComponent<ItemDrop>().m_itemData;
                PieceConfig pieceConfig = new PieceConfig
                {
                    Name = seed.m_shared.m_name,
                    Description = PlantingDescription(data.plant),
                    PieceTable = "Cultivator",
                    Category = "Misc"
                };
                pieceConfig.AddRequirement(data.seed, 1, false);
                // Cloning the vanilla carrot sapling gives the piece the Plant component that is
                // configured below.
                CustomPiece cultivated = new CustomPiece(data.plant, "sapling_carrot", pieceConfig);
                // Icon rendering is skipped in batch mode. The seed icon is also used when the
                // render returns null.
                if (!Application.isBatchMode)
                {
                    Sprite sharedRender = RenderManager.Instance.Render(new RenderManager.RenderRequest(grown)
                    {
                        Rotation = Quaternion.Euler(18, 32, 0), Width = 256, Height = 256, DistanceMultiplier = 0.62f, ParticleSimulationTime = -1
                    });
                    cultivated.Piece.m_icon = sharedRender != null ? IconStyling.AddSoftShadow(sharedRender, 8, 3) : seed.GetIcon();
                }
                else
                    cultivated.Piece.m_icon = seed.GetIcon();
                cultivated.Piece.m_name = seed.m_shared.m_name;
                cultivated.Piece.m_description = PlantingDescription(data.plant);
                Plant plant = cultivated.PiecePrefab.GetComponent<Plant>();
                plant.m_name = seed.m_shared.m_name;
                plant.m_biome = data.biome;
                plant.m_needCultivatedGround = true;
                plant.m_destroyIfCantGrow = false;
                // Once grown, the sapling becomes this entry's grown bush. It needs cultivated
                // ground in data.biome and is kept when it cannot grow.
                plant.m_grownPrefabs = new[] { grown };
                PieceManager.Instance.AddPiece(cultivated);

                // The wild bush is cloned from the configured grown bush, so it keeps the pickable
                // settings set above. Only the effects call differs, with true instead of false.
                GameObject wild = prefabs.CreateClonedPrefab(data.plant + "_Wild", grown);
                HerbBushRegistry.EnhanceBushEffects(wild, data.raw, true);
                HerbBushRegistry.BindHarvestVisual(wild);
                // Groups are one or two bushes within a radius of 3, on slopes up to 35 degrees.
                // Max follows the WildChance setting.
                CustomVegetation wildland = new CustomVegetation(wild, fixReference: false, new VegetationConfig
                {
                    Biome = data.biome,
                    Min = 1f,
                    Max = Plugin.Settings.WildChance.Value,
                    MinAltitude = 0.1f,
                    MaxAltitude = 1000f,
                    MaxTilt = 35f,
                    GroupSizeMin = 1,
                    GroupSizeMax = 2,
                    GroupRadius = 3f
                });
                // A WildChance of zero or below turns off wild spawning for this biome.
                wildland.Vegetation.m_enable = Plugin.Settings.WildChance.Value > 0f;
                ZoneManager.Instance.AddCustomVegetation(wildland);
                Vegetation.Add(wildland);
            }

            // Copies the new WildChance value to every stored vegetation entry, using the same
            // rule as the spawn setup above.
            Plugin.Settings.WildChance.SettingChanged += (_, _) =>
            {
                foreach (CustomVegetation wildland in Vegetation)
                {
                    wildland.Vegetation.m_max = Plugin.Settings.WildChance.Value;
                    wildland.Vegetation.m_enable = Plugin.Settings.WildChance.Value > 0f;
                }
            };
            return true;
        }

        private static string PlantingDescription(string plantName)
        {
            // Any name that is not matched, including HerbSmoking_PlantMist, falls through to the
            // Mistlands text.
            return plantName switch
            {
                "HerbSmoking_PlantSkog" => "Plant in cultivated Black Forest soil.",
                "HerbSmoking_PlantMyr" => "Plant in cultivated Swamp soil.",
                _ => "Plant in cultivated Mistlands soil."
            };
        }
    }
}
