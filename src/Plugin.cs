/*
 * BepInEx entry point for an IL2CPP game. Load binds every config entry into static fields and
 * registers the host component type with IL2CPP. It then applies all Harmony patches in the
 * assembly, logs a receipt for each patched target, and builds the clip library and a persistent
 * host object. The static fields are the state that the rest of the plugin reads. If no clip
 * loads, Host stays null and EnsureHost rebuilds it on a later audio event, attaching Clips to
 * AudioRuntime again on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SNetwork;
using UnityEngine;

namespace SelroTra.ReviveVoice;

[BepInPlugin(
    PluginInfo.Guid,
    PluginInfo.Name,
    PluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Name of the single GameObject that carries ReviveAudioHost; CreateHost creates it once and
    /// reuses it afterwards.
    /// </summary>
    private const string HostObjectName = "SelroTra.ReviveVoice.Host";
    private const string RescueFileDescription = "Rescue WAV. A relative path resolves against the folder that holds the plugin DLL; an absolute path is used as-is. A missing or malformed file falls back to the embedded clip. Saving the file hot-reloads it, no restart needed.";
    private const string DownedFileDescription = "Downed WAV. A relative path resolves against the folder that holds the plugin DLL; an absolute path is used as-is. A missing or malformed file falls back to the embedded clip. Saving the file hot-reloads it, no restart needed.";
    private const string FallFileDescription = "Fall blood-loss WAV. A relative path resolves against the folder that holds the plugin DLL; an absolute path is used as-is. A missing or malformed file falls back to the embedded clip. Saving the file hot-reloads it, no restart needed.";

    /// <summary>
    /// Until this is set, logging through Instance?.Log, as SafeLog and the static helpers here do,
    /// silently does nothing.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// All these entries stay null until Load binds them, which is why the accessor methods below
    /// read them through ?..
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> RescueEnabled;
    internal static ConfigEntry<bool> DownedVoiceEnabled;
    internal static ConfigEntry<bool> SuppressVanillaDownedDialogue;
    internal static ConfigEntry<bool> FallEnabled;
    internal static ConfigEntry<string> RescueFile;
    internal static ConfigEntry<string> DownedFile;
    internal static ConfigEntry<string> FallFile;
    internal static ConfigEntry<bool> HotReload;
    internal static ConfigEntry<float> HotReloadPollSeconds;
    internal static ConfigEntry<float> Volume;
    internal static ConfigEntry<bool> FallExtraRoute;
    internal static ConfigEntry<bool> FriendlyFireEnabled;
    internal static ConfigEntry<float> FriendlyFireVolume;
    internal static ConfigEntry<float> FriendlyFireCooldown;
    internal static ConfigEntry<string> FriendlyFireDirectory;
    internal static ConfigEntry<bool> EvacuationEnabled;
    internal static ConfigEntry<string> EvacuationDirectory;
    internal static ConfigEntry<float> EvacuationVolume;
    internal static ConfigEntry<float> EvacuationFadeSeconds;
    /// <summary>
    /// Clip set that is handed to AudioRuntime through Attach; while it is null, EnsureHost returns
    /// null at once.
    /// </summary>
    internal static AudioClipLibrary Clips;
    /// <summary>
    /// Current ticker component; null when no clip loaded at Load or when creation failed, and
    /// filled in later by EnsureHost.
    /// </summary>
    internal static ReviveAudioHost Host;

    /// <summary>
    /// Kept apart from Host so a rebuild reuses the same pinned GameObject instead of creating a
    /// second one.
    /// </summary>
    private static GameObject _hostObject;
    /// <summary>
    /// Makes the rebuild warning in EnsureHost appear at most once per process, however often the
    /// host is recreated.
    /// </summary>
    private static bool _loggedHostRebuild;

    public override void Load()
    {
        // Assigned first so that logging through Instance works for the rest of Load.
        Instance = this;

        Enabled = Config.Bind(
            "General",
            "Enabled",
            true,
            "Enable ReviveVoice audio features.");

        RescueEnabled = Config.Bind(
            "Rescue",
            "Enabled",
            true,
            "Play the bundled voice when a rescue attempt starts on any player.");

        RescueFile = Config.Bind(
            "Rescue",
            "File",
            "Audio/revive-voice.wav",
            RescueFileDescription);

        DownedVoiceEnabled = Config.Bind(
            "Downed",
            "Enabled",
            true,
            "Play the bundled voice when any player enters the downed state.");

        SuppressVanillaDownedDialogue = Config.Bind(
            "Downed",
            "SuppressVanillaDialogue",
            true,
            "Suppress GTFO's original downed dialogue so it does not overlap the custom voice.");

        DownedFile = Config.Bind(
            "Downed",
            "File",
            "Audio/downed-voice.wav",
            DownedFileDescription);

        FallEnabled = Config.Bind(
            "Fall",
            "Enabled",
            true,
            "Play the bundled voice when the local player loses blood from a fall.");

        FallFile = Config.Bind(
            "Fall",
            "File",
            "Audio/fall-voice.wav",
            FallFileDescription);

        HotReload = Config.Bind(
            "Audio",
            "HotReload",
            true,
            "Watch the three audio files and reload them after they are saved, without restarting the game. "
            + "A cue that is already playing is never interrupted.");

        // The acceptable range holds the poll interval between 0.25 and 10 seconds.
        HotReloadPollSeconds = Config.Bind(
            "Audio",
            "HotReloadPollSeconds",
            1f,
            new ConfigDescription(
                "How often the audio files are checked for changes, in seconds.",
                new AcceptableValueRange<float>(0.25f, 10f)));

        Volume = Config.Bind(
            "Audio",
            "Volume",
            0.50f,
            new ConfigDescription(
                "Voice playback volume, from 0.0 to 1.0. Lowered from 0.85 in 1.0.2 because the clip is a loud shout.",
                new AcceptableValueRange<float>(0f, 1f)));

        FallExtraRoute = Config.Bind(
            "Audio",
            "FallExtraRoute",
            true,
            "Start the fall clip a second time on a temporary spatial source, so a landing is audible when either "
            + "of the two playback routes reaches the output. The managed source, its restart guard and its ordering "
            + "are unchanged, and a downed state stops this copy together with the managed one.");

        FriendlyFireEnabled = Config.Bind(
            "FriendlyFire",
            "Enabled",
            true,
            "Announce friendly fire with one of the bundled voice lines, picked in random order so the same line "
            + "never plays twice in a row.");

        FriendlyFireVolume = Config.Bind(
            "FriendlyFire",
            "Volume",
            0.50f,
            new ConfigDescription(
                "Volume of the friendly-fire lines, from 0.0 to 1.0.",
                new AcceptableValueRange<float>(0f, 1f)));

        FriendlyFireCooldown = Config.Bind(
            "FriendlyFire",
            "CooldownSeconds",
            1.2f,
            new ConfigDescription(
                "Minimum time between two announcements of the SAME attacker-to-victim pair, in seconds. Inside that "
                + "pair's window a later hit of the same two players is merged into the sentence that pair already got, so a "
                + "burst or a shotgun blast never becomes a stutter; a hit between two OTHER players is never held back "
                + "by it, because every pair keeps its own window. A merged or paced hit still leaves its own log line.",
                new AcceptableValueRange<float>(0f, 10f)));

        FriendlyFireDirectory = Config.Bind(
            "FriendlyFire",
            "Directory",
            "Audio/FriendlyFire",
            "Folder of WAV files that replaces the bundled friendly-fire lines. A relative path resolves against the folder "
            + "that holds the plugin DLL, and an absolute path is used as-is. Adding, removing or saving a file reloads the "
            + "set without a restart; the built-in lines are used again when the folder holds no playable file.");

        EvacuationEnabled = Config.Bind("Evacuation", "Enabled", true,
            "Play a random external extraction track when the exit opens and replace native MusicMachine music while it plays. Disable to keep native music. Voice and sound effects are not filtered.");
        EvacuationDirectory = Config.Bind(
            "Evacuation",
            "Directory",
            "Audio/Evacuation",
            "External extraction WAV directory, relative to the plugin DLL or absolute. Mono PCM16 WAV at 8-48 kHz, maximum 16 MiB per file. Re-scanned before each new playback; missing or invalid files leave native music enabled.");
        EvacuationVolume = Config.Bind("Evacuation", "Volume", 0.50f, new ConfigDescription("Extraction music volume, from 0 to 1.", new AcceptableValueRange<float>(0f, 1f)));
        EvacuationFadeSeconds = Config.Bind("Evacuation", "FadeOutSeconds", 6f, new ConfigDescription("Real-time fade after the extraction scan completes, in seconds.", new AcceptableValueRange<float>(0f, 30f)));

        // Must come before CreateHost, because an injected MonoBehaviour can only be added once
        // its type is registered with the IL2CPP runtime.
        ClassInjector.RegisterTypeInIl2Cpp<ReviveAudioHost>();

        var harmony = new Harmony(PluginInfo.Guid);
        // PatchAll applies every Harmony patch class in this assembly; the receipt calls below
        // only read the resulting patch info and patch nothing themselves.
        harmony.PatchAll(typeof(Plugin).Assembly);
        // Each receipt logs how many prefixes and postfixes Harmony reports on the target, so a
        // game method that can no longer be found shows up as "target missing" or as zero counts.
        // AccessTools.Method also searches base types, while DeclaredMethod matches only a method
        // declared on the given type itself.
        LogPatchReceipt(harmony, AccessTools.Method(typeof(Interact_Revive), "SyncReviverState"),
            "Interact_Revive.SyncReviverState");
        LogPatchReceipt(harmony, AccessTools.Method(typeof(PLOC_Downed), "OnPlayerRevived"),
            "PLOC_Downed.OnPlayerRevived");
        LogPatchReceipt(harmony, AccessTools.Method(typeof(PLOC_Downed), "SyncEnter"),
            "PLOC_Downed.SyncEnter");
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(PLOC_Downed), "Enter"),
            "PLOC_Downed.Enter");
        LogPatchReceipt(harmony, AccessTools.Method(typeof(PLOC_Downed), "CommonEnter"),
            "PLOC_Downed.CommonEnter");
        LogPatchReceipt(harmony, AccessTools.Method(typeof(PLOC_Downed), "Exit"),
            "PLOC_Downed.Exit");
        LogPatchReceipt(harmony, AccessTools.Method(typeof(Player.PlayerVoiceManager), "DoSayLine"),
            "Player.PlayerVoiceManager.DoSayLine");
        LogPatchReceipt(harmony, AccessTools.Method(typeof(GameStateManager), "DoChangeState"),
            "GameStateManager.DoChangeState");
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(PLOC_Fall), "Enter"),
            "PLOC_Fall.Enter");
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(PLOC_Fall), "SyncEnter"),
            "PLOC_Fall.SyncEnter");
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(PLOC_Fall), "Exit"),
            "PLOC_Fall.Exit");
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(PLOC_Fall), "SyncExit"),
            "PLOC_Fall.SyncExit");
        // These lookups go through AttachReceiptTarget, which turns a lookup exception into null,
        // so a missing method is logged as missing instead of aborting Load.
        LogPatchReceipt(harmony, AttachReceiptTarget(typeof(Dam_SyncedDamageBase), "BulletDamage"),
            "Dam_SyncedDamageBase.BulletDamage");
        LogPatchReceipt(harmony, AttachReceiptTarget(typeof(Dam_PlayerDamageBase), "ReceiveBulletDamage"),
            "Dam_PlayerDamageBase.ReceiveBulletDamage");
        LogPatchReceipt(harmony, AttachReceiptTarget(typeof(Dam_PlayerDamageBase), "ReceiveMeleeDamage"),
            "Dam_PlayerDamageBase.ReceiveMeleeDamage");
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(ElevatorShaftLanding), "ActivateWinCondition"),
            "ElevatorShaftLanding.ActivateWinCondition");
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(LevelGeneration.LG_LevelExitGeo), "ActivateWinCondition"),
            "LG_LevelExitGeo.ActivateWinCondition");
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(ChainedPuzzles.ChainedPuzzleInstance), "OnStateChange"),
            "ChainedPuzzleInstance.OnStateChange");
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(MUS_Base), "PostEvents"),
            "MUS_Base.PostEvents");
        // The Type array picks the ChangeState overload that takes exactly one MUS_State argument.
        LogPatchReceipt(harmony, AccessTools.DeclaredMethod(typeof(MusicMachine), "ChangeState", new Type[] { typeof(MUS_State) }),
            "MusicMachine.ChangeState");
        LogPatchReceipt(harmony, AttachReceiptTarget(typeof(WardenObjectiveManager), "ActivateWinCondition"),
            "WardenObjectiveManager.ActivateWinCondition");
        LogPatchReceipt(harmony, AttachReceiptTarget(typeof(ElevatorShaftLanding), "DeactivateWinCondition"),
            "ElevatorShaftLanding.DeactivateWinCondition");
        LogPatchReceipt(harmony, AttachReceiptTarget(typeof(LevelGeneration.LG_LevelExitGeo), "DeactivateWinCondition"),
            "LG_LevelExitGeo.DeactivateWinCondition");

        // ConfiguredAudioPath is passed as a method group, so the library reads each cue's
        // configured file through it rather than receiving fixed strings; the executing assembly
        // supplies the embedded fallback clips.
        Clips = AudioClipLibrary.Create(
            Log,
            Assembly.GetExecutingAssembly(),
            ConfiguredAudioPath);

        // A host is only built when at least one clip loaded; otherwise Host stays null and
        // EnsureHost retries creation on a later audio event.
        Host = Clips.HasAnyClip ? CreateHost() : null;
        if (Host == null)
        {
            Log.LogWarning("Revive audio host could not be created at load; it will be rebuilt on the next audio event.");
        }

        Log.LogInfo(
        $"ReviveVoice {PluginInfo.Version} loaded; cues={Clips.Describe()}; " +
        $"rescue enabled={RescueEnabled.Value}; downed enabled={DownedVoiceEnabled.Value}; " +
        $"fall enabled={FallEnabled.Value}; friendly fire enabled={FriendlyFireEnabled.Value}; " +
        $"friendly-fire lines={Clips.FriendlyFire?.Count ?? 0}; " +
        $"vanilla downed dialogue suppressed={SuppressVanillaDownedDialogue.Value}; " +
        $"volume={Volume.Value:0.00}; friendly-fire volume={FriendlyFireVolume.Value:0.00}; " +
        $"hot reload={HotReload.Value} every {HotReloadPollSeconds.Value:0.00}s; " +
        $"fall extra route={FallExtraRoute.Value}; " +
        $"host='{HostObjectName}' pinned across scene loads.");
    }

    /// <summary>
    /// Returns a usable host for audio callers and rebuilds it when needed. It attaches Clips to
    /// AudioRuntime on every call, even when the host already exists. It returns null when Load has
    /// not yet created Clips, when no clip is loaded, or when CreateHost fails.
    /// </summary>
    internal static ReviveAudioHost EnsureHost()
    {
        if (Clips == null)
        {
            return null;
        }
        AudioRuntime.Attach(Clips);
        if (Host != null)
        {
            return Host;
        }
        if (!Clips.HasAnyClip)
        {
            return null;
        }
        // Reached only when Host is null and at least one clip exists; a failed CreateHost leaves
        // Host null, so the next call tries again.
        var rebuilt = CreateHost();
        if (rebuilt == null)
        {
            return null;
        }
        Host = rebuilt;
        if (!_loggedHostRebuild)
        {
            _loggedHostRebuild = true;
            Instance?.Log.LogWarning("[HOST] revive audio ticker was missing and has been recreated; audio continues from here.");
        }
        return Host;
    }

    /// <summary>
    /// Maps a cue to its configured file setting. Rescue and Downed have their own entries, and
    /// every other cue value falls through to FallFile. Before Load binds the entries, each branch
    /// yields null through ?..
    /// </summary>
    internal static string ConfiguredAudioPath(AudioCue cue)
    {
        return cue switch
        {
            AudioCue.Rescue => RescueFile?.Value,
            AudioCue.Downed => DownedFile?.Value,
            _ => FallFile?.Value,
        };
    }

    /// <summary>
    /// Returns null before Load binds the entry; otherwise it returns the configured text, relative
    /// or absolute, without resolving it.
    /// </summary>
    internal static string ConfiguredFriendlyFireDirectory()
    {
        return FriendlyFireDirectory?.Value;
    }

    /// <summary>
    /// Same lookup as AccessTools.DeclaredMethod, but any exception during the lookup becomes null,
    /// so LogPatchReceipt reports the target as missing.
    /// </summary>
    private static MethodBase AttachReceiptTarget(Type type, string name)
    {
        try
        {
            return AccessTools.DeclaredMethod(type, name);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates or reuses the pinned host object and its single ReviveAudioHost component. The
    /// GameObject is hidden, excluded from saving and marked DontDestroyOnLoad, so scene changes do
    /// not remove it. Checking GetComponent before AddComponent keeps a repeated call from adding a
    /// duplicate ticker. Any exception is logged and turned into null, which callers treat as no
    /// host yet.
    /// </summary>
    private static ReviveAudioHost CreateHost()
    {
        try
        {
            if (_hostObject == null)
            {
                _hostObject = new GameObject(HostObjectName);
                _hostObject.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_hostObject);
            }

            var host = _hostObject.GetComponent<ReviveAudioHost>();
            if (host == null)
            {
                host = _hostObject.AddComponent<ReviveAudioHost>();
            }
            // Attaching here as well as in EnsureHost means the runtime receives the clip set on
            // the Load path too, which does not go through EnsureHost.
            AudioRuntime.Attach(Clips);

            return host;
        }
        catch (Exception ex)
        {
            Instance?.Log.LogError($"Revive audio ticker creation failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Logs one receipt line per target. GetPatchInfo yields null for a method with no patches,
    /// which is reported as pre=0,post=0. The counts are Harmony's totals for the method, not only
    /// the patches from this assembly.
    /// </summary>
    private void LogPatchReceipt(Harmony harmony, MethodBase target, string label)
    {
        if (target == null)
        {
            Log.LogError($"[PATCH] {label}: target missing.");
            return;
        }

        var info = Harmony.GetPatchInfo(target);
        var pre = info?.Prefixes.Count ?? 0;
        var post = info?.Postfixes.Count ?? 0;
        Log.LogInfo($"[PATCH] {label}: pre={pre},post={post}; owner={PluginInfo.Guid}.");
    }
}
