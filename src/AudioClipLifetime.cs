using UnityEngine;

namespace SelroTra.ReviveVoice;

/// <summary>
/// 自定义 AudioClip 的「存活判定」与「生命周期保护」。
/// 纯 UnityEngine.AudioClip，不触碰 ClipSource。
///
/// 双保险：
/// - 预防（Protect）：给 clip 设置 HideFlags.DontUnloadUnusedAsset，
///   使其不被 UnloadUnusedAssets 视为未使用资源而卸载。
/// - 兜底（IsLost）：检测 clip 是否已成为死句柄。
/// </summary>
internal static class AudioClipLifetime
{
    /// <summary>
    /// 判定我方持有的 C# 句柄是否已死。
    ///
    /// 检查1，自身引用为空
    ///
    /// 检查2，native 对象失活检测
    ///
    /// 检查3，采样数 / 长度无效
    ///
    /// 数据读取异常时，仅在引用已为空时视为死亡
    /// </summary>
    internal static bool IsLost(AudioClip clip)
    {
        try
        {
            // Checked first so the native and data probes below never run on a null reference.
            if (clip == null)
            {
                return true;
            }

            // 检查 2，native 对象失活检测
            try
            {
                if (!UnityEngine.Object.IsNativeObjectAlive(clip))
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                // 引擎接口不可用时，继续按 samples / length 判断。
            }

            // isNull and unreadable are false because both cases were settled above; zero samples
            // or a non-positive length counts as lost.
            return AudioRecoveryPolicy.IsLostState(false, clip.samples, clip.length, false);
        }
        catch (System.Exception)
        {
            // A throwing probe alone never marks the clip lost; only a null reference does.
            return clip == null;
        }
    }

    /// <summary>
    /// 运行时保护：把 hideFlags 设为 DontUnloadUnusedAsset，
    /// 使 clip 不被 UnloadUnusedAssets 卸载。
    /// </summary>
    internal static void Protect(AudioClip clip)
    {
        if (clip == null)
        {
            return;
        }

        try
        {
            // 运行时如果抛异常就忽略，由 IsLost 兜底
            clip.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
        }
        catch (System.Exception)
        {
        }
    }
}
