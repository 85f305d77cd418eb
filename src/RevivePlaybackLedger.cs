/*
 * Tracks at most one reviver per target, each with an expiry time, and reports every change as a
 * PlaybackTransition for the caller to carry out. Begin starts, refreshes or hands over a session.
 * Release and Complete remove one. Expire and Clear sweep sessions, and each entry they remove
 * yields a Stop. The ledger plays nothing itself, so the caller must apply every transition it
 * returns. Expire must be given times from the same clock as Begin, or timeouts never fire.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.ReviveVoice;

internal sealed class RevivePlaybackLedger
{
    /// <summary>
    /// A session lasts this long after its latest Begin. For example, Begin at 100 expires only
    /// once Expire sees a time above 120.
    /// </summary>
    internal const double ActiveTimeoutSeconds = 20.0;
    private readonly Dictionary<ulong, Session> _sessions = new Dictionary<ulong, Session>();

    internal int Count => _sessions.Count;

    internal PlaybackTransition Begin(ulong target, ulong reviver, double now)
    {
        // Zero ids, a reviver reviving itself and non-finite times are ignored without changing
        // any state.
        if (target == 0 || reviver == 0 || target == reviver || !double.IsFinite(now))
            return PlaybackTransition.None;

        if (_sessions.TryGetValue(target, out Session existing))
        {
            if (existing.Reviver == reviver)
            {
                // A repeat Begin from the same reviver only pushes the deadline back and returns
                // None, so playback does not restart.
                existing.ExpiresAt = now + ActiveTimeoutSeconds;
                // Session is a struct, so the changed copy must be written back or the new
                // deadline would be lost.
                _sessions[target] = existing;
                return PlaybackTransition.None;
            }

            _sessions[target] = new Session { Reviver = reviver, ExpiresAt = now + ActiveTimeoutSeconds };
            // A different reviver takes over the target; Restart also carries the previous reviver
            // so the caller can stop its audio.
            return new PlaybackTransition(PlaybackCommand.Restart, target, reviver, existing.Reviver);
        }

        _sessions.Add(target, new Session { Reviver = reviver, ExpiresAt = now + ActiveTimeoutSeconds });
        return new PlaybackTransition(PlaybackCommand.Start, target, reviver);
    }

    internal PlaybackTransition Release(ulong target, ulong reviver, bool targetIsAlive)
    {
        // Only the recorded reviver can release. A stale or foreign release returns None and
        // leaves the session in place.
        if (target == 0 || reviver == 0 ||
            !_sessions.TryGetValue(target, out Session existing) || existing.Reviver != reviver)
            return PlaybackTransition.None;

        _sessions.Remove(target);
        // A living target yields Complete; otherwise the release yields Stop.
        return new PlaybackTransition(
            targetIsAlive ? PlaybackCommand.Complete : PlaybackCommand.Stop,
            target,
            reviver);
    }

    /// <summary>
    /// Unlike Release, this ends the session no matter which reviver holds it.
    /// </summary>
    internal PlaybackTransition Complete(ulong target)
    {
        if (target == 0 || !_sessions.TryGetValue(target, out Session existing))
            return PlaybackTransition.None;

        _sessions.Remove(target);
        return new PlaybackTransition(PlaybackCommand.Complete, target, existing.Reviver);
    }

    internal List<PlaybackTransition> Expire(double now)
    {
        var transitions = new List<PlaybackTransition>();
        if (!double.IsFinite(now))
            return transitions;

        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var expired = new List<ulong>();
        foreach (KeyValuePair<ulong, Session> pair in _sessions)
        {
            // A time equal to the deadline still counts as active; only a later time expires the
            // session.
            if (now <= pair.Value.ExpiresAt) continue;
            expired.Add(pair.Key);
            transitions.Add(new PlaybackTransition(PlaybackCommand.Stop, pair.Key, pair.Value.Reviver));
        }

        foreach (ulong key in expired)
            _sessions.Remove(key);
        return transitions;
    }

    internal List<PlaybackTransition> Clear()
    {
        var transitions = new List<PlaybackTransition>(_sessions.Count);
        foreach (KeyValuePair<ulong, Session> pair in _sessions)
            transitions.Add(new PlaybackTransition(PlaybackCommand.Stop, pair.Key, pair.Value.Reviver));
        _sessions.Clear();
        return transitions;
    }

    private struct Session
    {
        internal ulong Reviver;
        internal double ExpiresAt;
    }
}
