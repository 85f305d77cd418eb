/*
 * Harmony postfix that runs after each method declared on PLOC_Downed whose name is
 * OnPlayerRevived or starts with OnPlayerRevived_. It passes the downed object's owner's Lookup
 * value to the host's Complete. It does nothing when the Enabled setting is missing or off, when
 * no host is returned, or when no owner is found.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace SelroTra.ReviveVoice;

[HarmonyPatch]
internal static class ReviveCompletionPatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        return RevivePatchTargets.Methods(typeof(PLOC_Downed), "OnPlayerRevived");
    }

    [HarmonyPostfix]
    private static void Postfix(PLOC_Downed __instance)
    {
        try
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
                return;
            var host = Plugin.EnsureHost();
            if (host == null)
                return;
            var target = (object)__instance != null && __instance.m_owner != null ? __instance.m_owner.Owner : null;
            if (target != null)
                host.Complete(target.Lookup);
        }
        catch (System.Exception ex)
        {
            // Failures are logged and swallowed, so an error here is not thrown back into the
            // patched game method.
            Plugin.Instance?.Log.LogError($"Revive completion observation failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
