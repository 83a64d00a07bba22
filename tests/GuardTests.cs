/*
 * Checks that the plug-in's guards keep other mods' audio hooks from failing on missing data, and
 * that when those mods are absent only their own guards are skipped. The first test installs the
 * pool prefix in-process and calls the pool and the chamber postfix directly. The second runs the
 * example as its own process with verbose logging and reads what it printed. The constructor runs
 * Game.Reset, so options set by earlier tests are back at their defaults.
 */
using System.Collections.Generic;
using System.IO;
using FistVR;
using HarmonyLib;
using Sirdoggy.DynamicAudioBalancing.Patches.Firearms;
using Sirdoggy.DynamicAudioBalancing.Patches.Tags;
using UnityEngine;
using Xunit;

namespace AmbientMuter.Tests
{
    public class GuardTests
    {
        public GuardTests() { Game.Reset(); }

        [Fact]
        public void GuardsKeepOtherModsHooksFromFailing()
        {
            // Loads the sample map, destroying what earlier tests built.
            Game.Load();
            // Aiyke's mod puts its prefix on the pool method, as it does when it loads.
            new Harmony(AudioModGuards.AiykeGuid).Patch(AccessTools.Method(typeof(SM.AudioSourcePool), "PlayClipVolumePitchOverride"),
                new HarmonyMethod(typeof(plugin.audio_balance), "SM_AudioSourcePool_PlayClipVolumePitchOverride_prefix"));
            var pool = new SM.AudioSourcePool();
            // A null clip set yields no source, and a set holding only a null clip still yields
            // one; in neither case does the prefix record a clip.
            Assert.Null(pool.PlayClipVolumePitchOverride(new AudioEvent { Clips = null }, default(Vector3), 1f, 1f));
            Assert.NotNull(pool.PlayClipVolumePitchOverride(new AudioEvent { Clips = { null } }, default(Vector3), 1f, 1f));
            Assert.Null(plugin.audio_balance.LastClip);
            // Only a real clip reaches the prefix, which records its name.
            pool.PlayClipVolumePitchOverride(new AudioEvent { Clips = { new AudioClip { name = "Shot" } } }, default(Vector3), 1f, 1f);
            Assert.Equal("Shot", plugin.audio_balance.LastClip);

            // Sirdoggy's postfix is skipped only for a loose chamber without its tag.
            var loose = new GameObject("Loose").AddComponent<FVRFireArmChamber>();
            // With no tag nothing is recorded. Adding the tag gets the chamber balanced under its
            // own name, and a chamber with a firearm is balanced under the firearm's name without
            // any tag.
            FVRFireArmChamberPatcher.Fire_Postfix(loose);
            Assert.Null(FVRFireArmChamberPatcher.LastBalanced);
            loose.gameObject.AddComponent<ChamberTagAudioBalancing>();
            FVRFireArmChamberPatcher.Fire_Postfix(loose);
            Assert.Equal("Loose", FVRFireArmChamberPatcher.LastBalanced);
            var chamber = new GameObject("Chamber").AddComponent<FVRFireArmChamber>();
            chamber.Firearm = new GameObject("Rifle").AddComponent<Revolver>();
            FVRFireArmChamberPatcher.Fire_Postfix(chamber);
            Assert.Equal("Rifle", FVRFireArmChamberPatcher.LastBalanced);
        }

        // The example loads none of the other mods: their guards and the MagBoop fix are skipped
        // and the plug-in loads all the same.
        [Fact]
        public void AbsentModsOnlySkipTheirOwnGuards()
        {
            string folder = Path.Combine(Game.Dir, "absent-mods");
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // Verbose logging makes the plug-in print each guard it skips, which the asserts below
            // read.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "h3vr.synelio.ambientmuter.cfg"), "[Debug]\nVerbose logging = true\n");
            string output = Game.RunExample(folder, "0.3");
            Assert.Contains("audio guard skipped: Aiyke_SkipMissingClip", output);
            Assert.Contains("audio guard skipped: Sirdoggy_SkipLooseChamber", output);
            // The pool guard must not be skipped, and the optional compatibility patch must not be
            // applied.
            Assert.DoesNotContain("audio guard skipped: Pool_SkipEmptyClipSet", output);
            Assert.DoesNotContain("Optional compatibility patch applied", output);
            Assert.Contains("[AmbientMuter] Loaded.", output);
        }
    }
}
