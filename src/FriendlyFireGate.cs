/*
 * Turns each observed player-damage hit into at most one friendly fire announcement. The patch
 * postfixes call NotePacket with a received network packet, or call Note directly with an API hit.
 * NotePacket resolves the attacker, victim and amount and hands them to Note, which drops hits
 * this client should not voice, asks the ledger for a decision, writes one rate-limited log line
 * per outcome and, only for Announce, calls AudioRuntime. All state is static: the announce ledger
 * keyed by attacker>victim slot pair, and three log limiters, one per outcome family. Reset clears
 * the ledger and the limiters but not the warning latch. Every lookup sits in its own try/catch,
 * so a failure degrades to "unresolved" instead of escaping into the game's damage code.
 */
using System;
using Agents;
using Player;
using SNetwork;
using UnityEngine;

namespace SelroTra.ReviveVoice;

internal static class FriendlyFireGate
{
    /// <summary>
    /// Limits the announce, Duplicate and Cooldown lines. The announce line is keyed by the pair
    /// key alone, while the others append the decision name, so a cooldown line never uses up the
    /// key of the next announce line for the same pair.
    /// </summary>
    private static readonly PerKeyRateLimit FireLog = new PerKeyRateLimit(LogSeconds);
    /// <summary>
    /// Limits Unattributed lines. They are keyed by a pair key whose attacker slot is negative,
    /// e.g. "-1&gt;2".
    /// </summary>
    private static readonly PerKeyRateLimit UnattributedLog = new PerKeyRateLimit(LogSeconds);
    /// <summary>
    /// Limits NotFriendlyFire lines. This covers both the unresolved-victim line, keyed
    /// "entry|victim-unresolved", and the pair-keyed line further down.
    /// </summary>
    private static readonly PerKeyRateLimit NotFriendlyLog = new PerKeyRateLimit(LogSeconds);
    /// <summary>
    /// Remembers when each attacker&gt;victim pair last announced. Duplicate and Cooldown are both
    /// measured from that time only.
    /// </summary>
    private static readonly FriendlyFireLedger Pairs = new FriendlyFireLedger();
    /// <summary>
    /// Warning latch shared by NotePacket and Note. Keys combine a prefix with the exception type,
    /// so each distinct failure is gated under its own key.
    /// </summary>
    private static readonly OnceLatch _warned = new OnceLatch();

    /// <summary>
    /// Passed to all three limiters when they are constructed.
    /// </summary>
    private const double LogSeconds = 1.0;

    /// <summary>
    /// Clearing the ledger means no pair starts inside a Duplicate or Cooldown window. Clearing the
    /// limiters lets the next line for each key be written. _warned is deliberately left as is.
    /// </summary>
    internal static void Reset()
    {
        Pairs.Reset();
        FireLog.Clear();
        UnattributedLog.Clear();
        NotFriendlyLog.Clear();
    }

    /// <summary>
    /// Entry point for the four packet postfixes. It resolves the sender from pAgent, the victim
    /// from the damage component's owner, and the amount from the packed value. Each step has its
    /// own try, so one failure leaves only that part null or -1 and the rest still reaches Note.
    /// </summary>
    internal static void NotePacket(
        string entry,
        Dam_PlayerDamageBase victimDamage,
        pAgent source,
        SNetwork.UFloat16 damage
    )
    {
        Agent attackerAgent = null;
        try
        {
            Agent resolved;
            // When TryGet cannot resolve the sender, attackerAgent stays null and Note handles the
            // hit as having no attacker.
            if (source.TryGet(out resolved))
            {
                attackerAgent = resolved;
            }
        }
        catch (Exception e)
        {
            if (_warned.ShouldLog("packet-source-" + e.GetType().Name))
            {
                SafeLog.Warning(
                    "[FF] a damage packet source could not be read; that hit cannot be attributed"
                    + "; error=" + e.GetType().Name + ": " + e.Message + "."
                );
            }
        }

        PlayerAgent attacker = null;
        try
        {
            if (attackerAgent != null)
            {
                // A source that is not a PlayerAgent, such as an enemy, leaves attacker null.
                attacker = attackerAgent.TryCast<PlayerAgent>();
            }
        }
        catch (Exception) { }

        // -1 marks an unreadable raw value. DamageRawText prints it as "unknown", and
        // PacketDamage's fallback decodes it as 0.
        int damageRaw = -1;
        try
        {
            damageRaw = damage.internalValue;
        }
        catch (Exception) { }

        Note(
            entry,
            attacker,
            OwnerOf(victimDamage),
            PacketDamage(damage, damageRaw, attacker, victimDamage),
            damageRaw
        );
    }

