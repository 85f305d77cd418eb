/*
 * Keeps one playable AudioClip for each voice cue (rescue, downed, fall). Each cue starts with a
 * clip embedded in the assembly and switches to a WAV file at a resolved path when that file
 * parses. Create fills the slots, resolves the paths and tries a first load. After that the caller
 * drives Poll with a time value. Poll throttles itself, re-resolves paths, rebuilds clips that
 * were lost, and with hot reload on, reloads changed files or falls back to the embedded clip when
 * the file is gone. Displaced clips wait on a retired list until they can be destroyed, and
 * warnings are deduplicated per slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace SelroTra.ReviveVoice;

internal sealed class AudioClipLibrary
{
    /// <summary>
    /// Mutable state for one cue, shared by every load, fallback and recovery step; each of those
    /// steps updates Current, UsingEmbedded and the snapshot fields together so they stay
    /// consistent.
    /// </summary>
    private sealed class CueSlot
    {
        internal AudioCue Cue;
        internal string Label;
        internal string ClipName;

        /// <summary>
        /// Embedded is the clip built from the assembly's bytes and Current is what For returns;
        /// UsingEmbedded tells Retire whether Current is that embedded clip, so it must be updated
        /// in step with Current.
        /// </summary>
        internal AudioClip Embedded;
        internal AudioClip Current;
        internal bool UsingEmbedded = true;
        internal string Path;

        /// <summary>
        /// Write time and length recorded at the last successful file load, handed to
        /// HotReloadPolicy.HasChanged; HasSnapshot false means no file is recorded as the loaded
        /// source.
        /// </summary>
        internal bool HasSnapshot;
        internal DateTime WriteUtc;
        internal long Length;
        /// <summary>
        /// Key of the last logged reason and detail; a matching key suppresses the warning, and it
        /// is cleared by a successful load or a path change.
        /// </summary>
        internal string LastReport;

        /// <summary>
        /// Consecutive failed recoveries, which set the backoff through
        /// AudioRecoveryPolicy.NextAttempt; negative infinity means no wait is scheduled.
        /// </summary>
        internal int RecoveryFailures;
        internal double NextRecoveryAt = double.NegativeInfinity;
    }

    // A displaced clip can still be the source of a voice that is playing,
    // so it waits here until it can be destroyed safely.
    private sealed class RetiredClip
    {
        /// <summary>
        /// NotBefore is the earliest time the clip may be destroyed; Failures and NextAttemptAt
        /// back off repeated Destroy failures.
        /// </summary>
        internal AudioClip Clip;
        internal double NotBefore;
        internal int Failures;
        internal double NextAttemptAt = double.NegativeInfinity;
    }

    private readonly ManualLogSource _log;
    private readonly Assembly _assembly;
    /// <summary>
    /// Supplies the configured path for a cue; ResolvePath treats an exception from it as an unset
    /// path.
    /// </summary>
    private readonly Func<AudioCue, string> _configuredPath;

    private readonly string _pluginDirectory;
    private readonly string _fallbackDirectory;

    private readonly CueSlot[] _slots;
    private readonly List<RetiredClip> _retired = new();
    private readonly FriendlyFireLibrary _friendlyFire;

    /// <summary>
    /// Only Retire sets this, so the queue-full warning is logged once for the life of the library.
    /// </summary>
    private string _lastRetireReport;
    /// <summary>
    /// Time at or after which Poll does work again; negative infinity lets the first call through.
    /// </summary>
    private double _nextPollAt = double.NegativeInfinity;

    private AudioClipLibrary(ManualLogSource log, Assembly assembly,
        Func<AudioCue, string> configuredPath, string pluginDirectory, string fallbackDirectory,
        FriendlyFireLibrary friendlyFire)
    {
        _log = log;
        _assembly = assembly;
        _configuredPath = configuredPath;
        _pluginDirectory = pluginDirectory;
        _fallbackDirectory = fallbackDirectory;
        _friendlyFire = friendlyFire;
        // Slot order sets the order of polling and of the Describe output; Slot finds entries by
        // Cue, not by index.
        _slots = new[]
        {
            new CueSlot { Cue = AudioCue.Rescue, Label = "rescue", ClipName = "ReviveVoice.Rescue" },
            new CueSlot { Cue = AudioCue.Downed, Label = "downed", ClipName = "ReviveVoice.Downed" },
            new CueSlot { Cue = AudioCue.Fall, Label = "fall", ClipName = "ReviveVoice.Fall" },
        };
    }

    internal AudioClip Rescue => For(AudioCue.Rescue);
    internal AudioClip Downed => For(AudioCue.Downed);
    internal AudioClip Fall => For(AudioCue.Fall);

    internal FriendlyFireLibrary FriendlyFire => _friendlyFire;

    /// <summary>
    /// Returns null for a cue with no slot, and also when the slot has neither a loaded file nor an
    /// embedded clip.
    /// </summary>
    internal AudioClip For(AudioCue cue)
    {
        var slot = Slot(cue);
        return slot == null ? null : slot.Current;
    }

    internal bool HasAnyClip
    {
        get
        {
            for (var index = 0; index < _slots.Length; index++)
            {
                // UnityEngine.Object overloads equality, so a destroyed clip also compares equal
                // to null here.
                if (_slots[index].Current != null)
                {
                    return true;
                }
            }
            return _friendlyFire != null && _friendlyFire.Count > 0;
        }
    }

    /// <summary>
    /// Both directory lookups swallow errors and leave null, which AudioPathPolicy.Resolve then
    /// receives. Setup must run for each cue before LoadInitialFiles, because that pass reads the
    /// Path that Setup stores.
    /// </summary>
    internal static AudioClipLibrary Create(ManualLogSource log, Assembly assembly,
        Func<AudioCue, string> configuredPath)
    {
        string pluginDirectory = null;
        try
        {
            // A null assembly gives a null Location, and Path.GetDirectoryName(null) returns null.
            pluginDirectory = Path.GetDirectoryName(assembly?.Location);
        }
        catch (Exception)
        {
            // No plugin directory is available.
        }

        string fallbackDirectory = null;
        try
        {
            if (!string.IsNullOrEmpty(Paths.PluginPath))
            {
                fallbackDirectory = Path.Combine(Paths.PluginPath, "ReviveVoice");
            }
        }
        catch (Exception)
        {
            // No fallback directory is available.
        }

        var library = new AudioClipLibrary(log, assembly, configuredPath, pluginDirectory,
            fallbackDirectory, FriendlyFireLibrary.Create(log, assembly, Plugin.ConfiguredFriendlyFireDirectory));
        library.Setup(AudioCue.Rescue, ReviveAudioAsset.LoadRescue(assembly, log));
        library.Setup(AudioCue.Downed, ReviveAudioAsset.LoadDowned(assembly, log));
        library.Setup(AudioCue.Fall, ReviveAudioAsset.LoadFall(assembly, log));
        library.LoadInitialFiles();
        return library;
    }

    /// <summary>
    /// The result of Slot is not null-checked; Create only passes the three cues that have slots.
    /// </summary>
    private void Setup(AudioCue cue, AudioClip embedded)
    {
        var slot = Slot(cue);
        slot.Embedded = embedded;
        slot.Current = embedded;
        slot.Path = ResolvePath(cue);
    }

    /// <summary>
    /// A null callback still reaches AudioPathPolicy.Resolve with a null configured value. Only an
    /// exception from the callback short-circuits to null.
    /// </summary>
    private string ResolvePath(AudioCue cue)
    {
        string configured = null;
        try
        {
            configured = _configuredPath?.Invoke(cue);
        }
        catch (Exception)
        {
            // Treat the path as unset.
            return null;
        }
        return AudioPathPolicy.Resolve(configured, _pluginDirectory, _fallbackDirectory);
    }

    /// <summary>
    /// A file that is missing or fails to parse leaves the embedded clip from Setup in place.
    /// TryLoadFile gets the default now of 0, but Retire returns early here because every slot
    /// still uses its embedded clip.
    /// </summary>
    private void LoadInitialFiles()
    {
        for (var index = 0; index < _slots.Length; index++)
        {
            var slot = _slots[index];
            if (string.IsNullOrEmpty(slot.Path))
            {
                Report(slot, "path-unset", null);
                continue;
            }

            bool exists;
            try
            {
                exists = File.Exists(slot.Path);
            }
            catch (Exception ex)
            {
                Report(slot, "stat-failed", ex.GetType().Name + ": " + ex.Message);
                continue;
            }

            if (!exists)
            {
                Report(slot, "not-found", null);
                continue;
            }

            TryLoadFile(slot, initial: true);
        }
    }

    /// <summary>
    /// The interval is recomputed from configuration on every call, so a changed poll setting takes
    /// effect at the next scheduled poll.
    /// </summary>
    internal void Poll(double now)
    {
        bool hotReload = Plugin.HotReload != null && Plugin.HotReload.Value;
        double interval = hotReload
            ? HotReloadPolicy.PollInterval(Plugin.HotReloadPollSeconds != null ? Plugin.HotReloadPollSeconds.Value : HotReloadPolicy.DefaultPollSeconds)
            : AudioRecoveryPolicy.PollSecondsWhenHotReloadOff;
        if (!HotReloadPolicy.ShouldPoll(now, _nextPollAt))
        {
            return;
        }

        // Example: now = 10 and an interval of 2 schedule the next pass for 12. A NaN or infinite
        // now stores positive infinity instead of a meaningless sum.
        _nextPollAt = double.IsFinite(now) ? now + interval : double.PositiveInfinity;
        // Each slot is refreshed in its own try, so one failing cue does not skip the others, the
        // friendly-fire poll or the retired-clip release.
        for (int index = 0; index < _slots.Length; index++)
        {
            try
            {
                Refresh(_slots[index], now, hotReload);
            }
            catch (Exception ex)
            {
                Report(_slots[index], "poll-failed", ex.GetType().Name + ": " + ex.Message);
            }
        }
        try
        {
            _friendlyFire?.Poll(now);
        }
        catch (Exception ex)
        {
            _log?.LogWarning($"[AUDIO] friendly-fire poll failed; cue=friendly-fire; error={ex.GetType().Name}: {ex.Message}.");
        }
        try
        {
            ReleaseRetired(now);
        }
        catch (Exception ex)
        {
            _log?.LogWarning($"[AUDIO] retired-clip release failed; error={ex.GetType().Name}: {ex.Message}.");
        }
    }

    /// <summary>
    /// Order matters here. A path change first wipes the snapshot and the backoff. A lost clip is
    /// then recovered even when hot reload is off. Only with hot reload on does the code compare
    /// file metadata and reload or fall back.
    /// </summary>
    private void Refresh(CueSlot slot, double now, bool hotReload)
    {
        var configured = ResolvePath(slot.Cue);
        // The comparison is ordinal, so a path that differs only in letter case counts as a new
        // path.
        if (!string.Equals(configured, slot.Path, StringComparison.Ordinal))
        {
            slot.Path = configured;
            slot.HasSnapshot = false;
            slot.WriteUtc = default;
            slot.Length = 0;
            slot.LastReport = null;
            ResetRecovery(slot);
        }

        bool pathUnset = string.IsNullOrEmpty(slot.Path);
        bool fileExists = false;
        if (!pathUnset)
        {
            try
            {
                fileExists = File.Exists(slot.Path);
            }
            catch (Exception ex)
            {
                Report(slot, "stat-failed", ex.GetType().Name + ": " + ex.Message);
                return;
            }
        }

        if (AudioClipLifetime.IsLost(slot.Current))
        {
            // Recovery is attempted only while the master switch and this cue's switch allow
            // playback.
            bool gateOpen = RecoveryGateOpen(slot.Cue);
            if (AudioRecoveryPolicy.ShouldAttempt(lost: true, gateOpen, now, slot.NextRecoveryAt))
            {
                Recover(slot, now);
            }
            else if (!gateOpen)
            {
                // Reopening should be able to test immediately instead of waiting
                // out a delay scheduled while the cue was suppressed.
                slot.NextRecoveryAt = double.NegativeInfinity;
            }
            return;
        }

        // Without hot reload the file is not checked again.
        if (!hotReload)
        {
            return;
        }

        DateTime writeUtc = default;
        long length = 0;
        // When the file is absent, writeUtc and length keep their defaults and changed stays
        // false, so AudioReloadPolicy.Decide sees only pathUnset and fileExists.
        if (fileExists)
        {
            try
            {
                var info = new FileInfo(slot.Path);
                writeUtc = info.LastWriteTimeUtc;
                length = info.Length;
            }
            catch (Exception ex)
            {
                Report(slot, "stat-failed", ex.GetType().Name + ": " + ex.Message);
                return;
            }
        }

        bool changed = fileExists &&
                       HotReloadPolicy.HasChanged(true, slot.HasSnapshot, slot.WriteUtc, slot.Length, writeUtc, length);
        // An unchanged file is passed to Decide as Rejected without being opened again.
        LoadOutcome loaded = changed ? TryLoadFile(slot, now: now) : LoadOutcome.Rejected;
        // The first argument is true because this point is reached only with hot reload on.
        // Example: a custom file that is deleted gives changed false and fileExists false, which
        // Decide can turn into Fallback.
        if (AudioReloadPolicy.Decide(true, changed, pathUnset, fileExists, loaded) == ReloadAction.Fallback)
        {
            FallBackToEmbedded(slot, now);
        }

        if (loaded == LoadOutcome.Parsed)
        {
            ResetRecovery(slot);
        }
    }

    /// <summary>
    /// Tries the custom file first. Parsed ends the recovery, and Busy schedules a backoff without
    /// touching the embedded clip. Rejected or no file falls through to the embedded clip, and if
    /// that also fails a backoff retry is scheduled.
    /// </summary>
    private void Recover(CueSlot slot, double now)
    {
        bool haveFile = false;
        if (!string.IsNullOrEmpty(slot.Path))
        {
            try
            {
                haveFile = File.Exists(slot.Path);
            }
            catch (Exception)
            {
                haveFile = false;
            }
        }

        if (haveFile)
        {
            var outcome = TryLoadFile(slot, reason: "clip-lost", now: now);
            if (outcome == LoadOutcome.Parsed)
            {
                ResetRecovery(slot);
                return;
            }
            if (outcome == LoadOutcome.Busy)
            {
                // Retry on the backoff rather than immediately.
                ScheduleRetry(slot, now, "file-busy");
                return;
            }
        }

        // The lost clip is not retired, since there is nothing left to destroy. An embedded clip
        // that is still alive is reused rather than rebuilt. Clearing the snapshot means the
        // custom file is no longer recorded as the loaded source.
        AudioClip rebuilt = AudioClipLifetime.IsLost(slot.Embedded) ? ReloadEmbedded(slot) : slot.Embedded;
        if (rebuilt != null)
        {
            slot.Embedded = rebuilt;
            slot.Current = rebuilt;
            slot.UsingEmbedded = true;
            slot.HasSnapshot = false;
            slot.WriteUtc = default;
            slot.Length = 0;
            ResetRecovery(slot);
            _log?.LogInfo($"[AUDIO] rebuilt; cue={slot.Label}; source=embedded; reason=clip-lost; path={(string.IsNullOrEmpty(slot.Path) ? "<unset>" : slot.Path)}; duration={Duration(rebuilt)}s.");
            return;
        }

        // The detail names what failed, so file-busy, file-and-embedded-unusable and
        // embedded-unusable each get their own deduplicated warning.
        ScheduleRetry(slot, now, haveFile ? "file-and-embedded-unusable" : "embedded-unusable");
    }

    /// <summary>
    /// Rebuilds the embedded clip with the same loaders Create uses. A null assembly or a loader
    /// exception returns null, and the exception is logged.
    /// </summary>
    private AudioClip ReloadEmbedded(CueSlot slot)
    {
        if (_assembly == null)
        {
            return null;
        }
        try
        {
            switch (slot.Cue)
            {
                case AudioCue.Rescue:
                    return ReviveAudioAsset.LoadRescue(_assembly, _log);
                case AudioCue.Downed:
                    return ReviveAudioAsset.LoadDowned(_assembly, _log);
                case AudioCue.Fall:
                    return ReviveAudioAsset.LoadFall(_assembly, _log);
                default:
                    return null;
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning($"[AUDIO] embedded rebuild failed; cue={slot.Label}; reason=clip-lost; error={ex.GetType().Name}: {ex.Message}.");
            return null;
        }
    }

    /// <summary>
    /// Shares LastReport with Report. Example: two file-busy failures in a row log once with
    /// attempts=1 and silence the second, even though the counter reaches 2.
    /// </summary>
    private void ScheduleRetry(CueSlot slot, double now, string reason)
    {
        slot.RecoveryFailures++;
        slot.NextRecoveryAt = AudioRecoveryPolicy.NextAttempt(now, slot.RecoveryFailures);
        string key = "clip-lost|" + reason;
        if (string.Equals(slot.LastReport, key, StringComparison.Ordinal))
        {
            return;
        }
        slot.LastReport = key;
        _log?.LogWarning($"[AUDIO] rebuild failed; cue={slot.Label}; reason=clip-lost; detail={reason}; retry-in={AudioRecoveryPolicy.Delay(slot.RecoveryFailures):0.0}s; attempts={slot.RecoveryFailures}.");
    }

    /// <summary>
    /// Must be called before Current and UsingEmbedded change, because UsingEmbedded then still
    /// describes the clip being displaced. Embedded clips and clips that are already lost are never
    /// queued. Example: now = 100 gives NotBefore = 100 + RetiredGraceSeconds.
    /// </summary>
    private void Retire(CueSlot slot, AudioClip clip, double now)
    {
        if (clip == null || AudioClipLifetime.IsLost(clip))
        {
            return; // Nothing left to destroy.
        }
        if (slot.UsingEmbedded)
        {
            return; // The embedded clip is kept.
        }
        if (ReferenceEquals(slot.Embedded, clip))
        {
            return;
        }
        // At the cap the displaced clip is kept rather than destroyed.
        if (!AudioRecoveryPolicy.CanRetire(ownedExternal: true, alreadyLost: false, _retired.Count))
        {
            if (!string.Equals(_lastRetireReport, "retired-full", StringComparison.Ordinal))
            {
                _lastRetireReport = "retired-full";
                _log?.LogWarning($"[AUDIO] retired clip queue is full ({AudioRecoveryPolicy.MaxRetiredClips}); the replaced clip is kept alive rather than destroyed while possibly playing.");
            }
            return;
        }
        _retired.Add(new RetiredClip
        {
            Clip = clip,
            NotBefore = double.IsFinite(now) ? now + AudioRecoveryPolicy.RetiredGraceSeconds : double.PositiveInfinity,
        });
    }

    // Destroys retired clips once they are no longer playing and their grace
    // period has passed.
    private void ReleaseRetired(double now)
    {
        // Entries whose clip is already gone are dropped without a Destroy call.
        if (_retired.Count == 0)
        {
            return;
        }
        // From the back so RemoveAt never shifts an unexamined entry.
        for (int index = _retired.Count - 1; index >= 0; index--)
        {
            var record = _retired[index];
            if (record.Clip == null || AudioClipLifetime.IsLost(record.Clip))
            {
                _retired.RemoveAt(index);
                continue;
            }
            bool playing;
            try
            {
                // Whether the clip is playing is asked on every pass, so a clip still playing
                // after its grace period stays queued.
                playing = AudioRuntime.IsClipPlaying(record.Clip);
            }
            catch (Exception)
            {
                // Never destroy a clip that cannot be shown to be unused.
                playing = true;
            }
            // The policy also sees NextAttemptAt, which holds back a record whose last Destroy
            // threw.
            if (AudioRecoveryPolicy.ShouldReleaseRetired(playing, now, record.NotBefore, record.NextAttemptAt))
            {
                try
                {
                    UnityEngine.Object.Destroy(record.Clip);
                    // RemoveAt runs only after Destroy returns, so a throwing Destroy leaves the
                    // record in place with a backoff.
                    _retired.RemoveAt(index);
                }
                catch (Exception ex)
                {
                    record.Failures++;
                    record.NextAttemptAt = AudioRecoveryPolicy.NextAttempt(now, record.Failures);
                    _log?.LogWarning($"[AUDIO] retired clip destroy failed; retry-in={AudioRecoveryPolicy.Delay(record.Failures):0.0}s; attempts={record.Failures}; error={ex.GetType().Name}.");
                }
            }
        }
    }

    /// <summary>
    /// Destroys every queued clip regardless of playback or grace time, swallows errors, and then
    /// clears the list. Clips held by the slots are not touched.
    /// </summary>
    internal void ReleaseAll()
    {
        for (int index = 0; index < _retired.Count; index++)
        {
            var clip = _retired[index].Clip;
            if (clip == null || AudioClipLifetime.IsLost(clip))
            {
                continue;
            }
            try
            {
                UnityEngine.Object.Destroy(clip);
            }
            catch (Exception)
            {
            }
        }
        _retired.Clear();
    }

    private static void ResetRecovery(CueSlot slot)
    {
        slot.RecoveryFailures = 0;
        slot.NextRecoveryAt = double.NegativeInfinity;
    }

    /// <summary>
    /// A missing config entry counts as enabled. Every cue other than Downed and Rescue is gated by
    /// FallEnabled.
    /// </summary>
    private static bool RecoveryGateOpen(AudioCue cue)
    {
        bool master = Plugin.Enabled == null || Plugin.Enabled.Value;
        bool type;
        switch (cue)
        {
            case AudioCue.Downed: type = Plugin.DownedVoiceEnabled == null || Plugin.DownedVoiceEnabled.Value; break;
            case AudioCue.Rescue: type = Plugin.RescueEnabled == null || Plugin.RescueEnabled.Value; break;
            default: type = Plugin.FallEnabled == null || Plugin.FallEnabled.Value; break;
        }
        return AudioGatePolicy.CanPlay(master, type);
    }

    // Hot reload only: a configured custom path that no longer points at a file
    // switches the cue back to the embedded clip.
    private void FallBackToEmbedded(CueSlot slot, double now)
    {
        // If the slot already uses its embedded clip, only a deduplicated warning is logged.
        bool unset = string.IsNullOrEmpty(slot.Path);
        if (slot.UsingEmbedded)
        {
            Report(slot, unset ? "path-unset" : "not-found", null);
            return;
        }

        // A lost embedded clip is rebuilt from the mod's own bytes. The custom
        // clip may still be playing, so it is retired, not destroyed.
        var embedded = slot.Embedded;
        if (AudioClipLifetime.IsLost(embedded))
        {
            embedded = ReloadEmbedded(slot);
            if (embedded == null)
            {
                // The custom clip stays Current when no embedded clip can be produced.
                Report(slot, "embedded-lost", "the embedded fallback was unloaded and could not be rebuilt");
                return;
            }
            slot.Embedded = embedded;
        }

        // This must run before UsingEmbedded is set to true, or Retire would return early and the
        // custom clip would never be queued for destruction.
        Retire(slot, slot.Current, now);
        slot.Current = embedded;
        slot.UsingEmbedded = true;
        // WriteUtc and Length are left as they were, but HasSnapshot false marks the file as no
        // longer the loaded source.
        slot.HasSnapshot = false;
        _log?.LogInfo($"[AUDIO] custom file removed; cue={slot.Label}; path={(unset ? "<unset>" : slot.Path)}; action=fallback-embedded-clip; duration={Duration(slot.Embedded)}s.");
    }

    /// <summary>
    /// Reads the metadata before opening the file, so the snapshot describes the file as it was
    /// before parsing. FileShare.ReadWrite lets other processes keep the file open for writing. Any
    /// IOException, including FileNotFoundException for a file deleted between the stat and the
    /// open, returns Busy. Other exceptions return Rejected and keep the current clip.
    /// </summary>
    private LoadOutcome TryLoadFile(CueSlot slot, bool initial = false, string reason = null, double now = 0d)
    {
        if (string.IsNullOrEmpty(slot.Path))
        {
            return LoadOutcome.Rejected;
        }

        DateTime writeUtc;
        long length;
        try
        {
            var info = new FileInfo(slot.Path);
            writeUtc = info.LastWriteTimeUtc;
            length = info.Length;
        }
        catch (Exception ex)
        {
            // FileInfo.Length throws for a missing file, so a vanished file ends up here as
            // Rejected.
            Report(slot, "stat-failed", ex.GetType().Name + ": " + ex.Message);
            return LoadOutcome.Rejected;
        }

        try
        {
            using (var stream = new FileStream(slot.Path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite))
            {
                if (!WavClipLoader.TryLoad(stream, slot.ClipName, out var clip, out var error, out var peak))
                {
                    // A file that fails to parse leaves Current, the snapshot and the backoff
                    // unchanged.
                    Report(slot, "invalid", error);
                    return LoadOutcome.Rejected;
                }

                // Retire the clip being displaced.
                Retire(slot, slot.Current, now);
                slot.Current = clip;
                slot.UsingEmbedded = false;
                slot.HasSnapshot = true;
                slot.WriteUtc = writeUtc;
                slot.Length = length;
                slot.LastReport = null;
                ResetRecovery(slot);
                // The reason is checked before initial, so a recovery load is always logged as a
                // rebuild.
                if (string.Equals(reason, "clip-lost", StringComparison.Ordinal))
                {
                    _log?.LogInfo($"[AUDIO] rebuilt; cue={slot.Label}; source=custom-file; path={slot.Path}; duration={Duration(clip)}s; action=reload-lost-clip; snapshot=unchanged; peak={peak:0.0000}");
                }
                else if (initial)
                {
                    _log?.LogInfo($"[AUDIO] loaded; cue={slot.Label}; path={slot.Path}; duration={Duration(clip)}s; action=use-custom-file; peak={peak:0.0000}");
                }
                else
                {
                    _log?.LogInfo($"[AUDIO] reloaded; cue={slot.Label}; path={slot.Path}; duration={Duration(clip)}s; action=use-custom-file.");
                }
                return LoadOutcome.Parsed;
            }
        }
        catch (IOException ex)
        {
            Report(slot, "busy", ex.GetType().Name + ": " + ex.Message);
            return LoadOutcome.Busy;
        }
        catch (Exception ex)
        {
            Report(slot, "unreadable", ex.GetType().Name + ": " + ex.Message);
            return LoadOutcome.Rejected;
        }
    }

    /// <summary>
    /// A linear search over the slots; it returns null for a cue that has no slot.
    /// </summary>
    private CueSlot Slot(AudioCue cue)
    {
        for (var index = 0; index < _slots.Length; index++)
        {
            if (_slots[index].Cue == cue)
            {
                return _slots[index];
            }
        }
        return null;
    }

    private void Report(CueSlot slot, string reason, string detail)
    {
        // A null detail concatenates as empty, so "not-found|" is the key for a missing file.
        var key = reason + "|" + detail;
        if (string.Equals(slot.LastReport, key, StringComparison.Ordinal))
        {
            return;
        }

        slot.LastReport = key;
        // Only not-found and path-unset name the embedded clip in the message. Every other reason
        // says the current clip is kept, which matches the callers that keep it.
        if (reason == "not-found")
        {
            _log?.LogWarning($"[AUDIO] custom file not found; cue={slot.Label}; path={slot.Path}; action=use-embedded-clip; duration={Duration(slot.Embedded)}s.");
            return;
        }
        if (reason == "path-unset")
        {
            _log?.LogWarning($"[AUDIO] custom path unset; cue={slot.Label}; action=use-embedded-clip; duration={Duration(slot.Embedded)}s.");
            return;
        }
        _log?.LogWarning($"[AUDIO] custom file unusable; cue={slot.Label}; path={slot.Path}; action=keep-current-clip; reason={reason}; error={detail}.");
    }

    private static string Duration(AudioClip clip)
    {
        // A destroyed clip also compares equal to null under Unity's equality, so it prints as
        // unavailable.
        return clip != null ? clip.length.ToString("0.00") : "unavailable";
    }

    // Reports, for each cue, the duration of the active clip and whether it
    // comes from the custom file or the embedded one.
    internal string Describe()
    {
        var parts = new string[_slots.Length];
        for (var index = 0; index < _slots.Length; index++)
        {
            var slot = _slots[index];
            parts[index] = $"{slot.Label}={Duration(slot.Current)}({(slot.UsingEmbedded ? "embedded" : "file")})";
        }
        string family = _friendlyFire == null ? string.Empty
            : ", friendly-fire=" + _friendlyFire.Describe();
        return string.Join(", ", parts) + family;
    }
}
