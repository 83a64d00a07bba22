// Stand-in for Assembly-CSharp.dll, the game H3VR's own code (namespace FistVR): the classes that
// AmbientMuter names, with the members it calls or patches, each game method doing its plain
// step. Members that a patch targets stay out of inlining, as the engine's own are native calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;
    }

    public class FVRPhysicalObject : FVRInteractiveObject { }

    public class FVRFireArm : FVRPhysicalObject { }

    public class FVRFireArmChamber : FVRInteractiveObject
    {
        public FVRFireArm Firearm;
    }

    public class Sosig : MonoBehaviour { }

    public class FVRMovementManager : MonoBehaviour { }

    public class FVRPooledAudioSource : MonoBehaviour { }

    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
    }

    public class HandInput
    {
        public Vector3 VelLinearWorld;
        public Vector3 VelAngularWorld;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
    }

    public class SM : MonoBehaviour
    {
        public class AudioSourcePool
        {
            private static readonly System.Random Pick = new System.Random();

            /// <summary>Plays one clip of the set, picked at random, on a new pooled source.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public FVRPooledAudioSource PlayClipVolumePitchOverride(AudioEvent clipSet, Vector3 pos, float volume, float pitch)
            {
                var clip = clipSet.Clips[Pick.Next(clipSet.Clips.Count)];
                var go = new GameObject("PooledAudioSource");
                var source = go.AddComponent<AudioSource>();
                source.clip = clip;
                source.volume = volume;
                source.pitch = pitch;
                return go.AddComponent<FVRPooledAudioSource>();
            }
        }
    }

    public class Revolver : FVRFireArm
    {
        public float CylinderArmAngle;
        public float TwirlAngle;

        /// <summary>The cylinder arm swings out with the hand's flick.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCylinderRelease()
        {
            if (m_hand != null) CylinderArmAngle += m_hand.Input.VelAngularWorld.z * Time.deltaTime;
        }

        /// <summary>The gun twirls around the trigger finger with the hand's swing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSpinning()
        {
            if (m_hand != null) TwirlAngle += m_hand.Input.VelAngularWorld.x * Time.deltaTime;
        }
    }

    public class RevolverCylinder : FVRInteractiveObject
    {
        private float m_fakeAngularVel;
        public float Angle;

        /// <summary>The held cylinder turns with the hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInteraction(FVRViveHand hand) { Angle += hand.Input.VelAngularWorld.z * Time.deltaTime; }

        /// <summary>Let go, the cylinder keeps the hand's spin speed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndInteraction(FVRViveHand hand) { m_fakeAngularVel = hand.Input.VelAngularWorld.z; }

        /// <summary>The spin step of each frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FVRUpdate() { Angle += m_fakeAngularVel * Time.deltaTime; }
    }

    public class LAPD2019 : FVRFireArm
    {
        public float CylinderArmAngle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCylinderRelease()
        {
            if (m_hand != null) CylinderArmAngle += m_hand.Input.VelAngularWorld.z * Time.deltaTime;
        }
    }

    public class LAPD2019Cylinder : FVRInteractiveObject
    {
        private float m_fakeAngularVel;
        public float Angle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInteraction(FVRViveHand hand) { Angle += hand.Input.VelAngularWorld.z * Time.deltaTime; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndInteraction(FVRViveHand hand) { m_fakeAngularVel = hand.Input.VelAngularWorld.z; }
    }
}
