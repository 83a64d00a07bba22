/*
 * Adds guards that skip audio calls made with unusable clip sets or chambers: one in the game's
 * pooled audio and two in other audio mods' patch methods. Apply patches each guard class
 * separately, so when a mod is absent its guard fails to patch and is logged only with verbose
 * logging. The two GUID constants also feed the plugin's soft-dependency attributes.
 */
using System;
using System.Reflection;
using BepInEx;
using FistVR;
using HarmonyLib;

namespace AmbientMuter
{
    internal static class AudioModGuards
    {
        internal const string AiykeGuid = "Aiyke.Audio_balance";
        internal const string SirdoggyGuid = "Sirdoggy.DynamicAudioBalancing";

        internal static void Apply(Harmony h)
        {
            TryPatch(h, typeof(Pool_SkipEmptyClipSet));
            TryPatch(h, typeof(Aiyke_SkipMissingClip));
            TryPatch(h, typeof(Sirdoggy_SkipLooseChamber));
        }

        private static void TryPatch(Harmony h, Type t)
        {
            try { h.PatchAll(t); }
            catch (Exception e)
            {
                if (AmbientMuterPlugin.Verbose)
                    AmbientMuterPlugin.Log.LogInfo("[AmbientMuter] audio guard skipped: " + t.Name + " — " + e.Message);
            }
        }

        /// <summary>
        /// True when there is no clip set, no clip list, an empty list, or a null first clip.
        /// </summary>
        internal static bool FirstClipMissing(AudioEvent clipSet)
        {
            return clipSet == null || clipSet.Clips == null || clipSet.Clips.Count == 0 || clipSet.Clips[0] == null;
        }
    }

    [HarmonyPatch(typeof(FistVR.SM.AudioSourcePool), "PlayClipVolumePitchOverride")]
    internal static class Pool_SkipEmptyClipSet
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(AudioEvent clipSet, ref FVRPooledAudioSource __result)
        {
            if (clipSet != null && clipSet.Clips != null)
                return true;
            __result = null;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class Aiyke_SkipMissingClip
    {
        /// <summary>
        /// Targets another mod's prefix method itself, so returning false skips that mod's prefix
        /// body, not the game's method. The clipSet parameter is bound by name, so it must match
        /// the target's parameter name.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method("plugin.audio_balance:SM_AudioSourcePool_PlayClipVolumePitchOverride_prefix");
        }

        [HarmonyPrefix]
        private static bool Prefix(AudioEvent clipSet)
        {
            return !AudioModGuards.FirstClipMissing(clipSet);
        }
    }

    [HarmonyPatch]
    internal static class Sirdoggy_SkipLooseChamber
    {
        private static Type _chamberTag;

        private static MethodBase TargetMethod()
        {
            // Harmony calls TargetMethod while patching, so _chamberTag is resolved before Prefix
            // can run; a missing type leaves it null and lets every call through.
            _chamberTag = AccessTools.TypeByName("Sirdoggy.DynamicAudioBalancing.Patches.Tags.ChamberTagAudioBalancing");
            return AccessTools.Method("Sirdoggy.DynamicAudioBalancing.Patches.Firearms.FVRFireArmChamberPatcher:Fire_Postfix");
        }

        [HarmonyPrefix]
        private static bool Prefix(FVRFireArmChamber __0)
        {
            // The target is static, so the chamber is its first argument. Chambers that belong to a
            // firearm always run the postfix; only loose chambers are filtered.
            if (__0 == null || __0.Firearm != null) return true;
            if (_chamberTag == null) return true;
            // A loose chamber reaches the postfix only when it carries that tag component.
            return __0.GetComponent(_chamberTag) != null;
        }
    }
}
