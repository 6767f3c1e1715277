using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimHerbSmoking;

/// <summary>
/// A smoke buff. Doses counts the stacked smokes (1 to 5); the other values are written from the
/// settings each time the strain is smoked. The fields are public so a copied effect keeps them.
/// </summary>
internal sealed class SmokeEffect : SE_Stats
{
    public int Doses;
    /// <summary>Health restored on every ten-second food-regeneration tick.</summary>
    public float HealingPerTick;
    /// <summary>Fraction of poison damage prevented while active (Myr only).</summary>
    public float PoisonResistance;
}

/// <summary>Registers the three smoke effects and the overdose, stacks doses and patches healing and poison.</summary>
internal static class StatusRegistry
{
    internal const string SkogSmoke = "SkogSmoke", MyrSmoke = "MyrSmoke", MistSmoke = "MistSmoke";
    internal const string Overdose = "HerbSmokingOverdose";
    internal const int MaxDoses = 5;
    /// <summary>Strain order shared with the tests: Skog, Myr, Veilweed.</summary>
    internal static readonly string[] Names = { SkogSmoke, MyrSmoke, MistSmoke };
    internal static readonly string[] AllNames = Names.Append(Overdose).ToArray();

    private static string Token(string strain) => strain switch { MyrSmoke => "myr", MistSmoke => "mist", _ => "skog" };

    private static float Duration(string strain) => strain switch
    {
        MyrSmoke => Plugin.Settings.MyrDuration.Value,
        MistSmoke => Plugin.Settings.MistDuration.Value,
        _ => Plugin.Settings.SkogDuration.Value
    };

    public static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Player), "UpdateFood", new[] { typeof(float), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(StatusRegistry), nameof(BeforeFood)), postfix: new HarmonyMethod(typeof(StatusRegistry), nameof(AfterFood)));
        harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) }),
            prefix: new HarmonyMethod(typeof(StatusRegistry), nameof(ResistPoison)));
    }

    public static void Register()
    {
        foreach (string strain in Names)
        {
            SmokeEffect effect = ScriptableObject.CreateInstance<SmokeEffect>();
            effect.name = strain;
            effect.m_name = "$herbsmoking_" + Token(strain) + "_effect";
            effect.m_tooltip = "$herbsmoking_" + Token(strain) + "_tooltip";
            effect.m_icon = PrefabManager.Instance.GetPrefab(PipeRegistry.StrainGroundItem(strain))?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            effect.m_ttl = Duration(strain);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        }
        // Registered so IsOverdosed and the encumbrance patches have a name to look for; smoking
        // never applies it.
        SE_Stats overdose = ScriptableObject.CreateInstance<SE_Stats>();
        overdose.name = Overdose;
        overdose.m_name = "$herbsmoking_overdose_effect";
        overdose.m_tooltip = "$herbsmoking_overdose_tooltip";
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(overdose, false));
    }

    /// <summary>
    /// First dose adds the game's copy; a repeat reuses it, restarts its clock and adds one
    /// duration, up to five. Other strains are removed, so one smoke is active at a time.
    /// </summary>
    internal static void Apply(SEMan effects, StatusEffect effect)
    {
        string strain = effect == null ? null : Array.Find(Names, name => name.GetStableHashCode() == effect.NameHash());
        if (effects == null || strain == null) return;
        foreach (string other in Names)
            if (other != strain) effects.RemoveStatusEffect(other.GetStableHashCode(), true);
        if (effects.GetStatusEffect(effect.NameHash()) is SmokeEffect active)
        {
            active.Doses = Math.Min(MaxDoses, active.Doses + 1);
            active.ResetTime();
        }
        else
        {
            active = effects.AddStatusEffect(effect) as SmokeEffect;
            if (active == null) return;
            active.Doses = 1;
        }
        Config settings = Plugin.Settings;
        active.m_ttl = Duration(strain) * active.Doses;
        active.m_staminaRegenMultiplier = 1f + (strain == SkogSmoke ? settings.SkogStaminaRegen.Value : strain == MistSmoke ? settings.MistStaminaRegen.Value : 0f);
        active.m_eitrRegenMultiplier = 1f + (strain == MistSmoke ? settings.MistEitrRegen.Value : 0f);
        // Healing is a fixed amount per food tick, never a multiplier on other regeneration.
        active.m_healthRegenMultiplier = 1f;
        active.m_speedModifier = strain == SkogSmoke ? settings.SkogMovementSpeed.Value : 0f;
        active.HealingPerTick = strain == MyrSmoke ? settings.MyrHealthRegen.Value : strain == MistSmoke ? settings.MistHealthRegen.Value : 0f;
        active.PoisonResistance = strain == MyrSmoke ? settings.MyrPoisonResistance.Value : 0f;
    }

    internal static bool IsOverdosed(SEMan effects) => effects != null && effects.HaveStatusEffect(Overdose.GetStableHashCode());

    private static SmokeEffect Active(Character character)
    {
        SEMan effects = character.GetSEMan();
        if (effects == null) return null;
        foreach (string name in Names)
            if (effects.GetStatusEffect(name.GetStableHashCode()) is SmokeEffect smoke) return smoke;
        return null;
    }

    private static void BeforeFood(float ___m_foodRegenTimer, out float __state) => __state = ___m_foodRegenTimer;

    /// <summary>
    /// The food tick resets the regeneration timer, so a timer below its old value plus dt means
    /// the tick just ran.
    /// </summary>
    private static void AfterFood(Player __instance, float dt, float ___m_foodRegenTimer, float __state)
    {
        if (!(___m_foodRegenTimer + 0.0001f < __state + dt)) return;
        SmokeEffect smoke = Active(__instance);
        if (smoke != null && smoke.HealingPerTick > 0f) __instance.Heal(smoke.HealingPerTick, true);
    }

    private static void ResistPoison(Character __instance, HitData hit)
    {
        if (hit == null || !(__instance is Player)) return;
        SmokeEffect smoke = Active(__instance);
        if (smoke != null && smoke.PoisonResistance > 0f) hit.m_damage.m_poison *= 1f - Mathf.Clamp01(smoke.PoisonResistance);
    }
}
