/*
 * Reads the gateway list from DIVISIONINFO.TXT inside a game's media.pk2, which is opened with the
 * given key. If that entry is missing, the list comes back empty. The entry is read as binary: a
 * header byte, a division count, and then for each division a name, one byte, a gateway count and
 * the gateway names, with one byte after each name.
 */
using System.IO;
using System.Text;
using RSBot.FileSystem;

namespace CalviVik.Manager.Services;

/// <summary>
/// A gateway read from a game's DIVISIONINFO.TXT. When the file has more than
/// one division, the text is prefixed with the division's name.</summary>
public sealed class GatewayItem
{
    /// <summary>
    /// Zero-based position of the division and of the gateway in the file's order.
    /// </summary>
    public int Division { get; init; }
    public int Gateway  { get; init; }
    public string Text  { get; init; }

    /// <summary>
    /// Lists that display items through ToString show the label.
    /// </summary>
    public override string ToString() => Text;
}

public static class GatewayList
{
    public static List<GatewayItem> Load(string silkroadDirectory, string pk2Key)
    {
        var items = new List<GatewayItem>();
        using var pack = new PackFileSystem(Path.Combine(silkroadDirectory, "media.pk2"), pk2Key);
        if (!pack.TryGetFile("DIVISIONINFO.TXT", out var file)) return items;

        using var stream = file.OpenRead().GetStream();
        using var reader = new BinaryReader(stream);
        reader.ReadByte();                      // header
        // Counts are single bytes, so there can be at most 255 divisions, and 255 gateways per
        // division.
        var divisions = reader.ReadByte();

        for (var division = 0; division < divisions; division++)
        {
            var divisionName = ReadString(reader);
            reader.ReadByte();                  // separator
            var gateways = reader.ReadByte();
            for (var i = 0; i < gateways; i++)
            {
                var name = ReadString(reader);
                reader.ReadByte();
                items.Add(new GatewayItem
                {
                    Division = division,
                    Gateway  = i,
                    Text     = divisions > 1 ? $"{divisionName} - {name}" : name,
                });
            }
        }
        return items;
    }

    private static string ReadString(BinaryReader reader)
    {
        // Each string is a 32-bit length followed by that many UTF-8 bytes.
        var length = reader.ReadInt32();
        return Encoding.UTF8.GetString(reader.ReadBytes(length));
    }
}
