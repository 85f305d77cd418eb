/*
 * Bootstraps the plugin under the IL2CPP BepInEx loader: it binds the Enabled and Volume settings,
 * registers the host component type with the IL2CPP runtime, applies every Harmony patch in the
 * assembly and logs how many prefixes and postfixes sit on the two revive methods. It then loads
 * the embedded voice clip and, only if that worked, builds a hidden host object that survives
 * scene loads. EnsureHost is the lazy repair path called at revive time, reloading a missing clip
 * and recreating a missing host. The static fields are the state shared with the patch class and
 * the host component.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.ReviveVoice;

[BepInPlugin("SelroTra.ReviveVoice", "ReviveVoice", "1.0.3")]
public sealed class Plugin : BasePlugin
{
    private const string HostObjectName = "SelroTra.ReviveVoice.Host";

    internal static Plugin Instance;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> Volume;
    internal static ReviveAudioHost Host;
    private static GameObject _hostObject;
    private static AudioClip _clip;
    /// <summary>
    /// Each flag limits its repair warning to a single line for the life of the process.
    /// </summary>
    private static bool _loggedHostRebuild, _loggedClipReload;

    public override void Load()
    {
        Instance = this;
        Enabled = Config.Bind("General", "Enabled", true,
            "Play the revive voice on every client that receives the game's replicated revive state.");
        Volume = Config.Bind("Audio", "Volume", 0.5f, new ConfigDescription(
            "Voice playback volume, from 0.0 to 1.0. Lowered from 0.85 in 1.0.2 because the clip is a loud shout.",
            new AcceptableValueRange<float>(0f, 1f)));
        // Registration has to happen before CreateHost calls AddComponent with this type, which is
        // why it comes ahead of the clip and host setup.
        ClassInjector.RegisterTypeInIl2Cpp<ReviveAudioHost>();

        var harmony = new Harmony("SelroTra.ReviveVoice");
        harmony.PatchAll(typeof(Plugin).Assembly);
        // A postfix count of zero in the logged receipt shows the patch did not land on that
        // method.
        LogPatchReceipt(harmony, AccessTools.Method(typeof(Interact_Revive), nameof(Interact_Revive.SyncReviverState)),
            "Interact_Revive.SyncReviverState");
        LogPatchReceipt(harmony, AccessTools.Method(typeof(PLOC_Downed), nameof(PLOC_Downed.OnPlayerRevived)),
            "PLOC_Downed.OnPlayerRevived");

        _clip = ReviveAudioAsset.Load(Assembly.GetExecutingAssembly(), Log);
        // Without a clip no host is built; both stay null until EnsureHost retries.
        Host = _clip != null ? CreateHost() : null;
        if (_clip == null)
            Log.LogWarning("Embedded revive voice is unavailable at load; hooks stay installed and the clip is reloaded on the first rescue.");
        else if (Host == null)
            Log.LogWarning("Revive audio host could not be created at load; hooks stay installed and the host is rebuilt on the first rescue.");
        string clipState = _clip != null ? $"{_clip.length:0.00}s" : "unavailable";
        Log.LogInfo($"{nameof(ReviveVoice)} {"1.0.3"} loaded; replicated rescue audio enabled={Enabled.Value}; volume={Volume.Value:0.00}; embedded clip={clipState}; host='{HostObjectName}' pinned across scene loads.");
    }

    internal static ReviveAudioHost EnsureHost()
    {
        if (_clip == null)
        {
            _clip = ReviveAudioAsset.Load(Assembly.GetExecutingAssembly(), Instance?.Log);
            if (_clip == null) return null;
            if (!_loggedClipReload)
            {
                _loggedClipReload = true;
                Instance?.Log.LogWarning("[HOST] embedded revive clip had to be reloaded; rescue audio rearmed.");
            }
            // A host built earlier still holds the old null clip, so it is handed the reloaded
            // one.
            if (Host != null) Host.Initialize(_clip);
        }
        if (Host != null) return Host;
        var host = CreateHost();
        if (host == null) return null;
        Host = host;
        if (!_loggedHostRebuild)
        {
            _loggedHostRebuild = true;
            Instance?.Log.LogWarning("[HOST] revive audio host was missing at revive time and has been recreated; rescue audio continues from here.");
        }
        return Host;
    }

    private static ReviveAudioHost CreateHost()
    {
        try
        {
            // The object is created once and reused; HideAndDontSave keeps it out of the hierarchy
            // and out of saved scenes.
            if (_hostObject == null)
            {
                _hostObject = new GameObject(HostObjectName);
                _hostObject.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(_hostObject);
            }
            // Looking up the component first keeps repeated calls from stacking a second host on
            // the same object.
            var host = _hostObject.GetComponent<ReviveAudioHost>();
            if (host == null) host = _hostObject.AddComponent<ReviveAudioHost>();
            host.Initialize(_clip);
            return host;
        }
        catch (System.Exception ex)
        {
            Instance?.Log.LogError($"Revive audio host creation failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private void LogPatchReceipt(Harmony harmony, MethodBase target, string label)
    {
        if (target == null) { Log.LogError($"[PATCH] {label}: target missing."); return; }
        var info = Harmony.GetPatchInfo(target);
        // GetPatchInfo yields null for a method with no patches, which logs as pre=0,post=0.
        int pre = info?.Prefixes.Count ?? 0, post = info?.Postfixes.Count ?? 0;
        Log.LogInfo($"[PATCH] {label}: pre={pre},post={post}; owner={"SelroTra.ReviveVoice"}.");
    }
}
