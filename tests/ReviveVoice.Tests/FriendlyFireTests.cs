/*
 * Tests the friendly-fire lines. A bullet from one player on another plays one random line at the
 * FriendlyFire volume and releases its source when the clip ends. Hits arrive through two entries,
 * the BulletDamage call and a received packet. The tests check that one hit seen through both
 * entries, and the same attacker and victim pair inside a cooldown, are announced once. They also
 * check that lines never repeat back to back, that self hits and non-player attackers are ignored,
 * and that a configured folder of WAVs replaces the bundled lines as files come and go.
 */
using System.Collections.Generic;
using System.IO;
using Agents;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;

namespace ReviveVoice.Tests;

[Collection("game")]
public sealed class FriendlyFireTests
{
    /// <summary>
    /// Prefix shared by every line clip, whether bundled or loaded from a folder.
    /// </summary>
    private const string LineClip = "ReviveVoice.FriendlyFire.";
    private readonly GameFixture _game;

    public FriendlyFireTests(GameFixture game)
    {
        _game = game;
        _game.Settle();
    }

    /// <summary>
    /// Builds the packet counterpart of a BulletDamage call, with the attacker as its source, so
    /// one shot can arrive through both entries.
    /// </summary>
    private static pBulletDamageData Packet(Agent attacker)
    {
        var packet = new pBulletDamageData { damage = new UFloat16 { internalValue = 6000 } };
        packet.source.Set(attacker);
        return packet;
    }

    [Fact]
    public void BulletOnATeammatePlaysOneLineAtTheFriendlyFireVolumeAndReleasesIt()
    {
        var shooter = _game.Player("Shooter");
        var victim = _game.Player("Victim");
        _game.Setting<float>("FriendlyFire", "Volume").Value = 0.8f;
        try
        {
            var mark = _game.Mark;
            victim.Damage.BulletDamage(3f, shooter);

            var line = Assert.Single(GameFixture.Playing(LineClip));
            // The configured volume of 0.8 is applied to the source unchanged.
            Assert.Equal(0.8f, line.volume);
            Assert.Contains("[FF] started; path=api; attacker=Shooter; victim=Victim;", _game.LogSince(mark));
            Assert.Contains("action=play-random-line.", _game.LogSince(mark));
            // After 1.1 s the line has ended and its source is released, logged as clip-ended.
            _game.Run(1.1);
            Assert.Empty(GameFixture.Playing(LineClip));
            Assert.Contains("[FF] finished; pair=Shooter>Victim; action=release-source; audio=clip-ended.", _game.LogSince(mark));
        }
        finally
        {
            _game.Setting<float>("FriendlyFire", "Volume").Value = 0.5f;
        }
    }

    [Fact]
    public void OneHitThroughTwoEntriesAndTheSamePairInsideTheCooldownAreAnnouncedOnce()
    {
        var shooter = _game.Player("Shooter");
        var victim = _game.Player("Victim");
        var other = _game.Player("Other");
        var mark = _game.Mark;

        // The call and the packet for the same shot play only one line, and the packet entry is
        // logged as a duplicate.
        victim.Damage.BulletDamage(3f, shooter);
        victim.Damage.ReceiveBulletDamage(Packet(shooter));
        Assert.Single(GameFixture.Playing(LineClip));
        Assert.Contains("entry=packet-bullet; attacker=Shooter;", _game.LogSince(mark));
        Assert.Contains("decision=duplicate; audio=none; reason=same-hit-through-another-entry.", _game.LogSince(mark));

        // At 0.7 s the same pair is still inside the cooldown. A different attacker on the same
        // victim still plays a second line.
        _game.Run(0.7);
        victim.Damage.BulletDamage(3f, shooter);
        Assert.Single(GameFixture.Playing(LineClip));
        Assert.Contains("decision=cooldown; audio=none; reason=same-pair-inside-cooldown.", _game.LogSince(mark));

        victim.Damage.BulletDamage(3f, other);
        Assert.Equal(2, GameFixture.Playing(LineClip).Count);
    }

    [Fact]
    public void TheSameLineNeverPlaysTwiceInARow()
    {
        var shooter = _game.Player("Shooter");
        var victim = _game.Player("Victim");
        var lines = new List<string>();
        // Nine hits 1.3 s apart each clear the cooldown and play one line. Neighbouring names
        // always differ, and the names form a set of three.
        for (var i = 0; i < 9; i++)
        {
            victim.Damage.BulletDamage(3f, shooter);
            lines.Add(Assert.Single(GameFixture.Playing(LineClip)).clip.name);
            _game.Run(1.3);
        }

        for (var i = 1; i < lines.Count; i++) Assert.NotEqual(lines[i - 1], lines[i]);
        Assert.Equal(3, new HashSet<string>(lines).Count);
    }

