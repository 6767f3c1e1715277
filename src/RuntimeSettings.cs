/*
 * Applies runtime rules that follow configuration: a Harmony prefix on Pickable.RPC_Pick fixes
 * herb harvest yields, and RefreshRecipes rewrites the wooden pipe recipe costs from settings.
 * RefreshRecipes runs when items are registered and, through Plugin, on any config change.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimHerbSmoking
{
    internal static class RuntimeSettings
    {
        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Pickable), "RPC_Pick"), new HarmonyMethod(typeof(RuntimeSettings), nameof(Harvest)));
            ItemManager.OnItemsRegistered += RefreshRecipes;
        }

        /// <summary>
        /// Runs as a prefix before the pick is handled. For any pickable named with a
        /// HerbSmoking_Plant or HerbSmoking_HerbBush prefix, it forces a yield of two and sets the
        /// bonus argument to zero.
        /// </summary>
        private static void Harvest(Pickable __instance, ref int bonus)
        {
            if (!__instance.name.StartsWith("HerbSmoking_Plant") && !__instance.name.StartsWith("HerbSmoking_HerbBush"))
                return;
            __instance.m_amount = 2;
            __instance.m_dontScale = true;
            bonus = 0;
        }

        internal static void RefreshRecipes()
        {
            // Before ObjectDB exists there are no recipes, so nothing is changed.
            if (ObjectDB.instance == null)
                return;
            var settings = Plugin.Settings;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe?.m_item == null)
                    continue;
                string item = recipe.m_item.name;
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement.m_resItem == null)
                        continue;
                    // Only the wooden pipe recipe is rewritten. FineWood and SurtlingCore take
                    // their own settings, and any other resource item takes the resin cost.
                    if (item == "HerbSmoking_WoodenPipe")
                        requirement.m_amount = requirement.m_resItem.name switch
                        {
                            "FineWood" => settings.PipeFineWoodCost.Value,
                            "SurtlingCore" => settings.PipeSurtlingCoreCost.Value,
                            _ => settings.PipeResinCost.Value
                        };
                }
            }
        }

        internal static void Uninstall()
        {
            ItemManager.OnItemsRegistered -= RefreshRecipes;
        }
    }
}
