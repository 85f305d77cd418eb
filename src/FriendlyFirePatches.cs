/*
 * Harmony postfixes that feed every player-damage path into FriendlyFireGate, each tagged with its
 * own entry name. The two API postfixes take the damage amount and source agent from the first two
 * arguments and call Note directly. The four packet postfixes pass the received packet's source
 * and packed damage to NotePacket. Each postfix runs after the game method, changes no argument or
 * result, and wraps its body in a catch, so a failure only produces a warning. Every class has its
 * own warning latch keyed by exception type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Agents;
using HarmonyLib;
using Player;
using SNetwork;

namespace SelroTra.ReviveVoice;

// One postfix covers the five damage methods declared on
// Dam_SyncedDamageBase.
[HarmonyPatch]
internal static class FriendlyFireApiPatch
{
    /// <summary>
    /// Harmony patches every returned method with the Postfix below. ApiMethods has already left
    /// out any name that did not resolve.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        return FriendlyFireTargets.ApiMethods();
    }

    [HarmonyPostfix]
    private static void Postfix(
        Dam_SyncedDamageBase __instance,
        float __0,
        Agent __1
    )
    {
        try
        {
            Dam_PlayerDamageBase victimDamage = null;
            try
            {
                if (__instance != null)
                {
                    // TryCast is the fallback when the plain cast gives null. A component that is
                    // neither leaves victimDamage null, and the hit is ignored.
                    victimDamage = __instance as Dam_PlayerDamageBase
                        ?? __instance.TryCast<Dam_PlayerDamageBase>();
                }
            }
            catch (Exception) { }
            if (victimDamage == null)
            {
                return;
            }

            PlayerAgent attacker = null;
            try
            {
                if (__1 != null)
                {
                    // A non-player source, or no source, leaves attacker null. Note then treats
                    // the hit as unattributed and ignores it unless the victim is local.
                    attacker = __1.TryCast<PlayerAgent>();
                }
            }
            catch (Exception) { }

            PlayerAgent victim = null;
            try
            {
                victim = victimDamage.Owner;
            }
            catch (Exception) { }

            // -1 marks that there is no raw packet value. The api entry is not advisory, so a
            // non-positive __0 is not friendly fire.
            FriendlyFireGate.Note(FriendlyFirePolicy.EntryApi, attacker, victim, __0, -1);
        }
        catch (Exception e)
        {
            if (_warned.ShouldLog(e.GetType().Name))
            {
                SafeLog.Warning(
                    "[FF] friendly fire observation failed; native damage untouched: "
                    + e.GetType().Name + ": " + e.Message
                );
            }
        }
    }

    private static readonly OnceLatch _warned = new OnceLatch();
}

// Only overrides declared on Dam_PlayerDamageLimb are patched; if none
// resolve, Prepare skips the patch and nothing is patched.
[HarmonyPatch]
internal static class FriendlyFireLimbApiPatch
{
    /// <summary>
    /// Cached so Prepare and TargetMethods share one resolution instead of reflecting twice.
    /// </summary>
    private static List<MethodBase> _targets;

    private static List<MethodBase> Targets()
    {
        return _targets ?? (
            _targets = new List<MethodBase>(FriendlyFireTargets.LimbApiMethods())
        );
    }

    /// <summary>
    /// Returning false makes Harmony skip this class. An empty target list therefore never gets
    /// patched, and an exception while resolving also skips the class, with a warning.
    /// </summary>
    [HarmonyPrepare]
    private static bool Prepare()
    {
        try
        {
            return Targets().Count > 0;
        }
        catch (Exception e)
        {
            SafeLog.Warning(
                "[FF] the limb damage entry could not be prepared; this client will not report its own friendly fire"
                + "; error=" + e.GetType().Name + ": " + e.Message
            );

            return false;
        }
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        return Targets();
    }

    [HarmonyPostfix]
    private static void Postfix(
        Dam_PlayerDamageLimb __instance,
        float __0,
        Agent __1
    )
    {
        try
        {
            PlayerAgent victim = null;
            try
            {
                if (__instance != null)
                {
                    // The victim here comes from the limb's base agent, not from a damage-base
                    // owner.
                    Agent owner = __instance.GetBaseAgent();
                    if (owner != null)
                    {
                        victim = owner.TryCast<PlayerAgent>();
                    }
                }
            }
            catch (Exception) { }

            PlayerAgent attacker = null;
            try
            {
                if (__1 != null)
                {
                    attacker = __1.TryCast<PlayerAgent>();
                }
            }
            catch (Exception) { }

            // api-limb is advisory, so no positive amount is needed. Attacker, victim and distinct
            // slots are still required.
            FriendlyFireGate.Note(FriendlyFirePolicy.EntryApiLimb, attacker, victim, __0, -1);
        }
        catch (Exception e)
        {
            if (_warned.ShouldLog(e.GetType().Name))
            {
                SafeLog.Warning(
                    "[FF] limb friendly fire observation failed; native damage untouched: "
                    + e.GetType().Name + ": " + e.Message
                );
            }
        }
    }

    private static readonly OnceLatch _warned = new OnceLatch();
}

[HarmonyPatch]
internal static class FriendlyFireBulletPacketPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Patches every ReceiveBulletDamage(pBulletDamageData) declared on Dam_PlayerDamageBase or
        // on any subclass.
        return FriendlyFireTargets.PacketMethods(
            "ReceiveBulletDamage",
            typeof(pBulletDamageData)
        );
    }

    [HarmonyPostfix]
    private static void Postfix(Dam_PlayerDamageBase __instance, pBulletDamageData __0)
    {
        try
        {
            // NotePacket decodes the source and damage itself; this postfix only unpacks the
            // struct.
            FriendlyFireGate.NotePacket(FriendlyFirePolicy.EntryPacketBullet, __instance, __0.source, __0.damage);
        }
        catch (Exception e)
        {
            if (_warned.ShouldLog(e.GetType().Name))
            {
                SafeLog.Warning(
                    "[FF] bullet packet observation failed; native damage untouched: "
                    + e.GetType().Name + ": " + e.Message
                );
            }
        }
    }

    private static readonly OnceLatch _warned = new OnceLatch();
}

[HarmonyPatch]
internal static class FriendlyFireMeleePacketPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Melee and push packets share pFullDamageData, so only the method name tells these two
        // patches apart.
        return FriendlyFireTargets.PacketMethods(
            "ReceiveMeleeDamage",
            typeof(pFullDamageData)
        );
    }

    [HarmonyPostfix]
    private static void Postfix(Dam_PlayerDamageBase __instance, pFullDamageData __0)
    {
        try
        {
            FriendlyFireGate.NotePacket(FriendlyFirePolicy.EntryPacketMelee, __instance, __0.source, __0.damage);
        }
        catch (Exception e)
        {
            if (_warned.ShouldLog(e.GetType().Name))
            {
                SafeLog.Warning(
                    "[FF] melee packet observation failed; native damage untouched: "
                    + e.GetType().Name + ": " + e.Message
                );
            }
        }
    }

    private static readonly OnceLatch _warned = new OnceLatch();
}

[HarmonyPatch]
internal static class FriendlyFireFirePacketPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Fire damage arrives as pSmallDamageData, which still carries a source and a packed
        // damage value.
        return FriendlyFireTargets.PacketMethods(
            "ReceiveFireDamage",
            typeof(pSmallDamageData)
        );
    }

    [HarmonyPostfix]
    private static void Postfix(Dam_PlayerDamageBase __instance, pSmallDamageData __0)
    {
        try
        {
            FriendlyFireGate.NotePacket(FriendlyFirePolicy.EntryPacketFire, __instance, __0.source, __0.damage);
        }
        catch (Exception e)
        {
            if (_warned.ShouldLog(e.GetType().Name))
            {
                SafeLog.Warning(
                    "[FF] fire packet observation failed; native damage untouched: "
                    + e.GetType().Name + ": " + e.Message
                );
            }
        }
    }

    private static readonly OnceLatch _warned = new OnceLatch();
}

[HarmonyPatch]
internal static class FriendlyFirePushPacketPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Same packet type as melee; only the method name differs.
        return FriendlyFireTargets.PacketMethods(
            "ReceivePushDamage",
            typeof(pFullDamageData)
        );
    }

    [HarmonyPostfix]
    private static void Postfix(Dam_PlayerDamageBase __instance, pFullDamageData __0)
    {
        try
        {
            FriendlyFireGate.NotePacket(FriendlyFirePolicy.EntryPacketPush, __instance, __0.source, __0.damage);
        }
        catch (Exception e)
        {
            if (_warned.ShouldLog(e.GetType().Name))
            {
                SafeLog.Warning(
                    "[FF] push packet observation failed; native damage untouched: "
                    + e.GetType().Name + ": " + e.Message
                );
            }
        }
    }

    private static readonly OnceLatch _warned = new OnceLatch();
}
