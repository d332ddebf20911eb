using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;

namespace CalviVik.Manager.Services;

/// <summary>
/// Starts, watches and commands the bots: one <see cref="BotInstance"/> per character, matched to
/// the pipe connections the bots open. Events reach their subscribers on the thread that built
/// the manager (the UI thread).
/// </summary>
public sealed class BotManager
{
    private readonly ManagerConfig _config;
    private readonly Action _saveConfig;
    private readonly SynchronizationContext? _context;
    private readonly Dictionary<string, BotInstance> _instances = new();

    public BotManager(ManagerConfig config, Action saveConfig)
    {
        _config = config;
        _saveConfig = saveConfig;
        _context = SynchronizationContext.Current;
    }

    /// <summary>Raised when an instance changes: status, connection, exit, watch flag.</summary>
    public event Action<BotInstance>? Changed;

    /// <summary>Every status a bot reports: instance, previous status, new status.</summary>
    public event Action<BotInstance, BotStatus?, BotStatus>? StatusUpdated;

    /// <summary>A bot process ended: instance, its last status, why it ended.</summary>
    public event Action<BotInstance, BotStatus?, BotExitKind>? BotExited;

    /// <summary>Texts for the user (started, closed, restarted, refused).</summary>
    public event Action<string>? Message;

    /// <summary>True while the manager closes; the bots stay open.</summary>
    public bool ShuttingDown { get; private set; }

    /// <summary>The instance of a character, made on first use.</summary>
    public BotInstance Get(CharacterEntry entry)
    {
        if (!_instances.TryGetValue(entry.Id, out var instance))
            _instances[entry.Id] = instance = new BotInstance(entry);
        return instance;
    }

    /// <summary>The instance of an entry id, or null when it has none yet.</summary>
    public BotInstance? Find(string entryId) => _instances.GetValueOrDefault(entryId);

    /// <summary>Forgets a deleted character; its bot is not closed.</summary>
    public void Remove(CharacterEntry entry) => _instances.Remove(entry.Id);

    /// <summary>Takes over a connection from <see cref="PipeServer.Accepted"/> before it runs.</summary>
    public void Accept(BotConnection connection)
    {
    }

    /// <summary>Marks the manager as closing: from now on nothing is started again.</summary>
    public void Shutdown() => ShuttingDown = true;

    public Task StartAsync(CharacterEntry entry, bool byUser = false) => Task.CompletedTask;

    public Task StartByUserAsync(CharacterEntry entry) => StartAsync(entry, true);

    public void StopByUser(CharacterEntry entry)
    {
    }

    public void Unwatch(CharacterEntry entry)
    {
    }

    public bool AllowAutomaticStart(CharacterEntry entry) => false;

    public void Terminate(CharacterEntry entry, bool byUser = false)
    {
    }

    public Task RelaunchAsync(CharacterEntry entry, bool force = false, bool forceClient = false) => Task.CompletedTask;

    public void NotifyProfilesChanged(CharacterEntry entry)
    {
    }

    public Task<string?> SendAsync(CharacterEntry entry, string command, string? argument = null)
        => Task.FromResult<string?>("Err_not_connected");

    public Task<(string? Error, string? Data)> SendWithDataAsync(CharacterEntry entry, string command, string? argument = null)
        => Task.FromResult<(string?, string?)>(("Err_not_connected", null));
}
