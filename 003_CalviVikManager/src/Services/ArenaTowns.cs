/*
 * Finds the towns where the arena manager NPC stands by reading tab-separated text tables from the
 * client's media.pk2 archive, and labels each of its spawns with a region code, a zone name and a
 * point on the world plane. Load returns cached results keyed by folder and archive key, or calls
 * Read. Read finds the NPC's id in the character data, then its spawn rows, then the region codes
 * and zone names for those rows. Preload runs Load on a worker thread so that a later Load finds
 * the result already cached.
 */
using System.Globalization;
using System.IO;
using System.Text;
using RSBot.FileSystem;

namespace CalviVik.Manager.Services;

public static class ArenaTowns
{
    private const string TextData = "server_dep\\silkroad\\textdata";
    private const string ArenaManager = "NPC_BATTLE_ARENA_MANAGER";

    /// <summary>
    /// Only non-empty results are stored, so a read that found nothing is tried again on the next
    /// Load.
    /// </summary>
    private static readonly Dictionary<string, List<ArenaTown>> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object ReadLock = new();

    public static List<ArenaTown> Load(string silkroadDirectory, string pk2Key)
    {
        var key = $"{silkroadDirectory}|{pk2Key}";
        // ReadLock lets only one read run at a time: a Load that arrives while Preload is reading
        // waits, then finds the finished list in the cache instead of opening the archive again.
        lock (ReadLock)
        {
            lock (Cache)
                if (Cache.TryGetValue(key, out var cached)) return cached;
            var loaded = Read(silkroadDirectory, pk2Key);
            if (loaded.Count > 0) lock (Cache) Cache[key] = loaded;
            return loaded;
        }
    }

    /// Reads the Arena towns in the background;
    /// Load serves what is already read by the time it is asked.
    public static void Preload(string silkroadDirectory, string pk2Key)
    {
        if (string.IsNullOrWhiteSpace(silkroadDirectory)) return;
        Task.Run(() =>
        {
            // A failure here is dropped and nothing is cached, so a later Load reads the archive
            // again.
            try { Load(silkroadDirectory, pk2Key); }
            catch (Exception) { }
        });
    }

    private static List<ArenaTown> Read(string silkroadDirectory, string pk2Key)
    {
        var towns = new List<ArenaTown>();
        using var pk2 = new PackFileSystem(Path.Combine(silkroadDirectory, "media.pk2"),
            string.IsNullOrWhiteSpace(pk2Key) ? "169841" : pk2Key);

        string? id = null;
        // Character data is split over several characterdata_ files; the scan stops at the first
        // row whose third cell is the manager code and takes that row's second cell as the id.
        foreach (var file in pk2.GetFiles(TextData)
                     .Where(f => f.Name.StartsWith("characterdata_", StringComparison.OrdinalIgnoreCase)))
        {
            id = Lines(pk2, file.Name).Select(l => l.Split('\t'))
                .FirstOrDefault(c => c.Length > 2 && c[2] == ArenaManager)?[1];
            if (id != null) break;
        }
        if (id == null) return towns;

        // Maps region number to region code, using rows whose first cell is 1; when a region
        // appears more than once, its first row wins.
        var codes = Lines(pk2, "regioncode.txt").Select(l => l.Split('\t'))
            .Where(c => c.Length > 2 && c[0] == "1")
            .GroupBy(c => c[1])
            .ToDictionary(g => g.Key, g => g.First()[2]);

        var spawns = Lines(pk2, "npcpos.txt").Select(l => l.Split('\t'))
            .Where(c =>
            {
                // The region in the second cell must parse as an unsigned 16-bit number with the
                // top bit clear, so its high byte stays below 128; five cells are needed for the
                // coordinates read below.
                return c.Length >= 5 && c[0] == id && ushort.TryParse(c[1], out var p)
                                     && (p & 0x8000) == 0;
            })
            .ToList();

        // The town name lives in the client's zone name text, keyed by region.
        // With no matching text only the code.
        var regions = spawns.Select(c => c[1]).ToHashSet();
        var zoneNames = new Dictionary<string, string>();
        foreach (var file in pk2.GetFiles(TextData)
                     .Where(f => f.Name.StartsWith("textzonename", StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var cell in Lines(pk2, file.Name).Select(l => l.Split('\t'))
                         .Where(c => c.Length > 4 && regions.Contains(c[2])))
            {
                // Takes the first cell from the fifth on that is not blank, not 0, and made only
                // of characters below U+3000, which skips text containing CJK ideographs or kana.
                var name = cell.Skip(4).FirstOrDefault(t =>
                    !string.IsNullOrWhiteSpace(t) && t != "0" && t.All(ch => ch < 0x3000));
                if (name != null) zoneNames.TryAdd(cell[2], name.Trim());
            }
            if (zoneNames.Count == regions.Count) break;
        }

        foreach (var cell in spawns)
        {
            var region = ushort.Parse(cell[1]);
            if (!float.TryParse(cell[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                !float.TryParse(cell[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) continue;

            // The client's world grid: every region is 192x192 game units.
            // The offsets give sector 135,92 the plane's origin.
            var gx = ((region & 0xFF) - 135) * 192 + x / 10f;
            // The region's low byte is the column, its high byte the row, and local coordinates
            // are in tenths. For region 0x5D88 (column 136, row 93) with x 960 and y 480: gx =
            // 1*192 + 96 = 288, gy = 1*192 + 48 = 240, so the point is 288,240.
            var gy = ((region >> 8) - 92) * 192 + y / 10f;

            var code = codes.TryGetValue(cell[1], out var n) ? n : string.Empty;
            // The label falls back from zone name to region code to the bare region number, so no
            // town is left without a name.
            towns.Add(new ArenaTown
            {
                Region = region,
                Code = code,
                Name = zoneNames.TryGetValue(cell[1], out var t) ? t
                    : code.Length > 0 ? code : cell[1],
                Point = string.Create(CultureInfo.InvariantCulture,
                    $"{gx:0.#},{gy:0.#}")
            });
        }

        return towns.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IEnumerable<string> Lines(IFileSystem pk2, string name)
    {
        const string Directory = "server_dep\\silkroad\\textdata\\";
        if (!pk2.FileExists(Directory + name))
            return Array.Empty<string>();
        // A leading FF FE pair is read as UTF-16 little-endian; anything else is read as UTF-8.
        var bytes = pk2.ReadAllBytes(Directory + name).ToArray();
        // GetString keeps the byte-order mark, which would stick to the first line's first cell.
        var text = (bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xFE
            ? Encoding.Unicode.GetString(bytes)
            : Encoding.UTF8.GetString(bytes)).TrimStart('\uFEFF');
        // Trimming the carriage return handles both line-ending styles; a trailing newline leaves
        // an empty last line that every cell-count filter drops.
        return text.Split('\n').Select(l => l.TrimEnd('\r'));
    }
}
