/*
 * Adds one English translation table to Jotunn's localization. It holds the item tokens used in
 * ItemRegistry, plus status effect names, effect tooltips and two messages. Raw and cured bud
 * descriptions are absent because ItemRegistry.BudDescription sets them as plain English.
 */
using Jotunn.Managers;

namespace ValheimHerbSmoking;

/// <summary>Provides the mod's user-visible English strings.</summary>
internal static class LocalizationRegistry
{
    /// <summary>Registers the English text for items, effects, and messages.</summary>
    public static void Register()
    {
        var localization = LocalizationManager.Instance.GetLocalization();
        // AddTranslation takes the language by ref, hence the local variable; keys keep the
        // leading $, just as the item data stores them.
        string language = "English"; localization.AddTranslation(ref language, new System.Collections.Generic.Dictionary<string, string>
        {
            ["$herbsmoking_no_fuel"] = "You need ground herb from the mortar and pestle.",
            ["$herbsmoking_smoked"] = "Smoking:",
            ["$herbsmoking_raw_black"] = "Skog Buds", ["$herbsmoking_raw_swamp"] = "Myr Buds", ["$herbsmoking_raw_mist"] = "Veilweed Buds",
            ["$herbsmoking_seed_black"] = "Skog Seeds", ["$herbsmoking_seed_swamp"] = "Myr Seeds", ["$herbsmoking_seed_mist"] = "Veilweed Seeds",
            ["$herbsmoking_seed_black_desc"] = "Warm forest seeds. Grow only in the Black Forest.",
            ["$herbsmoking_seed_swamp_desc"] = "Damp, sickly seeds. Grow only in the Swamp.",
            ["$herbsmoking_seed_mist_desc"] = "Pale seeds touched by the mist. Grow only in the Mistlands.",
            ["$herbsmoking_cured_black"] = "Ground Skog Herb", ["$herbsmoking_cured_swamp"] = "Ground Myr Herb", ["$herbsmoking_cured_mist"] = "Ground Veilweed",
            ["$herbsmoking_pipe"] = "Runed Pipe", ["$herbsmoking_pipe_desc"] = "A long pipe etched with smoldering runes, made to draw out the hidden properties of rare herbs.",
            ["$herbsmoking_mortar"] = "Mortar and Pestle", ["$herbsmoking_mortar_desc"] = "A hand tool for grinding fresh buds.",
            ["$herbsmoking_skog_effect"] = "Skog Smoke", ["$herbsmoking_myr_effect"] = "Myr Smoke", ["$herbsmoking_mist_effect"] = "Veilweed Smoke",
            ["$herbsmoking_skog_tooltip"] = "Stamina regeneration: <color=orange>+30%</color>\nMovement speed: <color=orange>+5%</color>",
            ["$herbsmoking_myr_tooltip"] = "Healing: <color=orange>4 hp/tick</color>\nPoison resistance: <color=orange>+25%</color>",
            ["$herbsmoking_mist_tooltip"] = "Eitr regeneration: <color=orange>+30%</color>\nHealing: <color=orange>2 hp/tick</color>\nStamina regeneration: <color=orange>+10%</color>",
            ["$herbsmoking_overdose_effect"] = "Smoke-Sick",
            ["$herbsmoking_overdose_tooltip"] = "Too much smoke. Your body feels heavy, but your stamina still recovers normally.",
        });
    }
}