    // Packets carry a fraction of the attacker's max health, not an
    // amount you can compare to a threshold directly. Prefer the
    // attacker's Damage.HealthMax; fall back to the victim's, then to
    // the shared fraction decode everything else in this mod uses.
    private static double PacketDamage(
        SNetwork.UFloat16 damage,
        int damageRaw,
        PlayerAgent attacker,
        Dam_PlayerDamageBase victimDamage
    )
    {
        // Stays 0 when neither side yields a positive maximum. The "!(x > 0f)" test below also
        // treats NaN as missing, so a NaN attacker maximum falls through to the victim's.
        float healthMax = 0f;
        try
        {
            if (attacker != null && attacker.Damage != null)
            {
                healthMax = attacker.Damage.HealthMax;
            }
        }
        catch (Exception) { }

        if (!(healthMax > 0f))
        {
            try
            {
                if (victimDamage != null)
                {
                    healthMax = victimDamage.HealthMax;
                }
            }
            catch (Exception) { }
        }

        try
        {
            // Get scales the packed fraction by healthMax. For packet entries the amount is
            // advisory, so Decide does not require the result to be positive.
            return damage.Get(healthMax);
        }
        catch (Exception)
        {
            // Same decode through the mod's shared helper, fed the raw value, or 0 when it could
            // not be read.
            return FallCuePolicy.DecodeFractionalDamage(
                damageRaw >= 0 ? (ushort)damageRaw : (ushort)0, healthMax
            );
        }
    }

