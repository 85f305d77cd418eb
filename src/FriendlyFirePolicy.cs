using System;

namespace SelroTra.ReviveVoice;

// Pure decision rules for the friendly fire observation, so they can be
// tested without Unity, BepInEx or a live IL2CPP runtime.
internal static class FriendlyFirePolicy
{
    internal enum Decision
    {
        Announce,
        Unattributed,
        NotFriendlyFire,
        Duplicate,
        Cooldown,
    }

    // The API setter can be written through two names; the same hit must
    // not announce twice inside this window.
    internal const double DuplicateWindowSeconds = 0.6;

    /// <summary>
    /// Decide tests the duplicate window first, so with the default values a repeat 0.4s after an
    /// announcement is Duplicate, one 1.0s after is Cooldown, and one 1.3s after announces. A
    /// configured cooldown below 0.6s still suppresses repeats for 0.6s.
    /// </summary>
    internal const double DefaultCooldownSeconds = 1.2;

    internal const string EntryApi = "api";
    internal const string EntryApiLimb = "api-limb";
    internal const string EntryPacketBullet = "packet-bullet";
    internal const string EntryPacketMelee = "packet-melee";
    internal const string EntryPacketFire = "packet-fire";
    internal const string EntryPacketPush = "packet-push";

    // A friendly hit is two different players on each side of it. Slot -1 is
    // never a player, and a hit that cannot name both is unknown rather than
    // friendly.
    internal static bool IsFriendlyFire(
        bool attackerResolved,
        int attackerSlot,
        bool victimResolved,
        int victimSlot,
        bool damagePositive,
        bool amountAdvisory
    )
    {
        // Advisory entries pass even with a zero amount; attacker, victim and slots are still
        // required.
        if (!damagePositive && !amountAdvisory)
        {
            return false;
        }

        if (!attackerResolved || !victimResolved)
        {
            return false;
        }

        if (attackerSlot < 0 || victimSlot < 0)
        {
            return false;
        }

        return attackerSlot != victimSlot;
    }

    // True for every path that does not carry an exact numeric amount. These
    // targets still resolve their own concrete implementation; the advisory
    // flag only describes what they report, so attacker, victim, slots and
    // debounce remain fully required.
    internal static bool AmountIsAdvisory(string entry)
    {
        return IsPacketEntry(entry) || string.Equals(entry, EntryApiLimb, StringComparison.Ordinal);
    }

    internal static Decision Decide(
        bool attackerResolved,
        int attackerSlot,
        bool victimResolved,
        int victimSlot,
        bool damagePositive,
        bool amountAdvisory,
        double now,
        double lastForPair,
        double cooldownSeconds
    )
    {
        // An unresolved victim is not a player, so no one else's audio gets
        // borrowed for it. Checked first so non-player damage (fall, hazard)
        // is never claimed as friendly fire.
        if (!victimResolved || victimSlot < 0)
        {
            return Decision.NotFriendlyFire;
        }

        if (!damagePositive && !amountAdvisory)
        {
            return Decision.NotFriendlyFire;
        }

        // Reached only with a valid victim and an acceptable amount, so Unattributed always names
        // a real player victim.
        if (!attackerResolved || attackerSlot < 0)
        {
            return Decision.Unattributed;
        }

        if (attackerSlot == victimSlot)
        {
            return Decision.NotFriendlyFire;
        }

        // lastForPair is NaN for a pair never announced, which makes this false and
        // CooldownElapsed true.
        if (IsDuplicate(now, lastForPair, DuplicateWindowSeconds))
        {
            return Decision.Duplicate;
        }

        if (!CooldownElapsed(now, lastForPair, cooldownSeconds))
        {
            return Decision.Cooldown;
        }

        return Decision.Announce;
    }

    internal static string NotFriendlyReason(
        bool attackerResolved,
        int attackerSlot,
        bool victimResolved,
        int victimSlot,
        bool damagePositive,
        bool amountAdvisory
    )
    {
        // Named in the same order Decide tests them, so the line and the
        // decision can never disagree about which one fired.
        if (!victimResolved || victimSlot < 0)
        {
            return "victim-unresolved";
        }

        if (!damagePositive && !amountAdvisory)
        {
            return "damage-not-positive";
        }

        // Decide returns Unattributed, never NotFriendlyFire, for an unresolved attacker, so no
        // attacker test is needed here.
        if (attackerSlot == victimSlot)
        {
            return "self-hit";
        }

        return "not-friendly-fire";
    }

    internal static string Describe(Decision decision)
    {
        switch (decision)
        {
            case Decision.Announce:
                return "announce";
            case Decision.Unattributed:
                return "unattributed";
            case Decision.NotFriendlyFire:
                return "not-friendly-fire";
            case Decision.Duplicate:
                return "duplicate";
            case Decision.Cooldown:
                return "cooldown";
            default:
                return "unknown";
        }
    }

    internal static bool IsLocalEntry(string entry)
    {
        return string.Equals(entry, EntryApi, StringComparison.Ordinal)
            || string.Equals(entry, EntryApiLimb, StringComparison.Ordinal);
    }

    internal static bool IsPacketEntry(string entry)
    {
        // The bare prefix "packet-" with nothing after it is not a packet entry.
        return entry != null
            && entry.Length > 7
            && entry.StartsWith("packet-", StringComparison.Ordinal);
    }

    internal static bool IsLocalUnattributed(
        bool victimIsLocal,
        bool attackerResolved
    )
    {
        return victimIsLocal && !attackerResolved;
    }

    internal static bool IsDuplicate(double now, double lastAt, double windowSeconds)
    {
        if (!double.IsFinite(now) || !double.IsFinite(lastAt))
        {
            return false;
        }

        double elapsed = now - lastAt;
        // A negative elapsed time, meaning the clock moved backwards, is never a duplicate.
        return elapsed >= 0.0 && elapsed < windowSeconds;
    }

    internal static bool CooldownElapsed(
        double now,
        double lastAt,
        double cooldownSeconds
    )
    {
        if (!double.IsFinite(lastAt))
        {
            return true;
        }

        if (!double.IsFinite(now))
        {
            // Without a clock there is no ordering. Fail open rather than
            // mute every observation with no way back: an over-eager
            // announcement is recoverable, a dead path is not.
            return true;
        }

        double cooldown = cooldownSeconds > 0.0 ? cooldownSeconds : 0.0;
        double elapsed = now - lastAt;
        // With a last announcement at 5.0s and a 1.2s cooldown, 6.0s is still cooling and 6.2s is
        // elapsed; a negative elapsed time counts as elapsed.
        return !(elapsed >= 0.0 && elapsed < cooldown);
    }

    internal static double Cooldown(float configured)
    {
        return !double.IsFinite(configured) || configured <= 0f
            ? DefaultCooldownSeconds
            : configured;
    }
}
