/*
 * Exercises the manager's on-disk stores against the real User, Profiles and Backups folders under
 * AppContext.BaseDirectory. It covers BotProfileStore for accounts and profile settings,
 * ConfigStore for the manager configuration, PhBotBackup for export and import, and the two
 * migrations that move legacy layouts. Each test gets a fresh instance whose constructor wipes
 * those folders and waits until no OneBot process runs, so nothing carries over from one test into
 * the next. LegacyBob builds the same legacy character for the three tests that need one.
 */
using System.Diagnostics;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;
using RSBot.Core;

// The migration tests wait while a process named OneBot runs, and the host tests start OneBot
// beside the same User folder: the collections take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

/// <summary>
/// The manager keeps its files next to the program (User, Profiles, Backups under
/// AppContext.BaseDirectory), so every test that touches them runs in this one collection.
/// </summary>
[CollectionDefinition(Name)]
public class ManagerFiles
{
    /// <summary>
    /// Both the CollectionDefinition here and the Collection attribute on the test classes use this
    /// name, so it must match exactly for the classes to share the collection.
    /// </summary>
    public const string Name = "Manager files";

    /// <summary>Starts from an empty User, Profiles and Backups folder.</summary>
    public static void Clear()
    {
        // The delete is recursive, so anything an earlier test left behind is removed. A folder
        // that is missing is skipped, because Directory.Delete would throw
        // DirectoryNotFoundException on it.
        foreach (var name in new[] { "User", "Profiles", "Backups" })
        {
            var path = Path.Combine(AppContext.BaseDirectory, name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
    }
}

[Collection(ManagerFiles.Name)]
public class ManagerStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for every fact, so this clearing and waiting runs before each
    /// test, not once per class.
    /// </summary>
    public ManagerStoreTests()
    {
        ManagerFiles.Clear();
        // The migrations refuse while a process named OneBot runs anywhere on the machine, such as
        // a bot of a test run beside this one: the test starts once none is left.
        var end = DateTime.UtcNow.AddSeconds(20);
        // The loop polls every 100 ms and gives up after 20 seconds. If a bot is still open after
        // that, the test runs anyway, and a migration test would then see the refusal instead of
        // its expected result.
        while (Process.GetProcessesByName("OneBot").Length > 0 && DateTime.UtcNow < end)
            Thread.Sleep(100);
    }

    /// <summary>
    /// Builds a character whose key already has the game/server/nick form that ProfileMigration
    /// produces, with its profile beneath that key.
    /// </summary>
    private static CharacterEntry Ann() => new()
    {
        Nick = "Ann", Server = "Nemrut", Username = "ann1", ClientType = "Turkey", Group = "Farm",
        Key = "TRSRO/Nemrut/Ann", Profile = "TRSRO/Nemrut/Ann/Default",
    };

    [Fact]
    public void ASavedCharacterReadsBackWithItsAccount()
    {
        var entry = Ann();
        // One call writes both the account (passwords, server, selected character) and the profile
        // settings. The assertions below read each half back separately.
        BotProfileStore.SaveCharacter(entry, new ProfileSettings { ClientType = "Turkey", SilkroadDirectory = @"C:\Game", GatewayIndex = 2, HideClient = true }, "secret", "1234");

        // The null-forgiving operator turns a missing account into a NullReferenceException on the
        // next line, so the test fails right there.
        var account = BotProfileStore.FindAccount(entry.Profile, entry.Username, entry.StorageKey)!;
        Assert.Equal(("secret", "1234", "Nemrut", "Ann"), (account.Password, account.SecondaryPassword, account.Servername, account.SelectedCharacter));
        Assert.Equal(["Ann"], account.Characters!);
        var settings = BotProfileStore.ReadProfileSettings(entry.Profile, entry.StorageKey);
        Assert.Equal((@"C:\Game", 2, true), (settings.SilkroadDirectory, settings.GatewayIndex, settings.HideClient));
        Assert.Contains(entry.Profile, BotProfileStore.GetProfiles());

        // Saving again without a password keeps the stored one.
        BotProfileStore.SaveCharacter(entry, settings, "", "");
        // The username passed here is null, so the account can only be found through the character
        // name given as the fourth argument.
        Assert.Equal("secret", BotProfileStore.FindAccount(entry.Profile, null!, entry.StorageKey, "Ann")!.Password);
    }

    [Fact]
    public void AFirstSaveTakesTheAccountsOfTheProfilesLegacyFileAlong()
    {
        var entry = Ann();
        // This autologin.data sits in the profile's own directory, not in the character directory.
        // The two SaveAccount calls below are made while only this file exists.
        var legacy = Path.Combine(BotProfileStore.ProfileDirectory(entry.Profile), "autologin.data");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllBytes(legacy, []);
        BotProfileStore.SaveAccount(entry, "secret", "");
        BotProfileStore.SaveAccount(new CharacterEntry { Nick = "Cy", Username = "cy1", Key = entry.Key, Profile = entry.Profile }, "other", "");

        // Empty passwords keep the stored ones, so the passwords asserted below can only come from
        // the accounts carried over by this first save.
        BotProfileStore.SaveCharacter(entry, new ProfileSettings { ClientType = "Turkey" }, "", "");

        Assert.True(File.Exists(BotProfileStore.LoginFile(entry.StorageKey)));
        Assert.Equal("secret", BotProfileStore.FindAccount(entry.Profile, "ann1", entry.StorageKey)!.Password);
        // Cy has a different username under the same key and is carried over too, so all the
        // accounts move, not only the one being saved.
        Assert.Equal("other", BotProfileStore.FindAccount(entry.Profile, "cy1", entry.StorageKey)!.Password);
    }

    [Fact]
    public void AnUnreadableAccountsFileGivesNoAccount()
    {
        var entry = Ann();
        BotProfileStore.SaveCharacter(entry, new ProfileSettings { ClientType = "Turkey" }, "secret", "");
        var directory = BotProfileStore.CharacterDirectory(entry.StorageKey);
        // Overwrites the character's accounts file with the sixteen bytes 1 to 16, content the
        // store cannot read back.
        File.WriteAllBytes(Path.Combine(directory, "autologin.data"), Enumerable.Range(1, 16).Select(i => (byte)i).ToArray());

        // Both readers answer the unreadable file with no account rather than throwing.
        Assert.Null(BotProfileStore.FindAccount(entry.Profile, entry.Username, entry.StorageKey));
        Assert.Empty(BotProfileStore.ReadCharacterAccounts(directory));
    }

    [Fact]
    public void ConfigSavesLoadsAndRecoversABrokenFile()
    {
        // The constructor emptied the User folder, so no config file exists yet and the load
        // reports no recovery.
        var config = ConfigStore.Load(out var recovered);
        Assert.False(recovered);
        config.Groups.Add("Farm");
        config.Characters.Add(new CharacterEntry { Nick = "Ann", LaunchMode = LaunchMode.Clientless });
        ConfigStore.Save(config);

        var loaded = ConfigStore.Load(out recovered);
        Assert.False(recovered);
        Assert.Equal(["Farm"], loaded.Groups);
        Assert.Equal((config.Characters[0].Id, LaunchMode.Clientless), (loaded.Characters[0].Id, loaded.Characters[0].LaunchMode));
        // The upper-case name NEMRUT resolves to TRSRO even though this test never added a
        // ServerGames entry.
        Assert.Equal("TRSRO", loaded.GameOf("NEMRUT"));

        // Writes a truncated JSON array so that the next Load cannot parse the file. It must then
        // return an empty config, set recovered, and keep the broken text in FilePath plus ".bak".
        File.WriteAllText(ConfigStore.FilePath, "{ \"Groups\": [");
        var fresh = ConfigStore.Load(out recovered);
        Assert.True(recovered);
        Assert.Empty(fresh.Characters);
        Assert.Equal("{ \"Groups\": [", File.ReadAllText(ConfigStore.FilePath + ".bak"));
    }

    [Fact]
    public void AnExportReadsBackWithTheManagersOwnValues()
    {
        var entry = Ann();
        entry.LaunchMode = LaunchMode.Clientless;
        entry.GoClientless = true;
        entry.GoClientlessDelay = 30;
        entry.LimitRestarts = true;
        BotProfileStore.SaveCharacter(entry, new ProfileSettings { ClientType = "Turkey", SilkroadDirectory = @"C:\Game", Pk2Key = "123", GatewayIndex = 1, StartBot = true }, "secret", "1234");
        var config = new ManagerConfig { Groups = ["Farm"], Characters = [entry] };
        // accounts.json lies in the User folder, which the constructor wipes, so the file never
        // outlives the test.
        var file = Path.Combine(ConfigStore.UserDirectory, "accounts.json");
        // Passwords go into the text only because withPasswords is true. The notes must come back
        // empty for this entry.
        File.WriteAllText(file, PhBotBackup.Write(config, withPasswords: true, out var notes));
        Assert.Empty(notes);

        var result = PhBotBackup.Read(file);
        Assert.Empty(result.Errors);
        var back = Assert.Single(result.Characters);
        // The importer keys the character by its game, server and nick before taking its values.
        back.Entry.Key = ProfilePaths.CharacterKey(back.Game, back.Entry.Server, back.Entry.Nick);
        // The manager-specific values asserted below (launch mode, clientless switch and delay,
        // restart limit, profile) come back only through this call, which is why the key is set
        // first.
        PhBotBackup.ApplyCalviVikValues(back);

        Assert.Equal(("Ann", "Nemrut", "ann1", "Farm", "Turkey"), (back.Entry.Nick, back.Entry.Server, back.Entry.Username, back.Group, back.Entry.ClientType));
        Assert.Equal(("secret", "1234"), (back.Password, back.SecondaryPassword));
        Assert.Equal((LaunchMode.Clientless, true, 30, true), (back.Entry.LaunchMode, back.Entry.GoClientless, back.Entry.GoClientlessDelay, back.Entry.LimitRestarts));
        Assert.Equal((entry.Profile, @"C:\Game", "123", 1, true), (back.Entry.Profile, back.Settings.SilkroadDirectory, back.Settings.Pk2Key, back.Settings.GatewayIndex, back.Settings.StartBot));
        // Written again without passwords, the export text must not contain the password anywhere.
        Assert.DoesNotContain("secret", PhBotBackup.Write(config, withPasswords: false, out _));
    }

    [Fact]
    public void AnImportTakesValidCharactersAndReportsTheRest()
    {
        // A new temp folder, outside the manager's folders, holds the import file, so the
        // constructor's wipe does not matter here.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "accounts.json");
        // Only Ann is valid. Twice repeats her nick once it is trimmed and lower-cased, NoUser has
        // no username, Pipe has a '|' (the separator of the RSBot.Profiles list) in its nick, and
        // Unknown names an unknown locale: these are the four errors counted below. Extra,
        // Options.Colour and the top-level Other key end up in Ignored.
        File.WriteAllText(file, """
            { "Accounts": { "G1": {
                "Ann": { "Character": "Ann", "Server": "Nemrut", "Username": "ann1", "Password": "p", "Locale": "TRSRO", "Extra": 1,
                         "Options": { "Start Client": false, "Start Trace": true, "Trace Name": "", "Clientless Delay": -5,
                                      "Bind IP": true, "Bind IP Address": "nowhere", "Colour": 1 } },
                "Twice": { "Character": " ann ", "Server": "Nemrut", "Username": "x", "Locale": "TRSRO" },
                "NoUser": { "Character": "Bob", "Server": "Nemrut", "Locale": "TRSRO" },
                "Pipe": { "Character": "C|d", "Server": "Nemrut", "Username": "u", "Locale": "TRSRO" },
                "Unknown": { "Character": "Dan", "Server": "S", "Username": "u", "Locale": "Nowhere" } } },
              "Other": {} }
            """);

        var result = PhBotBackup.Read(file);
        var ann = Assert.Single(result.Characters);
        // Start Client false yields Clientless, and the delay of -5 comes back as 0. The empty
        // trace name leaves tracing off although Start Trace is true, and the bind address
        // "nowhere" becomes 0.0.0.0.
        Assert.Equal(("Ann", "G1", "p", LaunchMode.Clientless, false, 0, "0.0.0.0"),
            (ann.Entry.Nick, ann.Group, ann.Password, ann.Entry.LaunchMode, ann.Entry.TraceOnLogin, ann.Entry.GoClientlessDelay, ann.Settings.BindIp));
        Assert.Equal(4, result.Errors.Count);
        Assert.Equal(["Extra", "Manager: Other", "Options.Colour"], result.Ignored);

        // Truncated JSON, an array and a bare number must each give exactly one error and no
        // characters.
        foreach (var text in new[] { "{ \"Accounts\": ", "[]", "1" })
        {
            File.WriteAllText(file, text);
            result = PhBotBackup.Read(file);
            Assert.Single(result.Errors);
            Assert.Empty(result.Characters);
        }
    }

    [Fact]
    public void StorageMigrationMovesACharacterFolderAndItsProfilesUnderNickAndServer()
    {
        // Legacy layout: no key, a profile named nick dot group, and the account saved under that
        // layout.
        var entry = new CharacterEntry { Nick = "Ann", Server = "Nemrut", Username = "ann1", Profile = "Ann.Farm", Profiles = ["Ann.Farm"] };
        BotProfileStore.SaveAccount(entry, "secret", "");
        BotProfileStore.WriteConfig(BotProfileStore.ProfileFile("Ann.Farm"), new() { ["RSBot.GatewayIndex"] = "1" });
        BotProfileStore.SetProfileList(["Default", "Ann.Farm"], "Ann.Farm");

        // The first note counts the characters moved, here one.
        var notes = StorageMigration.Run(new ManagerConfig { Characters = [entry] })!;

        Assert.Equal(Loc.Format("MigDone", 1), notes[0]);
        // Run rewrites the entry itself. Nick@Server becomes the key and replaces the nick at the
        // front of the profile name.
        Assert.Equal(("Ann@Nemrut", "Ann@Nemrut.Farm"), (entry.Key, entry.Profile));
        // Default belongs to no character, so it keeps its name and its place in the list, and the
        // renamed profile stays where it was.
        Assert.Equal(["Default", "Ann@Nemrut.Farm"], BotProfileStore.GetProfiles());
        Assert.Equal("Ann@Nemrut.Farm", BotProfileStore.GetSelectedProfile());
        Assert.Equal("1", BotProfileStore.ReadConfig(BotProfileStore.ProfileFile("Ann@Nemrut.Farm"))["RSBot.GatewayIndex"]);
        Assert.Equal("secret", Assert.Single(BotProfileStore.ReadCharacterAccounts(BotProfileStore.CharacterDirectory("Ann@Nemrut"))).Password);
        // Before moving anything, the run copies the old Characters/Ann folder into exactly one
        // new folder under Backups.
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(AppContext.BaseDirectory, "Backups")));
        Assert.True(File.Exists(Path.Combine(backup, "Characters", "Ann", "autologin.data")));
    }

    /// <summary>
    /// Builds a legacy character: an account, a profile config with a gateway index, a player file
    /// Bob.rs in the profile folder, and the profile list with Bob.Farm selected. ServerGames maps
    /// Nemrut to TRSRO, which gives the TRSRO/Nemrut part of the new key.
    /// </summary>
    private static (ManagerConfig Config, CharacterEntry Entry) LegacyBob()
    {
        var entry = new CharacterEntry { Nick = "Bob", Server = "Nemrut", Username = "bob1", Profile = "Bob.Farm", Profiles = ["Bob.Farm"] };
        var config = new ManagerConfig { Characters = [entry] };
        config.ServerGames["Nemrut"] = "TRSRO";
        BotProfileStore.SaveAccount(entry, "secret", "");
        BotProfileStore.WriteConfig(BotProfileStore.ProfileFile("Bob.Farm"), new() { ["RSBot.GatewayIndex"] = "1" });
        Directory.CreateDirectory(BotProfileStore.ProfileDirectory("Bob.Farm"));
        File.WriteAllText(Path.Combine(BotProfileStore.ProfileDirectory("Bob.Farm"), "Bob.rs"), "player");
        BotProfileStore.SetProfileList(["Default", "Bob.Farm"], "Bob.Farm");
        return (config, entry);
    }

    [Fact]
    public void ProfileMigrationCopiesALegacyCharacterIntoTheProfileTreeOnce()
    {
        var (config, entry) = LegacyBob();
        // A profile already in the structured layout stays listed where it was.
        BotProfileStore.WriteConfig(BotProfileStore.ProfileFile("TRSRO/Nemrut/Cy/Farm"), new());
        BotProfileStore.SetProfileList(["Default", "TRSRO/Nemrut/Cy/Farm", "Bob.Farm"], "Bob.Farm");

        var outcome = ProfileMigration.Run(config)!;

        Assert.Equal(Loc.Format("PmDone", 1, 1, 3), outcome[0]);
        Assert.Equal(("TRSRO/Nemrut/Bob", "TRSRO/Nemrut/Bob/Farm"), (entry.Key, entry.Profile));
        Assert.Equal("TRSRO/Nemrut/Bob/Farm", BotProfileStore.GetSelectedProfile());
        // The raw Profiles.rs value shows the whole list joined by '|'. Bob's profile is renamed
        // in place after Cy's, and Cy's is not touched.
        Assert.Equal("Default|TRSRO/Nemrut/Cy/Farm|TRSRO/Nemrut/Bob/Farm",
            BotProfileStore.ReadConfig(Path.Combine(ConfigStore.UserDirectory, "Profiles.rs"))["RSBot.Profiles"]);
        Assert.Equal(1, BotProfileStore.ReadProfileSettings(entry.Profile).GatewayIndex);
        // The player file is copied from the legacy profile folder to the path ProfilePaths gives
        // for the new profile and the nick.
        Assert.Equal("player", File.ReadAllText(ProfilePaths.PlayerFile(entry.Profile, "Bob")));
        Assert.Equal("secret", BotProfileStore.FindAccount(entry.Profile, "bob1", entry.StorageKey)!.Password);
        // A second run finds nothing legacy left and returns null, so the copy happens only once.
        Assert.Null(ProfileMigration.Run(config));
    }

    [Fact]
    public void ProfileMigrationTouchesNothingWhenATargetFileExists()
    {
        var (config, entry) = LegacyBob();
        // Puts a file with other content where the migration would write Bob's accounts.
        var taken = Path.Combine(ProfilePaths.CharacterDirectory("TRSRO/Nemrut/Bob"), "autologin.data");
        Directory.CreateDirectory(Path.GetDirectoryName(taken)!);
        File.WriteAllText(taken, "other");

        var outcome = ProfileMigration.Run(config)!;

        // One conflict leaves the whole character unmigrated: no settings file appears at the
        // target, and the existing file keeps its content.
        Assert.Equal([Loc.Format("PmTaken", taken)], outcome);
        Assert.Equal(("", "Bob.Farm"), (entry.Key, entry.Profile));
        Assert.False(File.Exists(ProfilePaths.SettingsFile("TRSRO/Nemrut/Bob/Farm")));
        Assert.Equal("other", File.ReadAllText(taken));
    }

    [Fact]
    public void MigrationsWaitWhileABotIsOpen()
    {
        var (config, entry) = LegacyBob();
        // A process under the bot's name stands for an open bot.
        var bot = Path.Combine(Directory.CreateTempSubdirectory().FullName, "OneBot");
        // Needs a Unix /bin/sleep. Copied under the name OneBot, it is found by
        // Process.GetProcessesByName("OneBot") like an open bot, and the argument 30 keeps it
        // alive for 30 seconds, longer than both runs take.
        File.Copy("/bin/sleep", bot);
        using var process = Process.Start(bot, "30");
        try
        {
            Assert.Equal([Loc.Get("MigBotsOpen")], StorageMigration.Run(config));
            Assert.Equal([Loc.Get("PmBotsOpen")], ProfileMigration.Run(config));
            // Both migrations refuse before changing anything, so the entry keeps its legacy key
            // and profile.
            Assert.Equal(("", "Bob.Farm"), (entry.Key, entry.Profile));
        }
        finally
        {
            // Killing the process here lets the next test's constructor find no OneBot and start
            // without waiting out its 20 seconds.
            process!.Kill();
            process.WaitForExit();
        }
    }
}
