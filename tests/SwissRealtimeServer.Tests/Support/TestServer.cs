using System.Net;
using System.Net.Sockets;
using SwissRealtimeServer.Core;

namespace SwissRealtimeServer.Tests.Support;

/// <summary>
/// A SwissServer as Program.cs starts it, on 127.0.0.1 and a port free for TCP and UDP; the
/// sanction bridge gets a free port of its own (BOLT_TO_SWISS_SANCTION_PORT).
/// </summary>
internal sealed class TestServer : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private Task _run = Task.CompletedTask;

    public SwissServer Server { get; private set; } = null!;
    public int Port { get; private set; }
    public int SanctionPort { get; private set; }

    public static async Task<TestServer> StartAsync(MongoRankedOptions? mongo = null, RankedRuntimeOptions? ranked = null)
    {
        var host = new TestServer { Port = FreePort(), SanctionPort = FreePort() };
        Environment.SetEnvironmentVariable("BOLT_TO_SWISS_SANCTION_PORT", host.SanctionPort.ToString());
        // Without a companion stand-in the bridge points at a closed port, not at 2233.
        if (Environment.GetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_PORT") is null)
            Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_PORT", FreePort().ToString());
        host.Server = new SwissServer(IPAddress.Loopback, host.Port, "127.0.0.1:" + host.Port,
            ranked ?? new RankedRuntimeOptions(), mongo ?? new MongoRankedOptions { Enabled = false });
        host._run = Task.Run(() => host.Server.RunAsync(host._cts.Token));
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, host.SanctionPort);
                return host;
            }
            catch (SocketException) { await Task.Delay(50); }
        }
        throw new TimeoutException("server did not start");
    }

    /// <summary>A port that is free for both TCP and UDP on 127.0.0.1.</summary>
    public static int FreePort()
    {
        while (true)
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            try
            {
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                return port;
            }
            catch (SocketException) { }
            finally { tcp.Stop(); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        try { await _run.WaitAsync(TimeSpan.FromSeconds(10)); } catch { }
    }
}
