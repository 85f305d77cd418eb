/*
 * Silences the game's music machine while the replacement track plays and restores it afterwards.
 * Arm stops the machine's current sound and leases the current state's on-enter event names. The
 * PostEvents hook then calls TryTakeOver to suppress new native events, and the ChangeState hook
 * calls Refresh so the lease follows state changes. Release posts the leased events again only
 * when replay is requested and both the game state and the music state still match their
 * snapshots. _snapshotContext holds the game state number seen at Arm or at the last Refresh, and
 * -1 when unarmed.
 */
using System;
using System.Collections.Generic;
using GameData;

namespace SelroTra.ReviveVoice;

internal static class EvacuationMusicTakeover
{
    private static readonly EvacuationMusicLease Lease = new();
    private static int _snapshotContext = -1;

    internal static bool Armed => Lease.Armed;

    /// <summary>
    /// Arming needs a supported game state, a machine with a sound, a nonnegative music state and
    /// at least one on-enter event. Otherwise nothing is stopped and false is returned.
    /// </summary>
    internal static bool Arm()
    {
        if (Armed) return true;
        try
        {
            var machine = MusicManager.Machine;
            if (!SupportsContext(Context())) return false;
            if (machine == null || machine.Sound is null) return false;
            var state = (int)machine.CurrentState;
            var events = Names(machine.GetState(state)?.m_dataBlock?.m_EventsOnEnter);
            if (!EvacuationCuePolicy.CanTakeOver(state, events.Length) || !Lease.Arm(state, events)) return false;
            // The context is snapshotted before stopping, so Release can tell whether the game
            // state has changed since.
            _snapshotContext = Context();
            machine.Sound.Stop();
            SafeLog.Info($"[EVAC] native music takeover armed; state={machine.CurrentState}; pending={Lease.PendingCount}; stop=attempted; t={UnityEngine.Time.realtimeSinceStartup:0.000}.");
            return true;
        }
        catch (Exception exception)
        {
            // Releasing with replay posts the leased events back if the lease was already armed
            // when the failure occurred.
            SafeLog.Warning($"[EVAC] native takeover unavailable; error={exception.GetType().Name}: {exception.Message}.");
            Release(replayVanilla: true, "arm-failed");
            return false;
        }
    }

    /// <summary>
    /// Follows the machine to its new state, so a later Release replays that state's events rather
    /// than the ones seen at Arm.
    /// </summary>
    internal static void Refresh()
    {
        if (!Armed) return;
        var machine = MusicManager.Machine;
        if (machine == null) return;
        var state = (int)machine.CurrentState;
        Lease.Refresh(state, Names(machine.GetState(state)?.m_dataBlock?.m_EventsOnEnter));
        _snapshotContext = Context();
    }

    /// <summary>
    /// Returning true makes the caller skip the native events. A level ending releases without
    /// replay. A disabled or silent replacement releases with replay and lets the native events
    /// through.
    /// </summary>
    internal static bool TryTakeOver(
        MUS_Base? state,
        Il2CppSystem.Collections.Generic.List<MusicEventData>? events)
    {
        if (!Armed) return false;
        if (!SupportsContext(Context()))
        {
            Release(replayVanilla: false, "level-ended");
            return false;
        }
        if (!EvacuationCue.GateOpen || !EvacuationCue.IsPlaying)
        {
            Release(replayVanilla: true, "replacement-unavailable");
            return false;
        }
        // The lease is refreshed from the machine's current state before the events are
        // suppressed.
        Refresh();
        SafeLog.Info($"[EVAC] native music events suppressed; state={state?.StateName}; events={events?.Count ?? 0}.");
        return true;
    }

    /// <summary>
    /// Posts each leased event separately, so one failing post doesn't stop the rest, and replayed
    /// counts only successful posts. If anything else throws, the lease is dropped without replay.
    /// </summary>
    internal static void Release(bool replayVanilla, string reason)
    {
        if (!Armed) return;
        try
        {
            var machine = MusicManager.Machine;
            var currentState = machine == null ? -1 : (int)machine.CurrentState;
            var context = Context();
            var pendingState = Lease.PendingState;
            var restore = EvacuationCuePolicy.CanRestoreContext(
                _snapshotContext,
                context,
                SupportsContext(context));
            var events = Lease.Release(replayVanilla, restore, currentState);
            _snapshotContext = -1;
            var replayed = 0;
            if (machine != null && machine.Sound is not null)
            {
                foreach (var name in events)
                {
                    try
                    {
                        machine.Sound.Post(name);
                        replayed++;
                    }
                    catch (Exception exception)
                    {
                        SafeLog.Warning($"[EVAC] native music restore failed; event={name}; error={exception.GetType().Name}.");
                    }
                }
            }
            SafeLog.Info($"[EVAC] native takeover released; reason={reason}; replayed={replayed}; state={currentState}; snapshotState={pendingState}; t={UnityEngine.Time.realtimeSinceStartup:0.000}.");
        }
        catch (Exception exception)
        {
            Lease.Release(replay: false, inLevel: false, currentState: -1);
            _snapshotContext = -1;
            SafeLog.Warning($"[EVAC] native takeover release failed; reason={reason}; error={exception.GetType().Name}.");
        }
    }

    /// <summary>
    /// Returns -1 when the game state can't be read, and SupportsContext rejects -1.
    /// </summary>
    private static int Context() { try { return (int)GameStateManager.CurrentStateName; } catch { return -1; } }

    private static bool SupportsContext(int context)
        => context is (int)eGameStateName.InLevel or (int)eGameStateName.ExtractionSuccess or (int)eGameStateName.LevelCompleted;

    /// <summary>
    /// Copies event names out of the native list, skipping null entries and blank names; a null
    /// list gives an empty array.
    /// </summary>
    private static string[] Names(
        Il2CppSystem.Collections.Generic.List<MusicEventData>? events)
    {
        var names = new List<string>();
        if (events is not null)
        {
            for (var i = 0; i < events.Count; i++)
            {
                var name = events[i]?.eventName;
                if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
            }
        }
        return names.ToArray();
    }
}
