/*
 * Holds the time each attacker>victim slot pair last announced, and makes the announce decision.
 * The time is written only when the decision is Announce, so Duplicate and Cooldown are measured
 * from announcements rather than from every hit.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.ReviveVoice;

internal sealed class FriendlyFireLedger
{
    /// <summary>
    /// Keys are ordered, so 3&gt;1 and 1&gt;3 are separate pairs. Entries are removed only by
    /// Reset.
    /// </summary>
    private readonly Dictionary<string, double> _lastAnnouncedAtByPair =
        new Dictionary<string, double>(StringComparer.Ordinal);

    internal int PairCount
    {
        get { return _lastAnnouncedAtByPair.Count; }
    }

    internal static string PairKey(int attackerSlot, int victimSlot)
    {
        return attackerSlot + ">" + victimSlot;
    }

    internal void Reset()
    {
        _lastAnnouncedAtByPair.Clear();
    }

    /// <summary>
    /// Returns NaN for a pair that has never announced, which Decide reads as no prior
    /// announcement.
    /// </summary>
    internal double LastAnnouncedAt(int attackerSlot, int victimSlot)
    {
        double at;
        return _lastAnnouncedAtByPair.TryGetValue(
            PairKey(attackerSlot, victimSlot),
            out at
        )
            ? at
            : double.NaN;
    }

    internal void MarkAnnounced(int attackerSlot, int victimSlot, double now)
    {
        _lastAnnouncedAtByPair[PairKey(attackerSlot, victimSlot)] = now;
    }

    // The decision and the ledger write live together so the announce line and
    // the mutation can never disagree about whether a hit was spoken for.
    internal FriendlyFirePolicy.Decision Note(
        bool attackerResolved,
        int attackerSlot,
        bool victimResolved,
        int victimSlot,
        bool damagePositive,
        bool amountAdvisory,
        double now,
        double cooldownSeconds
    )
    {
        FriendlyFirePolicy.Decision decision = FriendlyFirePolicy.Decide(
            attackerResolved,
            attackerSlot,
            victimResolved,
            victimSlot,
            damagePositive,
            amountAdvisory,
            now,
            LastAnnouncedAt(attackerSlot, victimSlot),
            cooldownSeconds
        );
        if (decision == FriendlyFirePolicy.Decision.Announce)
        {
            MarkAnnounced(attackerSlot, victimSlot, now);
        }

        return decision;
    }
}
