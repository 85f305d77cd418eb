/*
 * Resolves by reflection the game methods that the friendly fire patches hook. The two API lookups
 * search for five damage method names declared directly on Dam_SyncedDamageBase or on
 * Dam_PlayerDamageLimb, skipping and warning about any that do not resolve. The packet lookup
 * scans the assembly of Dam_PlayerDamageBase for that type and its subclasses, keeping methods
 * that match a name and a single exact parameter type. Each call builds a fresh list, and all
 * warnings go through one shared latch keyed by lookup and exception type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SNetwork;

namespace SelroTra.ReviveVoice;

internal static class FriendlyFireTargets
{
    /// <summary>
    /// Shared by both API lookups, so the base and limb patches cover the same five damage types.
    /// </summary>
    private static readonly string[] ApiMethodNames =
    {
        "BulletDamage",
        "MeleeDamage",
        "FireDamage",
        "FreezeDamage",
        "PushDamage",
    };

    private static readonly OnceLatch _warned = new OnceLatch();

    /// <summary>
    /// DeclaredOnly keeps inherited methods out, so each override is returned once, by the type
    /// that declares it.
    /// </summary>
    private const BindingFlags DeclaredInstanceFlags =
        BindingFlags.Public
        | BindingFlags.NonPublic
        | BindingFlags.Instance
        | BindingFlags.DeclaredOnly;

    internal static IEnumerable<MethodBase> ApiMethods()
    {
        List<MethodBase> methods = new List<MethodBase>();
        for (int i = 0; i < ApiMethodNames.Length; i++)
        {
            string name = ApiMethodNames[i];
            try
            {
                // DeclaredMethod finds only a method declared on this class itself, matched by
                // name alone with no parameter types.
                MethodInfo method = AccessTools.DeclaredMethod(
                    typeof(Dam_SyncedDamageBase),
                    name
                );
                if (method != null)
                {
                    methods.Add(method);
                }
                else if (_warned.ShouldLog("api-missing-" + name))
                {
                    SafeLog.Warning(
                        "[FF] Dam_SyncedDamageBase." + name
                        + " is missing on this build; that damage type cannot report friendly fire."
                    );
                }
            }
            catch (Exception e)
            {
                if (_warned.ShouldLog("api-" + name + "-" + e.GetType().Name))
                {
                    SafeLog.Warning(
                        "[FF] Dam_SyncedDamageBase." + name
                        + " could not be resolved; that damage type cannot report friendly fire"
                        + "; error=" + e.GetType().Name + ": " + e.Message + "."
                    );
                }
            }
        }

        return methods;
    }

    // Dam_PlayerDamageLimb declares its own overrides of the same five
    // damage methods; only those declared on it are returned.
    internal static IEnumerable<MethodBase> LimbApiMethods()
    {
        List<MethodBase> methods = new List<MethodBase>();
        for (int i = 0; i < ApiMethodNames.Length; i++)
        {
            string name = ApiMethodNames[i];
            try
            {
                // A name not declared on the limb class, even if inherited, yields null and is
                // skipped with a warning.
                MethodInfo method = AccessTools.DeclaredMethod(
                    typeof(Dam_PlayerDamageLimb),
                    name
                );
                if (method != null)
                {
                    methods.Add(method);
                }
                else if (_warned.ShouldLog("limb-api-missing-" + name))
                {
                    SafeLog.Warning(
                        "[FF] Dam_PlayerDamageLimb." + name
                        + " is missing on this build; this client will not report its own friendly fire of that damage type."
                    );
                }
            }
            catch (Exception e)
            {
                if (_warned.ShouldLog("limb-api-" + name + "-" + e.GetType().Name))
                {
                    SafeLog.Warning(
                        "[FF] Dam_PlayerDamageLimb." + name
                        + " could not be resolved"
                        + "; error=" + e.GetType().Name + ": " + e.Message + "."
                    );
                }
            }
        }

        return methods;
    }

    internal static IEnumerable<MethodBase> PacketMethods(
        string methodName,
        Type dataType
    )
    {
        List<MethodBase> methods = new List<MethodBase>();
        try
        {
            Type root = typeof(Dam_PlayerDamageBase);
            Type[] types;
            try
            {
                // A partial load throws ReflectionTypeLoadException. Its Types array still holds
                // the types that loaded, with nulls for the rest, and those nulls are skipped
                // below.
                types = root.Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }

            if (types == null)
            {
                return methods;
            }

            for (int t = 0; t < types.Length; t++)
            {
                Type type = types[t];
                // Keeps Dam_PlayerDamageBase and every type assignable to it.
                if (type == null
                    || type != root && !root.IsAssignableFrom(type))
                {
                    continue;
                }

                MethodInfo[] found;
                try
                {
                    // A type whose methods cannot be listed is skipped instead of ending the scan.
                    found = type.GetMethods(DeclaredInstanceFlags);
                }
                catch (Exception)
                {
                    continue;
                }

                for (int m = 0; m < found.Length; m++)
                {
                    MethodInfo candidate = found[m];
                    if (candidate.Name != methodName)
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = candidate.GetParameters();
                    // Requires exactly one parameter of exactly dataType, so an overload taking
                    // any other type is not patched.
                    if (parameters.Length == 1 && parameters[0].ParameterType == dataType)
                    {
                        methods.Add(candidate);
                    }
                }
            }
        }
        catch (Exception e)
        {
            if (_warned.ShouldLog("packet-" + methodName + "-" + e.GetType().Name))
            {
                SafeLog.Warning(
                    "[FF] " + methodName + " could not be resolved; that packet path cannot report friendly fire"
                    + "; error=" + e.GetType().Name + ": " + e.Message + "."
                );
            }

            // On a failure outside the per-type catch, the partial list is dropped, so that packet
            // path is patched for no types rather than for some.
            methods.Clear();
        }

        return methods;
    }
}
