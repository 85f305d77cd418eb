/*
 * Commands a playback transition can carry; None means do nothing.
 */
namespace SelroTra.ReviveVoice;

internal enum PlaybackCommand
{
    None,
    Start,
    Restart,
    Stop,
    Complete,
}
