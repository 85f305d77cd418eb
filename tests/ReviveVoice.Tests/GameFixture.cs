using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Player;
using SelroTra.ReviveVoice;
using SNetwork;
using UnityEngine;
using Xunit;

namespace ReviveVoice.Tests;

/// <summary>
/// Does the loader's part once for the run: Paths at a temp folder, new Plugin(), Load(). The
/// plugin's state is static, so every test shares this load and runs in one collection.
/// </summary>
public sealed class GameFixture : IDisposable
{
    private static readonly LogCapture Capture = new();

    public GameFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "revivevoice-tests-" + Guid.NewGuid().ToString("N"));
        Paths.PluginPath = Path.Combine(Root, "BepInEx", "plugins");
        Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        // A user's custom rescue file, present at load, named by a path relative to the DLL.
        var customFolder = "custom-" + Guid.NewGuid().ToString("N");
        CustomRescue = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), customFolder, "rescue.wav");
        Wav.Write(CustomRescue, seconds: 0.9);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "SelroTra.ReviveVoice.cfg"),
            "[Rescue]\n# relative to the plugin DLL\nFile = " + customFolder + "/rescue.wav\n");
        Console.SetOut(Capture);
        Plugin = new Plugin();
        Plugin.Load();
        LoadLog = Capture.Since(0);
        var hosts = UnityEngine.Object.FindObjectsOfType<ReviveAudioHost>();
        HostAtLoad = hosts.Length > 0 ? hosts[0] : null;
        var mark = Mark;
        PlayerLoop.RunFrame(0.02f);
        FirstFrameLog = Capture.Since(mark);
        Local = Player("Local", local: true);
    }

    public void Dispose()
    {
        Directory.Delete(Path.GetDirectoryName(CustomRescue), true);
        Directory.Delete(Root, true);
    }

    /// <summary>The one locally owned player of the run.</summary>
    public PlayerAgent Local { get; }

    public string Root { get; }
    public string CustomRescue { get; }
    public Plugin Plugin { get; }
    public string LoadLog { get; }
    public ReviveAudioHost HostAtLoad { get; }
    public string FirstFrameLog { get; }

    public int Mark => Capture.Length;

    /// <summary>The plugin's own entry of a setting, to change at run time.</summary>
    public ConfigEntry<T> Setting<T>(string section, string key) => Plugin.Config.Bind(section, key, default(T), "");

    public string LogSince(int mark) => Capture.Since(mark);

    /// <summary>Runs engine frames of 20 ms for the given game time.</summary>
    public void Run(double seconds)
    {
        for (var elapsed = 0.0; elapsed < seconds - 1e-6; elapsed += 0.02) PlayerLoop.RunFrame(0.02f);
    }

    private static ulong _nextLookup = 1000;
    private static int _nextSlot = 10;

    /// <summary>A player of its own: a fresh lookup and slot, so tests never share bookkeeping.</summary>
    public PlayerAgent Player(string name, bool local = false)
    {
        var agent = new GameObject(name).AddComponent<PlayerAgent>();
        agent.Owner = new SNet_Player(++_nextLookup, name);
        agent.PlayerSlotIndex = ++_nextSlot;
        agent.IsLocallyOwned = local;
        return agent;
    }

    /// <summary>A rescue state packet, as the game syncs it; a null player is left unresolved.</summary>
    public void Reviving(PlayerAgent target, PlayerAgent reviver, bool active)
    {
        var state = new Interact_Revive.pPlayerReviveState { State = active };
        if (target != null) state.TargetPlayer.Set(target);
        if (reviver != null) state.SourcePlayer.Set(reviver);
        new Interact_Revive().SyncReviverState(state);
    }

    /// <summary>A fall from the given height, as the game runs it: Enter, time in the air, the
    /// locomotion pair reading fall then stand, and Exit, which charges the fall damage.</summary>
    public void Land(PlayerAgent player, float height)
    {
        player.transform.position = new Vector3 { y = height };
        player.Locomotion.m_lastStateEnum = PLOC_State.Stand;
        player.Locomotion.m_currentStateEnum = PLOC_State.Fall;
        var fall = new PLOC_Fall { m_owner = player };
        fall.Enter();
        Run(0.6);
        player.transform.position = new Vector3 { y = 0f };
        player.Locomotion.m_lastStateEnum = PLOC_State.Fall;
        player.Locomotion.m_currentStateEnum = PLOC_State.Stand;
        fall.Exit();
    }

    /// <summary>The engine sources now playing a clip whose name starts with the given one.</summary>
    public static List<AudioSource> Playing(string clipName)
    {
        var playing = new List<AudioSource>();
        var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
        for (var i = 0; i < sources.Length; i++)
        {
            if (sources[i].isPlaying && sources[i].clip.name.StartsWith(clipName, StringComparison.Ordinal)) playing.Add(sources[i]);
        }
        return playing;
    }

    /// <summary>Lets every clip that an earlier test started end and be reaped.</summary>
    public void Settle() => Run(1.6);

    private sealed class LogCapture : TextWriter
    {
        private readonly StringBuilder _text = new();
        public override Encoding Encoding => Encoding.UTF8;

        public int Length { get { lock (_text) return _text.Length; } }

        public string Since(int mark) { lock (_text) return _text.ToString(mark, _text.Length - mark); }

        public override void Write(char value) { lock (_text) _text.Append(value); }

        public override void Write(string value) { lock (_text) _text.Append(value); }

        public override void WriteLine(string value) { lock (_text) _text.Append(value).Append('\n'); }
    }
}

[CollectionDefinition("game", DisableParallelization = true)]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}
