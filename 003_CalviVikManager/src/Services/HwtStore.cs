/*
 * Reads and writes the HWT config and progress file as indented JSON, with enums stored by name.
 * Load fills every null collection it checks and pads FloorScripts to three. A file that fails to
 * parse is copied to .bak, and defaults are returned. Save writes a temporary file and then moves
 * it over the target, so an interrupted write leaves the old file intact.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalviVik.Manager.Models;

namespace CalviVik.Manager.Services;

public static class HwtStore
{
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    public static string FilePath => Path.Combine(ConfigStore.UserDirectory, "Hwt.json");

    public static HwtFile Load()
    {
        // A missing file returns a plain new HwtFile, which skips the null fill-ins and padding
        // below.
        if (!File.Exists(FilePath))
            return new HwtFile();
        try
        {
            var file = JsonSerializer.Deserialize<HwtFile>(File.ReadAllText(FilePath), JsonOptions) ?? new HwtFile();
            file.Config ??= new HwtConfig();
            file.Progress ??= new HwtProgress();
            file.Progress.Used ??= new();
            file.Config.CharacterIds ??= new();
            file.Config.Floors ??= new();
            file.Config.Flowers ??= new();
            file.Config.FloorScripts ??= new();
            file.Config.Profiles ??= new();
            file.Config.TrainingProfiles ??= new();
            // Pads the list to three slots. One saved script becomes that script plus two empty
            // strings, and longer lists are kept as they are.
            while (file.Config.FloorScripts.Count < 3)
                file.Config.FloorScripts.Add(string.Empty);
            return file;
        }
        catch (JsonException)
        {
            File.Copy(FilePath, FilePath + ".bak", overwrite: true);
            return new HwtFile();
        }
    }

    public static void Save(HwtFile file)
    {
        Directory.CreateDirectory(ConfigStore.UserDirectory);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, JsonOptions));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
