/*
 * Voices a landing for the local player by watching fall damage calls and fall-state exits, and it
 * lets a voiced landing hold a claim on the game's grunt for that player's slot. The damage
 * patches open a call scope around each fall damage call and report the hit to OnHit. The
 * fall-exit patch opens an exit scope, asks whether damage was recorded for the landing slot,
 * calls OnFallExit and then drops the scope. The ledger, the per-slot grunt claims, the exit slot
 * and the cue-posted flag are static state shared by these steps. BeginExitScope must therefore
 * run before ReadExitDamage and DropExitScope. A level boundary clears the bookkeeping.
 */
using HarmonyLib;
using UnityEngine;
namespace SelroTra.ReviveVoice;
// Voices a landing for the local player. Fall damage calls and locomotion
// fall exits are observed, a per-target ledger decides whether a cue plays,
// and a voiced landing claims the game's own grunt for the same player slot.
internal static class FallCueGate
{
    /// <summary>
    /// Width of the log throttle window in seconds; it is also printed in each hit line as "1.0s".
    /// </summary>
    private const double HitLogSeconds = 1d;
    /// <summary>
    /// Throttles diagnostic lines per key string. Keys join a hook name and a target lookup,
    /// sometimes with a reason suffix, so each combination is limited on its own.
    /// </summary>
    private static readonly PerKeyRateLimit HitLog = new PerKeyRateLimit(HitLogSeconds);
    /// <summary>
    /// Per-target fall bookkeeping of entries, downed intervals, exits and damage; every play or
    /// refuse decision comes from it.
    /// </summary>
    internal static readonly FallCueLedger Ledger = new FallCueLedger();
    /// <summary>
    /// Tracks fall damage calls in progress: entered by the patch prefixes, exited by their
    /// finalizers and queried through IsInsideFallDamageCall.
    /// </summary>
    private static readonly FallDamageCallScope DamageCalls = new FallDamageCallScope();
    /// <summary>
    /// Holds per-slot grunt claims, each armed with a time and later consumed, renewed or revoked.
    /// </summary>
    private static readonly FallGruntClaim GruntClaims = new FallGruntClaim();
    /// <summary>
    /// Collects, within one fall-exit scope, the damage calls and exit evidence seen for each slot.
    /// </summary>
    private static readonly FallExitDamageScope ExitDamage = new FallExitDamageScope();
    /// <summary>
    /// Last in-level value passed to NoteGameState; PollGameState compares against it, so a change
    /// found by polling is reported only once.
    /// </summary>
    private static bool _observedInLevel;
    /// <summary>
    /// Set when a cue starts or a claim is armed during the current exit scope; when it is still
    /// false, DropExitScope revokes the exit slot's claim.
    /// </summary>
    private static bool _exitCuePosted;
    /// <summary>
    /// Slot of the player whose fall state is exiting; -1 means unknown.
    /// </summary>
    private static int _exitSlot = -1;

    /// <summary>
    /// For example, hook "FallExit" with lookup 42 gives the key "FallExit|42".
    /// </summary>
    private static string HitLogKey(string hook, ulong targetLookup) =>
        hook + "|" + targetLookup.ToString();

    /// <summary>
    /// Realtime seconds since startup. A read that throws yields NaN, and that NaN is passed
    /// unchanged to the ledger and claim calls.
    /// </summary>
    private static double Now()
    {
        try
        {
            return Time.realtimeSinceStartup;
        }
        catch
        {
            return double.NaN;
        }
    }

    /// <summary>
    /// Records a fall start with the current time, the start height, whether that height is usable
    /// and whether the state is a jump.
    /// </summary>
    internal static void NoteFallState(ulong targetLookup, double startY, bool geometryKnown, bool viaJump) =>
        Ledger.NoteFallEntered(targetLookup, Now(), startY, geometryKnown, viaJump);

