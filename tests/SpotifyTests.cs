/*
 * Exercises the feature that plays Spotify's captured audio as game music. Each test runs against
 * a reset game with Spotify started, reads Spotify's session volume and the saved-volume state
 * file from disk, and samples the mixed output. Native bgmcap entry points let tests inspect and
 * drain the capture queue directly. Some tests reach private SpotifyMusic fields through Harmony's
 * Traverse and AccessTools, and others run the example host as a separate process for quit, crash
 * and missing-library cases.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AmbientMuter.Tests
{
    public class SpotifyTests : IDisposable
    {
        [DllImport("bgmcap")] private static extern int BC_Available();
        [DllImport("bgmcap")] private static extern int BC_Peek(float[] dst, int skip, int max);
        [DllImport("bgmcap")] private static extern void BC_Consume(int frames);
        [DllImport("bgmcap")] private static extern int BC_SeamStats(out int gap, out float shift, out int reason);

        /// <summary>
        /// The 0.8 level is written only when no state file is left over, so a saved volume from an
        /// earlier run is not overwritten.
        /// </summary>
        public SpotifyTests()
        {
            Game.Reset();
            Game.StartSpotify();
            // Spotify's own level, as the user left it in the mixer.
            if (!File.Exists(Game.StateFile)) File.WriteAllText(Game.SessionVolume, "0.8");
        }

        /// <summary>
        /// Signals Spotify's process after every test.
        /// </summary>
        public void Dispose() { Game.Signal(Game.Spotify.Id, 18); }

        private static string Volume() { return File.ReadAllText(Game.SessionVolume).Trim(); }

        /// <summary>
        /// Peak-to-peak amplitude of a sample block.
        /// </summary>
        private static float Range(float[] music) { return music.Max() - music.Min(); }

        // How far the music moves in one output frame: its playback speed.
        private static float Step(float[] music)
        {
            // Takes the median of the rising differences between neighbouring samples, found by
            // sorting and indexing at half the length. A block with no rising step leaves the
            // array empty, and the indexing throws.
            var steps = music.Zip(music.Skip(1), (a, b) => b - a).Where(d => d > 0).OrderBy(d => d).ToArray();
            return steps[steps.Length / 2];
        }

        private static void PlaySpotify(params string[] map)
        {
            Game.Set("Spotify music", "Play Spotify as game music", true);
            Game.Load(map);
            // Past the edge where the map's own sounds start, then until the music plays.
            Game.RunUntil(() => false, 0.15);
            Assert.True(Game.RunUntil(() => Range(Game.Output(0.1)) > 0.1f, 3), "no music");
        }

        [Fact]
        public void SpotifyPlaysAsGameMusicAndIsPutBackWhenTurnedOff()
        {
            int mark = Game.Log.Count;
            Game.Set("Music", "Mute map music", false);
            Game.Set("Ambient", "Mute ambient sounds", false);
            Game.Set("Spotify music", "Spotify music volume", 0.5f);
            FMODUnity.RuntimeManager.GetBus("bus:/Music").setVolume(0.8f);
            PlaySpotify();
            Game.RunUntil(() => false, 0.3);
            // Logged when Spotify's process is first found, by this test or an earlier one.
            Assert.True(Game.Logged("[AmbientMuter] Spotify found."));
            // Spotify's own session is forced near silence while its user level, 0.8, is kept in
            // the state file.
            Assert.Equal("0.0001", Volume());
            Assert.Equal("0.8", File.ReadAllText(Game.StateFile));
            var music = Game.Output(0.2);
            Assert.Equal(0.25f, music.Max(), 2);
            float step = Step(music);
            Time.timeScale = 0.5f;
            Game.RunUntil(() => false, 0.3);
            // At a time scale of 0.5 the median step should halve against the one measured at 1.
            Assert.Equal(0.5f, Step(Game.Output(0.1)) / step, 2);

            // Map music and ambient sounds are muted while the option is on.
            FMODUnity.RuntimeManager.GetBus("bus:/Music").getVolume(out float bus);
            Assert.Equal(0f, bus);
            EngineLoop.Frame(4f);
            // The mark limits the search to log lines written during this test.
            Assert.True(Game.Logged("Scene sweep done. Muted: 2", mark));

            Game.Set("Spotify music", "Play Spotify as game music", false);
            // Turning the option off deletes the state file and writes the kept 0.8 back to the
            // session.
            Assert.True(Game.RunUntil(() => !File.Exists(Game.StateFile), 3));
            Assert.Equal("0.8", Volume());
        }

        [Fact]
        public void ALeakIsNeverPlayedAndABacklogHoldsSpotify()
        {
            PlaySpotify("Player/Head AudioListener");
            // The volume is raised elsewhere: the loud capture is dropped and Spotify silenced again.
            File.WriteAllText(Game.SessionVolume, "1");
            Assert.True(Game.RunUntil(() => Volume() == "0.0001", 2));
            Game.RunUntil(() => false, 0.3);
            // With the Spotify volume at 0.5, no sample above about 0.5 may reach the output once
            // the loud capture is dropped.
            Assert.True(Game.Output(1.5).Max() <= 0.51f);
            Assert.Equal("0.8", File.ReadAllText(Game.StateFile));

            // Paused, the game pulls but takes nothing: past 2 s of backlog Spotify is held.
            int joins = BC_SeamStats(out _, out _, out _);
            Time.timeScale = 0f;
            Assert.True(Game.RunUntil(() => Held(), 3.5), "not held");
            Time.timeScale = 1f;
            Assert.True(Game.RunUntil(() => !Held(), 2.5), "not let go");
            Assert.Equal(joins + 1, BC_SeamStats(out _, out _, out int reason));
            Assert.Equal(5, reason);
        }

        /// <summary>
        /// In /proc/&lt;pid&gt;/stat the field after the closing parenthesis of the process name is
        /// the state letter, and 'T' means stopped.
        /// </summary>
        private static bool Held() { return File.ReadAllText("/proc/" + Game.Spotify.Id + "/stat").Split(')')[1].Trim()[0] == 'T'; }

        [Fact]
        public void MusicDucksUnderALoudGameSound()
        {
            // One channel of 4800 samples at a constant 0.3, loud enough to trigger ducking.
            Game.WriteWav("shot.wav", 1, 4800, i => 0.3f);
            PlaySpotify("Player/Head AudioListener", "Pool/Shot AudioSource FVRPooledAudioSource shot.wav");
            Game.RunUntil(() => false, 0.3);
            Assert.Equal(0.5f, Range(Game.Output(0.2)), 2);

            Game.Set("Spotify music", "Duck music under loud game sounds", true);
            Game.Set("Spotify music", "Duck depth", 3f);
            Game.RunUntil(() => false, 0.4);
            // A 3 dB duck scales amplitude by 10^(-3/20), about 0.708, so a range of 0.5 becomes
            // about 0.354.
            Assert.Equal(0.5f * (float)Math.Pow(10, -3 / 20.0), Range(Game.Output(0.2)), 2);

            UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Shot").mute = true;
            // Muting the shot should let the range climb back near 0.5.
            Assert.True(Game.RunUntil(() => Range(Game.Output(0.1)) > 0.48f, 3));
        }

        [Fact]
        public void MixBranches()
        {
            PlaySpotify("Player/Head AudioListener");
            UnityEngine.Object.FindObjectsOfType<AudioListener>().Single().enabled = false;
            Game.RunUntil(() => false, 0.3);
            Game.Signal(Game.Spotify.Id, 19);
            System.Threading.Thread.Sleep(50);
            var music = SpotifyMusic.Instance;
            var state = Traverse.Create(music);
            state.Field("_frac").SetValue(0.0);
            state.Field("_duck").SetValue(1f);
            (SpotifyMusic.Rate, SpotifyMusic.Volume, SpotifyMusic.DuckOn) = (10f, 1f, false);

            // The rate is capped at 4 source frames an output frame.
            int have = BC_Available();
            var block = new float[2048];
            music.Mix(block, 2);
            // A 2048-float stereo block is 1024 output frames; at the cap of 4 source frames each,
            // 4096 frames leave the queue.
            Assert.Equal(have - 4096, BC_Available());
            Assert.Contains(block, x => x != 0f);

            // Mono output takes the mean of both channels.
            SpotifyMusic.Rate = 1f;
            var next = new float[4];
            // Reads two stereo frames without consuming them; next[2] and next[3] are the second
            // frame's left and right.
            BC_Peek(next, 0, 2);
            block = new float[1024];
            music.Mix(block, 1);
            // The expected value scales by 10000, the reciprocal of the 0.0001 session volume
            // Spotify is held at.
            Assert.Equal(0.5f * (next[2] + next[3]) * 10000f, block[1], 3);

            // Unprimed, a block waits until 0.1 s more than it needs is queued.
            BC_Consume(BC_Available() - 3000);
            state.Field("_primed").SetValue(false);
            block = new float[2048];
            music.Mix(block, 2);
            // 3000 queued frames fall short of the 1024 a stereo block needs plus 0.1 s, so
            // nothing is consumed and the block stays silent.
            Assert.Equal((3000, 0f), (BC_Available(), block.Max()));
            state.Field("_primed").SetValue(true);
            music.Mix(block, 2);
            // Once primed, the same block takes exactly its 1024 frames at rate 1.
            Assert.Equal(3000 - 1024, BC_Available());

            // An underrun plays nothing and unprimes.
            BC_Consume(BC_Available() - 1000);
            block = new float[2048];
            music.Mix(block, 2);
            // 1000 frames cannot fill 1024, so the block is silent, the queue is untouched and
            // priming is cleared.
            Assert.Equal((1000, 0f, false), (BC_Available(), block.Max(), state.Field("_primed").GetValue<bool>()));

            // Right after the volume was forced, everything captured is dropped.
            state.Field("_discardUntil").SetValue(Environment.TickCount + 10000);
            music.Mix(block, 2);
            Assert.Equal((0, 0f), (BC_Available(), block.Max()));
            // Resetting the deadline to now stops the discard from carrying past this test.
            state.Field("_discardUntil").SetValue(Environment.TickCount);
        }

        private static SpotifyMusic Fresh()
        {
            var saved = SpotifyMusic.Instance;
            var music = new GameObject("Fresh").AddComponent<SpotifyMusic>();
            // Adding the component replaces the shared Instance, so the live one is put back for
            // the other tests.
            SpotifyMusic.Instance = saved;
            return music;
        }

        // The music goes 6 dB under a loud game, down to the depth; quiet music or a quiet game never duck.
        [Theory]
        [InlineData(0.5f, 0.8f, true, 0.3162f)]
        [InlineData(0.5f, 0.4f, true, 0.625f)]
        [InlineData(0.9f, 0.3f, true, 1f)]
        [InlineData(0.05f, 0.8f, true, 1f)]
        [InlineData(0.5f, 0.02f, true, 1f)]
        [InlineData(0.5f, 0.8f, false, 1f)]
        public void DuckGain(float game, float level, bool on, float expected)
        {
            var music = Fresh();
            var saved = (SpotifyMusic.DuckOn, SpotifyMusic.DuckMaxDb);
            (SpotifyMusic.DuckOn, SpotifyMusic.DuckMaxDb) = (on, 10f);
            // Fills the first 2048 floats of the private buffer with the music level that Duck
            // measures.
            Array.Fill(Traverse.Create(music).Field<float[]>("_tmp").Value, level, 0, 2048);
            var gain = AccessTools.Method(typeof(SpotifyMusic), "Duck").Invoke(music, new object[] { Enumerable.Repeat(game, 2048).ToArray(), 1024, 1f, 1024 });
            (SpotifyMusic.DuckOn, SpotifyMusic.DuckMaxDb) = saved;
            UnityEngine.Object.Destroy(music.gameObject);
            // With a 10 dB depth, 10^(-10/20) is about 0.3162, the floor reached in the first
            // case.
            Assert.Equal(expected, (float)gain, 3);
        }

        // A saved volume outside (0.0002, 1] restores full volume; an unreadable one nothing.
        [Theory]
        [InlineData("0.8", true, 0.8f)]
        [InlineData("0.0001", true, 1f)]
        [InlineData("1.5", true, 1f)]
        [InlineData("loud", false, 1f)]
        public void SavedVolumeRules(string saved, bool read, float volume)
        {
            var music = Fresh();
            music.StatePath = Path.Combine(Game.Dir, "saved-volume");
            File.WriteAllText(music.StatePath, saved);
            var args = new object[] { 0f };
            // The out parameter comes back through args[0] after reflection invokes TryReadState.
            Assert.Equal(read, (bool)AccessTools.Method(typeof(SpotifyMusic), "TryReadState").Invoke(music, args));
            Assert.Equal(volume, (float)args[0]);
            UnityEngine.Object.Destroy(music.gameObject);
        }

        [Fact]
        public void SessionVolumeIsPutBackOnQuitAndAfterACrash()
        {
            string folder = Path.Combine(Game.Dir, "crash"), config = Path.Combine(folder, "BepInEx", "config");
            string volume = Path.Combine(folder, "session-volume"), saved = Path.Combine(config, "h3vr.synelio.ambientmuter.spotify-volume");
            Directory.CreateDirectory(config);
            File.WriteAllText(volume, "0.7");
            string on = "[Spotify music]\nPlay Spotify as game music = true\n";
            File.WriteAllText(Path.Combine(config, "h3vr.synelio.ambientmuter.cfg"), on);
            // A normal one-second run with the option on restores 0.7 on quit and deletes the
            // saved file.
            Assert.Contains("Spotify found.", Game.RunExample(folder, "1", "BGMCAP_VOLUME_FILE", volume));
            Assert.Equal(("0.7", false), (File.ReadAllText(volume).Trim(), File.Exists(saved)));

            using (var game = Game.StartExample(folder, "30", AppContext.BaseDirectory, "BGMCAP_VOLUME_FILE", volume))
            {
                // Waits until the running game has forced the session down, so the saved file
                // already holds 0.7 before the kill.
                Assert.True(Game.RunUntil(() => File.ReadAllText(volume).Trim() == "0.0001", 8));
                game.Kill();
                game.WaitForExit();
            }
            // Killed without a clean exit, the saved volume stays on disk.
            Assert.Equal("0.7", File.ReadAllText(saved));

            File.WriteAllText(Path.Combine(config, "h3vr.synelio.ambientmuter.cfg"), on.Replace("true", "false"));
            Game.RunExample(folder, "1", "BGMCAP_VOLUME_FILE", volume);
            // The next start puts 0.7 back and deletes the saved file, even with the option now
            // off.
            Assert.Equal(("0.7", false), (File.ReadAllText(volume).Trim(), File.Exists(saved)));
        }

        [Fact]
        public void WithoutBgmcapTheRestRuns()
        {
            string bin = Path.Combine(Game.Dir, "no-bgmcap"), folder = Path.Combine(Game.Dir, "no-bgmcap-run");
            Directory.CreateDirectory(bin);
            // Copies every built file except bgmcap.dll, so the run has no capture library.
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "bgmcap.dll"))
                File.Copy(f, Path.Combine(bin, Path.GetFileName(f)), true);
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "h3vr.synelio.ambientmuter.cfg"), "[Spotify music]\nPlay Spotify as game music = true\n");
            using (var p = Game.StartExample(folder, "0.5", bin))
            {
                string output = p.StandardOutput.ReadToEnd();
                Assert.Contains("Spotify music unavailable", output);
                Assert.Contains("[AmbientMuter] Loaded.", output);
                // Map music is still muted even though Spotify music cannot start.
                Assert.Contains("Music bus volume: 0", output);
            }
        }
    }
}
