/*
 * Constant identity strings: id, display name and version.
 */
namespace SelroTra.ReviveVoice;

internal static class PluginInfo
{
    internal const string Guid = "SelroTra.ReviveVoice";
    internal const string Name = "ReviveVoice";
    internal const string Version = "1.0.37";
}
