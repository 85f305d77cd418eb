namespace SelroTra.ReviveVoice;

/// <summary>
/// Null-tolerant logging wrappers. When <see cref="Plugin.Instance"/> is not set
/// yet, or logging fails, these helpers quietly do nothing.
/// </summary>
internal static class SafeLog
{
    internal static void Info(string message)
    {
        // A failure inside the logger is swallowed, so a log call never throws to its caller.
        try { Plugin.Instance?.Log.LogInfo(message); } catch { }
    }

    internal static void Warning(string message)
    {
        try { Plugin.Instance?.Log.LogWarning(message); } catch { }
    }

    internal static void Error(string message)
    {
        try { Plugin.Instance?.Log.LogError(message); } catch { }
    }
}
