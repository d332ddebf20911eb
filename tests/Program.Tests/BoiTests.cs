/*
 * Drives the Battle of Infinity and Styria runs through BoiApi and StyriaApi. Each run is started
 * with newline-separated key=value settings, and the test polls GetStatus until the background
 * loop reaches the expected state. Each test sets up the shared static game state (Game,
 * Kernel.Proxy, SpawnManager, PlayerConfig), and its finally block undoes that setup. This keeps
 * the order of tests in the Host collection from mattering. Until is the only wait, so the loop
 * gets time to react instead of being checked right after Start.
 */
using System.Globalization;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Services;
using RSBot.BattleOfInfinity;
using RSBot.Core;
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Components;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;

namespace Program.Tests;

/// <summary>The Battle of Infinity and Styria runs through their Api classes on the host stand-in,
/// out of the game.</summary>
[Collection("Host")]
public class BoiTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this puts the shared game state back to
    /// out-of-game before every test, whatever an earlier test left behind.
    /// </summary>
    public BoiTests()
    {
        Game.Ready = false;
        Game.Player = null;
    }

    [Fact]
    public async Task ABoiRunStartsReportsItsModeAndStops()
    {
        // A mode of duo and a null settings string are both refused with the same code, and a
        // refused start leaves no run active.
        Assert.Equal("invalid_argument", BoiApi.Start("mode=duo\nremaining=1"));
        Assert.Equal("invalid_argument", BoiApi.Start(null));
        Assert.False(BoiApi.Active);

        // A null result means the run was accepted; the meet point is an x,y pair in the form
        // BoiTravel reads.
        Assert.Null(BoiApi.Start("mode=party\nremaining=1\nmeet=6386,1106"));
        Assert.True(BoiApi.Active);
        // Out of the game the loop waits for it.
        await Until(() => BoiApi.GetStatus().State == "Waiting");
        var status = BoiApi.GetStatus();
        Assert.True(status.Active);
        Assert.Equal("party", status.Mode);
        Assert.False(status.Inside);

        // Stop takes effect at once: the state is Idle as soon as it returns, with no wait.
        Assert.Null(BoiApi.Stop("now"));
        Assert.False(BoiApi.Active);
        Assert.Equal("Idle", BoiApi.GetStatus().State);
    }

    [Fact]
    public async Task AStyriaStepStartsReportsItselfAndStops()
    {
        // A start with only step=fight is refused and leaves Styria inactive.
        Assert.Equal("invalid_argument", StyriaApi.Start("step=fight"));
        Assert.False(StyriaApi.Active);

        Assert.Null(StyriaApi.Start("step=hold\nmeet=6386,1106"));
        Assert.True(StyriaApi.Active);
        await Until(() => StyriaApi.GetStatus().State == "Holding");
        Assert.Equal("hold", StyriaApi.GetStatus().Step);

        // An empty Stop argument is accepted as well.
        Assert.Null(StyriaApi.Stop(string.Empty));
        var status = StyriaApi.GetStatus();
        Assert.False(status.Active);
        Assert.Equal("Idle", status.State);
        // JobSuit answers not_in_game while Game.Ready is false.
        Assert.Equal("not_in_game", StyriaApi.JobSuit(true));
    }

    [Fact]
    public async Task OutsideATownTheWayToTheArenaManagerTakesAReturnScrollOrEnds()
    {
        // In the game, with no Arena Manager in sight: outside a town.
        Game.Player = new Player { Name = "Hero", Level = 95 };
        Game.Ready = true;
        // The test puts the run in the game by setting Game.Ready and the agent server connection
        // together, and the finally block clears both.
        Kernel.Proxy.IsConnectedToAgentserver = true;
        try
        {
            Assert.Null(BoiApi.Start("mode=solo\nremaining=1\nmeet=6386,1106"));
            // The manager shows the reason in its own words.
            await Until(() => BoiText.Translate(BoiApi.GetStatus().Message) == Loc.Get("BoiMsgNoScroll"));
            // With an empty inventory and no manager spawned, the run ends in TravelFailed rather
            // than staying in Waiting.
            Assert.Equal("TravelFailed", BoiApi.GetStatus().State);
            BoiApi.Stop("now");

            // The run uses an item with these type ids in slot 13. Waiting until the item leaves
            // the inventory shows it was used, and the status then carries the scroll message.
            var scroll = new InventoryItem { Slot = 13, Record = new RefObjItem { TypeID1 = 3, TypeID2 = 3, TypeID3 = 3, TypeID4 = 1 } };
            Game.Player.Inventory.Items.Add(scroll);
            Assert.Null(BoiApi.Start("mode=solo\nremaining=1\nmeet=6386,1106"));
            await Until(() => !Game.Player.Inventory.Items.Contains(scroll));
            Assert.Equal(Loc.Get("BoiMsgScroll"), BoiText.Translate(BoiApi.GetStatus().Message));
        }
        finally
        {
            // Stops the run and clears the shared state even when an assertion failed, so later
            // tests in the collection start out of the game.
            BoiApi.Stop("now");
            Game.Ready = false;
            Game.Player = null;
            Kernel.Proxy.IsConnectedToAgentserver = false;
        }
    }

    [Fact]
    public async Task AJobSuitTakenOffForASoloRunIsPutOnAgainWhenTheRunStops()
    {
        // In town at the Arena Manager, with a job suit on and a free bag slot.
        Game.Player = new Player { Name = "Hero", Level = 95 };
        // A capacity of 20 leaves bag room for the suit to move into.
        Game.Player.Inventory.Capacity = 20;
        var suit = new InventoryItem { Slot = 8, Record = new RefObjItem { CodeName = "ITEM_JOB_SUIT", IsJobOutfit = true, TypeID4 = 2 } };
        Game.Player.Inventory.Items.Add(suit);
        // An NPC with the Arena Manager code name under id 3 places the player at the manager, so
        // the run moves on to the suit instead of travelling.
        SpawnManager.Entities[3] = new SpawnedNpc { UniqueId = 3, Record = new RefObjChar { CodeName = "NPC_BATTLE_ARENA_MANAGER" } };
        Game.Ready = true;
        Kernel.Proxy.IsConnectedToAgentserver = true;
        try
        {
            Assert.Null(BoiApi.Start("mode=solo\nremaining=1\nmeet=0,0"));
            // The suit starts in slot 8, and this test counts any slot of 13 or higher as taken
            // off. After Stop, the suit must come back to slot 8.
            await Until(() => suit.Slot >= 13);
            BoiApi.Stop("now");
            await Until(() => suit.Slot == 8);
        }
        finally
        {
            BoiApi.Stop("now");
            // Clearing this player setting, where the removed suit is recorded, keeps a remembered
            // suit from carrying over into another test.
            PlayerConfig.Set("RSBot.BattleOfInfinity.RemovedJobSuit", string.Empty);
            SpawnManager.Entities.TryRemove(3, out _);
            Game.Ready = false;
            Game.Player = null;
            Kernel.Proxy.IsConnectedToAgentserver = false;
        }
    }

    [Fact]
    public void ATownPointIsReadInTheInvariantCultureAndABadOneIsRefused()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal separator, so parsing -120.5 here succeeds only if
        // TryParse ignores the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.True(BoiTravel.TryParse("-120.5,1106", out var town));
            Assert.Equal(-120.5f, town.X);
            Assert.Equal(1106f, town.Y);
            Assert.Equal("-120.5,1106", BoiTravel.Format(town));
            Assert.False(BoiTravel.TryParse("", out _));
            // Read with a comma decimal, 120,5,1106 splits into three parts and is refused. The
            // empty string and the non-number x are refused too.
            Assert.False(BoiTravel.TryParse("120,5,1106", out _));
            Assert.False(BoiTravel.TryParse("x,1106", out _));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 50 times, 100 ms apart, which is about five seconds, and stops early once
        // the condition holds. The final assert fails the test if the condition never held.
        for (var i = 0; i < 50 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
