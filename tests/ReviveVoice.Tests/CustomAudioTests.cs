/*
 * Tests where the plugin's voice cues get their audio. The cases are a custom rescue file present
 * at load, a downed file rewritten, deleted or made invalid while the game runs, clips destroyed
 * under the plugin, the General switch, and a level change. Each test drives game code through the
 * shared GameFixture and runs frames with Run. It then asserts on the sources that
 * GameFixture.Playing finds and on log lines captured after a Mark. Every test shares one loaded
 * plugin, so settings a test changes are put back in finally.
 */
using System.IO;
using Player;
using UnityEngine;
using Xunit;

namespace ReviveVoice.Tests;

[Collection("game")]
public sealed class CustomAudioTests
{
    private const string DownedClip = "ReviveVoice.Downed";
    private readonly GameFixture _game;

    public CustomAudioTests(GameFixture game)
    {
        _game = game;
        _game.Settle();
    }

    /// <summary>
    /// Enters the downed state for the given player, or a fresh "Downed" player. Returns the one
    /// downed source that was not already playing, or null when no new source started or more than
    /// one did.
    /// </summary>
    private AudioSource GoDown(PlayerAgent player = null)
    {
        var before = GameFixture.Playing(DownedClip);
        new PLOC_Downed { m_owner = player ?? _game.Player("Downed") }.Enter();
        var after = GameFixture.Playing(DownedClip);
        // Removing the sources that were playing before leaves only those this Enter started. For
        // example, one earlier clip still playing plus one new clip leaves Count 1, which is the
        // new source.
        after.RemoveAll(before.Contains);
        return after.Count == 1 ? after[0] : null;
    }

    [Fact]
    public void ACustomFilePresentAtLoadIsUsedForTheNextRescue()
    {
        // The config names the file by a path relative to the DLL, and the load log must show it
        // resolved and the 0.9 s file chosen before any rescue happens.
        Assert.Contains($"[AUDIO] loaded; cue=rescue; path={_game.CustomRescue}; duration=0.90s; action=use-custom-file;", _game.LoadLog);

        _game.Reviving(_game.Player("Downed"), _game.Player("Rescuer"), true);

        // Lengths are compared to three decimals, so 0.9 s matches despite float rounding.
        Assert.Equal(0.9f, Assert.Single(GameFixture.Playing("ReviveVoice.Rescue")).clip.length, 3);
    }

    [Fact]
    public void ASavedFileIsReloadedWithoutInterruptingAPlayingCueAndRemovingItBringsBackTheEmbeddedClip()
    {
        var file = Path.Combine(_game.Root, "downed-hot.wav");
        var setting = _game.Setting<string>("Downed", "File");
        // The new path takes effect only as frames run, so Run(1.1) comes before the first GoDown.
        Wav.Write(file, seconds: 2.0);
        // The mark is taken before the change, so LogSince sees both the reload line and the later
        // removal line.
        var mark = _game.Mark;
        setting.Value = file;
        try
        {
            _game.Run(1.1);
            var first = GoDown();
            Assert.Equal(2.0f, first.clip.length, 3);

            Wav.Write(file, seconds: 1.5);
            _game.Run(1.1);
            Assert.Contains($"[AUDIO] reloaded; cue=downed; path={file}; duration=1.50s; action=use-custom-file.", _game.LogSince(mark));
            // Rewriting the file mid-cue leaves the playing source on its 2 s clip, while the next
            // GoDown gets 1.5 s.
            Assert.True(first.isPlaying);
            Assert.Equal(2.0f, first.clip.length, 3);
            Assert.Equal(1.5f, GoDown().clip.length, 3);

            File.Delete(file);
            _game.Run(1.1);
            // Deleting the file falls back to the embedded clip, which the log reports as 1.00 s
            // and the next cue uses.
            Assert.Contains($"[AUDIO] custom file removed; cue=downed; path={file}; action=fallback-embedded-clip; duration=1.00s.", _game.LogSince(mark));
            Assert.Equal(1.0f, GoDown().clip.length, 3);
        }
        finally
        {
            // Restores the default relative path, so later tests get the embedded downed clip.
            setting.Value = "Audio/downed-voice.wav";
        }
    }

