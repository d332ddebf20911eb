using System.IO.Pipes;
using CalviVik.Manager.Protocol;
using RSBot.Core.Components;
using RSBot.ManagerLink;

namespace Program.Tests;

/// <summary>The bot's end of the pipe, as the manager that starts it sees it.</summary>
[Collection("Host")]
public class ManagerLinkTests
{
    /// <summary>
    /// Kept open for the rest of the run: the link dials again once its pipe closes, and it must
    /// not reach another test's server of the same name.
    /// </summary>
    private static NamedPipeServerStream? _manager;

    [Fact]
    public async Task AManagedBotDialsTheManagersPipeAndSaysHelloWithItsProfileAndCharacter()
    {
        Environment.SetEnvironmentVariable(RSBot.Core.GameInstallations.ManagedVariable, "1");
        ProfileManager.SelectedProfile = "Game/Server/Hero/1";
        ProfileManager.SelectedCharacter = "Hero";
        _manager = new NamedPipeServerStream("OneBot.Manager.v1", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        new ManagerLinkPlugin().Initialize();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await _manager.WaitForConnectionAsync(timeout.Token);
        var hello = await new MessageChannel(_manager).ReadAsync(timeout.Token);
        Assert.Equal("hello", hello?.Type);
        Assert.Equal(Environment.ProcessId, hello!.ProcessId);
        Assert.Equal("Game/Server/Hero/1", hello.Profile);
        Assert.Equal("Hero", hello.Character);
    }
}
