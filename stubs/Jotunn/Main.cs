// Stand-in for the Jotunn library's plugin (Jotunn.Main): puts the mods' content into the game once the vanilla prefabs exist.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";

        internal static readonly ManualLogSource Log = new(ModName);

        private static readonly List<Action> registrations = new();

        /// <summary>True once the vanilla prefabs were announced: later additions go into the game at once.</summary>
        internal static bool VanillaPrefabsAvailable { get; private set; }

        /// <summary>Runs the registration when the vanilla prefabs are (or are already) available, and again on every later world start.</summary>
        internal static void Register(Action registration)
        {
            registrations.Add(registration);
            if (VanillaPrefabsAvailable) registration();
        }

        /// <summary>Calls every handler; one that throws is logged and does not stop the others.</summary>
        internal static void InvokeSafe(Action handlers, string name)
        {
            foreach (Action handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { handler(); }
                catch (Exception e) { Log.LogError($"Exception in {name} handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name}: {e}"); }
            }
        }

        private void Awake()
        {
            PrefabManager.Instance.GetContainer();
            ValheimWorld.PrefabsLoaded += OnPrefabsLoaded;
        }

        // A world started before this plugin was loaded is handled on the first frame, after every
        // plugin's Awake had the chance to subscribe.
        private void Start()
        {
            if (!VanillaPrefabsAvailable && ObjectDB.instance != null && ZNetScene.instance != null) OnPrefabsLoaded();
        }

        private void OnDestroy() => ValheimWorld.PrefabsLoaded -= OnPrefabsLoaded;

        private static void OnPrefabsLoaded()
        {
            VanillaPrefabsAvailable = true;
            LocalizationManager.Instance.ApplyTranslations();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // Content added before the event (what was added while handling it is already in).
            foreach (Action registration in registrations.ToArray()) registration();
            ItemManager.RaiseItemsRegistered();
        }
    }
}
