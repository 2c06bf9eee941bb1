/*
 * Test UDP client for the server's datagram protocol. A background loop parses every datagram into
 * commands, acknowledges reliable ones, drops repeated deliveries, reassembles fragments and
 * decodes payloads into responses, events or marker strings posted to the Inbox queue.
 * ConnectAsync starts that loop before sending CONNECT, then waits for verify-connect, which also
 * sets PeerId, and optionally for the init reply. After ExchangeKeysAsync, Key is set: outgoing
 * operations are encrypted with it and encrypted incoming payloads are decrypted with it. Reliable
 * sequence numbers are counted per channel on this side, starting at 1.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Tests.Support;

internal sealed record UdpResponse(byte Code, short ReturnCode, string? DebugMessage, Dictionary<byte, object?> Parameters);
internal sealed record UdpEvent(byte Code, Dictionary<byte, object?> Parameters);

/// <summary>
/// A UDP client speaking the datagram format of PhotonUdpProtocol: CONNECT, init, operations as
/// reliable commands (plain, or encrypted after InitEncryption), and an ACK for every reliable
/// command the server sends. Responses and events are queued in the order they are delivered.
/// </summary>
internal sealed class UdpTestClient : Inbox, IAsyncDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Channel and sequence pairs already delivered, so a retransmission is acknowledged again but
    /// posted only once.
    /// </summary>
    private readonly HashSet<(byte, int)> _delivered = new();
    /// <summary>
    /// Fragments are grouped by the start sequence of their message and kept ordered by their
    /// offset in the payload.
    /// </summary>
    private readonly Dictionary<int, SortedDictionary<int, byte[]>> _fragments = new();
    /// <summary>
    /// One counter per byte-valued channel, so every channel id has a slot.
    /// </summary>
    private readonly int[] _reliableSequence = new int[256];
    private readonly CancellationTokenSource _stop = new();
    private IPEndPoint _server = null!;
    private Task _reader = Task.CompletedTask;

    public ushort PeerId { get; private set; } = PhotonUdpProtocol.UnassignedPeerId;
    /// <summary>
    /// A random positive challenge, never 0, that is repeated in every packet this client sends.
    /// </summary>
    public int Challenge { get; } = Random.Shared.Next(1, int.MaxValue);
    public byte[]? Key { get; private set; }
    /// <summary>Every reliable sequence the server sent, per channel, as it arrived.</summary>
    public List<(byte Channel, int Sequence)> ReliableArrivals { get; } = new();
    /// <summary>When false, reliable commands go unacknowledged (to see retransmission).</summary>
    public bool Acknowledge { get; set; } = true;
    /// <summary>The message-type byte of every payload delivered (bit 7 set when it came encrypted).</summary>
    public List<byte> MessageTypes { get; } = new();

    /// <summary>Connects and, unless told otherwise, sends the init request.</summary>
    public static async Task<UdpTestClient> ConnectAsync(int port, bool init = true)
    {
        var client = new UdpTestClient { _server = new IPEndPoint(IPAddress.Loopback, port) };
        // The reader starts before CONNECT is sent, so the verify-connect reply cannot arrive
        // unread.
        client._reader = Task.Run(client.ReadLoopAsync);
        await client.SendRawAsync(client.ConnectDatagram());
        await client.NextAsync<string>(s => s == "verify-connect");
        if (init)
        {
            await client.SendReliableAsync(0, [0xF3, 0x00, 0x01, 0x06, 0x01]);
            await client.NextAsync<string>(s => s == "init");
        }
        return client;
    }

    public byte[] ConnectDatagram()
    {
        // The command starts at byte 12 and its length field says 44, which is the remaining 56 -
        // 12 bytes. Its eight body integers fill bytes 24 to 55.
        var packet = new byte[56];
        BinaryPrimitives.WriteUInt16BigEndian(packet, PhotonUdpProtocol.UnassignedPeerId);
        packet[3] = 1;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(4), Environment.TickCount);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(8), Challenge);
        packet[12] = 2; packet[13] = PhotonUdpProtocol.ControlChannel; packet[14] = 1;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(16), 44);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(20), 1);
        int[] body = [1200, 128, 2, 0, 0, 5000, 2, 2];
        for (var i = 0; i < body.Length; i++) BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(24 + 4 * i), body[i]);
        return packet;
    }

    public async Task SendRawAsync(byte[] datagram) => await _udp.SendAsync(datagram, _server);

    /// <summary>
    /// Pre-increment, so the first reliable command on a channel has sequence 1.
    /// </summary>
    public int NextSequence(byte channel) => ++_reliableSequence[channel];

    public Task SendReliableAsync(byte channel, byte[] payload)
        => SendRawAsync(PhotonUdpProtocol.BuildReliablePayloadPacket(PeerId, Challenge, Environment.TickCount, channel, NextSequence(channel), payload));

    public static byte[] OperationPayload(byte code, Dictionary<byte, object?>? parameters)
        => [0xF3, 0x02, .. PhotonProtocol16Codec.SerializeEventData(code, parameters)];

    /// <summary>
    /// Encrypted operations set bit 7 of the message-type byte, 0x02 becoming 0x82, which is the
    /// bit Deliver tests on incoming payloads.
    /// </summary>
    public Task SendOperationAsync(byte code, Dictionary<byte, object?>? parameters = null, byte channel = 0)
        => SendReliableAsync(channel, Key is null
            ? OperationPayload(code, parameters)
            : [0xF3, 0x82, .. PhotonPayloadCrypto.Encrypt(PhotonProtocol16Codec.SerializeEventData(code, parameters), Key)]);

    public async Task<UdpResponse> RequestAsync(byte code, Dictionary<byte, object?>? parameters = null, byte channel = 0)
    {
        await SendOperationAsync(code, parameters, channel);
        return await NextAsync<UdpResponse>(r => r.Code == code);
    }

    public Task<UdpEvent> EventAsync(byte code, Func<UdpEvent, bool>? match = null, int milliseconds = 10000)
        => NextAsync<UdpEvent>(e => e.Code == code && (match is null || match(e)), milliseconds);

    /// <summary>InitEncryption with a fresh Diffie-Hellman key; later operations go encrypted.</summary>
    public async Task ExchangeKeysAsync()
    {
        using var dh = new PhotonDiffieHellman();
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, dh.PublicKey.Length);
        await SendReliableAsync(0, [0xF3, 0x06, 0x00, 0x00, 0x01, 0x01, 0x78, .. length, .. dh.PublicKey]);
        // The key-exchange reply is type 7, which Deliver posts as a raw payload, so it is matched
        // here by its second byte.
        var response = await NextAsync<byte[]>(p => p[1] == 7);
        Key = dh.DeriveSharedKeyHash(response.AsSpan(14));
    }

    private async Task ReadLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await _udp.ReceiveAsync(_stop.Token); }
            catch (Exception) { break; }
            // A failing datagram is skipped without stopping the loop; only a receive error or
            // cancellation ends it.
            try { await HandleDatagramAsync(received.Buffer); } catch (Exception) { }
        }
        Complete();
    }

    private async Task HandleDatagramAsync(byte[] datagram)
    {
        // A datagram with no readable header is posted raw, so a test can still inspect it.
        if (!PhotonUdpProtocol.TryReadPacketHeader(datagram, out var header, out _)) { Post(datagram); return; }
        var offset = PhotonUdpProtocol.PacketHeaderSize;
        for (var i = 0; i < header.CommandCount; i++)
        {
            if (!PhotonUdpProtocol.TryReadCommandHeader(datagram, offset, out var command, out _)) return;
            // The body excludes the command header, and offset moves by the full command length to
            // the next command.
            var body = datagram.AsSpan(offset + PhotonUdpProtocol.CommandHeaderSize, command.Length - PhotonUdpProtocol.CommandHeaderSize).ToArray();
            offset += command.Length;
            var reliable = (command.Flags & PhotonUdpCommandFlags.Reliable) != 0;
            // The verify-connect command carries the peer id the server assigned, in its packet
            // header.
            if (command.Type == 3) PeerId = header.PeerId;
            if (reliable)
            {
                ReliableArrivals.Add((command.ChannelId, command.ReliableSequenceNumber));
                // With acknowledgements off the command is recorded but neither acknowledged nor
                // delivered.
                if (!Acknowledge) continue;
                await SendRawAsync(PhotonUdpProtocol.BuildAckPacket(PeerId, Challenge, Environment.TickCount, command.ChannelId, command.ReliableSequenceNumber, header.SentTime));
                // The acknowledgement is sent before the duplicate check, so a resent command is
                // still acknowledged and the server can stop resending it.
                if (!_delivered.Add((command.ChannelId, command.ReliableSequenceNumber))) continue;
            }
            switch (command.Type)
            {
                case 1: Post(("ack", BinaryPrimitives.ReadInt32BigEndian(body))); break;
                case 3: Post("verify-connect"); break;
                case 4: Post("disconnect"); break;
                case 6: Deliver(body); break;
                // Type 7 bodies carry four bytes ahead of the payload, which are skipped.
                case 7: Deliver(body[4..]); break;
                case 8: Reassemble(body); break;
            }
        }
    }

    private void Reassemble(byte[] body)
    {
        // The fragment header holds the start sequence at byte 0, the fragment count at 4, the
        // total length at 12 and this fragment's offset at 16; the data starts at byte 20.
        var start = BinaryPrimitives.ReadInt32BigEndian(body);
        var count = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(4));
        var total = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(12));
        var fragmentOffset = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(16));
        if (!_fragments.TryGetValue(start, out var parts)) _fragments[start] = parts = new();
        parts[fragmentOffset] = body[20..];
        // A resent fragment overwrites its own offset, so only distinct fragments count. With
        // count 2, offsets 0 and 1000 and total 1800, the second copy fills bytes 1000 to 1799.
        if (parts.Count < count) return;
        var payload = new byte[total];
        foreach (var (at, data) in parts) data.CopyTo(payload, at);
        _fragments.Remove(start);
        Deliver(payload);
    }

    private void Deliver(byte[] payload)
    {
        // Payloads without the 0xF3 marker are posted raw.
        if (payload.Length < 2 || payload[0] != 0xF3) { Post(payload); return; }
        // The type byte is recorded as received, with bit 7 still set for encrypted payloads.
        MessageTypes.Add(payload[1]);
        var body = payload[2..];
        if ((payload[1] & 0x80) != 0 && Key is not null) body = PhotonPayloadCrypto.Decrypt(body, Key);
        // Bit 7 only marks encryption, so the type is chosen from the low seven bits.
        switch (payload[1] & 0x7F)
        {
            case 1: Post("init"); break;
            case 3: Post(ReadResponse(body)); break;
            case 4:
                Assert.True(PhotonProtocol16Codec.TryDeserializeOperationRequest(body, out var ev, out var error), error);
                Post(new UdpEvent(ev.OperationCode, ev.Parameters!));
                break;
            default: Post(payload); break;
        }
    }

    /// <summary>A response is an event's layout with the return code and debug message after the code.</summary>
    private static UdpResponse ReadResponse(byte[] body)
    {
        // Byte 0 is the operation code, bytes 1 and 2 the big-endian return code, and byte 3 the
        // type of the debug message.
        var returnCode = BinaryPrimitives.ReadInt16BigEndian(body.AsSpan(1));
        string? debug = null;
        var rest = 4;
        // Only this type is read as a string: a 16-bit length at byte 4, then that many UTF-8
        // bytes from byte 6, so a 10-byte message puts the parameters at 16. Otherwise the
        // parameters start at 4.
        if (body[3] == 115)
        {
            var length = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(4));
            debug = System.Text.Encoding.UTF8.GetString(body, 6, length);
            rest = 6 + length;
        }
        // Rejoining the code byte with the parameter bytes gives the event layout, so the request
        // parser can read the parameters.
        Assert.True(PhotonProtocol16Codec.TryDeserializeOperationRequest([body[0], .. body[rest..]], out var parsed, out var error), error);
        return new UdpResponse(body[0], returnCode, debug, parsed.Parameters!);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the pending receive, so the reader finishes before the socket is
        // disposed.
        _stop.Cancel();
        try { await _reader; } catch { }
        _udp.Dispose();
    }
}