    /// <summary>
    /// Records the start of a downed interval for this target in the ledger at the current time.
    /// The claims are revoked for all slots, not only this target's.
    /// </summary>
    internal static void NoteDownedState(ulong targetLookup)
    {
        Ledger.NoteDowned(targetLookup, Now());
        // A fresh downed interval revokes every pending grunt claim.
        GruntClaims.RevokeAll();
    }
    /// <summary>
    /// Ends the target's downed interval in the ledger; no time is passed.
    /// </summary>
    internal static void NoteRecoveredState(ulong targetLookup) =>
        Ledger.NoteRecovered(targetLookup);

    /// <summary>
    /// Asks the ledger, at the current time, whether the target counts as downed.
    /// </summary>
    internal static bool IsDownedForFall(ulong targetLookup) =>
        Ledger.IsDowned(targetLookup, Now());

    /// <summary>
    /// Stores the new in-level value before the boundary check, so PollGameState stays in step even
    /// on transitions that are not boundaries. Failures warn once per exception type.
    /// </summary>
    internal static void NoteGameState(bool wasInLevel, bool isInLevel)
    {
        try
        {
            _observedInLevel = isInLevel;
            if (!FallCueSessionPolicy.IsLevelBoundary(wasInLevel, isInLevel)) return;
            // Claims, the ledger and the friendly-fire gate are cleared together; audio playback
            // is not touched.
            ClearGruntClaims();
            Ledger.Clear();
            FriendlyFireGate.Reset();
            AudioRuntime.LogInfo(
                $"[FALL] cue ledger reset at a level boundary; was-in-level={(wasInLevel ? "true" : "false")}; in-level={(isInLevel ? "true" : "false")}; action=clear-cue-bookkeeping; audio=untouched.");
        }
        catch (System.Exception ex)
        {
            AudioRuntime.WarnOnce("fall-level-reset-" + ex.GetType().Name,
                "[FALL] the cue ledger could not be reset at a level boundary: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Fallback check that reads the state directly and reports only a difference from the last
    /// observed value; errors are swallowed silently.
    /// </summary>
    internal static void PollGameState()
    {
        try
        {
            bool isInLevel = GameStateManager.CurrentStateName == eGameStateName.InLevel;
            if (isInLevel == _observedInLevel) return;
            NoteGameState(_observedInLevel, isInLevel);
        }
        catch { }
    }

    internal static void NoteCuePosted()
    {
        _exitCuePosted = true;
    }

    /// <summary>
    /// Called from the exit prefix before the game's exit runs. A null player gives slot -1, so
    /// DropExitScope has no real slot to revoke.
    /// </summary>
    internal static void NoteExitOwner(Player.PlayerAgent player)
    {
        try
        {
            _exitSlot = player != null ? player.PlayerSlotIndex : -1;
        }
        catch (System.Exception ex)
        {
            _exitSlot = -1;
            SafeLog.Warning("[FALL] the landing owner's slot could not be read; that landing claims no native grunt; error=" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Revokes only this player's slot; a null player or a failed slot read does nothing.
    /// </summary>
    internal static void RevokeGruntClaimFor(Player.PlayerAgent player)
    {
        try
        {
            if (player != null) GruntClaims.Revoke(player.PlayerSlotIndex);
        }
        catch { }
    }

    /// <summary>
    /// Runs as a prefix of each fall damage call. A null player leaves the slot at -1 and marks it
    /// unknown, yet the call scope is still entered so it stays balanced with ExitFallDamageCall.
    /// </summary>
    internal static void EnterFallDamageCall(Player.PlayerAgent player)
    {
        int slot = -1;
        bool slotKnown = false;
        try
        {
            if (player != null)
            {
                slot = player.PlayerSlotIndex;
                slotKnown = true;
            }
        }
        catch (System.Exception ex)
        {
            AudioRuntime.WarnOnce("fall-call-slot-" + ex.GetType().Name,
                "[DIAG] the fall damage call slot could not be read; that call can never authorize a suppression; error=" + ex.GetType().Name + ": " + ex.Message);
        }
        // The call is recorded in the exit scope and the call scope before arming is tried, so
        // arming happens last.
        ExitDamage.NoteDamageCall(slot, slotKnown);
        DamageCalls.Enter(slot, slotKnown);
        ArmGruntClaim(player, slot, slotKnown);
    }

    internal static void NoteExitEvidence(FallExitState state, bool jumpInstance) =>
        ExitDamage.NoteExitEvidence(state, jumpInstance);

    internal static void ClearGruntClaims() => GruntClaims.Clear();

    internal static bool TryConsumeGruntClaim(int playerSlot) =>
        GruntClaims.TryConsume(playerSlot, Now());

    internal static string DescribeGruntClaim(int playerSlot) =>
        GruntClaims.Describe(playerSlot, Now());

    /// <summary>
    /// Each early return leaves no claim. Here a null config entry counts as disabled, whereas
    /// OnHit and OnFallExit treat null as enabled.
    /// </summary>
    private static void ArmGruntClaim(Player.PlayerAgent player, int slot, bool slotKnown)
    {
        try
        {
            if (!slotKnown || slot < 0) return;
            if (Plugin.Enabled == null || !Plugin.Enabled.Value) return;
            if (Plugin.FallEnabled == null || !Plugin.FallEnabled.Value) return;
            if (!AudioRuntime.CanPlayFall) return;
            // Reads the exit state and jump flag that the exit prefix recorded for this slot;
            // without that evidence no claim is armed.
            if (!ExitDamage.PeekExitEvidence(slot, true, out var exitState, out var jumpInstance)) return;
            if (!TryResolveForClaim(player, out var targetLookup, out var localPlayer)) return;
            if (!localPlayer) return;
            double now = Now();
            // The same time value is used for the ledger query and for arming.
            if (!Ledger.WouldAcceptCue(targetLookup, now, jumpInstance, exitState)) return;
            GruntClaims.Arm(slot, now);
            // Marks the scope as posted, so DropExitScope keeps this claim.
            _exitCuePosted = true;
        }
        catch (System.Exception ex)
        {
            SafeLog.Warning("[FALL] the landing grunt claim could not be armed; the game's own grunt is kept; error=" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Called after OnHit starts a cue. It arms the slot's claim and makes that slot the exit slot,
    /// so an enclosing exit scope keeps the claim when it drops. The inner try gives a failed slot
    /// read its own warning.
    /// </summary>
    internal static void NoteCueStartedFor(Player.PlayerAgent player)
    {
        try
        {
            if (player == null) return;
            int slot;
            try
            {
                slot = player.PlayerSlotIndex;
            }
            catch (System.Exception ex)
            {
                SafeLog.Warning("[FALL] the voiced landing's slot could not be read; its native grunt is kept; error=" + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            if (slot < 0) return;
            GruntClaims.Arm(slot, Now());
            _exitSlot = slot;
            _exitCuePosted = true;
        }
        catch (System.Exception ex)
        {
            SafeLog.Warning("[FALL] a voiced landing could not claim its native grunt; the game's own grunt is kept; error=" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Resolves like TryResolve but without the name, and it warns on every failure instead of
    /// once. A zero lookup counts as unresolved. localPlayer is read before the owner, so it can be
    /// true even when false is returned.
    /// </summary>
    private static bool TryResolveForClaim(Player.PlayerAgent player, out ulong targetLookup, out bool localPlayer)
    {
        targetLookup = 0;
        localPlayer = false;
        if (player == null) return false;
        try
        {
            localPlayer = player.IsLocallyOwned;
            var owner = player.Owner;
            if (owner == null) return false;
            targetLookup = owner.Lookup;
            return targetLookup != 0;
        }
        catch (System.Exception ex)
        {
            SafeLog.Warning("[FALL] the landing owner could not be resolved inside a fall damage call; that landing claims no native grunt; error=" + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Called from the finalizers, so the scope is exited even when the game method throws.
    /// </summary>
    internal static void ExitFallDamageCall() => DamageCalls.Exit();

    internal static bool IsInsideFallDamageCall(int playerId) => DamageCalls.Covers(playerId);

    /// <summary>
    /// Resets the exit slot and posted flag before entering the damage scope; it is paired with
    /// DropExitScope in the exit finalizer.
    /// </summary>
    internal static void BeginExitScope()
    {
        _exitSlot = -1;
        _exitCuePosted = false;
        ExitDamage.Enter();
    }

    /// <summary>
    /// Reports whether the current exit scope recorded a fall damage call for this player's slot. A
    /// null player is passed as slot -1, unknown.
    /// </summary>
    internal static bool ReadExitDamage(Player.PlayerAgent player)
    {
        int slot = -1;
        bool slotKnown = false;
        try
        {
            if (player != null)
            {
                slot = player.PlayerSlotIndex;
                slotKnown = true;
            }
        }
        catch (System.Exception ex)
        {
            SafeLog.Warning("[FALL] the landing player slot could not be read; that landing cannot be proven to charge blood and plays nothing; error=" + ex.GetType().Name + ": " + ex.Message);
        }
        return ExitDamage.Peek(slot, slotKnown);
    }

    /// <summary>
    /// Closes the damage scope. When nothing was posted during this exit, it revokes the claim on
    /// the exit slot, which may be -1.
    /// </summary>
    internal static void DropExitScope()
    {
        ExitDamage.Drop();
        if (!_exitCuePosted) GruntClaims.Revoke(_exitSlot);
    }

    /// <summary>
    /// Outputs are set to 0, "unresolved" and false first, so every failed path returns those
    /// values. True is returned only for a non-null owner with a non-zero lookup.
    /// </summary>
    internal static bool TryResolve(Player.PlayerAgent player, out ulong targetLookup, out string playerName, out bool localPlayer)
    {
        targetLookup = 0;
        playerName = "unresolved";
        localPlayer = false;
        if (player == null) return false;
        try
        {
            localPlayer = player.IsLocallyOwned;
            var owner = player.Owner;
            if (owner == null) return false;
            targetLookup = owner.Lookup;
            playerName = owner.GetName();
            return targetLookup != 0;
        }
        catch (System.Exception ex)
        {
            AudioRuntime.WarnOnce("fall-owner-" + ex.GetType().Name,
                "[DIAG] fall cue skipped: the player behind a fall callback could not be resolved; " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Remote players are only logged, with throttling, and return before the ledger is touched.
    /// For the local player the ledger records the exit and returns an outcome carrying a play
    /// flag, a reason, the drop and the air time.
    /// </summary>
    internal static void OnFallExit(Player.PlayerAgent player, double landingY, bool landingYKnown, bool jumpInstance, bool damageObserved, FallExitState exitState)
    {
        try
        {
            double now = Now();
            if (!TryResolve(player, out var targetLookup, out var playerName, out var localPlayer))
            {
                AudioRuntime.WarnOnce("fall-exit-owner",
                    "[DIAG] fall cue skipped: the landing owner could not be resolved; only a resolved local player can voice a landing.");
                return;
            }
            if (!localPlayer)
            {
                if (HitLog.ShouldLog(HitLogKey("FallExit", targetLookup), now))
                {
                    AudioRuntime.LogInfo(
                        $"[FALL] hit; hook=FallExit; player={playerName}; targetLookup={targetLookup}; local=false; jump={(jumpInstance ? "true" : "false")}; state={FallLocomotionTargets.Describe(exitState)}; action=none; reason=remote-player.");
                }
                return;
            }
            // An unknown landing height is passed as NaN.
            var outcome = Ledger.NoteFallExit(targetLookup, now, landingYKnown ? landingY : double.NaN, jumpInstance, damageObserved, exitState);
            bool gameEnabled = Plugin.Enabled == null || Plugin.Enabled.Value;
            bool fallEnabled = Plugin.FallEnabled == null || Plugin.FallEnabled.Value;
            if (HitLog.ShouldLog(HitLogKey("FallExit", targetLookup), now))
            {
                // The drop prints "unknown" unless the geometry is known and finite; for example
                // 3.456 prints "3.46m", and an air time of 0.5 prints "0.500s".
                string drop = !outcome.GeometryKnown || !double.IsFinite(outcome.DropMeters)
                    ? "unknown"
                    : $"{outcome.DropMeters:0.00}m";
                string air = !double.IsFinite(outcome.AirSeconds)
                    ? "unknown"
                    : $"{outcome.AirSeconds:0.000}s";
                AudioRuntime.LogInfo(
                    $"[FALL] hit; hook=FallExit; player={playerName}; targetLookup={targetLookup}; local=true; jump={(jumpInstance ? "true" : "false")}; fallDamage={(damageObserved ? "true" : "false")}; drop={drop}; air={air}; state={FallLocomotionTargets.Describe(exitState)}; decision={outcome.Reason}; rate-limit={HitLogSeconds:0.0}s-per-hook-and-target.");
            }
            if (!outcome.Play)
            {
                // On a "duplicate-hit" refusal for a non-jump landing with observed damage, valid
                // landing evidence and a live fall source for this target, the slot's claim is
                // renewed instead of starting another cue.
                if (outcome.Reason == "duplicate-hit" && gameEnabled && fallEnabled && damageObserved && !jumpInstance
                    && FallLandingEvidence.RejectReason(in exitState) == null
                    && AudioRuntime.IsFallSourceLive(targetLookup))
                {
                    // The scope is marked posted whether or not the renewal succeeded, so
                    // DropExitScope does not revoke the claim.
                    bool renewed = GruntClaims.Renew(player.PlayerSlotIndex, now);
                    NoteCuePosted();
                    SafeLog.Info($"[FALL] voiced landing exit; slot={player.PlayerSlotIndex}; claimRenewed={renewed}; {DescribeGruntClaim(player.PlayerSlotIndex)}.");
                }
                return;
            }
            // localPlayer is true at this point, so only the enable flags can block play and the
            // logged reason names just those two.
            if (FallCuePolicy.Decide(gameEnabled, fallEnabled, true, localPlayer) != FallCueDecision.Play)
            {
                AudioRuntime.LogInfo(
                    $"[FALL] unavailable; hook=FallExit; player={playerName}; targetLookup={targetLookup}; action=none; reason={(gameEnabled ? "fall-disabled" : "game-disabled")}.");
                return;
            }
            // A start reported as Unavailable revokes the slot's claim. Any other result only
            // marks the scope posted, and unlike OnHit it does not arm a claim.
            Plugin.EnsureHost();
            if (AudioRuntime.BeginFall(targetLookup, playerName) == AudioRuntime.SourceStart.Unavailable)
                RevokeGruntClaimFor(player);
            else
                NoteCuePosted();
        }
        catch (System.Exception ex)
        {
            AudioRuntime.WarnOnce("fall-exit-" + ex.GetType().Name,
                "[FALL] landing observation failed; native audio untouched: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Shared by both damage patches under their own hook names. Each hit is logged with
    /// throttling, and the ledger's damage verdict decides whether a cue starts.
    /// </summary>
    internal static void OnHit(string hook, Player.PlayerAgent player, double damage, string damageDetail)
    {
        try
        {
            double now = Now();
            if (!TryResolve(player, out var targetLookup, out var playerName, out var localPlayer))
            {
                AudioRuntime.WarnOnce("fall-owner",
                    "[DIAG] fall cue skipped: the fall damage owner could not be resolved; only a resolved local player can play the cue.");
                return;
            }
            if (HitLog.ShouldLog(HitLogKey(hook, targetLookup), now))
            {
                AudioRuntime.LogInfo(
                    $"[FALL] hit; hook={hook}; player={playerName}; targetLookup={targetLookup}; local={(localPlayer ? "true" : "false")}; {damageDetail}; rate-limit={HitLogSeconds:0.0}s-per-hook-and-target.");
            }
            bool gameEnabled = Plugin.Enabled == null || Plugin.Enabled.Value;
            bool fallEnabled = Plugin.FallEnabled == null || Plugin.FallEnabled.Value;
            // This disabled line is written on every hit, without throttling.
            if (!gameEnabled || !fallEnabled)
            {
                AudioRuntime.LogInfo(
                    $"[FALL] unavailable; hook={hook}; player={playerName}; targetLookup={targetLookup}; action=none; reason={(gameEnabled ? "fall-disabled" : "game-disabled")}.");
                return;
            }
            var decision = FallCuePolicy.Decide(gameEnabled, fallEnabled, true, localPlayer);
            if (decision == FallCueDecision.RemotePlayer)
            {
                if (HitLog.ShouldLog(HitLogKey(hook, targetLookup) + "|remote-player", now))
                {
                    AudioRuntime.LogInfo(
                        $"[FALL] unavailable; hook={hook}; player={playerName}; targetLookup={targetLookup}; damage={damage:0.00}; action=none; reason=remote-player.");
                }
                return;
            }
            // Any other non-play decision returns without logging.
            if (decision != FallCueDecision.Play) return;
            var outcome = Ledger.NoteFallDamage(targetLookup, now);
            if (!outcome.Play)
            {
                // The refusal reason is part of the key, so different reasons are throttled
                // separately.
                if (HitLog.ShouldLog(HitLogKey(hook, targetLookup) + "|" + outcome.Reason, now))
                {
                    AudioRuntime.LogInfo(
                        $"[FALL] unavailable; hook={hook}; player={playerName}; targetLookup={targetLookup}; damage={damage:0.00}; action=none; reason={outcome.Reason}.");
                }
                return;
            }
            Plugin.EnsureHost();
            // On success NoteCueStartedFor arms the claim and sets the exit slot.
            if (AudioRuntime.BeginFall(targetLookup, playerName) == AudioRuntime.SourceStart.Unavailable)
                RevokeGruntClaimFor(player);
            else
                NoteCueStartedFor(player);
        }
        catch (System.Exception ex)
        {
            AudioRuntime.WarnOnce("fall-hit-" + ex.GetType().Name,
                "[FALL] fall damage observation failed; native audio untouched: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Clears the ledger, the log throttle and the claims. Unlike a level boundary, it leaves the
    /// friendly-fire gate and both scopes alone.
    /// </summary>
    internal static void ResetCooldowns()
    {
        Ledger.Clear();
        HitLog.Clear();
        ClearGruntClaims();
    }
}
/// <summary>
/// Patches the methods from FallDamageTargets.Methods(): the prefix opens a call scope, the postfix
/// reports the hit and the finalizer closes the scope.
/// </summary>
[HarmonyPatch]
internal static class PlayerFallDamagePatch
{
    /// <summary>
    /// Each tag warns at most once; the tags include the exception type name.
    /// </summary>
    private static readonly OnceLatch _warnedFallPatch = new();
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        FallDamageTargets.Methods();
    private static void SafeWarnOnce(string tag, string message)
    {
        if (!_warnedFallPatch.ShouldLog(tag)) return;
        SafeLog.Warning(message);
    }
    [HarmonyPostfix]
    private static void Postfix(Dam_PlayerDamageBase __instance, pMiniDamageData __0)
    {
        try
        {
            Plugin.EnsureHost();
            var owner = __instance != null ? __instance.Owner : null;
            var damageRaw = __0.damage.internalValue;
            var damage = FallCuePolicy.DecodeDamage(damageRaw);
            FallCueGate.OnHit("ReceiveFallDamage", owner, damage,
                $"damageRaw=0x{damageRaw:X4}");
        }
        catch (System.Exception ex)
        {
            SafeWarnOnce("fall-packet-" + ex.GetType().Name,
                "[FALL] fall damage packet observation failed; native audio untouched: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
    /// <summary>
    /// A null instance still enters a scope with an unknown slot, which keeps it balanced with the
    /// finalizer.
    /// </summary>
    [HarmonyPrefix]
    private static void EnterCall(Dam_PlayerDamageBase __instance) =>
        FallCueGate.EnterFallDamageCall(__instance != null ? __instance.Owner : null);
    /// <summary>
    /// Runs on both normal and exceptional exits, so each Enter is matched.
    /// </summary>
    [HarmonyFinalizer]
    private static void ExitCall() => FallCueGate.ExitFallDamageCall();
}
/// <summary>
/// A second entry point on the synced damage base; only player damage components are reported,
/// under the hook name "FallDamage".
/// </summary>
[HarmonyPatch]
internal static class PlayerFallDamageEntryPatch
{
    private static readonly OnceLatch _loggedEntryPatch = new();
    private static readonly OnceLatch _warnedEntryPatch = new();
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        FallDamageTargets.EntryMethods();
    private static void SafeLogOnce(string tag, string message)
    {
        if (!_loggedEntryPatch.ShouldLog(tag)) return;
        SafeLog.Info(message);
    }
    private static void SafeWarnOnce(string tag, string message)
    {
        if (!_warnedEntryPatch.ShouldLog(tag)) return;
        SafeLog.Warning(message);
    }
    [HarmonyPostfix]
    private static void Postfix(Dam_SyncedDamageBase __instance, float __0)
    {
        try
        {
            if (__instance == null) return;
            // Falls back to the interop TryCast when the plain cast yields null.
            var playerDamage = __instance as Dam_PlayerDamageBase
                ?? __instance.TryCast<Dam_PlayerDamageBase>();
            if (playerDamage == null)
            {
                // One fixed tag, so this note is logged only once whatever the component type.
                SafeLogOnce("fall-entry-cast",
                    "[DIAG] fall damage entry hook reached " + __instance.GetType().Name
                    + ", which is not a player damage component; that landing is left to ReceiveFallDamage.");
                return;
            }
            FallCueGate.OnHit("FallDamage", playerDamage.Owner, __0, $"damage={__0:0.00}");
        }
        catch (System.Exception ex)
        {
            SafeWarnOnce("fall-entry-" + ex.GetType().Name,
                "[FALL] fall damage entry observation failed; native audio untouched: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
    /// <summary>
    /// Cast errors are swallowed so the scope is still entered, with a null owner, and stays paired
    /// with the finalizer.
    /// </summary>
    [HarmonyPrefix]
    private static void EnterCall(Dam_SyncedDamageBase __instance)
    {
        Dam_PlayerDamageBase playerDamage = null;
        try
        {
            playerDamage = __instance != null
                ? (__instance as Dam_PlayerDamageBase ?? __instance.TryCast<Dam_PlayerDamageBase>())
                : null;
        }
        catch { }
        FallCueGate.EnterFallDamageCall(playerDamage != null ? playerDamage.Owner : null);
    }
    [HarmonyFinalizer]
    private static void ExitCall() => FallCueGate.ExitFallDamageCall();
}
/// <summary>
/// Immutable command record carrying a target, a reviver and an optional previous reviver that
/// defaults to 0; None holds command None and zero ids.
/// </summary>
internal readonly struct PlaybackTransition
{
    internal PlaybackTransition(
        PlaybackCommand command,
        ulong target,
        ulong reviver,
        ulong previousReviver = 0)
    {
        Command = command;
        Target = target;
        Reviver = reviver;
        PreviousReviver = previousReviver;
    }
    internal PlaybackCommand Command { get; }
    internal ulong Target { get; }
    internal ulong Reviver { get; }
    internal ulong PreviousReviver { get; }
    internal static PlaybackTransition None =>
        new(PlaybackCommand.None, 0, 0);
}
