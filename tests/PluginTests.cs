/*
 * Checks the loaded plug-in: the options in its config file, its patches, the hold on the music
 * bus, and the scene sweep that mutes ambient sources after a delay. It also checks how the
 * options change which sources the sweep mutes. Options changed with Game.Set are put back by
 * Game.Reset in the constructor.
 */
using System.IO;
using System.Linq;
using BepInEx;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AmbientMuter.Tests
{
    public class PluginTests
    {
        public PluginTests() { Game.Reset(); }

        [Fact]
        public void PluginLoadsWithOptionsAndPatches()
        {
            Assert.NotNull(Game.Plugin);
            Assert.True(Game.Logged("[AmbientMuter] Loaded."));
            string cfg = File.ReadAllText(Game.ConfigFile);
            Assert.Contains("[Music]", cfg);
            Assert.Contains("Mute map music = true", cfg);
            Assert.Contains("Duck depth = 10", cfg);
            // Besides the two test layers that Game puts on the pitch setter, the plug-in's own
            // prefix must be present.
            var setter = Harmony.GetPatchInfo(AccessTools.PropertySetter(typeof(AudioSource), "pitch"));
            Assert.Contains(setter.Prefixes, p => p.owner == "h3vr.synelio.ambientmuter");
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Revolver), "UpdateCylinderRelease")));
        }

        [Fact]
        public void MapMusicBusIsHeldAtZeroWhileTheOptionIsOn()
        {
            var bus = FMODUnity.RuntimeManager.GetBus("bus:/Music");
            Game.Load();
            // The bus is set to 0.8, and one frame later it reads 0, since the plug-in pulls it
            // back each frame while the option is on.
            bus.setVolume(0.8f);
            EngineLoop.Frame(0.011f);
            bus.getVolume(out float muted);
            Assert.Equal(0f, muted);

            Game.Set("Music", "Mute map music", false);
            bus.setVolume(0.8f);
            EngineLoop.Frame(0.011f);
            bus.getVolume(out float left);
            Assert.Equal(0.8f, left);
        }

        [Fact]
        public void SweepMutesAmbientSourcesAfterTheDelay()
        {
            var map = Game.Load();
            // A 3.9-second frame is not yet enough for the sweep and another 0.2 is, so the delay
            // lies between 3.9 and 4.1 seconds. On the sample map it mutes 2 sources and keeps 6,
            // and hurt and footstep-mod sounds are among those kept.
            EngineLoop.Frame(3.9f);
            Assert.False(map.Get<AudioSource>("Ambient/Wind").mute);
            EngineLoop.Frame(0.2f);
            Assert.True(Game.Logged("Scene sweep done. Muted: 2, Kept: 6"));
            Assert.True(map.Get<AudioSource>("Ambient/Wind").mute);
            Assert.True(map.Get<AudioSource>("Ambient/Speaker").mute);
            Assert.False(map.Get<AudioSource>("Player/Body/Hurt").mute);
            Assert.False(map.Get<AudioSource>("FootstepMod/Steps").mute);
        }

        /// <summary>
        /// Marks a GameObject as another mod's, so audio sources under it count as that mod's
        /// sounds.
        /// </summary>
        [BepInPlugin("tests.footsteps", "Footsteps", "1.0")]
        private class FootstepPlugin : BaseUnityPlugin { }

        // The rules' other side: each "keep" option off, hurt sounds muted, or no sweep at all.
        [Theory]
        [InlineData(true, "Wind Speaker Hurt Click Steps ModStep")]
        [InlineData(false, "")]
        public void SweepRulesFollowTheOptions(bool muteAmbient, string expectMuted)
        {
            // Earlier tests have already logged a finished sweep, so the log is searched only from
            // this mark.
            int mark = Game.Log.Count;
            Game.Set("Ambient", "Mute ambient sounds", muteAmbient);
            Game.Set("Player", "Keep footstep mod sounds", false);
            Game.Set("Ambient", "Keep interactive object sounds", false);
            Game.Set("Player", "Mute player hurt sounds", true);
            Game.Load();
            var mod = new GameObject("FootstepPlugin");
            mod.AddComponent<FootstepPlugin>();
            var step = new GameObject("ModStep") { parent = mod };
            step.AddComponent<AudioSource>();
            EngineLoop.Frame(4.1f);
            var muted = Object.FindObjectsOfType<AudioSource>().Where(s => s.mute).Select(s => s.name).OrderBy(n => n);
            // Both sides are sorted so search order does not matter, and the empty expectation
            // splits to no names.
            Assert.Equal(expectMuted.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).OrderBy(n => n), muted);
            Assert.Equal(muteAmbient, Game.Logged("Scene sweep done.", mark));
            // Game.Load destroys only what the map built, so the mod object is removed here.
            Object.Destroy(mod);
        }
    }
}
