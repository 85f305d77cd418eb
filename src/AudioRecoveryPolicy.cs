/*
 * Pure calculations for rebuilding a lost custom clip: whether it counts as lost, when to retry
 * after failures with capped doubling back-off, and when retired or orphaned clips may be kept or
 * released. IsLostState is the final step of AudioClipLifetime.IsLost. CanOrphan delegates to
 * CanRetire, so orphan counts are checked against the same limit.
 */
namespace SelroTra.ReviveVoice;

/// <summary>
/// 客户端语音失效后的重建判定、重试时间与释放时间计算，
/// 不执行 Unity 调用
/// </summary>
internal static class AudioRecoveryPolicy
{
    // 重建失败后的退避时长
    internal const double BaseDelaySeconds = 1.0;
    internal const double MaxDelaySeconds = 60.0;

    // 退库 clip 的释放宽限与容量上限
    internal const double RetiredGraceSeconds = 0.5;
    internal const int MaxRetiredClips = 32;
    internal const int MaxOrphanClips = 32;

    // 热重载关闭时的轮询间隔
    internal const double PollSecondsWhenHotReloadOff = 2.0;

    /// <summary>
    /// 失败次数对应的退避时长：连续失败时加倍等待，上限为 MaxDelaySeconds
    /// </summary>
    internal static double Delay(int failures)
    {
        if (failures <= 0)
        {
            return BaseDelaySeconds;
        }

        // The exponent stops at 6. One failure waits 2 s and three wait 8 s. Six or more would be
        // 64 s, which the next line clamps to 60 s.
        int allowedMax = failures > 6 ? 6 : failures;
        double delay = BaseDelaySeconds * System.Math.Pow(2.0, allowedMax);

        return delay > MaxDelaySeconds ? MaxDelaySeconds : delay;
    }

    /// <summary>
    /// 是否应该尝试重建：当前 clip 判定为已失效，且开关允许，且重试时间已经到来
    /// </summary>
    internal static bool ShouldAttempt(bool lost, bool gateOpen, double now, double nextAttemptAt)
    {
        if (!lost || !gateOpen)
        {
            return false;
        }
        if (!double.IsFinite(now))
        {
            return false;
        }
        // A non-finite retry time, such as the PositiveInfinity that NextAttempt returns for a
        // non-finite clock, allows an attempt at once instead of blocking forever.
        if (!double.IsFinite(nextAttemptAt))
        {
            return true;
        }

        return now >= nextAttemptAt;
    }

    /// <summary>
    /// 计算下次可以重试重建的时间；now 不是有限值时返回正无穷大
    /// </summary>
    internal static double NextAttempt(double now, int failures)
    {
        // A non-finite now gives PositiveInfinity, which ShouldAttempt treats as "attempt
        // immediately" once the clock is finite again.
        return !double.IsFinite(now) ? double.PositiveInfinity : now + Delay(failures);
    }

    /// <summary>
    /// 汇总 C#、native、数据探针结果
    /// </summary>
    internal static bool IsLostState(bool isNull, int samples, float length, bool unreadable)
    {
        if (isNull)
        {
            return true;
        }

        // 数据不可读时不判死
        if (unreadable)
        {
            // A read failure is not proof of death, so it never triggers a rebuild on its own.
            return false;
        }
        if (samples <= 0)
        {
            return true;
        }

        // Positive samples with a zero or negative length still count as lost.
        return length <= 0f;
    }

    /// <summary>
    /// 目标文件存在且可用时，优先使用自定义语音
    /// </summary>
    internal static bool PreferCustomFile(bool fileExists, bool fileUsable)
    {
        return fileExists && fileUsable;
    }

    /// <summary>
    /// 自定义声音能否退库：由我方持有、尚未失效且退库数量未达上限
    /// </summary>
    internal static bool CanRetire(bool ownedExternal, bool alreadyLost, int retiredCount)
    {
        return ownedExternal && !alreadyLost && retiredCount < MaxRetiredClips;
    }

    /// <summary>
    /// 能否存入孤儿列表：尚未失效且数量未达上限
    /// </summary>
    internal static bool CanOrphan(bool alreadyLost, int orphanCount)
    {
        // Owned is fixed to true, so only the lost flag and the count limit decide.
        return CanRetire(ownedExternal: true, alreadyLost, orphanCount);
    }

    /// <summary>
    ///  Retired 释放条件：
    ///  不在播放中，宽限期已过（now >= notBefore），且已到达重试时间（now >= nextAttemptAt）
    /// </summary>
    internal static bool ShouldReleaseRetired(bool playing, double now, double notBefore, double nextAttemptAt)
    {
        // 处于播放期间不释放
        if (playing)
        {
            return false;
        }

        // 当前时间非有限值
        if (!double.IsFinite(now))
        {
            return false;
        }

        // 当前时间早于宽限过期时间
        if (now < notBefore)
        {
            // The grace period is checked before the retry time, so a non-finite retry time cannot
            // skip it.
            return false;
        }

        // 重试时间不是有限值
        if (!double.IsFinite(nextAttemptAt))
        {
            // A non-finite retry time no longer holds back release once the grace period has
            // passed.
            return true;
        }

        return now >= nextAttemptAt;
    }
}
