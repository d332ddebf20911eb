/*
 * Manages the bot profiles the automation moves characters into. It creates the BOI, HWT and
 * Styria copies of each character's base profile, records the profile a character starts with, and
 * steers a running bot into a wanted profile. Whether a profile exists is checked against a
 * briefly cached listing of the bank. Configure must supply the bot manager and the config saver
 * first; until then InProfile never waits and nothing is saved. InProfile is polled, and each call
 * moves a per-character switch along: it is asked for, retried, and finally abandoned.
 */
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;

namespace CalviVik.Manager.Services;

/// <summary>
/// Profiles the automation may start: the bot bank's names for a character,
/// created when a feature actually runs.
/// </summary>
public static class AutomationProfiles
{
    public const string Default = "Default";
    public const string Boi = "BOI";
    public const string Hwt = "HWT";
    public const string Styria = "Styria";

    // The bank folder listing is cached, so the per-tick Exists check is cheap:
    // the listing is refreshed only when stale or after changes we know about.
    private static DateTime _profilesReadAt = DateTime.MinValue;
    private static readonly TimeSpan ProfilesKeep = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The kinds EnsureMade creates for each character; Default is not among them, because it is
    /// the source the others are copied from.
    /// </summary>
    private static readonly string[] Made = [Boi, Hwt, Styria];

    private static BotManager? _bots;
    private static Action? _saveConfig;

    public static void Configure(BotManager bots, Action saveConfig)
    {
        _bots = bots;
        _saveConfig = saveConfig;
    }

    /// <summary>The bot's name for a character's profile: its codename and nickname.</summary>
    public static string NameOf(CharacterEntry entry, string shown)
        => BotProfileStore.StoredName(entry.StorageKey, shown);

