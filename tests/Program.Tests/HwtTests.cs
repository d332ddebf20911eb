using RSBot.Core;
using RSBot.Core.Objects;
using RSBot.HolyWaterTemple;

namespace Program.Tests;

/// <summary>The Holy Water Temple job, driven through HwtApi as the manager link drives it.</summary>
[Collection("Host")]
public class HwtTests : IDisposable
{
    private readonly string _script = Path.GetTempFileName();

    public HwtTests()
    {
        // The job fights through the Training botbase and refuses to run without it.
        Kernel.Bot = new Bot { Botbase = new Botbase("RSBot.Training") };
        Game.Ready = false;
        Game.Player = null;
        // The first move leads off the beginner floor, the last one stays on it.
        File.WriteAllLines(_script, ["move 10400 4100 0", "", "wait 10", "move 11000 4500 0"]);
    }

    public void Dispose()
    {
        HwtApi.Stop(string.Empty);
        Game.Ready = false;
        Game.Player = null;
        Kernel.Proxy.IsConnectedToAgentserver = false;
        File.Delete(_script);
    }

    [Fact]
    public void StartReportsFloorAndStateAndStopBringsItBackToIdle()
    {
        Assert.Null(HwtApi.Start($"floor=3\nrole=leader\nscript={_script}"));

        // Out of game the job waits for the game rather than ending.
        Assert.True(WaitFor(() => HwtApi.GetStatus().State == "Waiting"));
        var status = HwtApi.GetStatus();
        Assert.True(status.Active);
        Assert.Equal(3, status.Floor);

        Assert.Null(HwtApi.Stop(string.Empty));
        Assert.False(HwtApi.Active);
        Assert.Equal("Idle", HwtApi.GetStatus().State);
    }

    [Fact]
    public void AMissingOrBadFloorIsRefusedAndLeavesTheRunningJobAlone()
    {
        Assert.Null(HwtApi.Start($"floor=2\nscript={_script}"));

        foreach (var argument in new[] { $"script={_script}", "floor=0", "floor=4", "floor=two" })
            Assert.Equal("invalid_argument", HwtApi.Start(argument));

        Assert.True(HwtApi.Active);
        Assert.Equal(2, HwtApi.GetStatus().Floor);
    }

    [Fact]
    public void OnTheFloorTheJobWalksTheScriptFromTheNearestMove()
    {
        Kernel.Proxy.IsConnectedToAgentserver = true;
        Game.Player = new Player { Name = "Leader" };
        // On the beginner floor, nearer the second move than the first.
        Game.Player.Movement.Source = new Position(10950, 4450, new Region(19019));
        Game.Ready = true;

        Assert.Null(HwtApi.Start($"floor=1\nscript={_script}"));

        // Walked from the first move, the character would have left the floor and the job ended.
        Assert.True(WaitFor(() => Game.Player.Position is { X: 11000, Y: 4500 }));
        Assert.Equal("Inside", HwtApi.GetStatus().State);
    }

    [Fact]
    public void AMissingScriptEndsTheJobWithTheReason()
    {
        var missing = Path.Combine(Path.GetTempPath(), "no-such-hwt-script.rbs");

        Assert.Null(HwtApi.Start($"floor=1\nscript={missing}"));

        Assert.True(WaitFor(() => HwtApi.GetStatus().State == "Failed"));
        Assert.False(HwtApi.Active);
        Assert.Equal($"script not found: {missing}", HwtApi.GetStatus().Message);
    }

    private static bool WaitFor(Func<bool> condition)
    {
        for (var waited = 0; waited < 5000; waited += 20)
        {
            if (condition())
                return true;
            Thread.Sleep(20);
        }

        return condition();
    }
}
