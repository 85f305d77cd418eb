/*
 * Tests the evacuation music. When an exit's win condition activates inside a level, the plugin
 * plays a looping track from a configured folder in place of the game's music. It gives the music
 * back when the solved scan's fade ends, when the exit closes unsolved, or when a switch turns
 * off. The constructor points the Evacuation directory at a fresh folder per test and installs a
 * MusicMachine whose Sound.Events records native events. It also registers Exploration and Combat
 * states that fire play_explore and play_combat on enter.
 */
using System.IO;
using ChainedPuzzles;
using GameData;
using Xunit;

namespace ReviveVoice.Tests;

[Collection("game")]
public sealed class EvacuationTests
{
    /// <summary>
    /// Prefix that Playing matches against the track clip names.
    /// </summary>
    private const string TrackClip = "evac-";
    private readonly GameFixture _game;
    private readonly string _folder;
    private readonly MusicMachine _machine = new();

    public EvacuationTests(GameFixture game)
    {
        _game = game;
        _game.Settle();
        // A new folder for each test, holding only the WAVs that test writes, so tracks from
        // earlier tests never appear.
        _folder = Path.Combine(_game.Root, "evac-" + System.Guid.NewGuid().ToString("N"));
        _game.Setting<string>("Evacuation", "Directory").Value = _folder;
        MusicManager.Machine = _machine;
        foreach (var (state, name) in new[] { (MUS_State.Exploration, "play_explore"), (MUS_State.Combat, "play_combat") })
        {
            var music = new MUS_Base(_machine, state);
            music.m_dataBlock.m_EventsOnEnter.Add(new MusicEventData { eventName = name });
        }
        // Lobby then InLevel puts the game in a level, which an exit open needs. Exploration is
        // then the music state that gets taken over.
        GameStateManager.DoChangeState(eGameStateName.Lobby);
        GameStateManager.DoChangeState(eGameStateName.InLevel);
        _machine.ChangeState(MUS_State.Exploration);
    }

    /// <summary>
    /// Feeds the puzzle a solved state, as a sync from the game would, which starts the fade.
    /// </summary>
    private static void Solve(ChainedPuzzleInstance puzzle) =>
        puzzle.OnStateChange(default, new pChainedPuzzleState { isSolved = true, status = eChainedPuzzleStatus.Solved }, false);

    [Fact]
    public void OpenExitPlaysTheTrackInPlaceOfNativeMusicAndFadesItAfterTheScan()
    {
        Wav.Write(Path.Combine(_folder, "track.wav"), seconds: 2.0);
        var puzzle = new ChainedPuzzleInstance();
        var mark = _game.Mark;

        new ElevatorShaftLanding { m_puzzle = puzzle }.ActivateWinCondition();
        _game.Run(0.1);

        // The track loops at volume 0.5 and no native event fires, even when the state moves to
        // Combat; the suppressed event is logged instead.
        var track = Assert.Single(GameFixture.Playing(TrackClip));
        Assert.True(track.loop);
        Assert.Equal(0.5f, track.volume);
        Assert.Empty(_machine.Sound.Events);
        _machine.ChangeState(MUS_State.Combat);
        Assert.Empty(_machine.Sound.Events);

        Solve(puzzle);
        // 3 s after the solve the track still plays at a volume of 0.2 to 0.3. By 6.1 s it has
        // stopped, and only Combat's enter event, for the state current then, has fired.
        _game.Run(3.0);
        Assert.True(track.isPlaying);
        Assert.InRange(track.volume, 0.2f, 0.3f);
        _game.Run(3.1);
        Assert.Empty(GameFixture.Playing(TrackClip));
        Assert.Equal(new[] { "play_combat" }, _machine.Sound.Events);
        var log = _game.LogSince(mark);
        Assert.Contains("[EVAC] native music takeover armed; state=Exploration;", log);
        Assert.Contains("[EVAC] music started; file=track.wav;", log);
        Assert.Contains("[EVAC] native music events suppressed; state=Combat; events=1.", log);
        Assert.Contains("[EVAC] music stopped; reason=fade-complete;", log);
    }

