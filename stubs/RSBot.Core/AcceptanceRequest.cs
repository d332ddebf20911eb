// Stands in for the host bot.
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core;

/// <summary>A party invitation from another player, waiting for an answer.</summary>
public class AcceptanceRequest
{
    /// <summary>The inviting player when in sight, otherwise null.</summary>
    public SpawnedPlayer? Player { get; set; }

    public uint PlayerUniqueId { get; set; }

    /// <summary>Answers the invitation with yes; it is then no longer pending.</summary>
    public void Accept()
    {
        if (Game.AcceptanceRequest == this)
            Game.AcceptanceRequest = null;
    }
}
