/*
 * Maps a release reason to letting the current voice play to its end or stopping it at once.
 */
namespace SelroTra.ReviveVoice;

/// <summary>
/// 决定语音释放时是继续播放完毕还是立即停止
/// </summary>
internal static class AudioRetentionPolicy
{
    /// <summary>
    /// 根据释放原因返回保留决策
    /// </summary>
    internal static AudioRetention OnRelease(AudioReleaseReason reason)
    {
        switch (reason)
        {
            case AudioReleaseReason.Completed:
            case AudioReleaseReason.TriggerReused:
            case AudioReleaseReason.UserStop:
            case AudioReleaseReason.VolumeZero:
                return AudioRetention.KeepPlaying;

            // Downed 优先时立即停止
            case AudioReleaseReason.DownedPriority:
                return AudioRetention.StopNow;

            // Any reason not listed, including values outside the enum, stops at once, the same as
            // DownedPriority.
            default:
                return AudioRetention.StopNow;
        }
    }
}
