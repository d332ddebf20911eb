// Stands in for the host bot's RSBot.FileSystem: no package reads the game's pk2 archive, so this
// stand-in opens the archive file as a zip holding the same paths, and leaves the key unused.
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

namespace RSBot.FileSystem;

/// <summary>
/// A game archive opened for reading. Paths match the archive's own: either slash and any case,
/// e.g. "server_dep\silkroad\textdata\npcpos.txt".
/// </summary>
public sealed class PackFileSystem : IFileSystem, IDisposable
{
    private readonly ZipArchive _archive;

    /// <param name="key">The archive key; a zip has none, so it is not used.</param>
    public PackFileSystem(string path, string key)
    {
        _archive = ZipFile.OpenRead(path);
    }

    public bool FileExists(string path) => Find(path) != null;

    public byte[] ReadAllBytes(string path)
    {
        var entry = Find(path) ?? throw new FileNotFoundException(path);
        return Read(entry);
    }

    public bool TryGetFile(string path, [MaybeNullWhen(false)] out PackFile file)
    {
        var entry = Find(path);
        file = entry == null ? null : new PackFile(entry);
        return entry != null;
    }

    /// <summary>The files directly in a folder.</summary>
    public IEnumerable<PackFile> GetFiles(string folder)
    {
        var prefix = Normalize(folder).TrimEnd('/') + "/";
        return _archive.Entries
            .Where(e => e.Name.Length > 0)
            .Where(e =>
            {
                var name = Normalize(e.FullName);
                return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name.IndexOf('/', prefix.Length) < 0;
            })
            .Select(e => new PackFile(e))
            .ToList();
    }

    public void Dispose() => _archive.Dispose();

    private ZipArchiveEntry? Find(string path)
    {
        var name = Normalize(path);
        return _archive.Entries.FirstOrDefault(e => string.Equals(Normalize(e.FullName), name, StringComparison.OrdinalIgnoreCase));
    }

    private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');

    internal static byte[] Read(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}

/// <summary>A file of the archive.</summary>
public sealed class PackFile
{
    private readonly ZipArchiveEntry _entry;

    internal PackFile(ZipArchiveEntry entry) => _entry = entry;

    /// <summary>The file name, without its folder.</summary>
    public string Name => _entry.Name;

    public PackFileReader OpenRead() => new(PackFileSystem.Read(_entry));
}

/// <summary>The content of an archive file, read whole.</summary>
public sealed class PackFileReader
{
    private readonly byte[] _data;

    internal PackFileReader(byte[] data) => _data = data;

    public Stream GetStream() => new MemoryStream(_data, writable: false);
}
