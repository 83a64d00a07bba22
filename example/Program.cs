// The host's part for AmbientMuter on the stand-ins in stubs/: starts the BepInEx chainloader with
// the plug-in, loads a map, runs frames in real time, then quits.
// Usage: example <map file> <seconds>
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: example <map file> <seconds>");
                return 2;
            }
            Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "AmbientMuter.dll"));
            EngineLoop.LoadScene(Path.GetFileNameWithoutExtension(args[0]), () => Map.Build(args[0]));
            double seconds = double.Parse(args[1], CultureInfo.InvariantCulture);
            var clock = Stopwatch.StartNew();
            for (double last = 0; last < seconds;)
            {
                Thread.Sleep(11);
                double now = clock.Elapsed.TotalSeconds;
                EngineLoop.Frame((float)(now - last));
                last = now;
            }
            FMODUnity.RuntimeManager.GetBus("bus:/Music").getVolume(out float music);
            Console.WriteLine("Music bus volume: " + music.ToString(CultureInfo.InvariantCulture));
            foreach (var s in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                Console.WriteLine(s.name + ": " + (s.mute ? "muted" : "playing"));
            EngineLoop.Quit();
            return 0;
        }
    }
}
