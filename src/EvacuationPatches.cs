/*
 * Harmony hooks that feed game events into the evacuation cue and the music takeover.
 * Win-condition activation opens the cue with the exit's scan puzzle, and deactivation closes it.
 * Chained-puzzle state changes report completion. A prefix on MUS_Base.PostEvents can suppress
 * native music, and MusicMachine.ChangeState refreshes the takeover lease. Each hook catches and
 * logs its own exceptions, so a failure doesn't propagate into the patched game method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ChainedPuzzles;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using LevelGeneration;

namespace SelroTra.ReviveVoice;

[HarmonyPatch]
internal static class EvacuationExitOpenedPatch
{
    /// <summary>
    /// Patches three ActivateWinCondition methods, and the postfix tells them apart by instance
    /// type.
    /// </summary>
    private static IEnumerable<MethodBase?> TargetMethods()
    {
        yield return RevivePatchTargets.Declared(
            typeof(ElevatorShaftLanding),
            nameof(ElevatorShaftLanding.ActivateWinCondition));
        yield return RevivePatchTargets.Declared(
            typeof(LG_LevelExitGeo),
            nameof(LG_LevelExitGeo.ActivateWinCondition));
        yield return RevivePatchTargets.Declared(
            typeof(WardenObjectiveManager),
            nameof(WardenObjectiveManager.ActivateWinCondition));
    }

    [HarmonyPostfix]
    private static void Postfix(object? __instance)
    {
        try
        {
            ChainedPuzzleInstance? puzzle = null;
            if (__instance is ElevatorShaftLanding elevator) puzzle = elevator.m_puzzle;
            else if (__instance is LG_LevelExitGeo geo) puzzle = geo.m_puzzle;
            else
            {
                // Any other instance reads the puzzle from the manager's stored win-condition
                // items, trying the elevator landing first and then a custom exit geometry. The
                // puzzle stays null if neither cast succeeds.
                puzzle = WardenObjectiveManager.m_elevatorExitWinConditionItem?
                             .TryCast<ElevatorShaftLanding>()?.m_puzzle ??
                         WardenObjectiveManager.m_customGeoExitWinConditionItem?
                             .TryCast<LG_LevelExitGeo>()?.m_puzzle;
            }
            // With no instance, the origin is logged as "win-condition".
            EvacuationCue.Open(puzzle, __instance?.GetType().Name ?? "win-condition");
        }
        catch (Exception exception)
        {
            SafeLog.Warning($"[EVAC] exit-open hook failed; error={exception.GetType().Name}: {exception.Message}.");
        }
    }
}

[HarmonyPatch]
internal static class EvacuationExitClosedPatch
{
    private static IEnumerable<MethodBase?> TargetMethods()
    {
        yield return RevivePatchTargets.Declared(
            typeof(ElevatorShaftLanding),
            nameof(ElevatorShaftLanding.DeactivateWinCondition));
        yield return RevivePatchTargets.Declared(
            typeof(LG_LevelExitGeo),
            nameof(LG_LevelExitGeo.DeactivateWinCondition));
    }

    [HarmonyPostfix]
    private static void Postfix(object? __instance)
    {
        try
        {
            // Any other instance leaves puzzle null, which Closed treats as not owned and ignores.
            ChainedPuzzleInstance? puzzle = null;
            if (__instance is ElevatorShaftLanding elevator) puzzle = elevator.m_puzzle;
            else if (__instance is LG_LevelExitGeo geo) puzzle = geo.m_puzzle;
            EvacuationCue.Closed(puzzle);
        }
        catch (Exception exception)
        {
            SafeLog.Warning($"[EVAC] exit-close hook failed; error={exception.GetType().Name}.");
        }
    }
}

[HarmonyPatch]
internal static class EvacuationPuzzleStatePatch
{
    private static MethodBase? TargetMethod()
        => RevivePatchTargets.Declared(
            typeof(ChainedPuzzleInstance),
            nameof(ChainedPuzzleInstance.OnStateChange));

    /// <summary>
    /// Harmony binds __1 and __2 to the second and third arguments of OnStateChange, which are
    /// passed on as the new state and the master flag.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(
        ChainedPuzzleInstance __instance,
        pChainedPuzzleState __1,
        bool __2)
    {
        try
        {
            EvacuationCue.PuzzleChanged(__instance, __1, __2);
        }
        catch (Exception exception)
        {
            SafeLog.Warning($"[EVAC] scan-state hook failed; error={exception.GetType().Name}.");
        }
    }
}

[HarmonyPatch]
internal static class EvacuationNativeMusicPatch
{
    private static MethodBase? TargetMethod()
        => RevivePatchTargets.Declared(typeof(MUS_Base), nameof(MUS_Base.PostEvents));

    /// <summary>
    /// Returning false skips the original PostEvents, so native events are suppressed only while
    /// TryTakeOver returns true.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(
        MUS_Base? __instance,
        Il2CppSystem.Collections.Generic.List<MusicEventData>? __0)
    {
        try { return !EvacuationMusicTakeover.TryTakeOver(__instance, __0); }
        catch (Exception exception)
        {
            // On failure the original method runs, and the replacement is stopped with native
            // music replayed.
            SafeLog.Warning($"[EVAC] native music hook failed open; error={exception.GetType().Name}.");
            EvacuationCue.Stop("native-hook-failed", replayVanilla: true);
            return true;
        }
    }
}

[HarmonyPatch]
internal static class EvacuationMusicStatePatch
{
    private static MethodBase? TargetMethod()
        => RevivePatchTargets.Declared(typeof(MusicMachine), nameof(MusicMachine.ChangeState));

    /// <summary>
    /// Runs after every music state change; Refresh does nothing unless the takeover is armed.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix()
    {
        try { EvacuationMusicTakeover.Refresh(); }
        catch (Exception exception)
        {
            SafeLog.Warning($"[EVAC] music-state snapshot failed; error={exception.GetType().Name}.");
        }
    }
}
