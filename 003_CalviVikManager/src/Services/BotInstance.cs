/*
 * Holds the mutable state the manager keeps for one character: its process, its connection, its
 * last status and many flags that are set and read elsewhere. The only logic here is three derived
 * checks on whether the instance is running, connected or unresponsive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;

namespace CalviVik.Manager.Services;

/// <summary>
/// A running character. Holds its process, its connection and the last status it reported.
/// </summary>
public sealed class BotInstance
{
    public BotInstance(CharacterEntry entry)
    {
        Entry = entry;
    }

    public CharacterEntry Entry { get; set; }

    public Process Process { get; set; }

    public BotConnection Connection { get; set; }

    public BotStatus Status { get; set; }

    public DateTime LastStatusTime { get; set; }

    public string LastTraceTarget { get; set; }

    public DateTime LastTraceTargetTime { get; set; }

    public bool Watched { get; set; }

    public bool IsStarting { get; set; }

    public bool RestartPending { get; set; }

    public bool HidePending { get; set; }

    public bool SeenOutOfGame { get; set; }

    public string BotProfile { get; set; }

    public DateTime ProfileListHoldUntil { get; set; }

    public bool RelaunchPending { get; set; }

    public bool ForceClient { get; set; }

    public bool IsRunning
    {
        get
        {
            try
            {
                // HasExited throws InvalidOperationException for a Process object with no
                // associated process. That case counts as not running.
                return Process is not null && !Process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// True whenever a connection is assigned; nothing here clears it when the connection ends.
    /// </summary>
    public bool IsConnected => Connection is not null;

    /// <summary>
    /// Compared in UTC, so LastStatusTime has to be stored in UTC. Until it is first set, its
    /// default value makes any connected instance count as unresponsive.
    /// </summary>
    public bool IsUnresponsive =>
        IsConnected && DateTime.UtcNow - LastStatusTime > TimeSpan.FromSeconds(10);

    public Process HungProcess { get; set; }

    public bool ExitRequested { get; set; }

    public bool ExitByUser { get; set; }

    public bool HangKilled { get; set; }

    public DateTime AutomationStopAt { get; set; }

    /// <summary>
    /// The list is created once and the property has no setter, so callers change its contents
    /// rather than replace it.
    /// </summary>
    public List<DateTime> RecentExits { get; } = new();
}
