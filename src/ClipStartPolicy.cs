namespace SelroTra.ReviveVoice;

/// <summary>
/// 声音前置判定
/// </summary>
internal static class ClipStartPolicy
{
    /// <summary>
    /// 现存播放源尚未播放完毕时保留不停，否则可以停止
    /// </summary>
    internal static bool ShouldKeepExisting(bool hasSource, bool existingFinished)
    {
        // With no source there is nothing to keep, whatever existingFinished says.
        return hasSource && !existingFinished;
    }
}
