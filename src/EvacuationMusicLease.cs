/*
 * While armed, records the music state number and that state's on-enter event names, for replay
 * when the takeover ends.
 */
using System;

namespace SelroTra.ReviveVoice;

internal sealed class EvacuationMusicLease
{
    private string[] _events = Array.Empty<string>();

    internal bool Armed { get; private set; }
    internal int PendingState { get; private set; } = -1;
    internal int PendingCount => _events.Length;

    internal bool Arm(int state, string[] events)
    {
        // A negative state is refused, so PendingState stays -1 whenever the lease is not armed.
        if (Armed || state < 0) return false;
        Armed = true;
        Refresh(state, events);
        return true;
    }

    internal void Refresh(int state, string[]? events)
    {
        if (!Armed || state < 0) return;
        PendingState = state;
        // A null list becomes empty, and blank names are dropped.
        _events = Array.FindAll(events ?? Array.Empty<string>(), static name => !string.IsNullOrWhiteSpace(name));
    }

    /// <summary>
    /// Returns the events only if the lease is armed, replay is requested, the inLevel flag holds
    /// and the state still matches. It disarms and clears in every case.
    /// </summary>
    internal string[] Release(bool replay, bool inLevel, int currentState)
    {
        var events = Armed && replay && inLevel && currentState == PendingState
            ? _events
            : Array.Empty<string>();
        Armed = false;
        PendingState = -1;
        _events = Array.Empty<string>();
        return events;
    }
}
