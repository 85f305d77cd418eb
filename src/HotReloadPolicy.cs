using System;

namespace SelroTra.ReviveVoice;

// Keeps the development hot-reload poll cheap and bounded. Default cadence
// is 1s; the interval is clamped to 0.25s..10s.
internal static class HotReloadPolicy
{
    internal const double MinPollSeconds = 0.25;
    internal const double MaxPollSeconds = 10.0;
    internal const double DefaultPollSeconds = 1.0;

    internal static double PollInterval(double configuredSeconds)
    {
        // NaN or infinity falls back to 1s. For example, 0.1 becomes 0.25 and 30 becomes 10.
        if (!double.IsFinite(configuredSeconds))
        {
            return DefaultPollSeconds;
        }

        if (configuredSeconds < MinPollSeconds)
        {
            return MinPollSeconds;
        }

        if (configuredSeconds > MaxPollSeconds)
        {
            return MaxPollSeconds;
        }

        return configuredSeconds;
    }

    // The first poll always runs (nextPollAt is NaN); later polls wait out
    // the interval on the same realtime clock the mod keeps its own logs on.
    internal static bool ShouldPoll(double now, double nextPollAt)
    {
        if (!double.IsFinite(now))
        {
            // Without a clock, no poll ever runs; this is the opposite of the cooldown, which
            // fails open.
            return false;
        }

        if (!double.IsFinite(nextPollAt))
        {
            return true;
        }

        return now >= nextPollAt;
    }

    internal static bool HasChanged(
        bool fileExists,
        bool hasSnapshot,
        DateTime snapshotWriteUtc,
        long snapshotLength,
        DateTime writeUtc,
        long length
    )
    {
        if (!fileExists)
        {
            // A deleted file counts as a change only if it had a snapshot; a file that never
            // existed does not.
            return hasSnapshot;
        }

        if (!hasSnapshot)
        {
            return true;
        }

        // A different write time or a different length each counts as a change on its own.
        return writeUtc != snapshotWriteUtc || length != snapshotLength;
    }
}
