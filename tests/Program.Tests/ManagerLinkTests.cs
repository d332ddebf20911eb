using System.Diagnostics;
using System.IO.Pipes;
using CalviVik.Manager.Protocol;

namespace Program.Tests;

/// <summary>
/// The bot's end of the pipe, in the host program as the manager starts it. A process of its own,
/// so no link is left dialling the pipe after the test.
/// </summary>
[Collection("Host")]
public class ManagerLinkTests
{
    [Fact]
    public async Task AManagedBotDialsTheManagersPipeAndSaysHelloWithItsProfileAndCharacter()
    {
        using var manager = new NamedPipeServerStream("OneBot.Manager.v1", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "OneBot.exe" : "OneBot"))
        {
            ArgumentList = { "--profile", "Game/Server/Hero/1", "--character", "Hero" },
            RedirectStandardOutput = true,
        };
        info.Environment[RSBot.Core.GameInstallations.ManagedVariable] = "1";
        using var bot = Process.Start(info)!;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await manager.WaitForConnectionAsync(timeout.Token);
            var hello = await new MessageChannel(manager).ReadAsync(timeout.Token);
            Assert.Equal("hello", hello?.Type);
            Assert.Equal(bot.Id, hello!.ProcessId);
            Assert.Equal("Game/Server/Hero/1", hello.Profile);
            Assert.Equal("Hero", hello.Character);
        }
        finally
        {
            bot.Kill();
            await bot.WaitForExitAsync();
        }
    }
}
