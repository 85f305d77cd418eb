/*
 * Decides what happens to rescue audio when a rescue ends, and times the delayed stop of a
 * cancelled one. RescueInterruptPolicy maps each way a rescue can end to a cause, and only a
 * Cancelled cause leads to stopping the clip, after a delay of StopDeferralSeconds.
 * RescueStopDeferrals records a start time per target, so a caller can later ask whether that
 * delay has run out.
 */
using System.Collections.Generic;

namespace SelroTra.ReviveVoice;

internal static class RescueInterruptPolicy
{
    internal const double StopDeferralSeconds = 0.35;

    internal static bool ShouldDeferStop(RescueEndCause cause)
    {
        return cause == RescueEndCause.Cancelled;
    }

    internal static string Describe(RescueEndCause cause)
    {
        return cause switch
        {
            RescueEndCause.Cancelled => "cancelled",
            RescueEndCause.Completed => "completed",
            RescueEndCause.StateEnded => "state-ended",
            _ => "unknown",
        };
    }

    internal static string DescribeAudio(RescueAudioAction action)
    {
        return action == RescueAudioAction.StopNow ? "stop" : "keep";
    }

    internal static RescueAudioAction OnEnd(RescueEndCause cause)
    {
        return cause == RescueEndCause.Cancelled
            ? RescueAudioAction.StopNow
            : RescueAudioAction.KeepPlaying;
    }

    /// <summary>
    /// A release while the target is alive counts as a completed rescue; otherwise it counts as
    /// cancelled.
    /// </summary>
    internal static RescueEndCause FromRelease(bool targetIsAlive)
    {
        return targetIsAlive ? RescueEndCause.Completed : RescueEndCause.Cancelled;
    }

    internal static RescueEndCause FromStateExit()
    {
        return RescueEndCause.StateEnded;
    }

    internal static RescueEndCause FromTimeout()
    {
        return RescueEndCause.StateEnded;
    }

    internal static RescueEndCause FromLateCompletion(bool withinGrace)
    {
        return withinGrace ? RescueEndCause.Completed : RescueEndCause.StateEnded;
    }

    internal static RescueEndCause FromReplacement()
    {
        return RescueEndCause.Cancelled;
    }

    /// <summary>
    /// Self-check of the mapping: it stays true as long as only Cancelled maps to StopNow.
    /// </summary>
    internal static bool IsDistinct()
    {
        return OnEnd(RescueEndCause.Cancelled) == RescueAudioAction.StopNow &&
            OnEnd(RescueEndCause.Completed) == RescueAudioAction.KeepPlaying &&
            OnEnd(RescueEndCause.StateEnded) == RescueAudioAction.KeepPlaying;
    }
}

internal sealed class RescueStopDeferrals
{
    private readonly Dictionary<ulong, double> _started = new Dictionary<ulong, double>();

    internal int Count { get { return _started.Count; } }

    /// <summary>
    /// Target 0 and non-finite times are rejected with false. Deferring a target that is already
    /// pending overwrites its start time, which restarts the window.
    /// </summary>
    internal bool Defer(ulong target, double now)
    {
        if (target == 0UL || !double.IsFinite(now))
        {
            return false;
        }
        _started[target] = now;
        return true;
    }

    internal bool TryCancel(ulong target)
    {
        return _started.Remove(target);
    }

    internal bool IsPending(ulong target)
    {
        return _started.ContainsKey(target);
    }

    internal double AgeOf(ulong target, double now)
    {
        if (!double.IsFinite(now) || !_started.TryGetValue(target, out var start))
        {
            return double.NaN;
        }
        return now - start;
    }

    /// <summary>
    /// One-shot check: it returns true and drops the entry once now reaches start + 0.35. For
    /// example, a stop deferred at 10.0 gives false at 10.2 and true at 10.4, then false afterwards
    /// because the entry is gone.
    /// </summary>
    internal bool IsDue(ulong target, double now)
    {
        if (!double.IsFinite(now) || !_started.TryGetValue(target, out var start) ||
            now < start + RescueInterruptPolicy.StopDeferralSeconds)
        {
            return false;
        }
        _started.Remove(target);
        return true;
    }

    internal void Clear()
    {
        _started.Clear();
    }
}
