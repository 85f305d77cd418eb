/*
 * Reads the load log captured by the shared game fixture and checks that every patch target
 * reported a receipt with something attached, that the cue clips and friendly-fire lines loaded,
 * and that a named host existed at load.
 */
using System.Text.RegularExpressions;
using SelroTra.ReviveVoice;
using Xunit;

namespace ReviveVoice.Tests;

[Collection("game")]
public sealed class LoadTests
{
    private readonly GameFixture _game;

    public LoadTests(GameFixture game) => _game = game;

    [Fact]
    public void LoadPatchesEveryTargetLoadsTheClipsAndStartsTheTickingHost()
    {
        var log = _game.LoadLog;
        Assert.DoesNotContain("target missing", log);
        // A receipt reads [PATCH] name: pre=N,post=M, and groups 2 and 3 are summed, so
        // pre=0,post=1 passes while pre=0,post=0 fails with the target's name.
        var receipts = Regex.Matches(log, @"\[PATCH\] (\S+): pre=(\d+),post=(\d+)");
        Assert.Equal(23, receipts.Count);
        foreach (Match receipt in receipts)
        {
            var attached = int.Parse(receipt.Groups[2].Value) + int.Parse(receipt.Groups[3].Value);
            Assert.True(attached > 0, receipt.Groups[1].Value + " has no patch attached");
        }

        Assert.DoesNotContain("resource load failed", log);
        Assert.Contains("cues=rescue=0.90(file), downed=1.00(embedded), fall=1.00(embedded), friendly-fire=3(embedded)", log);
        Assert.Contains("friendly-fire lines=3", log);

        Assert.NotNull(_game.HostAtLoad);
        Assert.Equal("SelroTra.ReviveVoice.Host", _game.HostAtLoad.gameObject.name);
        Assert.Contains("[AUDIO] subsystem;", _game.FirstFrameLog);
    }
}
