/*
 * Tests the fall voice. A landing by the local player plays the plugin's fall clip, by default
 * adding a spatial source placed at the listener, and holds back the game's own fall grunt. Remote
 * landings, a second damage hook for one landing, the downed state and the Fall switch each play
 * nothing. Landings go through GameFixture.Land, and Grunt tells whether the native voice manager
 * let a line through.
 */
using System.Linq;
using AK;
using Player;
using UnityEngine;
using Xunit;

namespace ReviveVoice.Tests;

[Collection("game")]
public sealed class FallTests
{
    private const string FallClip = "ReviveVoice.Fall";
    private readonly GameFixture _game;

    public FallTests(GameFixture game)
    {
        _game = game;
        _game.Settle();
    }

    /// <summary>Says a native landing grunt for the player; true when the game said it.</summary>
    private static bool Grunt(PlayerAgent player, uint eventId)
    {
        // A suppressed line leaves SaidLines.Count unchanged, so Grunt returns false.
        var said = PlayerVoiceManager.SaidLines.Count;
        PlayerVoiceManager.DoSayLine(new PlayerVoiceManager.pSayLine { eventID = eventId, playerID = player.PlayerSlotIndex });
        return PlayerVoiceManager.SaidLines.Count > said;
    }

    [Fact]
    public void LocalLandingPlaysTheFallClipAndItsExtraRouteAndHoldsBackTheNativeGrunt()
    {
        var local = _game.Local;
        // Checks the precondition that the fixture's local player holds the slot the game reports
        // as local.
        Assert.Equal(local.PlayerSlotIndex, PlayerManager.GetLocalPlayerSlotIndex());
        // A listener at a known position lets the test check where the extra-route source is
        // placed.
        var listener = new GameObject("Camera").AddComponent<AudioListener>();
        listener.transform.position = new Vector3 { x = 3f, y = 1.5f, z = -2f };
        var mark = _game.Mark;

        _game.Land(local, 8f);
        var gruntSaid = Grunt(local, EVENTS.PLAY_FALLDAMAGEGRUNT01_1A);

        var playing = GameFixture.Playing(FallClip);
        // Two sources play: the managed one on the plugin's shared object with spatialBlend 0, and
        // the extra-route one with spatialBlend 1.
        Assert.Equal(2, playing.Count);
        var managed = Assert.Single(playing, s => s.gameObject.name == "SelroTra.ReviveVoice.AudioSources");
        Assert.Equal(0f, managed.spatialBlend);
        var extra = Assert.Single(playing, s => s.gameObject.name == "ReviveVoice.FallExtraRoute");
        Assert.Equal(1f, extra.spatialBlend);
        Assert.Equal(listener.transform.position, extra.transform.position);
        Assert.False(gruntSaid);
        var log = _game.LogSince(mark);
        Assert.Contains("[FALL] started; player=Local;", log);
        Assert.Contains("action=play-new-clip.", log);
        Assert.Contains("[FALL] native fall grunt suppressed; eventID=" + EVENTS.PLAY_FALLDAMAGEGRUNT01_1A, log);

        // Settle lets both fall clips end, so the landing with the extra route off shows only the
        // managed source.
        _game.Settle();
        _game.Setting<bool>("Audio", "FallExtraRoute").Value = false;
        try
        {
            _game.Land(local, 8f);
            Assert.Single(GameFixture.Playing(FallClip));
        }
        finally
        {
            // Restores the route and removes the listener so later tests see neither.
            _game.Setting<bool>("Audio", "FallExtraRoute").Value = true;
            Object.Destroy(listener.gameObject);
        }
    }

    [Fact]
    public void RemoteLandingPlaysNothingAndItsGruntIsSaid()
    {
        var remote = _game.Player("Remote");
        var mark = _game.Mark;

        // A remote landing plays no clip and its grunt is let through, and the log gives
        // damage=8.00 and reason=remote-player.
        _game.Land(remote, 8f);

        Assert.Empty(GameFixture.Playing(FallClip));
        Assert.True(Grunt(remote, EVENTS.PLAY_FALLDAMAGEGRUNT01_2B));
        Assert.Contains("player=Remote; targetLookup=" + remote.Owner.Lookup + "; damage=8.00; action=none; reason=remote-player.", _game.LogSince(mark));
    }

    [Fact]
    public void SecondDamageHookForTheSameLandingIsMerged()
    {
        var local = _game.Local;
        var mark = _game.Mark;
        _game.Land(local, 8f);
        // The managed source is picked by spatialBlend 0, since the extra-route source plays as
        // well.
        var source = GameFixture.Playing(FallClip).Single(s => s.spatialBlend == 0f);

        // A second fall-damage entry for the same landing must be merged. The same source keeps
        // playing, and the log shows duplicate-hit.
        local.Damage.ReceiveFallDamage(new pMiniDamageData { damage = new SNetwork.UFloat16 { internalValue = 0x4800 } });

        Assert.Same(source, GameFixture.Playing(FallClip).Single(s => s.spatialBlend == 0f));
        var log = _game.LogSince(mark);
        Assert.Contains("hook=FallExit; player=Local;", log);
        Assert.Contains("decision=duplicate-hit", log);
        Assert.Contains("hook=ReceiveFallDamage; player=Local; targetLookup=" + local.Owner.Lookup + "; damage=8.00; action=none; reason=duplicate-hit.", log);
    }

    [Fact]
    public void GoingDownCutsAPlayingFallClipAndADownedPlayerGetsNoFallVoice()
    {
        var local = _game.Local;
        // Created up front but entered only after the landing, so the cut of a playing clip can be
        // observed.
        var downed = new PLOC_Downed { m_owner = local };
        var mark = _game.Mark;
        _game.Land(local, 8f);
        Assert.NotEmpty(GameFixture.Playing(FallClip));

        downed.Enter();
        Assert.Empty(GameFixture.Playing(FallClip));
        // Half a second passes with the player still downed before the second landing, which
        // yields to downed-priority.
        _game.Run(0.5);
        try
        {
            _game.Land(local, 8f);
            Assert.Empty(GameFixture.Playing(FallClip));
            var log = _game.LogSince(mark);
            Assert.Contains("[FALL] yielded to the downed state; player=Local;", log);
            Assert.Contains("action=none; reason=downed-priority.", log);
        }
        finally
        {
            downed.Exit();
        }
    }

    [Fact]
    public void FallSwitchOffPlaysNothingAndKeepsTheNativeGrunt()
    {
        var local = _game.Local;
        var mark = _game.Mark;
        // With Fall off, nothing plays and the native grunt is let through.
        _game.Setting<bool>("Fall", "Enabled").Value = false;
        try
        {
            _game.Land(local, 8f);
            Assert.Empty(GameFixture.Playing(FallClip));
            Assert.True(Grunt(local, EVENTS.PLAY_FALLDAMAGEGRUNT01_3A));
            Assert.Contains("player=Local; targetLookup=" + local.Owner.Lookup + "; action=none; reason=fall-disabled.", _game.LogSince(mark));
        }
        finally
        {
            _game.Setting<bool>("Fall", "Enabled").Value = true;
        }
    }
}
