/*
 * Plugin entry point that wires up configuration, Harmony patches and content registration. Awake
 * fills the static Instance, Log and Settings first, because other classes read them, for example
 * PlantRegistry and RuntimeSettings. It then installs the patches and defers prefab registration
 * until vanilla prefabs are available. A command-line flag can start an in-game self-test.
 * OnDestroy removes the event subscriptions and the patches.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimHerbSmoking
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "local.valheim.herbsmoking";
        public const string ModName = "Cytevia's Smoking Herbs";
        public const string ModVersion = "1.0.2";
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static Config Settings;
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Settings = new Config(Config);
            harmony = new Harmony(ModGuid);
            LocalizationRegistry.Register();
            DebugCommands.Register(true);
            PipeRegistry.Install(harmony);
            StatusRegistry.Install(harmony);
            MortarRegistry.Install(harmony);
            RuntimeSettings.Install(harmony);
            VegetationRetrofit.Install(harmony);
            // Any config change reapplies the pipe recipe costs.
            Config.SettingChanged += (_, _) => RuntimeSettings.RefreshRecipes();
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            // The self-test only runs when the game is started with -herbsmoking-selftest.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-herbsmoking-selftest") >= 0)
                StartCoroutine(RunRequestedTests());
        }

        private IEnumerator RunRequestedTests()
        {
            // Polls once a second until the local player, the console and the scene exist, then
            // waits three more seconds.
            while (Player.m_localPlayer == null || Console.instance == null || ZNetScene.instance == null)
                yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(3f);
            // Runs the test commands only on a host that is the server and has zero peer
            // connections.
            if (!ZNet.instance.IsServer() || ZNet.instance.GetPeerConnections() != 0)
            {
                Logger.LogWarning("Self-test refused: use a local world with no connected peers.");
                yield break;
            }
            Console.instance.TryRunCommand("herb_validate", silentFail: false, skipAllowedCheck: false);
            Console.instance.TryRunCommand("herb_test", silentFail: false, skipAllowedCheck: false);
            // Gives the herb commands twelve seconds before the pipe runtime test starts.
            yield return new WaitForSeconds(12f);
            yield return PipeRuntimeTest.Run();
        }

        private void Register()
        {
            // Unsubscribing first means registration runs once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            ItemRegistry.Register();
            StatusRegistry.Register();
            HerbBushRegistry.Register();
            // This runs after HerbBushRegistry because PlantRegistry clones
            // HerbBushRegistry.BushPrefab.
            PlantRegistry.Register();
            Logger.LogInfo($"{ModName} {ModVersion}: all content registered before world loading.");
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            RuntimeSettings.Uninstall();
            harmony?.UnpatchAll(ModGuid);
        }
    }
}
