/*
 * Drops native voice lines at PlayerVoiceManager.DoSayLine by returning false from a Harmony
 * prefix that is given first priority. A line goes through two checks in turn. First comes the
 * downed check, which runs only when three config switches are on. If the line matches one of the
 * downed event IDs and a replacement clip is playable, it is dropped. Any other line goes to the
 * fall-grunt filter. That filter drops a landing grunt only when the grunt belongs to the local
 * player and FallCueGate gives evidence for it. Any failure passes the line through, and static
 * flags, a latch and a rate limiter keep the logging down to one message per reason.
 */
using System;
using System.Collections.Generic;
using Agents;
using AK;
using HarmonyLib;
using Player;
using UnityEngine;

namespace SelroTra.ReviveVoice;

// Holds back the game's own downed bark and the local player's landing grunt at DoSayLine, where
// every voice line is dispatched, whenever a replacement clip is available to play instead.
[HarmonyPatch]
internal static class NativeDownedDialogueSuppressPatch
{
    // Throttle stamps, once per unreadable name table.
    private static bool _warnedUnreadableWwiseIds;
    /// <summary>
    /// These are static for the process, so each unreadable-table warning appears at most once per
    /// session.
    /// </summary>
    private static bool _warnedUnreadableFallWwiseIds;

    // Identities the native fall-grunt filter already announced; a grunt repeats, and one line per
    // identity is enough for a session log.
    private static readonly HashSet<uint> _loggedFallGruntSuppressions = new();

    // Keeping a native grunt audible is unusual; one warning per reason is enough.
    private static readonly OnceLatch _warnedFallGruntKept = new();

    // Rate-limits the per-dispatch grunt diagnostic, one line per key and second.
    private static readonly PerKeyRateLimit _fallGruntDiagnostics = new(1.0);

    /// <summary>
    /// Methods only resolves and throws when Harmony enumerates it, so a missing DoSayLine makes
    /// patching fail instead of leaving the voice path unfiltered.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        RevivePatchTargets.Methods(typeof(PlayerVoiceManager), nameof(PlayerVoiceManager.DoSayLine));

