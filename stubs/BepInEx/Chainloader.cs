// Stand-in for BepInEx's plugin loader (BepInEx.Bootstrap): loads plugin types in dependency order onto one manager GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>Loaded plugins by GUID.</summary>
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new();

        /// <summary>The active "BepInEx_Manager" object holding every plugin component.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Host entry (BepInEx scans its plugins folder instead): loads the given plugin types, each
        /// after the plugins it depends on. A hard dependency that was not given is looked up among
        /// the loaded assemblies (as BepInEx finds it among the installed plugins). Awake runs as
        /// each component is added. Returns the plugins loaded by this call.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Type[] pluginTypes)
        {
            var byGuid = pluginTypes.ToDictionary(type => Metadata(type).GUID);
            var order = new List<Type>();
            foreach (Type type in pluginTypes) Visit(type, byGuid, order, new HashSet<Type>());

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in order)
            {
                BepInPlugin metadata = Metadata(type);
                if (Plugins.ContainsKey(metadata.GUID)) continue;
                string[] missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Plugins.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                Plugins[metadata.GUID] = plugin;
                loaded.Add(plugin);
            }
            return loaded;
        }

        private static BepInPlugin Metadata(Type type) => type.GetCustomAttribute<BepInPlugin>()
            ?? throw new ArgumentException(type.FullName + " is not a BepInEx plugin (no [BepInPlugin]).");

        private static void Visit(Type type, Dictionary<string, Type> byGuid, List<Type> order, HashSet<Type> path)
        {
            if (order.Contains(type) || !path.Add(type)) return;
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                if (!byGuid.TryGetValue(dependency.DependencyGUID, out Type dependencyType) && !Plugins.ContainsKey(dependency.DependencyGUID)
                    && dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                    byGuid[dependency.DependencyGUID] = dependencyType = FindPluginType(dependency.DependencyGUID);
                if (dependencyType != null) Visit(dependencyType, byGuid, order, path);
            }
            path.Remove(type);
            order.Add(type);
        }

        private static Type FindPluginType(string guid) => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly =>
            {
                try { return assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            })
            .FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>()?.GUID == guid);
    }
}
