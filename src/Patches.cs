/*
 * Holds the Harmony patches that follow revive and downed state changes and feed them into
 * AudioRuntime and FallCueGate. RevivePatchTargets resolves patch targets by name and throws when
 * one is missing. FallDamageTargets instead scans the damage assembly for one-parameter
 * fall-damage overloads and yields an empty list on failure. Postfixes on SyncReviverState,
 * OnPlayerRevived, Enter/SyncEnter and Exit begin, release, complete and end the rescue and downed
 * audio, keyed by the player's Lookup. A CommonEnter prefix clears the native downed dialog list
 * before the game reads it. Every patch body catches its own exceptions and logs them, so a
 * failure never escapes into game code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Player;
using UnityEngine;

namespace SelroTra.ReviveVoice;

// Patch targets resolve by name; a missing method is a startup failure instead of an unpatched
// live method.
internal static partial class RevivePatchTargets
{
    /// <summary>
    /// AccessTools.Method also searches inherited members. Because this is an iterator, the null
    /// check and throw run only when Harmony enumerates it at patch time.
    /// </summary>
    internal static IEnumerable<MethodBase> Methods(System.Type type, string name)
    {
        MethodBase? method = AccessTools.Method(type, name);
        if (method == null)
        {
            throw new MissingMethodException(type.FullName, name);
        }

        yield return method;
    }

    /// <summary>
    /// AccessTools.DeclaredMethod ignores inherited members. This method is not lazy, so it throws
    /// at the call, which here happens inside an enumerating TargetMethods.
    /// </summary>
    internal static MethodBase Declared(System.Type type, string name)
    {
        var method = AccessTools.DeclaredMethod(type, name);
        if (method == null)
        {
            throw new MissingMethodException(type.FullName, name);
        }

        return method;
    }
}

internal static class FallDamageTargets
{
    private const string PacketMethodName = "ReceiveFallDamage";
    private const string EntryMethodName = "FallDamage";
    /// <summary>
    /// DeclaredOnly makes each type report only its own methods, so a base method is not listed
    /// again under every subclass.
    /// </summary>
    private const BindingFlags DeclaredInstanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    /// <summary>
    /// ReceiveFallDamage comes from the player damage family only. FallDamage, below, also takes
    /// the synced base type's own declaration.
    /// </summary>
    internal static IEnumerable<MethodBase> Methods() => Declared(PacketMethodName, false);

    internal static IEnumerable<MethodBase> EntryMethods() => Declared(EntryMethodName, true);

    /// <summary>
    /// Returns an empty list instead of throwing when the types cannot be read or the scan fails.
    /// Only methods with the exact name and exactly one parameter are kept, so other overloads are
    /// ignored.
    /// </summary>
    internal static IEnumerable<MethodBase> Declared(string methodName, bool includeBase)
    {
        List<MethodBase> targets = new();
        try
        {
            // Only the assembly that declares the player damage base is scanned.
            var baseType = typeof(Dam_PlayerDamageBase);
            Type[]? types;
            try
            {
                types = baseType.Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException loadException)
            {
                // Types then holds the types that did load, with null entries for the ones that
                // failed, which is why nulls are skipped below.
                types = loadException.Types;
            }

            if (types == null)
            {
                return targets;
            }

            foreach (var type in types)
            {
                if (type == null)
                {
                    continue;
                }

                // IsAssignableFrom accepts subclasses at any depth, not just direct children of
                // the player damage base.
                var isPlayerFamily = type == typeof(Dam_PlayerDamageBase) || baseType.IsAssignableFrom(type);
                // Dam_SyncedDamageBase is added only for entry lookups, so its declared FallDamage
                // becomes a target next to the player overrides.
                var isBaseEntry = includeBase && type == typeof(Dam_SyncedDamageBase);
                if (!isPlayerFamily && !isBaseEntry)
                {
                    continue;
                }

                MethodInfo[] declaredMethods;
                try
                {
                    declaredMethods = type.GetMethods(DeclaredInstanceFlags);
                }
                catch (Exception)
                {
                    continue; // skip a type whose methods cannot be read
                }

                foreach (var method in declaredMethods)
                {
                    if (method.Name == methodName && method.GetParameters().Length == 1)
                    {
                        targets.Add(method);
                    }
                }
            }
        }
        catch (Exception)
        {
            targets.Clear(); // never emit a half-built target list
        }

        return targets;
    }
}

[HarmonyPatch]
internal static class ReviveStatePatch
{
    /// <summary>
    /// Once five unresolved packets have been reported, the shared static counter silences further
    /// ones for the rest of the process.
    /// </summary>
    private const int UnresolvedWarnLimit = 5;
    private static int _unresolvedWarns;
    private static bool _loggedRescueDisabled;

    private static IEnumerable<MethodBase> TargetMethods() =>
        RevivePatchTargets.Methods(typeof(Interact_Revive), nameof(Interact_Revive.SyncReviverState));

    /// <summary>
    /// Observes a rescue state change after the game has rebuilt its player references.
    /// </summary>
    /// <param name="__0">The replicated rescue state for the current packet.</param>
    [HarmonyPostfix]
    private static void Postfix(Interact_Revive.pPlayerReviveState __0)
    {
        try
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
            {
                return;
            }

            // With rescue disabled the method logs once and still runs on, so rescue state keeps
            // reaching AudioRuntime.
            if (Plugin.RescueEnabled == null || !Plugin.RescueEnabled.Value)
            {
                if (!_loggedRescueDisabled)
                {
                    _loggedRescueDisabled = true;
                    SafeLog.Info("[REVIVE] rescue cue disabled; gate=Rescue/Enabled; action=state-only.");
                }
            }

            Plugin.EnsureHost();
            // A side resolves only when TryGet succeeds, the agent is non-null and the agent has
            // an Owner. If either side fails, the packet is skipped.
            var hasTarget = __0.TargetPlayer.TryGet(out var target) && target != null && target.Owner != null;
            var hasReviver = __0.SourcePlayer.TryGet(out var reviver) && reviver != null && reviver.Owner != null;
            if (!hasTarget || !hasReviver)
            {
                // The counter only rises while under the limit, so it stops at five.
                if (_unresolvedWarns < UnresolvedWarnLimit)
                {
                    _unresolvedWarns++;
                    SafeLog.Warning($"[DIAG] revive state could not resolve its players (target={hasTarget}, reviver={hasReviver}, active={__0.State}); rescue audio skipped for that packet; diagnostics stop after {UnresolvedWarnLimit} such packets.");
                }

                return;
            }

            // The null-forgiving operators rest on hasTarget and hasReviver being checked above.
            // Lookup is the key that every AudioRuntime call receives.
            var targetId = target!.Owner.Lookup;
            var reviverId = reviver!.Owner.Lookup;
            // A true State starts the attempt, and false releases it.
            if (__0.State)
            {
                AudioRuntime.Begin(targetId, reviverId, target.Owner.GetName(), reviver.Owner.GetName());
            }
            else
            {
                // The state packet carries no resolution; alive distinguishes the two outcomes.
                AudioRuntime.Release(targetId, reviverId, TargetAlive(target));
            }
        }
        catch (Exception ex)
        {
            SafeLog.Error("Revive state observation failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// A null target also returns false, so it releases the same way as a dead or unreadable one.
    /// </summary>
    private static bool TargetAlive(PlayerAgent? target)
    {
        // Any unreadable value releases as a cancelled attempt.
        try
        {
            return target != null && target.m_alive;
        }
        catch (Exception ex)
        {
            SafeLog.Warning("[REVIVE] the target's alive flag could not be read; that release is treated as a cancelled attempt and its rescue audio stops; error=" + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }
}

[HarmonyPatch]
internal static class ReviveCompletionPatch
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        RevivePatchTargets.Methods(typeof(PLOC_Downed), nameof(PLOC_Downed.OnPlayerRevived));

    /// <summary>
    /// Resolves the running revive as successful completion.
    /// </summary>
    /// <param name="__instance">The recovering player's downed-state object.</param>
    [HarmonyPostfix]
    private static void Postfix(PLOC_Downed __instance)
    {
        try
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
            {
                return;
            }

            Plugin.EnsureHost();
            // Each link is null-checked, so a missing owner silently skips both calls.
            var ownerRef = __instance != null && __instance.m_owner != null ? __instance.m_owner.Owner : null;
            if (ownerRef != null)
            {
                // Record the recovery for the fall-grunt gate, then complete the revive.
                FallCueGate.NoteRecoveredState(ownerRef.Lookup);
                AudioRuntime.Complete(ownerRef.Lookup);
            }
        }
        catch (Exception ex)
        {
            SafeLog.Error("Revive completion observation failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}

[HarmonyPatch]
internal static class PlayerDownedPatch
{
    /// <summary>
    /// These work the same way as in ReviveStatePatch but use their own counter, so each patch
    /// reports up to five cases.
    /// </summary>
    private const int UnresolvedWarnLimit = 5;
    private static int _unresolvedWarns;

    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Both the local Enter and the synced SyncEnter are patched with the same postfix, so
        // either entry path starts the downed cry.
        yield return RevivePatchTargets.Declared(typeof(PLOC_Downed), nameof(PLOC_Downed.Enter));
        yield return RevivePatchTargets.Declared(typeof(PLOC_Downed), nameof(PLOC_Downed.SyncEnter));
    }

    /// <summary>
    /// Starts the one-way downed cry after the game has applied the new player state.
    /// </summary>
    /// <param name="__instance">The player's downed-state object.</param>
    [HarmonyPostfix]
    private static void Postfix(PLOC_Downed __instance)
    {
        try
        {
            var ownerRef = __instance != null && __instance.m_owner != null ? __instance.m_owner.Owner : null;
            if (ownerRef != null && ownerRef.Lookup != 0UL)
            {
                // The downed entry is noted and any running fall cue is cut, even with the
                // downed voice turned off.
                FallCueGate.NoteDownedState(ownerRef.Lookup);
                AudioRuntime.PreemptFallForDowned(ownerRef.Lookup, ownerRef.GetName());
            }

            // The gate is checked only after the fall bookkeeping above, so switching the downed
            // voice off does not stop that bookkeeping.
            if (Plugin.Enabled == null || !Plugin.Enabled.Value ||
                Plugin.DownedVoiceEnabled == null || !Plugin.DownedVoiceEnabled.Value)
            {
                return;
            }

            Plugin.EnsureHost();
            // Here the owner could not be found, which the check at the top skipped silently, so
            // this is reported within the warning limit.
            if (ownerRef == null)
            {
                if (_unresolvedWarns < UnresolvedWarnLimit)
                {
                    _unresolvedWarns++;
                    SafeLog.Warning($"[DIAG] downed state owner could not be resolved; downed voice skipped; diagnostics stop after {UnresolvedWarnLimit} such events.");
                }

                return;
            }

            AudioRuntime.BeginDowned(ownerRef.Lookup, ownerRef.GetName());
        }
        catch (Exception ex)
        {
            SafeLog.Error("Downed state observation failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}

[HarmonyPatch]
internal static class DownedDialogueSuppressPatch
{
    /// <summary>
    /// Priority.First puts this prefix before other prefixes, and a prefix runs before
    /// CommonEnter's body reads the list.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() =>
        RevivePatchTargets.Methods(typeof(PLOC_Downed), nameof(PLOC_Downed.CommonEnter));

    /// <summary>
    /// Empties the game's downed-dialog event table before the native entry code reads it.
    /// </summary>
    /// <param name="__instance">The player's downed-state object.</param>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(PLOC_Downed __instance)
    {
        try
        {
            // These are the same three switches that gate downed suppression at DoSayLine, so both
            // suppression points turn on and off together.
            if (Plugin.Enabled == null || !Plugin.Enabled.Value ||
                Plugin.DownedVoiceEnabled == null || !Plugin.DownedVoiceEnabled.Value ||
                Plugin.SuppressVanillaDownedDialogue == null || !Plugin.SuppressVanillaDownedDialogue.Value)
            {
                return;
            }

            var ownerRef = __instance != null && __instance.m_owner != null ? __instance.m_owner.Owner : null;
            if (ownerRef == null || ownerRef.Lookup == 0UL)
            {
                return;
            }

            Plugin.EnsureHost();
            // This is the same availability check as the DoSayLine path, so the list is only
            // emptied when a replacement can sound.
            if (!AudioRuntime.CanPlayDowned)
            {
                // Without a replacement clip the native cry stays.
                return;
            }

            // Clear changes the game's own list on this instance, and nothing here refills it. A
            // null list is skipped.
            __instance.m_downedDialogEvents?.Clear();
        }
        catch (Exception ex)
        {
            SafeLog.Error("Vanilla downed dialogue suppression failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}

[HarmonyPatch]
internal static class DownedStateExitPatch
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        RevivePatchTargets.Methods(typeof(PLOC_Downed), nameof(PLOC_Downed.Exit));

    /// <summary>
    /// Releases the downed cry once the player actually leaves the downed state.
    /// </summary>
    /// <param name="__instance">The player's downed-state object.</param>
    [HarmonyPostfix]
    private static void Postfix(PLOC_Downed __instance)
    {
        try
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
            {
                return;
            }

            // Unlike the downed entry patch, there is no zero-Lookup check here, so any resolved
            // owner is recorded and released.
            var ownerRef = __instance != null && __instance.m_owner != null ? __instance.m_owner.Owner : null;
            if (ownerRef == null)
            {
                return;
            }

            Plugin.EnsureHost();
            // Leaving the downed state counts as a recovery for the fall-grunt gate.
            FallCueGate.NoteRecoveredState(ownerRef.Lookup);
            // The recovery is noted before EndDowned, as in the completion patch.
            AudioRuntime.EndDowned(ownerRef.Lookup);
        }
        catch (Exception ex)
        {
            SafeLog.Error("Downed state exit observation failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
