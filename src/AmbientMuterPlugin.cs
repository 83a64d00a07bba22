/*
 * Silences map music and ambient audio, and keeps audio pitch and revolver handling consistent
 * while the game's time scale is slowed. Awake binds settings, installs the Harmony patches, adds
 * the AmbientMuterRunner and starts the SpotifyMusic component when it is wanted. Each frame,
 * Update mirrors the time scale and settings into shared statics, then zeroes the FMOD music bus
 * through one of two reflection-based muters. Every scene load resets the cached bus and
 * schedules, through the runner, a delayed sweep that mutes AudioSources outside the kept
 * categories. PitchCompensator holds static state shared by its pitch patches, the plugin's
 * measurement and the runner's patch detection, and the cylinder patches rescale velocities while
 * time scale is between 0.001 and 0.9999.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using FistVR;

namespace AmbientMuter
{
    /// <summary>
    /// The soft dependencies make BepInEx load those two audio mods first when they are installed,
    /// so AudioModGuards can find their methods to patch; without them the plugin still loads.
    /// </summary>
    [BepInPlugin("h3vr.synelio.ambientmuter", "AmbientMuter", "2.2.2")]
    [BepInDependency(AudioModGuards.AiykeGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(AudioModGuards.SirdoggyGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class AmbientMuterPlugin : BaseUnityPlugin
    {
        private ConfigEntry<bool>  _cfgMuteMusic;
        private ConfigEntry<bool>  _cfgMuteAmbient;
        private ConfigEntry<float> _cfgSweepDelay;
        private ConfigEntry<bool>  _cfgKeepFootsteps;
        private ConfigEntry<bool>  _cfgKeepInteractive;
        private ConfigEntry<bool>  _cfgMutePlayerHurt;
        private ConfigEntry<bool>  _cfgVerbose;
        /// <summary>
        /// _cfgSpotify is read by SpotifyOn and UpdateSpotify, while the volume and duck entries
        /// are copied into SpotifyMusic statics every frame instead of through change events.
        /// </summary>
        private ConfigEntry<bool>  _cfgSpotify;
        private ConfigEntry<float> _cfgSpotifyVolume;
        private ConfigEntry<bool>  _cfgSpotifyDuck;
        private ConfigEntry<float> _cfgSpotifyDuckDepth;

        /// <summary>
        /// Log and Verbose are static so that CylinderRate, AudioModGuards and the other classes
        /// here can log without holding a plugin reference.
        /// </summary>
        internal static ManualLogSource Log;
        internal static bool Verbose;
        private Harmony _harmony;
        /// <summary>
        /// _tuned stops pitch measurement once it has succeeded; _tuneAttempts caps it at five
        /// tries, counted only on frames where a measurement runs.
        /// </summary>
        private bool _tuned;
        private int _tuneAttempts;
        private AmbientMuterRunner _runner;
        private SpotifyMusic _spotify;

        /// <summary>
        /// Set in Awake to true when the type lookup fails; Update and OnSceneLoaded use it to
        /// choose between the two bus muters.
        /// </summary>
        internal static bool IsU120Plus = false;

        private void Awake()
        {
            Log = Logger;
            // Config is bound first because Verbose, which is set during binding, gates the log
            // just below and the patch logs.
            BindConfig();

            IsU120Plus = AccessTools.TypeByName("FistVR.VaultFileDisplayMode") == null;
            if (Verbose)
                Logger.LogInfo("[AmbientMuter] H3VR 1.0/U120+ install detected: " + IsU120Plus);

            SceneManager.sceneLoaded += OnSceneLoaded;

            _harmony = new Harmony("h3vr.synelio.ambientmuter");
            // Unlike the later patches this call is not wrapped, so an exception here ends Awake
            // before the runner and SpotifyMusic are set up.
            _harmony.PatchAll(typeof(PitchCompensator));

            try
            {
                // The target is looked up by name, and any failure to patch it is swallowed by the
                // empty catch.
                _harmony.PatchAll(typeof(MagBoopTimerFix));
                if (Verbose) Logger.LogInfo("[AmbientMuter] Optional compatibility patch applied.");
            }
            catch { }

            // Both apply each patch class separately, so a missing target skips only that one
            // class.
            CylinderRate.Apply(_harmony);
            AudioModGuards.Apply(_harmony);

            // The runner lives on the plugin's own GameObject, and its Awake relies on that to
            // find the plugin through GetComponent.
            _runner = gameObject.AddComponent<AmbientMuterRunner>();
            _runner.Log = Log;

            UpdateSpotify();
            // Toggling the setting at runtime re-runs UpdateSpotify, which creates the component
            // the first time it is needed and otherwise only forwards the new wanted state.
            _cfgSpotify.SettingChanged += (s, e) => UpdateSpotify();

            Logger.LogInfo("[AmbientMuter] Loaded.");
        }

        /// <summary>
        /// Needs both the setting and a created component, so a failed native load keeps this
        /// false.
        /// </summary>
        private bool SpotifyOn => _cfgSpotify.Value && _spotify != null;

        /// <summary>
        /// Path of the restore marker checked below; it is handed to SpotifyMusic as StatePath.
        /// </summary>
        private string SpotifyStatePath =>
            Path.Combine(Paths.ConfigPath, "h3vr.synelio.ambientmuter.spotify-volume");

        private void UpdateSpotify()
        {
            bool wanted = _cfgSpotify.Value;
            if (_spotify == null)
            {
                // A restore marker means the previous run died before putting
                // Spotify's volume back (crash, force-close): native resources
                // are loaded just to finish the restore.
                if (!wanted && !File.Exists(SpotifyStatePath)) return;
                // If loading the native parts fails, nothing is created, and the next toggle tries
                // again.
                if (!SpotifyMusic.LoadNative(Path.GetDirectoryName(Info.Location), Logger)) return;
                var go = new GameObject("AmbientMuterMusic");
                // DontDestroyOnLoad keeps the component across scene loads; this class creates it
                // at most once and never destroys it.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _spotify = go.AddComponent<SpotifyMusic>();
                _spotify.Log = Logger;
                _spotify.StatePath = SpotifyStatePath;
            }
            // Runs on both paths, so a component created only because of the restore marker
            // receives false.
            _spotify.SetWanted(wanted);
        }

        private void BindConfig()
        {
            _cfgMuteMusic         = Config.Bind("Music", "Mute map music", true,
                "Zeros the FMOD music bus every frame, silencing background music in all maps (TNH, outdoor assault maps, etc.). Overrides any other mod that sets music volume.");
            _cfgMuteAmbient       = Config.Bind("Ambient", "Mute ambient sounds", true,
                "Mutes map ambient AudioSources (wind loops, propaganda speakers, environment drones). Applied once per scene load after the sweep delay.");
            _cfgSweepDelay        = Config.Bind("Ambient", "Sweep delay seconds", 4f,
                "Seconds to wait after scene load before sweeping ambient sources. Increase if some ambient sounds are not being caught. (0 to 30)");
            _cfgKeepInteractive   = Config.Bind("Ambient", "Keep interactive object sounds", true,
                "Buttons, levers, switches, and other interactive map objects keep their sounds. Disable to also silence these.");
            _cfgKeepFootsteps     = Config.Bind("Player", "Keep footstep mod sounds", true,
                "Footstep mods (PlayerFootsteps, AlyxFootsteps, EFT Frame, BF4 Footsteps) are not silenced. Disable to mute footstep sounds too.");
            _cfgMutePlayerHurt    = Config.Bind("Player", "Mute player hurt sounds", false,
                "Mutes pain and impact sounds when the player takes damage.");
            _cfgVerbose           = Config.Bind("Debug", "Verbose logging", false,
                "Writes extra diagnostic detail to the BepInEx log. Leave off unless troubleshooting.");
            // Verbose is captured once here; no change handler is attached, so later edits to the
            // setting reach neither static.
            Verbose = _cfgVerbose.Value;
            SpotifyMusic.Verbose = Verbose;
            _cfgSpotify = Config.Bind("Spotify music", "Play Spotify as game music", false,
                "When the Spotify desktop app is running, whatever it plays becomes the game's background music: heard in VR and in recordings (OBS, ActionCam), with your playlists, shuffle, crossfade and EQ as set in Spotify. Map music and ambient sounds are muted while this is on. Spotify's own volume in the Windows mixer is turned down while the game runs, so you do not hear it twice, and is put back when the game closes (or on the next launch if the game crashed). To stay in step with the game, Spotify is held for a moment now and then: on Windows 11 its window stops responding during that moment and the music carries on seamlessly; on Windows 10 it pauses and resumes instead, and its fades can be heard. Needs Windows 10 version 2004 or newer.");
            // The AcceptableValueRange keeps values entered in the config file within 0 to 1.
            _cfgSpotifyVolume = Config.Bind("Spotify music", "Spotify music volume", 1f, new ConfigDescription(
                "Loudness of the Spotify music in game. Example: 0.5 = half as loud. (0 to 1)",
                new AcceptableValueRange<float>(0f, 1f)));
            _cfgSpotifyDuck = Config.Bind("Spotify music", "Duck music under loud game sounds", false,
                "Turns the Spotify music down for a moment when a loud game sound (a gunshot, an explosion) would be fighting it, then brings it back. Only happens when the music is loud enough to compete: quiet music or quiet game sounds never duck. Example: true = gunshots cut through loud music, false = the music always stays at the same loudness.");
            _cfgSpotifyDuckDepth = Config.Bind("Spotify music", "Duck depth", 10f, new ConfigDescription(
                "How far the music may be turned down at most, in decibels. Example: 6 = at most about half as loud, 10 = a clear dip, 20 = nearly silent under gunfire. (0 to 30)",
                new AcceptableValueRange<float>(0f, 30f)));
        }

        private void Update()
        {
            float scale = Time.timeScale;
            // Counts as scaled only strictly between 0.001 and 0.9999; for example, 0.5 is scaled,
            // while 1.0 and 0 are not.
            bool currentlyScaled = scale < 0.9999f && scale > 0.001f;
            bool previouslyScaled = PitchCompensator.WasScaled;

            // LastScale is kept from the last scaled frame, so on the frame the scale returns to 1
            // the restore still knows to divide by, say, 0.5.
            if (currentlyScaled)
                PitchCompensator.LastScale = scale;
            // CachedTimeScale is updated before the restore, so the pitch patches see an unscaled
            // value and neither alter the pitch writes inside RestoreScaledSources nor add to the
            // set it is iterating.
            PitchCompensator.CachedTimeScale = scale;

            PitchCompensator.WasScaled = currentlyScaled;

            if (previouslyScaled && !currentlyScaled)
                PitchCompensator.RestoreScaledSources();

            // Measuring needs a foreign pitch patcher, which the runner detects, and a slowed time
            // scale; each try counts toward the five, and _tuned becomes true only once
            // MeasurePitchCompound sets Initialized.
            if (PitchCompensator.PatcherDetected && !_tuned && _tuneAttempts < 5 &&
                Time.timeScale < 0.99f && Time.timeScale > 0.001f)
            {
                _tuneAttempts++;
                MeasurePitchCompound();
                _tuned = PitchCompensator.Initialized;
            }

            // These are copied every frame, before the early return, so SpotifyMusic follows the
            // time scale and setting edits even when bus muting is off.
            SpotifyMusic.Rate = scale;
            SpotifyMusic.Volume = _cfgSpotifyVolume.Value;
            SpotifyMusic.DuckOn = _cfgSpotifyDuck.Value;
            SpotifyMusic.DuckMaxDb = _cfgSpotifyDuckDepth.Value;

            // While Spotify music is on, map music stays muted even if the mute setting is off.
            if (!_cfgMuteMusic.Value && !SpotifyOn) return;

            // Zeroing the bus every frame overrides anything else that raises its volume in
            // between.
            if (IsU120Plus) MusicBusMuter.TryMute();
            else LegacyMusicBusMuter.TryMute();
        }

        /// <summary>
        /// Sets a throwaway muted AudioSource's pitch to 1 and reads it back, so the value read
        /// shows how many times the active pitch patches applied the time scale. Initialized is
        /// still false at this point, so PitchCompensator's own getter and setter patches do
        /// nothing during the probe.
        /// </summary>
        private void MeasurePitchCompound()
        {
            try
            {
                float scale = PitchCompensator.CachedTimeScale;
                if (scale <= 0.001f || scale >= 0.999f) return;

                var probe = new GameObject("__AMTmp");
                var s = probe.AddComponent<AudioSource>();
                s.volume = 0f;
                s.mute = true;
                s.pitch = 1.0f;
                float read = s.pitch;
                UnityEngine.Object.Destroy(probe);

                // A zero or negative read would make the logarithm invalid, so the measurement is
                // skipped and retried on a later frame within the attempt limit.
                if (read <= 0f) return;

                float expectedOnce    = Mathf.Log(scale);
                float observedChange  = Mathf.Log(read);
                if (Mathf.Abs(expectedOnce) < 0.0001f) return;

                // The ratio of logarithms counts how many factors of the scale were applied: at
                // scale 0.5, a read of 0.25 gives ln 0.25 / ln 0.5 = 2, a read of 0.5 gives 1, and
                // a read of 1.0 gives 0, which leaves compensation off.
                int compoundLevels = Mathf.RoundToInt(observedChange / expectedOnce);
                if (compoundLevels <= 0) return;

                PitchCompensator.CompoundLevels    = compoundLevels;
                // Extra compounders are the applications beyond the first; with 2 levels, the
                // setter prefix divides each new pitch by the scale one more time.
                PitchCompensator.ExtraCompounders  = Mathf.Max(0, compoundLevels - 1);
                PitchCompensator.CompensationActive = true;
                PitchCompensator.Initialized        = true;
            }
            catch { }
        }

        /// <summary>
        /// Reset drops the cached bus, so the next Update looks it up again after the load.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (IsU120Plus) MusicBusMuter.Reset();
            else LegacyMusicBusMuter.Reset();

            // Invoke calls RunMuteAmbient by name on the runner after the delay in seconds, so
            // renaming that method breaks this call without any compile error. Each load schedules
            // its own sweep, so quick reloads can queue several.
            if (_cfgMuteAmbient.Value || SpotifyOn)
                _runner.Invoke("RunMuteAmbient", _cfgSweepDelay.Value);
        }

        /// <summary>
        /// Mutes every AudioSource found unless one of the checks keeps it; the checks run in order
        /// and the first match wins.
        /// </summary>
        private void MuteAmbientSources()
        {
            bool keepFootsteps     = _cfgKeepFootsteps.Value;
            bool keepInteractive   = _cfgKeepInteractive.Value;
            bool mutePlayerMovement = _cfgMutePlayerHurt.Value;

            int muted = 0, kept = 0;
            // FindObjectsOfType returns only active objects, so sources switched on after the
            // delay are missed; the mute set here is never undone by this class.
            var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();

            foreach (var src in sources)
            {
                // Sources with an FVRPooledAudioSource are always kept, as are sources under a
                // Sosig further down.
                if (src.GetComponent<FVRPooledAudioSource>() != null) { kept++; continue; }

                // Objects moved with DontDestroyOnLoad report that scene name; they are kept only
                // while footsteps are kept.
                if (keepFootsteps && src.gameObject.scene.name == "DontDestroyOnLoad")
                { kept++; continue; }

                // With interactive sounds kept, anything under an FVRInteractiveObject stays; with
                // them not kept, sources under an FVRPhysicalObject still stay.
                if (keepInteractive && src.GetComponentInParent<FVRInteractiveObject>() != null)
                { kept++; continue; }

                if (!keepInteractive && src.GetComponentInParent<FVRPhysicalObject>() != null)
                { kept++; continue; }

                if (src.GetComponentInParent<Sosig>() != null) { kept++; continue; }

                // Player movement sources are kept unless the hurt-sound setting, held in
                // mutePlayerMovement, is on.
                if (src.GetComponentInParent<FVRMovementManager>() != null && !mutePlayerMovement)
                { kept++; continue; }

                // Sources under any BepInEx plugin object are kept along with footsteps, and that
                // includes this plugin's own GameObject.
                if (keepFootsteps && src.GetComponentInParent<BaseUnityPlugin>() != null)
                { kept++; continue; }

                src.mute = true;
                muted++;
            }

            Logger.LogInfo(string.Format("[AmbientMuter] Scene sweep done. Muted: {0}, Kept: {1}", muted, kept));
        }

        /// <summary>
        /// Entry point that the runner calls; it wraps the private sweep.
        /// </summary>
        internal void RunMuteAmbientSources() { MuteAmbientSources(); }
    }

    /// <summary>
    /// Zeroes the FMOD bus at bus:/Music through reflection, so there is no compile-time reference
    /// to FMOD types. _obtained marks a cached bus and setter. _unavailable latches on any lookup
    /// failure, and because Reset clears only _obtained, it stops all further attempts for the rest
    /// of the run.
    /// </summary>
    internal static class MusicBusMuter
    {
        private static object _bus;
        private static System.Reflection.MethodInfo _setVolume;
        private static bool _obtained;
        private static bool _unavailable;

        internal static void TryMute()
        {
            if (_unavailable) return;
            if (!_obtained && !TryGetBus()) return;
            // A failed invoke only clears _obtained, so the next frame looks the bus up again
            // instead of disabling the muter.
            try { _setVolume.Invoke(_bus, new object[] { 0f }); }
            catch { _obtained = false; }
        }

        private static bool TryGetBus()
        {
            try
            {
                // The type is looked up by assembly-qualified name; null here means the FMOD
                // integration is not loaded.
                var runtimeManager = Type.GetType("FMODUnity.RuntimeManager, Assembly-CSharp-firstpass");
                if (runtimeManager == null) { _unavailable = true; return false; }

                var getBus = runtimeManager.GetMethod("GetBus", new Type[] { typeof(string) });
                if (getBus == null) { _unavailable = true; return false; }

                // The bus comes back as an object, and its runtime type supplies setVolume.
                _bus = getBus.Invoke(null, new object[] { "bus:/Music" });
                if (_bus == null) { _unavailable = true; return false; }

                _setVolume = _bus.GetType().GetMethod("setVolume", new Type[] { typeof(float) });
                if (_setVolume == null) { _unavailable = true; return false; }

                _obtained = true;
                return true;
            }
            catch { _unavailable = true; return false; }
        }

        internal static void Reset() { _obtained = false; }
    }

    /// <summary>
    /// Same lookup and per-frame zeroing as MusicBusMuter, but with its own cached state; Update
    /// and OnSceneLoaded choose between the two by IsU120Plus.
    /// </summary>
    internal static class LegacyMusicBusMuter
    {
        private static object _bus;
        private static System.Reflection.MethodInfo _setVolume;
        private static bool _obtained;
        private static bool _unavailable;

        internal static void TryMute()
        {
            if (_unavailable) return;
            if (!_obtained && !TryGetBus()) return;
            try { _setVolume.Invoke(_bus, new object[] { 0f }); }
            catch { _obtained = false; }
        }

        private static bool TryGetBus()
        {
            try
            {
                var runtimeManager = Type.GetType("FMODUnity.RuntimeManager, Assembly-CSharp-firstpass");
                if (runtimeManager == null) { _unavailable = true; return false; }

                var getBus = runtimeManager.GetMethod("GetBus", new Type[] { typeof(string) });
                if (getBus == null) { _unavailable = true; return false; }

                _bus = getBus.Invoke(null, new object[] { "bus:/Music" });
                if (_bus == null) { _unavailable = true; return false; }

                _setVolume = _bus.GetType().GetMethod("setVolume", new Type[] { typeof(float) });
                if (_setVolume == null) { _unavailable = true; return false; }

                _obtained = true;
                return true;
            }
            catch { _unavailable = true; return false; }
        }

        internal static void Reset() { _obtained = false; }
    }

    /// <summary>
    /// Helper component on the plugin's GameObject: it receives the name-based delayed sweep call
    /// and runs pitch-patcher detection once.
    /// </summary>
    internal sealed class AmbientMuterRunner : MonoBehaviour
    {
        internal ManualLogSource Log;
        private AmbientMuterPlugin _plugin;
        /// <summary>
        /// -1 means detection is done or not yet armed; Start arms it with the current frame count.
        /// </summary>
        private int _detectAfterFrame = -1;

        private void Awake() { _plugin = GetComponent<AmbientMuterPlugin>(); }

        private void Start() { _detectAfterFrame = Time.frameCount; }

        private void Update()
        {
            // Fires on the first Update whose frame count is past the one Start recorded, then
            // disarms, so detection runs only once.
            if (_detectAfterFrame >= 0 && Time.frameCount > _detectAfterFrame)
            {
                _detectAfterFrame = -1;
                DetectPitchPatchers();
            }
        }

        /// <summary>
        /// Called by name through Invoke from OnSceneLoaded; the null-conditional covers a missing
        /// plugin component.
        /// </summary>
        internal void RunMuteAmbient() { _plugin?.RunMuteAmbientSources(); }

        /// <summary>
        /// Counts patches on the AudioSource.pitch setter whose Harmony owner differs from this
        /// plugin's id, compared without regard to case. Any such patch sets PatcherDetected, which
        /// lets Update start measuring compounding.
        /// </summary>
        internal void DetectPitchPatchers()
        {
            try
            {
                var prop = typeof(AudioSource).GetProperty("pitch");
                if (prop == null) return;

                var setter = prop.GetSetMethod();
                if (setter == null) return;

                var info = Harmony.GetPatchInfo(setter);
                if (info == null) return;

                int foreign = 0;
                foreach (var p in info.Prefixes)    if (!string.Equals(p.owner, "h3vr.synelio.ambientmuter", StringComparison.OrdinalIgnoreCase)) foreign++;
                foreach (var p in info.Postfixes)   if (!string.Equals(p.owner, "h3vr.synelio.ambientmuter", StringComparison.OrdinalIgnoreCase)) foreign++;
                foreach (var p in info.Transpilers) if (!string.Equals(p.owner, "h3vr.synelio.ambientmuter", StringComparison.OrdinalIgnoreCase)) foreign++;

                if (foreign > 0) PitchCompensator.PatcherDetected = true;
            }
            catch { }
        }
    }

    /// <summary>
    /// Rewrites the target Update so that each call to Time.fixedDeltaTime reads
    /// Time.fixedUnscaledDeltaTime instead, making that timer ignore the time scale. The target is
    /// found by name, so the patch applies only when that type is loaded.
    /// </summary>
    [HarmonyPatch]
    public static class MagBoopTimerFix
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method("MagBoop.MagTriggerScript:Update");
        }

        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var fixedUnscaledDeltaTime = typeof(Time).GetProperty("fixedUnscaledDeltaTime").GetGetMethod();
            var list = new System.Collections.Generic.List<CodeInstruction>(instructions);

            for (int i = 0; i < list.Count; i++)
            {
                // Only plain call instructions are checked, since static property getters are
                // emitted that way. Both getters take no arguments and return a float, so swapping
                // the operand leaves the stack unchanged.
                if (list[i].opcode == System.Reflection.Emit.OpCodes.Call)
                {
                    var target = list[i].operand as System.Reflection.MethodInfo;
                    if (target != null &&
                        target.DeclaringType == typeof(Time) &&
                        target.Name == "get_fixedDeltaTime")
                    {
                        list[i].operand = fixedUnscaledDeltaTime;
                    }
                }
            }

            return list;
        }
    }

    /// <summary>
    /// Shared state and pitch patches that undo extra applications of the time scale to AudioSource
    /// pitch. Both patches act only when Initialized and CompensationActive are true and
    /// CachedTimeScale is strictly between 0.001 and 0.9999.
    /// </summary>
    public static class PitchCompensator
    {
        public static bool PatcherDetected      = false;
        public static bool Initialized          = false;
        public static bool CompensationActive   = false;
        public static int  CompoundLevels       = 0;
        public static int  ExtraCompounders     = 0;

        public static float CachedTimeScale = 1.0f;
        public static bool  WasScaled       = false;
        public static float LastScale       = 1.0f;

        /// <summary>
        /// Sources whose pitch was set while compensation was active, kept so RestoreScaledSources
        /// can adjust them when slow motion ends; being a set, it holds each source once.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<AudioSource> _scaledSources =
            new System.Collections.Generic.HashSet<AudioSource>();

        [HarmonyPatch(typeof(AudioSource), "pitch", MethodType.Getter)]
        [HarmonyPostfix]
        public static void CompensatePitchRead(ref float __result)
        {
            if (!Initialized || !CompensationActive) return;
            if (CachedTimeScale >= 0.9999f || CachedTimeScale <= 0.001f) return;
            // Reads are divided by the scale once: at scale 0.5, a stored pitch of 0.5 reads back
            // as 1.0.
            __result = __result / CachedTimeScale;
        }

        [HarmonyPatch(typeof(AudioSource), "pitch", MethodType.Setter)]
        [HarmonyPrefix]
        public static void PreCompensatePitchSet(AudioSource __instance, ref float value)
        {
            if (!Initialized || !CompensationActive) return;
            if (CachedTimeScale >= 0.9999f || CachedTimeScale <= 0.001f) return;

            // Each extra compounder adds one division: with ExtraCompounders at 1 and scale 0.5, a
            // set of 1.0 continues as 2.0 into the other prefixes and the original setter.
            if (ExtraCompounders > 0)
            {
                for (int i = 0; i < ExtraCompounders; i++)
                    value = value / CachedTimeScale;
            }

            // Sources are recorded even when ExtraCompounders is 0.
            if (__instance != null) _scaledSources.Add(__instance);
        }

        /// <summary>
        /// Called when the time scale leaves the scaled range; divides each recorded source's pitch
        /// by the last scaled value (0.5 becomes 1.0 after a scale of 0.5), then empties the set.
        /// </summary>
        public static void RestoreScaledSources()
        {
            float scale = LastScale;
            if (_scaledSources.Count == 0) return;
            // An unusable last scale empties the set without touching any pitch.
            if (scale <= 0.001f || scale >= 0.9999f) { _scaledSources.Clear(); return; }

            foreach (var s in _scaledSources)
            {
                // Unity's overloaded null check also skips sources destroyed since they were
                // recorded.
                if (s == null) continue;
                s.pitch = s.pitch / scale;
            }
            _scaledSources.Clear();
        }
    }

    /// <summary>
    /// Installs the revolver and cylinder velocity patches one class at a time, so a class whose
    /// target is missing is skipped, and the skip is logged only when verbose logging is on.
    /// </summary>
    internal static class CylinderRate
    {
        internal static void Apply(Harmony h)
        {
            TryPatch(h, typeof(Revolver_ArmRate));
            TryPatch(h, typeof(Revolver_SpinRate));
            TryPatch(h, typeof(Cylinder_Grab));
            TryPatch(h, typeof(Cylinder_Release));
            TryPatch(h, typeof(Cylinder_SpinStep));
            TryPatch(h, typeof(LAPD_ArmRate));
            TryPatch(h, typeof(LAPDCylinder_Grab));
            TryPatch(h, typeof(LAPDCylinder_Release));
        }

        private static void TryPatch(Harmony h, Type t)
        {
            try { h.PatchAll(t); }
            catch (Exception e)
            {
                if (AmbientMuterPlugin.Verbose)
                    AmbientMuterPlugin.Log.LogWarning("[AmbientMuter] cylinder patch skipped: " + t.Name + " — " + e.Message);
            }
        }
    }

    /// <summary>
    /// Temporarily divides a hand's linear and angular input velocities by the time scale and
    /// writes the saved values back on Restore: at scale 0.5, a velocity of (1, 0, 0) reads as (2,
    /// 0, 0) until Restore. The static _active flag allows only one scaling at a time, so a nested
    /// Apply, a null hand or an unscaled time returns a default value whose Restore does nothing.
    /// </summary>
    internal struct HandVelScale
    {
        private FVRViveHand _hand;
        private Vector3 _lin, _ang;
        private static bool _active;

        internal static HandVelScale Apply(FVRViveHand hand)
        {
            var s = default(HandVelScale);
            if (_active || hand == null) return s;

            float ts = Time.timeScale;
            if (ts >= 0.9999f || ts <= 0.001f) return s;

            s._hand = hand;
            s._lin = hand.Input.VelLinearWorld;
            s._ang = hand.Input.VelAngularWorld;
            hand.Input.VelLinearWorld  = s._lin / ts;
            hand.Input.VelAngularWorld = s._ang / ts;
            _active = true;
            return s;
        }

        internal void Restore()
        {
            if (_hand == null) return;
            _hand.Input.VelLinearWorld  = _lin;
            _hand.Input.VelAngularWorld = _ang;
            _hand = null;
            // Clearing _active frees the guard for the next Apply.
            _active = false;
        }
    }

    /// <summary>
    /// Harmony passes the struct from Prefix to Postfix as __state, so the hand velocities stay
    /// scaled only for the duration of UpdateCylinderRelease; a null m_hand makes Apply a no-op.
    /// </summary>
    [HarmonyPatch(typeof(Revolver), "UpdateCylinderRelease")]
    internal static class Revolver_ArmRate
    {
        [HarmonyPrefix]
        static void Prefix(Revolver __instance, out HandVelScale __state)
        { __state = HandVelScale.Apply(__instance.m_hand); }

        [HarmonyPostfix]
        static void Postfix(HandVelScale __state)
        { __state.Restore(); }
    }

    /// <summary>
    /// Same pairing, wrapped around UpdateSpinning.
    /// </summary>
    [HarmonyPatch(typeof(Revolver), "UpdateSpinning")]
    internal static class Revolver_SpinRate
    {
        [HarmonyPrefix]
        static void Prefix(Revolver __instance, out HandVelScale __state)
        { __state = HandVelScale.Apply(__instance.m_hand); }

        [HarmonyPostfix]
        static void Postfix(HandVelScale __state)
        { __state.Restore(); }
    }

    /// <summary>
    /// Here the hand comes from the method's own hand argument, which Harmony matches by parameter
    /// name.
    /// </summary>
    [HarmonyPatch(typeof(RevolverCylinder), "UpdateInteraction")]
    internal static class Cylinder_Grab
    {
        [HarmonyPrefix]
        static void Prefix(FVRViveHand hand, out HandVelScale __state)
        { __state = HandVelScale.Apply(hand); }

        [HarmonyPostfix]
        static void Postfix(HandVelScale __state)
        { __state.Restore(); }
    }

    [HarmonyPatch(typeof(RevolverCylinder), "EndInteraction")]
    internal static class Cylinder_Release
    {
        [HarmonyPrefix]
        static void Prefix(FVRViveHand hand, out HandVelScale __state)
        { __state = HandVelScale.Apply(hand); }

        [HarmonyPostfix]
        static void Postfix(HandVelScale __state)
        { __state.Restore(); }
    }

    /// <summary>
    /// Multiplies the cylinder's m_fakeAngularVel by the time scale for the duration of FVRUpdate,
    /// then divides it by the same scale afterwards; __state carries that scale, and 0 means
    /// nothing was changed.
    /// </summary>
    [HarmonyPatch(typeof(RevolverCylinder), "FVRUpdate")]
    internal static class Cylinder_SpinStep
    {
        /// <summary>
        /// Resolved once when the class is initialized; it is null when the field can't be found,
        /// which turns both patches into no-ops.
        /// </summary>
        private static readonly AccessTools.FieldRef<RevolverCylinder, float> SpinVel = MakeRef();

        private static AccessTools.FieldRef<RevolverCylinder, float> MakeRef()
        {
            try { return AccessTools.FieldRefAccess<RevolverCylinder, float>("m_fakeAngularVel"); }
            catch { return null; }
        }

        [HarmonyPrefix]
        static void Prefix(RevolverCylinder __instance, out float __state)
        {
            __state = 0f;
            if (SpinVel == null) return;

            float ts = Time.timeScale;
            if (ts >= 0.9999f || ts <= 0.001f) return;

            __state = ts;
            ref float vel = ref SpinVel(__instance);
            vel = vel * ts;
        }

        [HarmonyPostfix]
        static void Postfix(RevolverCylinder __instance, float __state)
        {
            if (__state <= 0f || SpinVel == null) return;
            ref float vel = ref SpinVel(__instance);
            // The method may change the velocity in between: at scale 0.5, a velocity of 10 enters
            // as 5, and if FVRUpdate leaves 6, the stored value becomes 12.
            vel = vel / __state;
        }
    }

    /// <summary>
    /// Same hand-velocity pairing as for Revolver, applied to LAPD2019 and, below, to its cylinder.
    /// </summary>
    [HarmonyPatch(typeof(LAPD2019), "UpdateCylinderRelease")]
    internal static class LAPD_ArmRate
    {
        [HarmonyPrefix]
        static void Prefix(LAPD2019 __instance, out HandVelScale __state)
        { __state = HandVelScale.Apply(__instance.m_hand); }

        [HarmonyPostfix]
        static void Postfix(HandVelScale __state)
        { __state.Restore(); }
    }

    [HarmonyPatch(typeof(LAPD2019Cylinder), "UpdateInteraction")]
    internal static class LAPDCylinder_Grab
    {
        [HarmonyPrefix]
        static void Prefix(FVRViveHand hand, out HandVelScale __state)
        { __state = HandVelScale.Apply(hand); }

        [HarmonyPostfix]
        static void Postfix(HandVelScale __state)
        { __state.Restore(); }
    }

    [HarmonyPatch(typeof(LAPD2019Cylinder), "EndInteraction")]
    internal static class LAPDCylinder_Release
    {
        [HarmonyPrefix]
        static void Prefix(FVRViveHand hand, out HandVelScale __state)
        { __state = HandVelScale.Apply(hand); }

        [HarmonyPostfix]
        static void Postfix(HandVelScale __state)
        { __state.Restore(); }
    }
}
