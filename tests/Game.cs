using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AmbientMuter;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AmbientMuter.Tests
{
    /// <summary>
    /// The plug-in patches process-wide, so it is loaded once per test run, by the chainloader as
    /// the example loads it; each test then loads its own map.
    /// </summary>
    internal static class Game
    {
        internal static readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "ambientmuter-tests-" + Environment.ProcessId);
        internal static readonly AmbientMuterPlugin Plugin;
        private static readonly List<ConfigEntryBase> Touched = new List<ConfigEntryBase>();
        private static readonly List<GameObject> Built = new List<GameObject>();

        static Game()
        {
            ManualLogSource.LogEvent += Log.Enqueue;
            // Other mods load beside the plug-in: MagBoop, Aiyke's and Sirdoggy's, and two that
            // each scale a set pitch by the time scale.
            typeof(MagBoop.MagTriggerScript).Assembly.GetTypes();
            SlowPitch(2);
            Paths.ConfigPath = Path.Combine(Dir, "config");
            Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "AmbientMuter.dll"));
            Plugin = (AmbientMuterPlugin)Chainloader.PluginInfos["h3vr.synelio.ambientmuter"].Instance;
        }

        internal static string ConfigFile { get { return Path.Combine(Paths.ConfigPath, "h3vr.synelio.ambientmuter.cfg"); } }

        /// <summary>Sets an option as a user would while the game runs; the next Load puts it back.</summary>
        internal static void Set<T>(string section, string key, T value)
        {
            var entry = Plugin.Config.Bind(section, key, value, "");
            Touched.Add(entry);
            entry.Value = value;
        }

        /// <summary>Puts back the options and the time scale that the last test changed.</summary>
        internal static void Reset()
        {
            foreach (var e in Touched) e.BoxedValue = e.DefaultValue;
            Touched.Clear();
            Time.timeScale = 1f;
        }

        /// <summary>Loads a map (lines, or the sample map when none) after the earlier tests' maps are gone.</summary>
        internal static Dictionary<string, GameObject> Load(params string[] map)
        {
            foreach (var g in Built) UnityEngine.Object.Destroy(g);
            Built.Clear();
            Dictionary<string, GameObject> objects = null;
            EngineLoop.LoadScene("Test", () => objects = map.Length == 0
                ? Map.Build(Path.Combine(AppContext.BaseDirectory, "sample.map"))
                : Map.Build(map, Dir));
            Built.AddRange(objects.Values);
            return objects;
        }

        /// <summary>Puts this many foreign layers (0 to 2) on the pitch setter.</summary>
        internal static void SlowPitch(int layers)
        {
            var setter = AccessTools.PropertySetter(typeof(AudioSource), "pitch");
            var a = new Harmony("tests.slowmo.a");
            var b = new Harmony("tests.slowmo.b");
            a.Unpatch(setter, HarmonyPatchType.Prefix, a.Id);
            b.Unpatch(setter, HarmonyPatchType.Prefix, b.Id);
            if (layers > 0) a.Patch(setter, new HarmonyMethod(typeof(Game), nameof(LayerA)));
            if (layers > 1) b.Patch(setter, new HarmonyMethod(typeof(Game), nameof(LayerB)));
        }

        private static void LayerA(ref float value) { value *= Time.timeScale; }
        private static void LayerB(ref float value) { value *= Time.timeScale; }

        /// <summary>Runs the example as a user would, in its own folder, and returns what it printed.</summary>
        internal static string RunExample(string folder, string seconds, params string[] env)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sample.map"));
            start.ArgumentList.Add(seconds);
            for (int i = 0; i < env.Length; i += 2) start.Environment[env[i]] = env[i + 1];
            using (var p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        internal static bool Logged(string text, int since = 0) { return Log.Skip(since).Any(l => l.Contains(text)); }

        internal static T Get<T>(this Dictionary<string, GameObject> map, string path) { return map[path].GetComponent<T>(); }
    }
}
