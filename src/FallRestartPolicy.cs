namespace SelroTra.ReviveVoice;

/// <summary>
/// Fall 启动重入规则
/// 现存 fall 语音开始后 250 ms 内再次触发时，保留现存语音不重启
/// </summary>
internal static class FallRestartPolicy
{
    internal const double RestartGuardSeconds = 0.25;

    /// <summary>
    /// 当 Fall 语音启动前，确定是否应该保留现存的 clip
    /// </summary>
    internal static bool ShouldKeepExisting(bool hasSource, bool existingFinished, double elapsedSinceStart)
    {
        if (!hasSource) return false;
        if (existingFinished) return false;
        // A non-finite elapsed time allows a restart. Example: a retrigger at 0.1 s keeps the
        // line; at 0.25 s or later it restarts.
        if (!double.IsFinite(elapsedSinceStart)) return false;

        // 仍在重入保护时间内，保留现存语音
        return elapsedSinceStart < RestartGuardSeconds;
    }
}
