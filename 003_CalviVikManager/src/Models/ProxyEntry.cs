namespace CalviVik.Manager.Models;

/// <summary>
/// A SOCKS proxy one character's game connection can be routed through.
/// </summary>
public class ProxyEntry
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// 1080 is the usual SOCKS port.
    /// </summary>
    public int Port { get; set; } = 1080;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// The SOCKS protocol version — 5 by default.
    /// </summary>
    public byte Version { get; set; } = 5;
}
