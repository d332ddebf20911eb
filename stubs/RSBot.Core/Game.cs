// Stands in for the host bot. The game state is plain state that the host program and the tests set.
using RSBot.Core.Client;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Party;

namespace RSBot.Core;

/// <summary>The state of the game the bot is in.</summary>
public static class Game
{
    /// <summary>The character in game, or null before one has loaded.</summary>
    public static Player? Player { get; set; }

    /// <summary>The character's party; it has no members while the character is in none.</summary>
    public static Party Party { get; } = new();

    /// <summary>True once the character is in game and its data is loaded.</summary>
    public static bool Ready { get; set; }

    public static GameClientType ClientType { get; set; }

    /// <summary>True while the bot plays without the game client.</summary>
    public static bool Clientless { get; set; }

    /// <summary>The party invitation waiting for an answer, or null.</summary>
    public static AcceptanceRequest? AcceptanceRequest { get; set; }

    public static ReferenceManager ReferenceManager { get; } = new();
}
