/*
 * Drives the HWT and BOI engines that PluginHost loads from the program folder, with Refuse
 * answering their requests in place of the game server. Refuse hooks PacketManager.Server and
 * feeds a refusal packet back through PacketManager.HandlePacket, the path incoming answers take.
 * The constructor puts a ready level 95 player in game with the agent connection up, and Dispose
 * resets all of that static state along with the spawn list. Each test starts an engine, waits
 * through Until for it to stop, and then reads its status.
 */
using RSBot;
using RSBot.BattleOfInfinity;
using RSBot.Core;
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Components;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;
using RSBot.HolyWaterTemple;

namespace Program.Tests;

/// <summary>
/// The server's answers reach the engines through the packet handlers that the host program
/// finds beside it. The character stands in game, outside the temple and the battle.
/// </summary>
[Collection("Host")]
public class PluginHostTests : IDisposable
{
    /// <summary>
    /// The static constructor runs once for the class, so the plugins are loaded before the first
    /// test.
    /// </summary>
    static PluginHostTests() => PluginHost.Load(AppContext.BaseDirectory);

    public PluginHostTests()
    {
        Game.Player = new Player { Name = "Hero", Level = 95 };
        Game.Ready = true;
        Kernel.Proxy.IsConnectedToAgentserver = true;
    }

    public void Dispose()
    {
        PacketManager.Server = null;
        SpawnManager.Entities.Clear();
        Game.Player = null;
        Game.Ready = false;
        Kernel.Proxy.IsConnectedToAgentserver = false;
    }

    /// <summary>The game server refuses the request of this opcode with the error code.</summary>
    private static void Refuse(ushort request, ushort answer, ushort code)
    {
        // Every packet the engines send passes through here, and only the given request opcode
        // gets an answer.
        PacketManager.Server = packet =>
        {
            if (packet.Opcode != request)
                return;
            var refusal = new Packet(answer);
            // The refusal carries the byte 2 followed by the code as an unsigned 16-bit value.
            refusal.WriteByte(2);
            refusal.WriteUShort(code);
            PacketManager.HandlePacket(refusal);
        };
    }

    [Fact]
    public async Task TheRefusal7207OfTheFloorEntryEndsTheHwtJobWithNoRightsLeft()
    {
        var script = Path.GetTempFileName();
        File.WriteAllText(script, "move 11000 4500 0\n");
        Kernel.Bot.Botbase = new Botbase("RSBot.Training");
        // Puts an NPC with this code name into the spawn list under unique id 1. Dispose clears it
        // again.
        SpawnManager.Entities[1] = new SpawnedNpc { UniqueId = 1, Record = new RefObjChar { CodeName = "STORE_TOMB_GATE_IN" } };
        Refuse(0x705A, 0xB05A, 7207);
        try
        {
            // Start returns null when it accepts the job. The refusal then ends the job on its
            // own, which Until waits for.
            Assert.Null(HwtApi.Start($"floor=1\nsize=1\nscript={script}"));

            await Until(() => !HwtApi.Active);
            var status = HwtApi.GetStatus();
            Assert.True(status.NoRights);
            Assert.Equal("NoRights", status.State);
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the job running into the
            // next test.
            HwtApi.Stop(string.Empty);
            File.Delete(script);
        }
    }

    [Fact]
    public async Task TheArenaManagersAnswerReachesTheRegisteringBoiEngine()
    {
        SpawnManager.Entities[2] = new SpawnedNpc { UniqueId = 2, Record = new RefObjChar { CodeName = "NPC_BATTLE_ARENA_MANAGER" } };
        // 7207 carries 39 in its low byte: the runs of the day are used up.
        Refuse(0x705A, 0xB05A, 7207);
        try
        {
            Assert.Null(BoiApi.Start("mode=solo\nremaining=1\nmeet=0,0"));

            await Until(() => !BoiApi.Active);
            var status = BoiApi.GetStatus();
            Assert.True(status.Exhausted);
            Assert.Equal("Exhausted", status.State);
        }
        finally
        {
            // Like the HWT job above, the BOI engine is stopped even when an assertion fails,
            // since its state is static.
            BoiApi.Stop("now");
        }
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, then checks the condition once more so
    /// that a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