    [Fact]
    public void AFolderWithNoPlayableTrackKeepsTheNativeMusic()
    {
        var mark = _game.Mark;
        new ElevatorShaftLanding { m_puzzle = new ChainedPuzzleInstance() }.ActivateWinCondition();
        _game.Run(0.1);
        // The folder does not exist yet, so the first open keeps the native music.
        Assert.Contains("[EVAC] no music directory; native music kept.", _game.LogSince(mark));

        GameStateManager.DoChangeState(eGameStateName.Lobby);
        GameStateManager.DoChangeState(eGameStateName.InLevel);
        // One file holds only zero samples and one is 8-bit. Both are skipped with logged reasons,
        // so no track plays and the one native event recorded is play_explore.
        Wav.Write(Path.Combine(_folder, "silent.wav"), amplitude: 0);
        Wav.Write(Path.Combine(_folder, "eight-bit.wav"), bits: 8);
        new ElevatorShaftLanding { m_puzzle = new ChainedPuzzleInstance() }.ActivateWinCondition();
        _game.Run(0.1);

        Assert.Empty(GameFixture.Playing(TrackClip));
        Assert.Equal(new[] { "play_explore" }, _machine.Sound.Events);
        var log = _game.LogSince(mark);
        Assert.Contains("[EVAC] skip music; file=silent.wav; error=silent WAV.", log);
        Assert.Contains("[EVAC] skip music; file=eight-bit.wav;", log);
        Assert.Contains("[EVAC] no playable music; native music kept.", log);
    }

    [Fact]
    public void AnExitThatClosesUnsolvedStopsTheTrackAndGivesTheMusicBack()
    {
        Wav.Write(Path.Combine(_folder, "track.wav"));
        // LG_LevelExitGeo is a second exit type, opened and closed through the same win-condition
        // calls.
        var exit = new LevelGeneration.LG_LevelExitGeo { m_puzzle = new ChainedPuzzleInstance() };
        var mark = _game.Mark;
        exit.ActivateWinCondition();
        _game.Run(0.1);
        Assert.Single(GameFixture.Playing(TrackClip));

        // Deactivating before the puzzle is solved stops the track at once, with no frames run,
        // and play_explore fires for the current state.
        exit.DeactivateWinCondition();

        Assert.Empty(GameFixture.Playing(TrackClip));
        Assert.Equal(new[] { "play_explore" }, _machine.Sound.Events);
        Assert.Contains("[EVAC] music stopped; reason=owned-exit-deactivated-unsolved;", _game.LogSince(mark));
    }

    [Fact]
    public void AnOpenOutsideALevelOrOfACheckpointScannerIsIgnored()
    {
        Wav.Write(Path.Combine(_folder, "track.wav"));
        var mark = _game.Mark;
        // An open in the lobby and an open of a checkpoint scanner inside a level are both logged
        // as ignored, so no track starts.
        GameStateManager.DoChangeState(eGameStateName.Lobby);
        new ElevatorShaftLanding { m_puzzle = new ChainedPuzzleInstance() }.ActivateWinCondition();
        GameStateManager.DoChangeState(eGameStateName.InLevel);
        new ElevatorShaftLanding { m_puzzle = new ChainedPuzzleInstance { IsCheckpointScanner = true } }.ActivateWinCondition();
        _game.Run(0.1);

        Assert.Empty(GameFixture.Playing(TrackClip));
        var log = _game.LogSince(mark);
        Assert.Contains("[EVAC] exit open ignored; reason=not-in-level; source=ElevatorShaftLanding;", log);
        Assert.Contains("[EVAC] exit open ignored; reason=checkpoint; source=ElevatorShaftLanding;", log);
    }

    /// <summary>
    /// Runs once with the Evacuation switch and once with the General switch. Either stops the
    /// track within 0.1 s and gives play_explore back.
    /// </summary>
    [Theory]
    [InlineData("Evacuation")]
    [InlineData("General")]
    public void TurningTheFeatureOffWhileTheTrackPlaysStopsItAndGivesTheMusicBack(string section)
    {
        Wav.Write(Path.Combine(_folder, "track.wav"));
        var enabled = _game.Setting<bool>(section, "Enabled");
        var mark = _game.Mark;
        new ElevatorShaftLanding { m_puzzle = new ChainedPuzzleInstance() }.ActivateWinCondition();
        _game.Run(0.1);
        Assert.Single(GameFixture.Playing(TrackClip));
        try
        {
            enabled.Value = false;
            _game.Run(0.1);
            Assert.Empty(GameFixture.Playing(TrackClip));
            Assert.Equal(new[] { "play_explore" }, _machine.Sound.Events);
            Assert.Contains("[EVAC] music stopped; reason=feature-disabled;", _game.LogSince(mark));
        }
        finally
        {
            // Restored so later tests find the feature on.
            enabled.Value = true;
        }
    }
}
