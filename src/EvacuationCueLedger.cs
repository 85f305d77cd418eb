/*
 * Holds the playback phase of the evacuation cue. A start request moves Idle to Starting, and
 * confirmed playback moves Starting to Playing or Fading. Scan completion moves Playing to Fading.
 * Stop sets Done until Reset returns the phase to Idle. Every transition that takes a time refuses
 * a non-finite one.
 */
using System;

namespace SelroTra.ReviveVoice;

internal sealed class EvacuationCueLedger
{
    internal EvacuationPhase Phase { get; private set; } = EvacuationPhase.Idle;
    internal double StartRequestedAt { get; private set; }
    internal double FadeStartedAt { get; private set; }
    internal double FadeSeconds { get; private set; }
    internal bool CompletionPending { get; private set; }

    internal bool TryStart(double now)
    {
        if (Phase is not EvacuationPhase.Idle || !double.IsFinite(now)) return false;
        StartRequestedAt = now;
        Phase = EvacuationPhase.Starting;
        return true;
    }

    /// <summary>
    /// A completion during Starting only sets CompletionPending and returns false, and a second
    /// completion while one is pending is ignored. The fade length falls back to 6 s if non-finite
    /// and is clamped to 0..30.
    /// </summary>
    internal bool ScanSolved(double now, double fadeSeconds)
    {
        if (Phase is not (EvacuationPhase.Playing or EvacuationPhase.Starting) ||
            CompletionPending ||
            !double.IsFinite(now)) return false;
        FadeSeconds = double.IsFinite(fadeSeconds) ? Math.Clamp(fadeSeconds, 0, 30) : 6;
        if (Phase is EvacuationPhase.Starting)
        {
            CompletionPending = true;
            return false;
        }
        FadeStartedAt = now;
        Phase = EvacuationPhase.Fading;
        return true;
    }

    /// <summary>
    /// Outside Fading the gain is 1 while Playing and 0 in every other phase.
    /// </summary>
    internal float GainAt(double now) => Phase is not EvacuationPhase.Fading
        ? Phase is EvacuationPhase.Playing ? 1 : 0
        : EvacuationCuePolicy.FadeGain(now - FadeStartedAt, FadeSeconds);

    internal bool ConfirmStart(double now, bool playing)
    {
        if (Phase is not EvacuationPhase.Starting || !playing ||
            !double.IsFinite(now) || now < StartRequestedAt) return false;
        // A pending completion starts its fade at confirmation time, not at scan time.
        Phase = CompletionPending ? EvacuationPhase.Fading : EvacuationPhase.Playing;
        if (CompletionPending) FadeStartedAt = now;
        CompletionPending = false;
        return true;
    }

    /// <summary>
    /// True after one second, or at once on a non-finite or backward clock.
    /// </summary>
    internal bool StartExpired(double now) => Phase is EvacuationPhase.Starting &&
                                              (!double.IsFinite(now) ||
                                               now < StartRequestedAt ||
                                               now - StartRequestedAt >= 1);
    internal void Stop() => Phase = EvacuationPhase.Done;

    internal void Reset()
    {
        Phase = EvacuationPhase.Idle;
        StartRequestedAt = 0;
        CompletionPending = false;
        FadeStartedAt = FadeSeconds = 0;
    }
}
