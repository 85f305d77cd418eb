/*
 * Resolves the fall-state methods to patch and reads landing evidence from a fall state. The enter
 * patches, local and replicated, record a fall start in the FallCueGate ledger for any resolved
 * player, local or remote. The exit patch covers Exit and SyncExit: its prefix opens the exit
 * scope and records the owner slot, the state pair and the jump flag. Its postfix reads the damage
 * seen in the scope and the landing height, then calls OnFallExit. Its finalizer drops the scope.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
namespace SelroTra.ReviveVoice;
// The target declarations for the locomotion fall states, isolated here so the
// patches only delegate. Missing members fail soft: an empty set plus one
// warning; game logic untouched.
internal static class FallLocomotionTargets
{
    /// <summary>
    /// Keys combine type, member, step and exception type, so each distinct failure warns once.
    /// </summary>
    private static readonly OnceLatch _warnedMissing = new();
    internal static IEnumerable<MethodBase> EnterMethods() =>
        Declared(typeof(PLOC_Fall), "Enter");
    // PLOC_Fall.SyncEnter: the replicated entry for this player on each
    // other client.
    internal static IEnumerable<MethodBase> SyncEnterMethods() =>
        Declared(typeof(PLOC_Fall), "SyncEnter");
    internal static IEnumerable<MethodBase> ExitMethods() =>
        Declared(typeof(PLOC_Fall), "Exit");
    internal static IEnumerable<MethodBase> SyncExitMethods() =>
        Declared(typeof(PLOC_Fall), "SyncExit");
    /// <summary>
    /// True when the state object is a PLOC_Jump at runtime; a null state or a failed cast gives
    /// false.
    /// </summary>
    internal static bool IsJumpInstance(PLOC_Fall state)
    {
        try
        {
            return state != null && state.TryCast<PLOC_Jump>() != null;
        }
        catch
        {
            return false;
        }
    }

    // The live locomotion state pair plus the temporary no-fall-damage flag,
    // sampled at a fall exit.
    internal static FallExitState ReadExitState(PLOC_Fall state)
    {
        // The default has Known false, zero states and the suppression flag clear, and it is
        // returned as is on any failure.
        var result = default(FallExitState);
        try
        {
            var owner = state != null ? state.m_owner : null;
            var locomotion = owner != null ? owner.Locomotion : null;
            // Any null in the owner-to-locomotion chain returns with Known false.
            if (locomotion == null) return result;
            result.Last = (int)locomotion.m_lastStateEnum;
            result.Current = (int)locomotion.m_currentStateEnum;
            result.Known = true;
        }
        catch (Exception ex)
        {
            if (_warnedMissing.ShouldLog("exit-state-pair-" + ex.GetType().Name))
            {
                SafeLog.Warning(
                    "[FALL] the locomotion state pair could not be read at a fall exit; that exit " +
                    "cannot be proven a landing and plays nothing; error=" + ex.GetType().Name + ": " + ex.Message + ".");
            }
            return result;
        }
        // A separate try keeps the pair, and Known true, when only the flag read fails. The state
        // is non-null here, because a null state would have returned above.
        try
        {
            var owner = state.m_owner;
            var locomotion = owner != null ? owner.Locomotion : null;
            result.DamageSuppressed = locomotion != null && locomotion.DisableFallDamageTemporarily;
        }
        catch (Exception ex)
        {
            // Unreadable, the flag is reported once and the exit proceeds
            // with the flag left clear.
            if (_warnedMissing.ShouldLog("exit-state-warp-flag-" + ex.GetType().Name))
            {
                SafeLog.Warning(
                    "[FALL] Locomotion.DisableFallDamageTemporarily could not be read; a teleport landing " +
                    "can no longer be told apart from a fall; error=" + ex.GetType().Name + ": " + ex.Message + ".");
            }
        }
        return result;
    }
    /// <summary>
    /// For example, a known pair with Last 3, Current 5 and the flag clear prints
    /// "last=3,current=5,fallDamageSuppressed=false".
    /// </summary>
    internal static string Describe(FallExitState state) =>
        !state.Known
            ? "unknown"
            : $"last={state.Last},current={state.Current}," +
              $"fallDamageSuppressed={(state.DamageSuppressed ? "true" : "false")}";

    /// <summary>
    /// DeclaredMethod looks only at members declared on the type itself. A lookup that throws logs
    /// its error and then also reaches the missing warning, since the method stays null. The result
    /// is a one-element or empty array.
    /// </summary>
    private static IEnumerable<MethodBase> Declared(Type type, string name)
    {
        MethodBase method = null;
        try
        {
            method = AccessTools.DeclaredMethod(type, name);
        }
        catch (Exception ex)
        {
            if (_warnedMissing.ShouldLog(type.Name + "." + name + "." + ex.GetType().Name))
            {
                SafeLog.Warning(
                    "[FALL] " + type.Name + "." + name
                    + " could not be resolved on this build; that landing evidence is unavailable and the "
                    + "remaining hooks decide; error=" + ex.GetType().Name + ": " + ex.Message + ".");
            }
        }
        if (method != null) return new[] { method };
        if (_warnedMissing.ShouldLog(type.Name + "." + name + ".missing"))
        {
            SafeLog.Warning(
                "[FALL] " + type.Name + "." + name
                + " is missing on this build; that landing evidence is unavailable and the remaining hooks decide.");
        }
        return Array.Empty<MethodBase>();
    }
}
/// <summary>
/// Postfix of the local fall-state entry. An owner that does not resolve is skipped, and TryResolve
/// itself warns once if it threw.
/// </summary>
[HarmonyPatch]
internal static class PlayerFallEnterPatch
{
    private static readonly OnceLatch _warned = new();
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        FallLocomotionTargets.EnterMethods();

    [HarmonyPostfix]
    private static void Postfix(PLOC_Fall __instance)
    {
        try
        {
            var owner = __instance != null ? __instance.m_owner : null;
            // The name and the local flag are discarded, so falls by remote players are recorded
            // too.
            if (!FallCueGate.TryResolve(owner, out var targetLookup, out _, out _)) return;
            // An unreadable start position is reported and degrades to an
            // unknown drop.
            bool geometryKnown = false;
            double startY = 0;
            try
            {
                startY = __instance.m_startPos.y;
                // A NaN or infinite height is treated as unknown geometry.
                geometryKnown = double.IsFinite(startY);
            }
            catch (Exception ex)
            {
                if (_warned.ShouldLog("fall-start-pos"))
                {
                    SafeLog.Warning(
                        "[FALL] the fall start position could not be read; the landing reports an unknown drop; error="
                        + ex.GetType().Name + ": " + ex.Message + ".");
                }
            }
            FallCueGate.NoteFallState(targetLookup, startY, geometryKnown,
                FallLocomotionTargets.IsJumpInstance(__instance));
        }
        catch (Exception ex)
        {
            if (_warned.ShouldLog("fall-enter-" + ex.GetType().Name))
            {
                SafeLog.Warning(
                    "[FALL] fall state entry observation failed; native movement untouched: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
/// <summary>
/// Postfix of the replicated fall-state entry. It feeds the same ledger entry as the local patch,
/// so a remote player's fall is tracked as well.
/// </summary>
[HarmonyPatch]
internal static class PlayerFallSyncEnterPatch
{
    private static readonly OnceLatch _warned = new();
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        FallLocomotionTargets.SyncEnterMethods();

    [HarmonyPostfix]
    private static void Postfix(PLOC_Fall __instance)
    {
        try
        {
            var owner = __instance != null ? __instance.m_owner : null;
            if (!FallCueGate.TryResolve(owner, out var targetLookup, out _, out _)) return;
            // The replicated entry carries no start position, so the drop
            // is recorded as unknown.
            FallCueGate.NoteFallState(targetLookup, 0, false,
                FallLocomotionTargets.IsJumpInstance(__instance));
        }
        catch (Exception ex)
        {
            if (_warned.ShouldLog("fall-sync-enter-" + ex.GetType().Name))
            {
                SafeLog.Warning("[FALL] replicated fall state entry observation failed; native movement untouched: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
/// <summary>
/// One patch class covers both the local and the replicated exit, so each landing goes through the
/// same scope handling.
/// </summary>
[HarmonyPatch]
internal static class PlayerFallExitPatch
{
    private static readonly OnceLatch _warned = new();
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // Local Exit is yielded before SyncExit; either may be empty when its lookup failed.
        foreach (var method in FallLocomotionTargets.ExitMethods()) yield return method;
        foreach (var method in FallLocomotionTargets.SyncExitMethods()) yield return method;
    }

    /// <summary>
    /// BeginExitScope must come first, since it resets the slot and the posted flag that the later
    /// steps set. The state is handed to the postfix through __state.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(PLOC_Fall __instance, out FallExitState __state)
    {
        FallCueGate.BeginExitScope();
        // The owner slot is read before the game's own exit statements run;
        // a failed read clears the slot.
        try
        {
            FallCueGate.NoteExitOwner(__instance != null ? __instance.m_owner : null);
        }
        catch { FallCueGate.NoteExitOwner(null); }
        // A failed read leaves the pair Known == false.
        try { __state = FallLocomotionTargets.ReadExitState(__instance); }
        catch { __state = default(FallExitState); }
        try
        {
            // The jump flag is stored with the evidence, and ArmGruntClaim later peeks it for this
            // scope.
            FallCueGate.NoteExitEvidence(__state, FallLocomotionTargets.IsJumpInstance(__instance));
        }
        catch { }
    }

    /// <summary>
    /// The owner is read again after the game's exit. ReadExitDamage runs outside the main try
    /// because it handles its own slot error.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(PLOC_Fall __instance, FallExitState __state)
    {
        Player.PlayerAgent owner = null;
        try { owner = __instance != null ? __instance.m_owner : null; }
        catch { }
        bool damageObserved = FallCueGate.ReadExitDamage(owner);
        try
        {
            double landingY = 0;
            bool landingYKnown = false;
            bool jumpInstance = false;
            if (__instance != null)
            {
                try
                {
                    // The height comes from the owner's Unity transform after an interop cast to
                    // Component; a failed cast leaves the drop unknown.
                    var component = owner != null
                        ? owner.TryCast<global::UnityEngine.Component>()
                        : null;
                    if (component != null)
                    {
                        landingY = component.transform.position.y;
                        landingYKnown = double.IsFinite(landingY);
                    }
                }
                catch (Exception ex)
                {
                    if (_warned.ShouldLog("fall-exit-y"))
                    {
                        SafeLog.Warning(
                            "[FALL] the landing height could not be read; the landing reports an unknown drop; error="
                            + ex.GetType().Name + ": " + ex.Message + ".");
                    }
                }
                // When the instance is null, the jump flag stays false and the height stays
                // unknown.
                jumpInstance = FallLocomotionTargets.IsJumpInstance(__instance);
            }
            // Passes the state sampled by the prefix, from before the game's exit changed it.
            FallCueGate.OnFallExit(owner, landingY, landingYKnown, jumpInstance, damageObserved, __state);
        }
        catch (Exception ex)
        {
            if (_warned.ShouldLog("fall-exit-" + ex.GetType().Name))
            {
                SafeLog.Warning("[FALL] landing observation failed; native movement untouched: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    // Balanced scope exit on every path out of the fall state exit.
    [HarmonyFinalizer]
    private static void Finalizer() => FallCueGate.DropExitScope();
}
