/*
 * Lazily starts one session shared by every test, and collects whatever the game and BepInEx
 * loggers print into one list that Run clears and returns on each call. Reset restores settings,
 * inventory, effects, health and position to a known state. Count and Item read the bag by drop
 * prefab name. Parallel test runs are off because all tests share this session and list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HerbSmokingStart;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HerbSmokingTests;

/// <summary>The one stand-in world all tests share, started as the start starts it.</summary>
internal static class World
{
    private static Session session;
    private static readonly List<string> Output = new();

    internal static Session Session
    {
        get
        {
            if (session != null) return session;
            string config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "local.valheim.herbsmoking.cfg");
            // Deleting any config left in the working directory keeps old values out of the first
            // start.
            if (File.Exists(config)) File.Delete(config);
            ValheimWorld.Output = Output.Add;
            BepInEx.Logging.Logger.Output = Output.Add;
            session = new Session();
            session.Start();
            return session;
        }
    }

    internal static Player LocalPlayer => Session.Player;

    /// <summary>Runs lines as typed into the start and returns what they printed.</summary>
    internal static string Run(params string[] lines)
    {
        var s = Session;
        Output.Clear();
        // Execute returns false for a line the start does not know, which fails the test and names
        // that line.
        foreach (string line in lines) Assert.True(s.Execute(line), "unknown line " + line);
        return string.Join("\n", Output);
    }

    /// <summary>A clean slate for a test: default settings with debug commands on, empty inventory, no effects, full health.</summary>
    internal static void Reset(float x = 0f, float z = 0f)
    {
        var s = Session;
        // Every ConfigEntryBase field on the settings object goes back to its default value.
        foreach (var field in typeof(ValheimHerbSmoking.Config).GetFields())
            if (field.GetValue(ValheimHerbSmoking.Plugin.Settings) is BepInEx.Configuration.ConfigEntryBase entry) entry.BoxedValue = entry.DefaultValue;
        Run(":config Development | Enable debug console commands | true", ":inventory close");
        // Items are unequipped before RemoveAll empties the bag.
        foreach (var item in LocalPlayer.GetInventory().GetAllItems().ToList()) LocalPlayer.UnequipItem(item);
        LocalPlayer.GetInventory().RemoveAll();
        foreach (var effect in LocalPlayer.GetSEMan().GetStatusEffects().ToList()) LocalPlayer.GetSEMan().RemoveStatusEffect(effect.NameHash(), true);
        LocalPlayer.SetHealth(LocalPlayer.GetMaxHealth());
        Run($":goto {x} {z}", ":wait 0.2");
    }

    /// <summary>
    /// Sums the stacks of every matching slot, giving 0 when there are none.
    /// </summary>
    internal static int Count(string prefab) =>
        LocalPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// First throws when no such item is in the bag.
    /// </summary>
    internal static ItemDrop.ItemData Item(string prefab) =>
        LocalPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab?.name == prefab);
}
