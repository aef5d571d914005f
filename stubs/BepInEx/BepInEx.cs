// Stand-in for BepInEx (BaseUnityPlugin, plugin attributes, Paths, PluginInfo): not the real BepInEx; written for the TobiramaSenju plugin's host example.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    // The game folder is StandIn.Loader.GameRoot (set by the host; the current directory when unset); BepInEx lives under it.
    public static partial class Paths
    {
        public static string GameRootPath => StandIn.Loader.GameRoot ?? Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        // As in BepInEx, the base constructor sets Info, Logger and Config from the [BepInPlugin] attribute, so they exist before Awake.
        protected BaseUnityPlugin()
        {
            var type = GetType();
            var meta = type.GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new InvalidOperationException("Can't create an instance of " + type.FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            string location = StandIn.Loader.locations.TryGetValue(type.Assembly, out var l) ? l : type.Assembly.Location;
            Info = new PluginInfo { Metadata = meta, Location = location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
