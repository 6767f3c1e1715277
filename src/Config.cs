/*
 * Binds every tunable for the three strains, the mortar, the pipe recipe and the bud particles to
 * a BepInEx config file, marking each entry admin-only. A shared helper picks each value's allowed
 * range from its type and from words in its key.
 */
using BepInEx.Configuration;
using Jotunn.Configs;

namespace ValheimHerbSmoking;

/// <summary>Central bounded configuration for all three plant strains.</summary>
internal sealed class Config
{
    /// <summary>
    /// Durations are limited to 1 to 86400 seconds and resistance and chance values to 0 to 1. The
    /// remaining floats, seed quality included, accept 0 to 10.
    /// </summary>
    public readonly ConfigEntry<float> WildChance, SkogDuration, MyrDuration, MistDuration,
        SkogStaminaRegen, SkogMovementSpeed, MyrHealthRegen, MyrPoisonResistance,
        MistStaminaRegen, MistHealthRegen, MistEitrRegen, GrindingSeedQuality, GrindingSeedChance;
    /// <summary>
    /// Recipe costs are whole item counts limited to 1 through 100.
    /// </summary>
    public readonly ConfigEntry<int> PipeFineWoodCost, PipeSurtlingCoreCost, PipeResinCost;
    public readonly ConfigEntry<bool> DebugCommands;
    public readonly ConfigEntry<int> BudParticleCount;
    public readonly ConfigEntry<float> BudParticleMinimumSize, BudParticleMaximumSize, BudParticleRadius, BudParticleCameraOffset;

    /// <summary>
    /// The range comes from the default value's type, and key matching is case-sensitive. An int
    /// gets 1 to 100. A float whose key has "seconds" gets 1 to 86400; otherwise "chance" or
    /// "resistance" gives 0 to 1, and any other float gets 0 to 10. A bool gets no range.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value, string description)
    {
        AcceptableValueBase range = null;
        if (value is int) range = new AcceptableValueRange<int>(1, 100);
        // For example, "Wild plant chance" contains "chance" and is clamped to 0 to 1, while "Bud
        // particle radius" matches none of the words and is allowed 0 to 10.
        if (value is float) range = new AcceptableValueRange<float>(key.Contains("seconds") ? 1f : 0f, key.Contains("seconds") ? 86400f : key.Contains("chance") || key.Contains("resistance") ? 1f : 10f);
        // Server startup synchronizes Jotunn custom configs to connected
        // clients. Keep operational values admin-controlled so a client cannot
        // receive or enter locally tuned effects, chance or recipe costs.
        return file.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// The entries are bound in the order written, and each key's wording also sets its range
    /// through Bind.
    /// </summary>
    public Config(ConfigFile file)
    {
        // Section and key strings name the stored entries, so renaming one would bind a new entry
        // with the default value.
        WildChance = Bind(file, "World", "Wild plant chance", .05f, "Probability per eligible 64x64m biome zone (0 to 1), for both new terrain and retrofitted existing terrain.");
        DebugCommands = Bind(file, "Development", "Enable debug console commands", false, "Enables administrator-only setup, spawn and retrofit commands for testing.");
        SkogDuration = Bind(file, "Effects", "Skog duration seconds", 300f, "Smoke effect duration.");
        MyrDuration = Bind(file, "Effects", "Myr duration seconds", 300f, "Smoke effect duration.");
        MistDuration = Bind(file, "Effects", "Mist duration seconds", 300f, "Smoke effect duration.");
        SkogStaminaRegen = Bind(file, "Effects", "Skog stamina regeneration bonus", .3f, "Additive stamina regeneration multiplier.");
        SkogMovementSpeed = Bind(file, "Effects", "Skog movement speed bonus", .05f, "Movement-speed modifier while active.");
        MyrHealthRegen = Bind(file, "Effects", "Myr healing per tick", 4f, "Health restored every normal ten-second food-regeneration tick.");
        MyrPoisonResistance = Bind(file, "Effects", "Myr poison resistance", .25f, "Fraction of poison damage prevented while active.");
        MistStaminaRegen = Bind(file, "Effects", "Veilweed stamina regeneration bonus", .1f, "Additive stamina regeneration multiplier.");
        MistHealthRegen = Bind(file, "Effects", "Veilweed healing per tick", 2f, "Health restored every normal ten-second food-regeneration tick.");
        MistEitrRegen = Bind(file, "Effects", "Veilweed eitr regeneration bonus", .3f, "Additive eitr regeneration multiplier.");
        // This key contains none of the range words, so Bind accepts 0 to 10 for it.
        GrindingSeedQuality = Bind(file, "Mortar", "Seed quality threshold", .9f, "Grinding quality that must be exceeded for a recovered seed (0 to 1).");
        GrindingSeedChance = Bind(file, "Mortar", "Excellent grind seed chance", 1f, "Maximum chance to recover a matching seed from a perfect grind (0 to 1).");
        PipeFineWoodCost = Bind(file, "Recipes", "Pipe fine wood cost", 4, "Fine wood required for the Runed Pipe.");
        PipeSurtlingCoreCost = Bind(file, "Recipes", "Pipe surtling core cost", 1, "Surtling cores required for the Runed Pipe.");
        PipeResinCost = Bind(file, "Recipes", "Pipe resin cost", 2, "Resin required for the Runed Pipe.");
        // An int default, so Bind limits the particle count to 1 through 100.
        BudParticleCount = Bind(file, "Visuals", "Bud particle count", 7, "Particles emitted by every bud. Shared by Skog, Myr and Veilweed.");
        BudParticleMinimumSize = Bind(file, "Visuals", "Bud particle minimum size", .0045f, "Minimum particle size shared by every strain.");
        BudParticleMaximumSize = Bind(file, "Visuals", "Bud particle maximum size", .0105f, "Maximum particle size shared by every strain.");
        BudParticleRadius = Bind(file, "Visuals", "Bud particle radius", .105f, "Maximum particle spread around every bud.");
        BudParticleCameraOffset = Bind(file, "Visuals", "Bud particle camera offset", .12f, "Moves each particle cloud toward the camera so foliage cannot hide it.");
    }
}
