/*
 * Finds patch targets among the methods declared directly on a type, skipping abstract methods and
 * constructors. A name matches a prefix exactly or as the prefix plus an underscore, so
 * OnPlayerRevived matches OnPlayerRevived_2 but not OnPlayerRevivedLate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace SelroTra.ReviveVoice;

internal static partial class RevivePatchTargets
{
    internal static IEnumerable<MethodInfo> Methods(Type type, params string[] namePrefixes)
    {
        var matches = AccessTools.GetDeclaredMethods(type)
            .Where(method => !method.IsAbstract &&
                             !method.IsConstructor &&
                             Array.Exists(namePrefixes, prefix => method.Name == prefix || method.Name.StartsWith($"{prefix}_"))).ToArray();
        // An empty result fails here instead of returning no targets.
        if (matches.Length == 0)
            throw new MissingMethodException(type.FullName, string.Join("|", namePrefixes));
        return matches;
    }
}