    /// <summary>
    /// Decides the fate of one voice line before the game plays it.
    /// </summary>
    /// <param name="data">The voice line being dispatched.</param>
    /// <returns><c>false</c> drops the line natively; <c>true</c> lets the game play it.</returns>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(PlayerVoiceManager.pSayLine data)
    {
        // Every exception becomes true, so a fault in the filter can only leave a line audible and
        // never silence it.
        try
        {
            var eventId = data.eventID;
            // An unbound config entry counts as off. The downed branch is then skipped and control
            // falls to the grunt filter at the end.
            if (Plugin.Enabled != null && Plugin.Enabled.Value &&
                Plugin.DownedVoiceEnabled != null && Plugin.DownedVoiceEnabled.Value &&
                Plugin.SuppressVanillaDownedDialogue != null && Plugin.SuppressVanillaDownedDialogue.Value)
            {
                // Only this first downed ID is tested for zero. It stands as the probe for whether
                // the event table could be read at all.
                var downedEvent = EVENTS.PLAY_DOWNEDNEEDINGHELP01;
                if (downedEvent == 0U)
                {
                    // An unreadable ID table cannot be matched; warn once and let the line through.
                    WarnUnreadableWwiseIds();
                }
                else if (DownedDialoguePolicy.IsNativeDownedEvent(
                             eventId, downedEvent,
                             EVENTS.PLAY_MANDOWNGENERIC01,
                             EVENTS.PLAY_CHARFDOWN01_1A, EVENTS.PLAY_CHARGDOWN01_1A,
                             EVENTS.PLAY_CHARODOWN01_1A, EVENTS.PLAY_CHARTDOWN01_1A))
                {
                    Plugin.EnsureHost();
                    if (!AudioRuntime.CanPlayDowned)
                    {
                        // The replacement is unavailable, so the native line keeps its audio.
                        SafeLog.Warning($"[DOWNED] native dialogue kept; replacement downed clip unavailable; eventID={eventId}; playerID={data.playerID}.");
                        // This path has no throttle, so each matched downed line logs a warning
                        // while the replacement clip stays unavailable.
                        return true;
                    }

                    SafeLog.Info($"[DOWNED] native dialogue suppressed; eventID={eventId}; playerID={data.playerID}; gate=General.Enabled+Downed.Enabled+Downed.SuppressVanillaDialogue.");
                    // Returning false skips the original DoSayLine, so this line never plays
                    // natively.
                    return false;
                }
            }

            // Only lines not matched as downed reach this call, or all lines when the downed gate
            // is off. A matched downed line has already returned.
            return FilterNativeFallGrunt(eventId, data);
        }
        catch (Exception ex)
        {
            SafeLog.Warning("[DOWNED] native dialogue filter failed; passing the line through: " + ex.GetType().Name + ": " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Returns true to keep the line and false to drop it. A drop needs all of these: the fall
    /// feature on, readable IDs, a grunt event, a playable clip, a local line, and ShouldSuppress
    /// agreeing with the gathered evidence.
    /// </summary>
    private static bool FilterNativeFallGrunt(uint eventId, PlayerVoiceManager.pSayLine line)
    {
        if (Plugin.Enabled == null || !Plugin.Enabled.Value || Plugin.FallEnabled == null || !Plugin.FallEnabled.Value)
        {
            return true;
        }

        // As with the downed table, the first grunt ID is the zero probe for the whole set.
        var grunt01 = EVENTS.PLAY_FALLDAMAGEGRUNT01_1A;
        if (grunt01 == 0U)
        {
            WarnUnreadableFallWwiseIds();
            return true;
        }

        var nativeGrunt = FallGruntPolicy.IsNativeFallGrunt(
            eventId,
            grunt01,
            EVENTS.PLAY_FALLDAMAGEGRUNT01_2B,
            EVENTS.PLAY_FALLDAMAGEGRUNT01_3A,
            EVENTS.PLAY_FALLDAMAGEGRUNT01_4B,
            EVENTS.PLAY_FALLDAMAGEGRUNT01_5A,
            EVENTS.PLAY_FALLDAMAGEGRUNT02_4B,
            EVENTS.PLAY_FALLDAMAGEGRUNT02_5A);
        if (!nativeGrunt)
        {
            return true;
        }

        // Read once, so every later check in this dispatch sees the same availability.
        var fallReady = AudioRuntime.CanPlayFall;
        if (!fallReady)
        {
            WarnNativeFallGruntKept("fall-grunt-clip", $"replacement fall clip unavailable; eventID={eventId}; playerID={line.playerID}.");
        }

        // Only the local player's own landing grunt is replaced.
        var ownedLine = fallReady && IsLocalPlayerLine(line.playerID);
        // A remote player's grunt is kept. The latch tag makes this warn once per session.
        if (fallReady && !ownedLine)
        {
            WarnNativeFallGruntKept("fall-grunt-remote", $"the landing grunt does not belong to the local player; eventID={eventId}; playerID={line.playerID}.");
        }

        // The && short-circuit means that when the clip is unready or the line is remote, neither
        // FallCueGate call runs, so a remote grunt never spends a claim.
        var inCall = fallReady && ownedLine && IsSamePlayerFallDamageCall(line.playerID);
        // Read before the consume on the next line, so the log shows the claim as it stood before
        // this dispatch took it.
        var describeClaim = FallCueGate.DescribeGruntClaim(line.playerID);
        // The claim is consumed even when inCall is already true, so one landing's claim is spent
        // by its first local grunt either way.
        var claimSuppress = fallReady && ownedLine && TryConsumeFallGruntClaim(line.playerID);
        var now = Time.realtimeSinceStartup;
        // For example, slot 2 with inCall true and no claim gives key "2:<eventId>:True:False". An
        // identical dispatch within the one-second window logs nothing more.
        if (_fallGruntDiagnostics.ShouldLog($"{line.playerID}:{eventId}:{inCall}:{claimSuppress}", now))
        {
            SafeLog.Info($"[FALL] native grunt dispatch; eventID={eventId}; lineSlot={line.playerID}; localSlot={PlayerManager.GetLocalPlayerSlotIndex()}; localLine={ownedLine}; clipPlayable={fallReady}; inCall={inCall}; consumed={claimSuppress}; {describeClaim}; action={((inCall || claimSuppress) ? "suppress" : "keep")}.");
        }

        // The action shown in the diagnostic above only reflects inCall or claimSuppress. This
        // call makes the actual decision.
        if (!FallGruntPolicy.ShouldSuppress(nativeGrunt, fallReady, ownedLine, inCall, claimSuppress))
        {
            return true;
        }

        // HashSet.Add returns false for an event ID already seen, so each grunt ID logs one
        // suppression line however many players or landings repeat it.
        if (_loggedFallGruntSuppressions.Add(eventId))
        {
            SafeLog.Info($"[FALL] native fall grunt suppressed; eventID={eventId}; playerID={line.playerID}; evidence={(inCall ? "inside-fall-damage-call" : "voiced-landing-claim")}; gate=General.Enabled+Fall.Enabled+local-player.");
        }

        return false;
    }

    /// <summary>
    /// A failure counts as "not inside the call", so that evidence is lost and the grunt can
    /// survive unless a claim was consumed.
    /// </summary>
    private static bool IsSamePlayerFallDamageCall(int playerId)
    {
        try
        {
            return FallCueGate.IsInsideFallDamageCall(playerId);
        }
        catch (Exception ex)
        {
            if (_warnedFallGruntKept.ShouldLog("fall-grunt-call-scope"))
            {
                SafeLog.Warning($"[FALL] the fall damage call scope could not be read; the native landing grunt passes through; error={ex.GetType().Name}: {ex.Message}.");
            }

            return false;
        }
    }

    /// <summary>
    /// A failure reports no claim consumed. The tag here is separate from the call-scope tag, so
    /// each failure kind warns once.
    /// </summary>
    private static bool TryConsumeFallGruntClaim(int playerId)
    {
        try
        {
            return FallCueGate.TryConsumeGruntClaim(playerId);
        }
        catch (Exception ex)
        {
            if (_warnedFallGruntKept.ShouldLog("fall-grunt-claim"))
            {
                SafeLog.Warning($"[FALL] the landing grunt claim could not be read; the native landing grunt passes through; error={ex.GetType().Name}: {ex.Message}.");
            }

            return false;
        }
    }

    /// <summary>
    /// Two paths: a direct match against the local slot index, or else a match against the slot of
    /// a locally owned local agent. A null agent, a remote agent or any exception gives false,
    /// which keeps the grunt.
    /// </summary>
    private static bool IsLocalPlayerLine(int playerId)
    {
        try
        {
            if (playerId == PlayerManager.GetLocalPlayerSlotIndex())
            {
                return true;
            }

            var localAgent = PlayerManager.GetLocalPlayerAgent();
            if (localAgent == null || !localAgent.IsLocallyOwned)
            {
                return false;
            }

            return playerId == LocalAgentSlotIndex(localAgent);
        }
        catch (Exception ex)
        {
            SafeLog.Warning($"[FALL] local player identity could not be read; native fall grunt passes through; playerID={playerId}; error={ex.GetType().Name}: {ex.Message}.");
            return false;
        }
    }

    /// <summary>
    /// Returns -1 for a null agent or a failed read, which is the value compared against the line's
    /// slot.
    /// </summary>
    private static int LocalAgentSlotIndex(PlayerAgent agent)
    {
        try
        {
            return agent != null ? agent.PlayerSlotIndex : -1;
        }
        catch (Exception ex)
        {
            SafeLog.Warning($"[FALL] local agent slot index could not be read; native fall grunt passes through; error={ex.GetType().Name}: {ex.Message}.");
            return -1;
        }
    }

    /// <summary>
    /// The tag keys the shared OnceLatch, so each distinct reason warns once. The call-scope and
    /// claim tags use the same latch.
    /// </summary>
    private static void WarnNativeFallGruntKept(string tag, string detail)
    {
        if (!_warnedFallGruntKept.ShouldLog(tag))
        {
            return;
        }

        SafeLog.Warning($"[FALL] native fall grunt kept; {detail} The native line passes through, so a landing is never silent.");
    }

    /// <summary>
    /// The first call sets the flag before logging, and later calls return at once.
    /// </summary>
    private static void WarnUnreadableWwiseIds()
    {
        if (_warnedUnreadableWwiseIds)
        {
            return;
        }

        _warnedUnreadableWwiseIds = true;
        SafeLog.Warning("[DOWNED] AK.EVENTS Wwise event IDs resolved to 0; native downed dialogue cannot be filtered this session; the lines pass through.");
    }

    private static void WarnUnreadableFallWwiseIds()
    {
        if (_warnedUnreadableFallWwiseIds)
        {
            return;
        }

        _warnedUnreadableFallWwiseIds = true;
        SafeLog.Warning("[FALL] AK.EVENTS fall grunt event IDs resolved to 0; the native landing grunt cannot be filtered this session; the lines pass through.");
    }
}
