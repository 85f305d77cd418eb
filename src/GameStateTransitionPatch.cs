using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
namespace SelroTra.ReviveVoice;
// Run-level lifetime: the cue bookkeeping follows the level, so in-level
// presence is read before and after each game state change and a level
// boundary resets it.
[HarmonyPatch]
internal static class GameStateTransitionPatch
{
    /// <summary>
    /// Captured in the prefix and compared in the postfix of the same state change.
    /// </summary>
    private static bool _wasInLevel;
    private static IEnumerable<MethodBase> TargetMethods() =>
        RevivePatchTargets.Methods(typeof(GameStateManager), "DoChangeState");

    [HarmonyPrefix]
    private static void Prefix()
    {
        _wasInLevel = IsInLevel();
    }

    [HarmonyPostfix]
    private static void Postfix()
    {
        bool isInLevel = IsInLevel();
        FallCueGate.NoteGameState(_wasInLevel, isInLevel);
        // Evacuation is reset separately, so its failure cannot block the fall reset done just
        // before.
        try { EvacuationCue.NoteGameState(_wasInLevel, isInLevel); }
        catch (System.Exception ex)
        {
            SafeLog.Warning("[EVAC] level boundary failed; error=" + ex.GetType().Name + ".");
        }
    }

    /// <summary>
    /// A failed read counts as out of level, so the failure itself can register as a level
    /// boundary.
    /// </summary>
    private static bool IsInLevel()
    {
        try { return GameStateManager.CurrentStateName == eGameStateName.InLevel; }
        catch { return false; }
    }
}
