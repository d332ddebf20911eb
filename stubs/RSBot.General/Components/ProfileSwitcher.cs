// Stands in for the host bot.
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
        return owned.FirstOrDefault(p => p.EndsWith(ProfileManager.DefaultProfile, StringComparison.OrdinalIgnoreCase) &&
                                         p.Length == character!.Length + 1 + ProfileManager.DefaultProfile.Length)
               ?? owned.FirstOrDefault()
               ?? ProfileManager.DefaultProfile;
    }

    private static string? ClientTypeOf(string profile) =>
        ProfileManager.ReadSettings(ProfileManager.SettingsFile(profile)).GetValueOrDefault("RSBot.Game.ClientType");
}
