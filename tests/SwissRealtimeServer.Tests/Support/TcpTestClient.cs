/*
 * Test TCP client for the server's frame format. SendAsync and PingAsync build a frame body and
 * write it through FrameIO under one write lock, while a background loop reads frames, turns
 * responses, events and pongs into objects, and posts them to the Inbox queue. The Await methods
 * take queued items by type and code, so requests and their replies may arrive in any order
 * relative to events. Disposing the client closes the socket, which ends the read loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Tests.Support;

/// <summary>
/// A TCP client speaking FrameIO framing and the WireMessageCodec layout: it sends operations and
/// pings, and queues every response, event and pong the server sends.
/// </summary>
internal sealed class TcpTestClient : Inbox, IAsyncDisposable
{
    private readonly TcpClient _tcp = new() { NoDelay = true };
    /// <summary>
    /// Sends and pings share one lock, so concurrent calls cannot interleave bytes within a frame.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Task _reader = Task.CompletedTask;
    /// <summary>
    /// A byte counter, so after 255 the next sequence number is 0.
    /// </summary>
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
            // This boolean always goes out as true, between the code and the sequence number.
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
        // The pong is the only tuple type posted, so the first queued pong is taken as the reply
        // to this ping.
        return await NextAsync<(long, long)>(_ => true);
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            // The loop runs until FrameIO returns no body; a read error or an unknown frame kind
            // leaves the loop through the empty catch.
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
                Post(item);
            }
        }
        catch (Exception) { }
        // Complete runs however the loop ended.
        Complete();
    }

    public async ValueTask DisposeAsync()
    {
        // Closing the socket makes the pending read fail, so the read loop can finish and be
        // awaited; its errors are ignored.
        _tcp.Dispose();
        try { await _reader; } catch { }
    }
}
