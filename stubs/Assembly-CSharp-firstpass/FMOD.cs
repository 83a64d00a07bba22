// Stand-in for Assembly-CSharp-firstpass.dll, H3VR's FMOD integration: the mixer buses that
// RuntimeManager hands out by path, each with its volume.
using System.Collections.Generic;

namespace FMOD
{
    public enum RESULT { OK }
}

namespace FMOD.Studio
{
    public class Bus
    {
        private float _volume = 1f;
        public RESULT setVolume(float volume) { _volume = volume; return RESULT.OK; }
        public RESULT getVolume(out float volume) { volume = _volume; return RESULT.OK; }
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        private static readonly Dictionary<string, FMOD.Studio.Bus> Buses = new Dictionary<string, FMOD.Studio.Bus>();

        /// <summary>The same bus object for the same path.</summary>
        public static FMOD.Studio.Bus GetBus(string path)
        {
            lock (Buses)
            {
                if (!Buses.TryGetValue(path, out var bus)) Buses[path] = bus = new FMOD.Studio.Bus();
                return bus;
            }
        }
    }
}
