/*
 * Keeps at most one revive session per target id and turns revive events into playback commands
 * for the caller to act on. Begin starts, refreshes or hands over a session; Release and Complete
 * end one; Expire stops sessions with no Begin in the last 20 seconds; and Clear stops all of
 * them. A result of None means nothing changed.
 */
using System.Collections.Generic;

namespace SelroTra.ReviveVoice;

internal enum PlaybackCommand { None, Start, Restart, Stop, Complete }

internal readonly struct PlaybackTransition
{
    internal PlaybackCommand Command { get; }
    internal ulong Target { get; }
    internal ulong Reviver { get; }
    internal ulong PreviousReviver { get; }
    internal static PlaybackTransition None => new(PlaybackCommand.None, 0, 0);
    internal PlaybackTransition(PlaybackCommand command, ulong target, ulong reviver, ulong previousReviver = 0)
    {
        Command = command; Target = target; Reviver = reviver; PreviousReviver = previousReviver;
    }
}

internal sealed class RevivePlaybackLedger
{
    internal const double ActiveTimeoutSeconds = 20.0;
    internal int Count => _sessions.Count;

    /// <summary>
    /// Zero ids, a target reviving itself and a non-finite clock are ignored. The same reviver
    /// calling again only pushes the deadline out, so now 100 gives ExpiresAt 120, and returns
    /// None. A different reviver takes over the session, and the result is Restart carrying the
    /// displaced reviver.
    /// </summary>
    internal PlaybackTransition Begin(ulong target, ulong reviver, double now)
    {
        if (target == 0 || reviver == 0 || target == reviver || !double.IsFinite(now))
            return PlaybackTransition.None;
        if (_sessions.TryGetValue(target, out var current))
        {
            if (current.Reviver == reviver)
            {
                current.ExpiresAt = now + ActiveTimeoutSeconds;
                // Session is a struct, so the edited copy must be written back or the new deadline
                // is lost.
                _sessions[target] = current;
                return PlaybackTransition.None;
            }
            _sessions[target] = new Session { Reviver = reviver, ExpiresAt = now + ActiveTimeoutSeconds };
            return new PlaybackTransition(PlaybackCommand.Restart, target, reviver, current.Reviver);
        }
        _sessions.Add(target, new Session { Reviver = reviver, ExpiresAt = now + ActiveTimeoutSeconds });
        return new PlaybackTransition(PlaybackCommand.Start, target, reviver);
    }

    /// <summary>
    /// Only the reviver that owns the session can end it here. The result is Complete if the target
    /// is alive and Stop otherwise.
    /// </summary>
    internal PlaybackTransition Release(ulong target, ulong reviver, bool targetIsAlive)
    {
        if (target == 0 || reviver == 0 || !_sessions.TryGetValue(target, out var session) || session.Reviver != reviver)
            return PlaybackTransition.None;
        _sessions.Remove(target);
        return new PlaybackTransition(targetIsAlive ? PlaybackCommand.Complete : PlaybackCommand.Stop, target, reviver);
    }

    /// <summary>
    /// Ends the session whichever reviver holds it and reports that reviver.
    /// </summary>
    internal PlaybackTransition Complete(ulong target)
    {
        if (target == 0 || !_sessions.TryGetValue(target, out var session))
            return PlaybackTransition.None;
        _sessions.Remove(target);
        return new PlaybackTransition(PlaybackCommand.Complete, target, session.Reviver);
    }

    internal List<PlaybackTransition> Expire(double now)
    {
        var transitions = new List<PlaybackTransition>();
        if (!double.IsFinite(now))
            return transitions;
        // Keys are removed after the loop because a Dictionary cannot change while it is being
        // enumerated. A session with ExpiresAt 120 survives at now 120 and stops at 120.5.
        var expired = new List<ulong>();
        foreach (var pair in _sessions)
        {
            if (now <= pair.Value.ExpiresAt)
                continue;
            expired.Add(pair.Key);
            transitions.Add(new PlaybackTransition(PlaybackCommand.Stop, pair.Key, pair.Value.Reviver));
        }
        for (var i = 0; i < expired.Count; i++)
            _sessions.Remove(expired[i]);
        return transitions;
    }

    internal List<PlaybackTransition> Clear()
    {
        var transitions = new List<PlaybackTransition>(_sessions.Count);
        foreach (var pair in _sessions)
            transitions.Add(new PlaybackTransition(PlaybackCommand.Stop, pair.Key, pair.Value.Reviver));
        _sessions.Clear();
        return transitions;
    }

    private struct Session { internal ulong Reviver; internal double ExpiresAt; }
    private readonly Dictionary<ulong, Session> _sessions = new();
}