    [Fact]
    public void TheMasterSwitchStopsEverySourceAtTheNextFrameAndHoldsNewCues()
    {
        var enabled = _game.Setting<bool>("General", "Enabled");
        // Starts a rescue, a downed and a friendly-fire cue, giving the three plugin sources that
        // the stop line counts as sources=3.
        _game.Reviving(_game.Player("Downed"), _game.Player("Rescuer"), true);
        GoDown();
        _game.Player("Victim").Damage.BulletDamage(3f, _game.Player("Shooter"));
        Assert.Equal(3, GameFixture.Playing("ReviveVoice.").Count);
        var mark = _game.Mark;
        enabled.Value = false;
        try
        {
            // One 20 ms frame is enough for the switch to stop every source.
            _game.Run(0.02);
            Assert.Empty(GameFixture.Playing("ReviveVoice."));
            Assert.Contains("[HOST] audio stopped; reason=feature disabled; action=stop-all-sources; sources=3.", _game.LogSince(mark));
            // While disabled, a new downed cue starts no source, so GoDown returns null. Once the
            // switch is back on it returns a source again.
            Assert.Null(GoDown());
        }
        finally
        {
            enabled.Value = true;
        }
        Assert.NotNull(GoDown());
    }

    [Fact]
    public void AnInvalidFileIsRefusedWithItsReasonAndTheCurrentClipStays()
    {
        var file = Path.Combine(_game.Root, "downed-invalid.wav");
        var setting = _game.Setting<string>("Downed", "File");
        Wav.Write(file, seconds: 2.0);
        setting.Value = file;
        try
        {
            _game.Run(1.1);
            var playing = GoDown();
            var mark = _game.Mark;
            // Runs frames so the plugin rereads the file, then checks the refusal line. Each call
            // expects its own error text, though all read the log since one mark.
            void Refused(string error)
            {
                _game.Run(1.1);
                Assert.Contains($"[AUDIO] custom file unusable; cue=downed; path={file}; action=keep-current-clip; reason=invalid; error={error}", _game.LogSince(mark));
            }

            // Each write changes one parameter from the defaults, which the messages show as
            // channels=1, rate=8000 and bits=16.
            Wav.Write(file, channels: 2);
            Refused("the WAV must be mono PCM16 at 8-48 kHz (format=1, channels=2, rate=8000, bits=16).");
            Assert.True(playing.isPlaying);
            Wav.Write(file, bits: 8);
            Refused("the WAV must be mono PCM16 at 8-48 kHz (format=1, channels=1, rate=8000, bits=8).");
            Wav.Write(file, rate: 4000);
            Refused("the WAV must be mono PCM16 at 8-48 kHz (format=1, channels=1, rate=4000, bits=16).");
            Wav.Write(file);
            var bytes = File.ReadAllBytes(file);
            // Cutting the last 100 bytes leaves a chunk length longer than the data, which is
            // reported as malformed.
            File.WriteAllBytes(file, bytes[..^100]);
            Refused("malformed WAV chunk length.");

            // After four refusals the cue still uses the 2 s clip loaded first.
            Assert.Equal(2.0f, GoDown().clip.length, 3);
        }
        finally
        {
            setting.Value = "Audio/downed-voice.wav";
        }
    }

    [Fact]
    public void AClipDestroyedUnderThePluginIsRebuiltFromItsFileOrTheEmbeddedResource()
    {
        var mark = _game.Mark;
        // Destroys the clips of a downed source and a rescue source. The following frames rebuild
        // each from where it came: the embedded resource for downed, the custom file for rescue.
        Object.Destroy(GoDown().clip);
        _game.Reviving(_game.Player("Downed"), _game.Player("Rescuer"), true);
        Object.Destroy(Assert.Single(GameFixture.Playing("ReviveVoice.Rescue")).clip);
        _game.Run(1.1);

        var log = _game.LogSince(mark);
        Assert.Contains("[AUDIO] rebuilt; cue=downed; source=embedded; reason=clip-lost;", log);
        Assert.Contains($"[AUDIO] rebuilt; cue=rescue; source=custom-file; path={_game.CustomRescue}; duration=0.90s; action=reload-lost-clip;", log);
        Assert.NotNull(GoDown());
    }

    [Fact]
    public void ALevelBoundaryResetsTheCueBookkeeping()
    {
        var local = _game.Local;
        var downed = new PLOC_Downed { m_owner = local };
        downed.Enter();
        var mark = _game.Mark;
        try
        {
            GameStateManager.DoChangeState(eGameStateName.Lobby);
            GameStateManager.DoChangeState(eGameStateName.InLevel);
            // The level change is logged as resetting the cue ledger.
            Assert.Contains("[FALL] cue ledger reset at a level boundary; was-in-level=false; in-level=true;", _game.LogSince(mark));

            // The player is still downed, yet the landing plays a fall clip. The reset therefore
            // cleared the downed record that blocks fall cues under downed-priority.
            _game.Land(local, 8f);
            Assert.NotEmpty(GameFixture.Playing("ReviveVoice.Fall"));
        }
        finally
        {
            // Exit runs in finally so the local player leaves the downed state for later tests.
            downed.Exit();
        }
    }
}
