/*
 * Holds characters that are waiting to reach a training profile. On each Tick it starts a
 * character's bot once it is in that profile, leaves the profile to the next launch if the bot is
 * down, or drops the character after five minutes. Tick is meant to be called repeatedly; Add and
 * Remove change the list between ticks.
 */
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;

namespace CalviVik.Manager.Services;

/// <summary>
/// Characters put to training in another profile: they travel there first,
/// and wait here until they are in it; then the bot is started.
/// </summary>
public sealed class PendingTraining
{
    /// Forgotten when never arrived: kept forever, the character would get
    /// the feature back whenever it happens to sit in that profile.
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keyed by character id, so adding a character again replaces its target and restarts its five
    /// minutes.
    /// </summary>
    private readonly Dictionary<string, (CharacterEntry Entry, string Profile, DateTime Since)> _pending = [];

    public bool Any => _pending.Count > 0;

    public void Add(CharacterEntry entry, string profile) => _pending[entry.Id] = (entry, profile, DateTime.UtcNow);
    public void Remove(CharacterEntry entry) => _pending.Remove(entry.Id);

    /// <summary>
    /// Checks the waiting once and starts the bot for those who arrived.
    /// </summary>
    public void Tick(BotManager bots, Action<CharacterEntry, string> log)
    {
        // A copy is walked so that entries can be removed inside the loop.
        foreach (var (id, (entry, profile, since)) in _pending.ToList())
        {
            var bot = bots.Get(entry);

            // The bot is down: it starts in the profile next time.
            if (!bot.IsRunning && !bot.IsStarting)
            {
                AutomationProfiles.SetStartProfile(entry, profile);
                _pending.Remove(id);
                continue;
            }

            if (DateTime.UtcNow - since >= Limit)
            {
                _pending.Remove(id);
                continue;
            }

            // InProfile also returns true once it gives up on the switch or finds no such profile,
            // so the bot is started in those cases as well.
            if (bot.IsConnected && bot.Status is { InGame: true } &&
                AutomationProfiles.InProfile(entry, profile, text => log(entry, text)))
            {
                // Not awaited; the character leaves the list at once, whatever the reply.
                _ = bots.SendAsync(entry, "bot.start");
                log(entry, Loc.Format("ProfTraining", AutomationProfiles.Shown(entry, profile)));
                _pending.Remove(id);
            }
        }
    }
}
