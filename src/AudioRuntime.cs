/*
 * Plays voice cues for rescues, downed players, fall landings and friendly fire, each on an
 * AudioSource added to one persistent hidden host object. Rescue, downed and fall sources live in
 * per-cue dictionaries keyed by target id. Friendly-fire lines sit in a list so several can
 * overlap. The entry points ask ledgers and gate policies whether to act, then start a new source,
 * keep the current one or only record state. Tick drives the time-based work each frame: it
 * expires attempts, runs deferred rescue stops, reaps finished sources and stops everything when
 * the master switch turns off. Shutdown tears down sources, clips and host, and Attach re-arms it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;

namespace SelroTra.ReviveVoice
{
    internal static class AudioRuntime
    {
        /// <summary>
        /// Length of the window after a cancelled rescue release before the deferred stop is
        /// checked. For example, a release at 10.00 s of real time gives a grace deadline of 10.35
        /// s, which FlushGraceWindows compares against the clock.
        /// </summary>
        private const double AttemptGraceSeconds = 0.35;
        /// <summary>
        /// Name given to the hidden GameObject that every source created by CreateSource is
        /// attached to.
        /// </summary>
        private const string SourceHostName = "SelroTra.ReviveVoice.AudioSources";
        /// <summary>
        /// SampleLate compares these elapsed marks with each fall and downed source's age. It logs
        /// one diagnostic snapshot per mark per source, tracked by the Sampled05 and Sampled15
        /// flags.
        /// </summary>
        private const double LateSample05Seconds = 0.5;
        private const double LateSample15Seconds = 1.5;

        /// <summary>
        /// Set by Attach. It is only consulted when Plugin.Clips is null, because the Library
        /// property prefers the plugin's clips.
        /// </summary>
        private static AudioClipLibrary _library;
        private static GameObject _sourceHost;
        /// <summary>
        /// Frame number of the last Tick that got past TickFramePolicy. The value -1 means no Tick
        /// has run yet, so the first comparison cannot match a real frame count.
        /// </summary>
        private static int _lastTickFrame = -1;
        /// <summary>
        /// Latches the master-switch stop, so StopEverything runs once each time the game switch
        /// goes off. Tick clears it again when the switch comes back on.
        /// </summary>
        private static bool _masterSwitchStopDone;
        /// <summary>
        /// Set by Shutdown and cleared by Attach, so repeated Shutdown calls do nothing until the
        /// runtime is attached again.
        /// </summary>
        private static bool _shutdownDone;

        /// <summary>
        /// Rescue attempt state per target. The PlaybackCommand in each transition it returns tells
        /// Begin, Release and Complete whether to do anything.
        /// </summary>
        private static readonly RevivePlaybackLedger _ledger = new RevivePlaybackLedger();
        private static readonly DownedPlaybackLedger _downedLedger = new DownedPlaybackLedger();
        /// <summary>
        /// Live sources keyed by target id, one dictionary per cue. A target holds at most one
        /// entry per dictionary, so its rescue and downed cues can play together, which NoteOverlap
        /// reports.
        /// </summary>
        private static readonly Dictionary<ulong, LiveSource> _active = new Dictionary<ulong, LiveSource>();
        private static readonly Dictionary<ulong, LiveSource> _activeDowned = new Dictionary<ulong, LiveSource>();
        private static readonly Dictionary<ulong, LiveSource> _activeFall = new Dictionary<ulong, LiveSource>();
        /// <summary>
        /// Second fall source on its own GameObject placed at the listener. Only one exists at a
        /// time. The next two fields record its target (0 when none) and its expiry time (-1 when
        /// none).
        /// </summary>
        private static GameObject _fallExtraObject;
        private static ulong _fallExtraTarget;
        private static double _fallExtraExpiresAt = -1.0d;
        /// <summary>
        /// Grace deadlines of cancelled rescues, paired with _pendingStops. Entries are dropped
        /// when a new attempt begins, when the target is alive, on completion, on expiry and on a
        /// full stop.
        /// </summary>
        private static readonly Dictionary<ulong, double> _graceDeadlines = new Dictionary<ulong, double>();
        private static readonly RescueStopDeferrals _pendingStops = new RescueStopDeferrals();
        /// <summary>
        /// Reusable buffer that _downedLedger.Expire fills each tick, so the expiry pass needs no
        /// new list per frame.
        /// </summary>
        private static readonly List<ulong> _expiredDownedTargets = new List<ulong>();
        /// <summary>
        /// Separate latches mean a warning tag and an info-log tag with the same text are tracked
        /// independently.
        /// </summary>
        private static readonly OnceLatch _warnedPlayback = new OnceLatch();
        private static readonly OnceLatch _loggedPlayback = new OnceLatch();

        /// <summary>
        /// Chooses friendly-fire clip indices. StopEverything resets it whenever it actually stops
        /// sources.
        /// </summary>
        private static readonly ShuffleBag _friendlyFireBag = new ShuffleBag();
        /// <summary>
        /// Every friendly-fire line still playing. Unlike the keyed dictionaries, any number of
        /// lines may play at once, and ReapFriendlyFire removes them when they finish.
        /// </summary>
        private static readonly List<FireLine> _friendlyFire = new List<FireLine>();
        /// <summary>
        /// Time of the last announcement per slot pair, which AnnounceFriendlyFire checks against
        /// the cooldown.
        /// </summary>
        private static readonly FriendlyFireLedger _friendlyFirePairs = new FriendlyFireLedger();

        /// <summary>
        /// Result of trying to start a cue. Started means a new source is playing. Kept means an
        /// existing unfinished source was left alone. Unavailable means nothing was started.
        /// </summary>
        internal enum SourceStart
        {
            Started,
            Kept,
            Unavailable
        }

        internal static bool CanPlayRescue => CurrentClip(AudioCue.Rescue) != null;
        /// <summary>
        /// Unlike CanPlayRescue, this also needs Plugin.Host and a source host. SourceHost()
        /// creates the host object when it is missing, so reading this property can create it.
        /// </summary>
        internal static bool CanPlayDowned => CurrentClip(AudioCue.Downed) != null && Plugin.Host != null && SourceHost() != null;

        /// <summary>
        /// True only while the fall gate is open and the target's fall source has not finished by
        /// the rules in IsFinished.
        /// </summary>
        internal static bool IsFallSourceLive(ulong target) =>
            FallGateOpen && _activeFall.TryGetValue(target, out var s) && !IsFinished(s, Clock());

        internal static bool CanPlayFall => CurrentClip(AudioCue.Fall) != null && Plugin.Host != null && SourceHost() != null;
        internal static bool CanPlayFriendlyFire => Library?.FriendlyFire != null && Library.FriendlyFire.HasPlayable;

        /// <summary>
        /// A config entry that is missing counts as enabled. Each cue gate combines this master
        /// switch with its own toggle through AudioGatePolicy.
        /// </summary>
        internal static bool GameEnabled => Plugin.Enabled == null || Plugin.Enabled.Value;
        internal static bool RescueGateOpen => AudioGatePolicy.CanPlay(GameEnabled, Plugin.RescueEnabled == null || Plugin.RescueEnabled.Value);
        internal static bool FallGateOpen => AudioGatePolicy.CanPlay(GameEnabled, Plugin.FallEnabled == null || Plugin.FallEnabled.Value);

        /// <summary>
        /// A null argument keeps the library already attached. Every call re-arms Shutdown, so a
        /// later Shutdown runs its teardown again.
        /// </summary>
        internal static void Attach(AudioClipLibrary library)
        {
            _library = library != null ? library : _library;
            _shutdownDone = false;
        }

        /// <summary>
        /// Plugin.Clips wins whenever it is set, so the library from Attach only serves as a
        /// fallback.
        /// </summary>
        private static AudioClipLibrary Library => Plugin.Clips ?? _library;

        /// <summary>
        /// The ledger transition is taken before the gate check, so the attempt is still recorded
        /// while the rescue cue is disabled. That is the state-only path.
        /// </summary>
        internal static void Begin(ulong target, ulong reviver, string targetName, string reviverName)
        {
            var transition = _ledger.Begin(target, reviver, Clock());
            if (transition.Command == PlaybackCommand.None) return;
            if (!RescueGateOpen)
            {
                LogInfo($"[REVIVE] rescue cue disabled; reviver={reviverName}; target={targetName}; targetLookup={target}; action=state-only; reason=rescue.disabled.");
                return;
            }
            // A new attempt inside the grace window clears the pending stop, so FlushGraceWindows
            // will not cut the audio that this attempt now keeps or restarts.
            _graceDeadlines.Remove(target);
            _pendingStops.TryCancel(target);
            if (transition.Command == PlaybackCommand.Restart)
            {
                LogInfo($"[REVIVE] rescuer changed; reviver={reviverName}; target={targetName}; previousReviver={transition.PreviousReviver}; action=follow-new-attempt.");
            }
            var start = StartSource(target);
            if (start == SourceStart.Started)
            {
                LogInfo($"[REVIVE] started; reviver={reviverName}; target={targetName}; replicated=true; action=play-new-clip.");
            }
            else if (start == SourceStart.Kept)
            {
                LogInfo($"[REVIVE] started; reviver={reviverName}; target={targetName}; replicated=true; action=keep-current-clip; reason=clip-has-priority.");
            }
            else
            {
                LogInfo($"[REVIVE] unavailable; reviver={reviverName}; target={targetName}; action=none; reason=clip-missing.");
                // When the reviver changed but no new source could start, the previous attempt's
                // source is passed to ReleaseSource with a replacement cause. The policies there
                // decide whether it actually stops.
                if (transition.Command == PlaybackCommand.Restart)
                {
                    ReleaseSource(target, _active, AudioReleaseReason.AttemptInterrupted, "REVIVE", RescueInterruptPolicy.FromReplacement());
                }
            }
        }

        internal static void Release(ulong target, ulong reviver, bool targetIsAlive)
        {
            // A live target cancels any deferred stop up front, so an earlier cancellation cannot
            // stop audio after the rescue has succeeded.
            if (targetIsAlive)
            {
                _pendingStops.TryCancel(target);
                _graceDeadlines.Remove(target);
            }
            var transition = _ledger.Release(target, reviver, targetIsAlive);
            if (transition.Command == PlaybackCommand.None) return;
            var cause = RescueInterruptPolicy.FromRelease(targetIsAlive);
            // In the deferred case the audio keeps playing. The grace deadline and the deferral
            // share one timestamp, and FlushGraceWindows later decides whether to stop it. The
            // other branch only logs and stops no source.
            if (RescueInterruptPolicy.ShouldDeferStop(cause))
            {
                var releasedAt = Clock();
                _graceDeadlines[target] = releasedAt + AttemptGraceSeconds;
                _pendingStops.Defer(target, releasedAt);
                LogInfo($"[REVIVE] interrupted; targetLookup={target}; action=defer-stop; reason=cancelled; audio=stop-pending; deferral={AttemptGraceSeconds:0.00}s.");
            }
            else
            {
                LogInfo($"[REVIVE] success; targetLookup={target}; action=attempt-released; reason={RescueInterruptPolicy.Describe(cause)}; audio={RescueAudioState(target)}.");
            }
        }

        internal static void Complete(ulong target)
        {
            // Completion ends the downed cue first. EndDowned only acts when the downed ledger
            // still holds the target.
            EndDowned(target);
            // The deferral age is read before TryCancel and the grace removal, so the log reports
            // the age of the stop being cancelled.
            var deferral = _pendingStops.AgeOf(target, Clock());
            var cancelled = _pendingStops.TryCancel(target);
            var hadGrace = _graceDeadlines.Remove(target);
            var transition = _ledger.Complete(target);
            // Precedence of the log action: a cancelled deferral wins, then a ledger Complete,
            // then whether a grace deadline existed. For example, no deferral, a ledger command
            // other than Complete and a grace entry give attempt-already-released-within-grace.
            var action = cancelled
                ? "late-completion-cancels-stop"
                : transition.Command == PlaybackCommand.Complete
                    ? "attempt-completed"
                    : hadGrace
                        ? "attempt-already-released-within-grace"
                        : "attempt-already-released";
            var cause = RescueInterruptPolicy.FromLateCompletion(hadGrace);
            LogInfo($"[REVIVE] success; targetLookup={target}; action={action}; reason={RescueInterruptPolicy.Describe(cause)}; audio={RescueAudioState(target)}; deferralAge={deferral:0.000}s.");
        }

        /// <summary>
        /// Reports keep only while the target has a rescue source that IsFinished still treats as
        /// playing, and none otherwise.
        /// </summary>
        private static string RescueAudioState(ulong target) =>
            _active.TryGetValue(target, out var live) && !IsFinished(live, Clock()) ? "keep" : "none";

        internal static void BeginDowned(ulong target, string playerName)
        {
            // If TryBegin refuses, the call does nothing. Every failure path below calls
            // _downedLedger.End, so a later call can try again.
            if (!_downedLedger.TryBegin(target, Clock())) return;
            var clip = CurrentClip(AudioCue.Downed);
            if (clip == null)
            {
                _downedLedger.End(target);
                WarnOnce("downed-clip", "Downed voice playback skipped: no downed clip is available.");
                LogInfo($"[DOWNED] unavailable; player={playerName}; targetLookup={target}; action=none; reason=clip-missing.");
                return;
            }
            var now = Clock();
            if (_activeDowned.TryGetValue(target, out var existing))
            {
                // The existing source's finished state goes to ClipStartPolicy. If it is not kept,
                // the old entry is released before the replacement is created.
                if (ClipStartPolicy.ShouldKeepExisting(true, IsFinished(existing, now)))
                {
                    LogInfo($"[DOWNED] started; player={playerName}; targetLookup={target}; replicated=true; action=keep-current-clip; reason=clip-has-priority.");
                    return;
                }
                ReleaseSource(target, _activeDowned, AudioReleaseReason.ClipFinished, "DOWNED", RescueInterruptPolicy.FromStateExit());
            }
            // Declared outside the try so the catch can discard a source that was created but
            // failed later.
            AudioSource source = null;
            try
            {
                source = CreateSource(clip);
                if (source == null)
                {
                    _downedLedger.End(target);
                    LogInfo($"[DOWNED] unavailable; player={playerName}; targetLookup={target}; action=none; reason=source-unavailable.");
                    return;
                }
                source.Play();
                _activeDowned[target] = new LiveSource { Source = source, StartedAt = now };
                NoteOverlap(target, isDowned: true);
                LogSourceReport("downed", source);
                LogInfo($"[DOWNED] started; player={playerName}; targetLookup={target}; replicated=true; action=play-new-clip.");
            }
            catch (Exception exception)
            {
                // DiscardFailedSource only removes the dictionary entry when it holds this exact
                // source, so a failure never drops a different, working source.
                DiscardFailedSource(source, _activeDowned, target);
                _downedLedger.End(target);
                WarnOnce("downed-play-" + exception.GetType().Name,
                    $"Downed voice playback failed: {exception.GetType().Name}: {exception.Message}");
            }
        }

        internal static void EndDowned(ulong target)
        {
            // The source is released only when the ledger reports it ended an active downed state.
            if (!_downedLedger.End(target)) return;
            ReleaseSource(target, _activeDowned, AudioReleaseReason.StateEnded, "DOWNED", RescueInterruptPolicy.FromStateExit());
        }

        internal static SourceStart BeginFall(ulong target, string playerName)
        {
            // Checks run in this order: downed priority first, then the fall and game gates, then
            // clip availability. Each refusal returns Unavailable with its own logged reason.
            if (FallCueGate.IsDownedForFall(target))
            {
                LogInfo($"[FALL] unavailable; player={playerName}; targetLookup={target}; action=none; reason=downed-priority.");
                return SourceStart.Unavailable;
            }
            if (!FallGateOpen)
            {
                string reason = GameEnabled ? "fall-disabled" : "game-disabled";
                LogInfo($"[FALL] unavailable; player={playerName}; targetLookup={target}; action=none; reason={reason}.");
                return SourceStart.Unavailable;
            }
            var clip = CurrentClip(AudioCue.Fall);
            if (clip == null)
            {
                WarnOnce("fall-clip", "Fall blood-loss voice playback skipped: no fall clip is available.");
                LogInfo($"[FALL] unavailable; player={playerName}; targetLookup={target}; action=none; reason=clip-missing.");
                return SourceStart.Unavailable;
            }
            double now = Clock();
            AudioSource previous = null;
            if (_activeFall.TryGetValue(target, out var existing))
            {
                // Elapsed time since the current fall source started is checked by the restart
                // guard. For example, a start at 20.0 s and a new landing at 20.2 s pass 0.2 s for
                // FallRestartPolicy to compare with RestartGuardSeconds.
                double elapsed = now - existing.StartedAt;
                if (FallRestartPolicy.ShouldKeepExisting(hasSource: true, IsFinished(existing, now), elapsedSinceStart: elapsed))
                {
                    LogInfo($"[FALL] started; player={playerName}; targetLookup={target}; action=keep-current-clip; reason=restart-guard; since-start={elapsed:0.000}s; guard={FallRestartPolicy.RestartGuardSeconds:0.00}s.");
                    return SourceStart.Kept;
                }
                // The old source is only remembered here and destroyed after the new one is
                // registered. If creation returns null, the old entry stays in _activeFall and
                // keeps playing.
                previous = existing.Source;
                LogInfo($"[FALL] restart; player={playerName}; targetLookup={target}; action=restart-clip; reason=landing-again; since-start={elapsed:0.000}s.");
            }
            AudioSource source = null;
            try
            {
                source = CreateSource(clip);
                if (source == null)
                {
                    LogInfo($"[FALL] unavailable; player={playerName}; targetLookup={target}; action=none; reason=source-unavailable.");
                    return SourceStart.Unavailable;
                }
                source.Play();
                // The extra route starts after the managed source is playing. Its failures are
                // caught inside PlayFallExtraRoute and do not stop this path from returning
                // Started.
                PlayFallExtraRoute(target, clip);
                _activeFall[target] = new LiveSource { Source = source, StartedAt = now };
                if (previous != null)
                {
                    DestroySource(previous);
                    SafeLog.Info($"[FALL] restart; player={playerName}; targetLookup={target}; action=stop-previous; source=replaced.");
                }
                LogSourceReport("fall", source);
                LogInfo($"[FALL] started; player={playerName}; targetLookup={target}; action=play-new-clip.");
                return SourceStart.Started;
            }
            catch (Exception exception)
            {
                DiscardFailedSource(source, _activeFall, target);
                WarnOnce("fall-play-" + exception.GetType().Name,
                    $"Fall blood-loss voice playback failed: {exception.GetType().Name}: {exception.Message}");
                LogInfo($"[FALL] unavailable; player={playerName}; targetLookup={target}; action=none; reason=play-failed; error={exception.GetType().Name}.");
                return SourceStart.Unavailable;
            }
        }

        internal static void PreemptFallForDowned(ulong target, string playerName)
        {
            try
            {
                bool stopped = false;
                // The fall source stops only when FallArbitrationPolicy says it must yield. The
                // extra route is checked separately because it is tracked outside _activeFall.
                if (_activeFall.TryGetValue(target, out var live) &&
                    FallArbitrationPolicy.ShouldYieldToDowned(true, IsFinished(live, Clock())))
                {
                    ReleaseSource(target, _activeFall, AudioReleaseReason.DownedPriority, "FALL", RescueInterruptPolicy.FromStateExit());
                    stopped = true;
                }
                // Zero is excluded because StopFallExtraRoute sets _fallExtraTarget to 0 when no
                // extra route is tracked.
                if (target != 0UL && target == _fallExtraTarget)
                {
                    StopFallExtraRoute("downed-state");
                    stopped = true;
                }
                if (stopped)
                {
                    LogInfo($"[FALL] yielded to the downed state; player={playerName}; targetLookup={target}; action=stop-landing-audio; reason=downed-priority.");
                }
            }
            catch (Exception exception)
            {
                WarnOnce("fall-preempt-" + exception.GetType().Name,
                    $"The landing cue could not yield to the downed state: {exception.GetType().Name}: {exception.Message}");
            }
        }

        internal static bool FriendlyFireGateOpen => AudioGatePolicy.CanPlay(GameEnabled, Plugin.FriendlyFireEnabled == null || Plugin.FriendlyFireEnabled.Value);
        internal static int FriendlyFireCount => Library?.FriendlyFire?.Count ?? 0;

        internal static void AnnounceFriendlyFire(string path, string attackerName, string victimName,
            int attackerSlot, int victimSlot, double damage)
        {
            // Checks run in this order: gate, clip pool, per-pair cooldown, then clip choice. Only
            // a line that actually plays marks the pair as announced, so a failed attempt does not
            // start a cooldown.
            if (!FriendlyFireGateOpen)
            {
                LogInfo($"[FF] unavailable; path={path}; attacker={attackerName}; victim={victimName}; action=none; reason={(GameEnabled ? "friendly-fire-disabled" : "game-disabled")}.");
                return;
            }
            var pool = Library?.FriendlyFire;
            int count = pool != null ? pool.Count : 0;
            if (count == 0)
            {
                WarnOnce("ff-clip", "Friendly-fire voice skipped: no friendly-fire clip is available.");
                LogInfo($"[FF] unavailable; path={path}; attacker={attackerName}; victim={victimName}; action=none; reason=clip-missing.");
                return;
            }
            var now = Clock();
            // A missing cooldown setting falls back to 1.2 s before FriendlyFirePolicy.Cooldown
            // processes it. The per-slot-pair ledger means different pairs do not block each
            // other.
            var cooldown = FriendlyFirePolicy.Cooldown(Plugin.FriendlyFireCooldown != null ? Plugin.FriendlyFireCooldown.Value : 1.2f);
            var lastAt = _friendlyFirePairs.LastAnnouncedAt(attackerSlot, victimSlot);
            if (!FriendlyFirePolicy.CooldownElapsed(now, lastAt, cooldown))
            {
                LogInfo($"[FF] unavailable; path={path}; attacker={attackerName}; victim={victimName}; attackerSlot={attackerSlot}; victimSlot={victimSlot}; action=none; reason=cooldown; pair={FriendlyFireLedger.PairKey(attackerSlot, victimSlot)}; since-last={(now - lastAt):0.000}s; cooldown={cooldown:0.00}s.");
                return;
            }
            // The bag index is zero-based, and the logs print index + 1 over the count. For
            // example, index 2 of 5 shows as 3/5.
            int index = _friendlyFireBag.Next(count);
            var clip = pool.At(index);
            if (clip == null)
            {
                LogInfo($"[FF] unavailable; path={path}; attacker={attackerName}; victim={victimName}; index={index + 1}/{count}; action=none; reason=clip-missing.");
                return;
            }
            AudioSource source = null;
            try
            {
                // Volume precedence is the friendly-fire setting, then the general volume, then
                // 0.5. CreateSource clamps the result to 0..1.
                float volume = Plugin.FriendlyFireVolume != null
                    ? Plugin.FriendlyFireVolume.Value
                    : Plugin.Volume != null ? Plugin.Volume.Value : 0.5f;
                source = CreateSource(clip, volume);
                if (source == null)
                {
                    LogInfo($"[FF] unavailable; path={path}; attacker={attackerName}; victim={victimName}; action=none; reason=source-unavailable.");
                    return;
                }
                source.Play();
                _friendlyFire.Add(new FireLine
                {
                    Source = source,
                    StartedAt = now,
                    Pair = attackerName + ">" + victimName
                });
                _friendlyFirePairs.MarkAnnounced(attackerSlot, victimSlot, now);
                LogSourceReport("friendly-fire", source);
                LogInfo($"[FF] started; path={path}; attacker={attackerName}; victim={victimName}; victimSlot={victimSlot}; damage={damage:0.00}; clip={index + 1}/{count}; length={clip.length:0.00}s; playing={_friendlyFire.Count}; action=play-random-line.");
            }
            catch (Exception exception)
            {
                // Any entry already added for this source is removed by reference before the
                // source is destroyed, so the list never holds a destroyed source.
                for (int i = _friendlyFire.Count - 1; i >= 0; i--)
                {
                    if (ReferenceEquals(_friendlyFire[i].Source, source)) _friendlyFire.RemoveAt(i);
                }
                if (source != null)
                {
                    try { DestroySource(source); } catch (Exception) { }
                }
                WarnOnce("ff-play-" + exception.GetType().Name,
                    $"Friendly-fire voice playback failed: {exception.GetType().Name}: {exception.Message}");
                LogInfo($"[FF] unavailable; path={path}; attacker={attackerName}; action=none; reason=play-failed; error={exception.GetType().Name}.");
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry. Each FireLine is wrapped in a
        /// LiveSource so the shared IsFinished rules apply.
        /// </summary>
        private static void ReapFriendlyFire(double now)
        {
            if (_friendlyFire.Count == 0) return;
            for (int i = _friendlyFire.Count - 1; i >= 0; i--)
            {
                var fire = _friendlyFire[i];
                if (IsFinished(new LiveSource { Source = fire.Source, StartedAt = fire.StartedAt }, now))
                {
                    _friendlyFire.RemoveAt(i);
                    DestroySource(fire.Source);
                    LogInfo($"[FF] finished; pair={fire.Pair}; action=release-source; audio=clip-ended.");
                }
            }
        }

        /// <summary>
        /// Looks through every place a clip can be assigned: the three keyed dictionaries, the
        /// extra fall route and the friendly-fire lines. If the extra route cannot be read, the
        /// clip counts as in use.
        /// </summary>
        internal static bool IsClipPlaying(AudioClip clip)
        {
            if (clip == null) return false;
            foreach (var pair in _active) if (SourceUsesClip(pair.Value.Source, clip)) return true;
            foreach (var pair in _activeDowned) if (SourceUsesClip(pair.Value.Source, clip)) return true;
            foreach (var pair in _activeFall) if (SourceUsesClip(pair.Value.Source, clip)) return true;
            if (_fallExtraObject != null)
            {
                try { if (SourceUsesClip(_fallExtraObject.GetComponent<AudioSource>(), clip)) return true; }
                catch (Exception) { return true; }
            }
            for (int i = 0; i < _friendlyFire.Count; i++)
            {
                if (SourceUsesClip(_friendlyFire[i].Source, clip)) return true;
            }
            return false;
        }

        private static bool SourceUsesClip(AudioSource source, AudioClip clip)
        {
            if (source == null) return false;
            try
            {
                // A source uses the clip when it has that clip and is playing, or when its time
                // lies strictly between 0 and the clip length minus the end tolerance. For
                // example, with a 3.0 s clip, a source paused at 1.2 s counts and one at time 0
                // does not.
                if (source.clip != clip) return false;
                if (source.isPlaying) return true;
                float length = clip != null ? clip.length : 0f;
                return source.time > 0f && source.time < length - ClipPlaybackPolicy.EndToleranceSeconds;
            }
            catch (Exception)
            {
                // 状态暂时读不出时按仍在使用处理，不误杀正在播放的 clip。
                return true;
            }
        }

        /// <summary>
        /// Destroys every line, clears the list and returns how many there were for
        /// StopEverything's total. An empty list logs nothing and returns 0.
        /// </summary>
        private static int StopFriendlyFire(AudioReleaseReason reason)
        {
            if (_friendlyFire.Count == 0) return 0;
            for (int i = 0; i < _friendlyFire.Count; i++) DestroySource(_friendlyFire[i].Source);
            int count = _friendlyFire.Count;
            _friendlyFire.Clear();
            LogInfo($"[FF] audio stopped; reason={Describe(reason)}; action=stop-all-sources; sources={count}.");
            return count;
        }

        private static void PlayFallExtraRoute(ulong target, AudioClip clip)
        {
            // The route is skipped only when the config entry exists and is false, so a missing
            // entry leaves it on.
            if (Plugin.FallExtraRoute != null && !Plugin.FallExtraRoute.Value) return;
            GameObject extra = null;
            // Once the new object is stored in _fallExtraObject, StopFallExtraRoute owns it, so
            // the catch must not destroy it a second time.
            bool published = false;
            try
            {
                var listenerPosition = ListenerPosition();
                float volume = Mathf.Clamp01(Plugin.Volume != null ? Plugin.Volume.Value : 0.5f);
                // The listener position and volume are read first, and then any previous route is
                // stopped, so only one extra route exists at a time.
                StopFallExtraRoute("replaced");
                extra = new GameObject("ReviveVoice.FallExtraRoute");
                extra.transform.position = listenerPosition;
                var source = extra.AddComponent<AudioSource>();
                if (source == null)
                {
                    UnityEngine.Object.Destroy(extra);
                    extra = null;
                    WarnOnce("fall-extra-route-null", "[FALL] extra route failed; action=none; the object did not accept an AudioSource, the managed route is unaffected.");
                    return;
                }
                source.clip = clip;
                // Fully 3D at the listener's position, unlike the 2D sources from CreateSource.
                source.spatialBlend = 1f;
                source.volume = volume;
                source.Play();
                _fallExtraObject = extra;
                published = true;
                _fallExtraTarget = target;
                // 主路播完后不能让空物体永久留场。
                _fallExtraExpiresAt = Clock() + clip.length + 0.1;
                SafeLog.Info($"[FALL] extra route; action=play-own-source; listenerPos=({listenerPosition.x:0.0},{listenerPosition.y:0.0},{listenerPosition.z:0.0}); volume={volume:0.00}.");
            }
            catch (Exception exception)
            {
                if (extra != null && !published)
                {
                    try { UnityEngine.Object.Destroy(extra); }
                    catch (Exception) { }
                }
                WarnOnce("fall-extra-route-" + exception.GetType().Name,
                    $"[FALL] extra route failed; action=none; the managed route is unaffected: {exception.GetType().Name}: {exception.Message}");
            }
        }

        private static void StopFallExtraRoute(string reason)
        {
            // The fields are reset before Destroy is tried, so the tracked state is cleared even
            // if destruction throws. The log line is written only when an object existed.
            var extra = _fallExtraObject;
            _fallExtraObject = null;
            _fallExtraTarget = 0UL;
            _fallExtraExpiresAt = -1.0d;
            if (extra == null) return;
            try { UnityEngine.Object.Destroy(extra); }
            catch { }
            LogInfo($"[FALL] extra route; action=stop-own-source; reason={reason}.");
        }

        private static void ReapFallExtraRoute(double now)
        {
            if (_fallExtraObject == null || _fallExtraExpiresAt < 0.0d) return;
            // A non-finite clock value is ignored. A frozen audio clock also postpones the reap,
            // because the real-time deadline keeps moving while a paused route has not finished.
            if (!double.IsFinite(now) || now < _fallExtraExpiresAt) return;
            if (AudioClockFrozen()) return;
            StopFallExtraRoute("clip-ended");
        }

        internal static void Tick()
        {
            // TickFramePolicy compares the current frame with the last ticked one, so extra calls
            // in a frame it rejects do no work.
            if (!TickFramePolicy.ShouldTick(Time.frameCount, _lastTickFrame)) return;
            _lastTickFrame = Time.frameCount;
            // The whole pass is wrapped, so an exception warns once per exception type and never
            // reaches the caller.
            try
            {
                ProbeAudioSubsystem();
                var now = Clock();
                FallCueGate.PollGameState();
                EvacuationCue.Tick(now);
                // Expired attempts also lose their grace deadlines and pending stops, so
                // FlushGraceWindows does not release them a second time in the same tick.
                ExpireAttempts(now);
                FlushGraceWindows(now);
                Library?.Poll(now);
                ReapFallExtraRoute(now);
                _downedLedger.Expire(now, _expiredDownedTargets);
                // Each target the downed ledger reports in the buffer is released with a timeout
                // cause.
                for (int i = 0; i < _expiredDownedTargets.Count; i++)
                {
                    ReleaseSource(_expiredDownedTargets[i], _activeDowned, AudioReleaseReason.AttemptExpired, "DOWNED", RescueInterruptPolicy.FromTimeout());
                }
                // Late sampling runs before cleanup, so a source that finished this frame can
                // still be sampled before it is released.
                SampleLate("fall", _activeFall, now);
                SampleLate("downed", _activeDowned, now);
                CleanupFinished(_active, "REVIVE");
                CleanupFinished(_activeDowned, "DOWNED");
                CleanupFinished(_activeFall, "FALL");
                ReapFriendlyFire(now);
                // The master switch is checked last. StopEverything runs on the first tick that
                // finds the game disabled, and the latch prevents repeats until the switch is on
                // again.
                if (!GameEnabled)
                {
                    if (!_masterSwitchStopDone)
                    {
                        _masterSwitchStopDone = true;
                        StopEverything(AudioReleaseReason.FeatureDisabled);
                    }
                }
                else
                {
                    _masterSwitchStopDone = false;
                }
            }
            catch (Exception exception)
            {
                WarnOnce("update-" + exception.GetType().Name, $"Revive audio update failed: {exception.GetType().Name}: {exception.Message}");
            }
        }

        internal static void Shutdown()
        {
            // Sources stop first with HostDestroyed. Errors while releasing clips are swallowed,
            // so the host object is still destroyed afterwards.
            if (_shutdownDone) return;
            _shutdownDone = true;
            StopEverything(AudioReleaseReason.HostDestroyed);
            try { Library?.ReleaseAll(); }
            catch (Exception) { }
            _library = null;
            DestroySourceHost();
        }

        private static void ExpireAttempts(double now)
        {
            // Each expired rescue attempt clears its grace state and is released with a timeout
            // cause.
            var expired = _ledger.Expire(now);
            for (int i = 0; i < expired.Count; i++)
            {
                _graceDeadlines.Remove(expired[i].Target);
                _pendingStops.TryCancel(expired[i].Target);
                ReleaseSource(expired[i].Target, _active, AudioReleaseReason.AttemptExpired, "REVIVE", RescueInterruptPolicy.FromTimeout());
            }
        }

        private static void FlushGraceWindows(double now)
        {
            if (_graceDeadlines.Count == 0) return;
            // Keys are collected first because the dictionary cannot change while it is being
            // enumerated. The list is only allocated when some deadline has passed.
            List<ulong> expired = null;
            foreach (var pair in _graceDeadlines)
            {
                if (now < pair.Value) continue;
                if (expired == null) expired = new List<ulong>();
                expired.Add(pair.Key);
            }
            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++)
            {
                var age = _pendingStops.AgeOf(expired[i], now);
                // If the deadline has passed but the deferral is not due, only the grace entry is
                // removed and the audio keeps playing. For example, a release at 10.00 s reaches
                // its deadline at 10.35 s, and a tick at 10.40 s stops the source only if IsDue
                // agrees.
                if (_pendingStops.IsDue(expired[i], now))
                {
                    LogInfo($"[REVIVE] cancellation confirmed; targetLookup={expired[i]}; deferralAge={age:0.000}s.");
                    ReleaseSource(expired[i], _active, AudioReleaseReason.AttemptInterrupted, "REVIVE", RescueEndCause.Cancelled);
                }
                _graceDeadlines.Remove(expired[i]);
            }
        }

        private static void CleanupFinished(Dictionary<ulong, LiveSource> sources, string channel)
        {
            // This uses the same two-pass pattern as FlushGraceWindows. Every source IsFinished
            // reports is released with a ClipFinished reason.
            if (sources.Count == 0) return;
            var now = Clock();
            List<ulong> finished = null;
            foreach (var pair in sources)
            {
                if (!IsFinished(pair.Value, now)) continue;
                if (finished == null) finished = new List<ulong>();
                finished.Add(pair.Key);
            }
            if (finished == null) return;
            for (int i = 0; i < finished.Count; i++)
            {
                ReleaseSource(finished[i], sources, AudioReleaseReason.ClipFinished, channel, RescueInterruptPolicy.FromStateExit());
            }
        }

        private static void ReleaseSource(
            ulong target,
            Dictionary<ulong, LiveSource> sources,
            AudioReleaseReason reason,
            string channel,
            RescueEndCause cause)
        {
            var description = Describe(reason);
            var end = RescueInterruptPolicy.Describe(cause);
            // The source stops if either the end-cause policy or the release-reason policy asks
            // for StopNow. Otherwise the entry stays in the dictionary and keeps playing until
            // CleanupFinished or StopEverything removes it.
            if (RescueInterruptPolicy.OnEnd(cause) == RescueAudioAction.StopNow ||
                AudioRetentionPolicy.OnRelease(reason) == AudioRetention.StopNow)
            {
                // Presence is read before StopSource removes the entry, so the log can tell
                // released from none.
                bool existed = sources.ContainsKey(target);
                StopSource(sources, target);
                LogInfo($"[{channel}] {description}; targetLookup={target}; action=stop-source; reason={end}; audio=stop; source={(existed ? "released" : "none")}.");
            }
            else
            {
                bool keep = sources.TryGetValue(target, out var live) && !IsFinished(live, Clock());
                LogInfo($"[{channel}] {description}; targetLookup={target}; action=attempt-state-only; reason={end}; audio={(keep ? "keep-current-clip" : "none")}.");
            }
        }

        private static SourceStart StartSource(ulong target)
        {
            // This is the rescue counterpart of the downed start path. It returns a status for
            // Begin to log, and it is the only start path that checks for a paused listener.
            var clip = CurrentClip(AudioCue.Rescue);
            if (clip == null)
            {
                WarnOnce("rescue-clip", "Revive voice playback skipped: no rescue clip is available.");
                return SourceStart.Unavailable;
            }
            var now = Clock();
            if (_active.TryGetValue(target, out var existing))
            {
                if (ClipStartPolicy.ShouldKeepExisting(true, IsFinished(existing, now))) return SourceStart.Kept;
                ReleaseSource(target, _active, AudioReleaseReason.ClipFinished, "REVIVE", RescueInterruptPolicy.FromStateExit());
            }
            AudioSource source = null;
            try
            {
                source = CreateSource(clip);
                if (source == null) return SourceStart.Unavailable;
                source.Play();
                NoteListenerPause(source);
                _active[target] = new LiveSource { Source = source, StartedAt = now };
                NoteOverlap(target, isDowned: false);
                LogSourceReport("rescue", source);
                return SourceStart.Started;
            }
            catch (Exception exception)
            {
                DiscardFailedSource(source, _active, target);
                WarnOnce("rescue-play-" + exception.GetType().Name,
                    $"Revive voice playback failed: {exception.GetType().Name}: {exception.Message}");
                return SourceStart.Unavailable;
            }
        }

        private static void NoteOverlap(ulong target, bool isDowned)
        {
            var now = Clock();
            // Looks in the other cue's dictionary for the same target. It only logs, leaving both
            // sources playing.
            var other = isDowned ? _active : _activeDowned;
            if (!other.TryGetValue(target, out var live) || IsFinished(live, now)) return;
            LogInfo($"[MIX] rescue and downed cues overlap; targetLookup={target}; sources=2; action=leave-both-playing.");
        }

        private static void DiscardFailedSource(AudioSource source, Dictionary<ulong, LiveSource> sources, ulong target)
        {
            if (source == null) return;
            if (sources.TryGetValue(target, out var live) && ReferenceEquals(live.Source, source)) sources.Remove(target);
            DestroySource(source);
        }

        internal static AudioSource CreateSourceForCue(AudioClip clip, float volume)
        {
            // Gives callers outside this class the same source setup as the cues here, with an
            // explicit volume.
            return CreateSource(clip, volume);
        }

        /// <summary>
        /// Default volume is Plugin.Volume, or 0.5 when that setting is missing.
        /// </summary>
        private static AudioSource CreateSource(AudioClip clip) =>
            CreateSource(clip, Plugin.Volume != null ? Plugin.Volume.Value : 0.5f);

        private static AudioSource CreateSource(AudioClip clip, float volume)
        {
            var host = SourceHost();
            // Returns null when no host can be made or no clip was given, and every caller treats
            // null as nothing playable.
            if (host == null || clip == null) return null;
            AudioSource source = null;
            try { source = host.AddComponent<AudioSource>(); }
            catch (Exception exception)
            {
                WarnOnce("source-add-" + exception.GetType().Name,
                    $"Revive audio source could not be added to its host: {exception.GetType().Name}: {exception.Message}");
                return null;
            }
            if (source == null) return null;
            // Each setter is guarded on its own, so one failing property does not block the rest.
            // For example, a volume of 1.4 is clamped to 1.
            try { source.playOnAwake = false; } catch { }
            try { source.loop = false; } catch { }
            try { source.spatialBlend = 0f; } catch { } // 远近喊叫需要可听见，2D 确保不受世界空间声学影响
            try { source.volume = Mathf.Clamp01(volume); } catch { }
            // A failed clip assignment is the one fatal case. The half-made component is destroyed
            // so no silent source is left on the host.
            try { source.clip = clip; }
            catch (Exception exception)
            {
                WarnOnce("source-clip-" + exception.GetType().Name,
                    $"Revive audio clip could not be assigned: {exception.GetType().Name}: {exception.Message}");
                try { UnityEngine.Object.Destroy(source); }
                catch { }
                return null;
            }
            return source;
        }

        internal static int ListenerCount()
        {
            // Returns -1 when the lookup throws or yields null, which keeps a failed lookup apart
            // from a real count of 0.
            try
            {
                var listeners = UnityEngine.Object.FindObjectsOfType<AudioListener>();
                return listeners != null ? listeners.Length : -1;
            }
            catch { return -1; }
        }

        internal static Vector3 ListenerPosition()
        {
            try
            {
                var listeners = UnityEngine.Object.FindObjectsOfType<AudioListener>();
                // Uses the first listener in the returned array. If there is none or the lookup
                // fails, it returns the origin.
                if (listeners != null && listeners.Length > 0 && listeners[0] != null) return listeners[0].transform.position;
            }
            catch { }
            return Vector3.zero;
        }

        internal static GameObject SourceHost()
        {
            // A destroyed host compares equal to null under Unity's object equality, so it is
            // recreated on the next call.
            if (_sourceHost != null) return _sourceHost;
            try
            {
                _sourceHost = new GameObject(SourceHostName);
                // 不同关卡都必须保留同一声源对象；否则缓存的 AudioSource 可能悬空。
                _sourceHost.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_sourceHost);
            }
            catch (Exception exception)
            {
                WarnOnce("source-host-" + exception.GetType().Name,
                    $"Revive audio source host could not be created: {exception.GetType().Name}: {exception.Message}");
                return null;
            }
            return _sourceHost;
        }

        private static void DestroySourceHost()
        {
            if (_sourceHost == null) return;
            // The field is cleared even if Destroy throws, so the next SourceHost call builds a
            // fresh host.
            try { UnityEngine.Object.Destroy(_sourceHost); }
            catch { }
            _sourceHost = null;
        }

        private static AudioClip CurrentClip(AudioCue cue)
        {
            var library = Library;
            // Returns null when no library is available at all. The clip for each cue comes from
            // the library's For method.
            return library == null ? null : library.For(cue);
        }

        private static bool IsFinished(LiveSource live, double now)
        {
            var source = live.Source;
            // A missing source counts as finished, and a missing clip counts as zero length.
            // Elapsed time comes from the real-time clock, and the frozen flag goes to the policy
            // with the other readings.
            if (source == null) return true;
            var clip = source.clip;
            var length = clip != null ? clip.length : 0d;
            return ClipPlaybackPolicy.IsFinished(
                source.isPlaying, source.time, length, now - live.StartedAt, AudioClockFrozen());
        }

        private static bool AudioClockFrozen()
        {
            // The clock counts as frozen while the listener is paused or timeScale is at or below
            // 0.01. A failed pause read is ignored, and a failed timeScale read falls back to 1.0,
            // which counts as running.
            try { if (AudioListener.pause) return true; } catch { }
            return TryRead("timeScale", () => Time.timeScale, 1.0f) <= 0.01f;
        }

        private static void StopSource(Dictionary<ulong, LiveSource> sources, ulong target)
        {
            // The entry is removed before the source is destroyed, so the dictionary loses it even
            // if destruction fails.
            if (!sources.TryGetValue(target, out var live)) return;
            sources.Remove(target);
            DestroySource(live.Source);
        }

        private static int StopAll(Dictionary<ulong, LiveSource> sources)
        {
            if (sources.Count == 0) return 0;
            // The keys are copied first because StopSource removes entries from the dictionary
            // being walked. The return value is the number of targets stopped.
            var targets = new List<ulong>(sources.Keys);
            for (int i = 0; i < targets.Count; i++) StopSource(sources, targets[i]);
            return targets.Count;
        }

        private static void DestroySource(AudioSource source)
        {
            if (source == null) return;
            // Stop and Destroy are guarded separately, so a failing Stop does not prevent the
            // component from being removed.
            try { source.Stop(); }
            catch { }
            try { UnityEngine.Object.Destroy(source); }
            catch { }
        }

        private static string Describe(AudioReleaseReason reason)
        {
            // Log text for each release reason. Any value not listed maps to unknown reason.
            switch (reason)
            {
                case AudioReleaseReason.StateEnded: return "state ended";
                case AudioReleaseReason.AttemptInterrupted: return "interrupted";
                case AudioReleaseReason.AttemptGraceElapsed: return "grace elapsed";
                case AudioReleaseReason.AttemptExpired: return "attempt expired";
                case AudioReleaseReason.ClipFinished: return "finished";
                case AudioReleaseReason.FeatureDisabled: return "feature disabled";
                case AudioReleaseReason.HostDestroyed: return "host destroyed";
                case AudioReleaseReason.DownedPriority: return "downed priority";
                default: return "unknown reason";
            }
        }

        private static void StopEverything(AudioReleaseReason reason)
        {
            // Attempt state, the grace windows, the fall cooldowns and the extra route are always
            // cleared, whatever the retention policy says.
            EvacuationCue.Stop(reason.ToString(), true);
            _ledger.Clear();
            _downedLedger.Clear();
            _graceDeadlines.Clear();
            _pendingStops.Clear();
            FallCueGate.ResetCooldowns();
            StopFallExtraRoute("teardown");
            // If retention keeps clips playing, the method returns before touching sources. They
            // stay in their dictionaries until CleanupFinished reaps them.
            if (AudioRetentionPolicy.OnRelease(reason) == AudioRetention.KeepPlaying)
            {
                LogInfo($"[HOST] audio retained; reason={Describe(reason)}; action=keep-current-clips.");
                return;
            }
            // Adds the counts from all three dictionaries and the friendly-fire list into one
            // logged total.
            int stopped = StopAll(_active) + StopAll(_activeDowned) + StopAll(_activeFall) + StopFriendlyFire(reason);
            _friendlyFireBag.Reset();
            FriendlyFireGate.Reset();
            LogInfo($"[HOST] audio stopped; reason={Describe(reason)}; action=stop-all-sources; sources={stopped}.");
        }

        /// <summary>
        /// Logging before the plugin instance exists does nothing instead of throwing.
        /// </summary>
        internal static void LogInfo(string message) => Plugin.Instance?.Log.LogInfo(message);

        private static void LogSourceReport(string cue, AudioSource source)
        {
            // Logs only the first source started for each cue name, as tracked by _loggedPlayback.
            if (!_loggedPlayback.ShouldLog("source-report-" + cue)) return;
            try
            {
                bool isPlaying = source != null && source.isPlaying;
                bool sourceActive = source != null && source.isActiveAndEnabled;
                bool hostActive = false;
                float volume = 0f;
                float clipLength = 0f;
                if (source != null)
                {
                    var host = source.gameObject;
                    hostActive = host != null && host.activeInHierarchy;
                    volume = source.volume;
                    var clip = source.clip;
                    clipLength = clip != null ? clip.length : 0f;
                }
                float listenerVolume = AudioListener.volume;
                LogInfo($"[AUDIO] source; cue={cue}; isPlaying={isPlaying}; sourceActive={sourceActive}; sourceEnabled={sourceActive}; hostActive={hostActive}; volume={volume:0.00}; listenerVolume={listenerVolume:0.00}; clipLength={clipLength:0.00}s; mixer=(unavailable).");
            }
            catch (Exception exception)
            {
                WarnOnce("source-report-" + cue + "-" + exception.GetType().Name,
                    $"[AUDIO] source self-check failed for cue={cue}: {exception.GetType().Name}: {exception.Message}");
            }
        }

        private static void SampleLate(string cue, Dictionary<ulong, LiveSource> sources, double now)
        {
            if (sources.Count == 0) return;
            // LiveSource is a struct, so an updated copy must be written back into the dictionary.
            // That write happens in a second pass, because the dictionary cannot change during
            // enumeration.
            try
            {
                List<ulong> due = null;
                foreach (var pair in sources)
                {
                    var live = pair.Value;
                    if (live.Source == null) continue;
                    var elapsed = now - live.StartedAt;
                    bool due05 = !live.Sampled05 && elapsed >= LateSample05Seconds;
                    bool due15 = !live.Sampled15 && elapsed >= LateSample15Seconds;
                    if (!due05 && !due15) continue;
                    if (due == null) due = new List<ulong>();
                    due.Add(pair.Key);
                }
                if (due == null) return;
                for (int i = 0; i < due.Count; i++)
                {
                    LiveSource live;
                    if (!sources.TryGetValue(due[i], out live)) continue;
                    var elapsed = now - live.StartedAt;
                    bool s05 = live.Sampled05;
                    bool s15 = live.Sampled15;
                    // Both marks can fire in one tick. For example, a source first seen at 1.6 s
                    // elapsed logs the 0.5 s and the 1.5 s snapshots together.
                    if (!s05 && elapsed >= LateSample05Seconds)
                    {
                        LogLateSample(cue, LateSample05Seconds, live.Source);
                        s05 = true;
                    }
                    if (!s15 && elapsed >= LateSample15Seconds)
                    {
                        LogLateSample(cue, LateSample15Seconds, live.Source);
                        s15 = true;
                    }
                    live.Sampled05 = s05;
                    live.Sampled15 = s15;
                    sources[due[i]] = live;
                }
            }
            catch (Exception exception)
            {
                WarnOnce("late-sample-" + cue + "-" + exception.GetType().Name,
                    $"[AUDIO] late sampling failed for cue={cue}: {exception.GetType().Name}: {exception.Message}");
            }
        }

        private static void LogLateSample(string cue, double atSeconds, AudioSource source)
        {
            bool isPlaying = false;
            bool muted = false;
            bool sourceActive = false;
            bool hostActive = false;
            float time = 0f;
            float volume = 0f;
            Vector3 hostPosition = Vector3.zero;
            // Each property is read through TryRead, so one unreadable value falls back to a
            // default and the rest of the snapshot is still logged.
            if (source != null)
            {
                isPlaying = TryRead("isPlaying", () => source.isPlaying, false);
                muted = TryRead("mute", () => source.mute, false);
                sourceActive = TryRead("isActiveAndEnabled", () => source.isActiveAndEnabled, false);
                time = TryRead("time", () => source.time, 0f);
                volume = TryRead("volume", () => source.volume, 0f);
                try
                {
                    var host = source.gameObject;
                    if (host != null)
                    {
                        hostActive = host.activeInHierarchy;
                        hostPosition = host.transform.position;
                    }
                }
                catch { }
            }
            float listenerVolume = TryRead("listenerVolume", () => AudioListener.volume, 0f);
            bool listenerPause = TryRead("listenerPause", () => AudioListener.pause, false);
            LogInfo($"[AUDIO] late; cue={cue}; at={atSeconds:0.0}s; isPlaying={isPlaying}; time={time:0.000}; volume={volume:0.00}; muted={muted}; sourceActive={sourceActive}; hostActive={hostActive}; hostPosition=({hostPosition.x:0.0},{hostPosition.y:0.0},{hostPosition.z:0.0}); listenerVolume={listenerVolume:0.00}; listenerPause={listenerPause}");
        }

        private static T TryRead<T>(string property, Func<T> read, T fallback)
        {
            // Warnings are keyed by property name and exception type, so each distinct failure is
            // reported once.
            try { return read(); }
            catch (Exception exception)
            {
                WarnOnce("late-read-" + property + "-" + exception.GetType().Name,
                    $"Late sample could not read AudioSource property '{property}': {exception.GetType().Name}: {exception.Message}");
                return fallback;
            }
        }

        internal static void WarnOnce(string tag, string message)
        {
            // Reported at error level, once per tag.
            if (!_warnedPlayback.ShouldLog(tag)) return;
            Plugin.Instance?.Log.LogError(message);
        }

        internal static void LogOnce(string tag, string message)
        {
            if (!_loggedPlayback.ShouldLog(tag)) return;
            Plugin.Instance?.Log.LogInfo(message);
        }

        /// <summary>
        /// Real time since startup ignores timeScale, which is why AudioClockFrozen checks pause
        /// and timeScale separately.
        /// </summary>
        private static double Clock() => Time.realtimeSinceStartup;

        /// <summary>
        /// 首帧只读探测一次音频子系统：主音量/暂停、监听器数量与位置、时间标度。
        /// 排查「UI 音效能听见、语音消失」类问题时，需要知道监听器是否被暂停、音量是否被压到 0。
        /// </summary>
        internal static void ProbeAudioSubsystem()
        {
            // The flag is set before any reads, so a failing probe is not retried every frame.
            if (_subsystemProbeDone) return;
            _subsystemProbeDone = true;
            try
            {
                string unityAudioDisabled = ProbeValue(() => AudioSettings.unityAudioDisabled ? "True" : "False");
                string outputRate = ProbeValue(() => AudioSettings.outputSampleRate.ToString());
                string speakerMode = ProbeValue(() => AudioSettings.speakerMode.ToString());
                string driverCapabilities = ProbeValue(() => AudioSettings.driverCapabilities.ToString());
                string listenerVolume = ProbeValue(() => AudioListener.volume.ToString("0.00"));
                string listenerPause = ProbeValue(() => AudioListener.pause ? "True" : "False");
                string listenerCount = ProbeValue(() => ListenerCount().ToString());
                string listenerName = "unavailable";
                string listenerPosition = "unavailable";
                try
                {
                    var listeners = UnityEngine.Object.FindObjectsOfType<AudioListener>();
                    if (listeners != null && listeners.Length > 0 && listeners[0] != null)
                    {
                        var listener = listeners[0];
                        var go = listener.gameObject;
                        if (go != null) listenerName = go.name;
                        var position = listener.transform.position;
                        listenerPosition = $"({position.x:0.0},{position.y:0.0},{position.z:0.0})";
                    }
                }
                catch (Exception exception)
                {
                    WarnOnce("subsystem-listener-" + exception.GetType().Name,
                        $"[AUDIO] subsystem listener transform could not be read: {exception.GetType().Name}: {exception.Message}");
                }
                string timeScale = ProbeValue(() => Time.timeScale.ToString("0.00"));
                string focused = ProbeValue(() => Application.isFocused ? "True" : "False");
                LogInfo(
                    $"[AUDIO] subsystem; unityAudioDisabled={unityAudioDisabled}; outputSampleRate={outputRate}; speakerMode={speakerMode}; driverCapabilities={driverCapabilities}; listenerVolume={listenerVolume}; listenerPause={listenerPause}; listenerCount={listenerCount}; listenerName={listenerName}; listenerPosition={listenerPosition}; timeScale={timeScale}; focused={focused}");
            }
            catch (Exception exception)
            {
                WarnOnce("subsystem-probe-" + exception.GetType().Name,
                    $"[AUDIO] subsystem probe failed: {exception.GetType().Name}: {exception.Message}");
            }
        }

        private static string ProbeValue(Func<string> read)
        {
            // Any failure becomes the text unavailable, so one unreadable setting does not stop
            // the rest of the probe line.
            try { return read(); }
            catch { return "unavailable"; }
        }

        /// <summary>
        /// 在 Play() 之后立即调用：此时 isPlaying 已为 true。
        /// 若此刻监听器被暂停且源未忽略暂停，引擎会静默播放。
        /// </summary>
        private static void NoteListenerPause(AudioSource source)
        {
            try
            {
                // The ignoreListenerPause value is only read when the source is playing while the
                // listener is paused. The warning is logged once per run.
                bool isPlaying = TryRead("isPlaying", () => source != null && source.isPlaying, false);
                bool listenerPause = TryRead("listenerPause", () => AudioListener.pause, false);
                if (isPlaying && listenerPause)
                {
                    bool ignoreListenerPause = TryRead("ignoreListenerPause", () => source.ignoreListenerPause, false);
                    WarnOnce("listener-paused",
                        $"Revive audio started while AudioListener.pause=True; isPlaying=True; ignoreListenerPause={ignoreListenerPause}; the cue is silent unless ignoreListenerPause took effect.");
                }
            }
            catch { }
        }
        /// <summary>
        /// Read by ProbeAudioSubsystem and never reset, not even by Shutdown or Attach.
        /// </summary>
        private static bool _subsystemProbeDone;

        /// <summary>
        /// A struct, so changes to a copy do not reach the dictionary unless written back, as
        /// SampleLate does.
        /// </summary>
        private struct LiveSource
        {
            internal AudioSource Source;
            internal double StartedAt;
            internal bool Sampled05;
            internal bool Sampled15;
        }

        /// <summary>
        /// A class held in a list. Pair is the two player names joined with a greater-than sign and
        /// is only used in log text.
        /// </summary>
        private sealed class FireLine
        {
            internal AudioSource Source;
            internal double StartedAt;
            internal string Pair;
        }
    }
}
