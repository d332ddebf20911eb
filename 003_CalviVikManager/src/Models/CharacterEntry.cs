using System.Text.Json.Serialization;

namespace CalviVik.Manager.Models;

public class CharacterEntry
{
    /// <summary>
    /// A fresh id is drawn on every construction. A saved entry keeps its id because loading
    /// overwrites it, and Clone copies it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Storage key — the structured <see cref="Key"/> when one is set,
    /// otherwise the trimmed nick.
    /// </summary>
    [JsonIgnore]
    public string StorageKey
    {
        get
        {
            // A structured Key wins over Nick, so a rename leaves the storage key unchanged.
            if (!string.IsNullOrWhiteSpace(Key)) return Key;
            // A null Nick gives an empty key rather than null.
            return Nick?.Trim() ?? string.Empty;
        }
    }

    public string Nick { get; set; } = string.Empty;
    public string Profile { get; set; } = "Default";

    /// <summary>
    /// Further named profiles this character can switch between, besides
    /// <see cref="Profile"/>.
    /// </summary>
    public List<string> Profiles { get; set; } = new();

    /// <summary>
    /// Every profile of this character — <see cref="Profile"/> first when the
    /// list does not already hold it.
    /// </summary>
    public List<string> AllProfiles()
    {
        // A new list, so callers can change the result without touching Profiles.
        var all = new List<string>(Profiles);
        // Case is ignored, so Profile "Default" with Profiles ["default"] returns ["default"]
        // unchanged.
        if (!string.IsNullOrEmpty(Profile) && !all.Contains(Profile, StringComparer.OrdinalIgnoreCase))
            all.Insert(0, Profile);
        return all;
    }

    public string Group { get; set; } = string.Empty;
    public string ClientType { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public LaunchMode LaunchMode { get; set; } = LaunchMode.Client;

    public bool HideBot { get; set; } = false;

    public bool GoClientless { get; set; } = false;

    /// <summary>Seconds to wait before going clientless — 0 means immediately.</summary>
    public int GoClientlessDelay { get; set; } = 0;

    public bool TraceOnLogin { get; set; } = false;
    public string TraceTarget { get; set; } = string.Empty;

    /// <summary>
    /// No initializer, so this is null unless set or loaded.
    /// </summary>
    public string[] Builds { get; set; }

    public bool LimitRestarts { get; set; }

    /// <summary>
    /// Set when Stop is pressed by the user.
    /// </summary>
    public bool StoppedByUser { get; set; } = false;

    /// <summary>
    /// Whether this character uses its own client directory instead of the
    /// folder recorded for its game.
    /// </summary>
    public bool OwnSilkroadDirectory { get; set; } = false;

    public string InstallId { get; set; } = string.Empty;
    public string Proxy { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;

    public bool IsSameCharacter(string server, string nick)
    {
        // Both parts are compared trimmed and ignoring case, so "Nemrut " / "Abc" matches "nemrut"
        // / "abc". Two nulls count as equal.
        return string.Equals(Server?.Trim(), server?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Nick?.Trim(), nick?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public CharacterEntry Clone()
    {
        // MemberwiseClone is shallow. Profiles gets its own list below, while the Builds array
        // stays shared with the original.
        var copy = (CharacterEntry)MemberwiseClone();
        copy.Profiles = new List<string>(Profiles);
        return copy;
    }

    public void CopyFrom(CharacterEntry other)
    {
        // Id, Builds and StoppedByUser are not copied, so the target keeps its own values for
        // them.
        Nick = other.Nick;
        Profile = other.Profile;
        Profiles = new List<string>(other.Profiles);
        Group = other.Group;
        ClientType = other.ClientType;
        Server = other.Server;
        Username = other.Username;
        LaunchMode = other.LaunchMode;
        HideBot = other.HideBot;
        GoClientless = other.GoClientless;
        GoClientlessDelay = other.GoClientlessDelay;
        TraceOnLogin = other.TraceOnLogin;
        TraceTarget = other.TraceTarget;
        LimitRestarts = other.LimitRestarts;
        OwnSilkroadDirectory = other.OwnSilkroadDirectory;
        InstallId = other.InstallId;
        Proxy = other.Proxy;
        // Copied with the rest, but never used to decide whether two entries
        // are the same one: a rename does not make a character someone else.
        Key = other.Key;
    }
}
