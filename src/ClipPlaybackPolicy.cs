/*
 * Decides whether a clip has finished. A positive playback position is checked first; at position
 * 0 the elapsed time decides, no end is declared while audio is frozen, and length plus 0.5 s
 * forces an end.
 */
namespace SelroTra.ReviveVoice;

/// <summary>
/// 语音播放结束判定
/// 播放位置有效时按播放位置判定；播放位置为 0 时按已播放时间判定，
/// 音频冻结期间不判结束，超过 clip 长度加宽限时间后强制判结束
/// </summary>
internal static class ClipPlaybackPolicy
{
    // 判定结束的播放位置容差 0.05 秒
    internal const double EndToleranceSeconds = 0.05;

    // 超过 clip 长度后的强制结束宽限
    internal const double ReleaseGraceSeconds = 0.5;

    /// <summary>
    /// isPlaying、playbackPosition、clipLength、elapsedSeconds 和 audioFreeze 共同决定 Clip 的播放结束状态
    /// </summary>
    internal static bool IsFinished(bool isPlaying, double playbackPosition, double clipLength, double elapsedSeconds, bool audioFreeze)
    {
        // Any NaN or infinite input counts as finished, so bad timing cannot keep a source alive.
        if (!IsValidTiming(playbackPosition, clipLength, elapsedSeconds))
        {
            return true;
        }
        if (clipLength <= 0)
        {
            return true;
        }
        if (playbackPosition > 0)
        {
            return IsPositionFinished(playbackPosition, clipLength, elapsedSeconds);
        }
        if (audioFreeze)
        {
            return false;
        }
        // With a 2.0 s clip, 2.5 s elapsed ends it even if isPlaying is still true.
        if (elapsedSeconds >= clipLength + ReleaseGraceSeconds)
        {
            return true;
        }

        // Between the clip length and the grace limit, it ends only once the source reports not
        // playing.
        return !isPlaying && elapsedSeconds >= clipLength;
    }

    /// <summary>
    /// playbackPosition、clipLength 与 elapsedSeconds 是否均为有限数
    /// </summary>
    private static bool IsValidTiming(double playbackPosition, double clipLength, double elapsedSeconds)
    {
        return double.IsFinite(playbackPosition) && double.IsFinite(clipLength) && double.IsFinite(elapsedSeconds);
    }

    /// <summary>
    /// 播放位置接近结尾，且已播放时间达到 clip 长度时判结束
    /// </summary>
    private static bool IsPositionFinished(double playbackPosition, double clipLength, double elapsedSeconds)
    {
        // With a 2.0 s clip, position 1.94 is below 1.95 and not finished. Position 1.96 finishes
        // once 2.0 s have elapsed.
        if (playbackPosition < clipLength - EndToleranceSeconds)
        {
            return false;
        }

        return elapsedSeconds >= clipLength;
    }
}