    /// <summary>Everything a character plays under.</summary>
    public static List<string> ProfilesOf(CharacterEntry entry)
        => BotProfileStore.ProfilesOfCharacter(entry.StorageKey)
            .Concat(entry.AllProfiles()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Whether such a profile exists in the bank. The folder listing
    /// is cached briefly, as this is asked often.</summary>
    public static bool Exists(string profile)
    {
        if (string.IsNullOrWhiteSpace(profile))
            return false;
        // The listing is rebuilt when none is held or it is 30 seconds old; ForgetProfiles resets
        // that clock. If it is dropped at 0 s, a call at 10 s reads the bank, and the next reread
        // comes at the first call from 30 s on.
        if (_profiles == null || DateTime.UtcNow - _profilesReadAt >= ProfilesKeep)
            ForgetProfiles();
        return (_profiles ??= new HashSet<string>(BotProfileStore.GetProfiles(), StringComparer.OrdinalIgnoreCase))
            .Contains(profile);
    }

    /// <summary>Drops the cached listing: profiles were created, renamed or removed.</summary>
    public static void ForgetProfiles()
    {
        _profiles = null;
        _profilesReadAt = DateTime.UtcNow;
    }

    // null until the first Exists: the first call reads the bank, so no
    // listing is taken at class initialization (app startup).
    private static HashSet<string>? _profiles;

    /// <summary>The character's chosen profile, its own name when none is chosen.</summary>
    public static string Chosen(Dictionary<string, string>? map, CharacterEntry entry, string shown)
        => map is not null && map.TryGetValue(entry.Id, out var chosen) && !string.IsNullOrWhiteSpace(chosen)
            ? chosen : NameOf(entry, shown);

    /// <summary>
    /// Keyed by character id; a blank profile removes the choice, so Chosen falls back to the
    /// character's own name.
    /// </summary>
    public static void Choose(Dictionary<string, string> map, CharacterEntry entry, string profile)
    {
        if (string.IsNullOrWhiteSpace(profile)) map.Remove(entry.Id);
        else map[entry.Id] = profile;
    }

    /// <summary>
    /// Creates the automation profiles once: each from the character's base
    /// profile, locked to that character, only if not there yet. One that fails
    /// is not listed; a later call tries it again.
    /// </summary>
    public static bool EnsureMade(IEnumerable<CharacterEntry> entries)
    {
        var changed = false;
        foreach (var entry in entries.ToList())
        {
            // The new profiles are named from the storage key and created with the nickname, so
            // both must be present.
            if (string.IsNullOrWhiteSpace(entry.StorageKey) || string.IsNullOrWhiteSpace(entry.Nick))
                continue;
            // Copies are made from the character's Default-named profile, or else from its start
            // profile; if neither is in the bank, the character is skipped.
            var basis = NameOf(entry, Default);
            if (!Exists(basis))
                basis = entry.Profile;
            if (!Exists(basis))
                continue;
            var created = false;
            foreach (var kind in Made)
            {
                var name = NameOf(entry, kind);
                if (!Exists(name))
                {
                    // ForgetProfiles makes the next Exists see the new profile. A failed creation
                    // skips this kind, so it stays unlisted and is tried again on a later call.
                    try { BotProfileStore.CreateProfileFrom(basis, name, entry.Nick); ForgetProfiles(); } catch (Exception) { continue; }
                }
                if (!entry.Profiles.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    // While the list is empty, the start profile goes in first so that adding the
                    // new names does not leave it unlisted.
                    if (entry.Profiles.Count == 0 && !string.IsNullOrEmpty(entry.Profile))
                        entry.Profiles.Add(entry.Profile);
                    entry.Profiles.Add(name);
                    created = true;
                }
            }
            // created tracks list changes, so a profile already in the bank but not yet listed
            // still triggers the notification; the config is saved once, after all characters are
            // done.
            if (created)
            {
                changed = true;
                _bots?.NotifyProfilesChanged(entry);
            }
        }
        if (changed)
            _saveConfig?.Invoke();
        return changed;
    }

    /// <summary>
    /// Sets a character's start profile: what it connects with next time.
    /// Known profiles only; saves the config on a change.
    /// </summary>
    public static void SetStartProfile(CharacterEntry entry, string profile)
    {
        // An unknown or unchanged profile returns without saving the config.
        if (!Exists(profile) || string.Equals(entry.Profile, profile, StringComparison.OrdinalIgnoreCase))
            return;
        entry.Profile = profile;
        if (!entry.Profiles.Contains(profile, StringComparer.OrdinalIgnoreCase))
            entry.Profiles.Add(profile);
        _saveConfig?.Invoke();
    }

    // Per character: the profile asked for, when the switch began and when it
    // was last asked.
    private static readonly Dictionary<string, (string Profile, DateTime Since, DateTime Asked)> _switching = [];
    private static readonly TimeSpan SwitchRetry = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan GiveUp = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Whether the character is in its profile: asks for the switch and says
    /// it once while it is in flight. The switch is given up after a while:
    /// if the bot refuses every time, the wait must not last forever, and the
    /// refusal is said.
    /// </summary>
    public static bool InProfile(CharacterEntry entry, string profile, Action<string>? log)
    {
        // True means there is nothing to wait for: no bot manager is configured, or the profile
        // does not exist.
        if (_bots == null || !Exists(profile))
            return true;
        var bot = _bots.Get(entry);
        var current = bot.Status?.Profile;
        if (string.Equals(current, profile, StringComparison.OrdinalIgnoreCase))
        {
            _switching.Remove(entry.Id);
            return true;
        }
        // A switch is asked only once the bot is in game on a connection.
        if (!bot.IsConnected || bot.Status is not { InGame: true })
            return false;
        // Nothing is tracked until the bot is in game, so the two-minute limit starts with the
        // first real request.
        var now = DateTime.UtcNow;
        // A new target, or no tracked one, starts fresh with Asked at its minimum, so the first
        // request goes out on this call.
        if (!_switching.TryGetValue(entry.Id, out var asking) ||
            !string.Equals(asking.Profile, profile, StringComparison.OrdinalIgnoreCase))
            asking = (profile, now, DateTime.MinValue);
        // With steady polling, requests go out at 0, 20, 40, 60, 80 and 100 seconds; the call at
        // 120 seconds gives up, logs the refusal and returns true so the caller stops waiting.
        if (now - asking.Since >= GiveUp)
        {
            _switching.Remove(entry.Id);
            log?.Invoke(Loc.Format("ProfSwitchGaveUp", Shown(entry, profile), Shown(entry, current)));
            return true;
        }
        if (now - asking.Asked >= SwitchRetry)
        {
            asking.Asked = now;
            // Since equals now only on the call that created the entry, so the switching message
            // is logged once per switch.
            if (asking.Since == now)
                log?.Invoke(Loc.Format("ProfSwitching", Shown(entry, profile)));
            // Not awaited: a refusal shows only as the profile not having changed by the next
            // retry.
            _ = SwitchAsync(entry, profile);
        }
        _switching[entry.Id] = asking;
        return false;
    }

    /// <summary>
    /// Asks the bot to switch profile. Remembered as the character's start
    /// on success; a profile held by another client is taken up by a relaunch.
    /// </summary>
    private static async Task SwitchAsync(CharacterEntry entry, string profile)
    {
        var error = await _bots!.SendAsync(entry, "profile.switch", profile);
        if (error == null)
        {
            SetStartProfile(entry, profile);
            return;
        }
        // This error means another client holds the profile, so it becomes the start profile and
        // the bot is relaunched into it; any other error is left to InProfile's next retry.
        if (error == "Err_profile_other_client")
        {
            SetStartProfile(entry, profile);
            await _bots.RelaunchAsync(entry, force: false);
        }
    }

    /// <summary>
    /// A dash stands for an empty profile name.
    /// </summary>
    public static string Shown(CharacterEntry entry, string profile)
        => string.IsNullOrEmpty(profile) ? "—" : BotProfileStore.DisplayName(entry.StorageKey, profile);
}
