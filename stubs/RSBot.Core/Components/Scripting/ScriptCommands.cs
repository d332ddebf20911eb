// Stands in for the host bot: the walk-script commands that this project runs. There is no game
// server here: the character's own acts happen at once, and the requests the server answers go
// through PacketManager.
using System.Globalization;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components.Scripting;

/// <summary>"move x y [z]": walks the character to the world point.</summary>
public class MoveScriptCommand : IScriptCommand
{
    public string Name => "move";

    public bool Execute(string[] arguments)
    {
        var player = Game.Player;
        if (player == null || arguments.Length < 2 || !TryRead(arguments[0], out var x) || !TryRead(arguments[1], out var y))
            return false;

        var z = arguments.Length > 2 && TryRead(arguments[2], out var height) ? height : 0;
        player.MoveTo(new Position(x, y, player.Position.Region) { ZOffset = z });
        return true;
    }

    private static bool TryRead(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}

/// <summary>
/// "teleport gate destination": asks the teleporter in sight, known by its code name, for the
/// destination (0x705A) and waits for the server's answer (0xB05A, 1 when it goes ahead).
/// </summary>
public class TeleportScriptCommand : IScriptCommand
{
    private const int AnswerTimeout = 10000;

    public string Name => "teleport";

    public bool Execute(string[] arguments)
    {
        if (arguments.Length < 2 || !uint.TryParse(arguments[1], out var destination)
            || !SpawnManager.TryGetEntity<SpawnedBionic>(e => e.Record?.CodeName == arguments[0], out var gate))
            return false;

        var request = new Packet(0x705A);
        request.WriteUInt(gate.UniqueId);
        request.WriteByte(2);
        request.WriteUInt(destination);
        // A refusal ends the wait too; its code is for the answer's handlers.
        byte result = 0;
        var answer = new AwaitCallback(packet =>
        {
            result = packet.ReadByte();
            return AwaitCallbackResult.Success;
        }, 0xB05A);
        PacketManager.SendPacket(request, PacketDestination.Server, answer);
        answer.AwaitResponse(AnswerTimeout);
        return result == 1;
    }
}

/// <summary>"dismount": gets the character off its ride.</summary>
public class DismountScriptCommand : IScriptCommand
{
    public string Name => "dismount";

    public bool Execute(string[] arguments)
    {
        if (Game.Player?.Vehicle is not { } vehicle)
            return false;

        vehicle.Dismount();
        return true;
    }
}
