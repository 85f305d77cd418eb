/*
 * Pure decision rules for the evacuation cue and its music takeover, taking only plain values.
 */
using System;

namespace SelroTra.ReviveVoice;

internal static class EvacuationCuePolicy
{
    internal static bool IsOwnedPuzzle(long owner, long observed, bool checkpoint)
        => !checkpoint && owner is not 0 && owner == observed;

    internal static bool CanStart(
        bool inLevel,
        bool enabled,
        bool open,
        bool solved,
        bool attempted,
        EvacuationPhase phase)
        => inLevel && enabled && open && !solved && !attempted && phase is EvacuationPhase.Idle;

    /// <summary>
    /// Example: at a success stage a Fading phase is kept, and so is Starting with a pending
    /// completion, but Playing without a completion is not.
    /// </summary>
    internal static bool PreserveFade(
        EvacuationPhase phase,
        bool successStage,
        bool completionPending = false)
        => successStage && (phase is EvacuationPhase.Fading || (phase is EvacuationPhase.Starting && completionPending));

    internal static bool CanRestoreContext(int snapshot, int current, bool supported)
        => supported && snapshot >= 0 && snapshot == current;

    internal static bool CanTakeOver(int state, int eventCount)
        => state >= 0 && eventCount > 0;

    /// <summary>
    /// Linear fade from 1 to 0. Example: elapsed 3 and duration 6 give 0.5. A negative elapsed time
    /// counts as 0, and a zero, negative or non-finite duration gives 0 at once.
    /// </summary>
    internal static float FadeGain(double elapsed, double duration)
    {
        if (!double.IsFinite(elapsed) || !double.IsFinite(duration) || duration <= 0)
            return 0;
        return (float)Math.Clamp(1 - Math.Max(0, elapsed) / duration, 0, 1);
    }
}
