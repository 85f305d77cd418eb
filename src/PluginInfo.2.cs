/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace SelroTra.ReviveVoice;

internal static class PluginInfo
{
    internal const string Guid = "SelroTra.ReviveVoice";
    internal const string Name = "ReviveVoice";
    internal const string Version = "1.0.3";
}
