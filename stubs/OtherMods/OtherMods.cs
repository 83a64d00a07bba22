// Stand-ins for the other H3VR mods whose hooks AmbientMuter mends, under the names it looks up:
// MagBoop, Aiyke's audio balance and Sirdoggy's Dynamic Audio Balancing. Each member does its
// plain work; a test that needs a mod's hook in place puts it there as that mod would.
using System.Runtime.CompilerServices;
using FistVR;
using UnityEngine;

namespace MagBoop
{
    public class MagTriggerScript : MonoBehaviour
    {
        public float Timer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { Timer += Time.fixedDeltaTime; }
    }
}

namespace plugin
{
    public class audio_balance
    {
        public static string LastClip;

        /// <summary>Its prefix on SM.AudioSourcePool.PlayClipVolumePitchOverride reads the set's first clip.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SM_AudioSourcePool_PlayClipVolumePitchOverride_prefix(AudioEvent clipSet)
        {
            LastClip = clipSet.Clips[0].name;
        }
    }
}

namespace Sirdoggy.DynamicAudioBalancing.Patches.Tags
{
    public class ChamberTagAudioBalancing : MonoBehaviour { }
}

namespace Sirdoggy.DynamicAudioBalancing.Patches.Firearms
{
    public static class FVRFireArmChamberPatcher
    {
        public static string LastBalanced;

        /// <summary>Its postfix on FVRFireArmChamber.Fire balances the chamber's firearm, or a loose chamber's tag.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fire_Postfix(FVRFireArmChamber __instance)
        {
            Component owner = __instance.Firearm ?? (Component)__instance.GetComponent<Tags.ChamberTagAudioBalancing>();
            LastBalanced = owner.name;
        }
    }
}
