/*
 * Checks that GatewayList and ArenaTowns read their data from a game folder's media.pk2, which
 * GameFolder writes as a zip archive holding the given entries. Each test builds a fresh temporary
 * folder and compares the parsed result with values worked out from the bytes written.
 */
using System.IO.Compression;
using System.Text;
using CalviVik.Manager.Services;

namespace Program.Tests;

public class GameArchiveTests
{
    private const string TextData = "server_dep/silkroad/textdata/";

    /// <summary>A game folder whose media.pk2 holds the given files.</summary>
    private static string GameFolder(params (string Name, byte[] Data)[] files)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var archive = ZipFile.Open(Path.Combine(folder, "media.pk2"), ZipArchiveMode.Create);
        foreach (var (name, data) in files)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(data);
        }
        return folder;
    }

    /// <summary>
    /// Text entries are UTF-8 with CRLF line ends, and each line's columns are separated by tabs.
    /// </summary>
    private static byte[] Text(params string[] lines) => Encoding.UTF8.GetBytes(string.Join("\r\n", lines));

    [Fact]
    public void GatewaysAreReadFromTheDivisionInfo()
    {
        var info = new MemoryStream();
        var writer = new BinaryWriter(info);
        void Name(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        // The bytes written are a leading zero byte and a division count of 2. Each division then
        // has a length-prefixed name (a four-byte length from BinaryWriter.Write(int)), a zero
        // byte and a gateway count. Each gateway has a length-prefixed name followed by a zero
        // byte.
        writer.Write((byte)0);
        writer.Write((byte)2);
        Name("DIV01"); writer.Write((byte)0); writer.Write((byte)1);
        Name("gate-a"); writer.Write((byte)0);
        Name("DIV02"); writer.Write((byte)0); writer.Write((byte)2);
        Name("gate-b"); writer.Write((byte)0);
        Name("gate-c"); writer.Write((byte)0);

        var gateways = GatewayList.Load(GameFolder(("DIVISIONINFO.TXT", info.ToArray())), "169841");

        // Each gateway is numbered by its division index and its index within that division, and
        // its text joins the two names.
        Assert.Equal([(0, 0, "DIV01 - gate-a"), (1, 0, "DIV02 - gate-b"), (1, 1, "DIV02 - gate-c")],
            gateways.Select(g => (g.Division, g.Gateway, g.Text)));
        // An archive without DIVISIONINFO.TXT yields an empty list rather than an error.
        Assert.Empty(GatewayList.Load(GameFolder(("other.txt", [1])), "169841"));
    }

    [Fact]
    public void ArenaTownsAreTheArenaManagersOverworldSpawns()
    {
        // Only the regioncode row whose first column is 1 may name the region, and NPC_SOMEONE's
        // spawn in the same region must be ignored. textzonename.txt is written as UTF-16 with a
        // byte order mark.
        var folder = GameFolder(
            (TextData + "characterdata_100.txt", Text("1\t1000\tNPC_SOMEONE")),
            (TextData + "characterdata_200.txt", Text("1\t1234\tNPC_BATTLE_ARENA_MANAGER")),
            (TextData + "regioncode.txt", Text("1\t25000\tCH_TOWN", "0\t25000\tIGNORED")),
            // Region 33000 has the dungeon bit (0x8000) set, so its spawn is no town.
            (TextData + "npcpos.txt", Text("1234\t25000\t100\t0\t200", "1234\t33000\t1\t0\t1", "1000\t25000\t1\t0\t1")),
            (TextData + "textzonename.txt", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("1\tZ\t25000\tx\t0\tJangan")).ToArray()));

        // Tracing the expected Point: 33*192 is 6336, plus 10 gives 6346, and 5*192 is 960, plus
        // 20 gives 980.
        var town = Assert.Single(ArenaTowns.Load(folder, ""));

        // Region 25000 is sector 168,97: (168-135)*192 + 100/10 and (97-92)*192 + 200/10.
        Assert.Equal(((ushort)25000, "CH_TOWN", "Jangan", "6346,980"), (town.Region, town.Code, town.Name, town.Point));
        // With only npcpos.txt in the archive, no town is found.
        Assert.Empty(ArenaTowns.Load(GameFolder((TextData + "npcpos.txt", Text("1234\t25000\t100\t0\t200"))), ""));
    }
}
