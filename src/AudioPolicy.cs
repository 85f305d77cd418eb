/*
 * Declares shared enums for audio cues, how long audio is kept, why it is released and the phases
 * of an evacuation, plus named integer state values. None of them holds any logic.
 */
namespace SelroTra.ReviveVoice;

internal enum AudioCue
{
    Rescue,
    Downed,
    Fall,
}

internal enum AudioRetention
{
    KeepPlaying,
    StopNow,
}

internal enum AudioReleaseReason
{
    StateEnded,
    AttemptInterrupted,
    AttemptGraceElapsed,
    AttemptExpired,
    ClipFinished,
    FeatureDisabled,
    HostDestroyed,
    DownedPriority,
    Completed,
    TriggerReused,
    UserStop,
    VolumeZero,
}

internal enum EvacuationPhase
{
    Idle,
    Starting,
    Playing,
    Fading,
    Done,
}

internal static class PlocState
{
    /// <summary>
    /// Only these four state numbers are named here; the values between them have no names.
    /// </summary>
    internal const int Stand = 0;
    internal const int Jump = 3;
    internal const int Fall = 4;
    internal const int ClimbLadder = 8;
}
