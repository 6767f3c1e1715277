using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimHerbSmoking;

/// <summary>
/// Gives terrain generated before the mod its wild herbs. Each zone gets one seeded roll per strain
/// of its biome, and is remembered in the world's global keys so it is processed at most once.
/// </summary>
internal static class VegetationRetrofit
{
    private const string KeyPrefix = "herbsmoking_retrofit_";
    /// <summary>Zones handled per frame by the console command.</summary>
    private const int ZonesPerFrame = 4;

    private enum Result { Processed, AlreadyProcessed, NotEligible }

    public static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone), new[] { typeof(Vector2i), typeof(ZoneSystem.SpawnMode), typeof(GameObject).MakeByRefType() }),
            prefix: new HarmonyMethod(typeof(VegetationRetrofit), nameof(BeforeSpawn)), postfix: new HarmonyMethod(typeof(VegetationRetrofit), nameof(AfterSpawn)));
    }

    /// <summary>Records whether the zone existed before this load, since spawning a new zone generates it.</summary>
    private static void BeforeSpawn(Vector2i zoneID, out bool __state) => __state = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneGenerated(zoneID);

    /// <summary>
    /// Server only. Old zones are retrofitted; a zone generated just now got its herbs from the
    /// vegetation entries, so it is only marked.
    /// </summary>
    private static void AfterSpawn(Vector2i zoneID, bool __result, bool __state)
    {
        if (!__result || ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
        if (__state) Process(zoneID, out _);
        else if (Eligible(zoneID) != null) ZoneSystem.instance.SetGlobalKey(Key(zoneID));
    }

    internal static IEnumerator ProcessLoadedAroundPlayer(Terminal context)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZoneSystem.instance == null) { context.AddString("Enter a world first."); yield break; }
        Vector2i centre = ZoneSystem.GetZone(player.transform.position);
        int area = ZoneSystem.instance.m_activeArea;
        List<Vector2i> zones = new();
        for (int y = -area; y <= area; y++)
            for (int x = -area; x <= area; x++)
            {
                Vector2i zone = new(centre.x + x, centre.y + y);
                if (ZoneSystem.instance.IsZoneLoaded(zone) && ZoneSystem.instance.IsZoneGenerated(zone)) zones.Add(zone);
            }
        int processed = 0, placed = 0, skipped = 0;
        for (int i = 0; i < zones.Count; i++)
        {
            // Spread over frames; stop quietly if the world was left meanwhile.
            if (i > 0 && i % ZonesPerFrame == 0) yield return null;
            if (ZoneSystem.instance == null || ZNetScene.instance == null) yield break;
            Result result = Process(zones[i], out int count);
            if (result == Result.Processed) { processed++; placed += count; }
            else if (result == Result.AlreadyProcessed) skipped++;
        }
        context.AddString($"Herb retrofit: processed {processed} zone(s), placed {placed} wild bush(es).");
        context.AddString($"{zones.Count} loaded zone(s) checked; {skipped} already processed; wild plant chance {Plugin.Settings.WildChance.Value:0.###}.");
    }

    private static string Key(Vector2i zone) => KeyPrefix + zone.x + "_" + zone.y;

    /// <summary>The biome at the zone centre, or null when no strain grows there.</summary>
    private static Heightmap.Biome? Eligible(Vector2i zone)
    {
        Heightmap.Biome biome = Heightmap.FindBiome(ZoneSystem.GetZonePos(zone));
        foreach (var entry in PlantRegistry.Plants)
            if (entry.biome == biome) return biome;
        return null;
    }

    /// <summary>
    /// One roll per strain of the zone's biome. A chance of 0 means wild herbs are off: nothing is
    /// placed and the zone stays unmarked, so it is retrofitted once the chance is raised.
    /// </summary>
    private static Result Process(Vector2i zone, out int placed)
    {
        placed = 0;
        string key = Key(zone);
        if (ZoneSystem.instance.GetGlobalKey(key)) return Result.AlreadyProcessed;
        float chance = Plugin.Settings.WildChance.Value;
        Heightmap.Biome? biome = Eligible(zone);
        if (biome == null || chance <= 0f) return Result.NotEligible;
        Vector3 centre = ZoneSystem.GetZonePos(zone);
        int seed = ZNet.instance.GetWorldSeed();
        for (int strain = 0; strain < PlantRegistry.Plants.Length; strain++)
        {
            var entry = PlantRegistry.Plants[strain];
            if (entry.biome != biome) continue;
            // The same world, zone and strain always give the same roll and spot.
            System.Random random = new(unchecked(seed * 486187739 + zone.x * 73856093 + zone.y * 19349663 + strain * 83492791));
            if (random.NextDouble() >= chance) continue;
            Vector3 spot = centre + new Vector3(((float)random.NextDouble() - 0.5f) * ZoneSystem.c_ZoneSize * 0.9f, 0f, ((float)random.NextDouble() - 0.5f) * ZoneSystem.c_ZoneSize * 0.9f);
            float yaw = (float)random.NextDouble() * 360f;
            if (Heightmap.FindBiome(spot) != entry.biome) continue;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            // Wild bushes grow on dry land only.
            if (spot.y < ZoneSystem.instance.m_waterLevel) continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(entry.plant + "_Wild");
            if (prefab == null) continue;
            Object.Instantiate(prefab, spot, Quaternion.Euler(0f, yaw, 0f));
            placed++;
        }
        ZoneSystem.instance.SetGlobalKey(key);
        return Result.Processed;
    }
}
