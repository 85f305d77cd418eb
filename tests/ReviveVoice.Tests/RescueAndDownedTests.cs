/*
 * Drives revive and downed scenarios through the shared game fixture and checks, through the
 * sources Playing returns and the log written since a mark, when the rescue and downed clips
 * start, are kept, stop or play out; settings a test switches off are restored in finally because
 * the fixture outlives each test.
 */
using AK;
using Player;
using Xunit;

namespace ReviveVoice.Tests;

[Collection("game")]
public sealed class RescueAndDownedTests
{
    private const string RescueClip = "ReviveVoice.Rescue";
    private const string DownedClip = "ReviveVoice.Downed";
    private readonly GameFixture _game;

    public RescueAndDownedTests(GameFixture game)
    {
        _game = game;
        // xUnit builds a new instance per test, so Settle runs before each test against the one
        // fixture the collection shares.
        _game.Settle();
    }

    /// <summary>
    /// Returns a target marked not alive, a player named Rescuer and a downed state owned by the
    /// target; tests set m_alive back to true before a false Reviving so the end reads as a success
    /// instead of a cancel.
    /// </summary>
    private (PlayerAgent Target, PlayerAgent Reviver, PLOC_Downed Downed) DownedPair()
    {
        var target = _game.Player("Downed");
        target.m_alive = false;
        return (target, _game.Player("Rescuer"), new PLOC_Downed { m_owner = target });
    }

    [Fact]
    public void RescueStartsOneSourceKeepsItForTheSamePacketAndPlaysOutOnCompletion()
    {
        var (target, reviver, downed) = DownedPair();
        // Only lines logged after this mark are checked, so earlier tests cannot satisfy them.
        var mark = _game.Mark;

        _game.Reviving(target, reviver, true);
        var source = Assert.Single(GameFixture.Playing(RescueClip));
        Assert.Contains($"[REVIVE] started; reviver=Rescuer; target=Downed; replicated=true; action=play-new-clip.", _game.LogSince(mark));

        // A second active update for the same pair must reuse the existing source, not start
        // another.
        _game.Reviving(target, reviver, true);
        Assert.Same(source, Assert.Single(GameFixture.Playing(RescueClip)));

        target.m_alive = true;
        _game.Reviving(target, reviver, false);
        downed.OnPlayerRevived();
        // Completion does not cut the clip: it is still playing 0.6 s later and gone by 1.1 s, and
        // the release logs audio=keep.
        _game.Run(0.6);
        Assert.True(source.isPlaying);
        _game.Run(0.5);
        Assert.Empty(GameFixture.Playing(RescueClip));
        Assert.Contains("action=attempt-released; reason=completed; audio=keep.", _game.LogSince(mark));
    }

    [Fact]
    public void CancelledAttemptStopsOnlyAfterTheGraceAndAResumeInsideItKeepsTheClip()
    {
        var (target, reviver, _) = DownedPair();
        _game.Reviving(target, reviver, true);
        _game.Reviving(target, reviver, false);
        // After a cancel the clip survives 0.3 s but is stopped by 0.4 s, bounding the grace
        // between those two times.
        _game.Run(0.3);
        var source = Assert.Single(GameFixture.Playing(RescueClip));
        _game.Run(0.1);
        Assert.False(source.isPlaying);
        Assert.Empty(GameFixture.Playing(RescueClip));

        var (other, otherReviver, _) = DownedPair();
        _game.Reviving(other, otherReviver, true);
        var resumed = Assert.Single(GameFixture.Playing(RescueClip));
        _game.Reviving(other, otherReviver, false);
        // Resuming 0.2 s after the cancel and then waiting 0.4 s more passes the grace window, yet
        // the same source must still play, so the resume dropped the pending stop.
        _game.Run(0.2);
        _game.Reviving(other, otherReviver, true);
        _game.Run(0.4);
        Assert.Same(resumed, Assert.Single(GameFixture.Playing(RescueClip)));
    }

    [Fact]
    public void LateCompletionInsideTheGraceCancelsTheStop()
    {
        var (target, reviver, downed) = DownedPair();
        var mark = _game.Mark;
        _game.Reviving(target, reviver, true);
        _game.Reviving(target, reviver, false);
        // Completion arrives 0.1 s into the grace; 0.5 s after the cancel the clip would otherwise
        // have been stopped.
        _game.Run(0.1);
        downed.OnPlayerRevived();
        _game.Run(0.4);

        Assert.Single(GameFixture.Playing(RescueClip));
        Assert.Contains("action=late-completion-cancels-stop; reason=completed", _game.LogSince(mark));
    }

    [Fact]
    public void ChangeOfRescuerFollowsTheNewAttemptAndKeepsTheClip()
    {
        var (target, reviver, _) = DownedPair();
        var second = _game.Player("Second");
        var mark = _game.Mark;
        _game.Reviving(target, reviver, true);
        var source = Assert.Single(GameFixture.Playing(RescueClip));

        // The same target with a different reviver is logged as a rescuer change that names the
        // previous reviver by lookup, and the running source is kept.
        _game.Reviving(target, second, true);

        var log = _game.LogSince(mark);
        Assert.Contains($"[REVIVE] rescuer changed; reviver=Second; target=Downed; previousReviver={reviver.Owner.Lookup}; action=follow-new-attempt.", log);
        Assert.Contains("reviver=Second; target=Downed; replicated=true; action=keep-current-clip", log);
        Assert.Same(source, Assert.Single(GameFixture.Playing(RescueClip)));
    }

