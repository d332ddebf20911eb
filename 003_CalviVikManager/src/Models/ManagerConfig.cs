namespace CalviVik.Manager.Models;

public class ManagerConfig
{
    public string Language { get; set; } = string.Empty;
    public bool DarkTheme { get; set; } = true;
    public List<string> Groups { get; set; } = new();
    public List<CharacterEntry> Characters { get; set; } = new();
    public List<ProxyEntry> Proxies { get; set; } = new();
    public List<ColumnSetting> ListColumns { get; set; } = new();
    /// <summary>
    /// Seeded with one entry. A saved KnownServers replaces this dictionary on load rather than
    /// merging into it, because System.Text.Json replaces settable properties by default.
    /// </summary>
    public Dictionary<string, List<string>> KnownServers { get; set; } = new()
    {
        ["Turkey"] = new() { "Nemrut", "Lidya", "Knidos", "Karya" }
    };

    /// <summary>
    /// The game a server belongs to, as recorded in <see cref="ServerGames"/> —
    /// null when none is recorded.
    /// </summary>
    public string GameOf(string server)
    {
        // A blank server has no game, and returning early keeps Trim off a null reference.
        if (string.IsNullOrWhiteSpace(server)) return null;
        // The name is trimmed first, so " Nemrut " finds the Nemrut entry. A blank stored game
        // counts as none.
        return ServerGames.TryGetValue(server.Trim(), out var game) && !string.IsNullOrWhiteSpace(game)
            ? game
            : null;
    }

    /// <summary>
    /// The game a single character belongs to. A character that carries a
    /// structured key keeps the game it was created under; otherwise the game
    /// is looked up from its server.
    /// </summary>
    public string GameOfEntry(CharacterEntry entry)
        => RSBot.Core.ProfilePaths.IsStructured(entry.Key)
            ? entry.Key.Split(RSBot.Core.ProfilePaths.Separator)[0]
            : GameOf(entry.Server);

    /// <summary>
    /// The client folder recorded for a character's game — null when it has
    /// none or when the character uses its own directory.
    /// </summary>
    public string GameFolderOf(CharacterEntry entry)
    {
        // Returns null here even when the game has a folder recorded.
        if (entry.OwnSilkroadDirectory) return null;
        var game = GameOfEntry(entry);
        // Without a game there is nothing to look up, and TryGetValue would throw on a null key.
        if (string.IsNullOrEmpty(game)) return null;
        // The stored folder is trimmed on the way out, and a blank one counts as none.
        return GameFolders.TryGetValue(game, out var folder) && !string.IsNullOrWhiteSpace(folder)
            ? folder.Trim()
            : null;
    }

    /// <summary>Server name → the game it belongs to.</summary>
    public Dictionary<string, string> ServerGames { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Game name → the client folder to log into it from.
    /// </summary>
    public Dictionary<string, string> GameFolders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
