/*
 * Allows at most one tick per frame number by comparing it with the last frame that ticked.
 */
namespace SelroTra.ReviveVoice;

internal static class TickFramePolicy
{
    internal static bool ShouldTick(int frameCount, int lastTickFrame)
    {
        return frameCount != lastTickFrame;
    }
}