    [Fact]
    public void AnAttemptNotRenewedExpiresAfterTwentySecondsSoTheNextBeginPlaysAgain()
    {
        var (target, reviver, _) = DownedPair();
        _game.Reviving(target, reviver, true);
        _game.Run(19.5);
        var mark = _game.Mark;
        // At 19.5 s the attempt is still live, so the repeated begin starts no clip, and the first
        // clip is expected to have ended by then.
        _game.Reviving(target, reviver, true);
        Assert.Empty(GameFixture.Playing(RescueClip));

        // A further 20.1 s puts both begins more than twenty seconds back, so expiry is logged and
        // the next begin plays a fresh clip.
        _game.Run(20.1);
        Assert.Contains($"[REVIVE] attempt expired; targetLookup={target.Owner.Lookup}", _game.LogSince(mark));
        _game.Reviving(target, reviver, true);
        Assert.Single(GameFixture.Playing(RescueClip));
    }

    [Fact]
    public void UnresolvedPlayersOrTheRescueSwitchOffPlayNothing()
    {
        var (target, reviver, _) = DownedPair();
        var mark = _game.Mark;
        // A null reviver cannot be resolved; the diagnostic reports which side failed and that the
        // update was active.
        _game.Reviving(target, null, true);
        Assert.Empty(GameFixture.Playing(RescueClip));
        Assert.Contains("[DIAG] revive state could not resolve its players (target=True, reviver=False, active=True)", _game.LogSince(mark));

        _game.Setting<bool>("Rescue", "Enabled").Value = false;
        try
        {
            // With the cue off no clip plays, yet a successful end still releases the attempt.
            _game.Reviving(target, reviver, true);
            Assert.Empty(GameFixture.Playing(RescueClip));
            target.m_alive = true;
            _game.Reviving(target, reviver, false);
            var log = _game.LogSince(mark);
            Assert.Contains("[REVIVE] rescue cue disabled; reviver=Rescuer", log);
            Assert.Contains($"[REVIVE] success; targetLookup={target.Owner.Lookup}; action=attempt-released", log);
        }
        finally
        {
            _game.Setting<bool>("Rescue", "Enabled").Value = true;
        }
    }

    [Fact]
    public void DownedEntryStartsTheClipOnceAndExitReleasesIt()
    {
        var (target, _, downed) = DownedPair();
        var mark = _game.Mark;
        downed.Enter();
        var source = Assert.Single(GameFixture.Playing(DownedClip));
        Assert.Contains("[DOWNED] started; player=Downed;", _game.LogSince(mark));

        _game.Run(0.2);
        // Entering again 0.2 s later must keep the same source rather than restart it.
        downed.Enter();
        Assert.Same(source, Assert.Single(GameFixture.Playing(DownedClip)));

        downed.Exit();
        Assert.Empty(GameFixture.Playing(DownedClip));
        Assert.Contains($"[DOWNED] state ended; targetLookup={target.Owner.Lookup}; action=stop-source", _game.LogSince(mark));

        // A downed state synced for another player also starts exactly one downed clip, the
        // earlier one having been stopped by Exit.
        var remote = new PLOC_Downed { m_owner = _game.Player("Remote") };
        remote.SyncEnter();
        Assert.Single(GameFixture.Playing(DownedClip));
    }

    [Fact]
    public void NativeDownedLineIsHeldBackOnlyWhileTheSwitchIsOn()
    {
        var needHelp = EVENTS.PLAY_DOWNEDNEEDINGHELP01;
        var (target, _, downed) = DownedPair();
        downed.m_downedDialogEvents.Add(needHelp);
        var said = PlayerVoiceManager.SaidLines.Count;
        var mark = _game.Mark;

        // With suppression on, entering empties the queued downed dialogue and the man-down line
        // passed to DoSayLine is not added to SaidLines.
        downed.Enter();
        PlayerVoiceManager.DoSayLine(new PlayerVoiceManager.pSayLine { eventID = EVENTS.PLAY_MANDOWNGENERIC01, playerID = target.PlayerSlotIndex });

        Assert.Equal(0, downed.m_downedDialogEvents.Count);
        Assert.Equal(said, PlayerVoiceManager.SaidLines.Count);
        Assert.Contains("[DOWNED] native dialogue suppressed; eventID=" + EVENTS.PLAY_MANDOWNGENERIC01, _game.LogSince(mark));

        _game.Setting<bool>("Downed", "SuppressVanillaDialogue").Value = false;
        try
        {
            // With suppression off the queued need-help line goes out on Enter as the last said
            // line, tagged with that player's slot.
            var (other, _, otherDowned) = DownedPair();
            otherDowned.m_downedDialogEvents.Add(needHelp);
            otherDowned.Enter();
            Assert.Equal(needHelp, PlayerVoiceManager.SaidLines[^1].eventID);
            Assert.Equal(other.PlayerSlotIndex, PlayerVoiceManager.SaidLines[^1].playerID);
        }
        finally
        {
            _game.Setting<bool>("Downed", "SuppressVanillaDialogue").Value = true;
        }
    }
}
