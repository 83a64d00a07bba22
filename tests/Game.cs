using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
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
            // The engine's output and the Spotify stand-in's track and session volume.
            Directory.CreateDirectory(Dir);
            Env("UNITY_AUDIO_OUT", Path.Combine(Dir, "out.wav"));
            Env("BGMCAP_VOLUME_FILE", SessionVolume);
            Env("BGMCAP_TRACK", Path.Combine(Dir, "track.wav"));
            // A saw from 0 to 0.5, ten times a second: its level and its speed both show.
            WriteWav("track.wav", 2, 48000, i => 0.5f * (i % 4800) / 4800);
            Paths.ConfigPath = Path.Combine(Dir, "config");
            Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "AmbientMuter.dll"));
            Plugin = (AmbientMuterPlugin)Chainloader.PluginInfos["h3vr.synelio.ambientmuter"].Instance;
        }

        internal static string SessionVolume { get { return Path.Combine(Dir, "session-volume"); } }
        internal static string StateFile { get { return Path.Combine(Paths.ConfigPath, "h3vr.synelio.ambientmuter.spotify-volume"); } }
        internal static Process Spotify;

        [DllImport("libc.so.6", EntryPoint = "setenv")]
        private static extern int SetEnv(string name, string value, int overwrite);

        [DllImport("libc.so.6", EntryPoint = "kill")]
        internal static extern int Signal(int pid, int signal);

        /// <summary>Sets a variable for this process and for the native code in it.</summary>
        private static void Env(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            SetEnv(name, value, 1);
        }

        /// <summary>Starts "Spotify": a copy of sleep named Spotify.exe, for the whole run.</summary>
        internal static void StartSpotify()
        {
            if (Spotify != null) return;
            string exe = Path.Combine(Dir, "Spotify.exe");
            File.Copy(File.Exists("/bin/sleep") ? "/bin/sleep" : "/usr/bin/sleep", exe, true);
            Spotify = Process.Start(exe, "600");
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Spotify.Kill();
        }

        /// <summary>Writes a float WAV at 48000 Hz into the test folder.</summary>
        internal static void WriteWav(string name, int channels, int frames, Func<int, float> sample)
        {
            using (var w = new BinaryWriter(File.Create(Path.Combine(Dir, name))))
            {
                int bytes = frames * channels * 4;
                w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)3); w.Write((short)channels); w.Write(48000); w.Write(48000 * channels * 4);
                w.Write((short)(channels * 4)); w.Write((short)32); w.Write("data".ToCharArray()); w.Write(bytes);
                for (int i = 0; i < frames * channels; i++) w.Write(sample(i / channels));
            }
        }

        /// <summary>The left channel of the engine's output over its last seconds.</summary>
        internal static float[] Output(double seconds)
        {
            if (!File.Exists(Path.Combine(Dir, "out.wav"))) return new float[1];
            using (var f = new FileStream(Path.Combine(Dir, "out.wav"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int frames = (int)Math.Min(seconds * 48000, (f.Length - 44) / 8);
                var bytes = new byte[frames * 8];
                f.Seek(-bytes.Length, SeekOrigin.End);
                f.ReadExactly(bytes);
                return Enumerable.Range(0, frames).Select(i => BitConverter.ToSingle(bytes, i * 8)).ToArray();
            }
        }

        /// <summary>Runs frames in real time until the condition holds or the seconds run out.</summary>
        internal static bool RunUntil(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                EngineLoop.Frame(0.011f);
                Thread.Sleep(11);
            } while (!done() && clock.Elapsed.TotalSeconds < seconds);
            return done();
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
            using (var p = StartExample(folder, seconds, AppContext.BaseDirectory, env))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>Starts the example from the given build folder; it writes no sound file.</summary>
        internal static Process StartExample(string folder, string seconds, string bin, params string[] env)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.Environment["UNITY_AUDIO_OUT"] = "";
            start.ArgumentList.Add(Path.Combine(bin, "example.dll"));
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sample.map"));
            start.ArgumentList.Add(seconds);
            for (int i = 0; i < env.Length; i += 2) start.Environment[env[i]] = env[i + 1];
            return Process.Start(start);
        }

        internal static bool Logged(string text, int since = 0) { return Log.Skip(since).Any(l => l.Contains(text)); }

        internal static T Get<T>(this Dictionary<string, GameObject> map, string path) { return map[path].GetComponent<T>(); }
    }
}