    /// <summary>
    /// Shared by the API postfixes and NotePacket. Order matters: silent drops come first, then the
    /// decision (including the ledger write on Announce) before any log line, and audio is
    /// requested last. An exception anywhere inside is caught and warned about here rather than
    /// passed back to the postfix.
    /// </summary>
    internal static void Note(
        string entry,
        PlayerAgent attacker,
        PlayerAgent victim,
        double damage,
        int damageRaw
    )
    {
        try
        {
            // A null victim is not an observation.
            if (victim == null)
            {
                // Only the api and api-limb entries log this case. Packet entries with an
                // unresolved victim return without writing a line.
                if (FriendlyFirePolicy.IsLocalEntry(entry)
                    && NotFriendlyLog.ShouldLog(entry + "|victim-unresolved", Now()))
                {
                    AudioRuntime.LogInfo(
                        "[FF] hit; entry=" + entry
                        + "; attacker=" + (attacker != null ? NameOf(attacker) : "unresolved")
                        + "; victim=unresolved"
                        + "; decision=not-friendly-fire; reason=victim-unresolved"
                        + "; damage=" + damage.ToString("0.00")
                        + "; damageRaw=" + DamageRawText(damageRaw)
                        + "; audio=none."
                    );
                }

                return;
            }

            // SlotOf returns -1 for a null or unreadable player. Both slots are therefore always
            // plain integers, usable in the pair key even when a player is unresolved.
            int attackerSlot = SlotOf(attacker);
            int victimSlot = SlotOf(victim);
            bool attackerResolved = attacker != null && attackerSlot >= 0;
            bool victimResolved = victimSlot >= 0;
            // NaN and infinities count as non-positive. For the api entry, whose amount is not
            // advisory, that makes the hit NotFriendlyFire with reason damage-not-positive.
            bool damagePositive = !double.IsNaN(damage)
                && !double.IsInfinity(damage)
                && damage > 0.0;
            // True for every packet-* entry and for api-limb, so only the api entry needs a
            // positive amount.
            bool amountAdvisory = FriendlyFirePolicy.AmountIsAdvisory(entry);

            // Computed once and reused in three places: the drop check below, the local= field of
            // each line, and the gate on the NotFriendlyFire and Unattributed lines.
            bool victimIsLocal = IsLocal(victim);
            // No attacker and no local victim -> the remote client reports its
            // own side; don't let it also voice the same hit here.
            if (!attackerResolved
                && !FriendlyFirePolicy.IsLocalUnattributed(victimIsLocal, attackerResolved))
            {
                return;
            }

            // Read once so the ledger, the decision and the limiters all see the same instant. It
            // is NaN when the clock cannot be read, which makes IsDuplicate false and
            // CooldownElapsed true, so every attributed friendly hit announces.
            double now = Now();

            // Resolve the decision BEFORE logging, because every fire line must
            // carry its own reason. Computing it first touches nothing (the
            // ledger is written only on an actual announce), so this moves where
            // the decision is made, not what it is.
            string pairKey = FriendlyFireLedger.PairKey(attackerSlot, victimSlot);
            // A missing config entry uses 1.2. Cooldown also maps zero, negative or non-finite
            // values to its 1.2 default: a configured 0 gives 1.2, while 3 gives 3.
            double cooldownSeconds = FriendlyFirePolicy.Cooldown(
                Plugin.FriendlyFireCooldown != null
                    ? Plugin.FriendlyFireCooldown.Value
                    : 1.2f
            );
            // Worked timeline with a 1.2 s cooldown: an announce at 10.0 stores 10.0. A hit at
            // 10.3 is Duplicate (0.3 < 0.6), one at 10.9 is Cooldown (0.9 < 1.2), and one at 11.3
            // announces and stores 11.3. Only announces move the stored time, so a steady stream
            // of hits still announces about every 1.2 s.
            FriendlyFirePolicy.Decision decision = Pairs.Note(
                attackerResolved,
                attackerSlot,
                victimResolved,
                victimSlot,
                damagePositive,
                amountAdvisory,
                now,
                cooldownSeconds
            );
            string name = NameOf(victim);
            string rawText = DamageRawText(damageRaw);

            // Logged only when the victim is local, keyed by pair, so non-friendly hits on remote
            // victims leave no line.
            if (decision == FriendlyFirePolicy.Decision.NotFriendlyFire)
            {
                if (victimIsLocal && NotFriendlyLog.ShouldLog(pairKey, now))
                {
                    AudioRuntime.LogInfo(
                        "[FF] hit; entry=" + entry
                        + "; attacker=" + NameOf(attacker)
                        + "; attackerSlot=" + attackerSlot
                        + "; victim=" + name
                        + "; victimSlot=" + victimSlot
                        + "; local=true"
                        + "; damage=" + damage.ToString("0.00")
                        + "; damageRaw=" + rawText
                        + "; decision=not-friendly-fire"
                        + "; audio=none"
                        + "; reason="
                        + FriendlyFirePolicy.NotFriendlyReason(
                            attackerResolved,
                            attackerSlot,
                            victimResolved,
                            victimSlot,
                            damagePositive,
                            amountAdvisory
                        )
                        + "."
                    );
                }

                return;
            }

            // Reached only with a local victim, because an unattributed hit on a remote victim
            // already returned at the drop check above.
            if (decision == FriendlyFirePolicy.Decision.Unattributed)
            {
                if (victimIsLocal && UnattributedLog.ShouldLog(pairKey, now))
                {
                    AudioRuntime.LogInfo(
                        "[FF] hit; entry=" + entry
                        + "; attacker=unresolved"
                        + "; attackerSlot=" + attackerSlot
                        + "; victim=" + name
                        + "; victimSlot=" + victimSlot
                        + "; local=true"
                        + "; damage=" + damage.ToString("0.00")
                        + "; damageRaw=" + rawText
                        + "; decision=unattributed"
                        + "; source=" + DescribeSource(entry)
                        + "; audio=none"
                        + "; reason=attacker-not-named."
                    );
                }

                return;
            }

            // Only Duplicate and Cooldown remain at this point. They are logged for local and
            // remote victims alike.
            if (decision != FriendlyFirePolicy.Decision.Announce)
            {
                if (FireLog.ShouldLog(pairKey + "|"
                    + FriendlyFirePolicy.Describe(decision), now))
                {
                    AudioRuntime.LogInfo(
                        "[FF] hit; entry=" + entry
                        + "; attacker=" + NameOf(attacker)
                        + "; attackerSlot=" + attackerSlot
                        + "; victim=" + name
                        + "; victimSlot=" + victimSlot
                        + "; local=" + (victimIsLocal ? "true" : "false")
                        + "; damage=" + damage.ToString("0.00")
                        + "; damageRaw=" + rawText
                        + "; decision=" + FriendlyFirePolicy.Describe(decision)
                        + "; audio=none"
                        + "; reason="
                        + (
                            decision == FriendlyFirePolicy.Decision.Duplicate
                                ? "same-hit-through-another-entry"
                                : "same-pair-inside-cooldown"
                        )
                        + "."
                    );
                }

                return;
            }

            string attackerName = NameOf(attacker);
            // The limiter gates only the log line; the announcement below runs whether or not the
            // line is written.
            if (FireLog.ShouldLog(pairKey, now))
            {
                AudioRuntime.LogInfo(
                    "[FF] hit; entry=" + entry
                    + "; attacker=" + attackerName
                    + "; attackerSlot=" + attackerSlot
                    + "; victim=" + name
                    + "; victimSlot=" + victimSlot
                    + "; local=" + (victimIsLocal ? "true" : "false")
                    + "; damage=" + damage.ToString("0.00")
                    + "; damageRaw=" + rawText
                    + "; decision=announce."
                );
            }

            // The ledger has already stored this pair's time, so even if this call or the announce
            // call fails, the hit still counts as announced for Duplicate and Cooldown.
            Plugin.EnsureHost();
            AudioRuntime.AnnounceFriendlyFire(
                entry, attackerName, name, attackerSlot, victimSlot, damage
            );
        }
        catch (Exception e)
        {
            // The "note-" prefix keeps these warnings keyed apart from NotePacket's
            // "packet-source-" ones.
            if (_warned.ShouldLog("note-" + e.GetType().Name))
            {
                SafeLog.Warning(
                    "[FF] friendly fire observation failed; native damage untouched: "
                    + e.GetType().Name + ": " + e.Message
                );
            }
        }
    }

