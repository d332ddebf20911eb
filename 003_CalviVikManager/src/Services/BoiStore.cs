/*
 * Loads and saves the single BoiFile as indented JSON with enums written as names. Load returns a
 * fresh BoiFile when the file is missing or not valid JSON. Before doing so it copies an invalid
 * file to a .bak, and it fills null nested sections so callers need no null checks. IO errors are
 * not caught here and reach the caller. Save writes to a temp file and then moves it over the real
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalviVik.Manager.Models;

namespace CalviVik.Manager.Services;

/// <summary>
/// Reads and writes Boi.json: the settings and each character's progress in the Battle of
/// Infinity.
/// </summary>
public static class BoiStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string FilePath => Path.Combine(ConfigStore.UserDirectory, "Boi.json");

    public static BoiFile Load()
    {
        if (!File.Exists(FilePath))
        {
            return new BoiFile();
        }

        try
        {
            var file = JsonSerializer.Deserialize<BoiFile>(File.ReadAllText(FilePath), JsonOptions)
                       ?? new BoiFile();
            // A file that stores null for any of these sections gets empty ones instead.
            file.Config ??= new BoiConfig();
            file.Progress ??= new BoiProgress();
            file.Progress.Characters ??= new Dictionary<string, BoiCharacterProgress>();
            file.Progress.Accounts ??= new Dictionary<string, BoiAccountState>();
            file.Config.Training ??= new Dictionary<string, BoiTraining>();
            file.Config.Profiles ??= new Dictionary<string, string>();
            return file;
        }
        catch (JsonException)
        {
            // Keeps the unreadable file, replacing any older .bak, because the next Save
            // overwrites the original with defaults.
            File.Copy(FilePath, FilePath + ".bak", true);
            return new BoiFile();
        }
    }

    public static void Save(BoiFile file)
    {
        Directory.CreateDirectory(ConfigStore.UserDirectory);
        var tmp = FilePath + ".tmp";
        // Writing to the temp file first means a failed write leaves the previous Boi.json
        // untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, JsonOptions));
        File.Move(tmp, FilePath, true);
    }
}
