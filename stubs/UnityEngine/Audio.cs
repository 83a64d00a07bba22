// Stand-in for the Unity engine's audio: sources, listener, clips read from WAV files, and the
// audio output thread, which mixes the playing sources, passes each block through
// OnAudioFilterRead on the listener's object, and writes the result to the WAV file that the
// environment variable UNITY_AUDIO_OUT names.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Every enabled, unmuted source with a clip is mixed, looped from the start, with no Play call
    /// or loop flag; in Unity a source sounds only once played, or through playOnAwake, and loops
    /// only when loop is set.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        private float _pitch = 1f;
        internal double position;

        /// <summary>
        /// Not clamped here, where Unity keeps volume between 0 and 1.
        /// </summary>
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public AudioClip clip { get; set; }

        /// <summary>
        /// Stored only: the mixer ignores it, where Unity's pitch changes playback speed.
        /// </summary>
        public float pitch
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return _pitch; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { _pitch = value; }
        }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioClip : Object
    {
        internal float[] data;
        internal int channels, frequency;

        /// <summary>Reads a PCM16 or float32 WAV file, as the engine imports one.</summary>
        public static AudioClip Load(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                r.ReadBytes(12);
                int format = 1, bits = 16;
                var clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
                while (true)
                {
                    string id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        format = r.ReadInt16();
                        clip.channels = r.ReadInt16();
                        clip.frequency = r.ReadInt32();
                        r.ReadBytes(6);
                        bits = r.ReadInt16();
                        r.ReadBytes(size - 16);
                    }
                    else if (id == "data")
                    {
                        int n = size / (bits / 8);
                        clip.data = new float[n];
                        for (int i = 0; i < n; i++)
                            clip.data[i] = format == 3 ? r.ReadSingle() : r.ReadInt16() / 32768f;
                        return clip;
                    }
                    else r.ReadBytes(size);
                }
            }
        }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }

    internal static class AudioOutput
    {
        private const int Frames = 1024;
        private static Thread _thread;
        private static volatile bool _run;

        internal static void EnsureStarted()
        {
            if (_thread != null) return;
            _run = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "Audio" };
            _thread.Start();
        }

        internal static void Stop()
        {
            _run = false;
            _thread?.Join();
            _thread = null;
        }

        private static void Run()
        {
            int rate = AudioSettings.outputSampleRate;
            string path = Environment.GetEnvironmentVariable("UNITY_AUDIO_OUT");
            var block = new float[Frames * 2];
            var clock = Stopwatch.StartNew();
            using (var wav = string.IsNullOrEmpty(path) ? null : new WavWriter(path, rate))
            {
                for (long blocks = 1; _run; blocks++)
                {
                    Array.Clear(block, 0, block.Length);
                    foreach (var s in Object.FindObjectsOfType<AudioSource>())
                        if (s.isActiveAndEnabled && !s.mute && s.clip != null && s.clip.data != null) Play(s, block, rate);
                    var listener = Object.FindObjectsOfType<AudioListener>().FirstOrDefault(l => l.isActiveAndEnabled);
                    if (listener != null)
                    {
                        Component[] filters;
                        lock (GameObject.All) filters = listener.gameObject.components.ToArray();
                        // Only the listener's object gets OnAudioFilterRead here; Unity also calls
                        // it on behaviours on the same object as an AudioSource, for that source
                        // alone.
                        foreach (var c in filters) EngineLoop.Call(c, "OnAudioFilterRead", block, 2);
                    }
                    wav?.Write(block);
                    long wait = blocks * Frames * 1000 / rate - clock.ElapsedMilliseconds;
                    if (wait > 0) Thread.Sleep((int)wait);
                }
            }
        }

        // Adds the source's clip, looped, at its volume.
        private static void Play(AudioSource s, float[] block, int rate)
        {
            var c = s.clip;
            int frames = c.data.Length / c.channels;
            double step = c.frequency / (double)rate;
            for (int i = 0; i < Frames; i++)
            {
                int k = (int)s.position * c.channels;
                block[2 * i] += c.data[k] * s.volume;
                block[2 * i + 1] += c.data[k + c.channels - 1] * s.volume;
                s.position = (s.position + step) % frames;
            }
        }

        // A stereo float32 WAV whose header is brought up to date after every block, so the file
        // can be read while it is written.
        private sealed class WavWriter : IDisposable
        {
            private readonly BinaryWriter _w;
            private int _bytes;

            internal WavWriter(string path, int rate)
            {
                _w = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                _w.Write("RIFF".ToCharArray()); _w.Write(36); _w.Write("WAVEfmt ".ToCharArray());
                _w.Write(16); _w.Write((short)3); _w.Write((short)2); _w.Write(rate); _w.Write(rate * 8);
                _w.Write((short)8); _w.Write((short)32); _w.Write("data".ToCharArray()); _w.Write(0);
            }

            internal void Write(float[] block)
            {
                foreach (float x in block) _w.Write(x);
                _bytes += block.Length * 4;
                _w.Seek(4, SeekOrigin.Begin); _w.Write(36 + _bytes);
                _w.Seek(40, SeekOrigin.Begin); _w.Write(_bytes);
                _w.Seek(0, SeekOrigin.End);
                _w.Flush();
            }

            public void Dispose() { _w.Dispose(); }
        }
    }
}
