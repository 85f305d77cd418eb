/*
 * Lets each key through at most once per time window. It stores the last accepted time for each
 * key.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.ReviveVoice;

internal sealed class PerKeyRateLimit
{
    private readonly double _windowSeconds;
    private readonly Dictionary<string, double> _lastAt = new(StringComparer.Ordinal);

    internal PerKeyRateLimit(double windowSeconds)
    {
        // A window of zero or less becomes zero, so every call passes unless the time goes
        // backward.
        _windowSeconds = windowSeconds > 0 ? windowSeconds : 0;
    }

    internal int Count => _lastAt.Count;

    internal bool ShouldLog(string key, double now)
    {
        if (string.IsNullOrEmpty(key) || !double.IsFinite(now))
            return false;

        // Example: with a window of 5 and a key accepted at 10, a call at 14 is refused and the
        // stored time stays 10, so a call at 15 passes.
        if (_lastAt.TryGetValue(key, out double previous) &&
            now - previous < _windowSeconds)
            return false;

        _lastAt[key] = now;
        return true;
    }

    internal void Clear() => _lastAt.Clear();
}
