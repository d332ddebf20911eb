// Stands in for the host bot's RSBot.FileSystem: the calls the manager makes on a game archive.
namespace RSBot.FileSystem;

/// <summary>Files of a game archive, by their path inside it.</summary>
public interface IFileSystem
{
    bool FileExists(string path);

    byte[] ReadAllBytes(string path);
}
