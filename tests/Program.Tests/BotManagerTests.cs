using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;
using CalviVik.Manager.Services;

namespace Program.Tests;

/// <summary>
/// On Linux a pipe is a socket file in the temp folder, one path per pipe name for the whole
/// machine: this run takes a temp folder of its own, so that test runs side by side (or a manager
/// in use) do not take each other's bots. The bots the tests start inherit it.
/// </summary>
internal static class OwnTempFolder
{
    [ModuleInitializer]
    internal static void Take()
    {
        var folder = Directory.CreateTempSubdirectory("Program.Tests.").FullName;
        Environment.SetEnvironmentVariable("TMPDIR", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        };
    }
}

/// <summary>
/// BotManager as the main window runs it: connections handed over as PipeServer.Accepted does,
/// the bot's side played over the pipe the bot dials.
/// </summary>
[Collection("Host")]
public sealed class BotManagerTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private readonly ManagerConfig _config = new()
    {
        Characters =
        {
            new CharacterEntry { Nick = "Ann", Profile = "Alpha" },
            new CharacterEntry { Nick = "Bob", Profile = "Beta" },
        },
    };

    private readonly BotManager _bots;

    /// <summary>Stands for a bot left running while the manager was closed: the hello names it.</summary>
    private readonly Process _leftRunning = Process.Start("sleep", "60");

    public BotManagerTests()
    {
        _bots = new BotManager(_config, () => { });
        // The main window makes the instance of every character for its rows; made before any bot
        // connects, the manager's handlers only look them up.
        foreach (var entry in _config.Characters)
            _bots.Get(entry);
    }

    /// <summary>No bot outlives its test: each is unwatched first, so that its exit starts nothing.</summary>
    public void Dispose()
    {
        foreach (var entry in _config.Characters)
        {
            _bots.Unwatch(entry);
            if (_bots.Get(entry).IsRunning)
                Stop(_bots.Get(entry).Process);
        }

        Stop(_leftRunning);
    }

    private static void Stop(Process process)
    {
        process.Kill(entireProcessTree: true);
        process.WaitForExit();
    }

    private CharacterEntry Ann => _config.Characters[0];
    private CharacterEntry Bob => _config.Characters[1];

    /// <summary>Connects a bot and sends its hello; the manager's end is handed to BotManager.</summary>
    private async Task<(MessageChannel Bot, BotConnection Connection)> ConnectAsync(
        string profile, string character, int processId = 0)
    {
        var server = Server();
        var client = new NamedPipeClientStream(".", "OneBot.Manager.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000));
        var connection = new BotConnection(server);
        _bots.Accept(connection);
        _ = connection.RunAsync();
        var bot = new MessageChannel(client);
        await bot.WriteAsync(new ManagerMessage
        {
            Type = "hello", ProcessId = processId == 0 ? _leftRunning.Id : processId,
            Profile = profile, Character = character,
        }, CancellationToken.None);
        return (bot, connection);
    }

    /// <summary>The manager's end of the pipe, made as PipeServer makes it (ACLs aside).</summary>
    private static NamedPipeServerStream Server() => new("OneBot.Manager.v1", PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task Until(Func<bool> done)
    {
        var end = DateTime.UtcNow + Wait;
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task HelloIsMatchedToTheEntryOfItsProfileAndCharacter()
    {
        var (bot, connection) = await ConnectAsync("beta", "Bob");
        using var _ = bot;
        using var __ = connection;

        await Until(() => _bots.Get(Bob).IsConnected);
        Assert.False(_bots.Get(Ann).IsConnected);
        Assert.Equal(_leftRunning.Id, _bots.Get(Bob).Process.Id);
        Assert.True(_bots.Get(Bob).Watched);
    }

    [Fact]
    public async Task StatusReachesTheInstanceButTheGoodbyeOnlyUnwatches()
    {
        var updates = new List<(BotInstance Instance, BotStatus? Previous, BotStatus Current)>();
        _bots.StatusUpdated += (i, p, c) => { lock (updates) updates.Add((i, p, c)); };
        var (bot, connection) = await ConnectAsync("Beta", "Bob");
        using var _ = bot;
        using var __ = connection;
        await Until(() => _bots.Get(Bob).IsConnected);

        await bot.WriteAsync(new ManagerMessage { Type = "status", Status = new BotStatus { InGame = true, Location = "Jangan" } }, CancellationToken.None);
        await Until(() => updates.Count == 1);
        var bob = _bots.Get(Bob);
        Assert.Same(bob, updates[0].Instance);
        Assert.Null(updates[0].Previous);
        Assert.Same(updates[0].Current, bob.Status);
        Assert.Equal("Jangan", bob.Status.Location);
        Assert.False(bob.IsUnresponsive);

        await bot.WriteAsync(new ManagerMessage { Type = "status", Status = new BotStatus { Closing = true, StayClosed = true } }, CancellationToken.None);
        await Until(() => !bob.Watched);
        Assert.Single(updates);
        Assert.Equal("Jangan", bob.Status.Location);
    }

    [Fact]
    public async Task RawErrorOfTheBotComesBackAsItsLocKey()
    {
        var (bot, connection) = await ConnectAsync("Beta", "Bob");
        using var _ = bot;
        using var __ = connection;
        await Until(() => _bots.Get(Bob).IsConnected);

        var answered = Task.Run(async () =>
        {
            var command = await bot.ReadAsync(CancellationToken.None);
            await bot.WriteAsync(new ManagerMessage
            {
                Type = "result", CommandId = command!.CommandId, Command = command.Command, Error = "not_in_game",
            }, CancellationToken.None);
        });
        Assert.Equal("Err_not_in_game", await _bots.SendAsync(Bob, "bot.start"));
        await answered;
    }

    /// <summary>
    /// The bot is the program in the manager's folder; a script under its name stands in for it
    /// here, and is removed when the test ends.
    /// </summary>
    private static IDisposable BotProgram(string script)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "OneBot.exe");
        File.WriteAllText(exe, "#!/bin/sh\n" + script + "\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new Removal(exe);
    }

    private sealed record Removal(string File) : IDisposable
    {
        public void Dispose() => System.IO.File.Delete(File);
    }

    [Fact]
    public async Task TheHostProgramStartedForAnEntrySaysHelloOverThePipeAndIsMatchedToIt()
    {
        // The host stand-in is built beside the tests; the manager starts it under its Windows name.
        var exe = Path.Combine(AppContext.BaseDirectory, "OneBot.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "OneBot"), exe, overwrite: true);
        using var program = new Removal(exe);
        using var server = Server();
        await _bots.StartAsync(Bob);
        var bob = _bots.Get(Bob);
        using var timeout = new CancellationTokenSource(Wait);
        await server.WaitForConnectionAsync(timeout.Token);
        // The manager disposes the connection once the bot is gone.
        var connection = new BotConnection(server);
        var goodbye = false;
        connection.StatusReceived += (_, status) => goodbye |= status.Closing;
        _bots.Accept(connection);
        _ = connection.RunAsync();

        await Until(() => bob.IsConnected);
        Assert.Same(connection, bob.Connection);
        Assert.Equal(bob.Process.Id, connection.ProcessId);
        Assert.Equal(("Beta", "Bob"), (connection.Profile, connection.Character));

        // Closed as a user closes it, the bot ends normally and says goodbye first.
        Process.Start("kill", ["-TERM", bob.Process.Id.ToString()]).WaitForExit();
        await Until(() => goodbye);
        await bob.Process.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, bob.Process.ExitCode);
    }

    [Fact]
    public async Task HelloOfAStartedBotIsMatchedByItsProcessBeforeItsProfile()
    {
        using var program = BotProgram("exec sleep 30");
        await _bots.StartAsync(Ann);
        var ann = _bots.Get(Ann);
        Assert.True(ann.IsRunning);
        var (bot, connection) = await ConnectAsync("Switched", "Ann", ann.Process.Id);
        using var _ = bot;
        using var __ = connection;
        await Until(() => ann.IsConnected);
        Assert.Equal("Switched", ann.BotProfile);
    }

    [Fact]
    public async Task CrashingWatchedBotIsStartedAgainUntilTheFourthExitWithinTwoMinutes()
    {
        using var program = BotProgram("exit 1");
        var gamma = new CharacterEntry { Nick = "Cem", Profile = "Gamma", LimitRestarts = true };
        _config.Characters.Add(gamma);
        var exits = new List<BotExitKind>();
        var messages = new List<string>();
        _bots.BotExited += (_, _, kind) => { lock (exits) exits.Add(kind); };
        _bots.Message += text => { lock (messages) messages.Add(text); };

        await _bots.StartAsync(gamma);
        await Until(() => exits.Count == 4);
        var instance = _bots.Get(gamma);
        await Until(() => !instance.Watched);
        // The restart that would follow a fourth exit comes after two seconds.
        await Task.Delay(3000);

        Assert.Equal(4, exits.Count);
        Assert.All(exits, kind => Assert.Equal(BotExitKind.Unexpected, kind));
        Assert.Equal(3, messages.Count(m => m == Loc.Format("AutoRestarting", "Cem")));
        Assert.Contains(Loc.Format("AutoRestartPaused", "Cem"), messages);
        Assert.False(instance.IsRunning);
    }
}
