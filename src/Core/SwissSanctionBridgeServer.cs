/*
 * Listens on a TCP endpoint, loopback unless configured otherwise, for single-line commands. It
 * checks an optional shared secret, decodes the Base64 fields of a BAN command and passes the user
 * id to the UDP handshake server's sanction enforcement, then answers with one status line.
 * RunAsync accepts connections and caps how many handlers run at once with a semaphore. Each
 * handler reads one line, replies once and closes. Bind address, port, client limit and secret are
 * read from environment variables in the constructor and stay fixed for the object's lifetime.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace SwissRealtimeServer.Core;
/// <summary>
/// Loopback command channel used by a trusted companion service to submit sanction commands.
/// One connection carries one pipe-delimited, optionally authenticated command.
/// </summary>
internal sealed class SwissSanctionBridgeServer : IAsyncDisposable
{
    private readonly PhotonUdpHandshakeServer _udp;
    private readonly TcpListener _listener;
    /// <summary>
    /// Free handler slots: each accepted client takes one before its handler task starts, and the
    /// handler's finally gives it back.
    /// </summary>
    private readonly SemaphoreSlim _clients;
    private readonly string _secret;
    public SwissSanctionBridgeServer(PhotonUdpHandshakeServer udp)
    {
        _udp = udp;
        var bindText = Environment.GetEnvironmentVariable("BOLT_TO_SWISS_SANCTION_BIND") ?? "127.0.0.1";
        // Bind text that doesn't parse as an IP address falls back to loopback rather than
        // failing.
        var bind = IPAddress.TryParse(bindText, out var parsed) ? parsed : IPAddress.Loopback;
        // A port that is unset, non-numeric, zero or negative becomes 2235.
        var port = int.TryParse(Environment.GetEnvironmentVariable("BOLT_TO_SWISS_SANCTION_PORT"), out var p) && p > 0 ? p : 2235;
        // A parsed limit is clamped to 2..64, so 100 becomes 64 and 1 becomes 2; an unset or
        // non-numeric value gives 16.
        var maxClients = int.TryParse(Environment.GetEnvironmentVariable("SWISS_SANCTION_MAX_CLIENTS"), out var limit) ? Math.Clamp(limit, 2, 64) : 16;
        // The second variable is used only when the first is unset; an empty result means commands
        // carry no secret field.
        _secret = Environment.GetEnvironmentVariable("BOLT_TO_SWISS_SANCTION_SECRET")
            ?? Environment.GetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_SECRET")
            ?? string.Empty;
        _listener = new TcpListener(bind, port);
        _clients = new SemaphoreSlim(maxClients, maxClients);
    }
    public async Task RunAsync(CancellationToken token)
    {
        _listener.Start(32);
        try
        {
            while (!token.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(token);
                client.NoDelay = true;
                // A connection accepted while all slots are busy stays open and unread until one
                // frees; on cancellation the just-accepted socket is disposed before rethrowing.
                try { await _clients.WaitAsync(token); }
                catch (OperationCanceledException) { client.Dispose(); throw; }
                // Started with CancellationToken.None so the task always runs and always reaches
                // the finally that releases the slot.
                _ = Task.Run(async () =>
                {
                    try { await HandleAsync(client, token); }
                    finally { client.Dispose(); _clients.Release(); }
                }, CancellationToken.None);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            try { _listener.Stop(); } catch { }
        }
    }
    private async Task HandleAsync(TcpClient client, CancellationToken parentToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(parentToken);
        // Only the read of the command line observes this three-second limit; the enforcement call
        // and the reply don't take the token.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        var stream = client.GetStream();
        // Reader and writer leave the stream open; disposing the client closes it.
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 512, true) { AutoFlush = true };
        var line = await reader.ReadLineAsync(timeout.Token);
        if (string.IsNullOrWhiteSpace(line)) { await writer.WriteLineAsync("ERR|empty"); return; }
        var fields = line.Split('|');
        // With a secret the line is secret|BAN|ip|playFabId|userId, without one
        // BAN|ip|playFabId|userId, so offset shifts every field index by one.
        var offset = string.IsNullOrEmpty(_secret) ? 0 : 1;
        // Too few fields also answers ERR|auth, the same as a wrong secret; extra trailing fields
        // are ignored.
        if (fields.Length < offset + 4 || (!string.IsNullOrEmpty(_secret) && !string.Equals(fields[0], _secret, StringComparison.Ordinal)))
        {
            await writer.WriteLineAsync("ERR|auth");
            return;
        }
        if (!string.Equals(fields[offset], "BAN", StringComparison.Ordinal))
        {
            await writer.WriteLineAsync("ERR|command");
            return;
        }
        // Each field is Base64 of UTF-8 text; a field that isn't valid Base64 becomes an empty
        // string instead of rejecting the command.
        var ip = Dec(fields[offset + 1]);
        var playFabId = Dec(fields[offset + 2]);
        var userId = Dec(fields[offset + 3]);
        var removed = await _udp.EnforceExternalSanctionAsync(userId, "account-sanction", $"bolt:{playFabId}:{ip}");
        // Acknowledge only after enforcement has completed.
        await writer.WriteLineAsync("OK|" + removed.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
    private static string Dec(string value)
    {
        // Null input is treated as empty, which decodes to an empty string.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty)); }
        catch { return string.Empty; }
    }
    public ValueTask DisposeAsync()
    {
        // Stops the listener and disposes the semaphore; handler tasks still running are not
        // waited for.
        try { _listener.Stop(); } catch { }
        _clients.Dispose();
        return ValueTask.CompletedTask;
    }
}
