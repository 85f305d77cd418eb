/*
 * Tracks, for each nonzero target id, a time until which a new downed playback is refused. An
 * entry lasts 1800 seconds unless End removes it or Expire sweeps it out.
 */
using System.Collections.Generic;

namespace SelroTra.ReviveVoice;

internal sealed class DownedPlaybackLedger
{
    internal const double StateTimeoutSeconds = 1800;

    private readonly Dictionary<ulong, double> _expiresAt = new();

    internal int Count => _expiresAt.Count;

    /// <summary>
    /// Example: TryBegin(7, 100) stores 1900. Another call at 1900 returns false, while one at
    /// 1900.5 replaces the stale entry and stores 2400.5.
    /// </summary>
    internal bool TryBegin(ulong target, double now)
    {
        if (target is 0 || !double.IsFinite(now)) return false;
        if (_expiresAt.TryGetValue(target, out var expiresAt))
        {
            if (now <= expiresAt) return false;
            _expiresAt.Remove(target);
        }
        _expiresAt.Add(target, now + StateTimeoutSeconds);
        return true;
    }

    internal bool End(ulong target) => target is not 0 && _expiresAt.Remove(target);

    internal void Expire(double now, List<ulong> expired)
    {
        expired.Clear();
        if (!double.IsFinite(now)) return;
        // Keys are collected first and removed afterwards because the dictionary can't change
        // while it is enumerated.
        foreach (var state in _expiresAt)
        {
            if (now > state.Value) expired.Add(state.Key);
        }
        for (var i = 0; i < expired.Count; i++) _expiresAt.Remove(expired[i]);
    }

    internal void Clear() => _expiresAt.Clear();
}
