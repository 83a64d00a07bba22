// Stand-in for BepInEx 5, the plug-in loader: the plug-in base class and attributes, paths,
// logging, and a chainloader that loads plug-ins as BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here, so no dependency is recorded; in BepInEx the attribute
        /// keeps DependencyGUID and Flags, which the chainloader uses to order plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // As in BepInEx, all three are set from the [BepInPlugin] before Awake runs.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        /// <summary>
        /// Adds each BaseUnityPlugin type with a [BepInPlugin] in the given assemblies to one
        /// manager object that is kept across scene loads.
        /// </summary>
        public static void Start(params string[] pluginPaths)
        {
            var log = new ManualLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Directory.CreateDirectory(Paths.ConfigPath);
            foreach (string path in pluginPaths)
                foreach (var type in Assembly.LoadFrom(path).GetTypes())
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    // No [BepInDependency] is checked, and types load in the order the assembly
                    // lists them, unlike BepInEx, which sorts plug-ins by their dependencies and
                    // skips one whose hard dependency is missing.
                    if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    PluginInfos[meta.GUID] = ((BaseUnityPlugin)manager.AddComponent(type)).Info;
                }
            log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object ConsoleLock = new object();

        /// <summary>Raised with each line as it is written to the console, by every source.</summary>
        public static event Action<string> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            lock (ConsoleLock) Console.WriteLine(line);
            LogEvent?.Invoke(line);
        }
    }
}
