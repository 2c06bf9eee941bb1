using System.Diagnostics;
using System.Net.Sockets;
using SwissRealtimeServer.Core;

namespace SwissRealtimeServer.Tests.Support;

/// <summary>
/// The stand-ins of stubs/ started as node processes on free ports: the MongoDB stand-in
/// (stubs/mongo, installed by `npm ci --ignore-scripts --prefix stubs/mongo`) and the companion
/// stand-in (stubs/bolt), whose printed lines are kept in Lines. BOLT_PRESENCE_BRIDGE_PORT points
/// the server's bridge at the companion stand-in.
/// </summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();

    public int Port { get; }
    public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

    private StandIn(string script, int port, Dictionary<string, string> env)
    {
        Port = port;
        var start = new ProcessStartInfo("node", [Path.Combine(RepoRoot, "stubs", script, "server.js"), port.ToString()])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (k, v) in env) start.Environment[k] = v;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_lines) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public static string RepoRoot
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "serverconfig.json"))) dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }

    public static StandIn Mongo()
    {
        var port = TestServer.FreePort();
        return new StandIn("mongo", port, new()).WaitListening();
    }

    public static StandIn Bolt(string secret = "")
    {
        var port = TestServer.FreePort();
        Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_PORT", port.ToString());
        Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_SECRET", secret.Length == 0 ? null : secret);
        return new StandIn("bolt", port, new() { ["BOLT_PRESENCE_BRIDGE_PORT"] = port.ToString(), ["BOLT_PRESENCE_BRIDGE_SECRET"] = secret }).WaitListening();
    }

    /// <summary>The store's options for a fresh database on this MongoDB stand-in.</summary>
    public MongoRankedOptions StoreOptions() => new()
    {
        Enabled = true,
        ConnectionString = $"mongodb://127.0.0.1:{Port}/",
    };

    /// <summary>Waits until a printed line satisfies the test.</summary>
    public async Task<string> LineAsync(Func<string, bool> match, int milliseconds = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until)
        {
            var line = Lines.FirstOrDefault(match);
            if (line is not null) return line;
            await Task.Delay(50);
        }
        throw new TimeoutException("stand-in printed no such line:\n" + string.Join("\n", Lines));
    }

    private StandIn WaitListening()
    {
        for (var i = 0; i < 300; i++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", Port);
                return this;
            }
            catch (SocketException) { Thread.Sleep(50); }
        }
        throw new TimeoutException("stand-in did not start:\n" + string.Join("\n", Lines));
    }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch { }
        _process.Dispose();
    }
}

/// <summary>One MongoDB stand-in for a test class; each test takes a database of its own.</summary>
public sealed class MongoStandInFixture : IDisposable
{
    internal StandIn Mongo { get; } = StandIn.Mongo();

    internal MongoRankedOptions NewDatabase()
    {
        var options = Mongo.StoreOptions();
        options.Database = options.SettingsDatabase = options.PlayerDatabase = "t" + Guid.NewGuid().ToString("N")[..12];
        return options;
    }

    public void Dispose() => Mongo.Dispose();
}
