/*
 * Provides in-game console commands for testing herb items, seedlings, bushes and smoke effects,
 * and registers them only when Register is called with true. Each command is a private nested
 * ConsoleCommand. Most Run methods first check that a world is loaded and that debug commands are
 * enabled and the player is admin. Commands that change or count world objects also require the
 * server. Commands grant items through the player inventory, spawn or mature plant objects, or
 * count saved world objects by prefab hash. Others hand off to RuntimeTests, VegetationRetrofit or
 * PipePerformance.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Reflection;
using UnityEngine;

namespace ValheimHerbSmoking;

internal static class DebugCommands
{
    /// <summary>
    /// Nothing is added when enabled is false. Several commands also recheck
    /// Plugin.Settings.DebugCommands.Value at run time, so turning that setting off later still
    /// blocks them while they stay registered.
    /// </summary>
    public static void Register(bool enabled)
    {
        if (!enabled) { return; }
        CommandManager.Instance.AddConsoleCommand(new GiveHerbCommand());
        CommandManager.Instance.AddConsoleCommand(new SetupHerbCommand());
        CommandManager.Instance.AddConsoleCommand(new RuntimeTests());
        CommandManager.Instance.AddConsoleCommand(new ValidateHerbCommand());
        CommandManager.Instance.AddConsoleCommand(new PoseTraceCommand());
        CommandManager.Instance.AddConsoleCommand(new SpawnHerbBushCommand());
        CommandManager.Instance.AddConsoleCommand(new RetrofitHerbCommand());
        CommandManager.Instance.AddConsoleCommand(new CountHerbBushesCommand());
        CommandManager.Instance.AddConsoleCommand(new GrowHerbsCommand());
        Plugin.Log.LogInfo("Debug commands registered: herb_give, herb_setup, herb_spawn_bush, herb_grow, herb_retrofit, herb_bush_count, herb_validate and herb_test.");
    }

    /// <summary>
    /// Finds each loaded Plant whose object name starts with HerbSmoking_Plant and lies within the
    /// radius of the local player. It then calls the game's Plant.Grow method on each one through
    /// reflection, instead of waiting for the growth timer.
    /// </summary>
    private sealed class GrowHerbsCommand : ConsoleCommand
    {
        public override string Name => "herb_grow";
        public override string Help => "Force-matures planted herb seedlings nearby: herb_grow [radius].";
        public override bool IsCheat => false;
        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null) { context.AddString("Enter a world first."); return; }
            if (!Plugin.Settings.DebugCommands.Value || !SynchronizationManager.Instance.PlayerIsAdmin) { context.AddString("Debug growing is disabled or requires admin status."); return; }
            if (!ZNet.instance.IsServer()) { context.AddString("Run herb_grow on the world host/server."); return; }

            float radius = 30f;
            // With no argument the radius stays 30. "herb_grow 50" gives 50. Input such as "0.5",
            // "500" or a non-number prints the usage line and stops.
            if (args.Length != 0 && (!float.TryParse(args[0], out radius) || radius < 1f || radius > 200f))
            {
                context.AddString("Usage: herb_grow [radius 1-200]"); return;
            }
            // AccessTools.Method also finds non-public methods by name and returns null when there
            // is no match. The command therefore reports the absence instead of throwing.
            MethodInfo grow = AccessTools.Method(typeof(Plant), "Grow");
            if (grow == null) { context.AddString("Plant growth method was not found in this game version."); return; }
            int grown = 0;
            // FindObjectsOfType only returns loaded, active objects, so seedlings in zones that
            // are not instantiated are left alone.
            foreach (Plant plant in UnityEngine.Object.FindObjectsOfType<Plant>())
            {
                // The Unity implicit bool skips destroyed objects. The negated "greater than" test
                // makes the radius inclusive, so a plant exactly 30 m away is still grown.
                if (plant && plant.name.StartsWith("HerbSmoking_Plant", StringComparison.Ordinal) && !(Vector3.Distance(player.transform.position, plant.transform.position) > radius))
                {
                    // Grow takes no parameters, hence the empty argument array. The counter is
                    // raised for every invocation, whatever Grow does with that plant.
                    grow.Invoke(plant, Array.Empty<object>());
                    grown++;
                }
            }
            context.AddString($"Forced {grown} nearby herb seedling(s) to run their growth step. Use this for iteration; use skiptime 21600 to test normal biome and ground restrictions.");
        }
    }

    /// <summary>
    /// Counts bushes from ZDOMan's private m_objectsByID table rather than from scene objects. On
    /// the host this table also holds objects saved in zones that are not loaded.
    /// </summary>
    private sealed class CountHerbBushesCommand : ConsoleCommand
    {
        /// <summary>
        /// The field accessor is built once per type and reused for every Count call.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, System.Collections.Generic.Dictionary<ZDOID, ZDO>> WorldObjects = AccessTools.FieldRefAccess<ZDOMan, System.Collections.Generic.Dictionary<ZDOID, ZDO>>("m_objectsByID");
        public override string Name => "herb_bush_count";
        public override string Help => "Counts saved wild and cultivated herb bushes throughout the hosted world.";
        public override bool IsCheat => false;
        public override void Run(string[] args, Terminal context)
        {
            if (ZDOMan.instance == null || ZNet.instance == null) { context.AddString("Enter a world first."); return; }
            if (!ZNet.instance.IsServer()) { context.AddString("Whole-world bush counts are available only to the world host/server."); return; }

            // Each of the six calls walks the whole object table once, so one command run makes
            // six full passes.
            int blackWild = Count("HerbSmoking_PlantSkog_Wild");
            int swampWild = Count("HerbSmoking_PlantMyr_Wild");
            int mistWild = Count("HerbSmoking_PlantMist_Wild");
            int blackGrown = Count("HerbSmoking_PlantSkog_Grown");
            int swampGrown = Count("HerbSmoking_PlantMyr_Grown");
            int mistGrown = Count("HerbSmoking_PlantMist_Grown");
            context.AddString($"Wild herb bushes saved in world: {blackWild + swampWild + mistWild} total — Black Forest {blackWild}, Swamp {swampWild}, Mistlands {mistWild}.");
            context.AddString($"Cultivated mature bushes: {blackGrown + swampGrown + mistGrown} total — Black Forest {blackGrown}, Swamp {swampGrown}, Mistlands {mistGrown}.");
        }
        /// <summary>
        /// ZDOs store their prefab as the stable hash of the prefab name, so matching is by exact
        /// name. Seedlings such as HerbSmoking_PlantSkog, which lack the _Wild or _Grown suffix,
        /// are not counted here.
        /// </summary>
        private static int Count(string prefabName)
        {
            int prefabHash = prefabName.GetStableHashCode();
            int count = 0;
            foreach (ZDO zdo in WorldObjects(ZDOMan.instance).Values)
            {
                if (zdo != null && zdo.GetPrefab() == prefabHash) { count++; }
            }
            return count;
        }
    }

    /// <summary>
    /// After the world, admin and server checks, the retrofit work runs as a coroutine on the
    /// plugin instance. Run returns at once, and the coroutine receives the terminal so it can
    /// report its progress there later.
    /// </summary>
    private sealed class RetrofitHerbCommand : ConsoleCommand
    {
        public override string Name => "herb_retrofit";
        public override string Help => "Processes loaded, already-generated zones for deterministic wild herb spawning.";
        public override bool IsCheat => false;
        public override void Run(string[] args, Terminal context)
        {
            if (Player.m_localPlayer == null || ZNet.instance == null)
            {
                context.AddString("Enter a world first."); return;
            }
            if (!Plugin.Settings.DebugCommands.Value || !SynchronizationManager.Instance.PlayerIsAdmin)
            {
                context.AddString("Herb retrofit requires enabled debug commands and admin status."); return;
            }
            if (!ZNet.instance.IsServer())
            {
                context.AddString("Run herb_retrofit on the world host/server. Automatic retrofit is server-authoritative."); return;
            }
            Plugin.Instance.StartCoroutine(VegetationRetrofit.ProcessLoadedAroundPlayer(context));
        }
    }

    /// <summary>
    /// Places a mature bush 3 m in front of the player.
    /// </summary>
    private sealed class SpawnHerbBushCommand : ConsoleCommand
    {
        public override string Name => "herb_spawn_bush";
        public override string Help => "Spawns an authored herb bush: herb_spawn_bush [skog|myr|veilweed].";
        public override bool IsCheat => false;
        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { context.AddString("Enter a world first."); return; }
            if (!Plugin.Settings.DebugCommands.Value || !SynchronizationManager.Instance.PlayerIsAdmin)
            {
                context.AddString("Debug bush spawning is disabled or requires admin status.");
                return;
            }
            // No argument defaults to "black". Input is lowercased first, so "Skog" maps to
            // HerbSmoking_PlantSkog_Grown. The reply echoes the lowercased word the user typed,
            // not the canonical name.
            string type = args.Length == 0 ? "black" : args[0].ToLowerInvariant();
            string prefabName = type switch
            {
                "black" or "forest" or "skog" => "HerbSmoking_PlantSkog_Grown",
                "swamp" or "myr" => "HerbSmoking_PlantMyr_Grown",
                "mist" or "veilweed" or "mistlands" => "HerbSmoking_PlantMist_Grown",
                _ => null
            };
            if (prefabName == null) { context.AddString("Usage: herb_spawn_bush [skog|myr|veilweed]"); return; }

            // The null-conditional operator makes a missing ZNetScene report the prefab as not
            // registered, rather than throwing.
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabName);
            if (prefab == null) { context.AddString("Herb bush prefab is not registered."); return; }
            Vector3 spawnPosition = player.transform.position + player.transform.forward * 3f;
            // The ray starts 10 m above the target point and travels 50 m down against the terrain
            // layer only. It can therefore find ground from 10 m above to 40 m below that point.
            // With no hit, the bush keeps the player's height.
            if (Physics.Raycast(spawnPosition + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 50f, LayerMask.GetMask("terrain")))
            {
                spawnPosition.y = hit.point.y;
            }
            // Only the player's yaw is copied, so the bush stands upright while facing the same
            // way as the player.
            UnityEngine.Object.Instantiate(prefab, spawnPosition, Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f));
            context.AddString($"Spawned {type} herb bush ({prefabName}).");
        }
    }

    /// <summary>
    /// Flips a static flag on PipePerformance that is shared by all of its callers. No world,
    /// setting or admin check comes before the flip.
    /// </summary>
    private sealed class PoseTraceCommand : ConsoleCommand
    {
        public override string Name => "herb_pose_trace";
        public override string Help => "Toggle local smoke blend-out pose diagnostics in the BepInEx log.";
        public override bool IsCheat => false;
        public override void Run(string[] args, Terminal context)
        {
            PipePerformance.TraceEnabled = !PipePerformance.TraceEnabled;
            context.AddString("Pipe pose trace: " + PipePerformance.TraceEnabled);
        }
    }

    private sealed class SetupHerbCommand : ConsoleCommand
    {
        /// <summary>
        /// Item prefab names paired with amounts. Every entry is checked for registration before
        /// any entry is added, and entries are added in this order.
        /// </summary>
        private static readonly (string Item, int Amount)[] Kit =
        {
            ("HerbSmoking_WoodenPipe", 1),
            ("HerbSmoking_MortarAndPestle", 1),
            ("HerbSmoking_SeedBlack", 4), ("HerbSmoking_SeedSwamp", 4), ("HerbSmoking_SeedMist", 4),
            ("HerbSmoking_RawBlack", 6), ("HerbSmoking_RawSwamp", 6), ("HerbSmoking_RawMist", 6),
            ("HerbSmoking_CuredBlack", 3), ("HerbSmoking_CuredSwamp", 3), ("HerbSmoking_CuredMist", 3),
            ("Cultivator", 1), ("Hoe", 1), ("FineWood", 20), ("Stone", 16), ("Resin", 20),
            ("SurtlingCore", 4), ("Ooze", 12), ("BlackCore", 4)
        };

        public override string Name => "herb_setup";
        public override string Help => "Gives the herb test kit: herbs, seeds, tools, and pipe/mortar crafting materials.";
        public override bool IsCheat => false;
        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { context.AddString("Enter a world first."); return; }
            if (!Plugin.Settings.DebugCommands.Value || !SynchronizationManager.Instance.PlayerIsAdmin) { context.AddString("Debug setup is disabled or requires admin status."); return; }
            ObjectDB db = ObjectDB.instance;
            if (db == null) { context.AddString("Item database is not ready."); return; }

            Inventory inventory = player.GetInventory();
            // This counts the stacks already held, not the free slots: an inventory with 12 or
            // fewer stacks passes the check.
            if (inventory.GetAllItems().Count > 12)
            {
                context.AddString("Empty at least 20 inventory slots, then run herb_setup again."); return;
            }
            // Validating every prefab first means a missing registration stops the command before
            // any item is given, so no partial kit is handed out.
            foreach ((string item, _) in Kit)
            {
                if (db.GetItemPrefab(item) == null) { context.AddString("Missing item registration: " + item); return; }
            }
            foreach ((string item, int amount) in Kit) { AddItem(inventory, db.GetItemPrefab(item), amount); }
            context.AddString("Herb test kit added. Equip the Mortar and Pestle, open your inventory to load a bud, then left-click to grind. Run herb_validate for registration checks.");
        }

        /// <summary>
        /// Splits an amount into chunks no larger than the item's maximum stack size. For example,
        /// 20 FineWood with a stack size of 50 is one call, while a stack size of 10 makes two
        /// calls of 10.
        /// </summary>
        private static void AddItem(Inventory inventory, GameObject prefab, int amount)
        {
            int stack = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            while (amount > 0)
            {
                int add = Math.Min(amount, stack);
                inventory.AddItem(prefab, add);
                amount -= add;
            }
        }
    }

    /// <summary>
    /// Maps a short key to one item prefab, and accepts some aliases such as "pestle" and
    /// "ground_black".
    /// </summary>
    private sealed class GiveHerbCommand : ConsoleCommand
    {
        public override string Name => "herb_give";
        public override string Help => "Gives prototype herb-smoking items to the local player.";
        public override bool IsCheat => false;

        public override void Run(string[] args, Terminal context)
        {
            if (Player.m_localPlayer == null) { context.AddString("Enter a world first."); return; }
            if (!Plugin.Settings.DebugCommands.Value || !SynchronizationManager.Instance.PlayerIsAdmin)
            {
                context.AddString("Debug item grants are disabled or require admin status.");
                return;
            }
            if (args.Length == 0)
            {
                context.AddString("Usage: herb_give <pipe|mortar|raw_black|raw_swamp|raw_mist|cured_black|cured_swamp|cured_mist> [amount]");
                return;
            }
            string key = args[0].ToLowerInvariant();
            string item = key switch
            {
                "pipe" => "HerbSmoking_WoodenPipe",
                "mortar" or "pestle" => "HerbSmoking_MortarAndPestle",
                "seed_black" => "HerbSmoking_SeedBlack",
                "seed_swamp" => "HerbSmoking_SeedSwamp",
                "seed_mist" => "HerbSmoking_SeedMist",
                "raw_black" => "HerbSmoking_RawBlack",
                "raw_swamp" => "HerbSmoking_RawSwamp",
                "raw_mist" => "HerbSmoking_RawMist",
                "cured_black" or "ground_black" => "HerbSmoking_CuredBlack",
                "cured_swamp" or "ground_swamp" => "HerbSmoking_CuredSwamp",
                "cured_mist" or "ground_mist" => "HerbSmoking_CuredMist",
                _ => null
            };
            if (item == null) { context.AddString("Unknown herb item."); return; }
            // A missing or non-numeric amount gives 1. Parsed values are clamped: "0" becomes 1
            // and "100" becomes 50.
            int requested = args.Length > 1 && int.TryParse(args[1], out int amount) ? Mathf.Clamp(amount, 1, 50) : 1;
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(item);
            if (prefab == null) { context.AddString("Missing item registration."); return; }
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // Space for the whole requested amount is checked before anything is added.
            if (!inventory.CanAddItem(prefab, requested)) { context.AddString("Not enough inventory space."); return; }
            int remaining = requested;
            while (remaining > 0)
            {
                int stack = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
                int add = Math.Min(remaining, stack);
                // Reports how many items went in before a failed chunk. For example, 30 requested
                // with a stack size of 20 and a failing second chunk reports "Added only 20
                // items".
                if (!inventory.AddItem(prefab, add)) { context.AddString($"Added only {requested - remaining} items."); return; }
                remaining -= add;
            }
            context.AddString($"Gave {requested} {item}.");
        }
    }

    /// <summary>
    /// Prints a registration report: first the RuntimeTests results, then any missing item names,
    /// then counts of registered plant prefabs and status effects.
    /// </summary>
    private sealed class ValidateHerbCommand : ConsoleCommand
    {
        public override string Name => "herb_validate";
        public override string Help => "Reports herb-smoking registrations in the current world.";
        public override bool IsCheat => false;

        public override void Run(string[] args, Terminal context)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || Player.m_localPlayer == null) { context.AddString("Enter a world first."); return; }
            string[] expectedItems =
            {
                "HerbSmoking_RawBlack", "HerbSmoking_RawSwamp", "HerbSmoking_RawMist",
                "HerbSmoking_SeedBlack", "HerbSmoking_SeedSwamp", "HerbSmoking_SeedMist",
                "HerbSmoking_CuredBlack", "HerbSmoking_CuredSwamp", "HerbSmoking_CuredMist",
                "HerbSmoking_WoodenPipe", "HerbSmoking_MortarAndPestle"
            };
            // RuntimeTests.Validate writes its own lines to the same terminal before the lines
            // below.
            RuntimeTests.Validate(context);
            // FindAll keeps only the names with no prefab. An empty join therefore means all
            // eleven names were found.
            string missingItems = string.Join(", ", Array.FindAll(expectedItems, name => db.GetItemPrefab(name) == null));
            context.AddString(missingItems.Length == 0 ? "Items: all 11 registered." : "Missing items: " + missingItems);
            context.AddString("Handheld mortar: " + (db.GetItemPrefab("HerbSmoking_MortarAndPestle") != null ? "registered" : "missing") + "; plants: " + $"{CountPlants()}/3 registered; effects: {CountEffects()}/3 registered.");
        }

        /// <summary>
        /// Looks plant prefabs up in ZNetScene. When the scene is absent, the null-conditional
        /// operator makes every name count as missing, giving 0/3.
        /// </summary>
        private static int CountPlants() =>
            Array.FindAll(new[] { "HerbSmoking_PlantSkog", "HerbSmoking_PlantMyr", "HerbSmoking_PlantMist" }, name => ZNetScene.instance?.GetPrefab(name) != null).Length;
        /// <summary>
        /// Status effects are looked up by the stable hash of each name. ObjectDB.instance is not
        /// null-checked here, but Run has already returned when it was null.
        /// </summary>
        private static int CountEffects() =>
            Array.FindAll(new[] { "SkogSmoke", "MyrSmoke", "MistSmoke" }, name => ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) != null).Length;
    }
}
