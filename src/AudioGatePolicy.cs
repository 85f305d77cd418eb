namespace SelroTra.ReviveVoice;

/// <summary>
/// 声音总开关策略模块
/// </summary>
internal static class AudioGatePolicy
{
    /// <summary>
    /// 是否允许播放对应词条
    /// </summary>
    internal static bool CanPlay(bool masterSwitch, bool cueSwitch)
    {
        // Both switches must be on; the master switch overrides every per-cue switch.
        return masterSwitch && cueSwitch;
    }
}
