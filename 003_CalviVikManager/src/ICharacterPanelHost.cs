/*
 * Contract a character panel uses to call back into its owner: read the character list, find a
 * running instance by entry id, save state, assign proxies and report profile changes.
 */
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;

namespace CalviVik.Manager;

public interface ICharacterPanelHost
{
    IReadOnlyList<CharacterEntry> Characters { get; }
    BotInstance? FindInstance(string entryId);
    void SavePanel(CharacterPanel panel);
    void SetProxy(IReadOnlyList<CharacterEntry> entries, ProxyEntry proxy);
    void SaveConfig();
    void ProfilesChanged(CharacterEntry entry);
    void ProfileRenamed(string profile, string newProfile);
    void SelectProfile(string entryId, string profile);
}
