// Stands in for the host bot.
namespace RSBot.Core.Client.ReferenceObjects;

/// <summary>A place a reverse return scroll can take the character to.</summary>
public class RefOptionalTeleport
{
    public int ID { get; set; }

    /// <summary>The region the place lies in; its number is also the code of its name.</summary>
    public ushort Region { get; set; }
}
