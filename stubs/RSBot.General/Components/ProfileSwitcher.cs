// Stands in for the host bot.
using RSBot.Core;
using RSBot.Core.Components;

namespace RSBot.General.Components;

/// <summary>Changes the profile the bot runs with.</summary>
public static class ProfileSwitcher
{
    /// <summary>The profile has the selected profile's game client ("RSBot.Game.ClientType").</summary>
    public static bool UsesSameClient(string profile) =>
        ClientTypeOf(profile) == ClientTypeOf(ProfileManager.SelectedProfile);

    public static void Switch(string profile) => ProfileManager.SelectedProfile = profile;

    /// <summary>The character's own Default profile, else its first profile, else Default.</summary>
    public static string FallbackProfile()
    {
        var character = ProfileManager.CurrentCharacter;
        var owned = character == null ? [] : ProfileManager.GetProfilesOf(character);
        // Each owned profile is the character's key, a separator, then the profile's own name.
        return owned.FirstOrDefault(p => string.Equals(p[(character!.Length + 1)..], ProfileManager.DefaultProfile, StringComparison.OrdinalIgnoreCase))
               ?? owned.FirstOrDefault()
               ?? ProfileManager.DefaultProfile;
    }

    private static string? ClientTypeOf(string profile) =>
        ProfileManager.ReadSettings(ProfilePaths.SettingsFile(profile)).GetValueOrDefault("RSBot.Game.ClientType");
}
