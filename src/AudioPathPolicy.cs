/*
 * Turns a configured custom sound path into a full absolute path, or null when nothing usable can
 * be built. Rooted paths are only normalized; relative paths are joined to the plugin directory,
 * or to the fallback directory when the plugin directory is blank, and any path exception also
 * yields null.
 */
namespace SelroTra.ReviveVoice;

/// <summary>
/// 自定义声音路径读取规则
/// </summary>
internal static class AudioPathPolicy
{
    /// <summary>
    /// 解析自定义声音路径
    /// </summary>
    internal static string Resolve(string configuredPath, string pluginDirectory, string fallbackDirectory)
    {
        // 空串与 null 均按「未配置」处理
        if (string.IsNullOrWhiteSpace(configuredPath))
            {
                return null;
            }

            string trimmedPath = configuredPath.Trim();

            try
            {
                // 绝对路径直接规范化后返回
                if (System.IO.Path.IsPathRooted(trimmedPath))
                {
                    return System.IO.Path.GetFullPath(trimmedPath);
                }
                // For example, "voice.wav" with a blank plugin directory is resolved against the
                // fallback directory instead.
                string baseDirectory = string.IsNullOrWhiteSpace(pluginDirectory)
                    ? fallbackDirectory
                    : pluginDirectory;

                if (string.IsNullOrWhiteSpace(baseDirectory))
                {
                    return null;
                }

                return System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDirectory.Trim(), trimmedPath));
            }
            catch (System.Exception)
            {
                return null;
            }
    }
}
