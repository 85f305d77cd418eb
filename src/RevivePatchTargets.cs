/*
 * Hooks the replicated revive-state sync so that each received state drives the audio host.
 * Methods resolves one named method and throws when it is absent, so a missing target raises an
 * error at patch time instead of leaving the patch with nothing to apply to. The postfix resolves
 * the target and reviver agents, sends an active state to Begin and an inactive one to Release,
 * and logs and swallows any exception.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SelroTra.ReviveVoice;

internal static class RevivePatchTargets
{
    internal static IEnumerable<MethodBase> Methods(System.Type type, string name)
    {
        var method = AccessTools.Method(type, name);
        if (method == null) throw new System.MissingMethodException(type.FullName, name);
        yield return method;
    }
}

[HarmonyPatch]
internal static class ReviveStatePatch
{
    private const int UnresolvedWarnLimit = 5;
    private static int _unresolvedWarns;

    /// <summary>
    /// Harmony calls TargetMethods to find the methods that this attribute-only patch class applies
    /// to.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
        => RevivePatchTargets.Methods(typeof(Interact_Revive), nameof(Interact_Revive.SyncReviverState));

    [HarmonyPostfix]
    private static void Postfix(Interact_Revive.pPlayerReviveState __0)
    {
        try
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value) return;
            // Called for every packet, so a missing clip or host can be rebuilt here on the first
            // rescue.
            var host = Plugin.EnsureHost();
            if (host == null) return;  // no clip → nothing could play; stay silent

            // Resolve positively: a packet that does not name two players with
            // owners is not our signal, and we stay silent.
            bool targetOk = __0.TargetPlayer.TryGet(out Player.PlayerAgent targetPlayer)
                && targetPlayer != null && targetPlayer.Owner != null;
            bool reviverOk = __0.SourcePlayer.TryGet(out Player.PlayerAgent reviverPlayer)
                && reviverPlayer != null && reviverPlayer.Owner != null;
            if (!targetOk || !reviverOk)
            {
                // Rate-limited diagnostics: at most five lines per session, so
                // unresolved packets show up in the log without flooding it.
                if (_unresolvedWarns < UnresolvedWarnLimit)
                {
                    _unresolvedWarns++;
                    Plugin.Instance?.Log.LogWarning(
                        $"[DIAG] revive state could not resolve its players (target={targetOk}, reviver={reviverOk}, active={__0.State}); rescue audio skipped for that packet; diagnostics stop after {UnresolvedWarnLimit} such packets.");
                }
                return;
            }

            // The owners' Lookup values are the keys the host and the ledger use for sessions.
            ulong target = targetPlayer.Owner.Lookup;
            ulong reviver = reviverPlayer.Owner.Lookup;
            if (__0.State) host.Begin(target, reviver, targetPlayer.Owner.GetName(), reviverPlayer.Owner.GetName());
            else host.Release(target, reviver, targetPlayer.m_alive);
        }
        catch (System.Exception ex) { Plugin.Instance?.Log.LogError($"Revive state observation failed: {ex.GetType().Name}: {ex.Message}"); }
    }
}
