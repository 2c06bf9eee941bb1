/*
 * Start-up checks at three levels. The first test runs the server in-process with a ready-file
 * path taken from the environment, then checks a TCP ping, a UDP connect and the ready file's
 * contents. The second loads a configuration file that does not exist yet. The third launches the
 * built program as a child process in self-test mode.
 */
using System.Diagnostics;
using SwissRealtimeServer.Tests.Support;

namespace SwissRealtimeServer.Tests;

public class StartTests
{
    [Fact]
    public async Task ServerAnswersTcpPingAndUdpConnectAndWritesReadyFile()
    {
        // A fresh directory per run keeps repeated or parallel runs from reading each other's
        // ready file.
        var ready = Path.Combine(Path.GetTempPath(), "swiss-ready-" + Guid.NewGuid().ToString("N"), "ready.txt");
        // Environment variables are process-wide, so the finally block clears it before other
        // tests run.
        Environment.SetEnvironmentVariable("SWISS_READY_FILE", ready);
        try
        {
            await using var host = await TestServer.StartAsync();
            await using var tcp = await TcpTestClient.ConnectAsync(host.Port);
            // The pong echoes the client's ticks as its first value, so the number sent must come
            // back unchanged.
            Assert.Equal(1234567, (await tcp.PingAsync(1234567)).Client);
            await using var udp = await UdpTestClient.ConnectAsync(host.Port);
            Assert.NotEqual(0xFFFF, udp.PeerId);
            Assert.Contains($"tcp={host.Port} udp={host.Port} advertised=127.0.0.1:{host.Port}", File.ReadAllText(ready));
        }
        finally { Environment.SetEnvironmentVariable("SWISS_READY_FILE", null); }
    }

    [Fact]
    public void MissingConfigIsWrittenAndAdvertisesTheOverriddenHost()
    {
        var path = Path.Combine(Path.GetTempPath(), "swiss-config-" + Guid.NewGuid().ToString("N") + ".json");
        Environment.SetEnvironmentVariable("SWISS_ADVERTISED_HOST", "127.0.0.1");
        try
        {
            // The environment override decides the loaded value, while the file written for the
            // missing path keeps the default of auto.
            Assert.Equal("127.0.0.1", ServerOptions.Load(path).AdvertisedAddress);
            Assert.Contains("\"AdvertisedAddress\": \"auto\"", File.ReadAllText(path));
        }
        finally { Environment.SetEnvironmentVariable("SWISS_ADVERTISED_HOST", null); File.Delete(path); }
    }

    [Fact]
    public void SelfTestExitsZero()
    {
        var program = Path.Combine(AppContext.BaseDirectory, "SwissRealtimeServer.dll");
        using var process = Process.Start(new ProcessStartInfo("dotnet", [program, "--self-test"]) { RedirectStandardOutput = true })!;
        // The whole output is read before WaitForExit, so a full pipe cannot stall the child, and
        // it becomes the failure message below.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        Assert.Contains("Self-test passed", output);
    }
}
