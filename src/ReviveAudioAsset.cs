/*
 * Loads the three voice clips that ship inside the plugin assembly as embedded WAV resources; each
 * entry point passes its resource name, clip name and log label to one shared loader.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SNetwork;
using UnityEngine;

namespace SelroTra.ReviveVoice;

internal static partial class ReviveAudioAsset
{
    /// <summary>
    /// Manifest resource names; if one does not match a resource embedded in the assembly, Load
    /// reports it as missing.
    /// </summary>
    internal const string RescueResourceName = "ReviveVoice.Audio.revive-voice.wav";
    internal const string DownedResourceName = "ReviveVoice.Audio.downed-voice.wav";
    internal const string FallResourceName = "ReviveVoice.Audio.fall-voice.wav";

    internal static AudioClip LoadRescue(Assembly assembly, ManualLogSource log)
    {
        return Load(assembly, log, RescueResourceName, "ReviveVoice.Rescue", "rescue");
    }

    internal static AudioClip LoadDowned(Assembly assembly, ManualLogSource log)
    {
        return Load(assembly, log, DownedResourceName, "ReviveVoice.Downed", "downed");
    }

    internal static AudioClip LoadFall(Assembly assembly, ManualLogSource log)
    {
        return Load(assembly, log, FallResourceName, "ReviveVoice.Fall", "fall");
    }

    /// <summary>
    /// A missing resource and a WAV that WavClipLoader rejects are both thrown as
    /// InvalidDataException, so one catch handles them: it logs the label with the reason and
    /// returns null. The using block disposes the stream on every path.
    /// </summary>
    private static AudioClip Load(
        Assembly assembly,
        ManualLogSource log,
        string resourceName,
        string clipName,
        string label)
    {
        try
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidDataException($"Missing embedded resource {resourceName}.");
                }
                if (!WavClipLoader.TryLoad(stream, clipName, out var clip, out var reason, out _))
                {
                    throw new InvalidDataException(reason);
                }
                return clip;
            }
        }
        catch (Exception ex)
        {
            log?.LogError($"Embedded {label} voice resource load failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
