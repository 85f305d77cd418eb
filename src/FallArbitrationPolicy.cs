namespace SelroTra.ReviveVoice;

/// <summary>
/// 与 Downed 的优先级仲裁：现存 Downed 语音尚未播放完毕时，本次 fall 请求放弃
/// </summary>
internal static class FallArbitrationPolicy
{
    /// <summary>
    /// 如果现存的语音播放源尚未播放完毕，则返回 true，
    /// 不让 fall 抢入
    /// </summary>
    internal static bool ShouldYieldToDowned(bool hasSource, bool existingFinished)
    {
        // Same test as ClipStartPolicy.ShouldKeepExisting; true means this fall request is
        // dropped.
        return hasSource && !existingFinished;
    }
}
