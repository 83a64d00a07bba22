/*
 * Mixes the audio of an outside player process into the game's own output. A background control
 * loop finds the process and starts native capture. It holds the process's volume near silence and
 * saves the level it had to a state file, so that a later run can restore it. The same loop keeps
 * the capture backlog near one to two seconds by holding or pausing the player and by trimming.
 * Update attaches a MusicTap to an active AudioListener, and its OnAudioFilterRead calls Mix on
 * the audio thread. Mix resamples the captured stereo by Rate, undoes the silenced volume with
 * Gain, ducks it under the game and adds it to Unity's buffer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

namespace AmbientMuter
{
    // Plays Spotify's own audio inside the game.
    //
    // Spotify's session is turned down to near silence, its audio is captured
    // by bgmcap.dll, and OnAudioFilterRead adds the captured track to the
    // buffer Unity is about to play.
    //
    // The capture keeps running while the game consumes at its own rate. When
    // more than PauseAboveSec is buffered, Spotify is held (or paused) until
    // the backlog drains; a backlog above DropAboveSec is trimmed.
    internal sealed class SpotifyMusic : MonoBehaviour
    {
        private const string Exe = "Spotify.exe";
        private const float SilentVolume = 0.0001f;
        /// <summary>
        /// Gain times SilentVolume is 10000 × 0.0001 = 1, so Mix multiplies the capture by the
        /// inverse of the forced volume.
        /// </summary>
        private const float Gain = 10000f;
        /// <summary>
        /// These are seconds of captured frames; at 48000 Hz, PauseAboveSec is 96000 frames and
        /// ResumeBelowSec is 48000.
        /// </summary>
        private const float PauseAboveSec = 2.0f;
        private const float ResumeBelowSec = 1.0f;
        private const float DropAboveSec = 3.0f;
        /// <summary>
        /// After every reset of _primed, Mix waits for need plus this much before it plays: 4800
        /// extra frames at 48000 Hz.
        /// </summary>
        private const float PrimeSec = 0.1f;
        // After the volume is forced, this much is dropped, to flush what
        // was captured while the level was still Spotify's own.
        private const int RampDiscardMs = 300;
        // Captured audio louder than this means Spotify's volume is no longer
        // held at silence.
        private const float LeakLevel = 0.003f;
        /// <summary>
        /// Rate is capped at this in Mix, so each output frame reads at most four captured frames,
        /// which keeps need within _tmp.
        /// </summary>
        private const int MaxStep = 4;
        /// <summary>
        /// Sent through BC_Media. CmdPause is sent only where freezing is not available, and
        /// CmdPlay only undoes a pause this class made.
        /// </summary>
        private const int CmdPlay = 46;
        private const int CmdPause = 47;

        /// <summary>
        /// These are static, so the library is looked for once per process, and a failed load is
        /// not tried again.
        /// </summary>
        private static bool _loaded;
        private static bool _loadFailed;
        /// <summary>
        /// Set in Awake and read by MusicTap on the audio thread; the last component to wake is the
        /// one that mixes.
        /// </summary>
        internal static SpotifyMusic Instance;

        internal ManualLogSource Log;
        // Spotify's own volume, kept on disk so an unclean exit can be healed
        // by the next run.
        internal string StatePath;

        private Thread _thread;
        /// <summary>
        /// Keeps ControlLoop running. Shutdown clears it, and the loop clears it itself under
        /// lock(this) when it ends on its own.
        /// </summary>
        private volatile bool _run;
        private volatile bool _wanted;
        /// <summary>
        /// Set by Silence once the volume is confirmed, and cleared first in Detach; Mix adds
        /// nothing while it is false.
        /// </summary>
        private volatile bool _live;
        /// <summary>
        /// Set by Mix when it sees a leak, so the next control pass calls Silence without waiting
        /// out the one-second interval.
        /// </summary>
        private volatile bool _resilence;
        /// <summary>
        /// A tick count; Mix drops all capture until Environment.TickCount passes it. The check
        /// uses subtraction, so it survives tick wrap-around.
        /// </summary>
        private volatile int _discardUntil;
        private int _sampleRate;

        // 1 where Spotify can be held seamlessly, 0 where it is paused and resumed, -1 not yet asked.
        private int _canFreeze = -1;

        // Playback rate and level of the music.
        internal static volatile float Rate = 1f;
        internal static volatile float Volume = 1f;

        // Ducking. While the game is loud, the music is pulled down by up to
        // DuckMaxDb so that it sits 6 dB under the game.
        internal static volatile bool DuckOn;
        internal static volatile float DuckMaxDb = 10f;
        internal volatile float DuckDeepest = 1f;
        /// <summary>
        /// The gain applied by ducking, where 1 means not ducked. Only Duck changes it, on the
        /// audio thread.
        /// </summary>
        private float _duck = 1f;

        // Envelopes of the game's mix and of the music: the game's is held,
        // then falls fast; the music's releases slowly. The peaks are reset
        // by each verbose status line.
        internal volatile string ListenerName = "none";
        private const float GameHold = 0.300f;
        private const float GameFall = 0.050f;
        private const float MusicRelease = 0.250f;
        private const float DuckMusicMin = 0.0316f;   // -30 dB
        private const float DuckGameMin = 0.1f;       // -20 dB
        private const float DuckMargin = 0.5f;        // 6 dB margin
        private const float DuckRelease = 0.400f;
        internal volatile float GamePeak;
        internal volatile float MusicPeak;
        private float _gameEnv;
        private float _gameHeld;
        private float _musicEnv;

        internal static bool Verbose;

        private float _orig = 1f;
        private uint _pid;
        /// <summary>
        /// True while a saved volume still has to be restored. While it stays true, ControlLoop
        /// keeps running even when the music is not wanted.
        /// </summary>
        private bool _haveOrig;
        private bool _wePaused;
        private bool _frozen;
        private int _frozenAt;
        private bool _failLogged;
        private bool _started;
        /// <summary>
        /// _calls and _lastPull are written by Mix on the audio thread. The control thread treats a
        /// pull within the last 500 ms as the game pulling.
        /// </summary>
        private volatile int _calls;
        private volatile int _lastPull;
        // Why the last pull ended; shown in the status line.
        private volatile int _exit;
        private const int ExitOff = 0;
        private const int ExitDiscard = 1;
        private const int ExitHold = 2;
        private const int ExitPrime = 3;
        private const int ExitUnderrun = 4;
        private const int ExitLeak = 5;
        private const int ExitPlay = 6;
        private const int ExitBig = 7;
        private int _lastStatus;

        private bool _deafWarned;
        private int _seamsLogged;
        private const int MinFrozenMs = 300;
        /// <summary>
        /// This is the baseline for NotDraining: when the backlog last dropped, and its level then.
        /// </summary>
        private int _pausedAt;
        private float _pausedBuffered;

        // Scratch for the captured frames; the fraction of a frame is carried
        // between calls.
        private float[] _tmp;
        private double _frac;
        /// <summary>
        /// Cleared on every reset, discard, leak or underrun; it makes Mix build a PrimeSec cushion
        /// again before it plays.
        /// </summary>
        private bool _primed;

        private MusicTap _tap;
        /// <summary>
        /// The unscaled time before which Update does not search for a listener again.
        /// </summary>
        private float _nextFind;

        private static readonly string[] SeamNames = { "repaired", "repaired (searched)", "joined", "kept (low buffer)", "kept (timeout)", "no gap" };
        /// <summary>
        /// Indexed by the Exit* constants in order; a value out of range shows as "off".
        /// </summary>
        private static readonly string[] ExitNames = { "off", "discard", "hold", "prime", "underrun", "leak", "play", "block" };

        // Loads bgmcap.dll from the plugin folder, once.
        internal static bool LoadNative(string pluginDir, ManualLogSource log)
        {
            if (_loaded) return true;
            if (_loadFailed) return false;
            string path = Path.Combine(pluginDir, "bgmcap.dll");
            // Any failure, a missing file or a failed LoadLibraryW, sets _loadFailed for good.
            if (File.Exists(path) && LoadLibraryW(path) != IntPtr.Zero) { _loaded = true; return true; }
            _loadFailed = true;
            log.LogWarning("[AmbientMuter] Spotify music unavailable: bgmcap.dll missing or not loadable next to the plugin.");
            return false;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern uint BC_FindRoot(string exeName);

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_Start(uint rootPid, int sampleRate, int seconds);

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BC_Stop();

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_State();

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_Error();

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_MsSinceSound();

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_Available();

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_Peek(float[] dst, int skipFrames, int maxFrames);

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern void BC_Consume(int frames);

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_SetVolume(uint rootPid, float vol, out float prevVol);

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_EnsureVolume(uint rootPid, float vol, out float prevVol);

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_Media(uint rootPid, int cmd);

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_CanFreeze();

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_Freeze(uint rootPid);

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_Thaw();

        [DllImport("bgmcap", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BC_SeamStats(out int lastGap, out float lastShift, out int lastReason);

        private void Awake()
        {
            // Read once here. This rate is given to BC_Start and used for every conversion between
            // frames and seconds.
            _sampleRate = AudioSettings.outputSampleRate;
            // 131080 floats hold 65540 stereo frames, the largest need. At rate 4, Mix can serve
            // blocks of up to 16384 frames: 16384 × 4 + 2 = 65538.
            _tmp = new float[131080];
            Instance = this;
        }

        // Starts the control thread when wanted, or when a saved volume still
        // has to be restored.
        internal void SetWanted(bool on)
        {
            _wanted = on;
            // The thread is also started when a state file exists, so that a volume left silenced
            // by an unclean exit is restored even when the music is off. A thread that has
            // decided to end (_run cleared under the lock) is waited for and replaced.
            lock (this)
                if (_thread == null || !_thread.IsAlive || !_run)
                    if (on || File.Exists(StatePath))
                    {
                        // Waits for the old loop, including its finally Detach, so two loops never
                        // drive the native capture at once.
                        if (_thread != null) _thread.Join();
                        _run = true;
                        _thread = new Thread(ControlLoop);
                        _thread.IsBackground = true;
                        _thread.Start();
                    }
        }

        internal void Shutdown()
        {
            // Clearing _run ends the loop at its next check. Its finally then restores the volume,
            // which the join waits up to 3 s for.
            _wanted = false;
            _run = false;
            Thread t = _thread;
            if (t != null) t.Join(3000);
            _thread = null;
        }

        private void Update()
        {
            if (!_wanted) return;
            if (_tap != null && _tap.isActiveAndEnabled) return;
            // Unscaled time, so the search for a listener goes on while the game's time scale is
            // 0.
            if (Time.unscaledTime < _nextFind) return;
            _nextFind = Time.unscaledTime + 0.5f;
            // The first active listener wins. OnAudioFilterRead on the listener's object receives
            // the game's final mix.
            foreach (AudioListener l in FindObjectsOfType<AudioListener>())
                if (l.isActiveAndEnabled)
                {
                    _tap = l.GetComponent<MusicTap>();
                    if (_tap == null) _tap = l.gameObject.AddComponent<MusicTap>();
                    ListenerName = l.gameObject.name;
                    return;
                }
            ListenerName = "none";
        }

        private void OnApplicationQuit() { Shutdown(); }
        private void OnDestroy() { Shutdown(); }

        private void ControlLoop()
        {
            try
            {
                float v;
                // A file left by an earlier run supplies the volume to restore, even before the
                // player is found.
                if (File.Exists(StatePath) && TryReadState(out v))
                {
                    _orig = v;
                    _haveOrig = true;
                }
                // Starting 100 s in the past makes the first pass search for the player, and check
                // its volume, at once.
                int findAt = Environment.TickCount - 100000;
                int silenceAt = findAt;
                while (_run)
                {
                    int t = Environment.TickCount;
                    if (t - findAt >= 2000)
                    {
                        findAt = t;
                        uint root = BC_FindRoot(Exe);
                        if (root != _pid)
                        {
                            // The root changed, so capture is stopped but nothing is restored;
                            // _orig and the state file are kept for the next root.
                            if (_pid != 0) Detach(false);
                            _pid = root;
                            if (_pid != 0 && _wanted && Log != null) Log.LogInfo("[AmbientMuter] Spotify found.");
                        }
                        if (!_wanted)
                        {
                            if (_pid != 0) Detach(true);
                            // Once not wanted and no saved volume is left to restore, the thread
                            // ends, unless SetWanted wanted it again meanwhile.
                            if (!_haveOrig)
                                lock (this)
                                    if (!_wanted) { _run = false; break; }
                        }
                    }
                    if (_wanted && _pid != 0)
                    {
                        if (!_started)
                            StartCapture();
                        int s = BC_State();
                        // A negative state is logged once, and a positive state allows the volume
                        // check; for zero, neither is done.
                        if (s < 0)
                            ReportFailure();
                        else if (s > 0)
                        {
                            // Spotify's volume is re-checked every second, or at once after a leak.
                            if (_resilence || t - silenceAt >= 1000)
                            {
                                silenceAt = t;
                                _resilence = false;
                                Silence();
                            }
                        }
                        // Both wait until Silence has set _live, so the backlog is not managed
                        // before the volume is held.
                        if (_live) Backlog();
                        if (_live) Status(t);
                    }
                    Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[AmbientMuter] Spotify music stopped: " + ex.Message);
            }
            finally
            {
                // Also reached after an exception. _run stays true then, but the thread is dead,
                // so SetWanted can start a new one.
                try { if (_pid != 0) Detach(true); } catch { }
            }
        }

        private void StartCapture()
        {
            _primed = false;
            _frac = 0;
            _started = BC_Start(_pid, _sampleRate, 10) >= 0;
        }

        private void ReportFailure()
        {
            if (_failLogged) return;
            _failLogged = true;
            if (Log != null)
                Log.LogWarning("[AmbientMuter] Spotify music unavailable: audio capture failed (0x"
                    + BC_Error().ToString("X8") + "). Needs Windows 10 version 2004 or newer.");
        }

        private void Silence()
        {
            float prev;
            int r = BC_EnsureVolume(_pid, SilentVolume, out prev);
            // A negative result leaves _live as it was and sets no discard window; the next pass
            // tries again.
            if (r < 0) return;
            if (r > 0)
            {
                _discardUntil = Environment.TickCount + RampDiscardMs;
                // Only the first change records the level. A later change must not overwrite the
                // original with a level already near silence.
                if (!_haveOrig)
                {
                    _orig = prev;
                    _haveOrig = true;
                    WriteState(_orig);
                }
            }
            _live = true;
        }

        private bool Holding { get { return _frozen || _wePaused; } }

        // Keeps the captured backlog in range: above PauseAboveSec Spotify is
        // held (or paused), below ResumeBelowSec it is released, and anything
        // above DropAboveSec is trimmed.
        private void Backlog()
        {
            // For example, 120000 available frames at 48000 Hz is 2.5 s, above PauseAboveSec.
            float buffered = (float)(BC_Available() / (double)_sampleRate);
            bool live = BC_MsSinceSound() < 500;
            // The game has pulled audio recently.
            bool pulling = _calls > 0 && Environment.TickCount - _lastPull < 500;
            if (_canFreeze < 0)
            {
                _canFreeze = BC_CanFreeze();
                if (Log != null) Log.LogInfo(_canFreeze > 0
                    ? "[AmbientMuter] Spotify music: seamless mode (Spotify is held, not paused)."
                    : "[AmbientMuter] Spotify music: Windows 10 mode (Spotify is paused and resumed; fades can be heard).");
            }
            // The player is held only while it makes sound and the game pulls; otherwise the hold
            // would have nothing to drain it.
            if (!Holding && live && pulling && buffered > PauseAboveSec)
            {
                // Only a positive result sets the flags; on failure, the next pass tries again.
                if ((_canFreeze > 0 ? BC_Freeze(_pid) : BC_Media(_pid, CmdPause)) > 0)
                {
                    if (_canFreeze > 0) _frozen = true; else _wePaused = true;
                    _pausedAt = _frozenAt = Environment.TickCount;
                    _pausedBuffered = buffered;
                }
            }
            else if (Holding)
            {
                // Released when the backlog is low, the game stopped pulling,
                // or the backlog is not draining.
                if (buffered < ResumeBelowSec || !pulling || NotDraining(buffered))
                {
                    // A freeze is kept at least MinFrozenMs while the game pulls.
                    if (_frozen && pulling && Environment.TickCount - _frozenAt < MinFrozenMs)
                        return;
                    // Before releasing, the backlog is cut to ResumeBelowSec: at 1.4 s, 0.4 s of
                    // frames is dropped and 48000 frames remain at 48000 Hz.
                    if (buffered > ResumeBelowSec)
                        BC_Consume(BC_Available() - (int)(ResumeBelowSec * _sampleRate));
                    Release();
                }
            }
            // The trim goes down to ResumeBelowSec, not to DropAboveSec. At 3.5 s and 48000 Hz,
            // 168000 − 48000 = 120000 frames are dropped, leaving 1 s.
            if (!Holding && buffered > DropAboveSec)
                BC_Consume(BC_Available() - (int)(ResumeBelowSec * _sampleRate));
            LogSeams();
        }

        private void Release()
        {
            if (_frozen)
            {
                BC_Thaw();
                _frozen = false;
            }
            if (_wePaused)
            {
                BC_Media(_pid, CmdPlay);
                _wePaused = false;
            }
        }

        private void LogSeams()
        {
            int gap, reason;
            float shift;
            int n = BC_SeamStats(out gap, out shift, out reason);
            // n counts the joins; a line is logged only when it changed since the last call.
            if (n == _seamsLogged || Log == null) return;
            _seamsLogged = n;
            // By SeamNames, reasons 1, 3 and 4 are "repaired (searched)", "kept (low buffer)" and
            // "kept (timeout)". They are always logged; the rest only with Verbose.
            if (!(reason == 1 || reason == 3 || reason == 4) && !Verbose) return;
            Log.LogInfo("[AmbientMuter] Spotify music: join " + n + " " + SeamNames[reason < 0 || reason >= SeamNames.Length ? 0 : reason]
                + ", gap " + gap + ", shift " + shift.ToString("0.00", CultureInfo.InvariantCulture) + " frames.");
        }

        // While held, the backlog should drain; if it has not dropped for 3 s,
        // the hold is given up.
        private bool NotDraining(float buffered)
        {
            // At this Rate, Mix reads nothing, so the backlog cannot drain. The baseline restarts,
            // so a stopped track is not taken for a stuck one.
            if (Rate <= 0.001f)
            {
                _pausedAt = Environment.TickCount;
                _pausedBuffered = buffered;
                return false;
            }
            // Only a drop of more than 0.05 s counts as progress, and each one restarts the 3 s
            // window. For example, a hold at 2.10 s must reach 2.04 s in time.
            if (buffered < _pausedBuffered - 0.05f)
            {
                _pausedAt = Environment.TickCount;
                _pausedBuffered = buffered;
                return false;
            }
            if (Environment.TickCount - _pausedAt < 3000) return false;
            if (Log != null && Verbose)
                Log.LogInfo("[AmbientMuter] Spotify music: backlog stuck at "
                    + buffered.ToString("0.00") + " s, resuming Spotify.");
            return true;
        }

        // Every 5 s: warns once if the game is not pulling audio; with Verbose,
        // logs the state and resets the peaks.
        private void Status(int now)
        {
            if (Log == null || now - _lastStatus < 5000) return;
            _lastStatus = now;
            // This warning is given once for the life of the component; _deafWarned is never
            // reset.
            if (!(_calls > 0 && now - _lastPull < 500) && !_deafWarned)
            {
                _deafWarned = true;
                Log.LogWarning("[AmbientMuter] Spotify music: the game is not pulling audio from the player (calls " + _calls + ").");
            }
            if (!Verbose) return;
            int exit = _exit;
            Log.LogInfo("[AmbientMuter] Spotify music: calls " + _calls + ", last "
                + ExitNames[exit < 0 || exit >= ExitNames.Length ? ExitOff : exit]
                + ", buffered " + ((float)BC_Available() / _sampleRate).ToString("0.00") + " s, held "
                + (_frozen ? "frozen" : _wePaused ? "paused" : "no") + ", ms since sound "
                + BC_MsSinceSound() + ", listener " + ListenerName + ", game peak " + Db(GamePeak) + ", music peak "
                + Db(MusicPeak) + ", duck " + Db(DuckDeepest));
            // The peaks and DuckDeepest restart here, so each verbose line shows the extremes of
            // the last 5 s.
            GamePeak = MusicPeak = 0f;
            DuckDeepest = 1f;
        }

        private static string Db(float v)
        {
            // For example, 0.5 gives 20 × log10(0.5) = −6.0 dB; zero or tiny values give −120 dB
            // instead of negative infinity.
            float g = v <= 0.000001f ? -120f : (float)(20.0 * Math.Log10(v));
            return g.ToString("0.0", CultureInfo.InvariantCulture) + " dB";
        }

        private void Detach(bool restore)
        {
            // _live is cleared first, so Mix stops reading before the capture is stopped.
            _live = false;
            if (_frozen)
            {
                BC_Thaw();
                _frozen = false;
            }
            if (_started)
            {
                BC_Stop();
                _started = false;
            }
            if (restore && _pid != 0)
            {
                if (_wePaused) BC_Media(_pid, CmdPlay);
                float prev;
                // Only a successful restore clears _haveOrig and deletes the state file. On
                // failure, the loop keeps the saved volume and tries again later.
                if (_haveOrig && BC_SetVolume(_pid, _orig, out prev) > 0)
                {
                    _haveOrig = false;
                    try { File.Delete(StatePath); }
                    catch { }
                }
            }
            _wePaused = false;
            _failLogged = false;
        }

        private bool TryReadState(out float v)
        {
            v = 1f;
            try
            {
                string s = File.ReadAllText(StatePath).Trim();
                v = float.Parse(s, CultureInfo.InvariantCulture);
                // The value is replaced by 1 if it is out of range. A saved 0.0001, the silenced
                // level, becomes 1 but still counts as read.
                if (v <= 0.0002f || v > 1f) v = 1f;
                return true;
            }
            catch { return false; }
        }

        private void WriteState(float v)
        {
            // "R" writes a round-trip form, so TryReadState reads back the exact float.
            try { File.WriteAllText(StatePath, v.ToString("R", CultureInfo.InvariantCulture)); }
            catch { }
        }

        // Called by MusicTap on the audio thread: adds the captured track,
        // resampled by Rate, to the buffer Unity is about to play.
        internal void Mix(float[] data, int channels)
        {
            // Counted before any early exit, so the control thread sees the game pulling even
            // while nothing is mixed.
            _calls++;
            _lastPull = Environment.TickCount;
            if (!_live)
            {
                _primed = false;
                _exit = ExitOff;
                return;
            }
            // Right after the volume was forced, what was captured before it took is dropped.
            if (Environment.TickCount - _discardUntil < 0)
            {
                BC_Consume(BC_Available());
                _primed = false;
                _exit = ExitDiscard;
                return;
            }
            float rate = Rate;
            // Nothing is read or consumed while Rate is near zero, so the backlog stays where it
            // is.
            if (rate <= 0.001f)
            {
                _exit = ExitHold;
                return;
            }
            if (rate > MaxStep) rate = MaxStep;
            int outFrames = data.Length / channels;
            // For example, with _frac 0.3, 1024 output frames and rate 1.5: (int)(0.3 + 1536) + 2
            // = 1538. The +2 covers the k+1 frame that the interpolation reads.
            int need = (int)(_frac + outFrames * rate) + 2;
            if (need * 2 > _tmp.Length)
            {
                _exit = ExitBig;
                return;
            }
            int have = BC_Available();
            if (!_primed)
            {
                // At 48000 Hz with need 1538, the first play waits for 1538 + 4800 = 6338 frames.
                if (have < need + (int)(PrimeSec * _sampleRate))
                {
                    _exit = ExitPrime;
                    return;
                }
                _primed = true;
            }
            if (have < need)
            {
                _primed = false;
                _exit = ExitUnderrun;
                return;
            }
            // BC_Peek copies frames without consuming them; only frames actually used are consumed
            // after mixing.
            if (BC_Peek(_tmp, 0, need) < need)
            {
                _primed = false;
                _exit = ExitUnderrun;
                return;
            }
            // Every raw sample is checked before any gain. A leak drops everything captured, which
            // would otherwise play at 10000 times its level.
            for (int i = 0; i < need * 2; i++)
            {
                float x = _tmp[i];
                if (x > LeakLevel || x < -LeakLevel)
                {
                    _resilence = true;
                    BC_Consume(have);
                    _primed = false;
                    _exit = ExitLeak;
                    return;
                }
            }
            float g = Gain * Volume;
            float dStart = _duck;
            // Duck measures the game buffer before music is added. The duck then ramps linearly
            // from the last value to the new one across this block.
            float dStep = (Duck(data, need, g, outFrames) - dStart) / outFrames;
            double pos = _frac;
            for (int i = 0; i < outFrames; i++)
            {
                // k is the whole frame and fr the fraction. At pos 2.25, left is _tmp[4] +
                // (_tmp[6] − _tmp[4]) × 0.25.
                int k = (int)pos;
                float fr = (float)(pos - k);
                int p = k * 2;
                float dk = g * (dStart + dStep * (i + 1));
                float l = (_tmp[p] + (_tmp[p + 2] - _tmp[p]) * fr) * dk;
                float r = (_tmp[p + 1] + (_tmp[p + 3] - _tmp[p + 1]) * fr) * dk;
                // The clamp applies to the music alone, after gain and ducking, before it is added
                // to the game's sample.
                if (l > 1f) l = 1f; else if (l < -1f) l = -1f;
                if (r > 1f) r = 1f; else if (r < -1f) r = -1f;
                int o = i * channels;
                // Mono gets the average of left and right. With more than two channels, only the
                // first two receive music.
                if (channels == 1)
                    data[o] += 0.5f * (l + r);
                else
                {
                    data[o] += l;
                    data[o + 1] += r;
                }
                pos += rate;
            }
            // For example, pos 0.3 + 1024 × 1.5 = 1536.3: 1536 frames are consumed, and 0.3
            // carries to the next call.
            int used = (int)pos;
            _frac = pos - used;
            BC_Consume(used);
            _exit = ExitPlay;
        }

        private float Duck(float[] data, int need, float g, int frames)
        {
            // The block length in seconds: 1024 frames at 48000 Hz is about 0.0213 s.
            float dt = frames / (float)_sampleRate;
            double sum = 0;
            for (int i = 0; i < data.Length; i++) sum += data[i] * (double)data[i];
            float game = (float)Math.Sqrt(sum / data.Length);
            double musicSum = 0;
            for (int i = 0; i < need * 2; i++) musicSum += _tmp[i] * (double)_tmp[i];
            // The music level is measured after gain and Volume but before ducking, so the duck
            // does not chase its own output.
            float music = (float)Math.Sqrt(musicSum / (need * 2)) * g;
            // The game envelope follows any rise at once. It then holds for GameHold seconds
            // before falling with a 50 ms time constant.
            if (game >= _gameEnv) { _gameEnv = game; _gameHeld = 0; }
            else if ((_gameHeld += dt) > GameHold) _gameEnv *= (float)Math.Exp(-dt / GameFall);
            _musicEnv = music > _musicEnv ? music : _musicEnv * (float)Math.Exp(-dt / MusicRelease);
            if (game > GamePeak) GamePeak = game;
            if (music > MusicPeak) MusicPeak = music;
            float target = 1f;
            if (DuckOn && _gameEnv > DuckGameMin && _musicEnv > DuckMusicMin)
            {
                // For example, game 0.4 and music 0.5 give 0.4 × 0.5 / 0.5 = 0.4. That puts the
                // music 6 dB under the game.
                target = _gameEnv * DuckMargin / _musicEnv;
                // With DuckMaxDb 10, the floor is 10^(−0.5), about 0.316, so game 0.2 against
                // music 0.8 (0.125) is raised to 0.316.
                float floor = (float)Math.Pow(10.0, -DuckMaxDb / 20.0);
                if (target < floor) target = floor;
                if (target > 1f) target = 1f;
            }
            // Ducking goes down at once and comes back up with a 400 ms time constant: about 5% of
            // the gap per 1024-frame block at 48000 Hz.
            _duck = target < _duck ? target : _duck + (target - _duck) * (1f - (float)Math.Exp(-dt / DuckRelease));
            if (_duck < DuckDeepest) DuckDeepest = _duck;
            return _duck;
        }
    }

    internal sealed class MusicTap : MonoBehaviour
    {
        /// <summary>
        /// Runs on Unity's audio thread for the listener's object. It hands the mix to the current
        /// SpotifyMusic, or leaves it untouched when none exists.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            SpotifyMusic s = SpotifyMusic.Instance;
            if (s != null) s.Mix(data, channels);
        }
    }
}
