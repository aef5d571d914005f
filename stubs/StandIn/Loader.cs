// Stand-in for the BepInEx chainloader: not the real BepInEx; written for the TobiramaSenju plugin's host example.
// Loads a plugin DLL, finds its [BepInPlugin] class and adds it to the manager GameObject, so its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn
{
    public static partial class Loader
    {
        // The game folder (set by the host; null until then); BepInEx/plugins and BepInEx/config are under it.
        public static string GameRoot { get => gameRoot; set => gameRoot = string.IsNullOrEmpty(value) ? null : Path.GetFullPath(value); }
        private static string gameRoot;
        internal static readonly Dictionary<Assembly, string> locations = new Dictionary<Assembly, string>();
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private static GameObject manager;

        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            string path = Path.GetFullPath(dllPath);
            // One copy of an assembly per process: a host that already holds the plugin's assembly (e.g. a test that names its types) loads that one.
            var name = AssemblyName.GetAssemblyName(path).Name;
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
            locations[asm] = path;
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var type = types.FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            if (type == null) { log.LogError("No [BepInPlugin] class in " + path); return null; }
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var loaded = Plugins.FirstOrDefault(p => p && p.Info.Metadata.GUID == meta.GUID);
            if (loaded) { log.LogWarning($"Skipping [{meta.Name} {meta.Version}] because it is already loaded"); return loaded; }
            log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            if (!manager) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
            BaseUnityPlugin plugin; bool failed = false; Action<string> watch = l => failed |= l.StartsWith("EXCEPTION");
            Log.Written += watch;
            try { plugin = (BaseUnityPlugin)manager.AddComponent(type); }
            catch (Exception e) { log.LogError($"Error loading [{meta.Name} {meta.Version}] : {(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e)}"); return null; }
            finally { Log.Written -= watch; }
            Plugins.Add(plugin);
            if (failed) log.LogError($"[{meta.Name} {meta.Version}] Awake threw; the plugin is only partly loaded");
            else log.LogMessage($"[{meta.Name} {meta.Version}] Awake completed");
            log.LogMessage("Chainloader startup complete");
            return plugin;
        }
    }
}
