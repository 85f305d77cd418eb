/*
 * Plays a randomly chosen replacement music track while a level's exit scan is open, then fades it
 * out once that scan is solved. Game hooks call Open, PuzzleChanged, Closed and NoteGameState,
 * while Tick(now) drives playback through the ledger phases Idle, Starting, Playing, Fading and
 * Done. Native music is taken over through EvacuationMusicTakeover only after the new source is
 * confirmed playing, and every Stop releases that takeover, optionally replaying the native
 * events. All state is static and tied to one owned exit puzzle, identified by its native pointer.
 * Reset clears it when a level starts, and when one ends unless a fade is being preserved.
 */
using System;
using System.IO;
using ChainedPuzzles;
using GameData;
using Il2CppInterop.Runtime;
using LevelGeneration;
using UnityEngine;

namespace SelroTra.ReviveVoice;

internal static class EvacuationCue
{
    private static readonly EvacuationCueLedger Ledger = new();
    private static readonly EvacuationTrackLibrary Tracks = new();
    private static ChainedPuzzleInstance? _puzzle;
    private static AudioSource? _source;
    private static AudioClip? _clip;
    private static string? _trackName;
    /// <summary>
    /// _exitSolved stays set after completion or after an unsolved close, so later Open calls are
    /// ignored until Reset. _lastGate holds the previous GateOpen value, so Tick reacts only to
    /// changes.
    /// </summary>
    private static bool _exitOpen,_exitSolved,_startAttempted,_lastGate,_inLevel;
    private static double _nextProbe;
    /// <summary>
    /// _ignoredOpenReasons is a bitmask of reasons already logged, so each ignore reason is logged
    /// once per Reset.
    /// </summary>
    private static int _probesLeft,_ignoredOpenReasons;

    /// <summary>
    /// Counts as enabled when the config entry is absent.
    /// </summary>
    internal static bool GateOpen => AudioRuntime.GameEnabled &&
        (Plugin.EvacuationEnabled?.Value ?? true);

