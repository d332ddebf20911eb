// Stands in for the host bot.
namespace RSBot.Core.Client;

/// <summary>
/// The game clients the bot plays with, by the names the "RSBot.Game.ClientType" setting holds.
/// The order counts: the item id of a request is 4 bytes on the clients after Chinese.
/// </summary>
public enum GameClientType
{
    Turkey,
    Global,
    Rigid,
    RuSro,
    Taiwan,
    Taiwan_Old,
    Chinese,
    Chinese_Old,
    Korean,
    Japanese,
    Japanese_Old,
    Thailand,
    Vietnam,
    Vietnam193,
    Vietnam274,
    VTC_Game
}
