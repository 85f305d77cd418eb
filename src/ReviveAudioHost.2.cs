/*
 * A Unity component that turns revive events into per-target AudioSource playback. For each event
 * the ledger returns a transition, and Apply maps its Start, Restart, Stop or Complete command
 * onto sources kept in _active by target id. A Stop coming from Release is held in _pendingStop
 * for StopGraceSeconds so a Complete arriving soon after can cancel it. Completed sources move to
 * _finishing and keep playing until Update sees them stop and destroys them. Update also applies
 * ledger expirations, flushes due stops and tears down all sessions while Enabled is off.
 * Initialize must supply a clip before anything can play.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroTra.ReviveVoice;

public sealed class ReviveAudioHost : MonoBehaviour
{
    /// <summary>
    /// Example: a Stop at t=10.00 is held until t=10.35; a Complete arriving in between removes it,
    /// so the clip plays to its end instead of being cut.
    /// </summary>
    private const double StopGraceSeconds = 0.35;
    private AudioClip _clip;
    private bool _warnedPlayback;
    private readonly RevivePlaybackLedger _ledger = new();
    /// <summary>
    /// At most one live source per target lookup; Complete moves it out to the finishing list.
    /// </summary>
    private readonly Dictionary<ulong, AudioSource> _active = new();
    private readonly Dictionary<ulong, double> _pendingStop = new();
    private readonly List<FinishedClip> _finishing = new();

    /// <summary>
    /// Injected IL2CPP types need this pointer constructor so the runtime can wrap native
    /// instances.
    /// </summary>
    public ReviveAudioHost(IntPtr pointer) : base(pointer) { }

    internal void Initialize(AudioClip clip) => _clip = clip;

    internal void Begin(ulong target, ulong reviver, string targetName, string reviverName)
    {
        // Real time since startup, not scaled game time, so time scale changes do not stretch the
        // grace window or the ledger's timings.
        var transition = _ledger.Begin(target, reviver, Time.realtimeSinceStartup);
        // Any command from Begin cancels a pending deferred stop, so a resumed revive is not cut
        // when the old grace period ends.
        if (transition.Command != PlaybackCommand.None) _pendingStop.Remove(target);
        Apply(transition);
        if (transition.Command == PlaybackCommand.Start || transition.Command == PlaybackCommand.Restart)
            Plugin.Instance.Log.LogInfo($"[REVIVE] started; reviver={reviverName}; target={targetName}; replicated=true.");
    }

    internal void Release(ulong target, ulong reviver, bool targetIsAlive)
    {
        var transition = _ledger.Release(target, reviver, targetIsAlive);
        if (transition.Command == PlaybackCommand.Stop)
        {
            // Success and channel interruption currently share the neutral
            // state replication. Holding Stop briefly lets a queued Complete
            // revoke the hard cut before the embedded clip tail is destroyed.
            _pendingStop[target] = Time.realtimeSinceStartup + StopGraceSeconds;
            return;
        }
        Apply(transition);
    }

    internal void Complete(ulong target)
    {
        _pendingStop.Remove(target);
        var transition = _ledger.Complete(target);
        Apply(transition);
        if (transition.Command == PlaybackCommand.Complete)
        Plugin.Instance.Log.LogInfo($"[REVIVE] success; targetLookup={target}; audio=finish-current-clip.");
    }

    private void Update()
    {
        try
        {
            double now = Time.realtimeSinceStartup;
            // Sessions the ledger times out come back as transitions and go through Apply like
            // event-driven ones.
            var expired = _ledger.Expire(now);
            for (int index = 0; index < expired.Count; index++) Apply(expired[index]);
            FlushPendingStops(now);
            // Backward iteration lets RemoveAt run without skipping entries; a tail is dropped
            // once it stops playing or its source is gone.
            for (int index = _finishing.Count - 1; index >= 0; index--)
            {
                var source = _finishing[index].Source;
                if (source == null || !source.isPlaying)
                {
                    DestroySource(source);
                    _finishing.RemoveAt(index);
                }
            }
            // Only an explicit false stops sessions, and this repeats every frame the setting is
            // off; while the setting is unbound, playback is left alone.
            if (Plugin.Enabled != null && !Plugin.Enabled.Value) StopActiveSessions();
        }
        catch (Exception ex)
        {
            // The warning flag is shared with playback errors, so only the first failure of either
            // kind is logged.
            if (!_warnedPlayback) { _warnedPlayback = true; Plugin.Instance?.Log.LogError($"Revive audio update failed: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    private void Apply(PlaybackTransition transition)
    {
        switch (transition.Command)
        {
            case PlaybackCommand.Start: StartSource(transition.Target); break;
            // Stopping first makes the restart begin from the start of the clip, because
            // StartSource leaves an already-playing source untouched.
            case PlaybackCommand.Restart: StopSource(transition.Target); StartSource(transition.Target); break;
            case PlaybackCommand.Stop: StopSource(transition.Target); break;
            case PlaybackCommand.Complete:
                if (_active.TryGetValue(transition.Target, out var source))
                {
                    // Release the session immediately, but let the
                    // embedded clip's real length finish and self-destruct.
                    _active.Remove(transition.Target);
                    _finishing.Add(new FinishedClip { Target = transition.Target, Source = source });
                }
                break;
        }
    }

    private void FlushPendingStops(double now)
    {
        if (_pendingStop.Count == 0) return;
        List<ulong> due = null;
        foreach (var pair in _pendingStop)
        {
            if (now < pair.Value) continue;
            // Keys are collected first because removing from the dictionary while enumerating it
            // would throw.
            due ??= new List<ulong>();
            due.Add(pair.Key);
        }
        if (due == null) return;
        for (int i = 0; i < due.Count; i++)
        {
            _pendingStop.Remove(due[i]);
            StopSource(due[i]);
            Plugin.Instance?.Log.LogInfo($"[REVIVE] interrupted; targetLookup={due[i]}; audio=stopped.");
        }
    }

    private void StartSource(ulong target)
    {
        if (_clip == null) { if (!_warnedPlayback) { _warnedPlayback = true; Plugin.Instance?.Log.LogError("Revive voice playback skipped: this host has no embedded clip."); } return; }
        try
        {
            // A clip kept from a cancelled stop plays on, so a resumed revive is not cut; a
            // finished one is destroyed before the new source replaces it.
            if (_active.TryGetValue(target, out var running) && running != null && running.isPlaying) return;
            // Clears any stopped source and any finishing tail for this target, so old and new
            // playback never overlap.
            StopSource(target);
            StopFinishingFor(target);
            // Each playback owns its own AudioSource on the host object, so several targets can
            // sound at once.
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f; // stage-wide, independent of who is near the player
            // Falls back to 0.5 before the config is bound, and is clamped even though the setting
            // is range-checked.
            source.volume = Mathf.Clamp01(Plugin.Volume != null ? Plugin.Volume.Value : 0.5f);
            source.clip = _clip;
            source.Play();
            _active[target] = source;
        }
        catch (Exception ex)
        {
            if (!_warnedPlayback) { _warnedPlayback = true; Plugin.Instance?.Log.LogError($"Revive voice playback failed: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    private void StopSource(ulong target)
    {
        if (!_active.TryGetValue(target, out var source)) return;
        _active.Remove(target);
        DestroySource(source);
    }

    private void StopFinishingFor(ulong target)
    {
        for (int index = _finishing.Count - 1; index >= 0; index--)
        {
            if (_finishing[index].Target != target) continue;
            DestroySource(_finishing[index].Source);
            _finishing.RemoveAt(index);
        }
    }

    private static void DestroySource(AudioSource source)
    {
        if (source == null) return;
        try
        {
            source.Stop();
            // Destroy each owned source; never sweep by key or shared clip
            // asset, or one rebuilt source destroys the clip for all of them.
            Destroy(source);
        }
        catch { }
    }

    private void StopActiveSessions()
    {
        _pendingStop.Clear();
        // Clear returns a transition for each session the ledger held; pending stops are dropped
        // because these transitions are applied directly.
        var stopped = _ledger.Clear();
        for (int index = 0; index < stopped.Count; index++) Apply(stopped[index]);
    }

    private void OnDestroy()
    {
        _pendingStop.Clear();
        StopActiveSessions();
        for (int index = 0; index < _finishing.Count; index++) DestroySource(_finishing[index].Source);
        _finishing.Clear();
        _clip = null;
    }

    private struct FinishedClip
    {
        internal ulong Target;
        internal AudioSource Source;
    }
}
