using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Tests.Support;

/// <summary>
/// A TCP client speaking FrameIO framing and the WireMessageCodec layout: it sends operations and
/// pings, and queues every response, event and pong the server sends.
/// </summary>
internal sealed class TcpTestClient : IAsyncDisposable
{
    private readonly TcpClient _tcp = new() { NoDelay = true };
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Channel<object> _inbox = Channel.CreateUnbounded<object>();
    private readonly List<object> _held = new();
    private Task _reader = Task.CompletedTask;
    private byte _sequence;

    public static async Task<TcpTestClient> ConnectAsync(int port)
    {
        var client = new TcpTestClient();
        await client._tcp.ConnectAsync(IPAddress.Loopback, port);
        client._reader = Task.Run(client.ReadLoopAsync);
        return client;
    }

    public async Task SendAsync(byte code, Dictionary<byte, object?>? parameters = null)
    {
        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write((byte)FrameKind.Operation);
            writer.Write(code);
            writer.Write(true);
            writer.Write(_sequence++);
            ValueCodec.WriteByteDictionary(writer, parameters ?? new());
        }
        await FrameIO.WriteFrameAsync(_tcp.GetStream(), ms.ToArray(), _writeLock, CancellationToken.None);
    }

    /// <summary>Sends the operation and waits for the response with its code.</summary>
    public async Task<OperationResponseFrame> RequestAsync(byte code, Dictionary<byte, object?>? parameters = null)
    {
        await SendAsync(code, parameters);
        return await ResponseAsync(code);
    }

    public Task<OperationResponseFrame> ResponseAsync(byte code)
        => NextAsync<OperationResponseFrame>(r => r.Code == code);

    public Task<EventFrame> EventAsync(byte code, Func<EventFrame, bool>? match = null)
        => NextAsync<EventFrame>(e => e.Code == code && (match is null || match(e)));

    public async Task<(long Client, long Server)> PingAsync(long ticks)
    {
        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms))
        {
            writer.Write((byte)FrameKind.Ping);
            writer.Write(ticks);
        }
        await FrameIO.WriteFrameAsync(_tcp.GetStream(), ms.ToArray(), _writeLock, CancellationToken.None);
        return await NextAsync<(long, long)>(_ => true);
    }

    /// <summary>True when nothing matching arrives within the wait.</summary>
    public async Task<bool> NoneAsync<T>(Func<T, bool> match, int milliseconds = 300)
    {
        try { await NextAsync(match, milliseconds); return false; }
        catch (TimeoutException) { return true; }
    }

    /// <summary>
    /// The first queued or arriving message of type T that matches; others stay queued in order.
    /// </summary>
    public async Task<T> NextAsync<T>(Func<T, bool> match, int milliseconds = 10000)
    {
        var found = _held.OfType<T>().Where(match).Cast<object>().FirstOrDefault();
        if (found is not null) { _held.Remove(found); return (T)found; }
        using var timeout = new CancellationTokenSource(milliseconds);
        try
        {
            while (true)
            {
                var item = await _inbox.Reader.ReadAsync(timeout.Token);
                if (item is T typed && match(typed)) return typed;
                _held.Add(item);
            }
        }
        catch (OperationCanceledException) { throw new TimeoutException($"no {typeof(T).Name} arrived"); }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await FrameIO.ReadFrameAsync(_tcp.GetStream(), CancellationToken.None) is { } body)
            {
                using var reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
                object item = (FrameKind)reader.ReadByte() switch
                {
                    FrameKind.OperationResponse => new OperationResponseFrame(reader.ReadByte(), reader.ReadInt16(), reader.ReadString(), ValueCodec.ReadByteDictionary(reader)),
                    FrameKind.Event => new EventFrame(reader.ReadByte(), reader.ReadInt32(), ValueCodec.ReadByteDictionary(reader)),
                    FrameKind.Pong => (reader.ReadInt64(), reader.ReadInt64()),
                    var other => throw new InvalidDataException("unexpected frame kind " + other),
                };
                _inbox.Writer.TryWrite(item);
            }
        }
        catch (Exception) { }
        _inbox.Writer.TryComplete();
    }

    public async ValueTask DisposeAsync()
    {
        _tcp.Dispose();
        try { await _reader; } catch { }
    }
}