    private static string DamageRawText(int damageRaw)
    {
        // Formats as four hex digits: 500 becomes 0x01F4, and -1 becomes "unknown".
        return damageRaw >= 0 ? "0x" + damageRaw.ToString("X4") : "unknown";
    }

    private static string DescribeSource(string entry)
    {
        // Matches "api" exactly or any entry starting with "api-", such as api-limb. Packet
        // entries fall through to packet-source-unresolved.
        if (entry != null && (entry == FriendlyFirePolicy.EntryApi || entry.StartsWith("api-", StringComparison.Ordinal)))
        {
            return "api-without-attacker";
        }

        return "packet-source-unresolved";
    }

    /// <summary>
    /// Tries three signals in order: the agent's own IsLocallyOwned, then its slot against the
    /// local slot index, then the local player agent's slot. An exception in the first check is
    /// ignored and the slot checks still run. An exception in the slot checks returns false, so an
    /// unreadable player counts as remote.
    /// </summary>
    private static bool IsLocal(PlayerAgent player)
    {
        if (player == null)
        {
            return false;
        }

        try
        {
            if (player.IsLocallyOwned)
            {
                return true;
            }
        }
        catch (Exception) { }

        try
        {
            int idx = player.PlayerSlotIndex;
            if (idx < 0)
            {
                return false;
            }

            if (idx == PlayerManager.GetLocalPlayerSlotIndex())
            {
                return true;
            }

            PlayerAgent local = PlayerManager.GetLocalPlayerAgent();
            return local != null && local.IsLocallyOwned && local.PlayerSlotIndex == idx;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for a null component or an unreadable Owner, which sends Note down its
    /// unresolved-victim path.
    /// </summary>
    private static PlayerAgent OwnerOf(Dam_PlayerDamageBase victimDamage)
    {
        try
        {
            return victimDamage != null ? victimDamage.Owner : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static int SlotOf(PlayerAgent player)
    {
        try
        {
            return player != null ? player.PlayerSlotIndex : -1;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// Returns the network player's name, or "unresolved" for a missing agent, a missing owner or
    /// an exception. The result feeds both the log lines and the announcement call.
    /// </summary>
    private static string NameOf(PlayerAgent player)
    {
        try
        {
            if (player == null)
            {
                return "unresolved";
            }

            SNet_Player owner = player.Owner;
            return owner != null ? owner.GetName() : "unresolved";
        }
        catch (Exception)
        {
            return "unresolved";
        }
    }

    /// <summary>
    /// Uses Unity's realtime clock, which ignores time scale, so slowing or pausing game time does
    /// not stretch the Duplicate and Cooldown windows.
    /// </summary>
    private static double Now()
    {
        try
        {
            return Time.realtimeSinceStartup;
        }
        catch (Exception)
        {
            // No Unity clock means no ordering.
            return double.NaN;
        }
    }
}