    [Fact]
    public void SelfHitsAndHitsWithoutAPlayerAttackerPlayNothing()
    {
        var local = _game.Local;
        // A bare Agent rather than a PlayerAgent serves as a non-player attacker.
        var enemy = new GameObject("Enemy").AddComponent<Agent>();
        var mark = _game.Mark;

        // Covers a self hit, then a non-player attacker through the call and through the packet.
        // The call path logs the attacker as unresolved and the hit as unattributed.
        local.Damage.BulletDamage(3f, local);
        local.Damage.BulletDamage(3f, enemy);
        local.Damage.ReceiveBulletDamage(Packet(enemy));

        Assert.Empty(GameFixture.Playing(LineClip));
        var log = _game.LogSince(mark);
        Assert.Contains("decision=not-friendly-fire; audio=none; reason=self-hit.", log);
        Assert.Contains("entry=api; attacker=unresolved;", log);
        Assert.Contains("decision=unattributed; source=api-without-attacker; audio=none", log);
    }

    [Fact]
    public void FolderLinesReplaceTheBundledOnesAndFollowTheFolderWithoutARestart()
    {
        var folder = Path.Combine(_game.Root, "ff-lines");
        Wav.Write(Path.Combine(folder, "a.wav"));
        Wav.Write(Path.Combine(folder, "b.wav"));
        var directory = _game.Setting<string>("FriendlyFire", "Directory");
        var shooter = _game.Player("Shooter");
        var victim = _game.Player("Victim");
        var mark = _game.Mark;
        // The folder is set after the mark so the reload line is captured, and Run(1.1) gives
        // frames to load the two files.
        directory.Value = folder;
        try
        {
            _game.Run(1.1);
            Assert.Contains($"[AUDIO] reloaded; cue=friendly-fire; folder={folder}; clips=2; action=use-folder-set.", _game.LogSince(mark));
            victim.Damage.BulletDamage(3f, shooter);
            // Clip names from a folder end with the file name, here a or b.
            Assert.Matches(@"^ReviveVoice\.FriendlyFire\.[ab]$", Assert.Single(GameFixture.Playing(LineClip)).clip.name);

            // Adding c, then deleting a and b, is followed without a restart, with the count going
            // to 3 and then 1.
            Wav.Write(Path.Combine(folder, "c.wav"));
            _game.Run(1.1);
            Assert.Contains("clips=3; action=use-folder-set.", _game.LogSince(mark));
            File.Delete(Path.Combine(folder, "a.wav"));
            File.Delete(Path.Combine(folder, "b.wav"));
            _game.Run(1.1);
            Assert.Contains("clips=1; action=use-folder-set.", _game.LogSince(mark));

            File.Delete(Path.Combine(folder, "c.wav"));
            // With only a stereo file left, no file is playable and the embedded set is used
            // again. A new attacker, Another, avoids the cooldown left by the Shooter hit.
            Wav.Write(Path.Combine(folder, "stereo.wav"), channels: 2);
            _game.Run(1.1);
            Assert.Contains($"[AUDIO] cue=friendly-fire; folder={folder}; clips=3; action=use-embedded-set; reason=no-playable-file.", _game.LogSince(mark));
            victim.Damage.BulletDamage(3f, _game.Player("Another"));
            // Bundled clip names carry ff-line- after the prefix.
            Assert.Contains(GameFixture.Playing(LineClip), s => s.clip.name.StartsWith(LineClip + "ff-line-"));
        }
        finally
        {
            // Restores the default folder for later tests.
            directory.Value = "Audio/FriendlyFire";
        }
    }

    [Fact]
    public void FriendlyFireSwitchOffPlaysNothing()
    {
        var shooter = _game.Player("Shooter");
        var victim = _game.Player("Victim");
        var enabled = _game.Setting<bool>("FriendlyFire", "Enabled");
        var mark = _game.Mark;
        // With the switch off, the hit is logged as unavailable and plays nothing.
        enabled.Value = false;
        try
        {
            victim.Damage.BulletDamage(3f, shooter);
            Assert.Empty(GameFixture.Playing(LineClip));
            Assert.Contains("[FF] unavailable; path=api; attacker=Shooter; victim=Victim; action=none; reason=friendly-fire-disabled.", _game.LogSince(mark));
        }
        finally
        {
            enabled.Value = true;
        }
    }
}
