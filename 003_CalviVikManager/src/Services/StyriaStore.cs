using System.Text.Json;
using System.Text.Json.Serialization;
using CalviVik.Manager.Models;

namespace CalviVik.Manager.Services;

/// <summary>
/// Styria config and progress, kept in their own file Styria.json.
/// </summary>
public static class StyriaStore
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    WriteIndented = true,
    Converters = { new JsonStringEnumConverter() }
  };

  public static string FilePath => Path.Combine(ConfigStore.UserDirectory, "Styria.json");

  /// <summary>No file yet: an empty record is returned, as no config has been made.</summary>
  public static StyriaFile Load()
  {
    if (!File.Exists(FilePath))
    {
      return new StyriaFile();
    }

    try
    {
      var file = JsonSerializer.Deserialize<StyriaFile>(File.ReadAllText(FilePath), JsonOptions) ?? new StyriaFile();
      // Missing or null sections in the JSON are filled in, so callers never get a null collection
      // from these fields.
      file.Config ??= new StyriaConfig();
      file.Progress ??= new StyriaProgress();
      file.Config.CharacterIds ??= [];
      file.Config.Days ??= [];
      file.Config.Profiles ??= [];
      file.Config.TrainingProfiles ??= [];
      file.Progress.Characters ??= [];
      file.Progress.SwitchedOut ??= [];
      file.Progress.JobSuits ??= [];
      return file;
    }
    catch (JsonException)
    {
      // Written in some other form: copied to a backup, or the progress would be lost silently.
      File.Copy(FilePath, FilePath + ".bak", overwrite: true);
      // The .bak copy is overwritten each time, and the next Save replaces the unreadable file.
      return new StyriaFile();
    }
  }

  public static void Save(StyriaFile file)
  {
    Directory.CreateDirectory(ConfigStore.UserDirectory);
    // Temp file then move: a failed write leaves the previous Styria.json in place.
    var tempPath = FilePath + ".tmp";
    File.WriteAllText(tempPath, JsonSerializer.Serialize(file, JsonOptions));
    File.Move(tempPath, FilePath, overwrite: true);
  }
}