    internal static bool IsPlaying
    {
        get
        {
            try
            {
                // Reads of Unity objects can throw once those objects are destroyed, so any
                // failure counts as not playing.
                return _source != null && _source.isPlaying && !AudioClipLifetime.IsLost(_clip);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The game state is sampled first, so a level change seen here is applied before the checks.
    /// The checks then run in order, and the first one that fails logs and returns.
    /// </summary>
    internal static void Open(ChainedPuzzleInstance? puzzle, string origin)
    {
        var inLevel = GameStateManager.CurrentStateName == eGameStateName.InLevel;
        if (inLevel != _inLevel) NoteGameState(_inLevel, inLevel);
        var pointer = PointerOf(puzzle);
        if (!inLevel) { LogIgnoredOpen(1, "not-in-level", origin, pointer); return; }
        if (pointer is 0) { LogIgnoredOpen(2, "no-puzzle", origin, pointer); return; }
        // puzzle is non-null here because a null puzzle gives pointer 0, which was rejected above.
        if (puzzle!.IsCheckpointScanner) { LogIgnoredOpen(4, "checkpoint", origin, pointer); return; }
        if (_exitSolved) { LogIgnoredOpen(8, "already-completed", origin, pointer); return; }
        if (_exitOpen && !OwnsPuzzle(puzzle)) { LogIgnoredOpen(16, "different-exit", origin, pointer); return; }
        // A repeated Open for the same owned puzzle skips this block and only retries TryStart,
        // which refuses once a start has been attempted.
        if (!_exitOpen)
        {
            _puzzle = puzzle;
            _exitOpen = true;
            _startAttempted = false;
            Ledger.Reset();
            SafeLog.Info($"[EVAC] extraction opened; source={origin}; enabled={GateOpen}; puzzle={PointerOf(puzzle)}; t={Time.realtimeSinceStartup:0.000}.");
        }
        Plugin.EnsureHost();
        TryStart();
    }

    /// <summary>
    /// Example: the flags 1, 2, 4, 8 and 16 are separate bits. After "no-puzzle" (2) and
    /// "checkpoint" (4) are logged the mask is 6, and both reasons are suppressed from then on.
    /// </summary>
    private static void LogIgnoredOpen(int flag, string reason, string origin, long puzzle)
    {
        if ((_ignoredOpenReasons & flag) is not 0) return;
        _ignoredOpenReasons |= flag;
        SafeLog.Info($"[EVAC] exit open ignored; reason={reason}; source={origin}; puzzle={puzzle}; t={Time.realtimeSinceStartup:0.000}.");
    }

    internal static void PuzzleChanged(
        ChainedPuzzleInstance? puzzle,
        pChainedPuzzleState state,
        bool isMaster)
    {
        // Only the owned exit puzzle counts. State changes of any other puzzle, checkpoints
        // included, are ignored.
        if (!OwnsPuzzle(puzzle)) return;
        if (state.isSolved || state.status == eChainedPuzzleStatus.Solved)
            ScanSolved($"owned-puzzle-state; master={isMaster}");
    }

    /// <summary>
    /// A null puzzle is passed as a checkpoint, so it is never owned. An unset owner pointer of 0
    /// never matches either.
    /// </summary>
    private static bool OwnsPuzzle(ChainedPuzzleInstance? puzzle) =>
        EvacuationCuePolicy.IsOwnedPuzzle(PointerOf(_puzzle), PointerOf(puzzle), puzzle == null || puzzle.IsCheckpointScanner);

    /// <summary>
    /// Acts once per opened exit. If music is playing, the ledger starts the fade. If music is
    /// still starting, completion is held until playback is confirmed. With no music in either
    /// phase, the cue just stops and lets native music replay.
    /// </summary>
    internal static void ScanSolved(string reason)
    {
        if (!_exitOpen || _exitSolved) return;
        _exitSolved = true;
        var now = Time.realtimeSinceStartup;
        // The fade length defaults to 6 seconds, and the ledger clamps it to 0..30.
        if (Ledger.ScanSolved(now, Plugin.EvacuationFadeSeconds?.Value ?? 6f))
        {
            LogFade(reason, now);
        }
        else if (Ledger.CompletionPending)
        {
            SafeLog.Info($"[EVAC] extraction scan completed; action=wait-for-playback; reason={reason}; t={now:0.000}.");
        }
        else
        {
            Stop("scan-completed-without-source", replayVanilla: true);
        }
    }

    private static void LogFade(string reason, double now)
    {
        SafeLog.Info($"[EVAC] extraction scan completed; action=fade; seconds={Ledger.FadeSeconds:0.00}; reason={reason}; t={now:0.000}.");
    }

    /// <summary>
    /// puzzle is non-null once OwnsPuzzle returns true. An exit closed while unsolved stops the
    /// music and is marked solved, so it cannot reopen before Reset.
    /// </summary>
    internal static void Closed(ChainedPuzzleInstance? puzzle)
    {
        if (!OwnsPuzzle(puzzle)) return;
        if (_exitSolved)
        {
            _exitOpen = false;
            return;
        }
        if (puzzle!.IsSolved) ScanSolved("owned-exit-deactivated-solved");
        else { Stop("owned-exit-deactivated-unsolved", replayVanilla: true); _exitSolved = true; }
        _exitOpen = false;
    }

    /// <summary>
    /// Any exception stops playback and replays native music, so a fault does not leave the
    /// replacement running.
    /// </summary>
    internal static void Tick(double now)
    {
        try
        {
            var inLevel = GameStateManager.CurrentStateName == eGameStateName.InLevel;
            if (inLevel != _inLevel) NoteGameState(_inLevel, inLevel);
            // Outside a level the cue normally resets. A fade that is running or pending at
            // extraction success or level completion is allowed to continue. Native music is
            // replayed only at those success stages.
            if (!inLevel)
            {
                var successStage = IsSuccessStage();
                if (!EvacuationCuePolicy.PreserveFade(Ledger.Phase, successStage, Ledger.CompletionPending))
                {
                    if (_exitOpen || _puzzle != null ||
                        Ledger.Phase is EvacuationPhase.Starting or EvacuationPhase.Playing or EvacuationPhase.Fading)
                        Reset("outside-level", replayVanilla: successStage);
                    return;
                }
            }
            var gate = GateOpen;
            // When the gate reopens inside an open, unsolved exit, the ledger and the attempt flag
            // are cleared so TryStart can try again.
            if (gate != _lastGate)
            {
                _lastGate = gate;
                if (!gate) Stop("feature-disabled", replayVanilla: true);
                else if (inLevel && _exitOpen && !_exitSolved)
                {
                    Ledger.Reset();
                    _startAttempted = false;
                }
            }
            if (!gate) return;
            // Polling IsSolved is a further path to completion besides PuzzleChanged and Closed.
            if (_exitOpen && !_exitSolved && _puzzle != null && _puzzle.IsSolved) ScanSolved("owned-is-solved-poll");
            if (inLevel && Ledger.Phase is EvacuationPhase.Idle) TryStart();
            // Starting waits for the source to report playing. StartExpired gives up after one
            // second, or at once if the clock is not finite or moves backward.
            if (Ledger.Phase is EvacuationPhase.Starting)
            {
                if (IsPlaying) ConfirmPlayback(now);
                else if (Ledger.StartExpired(now))
                {
                    SafeLog.Warning($"[EVAC] music start timed out; native music kept; file={_trackName}; t={now:0.000}.");
                    Stop("start-timeout", replayVanilla: true);
                }
                return;
            }
            if (Ledger.Phase is not EvacuationPhase.Playing and not EvacuationPhase.Fading) return;
            // A source that stopped, or whose clip was lost, ends the cue so a takeover is not
            // left silent.
            if (!IsPlaying) { Stop("source-lost", replayVanilla: true); return; }
            if (Ledger.Phase is EvacuationPhase.Fading)
            {
                // Example: with volume 0.5, a 6 s fade and 1.5 s elapsed, the gain is 0.75 and the
                // volume 0.375. At 6 s the gain reaches 0 and the cue stops.
                var gain = Ledger.GainAt(now);
                _source!.volume = Mathf.Clamp01(Plugin.EvacuationVolume?.Value ?? .5f) * gain;
                if (gain <= 0) Stop("fade-complete", replayVanilla: true);
            }
            else _source!.volume = Mathf.Clamp01(Plugin.EvacuationVolume?.Value ?? .5f);
            // Logs up to two probes after playback is confirmed, the first 0.5 s later and the
            // next one second after that.
            if (_probesLeft > 0 && now >= _nextProbe && IsPlaying)
            {
                _probesLeft--;
                _nextProbe = now + 1;
                SafeLog.Info($"[EVAC] playback probe; file={_trackName}; position={_source!.time:0.000}; playing={_source.isPlaying}; volume={_source.volume:0.00}; listenerPaused={AudioListener.pause}; t={now:0.000}.");
            }
        }
        catch (Exception exception)
        {
            SafeLog.Warning($"[EVAC] playback tick failed; error={exception.GetType().Name}: {exception.Message}.");
            Stop("tick-failed", replayVanilla: true);
        }
    }

    /// <summary>
    /// Loads a random track, starts a looping source and moves the ledger to Starting; native music
    /// is left alone here. Any failure goes through Stop, so the source and clip are destroyed and
    /// the ledger ends in Done.
    /// </summary>
    private static void TryStart()
    {
        if (!EvacuationCuePolicy.CanStart(
                _inLevel,
                GateOpen,
                _exitOpen,
                _exitSolved,
                _startAttempted,
                Ledger.Phase)) return;
        _startAttempted = true;
        // Records the gate as open, so the next Tick sees no change and does not reset the ledger
        // in the middle of this start.
        _lastGate = true;
        try
        {
            if (!Tracks.TryLoadRandom(
                    Plugin.EvacuationDirectory?.Value ?? "Audio/Evacuation",
                    out _clip,
                    out var file))
            {
                SafeLog.Warning("[EVAC] no playable music; native music kept.");
                // Done rather than Idle, so Tick stops calling TryStart until something resets the
                // ledger.
                Ledger.Stop();
                return;
            }
            _trackName = Path.GetFileName(file);
            _source = AudioRuntime.CreateSourceForCue(_clip, Plugin.EvacuationVolume?.Value ?? .5f);
            if (_source == null) throw new InvalidOperationException("source-unavailable");
            _source.loop = true;
            _source.Play();
            // Play is requested before the ledger changes, so a refused transition throws and the
            // catch tears down the started source.
            if (!Ledger.TryStart(Time.realtimeSinceStartup))
                throw new InvalidOperationException("start-state-invalid");
            SafeLog.Info($"[EVAC] music start requested; file={_trackName}; native=kept-until-confirmed; t={Time.realtimeSinceStartup:0.000}.");
        }
        catch (Exception exception)
        {
            SafeLog.Warning($"[EVAC] music start failed; native music kept; error={exception.GetType().Name}: {exception.Message}.");
            Stop("start-failed", replayVanilla: true);
        }
    }

    /// <summary>
    /// Native music is taken over only after the ledger accepts the confirmation. If the takeover
    /// can't be armed, the replacement is stopped and native music keeps playing alone.
    /// </summary>
    private static void ConfirmPlayback(double now)
    {
        if (!Ledger.ConfirmStart(now, IsPlaying)) return;
        if (!EvacuationMusicTakeover.Arm())
        {
            SafeLog.Warning("[EVAC] native music takeover unavailable; replacement stopped; native music kept.");
            Stop("native-takeover-unavailable", replayVanilla: true);
            return;
        }
        _nextProbe = now + .5;
        _probesLeft = 2;
        SafeLog.Info($"[EVAC] music started; file={_trackName}; duration={_clip!.length:0.00}; loop=true; volume={_source!.volume:0.00}; spatialBlend=0; t={now:0.000}.");
        // A completion that arrived during Starting turns straight into Fading on confirmation, so
        // that fade is logged here.
        if (Ledger.Phase is EvacuationPhase.Fading) LogFade("owned-completion-during-start", now);
    }

    /// <summary>
    /// Entering a level resets everything. On leaving, a solved owned exit at a success stage is
    /// completed first so its fade can be preserved. A preserved fade keeps the ledger but drops
    /// the puzzle and the exit flag.
    /// </summary>
    internal static void NoteGameState(bool wasInLevel, bool isInLevel)
    {
        _inLevel = isInLevel;
        if (wasInLevel == isInLevel) return;
        if (isInLevel) { Reset("new-level"); return; }
        if (_exitOpen && !_exitSolved && IsSuccessStage() && _puzzle != null && _puzzle.IsSolved)
            ScanSolved("owned-solved-at-success-transition");
        var successStage = IsSuccessStage();
        if (EvacuationCuePolicy.PreserveFade(Ledger.Phase, successStage, Ledger.CompletionPending))
        {
            _puzzle = null;
            _exitOpen = false;
            return;
        }
        Reset("level-ended", replayVanilla: successStage);
    }

    private static bool IsSuccessStage() =>
        GameStateManager.CurrentStateName == eGameStateName.ExtractionSuccess ||
        GameStateManager.CurrentStateName == eGameStateName.LevelCompleted;

    internal static void Stop(string reason, bool replayVanilla)
    {
        // This is read before teardown, so the stop is logged only when something existed. The
        // position stays -1 when no source was present.
        var hadSource = _source != null || _clip != null || EvacuationMusicTakeover.Armed;
        var position = -1f;
        try
        {
            if (_source != null)
            {
                position = _source.time;
                _source.Stop();
                UnityEngine.Object.Destroy(_source);
            }
        }
        catch
        {
        }
        _source = null;
        // Destroy failures are swallowed, so the fields are always cleared and the takeover is
        // always released.
        try
        {
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
        }
        catch
        {
        }
        _clip = null;
        _probesLeft = 0;
        // Leaves the ledger in Done, which blocks TryStart until the ledger is reset.
        Ledger.Stop();
        EvacuationMusicTakeover.Release(replayVanilla, reason);
        if (hadSource)
            SafeLog.Info($"[EVAC] music stopped; reason={reason}; position={position:0.000}; t={Time.realtimeSinceStartup:0.000}.");
    }

    /// <summary>
    /// Unlike Stop, Reset also forgets the owned puzzle and flags, re-enables ignore logging and
    /// returns the ledger to Idle. Replay is off by default.
    /// </summary>
    internal static void Reset(string reason, bool replayVanilla = false)
    {
        Stop(reason, replayVanilla);
        _puzzle = null;
        _exitOpen = _exitSolved = _startAttempted = false;
        _ignoredOpenReasons = 0;
        Ledger.Reset();
    }

    internal static bool IsPlayingClip(AudioClip? clip)
    {
        try
        {
            // True only for the exact clip this cue loaded, and only while it is still playing.
            return clip != null && _clip != null && clip == _clip && IsPlaying;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 0 stands for no puzzle, both for null and when reading the native pointer throws.
    /// </summary>
    private static long PointerOf(ChainedPuzzleInstance? puzzle)
    {
        try { return puzzle == null ? 0 : puzzle.Pointer.ToInt64(); } catch { return 0; }
    }
}
