/*
 * Checks slow-motion compensation: pitch set while time is scaled, revolver cylinder rates driven
 * by the real hand, the MagTriggerScript timer, nested HandVelScale scopes and the restore of
 * scaled sources. Game keeps two foreign prefixes on the pitch setter, each multiplying by the
 * time scale, so the plug-in measures two levels with one extra. Tests that set PitchCompensator's
 * static state by hand wrap that state in PitchState. The class's Dispose puts back timeScale and
 * fixedDeltaTime, because Game.Reset restores only timeScale.
 */
using System.Reflection;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AmbientMuter.Tests
{
    public class SlowMotionTests : System.IDisposable
    {
        public SlowMotionTests() { Game.Reset(); }

        /// <summary>Puts back the measured state that a test sets by hand.</summary>
        private sealed class PitchState : System.IDisposable
        {
            /// <summary>
            /// The snapshot is taken when the object is built, so a using declaration at the top of
            /// a test saves the state before the test overwrites it.
            /// </summary>
            private readonly (bool, bool, int, int, float) _saved = (PitchCompensator.Initialized, PitchCompensator.CompensationActive,
                PitchCompensator.CompoundLevels, PitchCompensator.ExtraCompounders, PitchCompensator.CachedTimeScale);

            public void Dispose()
            {
                (PitchCompensator.Initialized, PitchCompensator.CompensationActive, PitchCompensator.CompoundLevels,
                    PitchCompensator.ExtraCompounders, PitchCompensator.CachedTimeScale) = _saved;
            }
        }

        public void Dispose()
        {
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
        }

        /// <summary>
        /// Reads the private _pitch field, which is the value actually stored; the getter returns a
        /// compensated value, giving 1 where 0.5 is stored below.
        /// </summary>
        private static float Stored(AudioSource s) { return (float)typeof(AudioSource).GetField("_pitch", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(s); }

        [Fact]
        public void PitchIsCompensatedInSlowMotionAndPutBackAfter()
        {
            Game.Load();
            EngineLoop.Frame(0.011f);
            EngineLoop.Frame(0.011f);
            // After two frames the plug-in reports the foreign pitch patchers as found.
            Assert.True(PitchCompensator.PatcherDetected);

            Time.timeScale = 0.5f;
            EngineLoop.Frame(0.011f);
            // Two layers are measured, one of them extra beyond the plain slow-motion effect.
            Assert.Equal(2, PitchCompensator.CompoundLevels);
            Assert.Equal(1, PitchCompensator.ExtraCompounders);

            var source = new GameObject("Gun").AddComponent<AudioSource>();
            source.pitch = 1f;
            // Setting 1 at scale 0.5 stores 0.5: the extra layer's factor is cancelled and one
            // slow-motion factor of 0.5 remains, while the getter still gives back 1.
            Assert.Equal(0.5f, Stored(source));
            Assert.Equal(1f, source.pitch);

            Time.timeScale = 1f;
            EngineLoop.Frame(0.011f);
            // Back at full speed, a single frame restores the stored pitch to 1.
            Assert.Equal(1f, Stored(source));
            Object.Destroy(source.gameObject);
        }

        [Fact]
        public void CylinderRatesFollowTheRealHand()
        {
            Game.Load();
            Time.timeScale = 0.5f;
            EngineLoop.Frame(0.01f);
            var hand = new GameObject("Hand").AddComponent<FVRViveHand>();
            hand.Input.VelAngularWorld = new Vector3(4f, 0f, 10f);
            var revolver = new GameObject("Revolver").AddComponent<Revolver>();
            var lapd = new GameObject("LAPD").AddComponent<LAPD2019>();
            revolver.m_hand = lapd.m_hand = hand;
            var cylinder = new GameObject("Cylinder").AddComponent<RevolverCylinder>();
            var lapdCylinder = new GameObject("LAPDCylinder").AddComponent<LAPD2019Cylinder>();

            // With angular velocity (4, 0, 10) and a real frame time of 0.01, the arm and cylinder
            // angles reach 10 × 0.01 = 0.1, and the twirl reaches 4 × 0.01 = 0.04.
            revolver.UpdateCylinderRelease();
            revolver.UpdateSpinning();
            lapd.UpdateCylinderRelease();
            cylinder.UpdateInteraction(hand);
            lapdCylinder.UpdateInteraction(hand);
            // Each step turns by the hand's real speed times the real frame time.
            Assert.Equal(0.1f, revolver.CylinderArmAngle, 5);
            Assert.Equal(0.04f, revolver.TwirlAngle, 5);
            Assert.Equal(0.1f, lapd.CylinderArmAngle, 5);
            Assert.Equal(0.1f, cylinder.Angle, 5);
            Assert.Equal(0.1f, lapdCylinder.Angle, 5);

            // On release each cylinder's fake angular velocity is 20, twice the hand's z speed of
            // 10 at scale 0.5. The next FVRUpdate then turns the plain cylinder from 0.1 to 0.15.
            cylinder.EndInteraction(hand);
            lapdCylinder.EndInteraction(hand);
            Assert.Equal(20f, Traverse.Create(lapdCylinder).Field<float>("m_fakeAngularVel").Value);
            cylinder.FVRUpdate();
            Assert.Equal(0.15f, cylinder.Angle, 5);
            Assert.Equal(20f, Traverse.Create(cylinder).Field<float>("m_fakeAngularVel").Value);
            // The hand's own velocity is unchanged after all these calls.
            Assert.Equal(10f, hand.Input.VelAngularWorld.z);
        }

        [Fact]
        public void MagBoopTimerRunsAtRealSpeed()
        {
            Game.Load();
            var mag = new GameObject("Mag").AddComponent<MagBoop.MagTriggerScript>();
            Time.timeScale = 0.5f;
            Time.fixedDeltaTime = 0.01f;
            EngineLoop.Frame(0.011f);
            // 0.02 is the fixed step of 0.01 divided by the scale 0.5, so the timer counts real
            // time.
            Assert.Equal(0.02f, mag.Timer, 5);
            Object.Destroy(mag.gameObject);
        }

        // Paused, or at full speed: nothing is scaled, not pitch and not hand velocities.
        [Theory]
        [InlineData(0f)]
        [InlineData(1f)]
        public void NothingIsScaledOutsideSlowMotion(float scale)
        {
            using var keep = new PitchState();
            PitchCompensator.Initialized = PitchCompensator.CompensationActive = true;
            PitchCompensator.ExtraCompounders = 1;
            PitchCompensator.CachedTimeScale = Time.timeScale = scale;
            float set = 1f, read = 0.25f;
            // At scale 0 or 1 neither the set value nor the read value changes, even with
            // compensation active and an extra layer, and a null source is accepted.
            PitchCompensator.PreCompensatePitchSet(null, ref set);
            PitchCompensator.CompensatePitchRead(ref read);
            Assert.Equal((1f, 0.25f), (set, read));

            var hand = new GameObject("Hand").AddComponent<FVRViveHand>();
            hand.Input.VelLinearWorld = new Vector3(1f, 2f, 3f);
            var scaled = HandVelScale.Apply(hand);
            // The hand's y velocity stays 2 instead of being divided by the scale.
            Assert.Equal(2f, hand.Input.VelLinearWorld.y);
            scaled.Restore();
            Object.Destroy(hand.gameObject);
        }

        [Fact]
        public void NestedHandScalesDivideOnce()
        {
            Time.timeScale = 0.5f;
            var hand = new GameObject("Hand").AddComponent<FVRViveHand>();
            hand.Input.VelLinearWorld = new Vector3(1f, 2f, 3f);
            var outer = HandVelScale.Apply(hand);
            var inner = HandVelScale.Apply(hand);
            // At scale 0.5 the outer scope doubles y from 2 to 4, and the inner scope adds no
            // further scaling. Restoring the inner scope leaves 4; only the outer restore brings
            // back 2.
            Assert.Equal(4f, hand.Input.VelLinearWorld.y);
            inner.Restore();
            Assert.Equal(4f, hand.Input.VelLinearWorld.y);
            outer.Restore();
            Assert.Equal(2f, hand.Input.VelLinearWorld.y);
            Object.Destroy(hand.gameObject);
        }

        // One foreign layer is the plain slow-motion effect, with nothing extra; none measures nothing.
        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void MeasuredLevelsOfOneOrZero(int layers, bool initialized)
        {
            using var keep = new PitchState();
            PitchCompensator.Initialized = PitchCompensator.CompensationActive = false;
            PitchCompensator.CompoundLevels = PitchCompensator.ExtraCompounders = 0;
            PitchCompensator.CachedTimeScale = Time.timeScale = 0.5f;
            Game.SlowPitch(layers);
            // The private measuring method runs by reflection against one foreign layer or none,
            // and the finally block puts back the two layers that the other tests count on.
            try { AccessTools.Method(typeof(AmbientMuterPlugin), "MeasurePitchCompound").Invoke(Game.Plugin, null); }
            finally { Game.SlowPitch(2); }
            // One layer gives one level and no extra; no layers leave the state uninitialized with
            // zero levels.
            Assert.Equal((initialized, layers, 0), (PitchCompensator.Initialized, PitchCompensator.CompoundLevels, PitchCompensator.ExtraCompounders));
        }

        [Fact]
        public void RestoreWithAnOutOfRangeScaleLeavesPitchAlone()
        {
            using var keep = new PitchState();
            PitchCompensator.Initialized = PitchCompensator.CompensationActive = true;
            PitchCompensator.ExtraCompounders = 1;
            PitchCompensator.CachedTimeScale = 0.5f;
            var source = new GameObject("Gun").AddComponent<AudioSource>();
            float set = 0.7f;
            // The source is pre-compensated at scale 0.5, and restoring first with LastScale 1 and
            // then with 0.5 leaves its stored pitch at 1.
            PitchCompensator.PreCompensatePitchSet(source, ref set);
            PitchCompensator.LastScale = 1f;
            PitchCompensator.RestoreScaledSources();
            PitchCompensator.LastScale = 0.5f;
            PitchCompensator.RestoreScaledSources();
            Assert.Equal(1f, Stored(source));
            Object.Destroy(source.gameObject);
        }
    }
}
