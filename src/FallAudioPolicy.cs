/*
 * Plain data shapes for a fall cue: a snapshot of the exit state, the kinds of decision and an
 * outcome record. None of them holds any logic.
 */
namespace SelroTra.ReviveVoice;

internal struct FallExitState
{
    internal bool Known;
    internal int Last;
    internal int Current;
    internal bool DamageSuppressed;
}

internal enum FallCueDecision
{
    Play,
    Gated,
    PlayerUnresolved,
    RemotePlayer,
}

internal struct FallCueOutcome
{
    internal bool Play;
    internal string? Reason;
    internal double DropMeters;
    internal double AirSeconds;
    internal bool GeometryKnown;
}
