// Stand-in for BepInEx's plugin base and attributes (BepInEx): a plugin gets its log source and its .cfg file.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plugin: its unique GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : new Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>Another plugin (by GUID) that must be loaded before this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>
    /// Base of every plugin. Logger and Config exist before Awake runs, so Awake can bind settings.
    /// The config file is BepInEx/config/&lt;GUID&gt;.cfg under the working folder.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(metadata.Name);
            string path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg");
            Config = new ConfigFile(path, false, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
