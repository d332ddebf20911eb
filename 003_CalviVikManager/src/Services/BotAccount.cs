namespace CalviVik.Manager.Services;

/// <summary>
/// One login of the bot's accounts file (autologin.data), which the manager and the bot share.
/// </summary>
public class BotAccount
{
    public string Username { get; set; } = string.Empty;
    public string? Password { get; set; }
    public string? SecondaryPassword { get; set; }
    public string Servername { get; set; } = string.Empty;
    public string SelectedCharacter { get; set; } = string.Empty;

    /// <summary>The characters logged in with this account; absent in files that never listed them.</summary>
    public List<string>? Characters { get; set; }
}
