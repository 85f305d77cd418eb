/*
 * Enums for reload choices and for stopping rescue audio and why it ended.
 */
namespace SelroTra.ReviveVoice;

internal enum ReloadAction
{
    None,
    Retry,
    Apply,
    KeepPrevious,
    Fallback,
}

internal enum RescueAudioAction
{
    KeepPlaying,
    StopNow,
}

internal enum RescueEndCause
{
    Cancelled,
    Completed,
    StateEnded,
}
