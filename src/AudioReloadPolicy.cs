namespace SelroTra.ReviveVoice;

/// <summary>
/// 自定义音频热重载决策模块
/// 内容全是判定条件，不执行任何加载操作
/// </summary>
internal static class AudioReloadPolicy
{
    /// <summary>
    /// 给出自定义热重载声音文件的最终决策
    ///
    /// hotReloadEnabled = false: None
    /// pathEmpty = true:         Fallback
    /// fileExists = false:       Fallback
    /// changeDetected = false:   None
    /// outcome = Parsed:         Apply
    /// outcome = Busy:           Retry
    /// outcome = Rejected:       KeepPrevious
    /// </summary>
    internal static ReloadAction Decide(bool hotReloadEnabled, bool changeDetected, bool pathEmpty, bool fileExists, LoadOutcome outcome)
    {
        if (!hotReloadEnabled)
        {
            // Hot-reload disabled: Ignore all later file changes and never enter probing/loading.
            return ReloadAction.None;
        }
        // Order matters: path and existence checks come before change detection, so a cleared path
        // or deleted file restores default audio even when nothing else changed.
        if (pathEmpty)
        {
            // Empty WAV path means user intent is default audio; restore if anything custom is active.
            return ReloadAction.Fallback;
        }
        if (!fileExists)
        {
            // Missing file is indistinguishable from a temporary write/rename gap, so restore default audio.
            return ReloadAction.Fallback;
        }
        if (!changeDetected)
        {
            // Existing file with unchanged time/size/path: do not decode or reload again.
            return ReloadAction.None;
        }

        // outcome is read only here; for disabled, blank-path, missing or unchanged files it is
        // ignored.
        switch (outcome)
        {
            // 成功解码 WAV 的情况，加载
            case LoadOutcome.Parsed:
                return ReloadAction.Apply;
            // 写入尚未完成或文件被锁住导致不能解码，退避重试
            case LoadOutcome.Busy:
                return ReloadAction.Retry;
            // 非法 WAV 的情况，保留之前的声音
            case LoadOutcome.Rejected:
                return ReloadAction.KeepPrevious;

            // Any other outcome value does nothing.
            default:
                return ReloadAction.None;
        }
    }
}
