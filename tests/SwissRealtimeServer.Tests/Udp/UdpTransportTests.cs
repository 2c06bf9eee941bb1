/*
 * Exercises the UDP transport at packet level. UdpTestClient connects, and tests build datagrams
 * with the PhotonUdpProtocol builders or Control. These cover reliable ordering, duplicates,
 * fragment reassembly, retransmission, acknowledgement, disconnect, key exchange, the probe reply,
 * per-address ingress limits and shard choice. Some tests call PhotonUdpHandshakeServer and
 * PhotonUdpPeerSession directly without a socket. Answers arrive as UdpResponse items and
 * acknowledgements as ("ack", sequence) tuples.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using SwissRealtimeServer.Core;
using SwissRealtimeServer.Protocol;
using SwissRealtimeServer.Tests.Support;

namespace SwissRealtimeServer.Tests.Udp;

public class UdpTransportTests
{
    /// <summary>
    /// The answer echoes the user in 225, so the order of the answers shows the order in which the
    /// commands ran.
    /// </summary>
    private static byte[] Auth(string user) => UdpTestClient.OperationPayload(230, new() { [225] = user });

    private static async Task<string> UserAsync(UdpTestClient client)
        => (string)(await client.NextAsync<UdpResponse>(r => r.Code == 230)).Parameters[225]!;

    /// <summary>
    /// Sends a reliable payload on channel 0 at a chosen sequence, so tests can send out of order
    /// or repeat one.
    /// </summary>
    private static Task SendAtAsync(UdpTestClient client, int sequence, byte[] payload)
        => client.SendRawAsync(PhotonUdpProtocol.BuildReliablePayloadPacket(client.PeerId, client.Challenge, Environment.TickCount, 0, sequence, payload));

    /// <summary>
    /// Fragment n carries sequence start + n, along with the start, count, number, total length and
    /// byte offset the server uses to place it.
    /// </summary>
    private static Task FragmentAsync(UdpTestClient client, int start, int number, int count, int total, int offset, byte[] data)
        => client.SendRawAsync(PhotonUdpProtocol.BuildFragmentPayloadPacket(client.PeerId, client.Challenge, Environment.TickCount, 0,
            start + number, start, count, number, total, offset, data));

    /// <summary>A body-less command on the control channel (ping 5, disconnect 4); reliable when it has a sequence.</summary>
    private static byte[] Control(UdpTestClient client, byte type, int sequence)
    {
        // 24 bytes in all: the peer id in bytes 0–1, 1 in byte 3, the time at 4 and the challenge
        // at 8. One command follows, with its type at 12, the channel at 13, a reliable flag at
        // 14, its length 12 at 16 and the sequence at 20.
        var packet = new byte[24];
        BinaryPrimitives.WriteUInt16BigEndian(packet, client.PeerId);
        packet[3] = 1;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(4), Environment.TickCount);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(8), client.Challenge);
        // Sequence 0 leaves the flag clear, so only commands with a sequence are reliable and get
        // acknowledged.
        packet[12] = type; packet[13] = PhotonUdpProtocol.ControlChannel; packet[14] = (byte)(sequence == 0 ? 0 : 1);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(16), 12);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(20), sequence);
        return packet;
    }

    [Fact]
    public async Task ConnectInitOrderingFragmentsRetransmissionPingAndDisconnect()
    {
        await using var host = await TestServer.StartAsync();
        await using var client = await UdpTestClient.ConnectAsync(host.Port);
        Assert.NotEqual(PhotonUdpProtocol.UnassignedPeerId, client.PeerId);

        // Sent as: unreliable after 3, reliable 3, 2 (held behind the gap), then 1.
        int s1 = client.NextSequence(0), s2 = client.NextSequence(0), s3 = client.NextSequence(0);
        // The unreliable d carries s3, and it is held until reliable s3 has run, so it answers
        // last.
        await client.SendRawAsync(PhotonUdpProtocol.BuildUnreliablePayloadPacket(client.PeerId, client.Challenge, Environment.TickCount, 0, s3, 1, Auth("d")));
        await SendAtAsync(client, s3, Auth("c"));
        await SendAtAsync(client, s2, Auth("b"));
        // With s1 missing, nothing runs yet.
        Assert.True(await client.NoneAsync<UdpResponse>(_ => true, 200));
        await SendAtAsync(client, s1, Auth("a"));
        Assert.Equal(["a", "b", "c", "d"], [await UserAsync(client), await UserAsync(client), await UserAsync(client), await UserAsync(client)]);
        await SendAtAsync(client, s2, Auth("b"));

        // Four fragments out of order; the 3000-byte answer comes back in fragments as well.
        var big = Auth(new string('G', 3000));
        var start = client.NextSequence(0);
        // The fragments take four consecutive sequences, so the client counter is moved past all
        // of them.
        for (var i = 1; i < 4; i++) client.NextSequence(0);
        // Ceiling division, so four pieces cover the whole payload and the last may be a few bytes
        // shorter.
        var size = (big.Length + 3) / 4;
        foreach (var i in new[] { 3, 1, 0, 2 })
            await FragmentAsync(client, start, i, 4, big.Length, i * size, big[(i * size)..Math.Min(big.Length, (i + 1) * size)]);
        Assert.Equal(new string('G', 3000), await UserAsync(client));
        Assert.True(await client.NoneAsync<UdpResponse>(_ => true)); // the resent 2 was not run again

        await client.SendRawAsync(Control(client, 5, 77));
        // Ping 77 is reliable and comes back as an acknowledgement of 77.
        await client.NextAsync<(string, int)>(a => a == ("ack", 77));

        // Unacknowledged, the answer is sent again.
        client.Acknowledge = false;
        var seen = client.ReliableArrivals.Count;
        await client.SendOperationAsync(230, new() { [225] = "again" });
        // True once any reliable sequence has arrived twice since `seen`. The loop polls for up to
        // 80 × 50 ms = 4 s.
        bool Resent() => client.ReliableArrivals.ToArray()[seen..].GroupBy(x => x).Any(g => g.Count() > 1);
        for (var i = 0; i < 80 && !Resent(); i++) await Task.Delay(50);
        Assert.True(Resent());
        client.Acknowledge = true;

        // A late disconnect from an earlier connection on this endpoint (another challenge) is ignored.
        var stale = Control(client, 4, 0);
        // Flipping one bit of the challenge keeps the peer id and gives a different challenge.
        stale[11] ^= 1;
        await client.SendRawAsync(stale);
        await Task.Delay(300); // another challenge is handled by another ingress worker
        await SendAtAsync(client, client.NextSequence(0), Auth("kept"));
        Assert.Equal("kept", await UserAsync(client));

        // A matching disconnect ends the session, so a reliable command sent after it is never
        // acknowledged.
        await client.SendRawAsync(Control(client, 4, 0));
        var gone = client.NextSequence(0);
        await SendAtAsync(client, gone, Auth("gone"));
        Assert.True(await client.NoneAsync<(string, int)>(a => a == ("ack", gone)));
    }

    [Theory]
    [InlineData("resent", true)]   // an identical resend of a held command, and of a delivered one, change nothing
    [InlineData("conflict", false)] // a resend with other bytes removes the session
    [InlineData("far", false)]      // a gap wider than 2048 sequences removes the session
    public async Task OutOfOrderAndDuplicateReliableCommands(string kind, bool kept)
    {
        await using var host = await TestServer.StartAsync();
        await using var client = await UdpTestClient.ConnectAsync(host.Port);
        int a = client.NextSequence(0), b = client.NextSequence(0);
        // a is the next expected sequence, so a + 2049 is more than 2048 ahead.
        if (kind == "far")
            await SendAtAsync(client, a + 2049, Auth("far"));
        else
        {
            await SendAtAsync(client, b, Auth("b"));
            // The second send repeats b, either unchanged or with "x" in place of "b".
            await SendAtAsync(client, b, Auth(kind == "conflict" ? "x" : "b"));
        }
        await SendAtAsync(client, a, Auth("a"));
        // The second a is a resend of a command that has already been delivered.
        await SendAtAsync(client, a, Auth("a"));
        if (kept)
            Assert.Equal(["a", "b"], [await UserAsync(client), await UserAsync(client)]);
        // In the kept case exactly a and b answered. Otherwise the session is gone and nothing
        // answers.
        Assert.True(await client.NoneAsync<UdpResponse>(_ => true));
    }

    [Fact]
    public void ReliableOrderCarriesAcrossSequenceWrapAround()
    {
        var session = new PhotonUdpPeerSession(1, new IPEndPoint(IPAddress.Loopback, 1), 1, default);
        // The next expected sequence is int.MaxValue - 1, so the coming sequences run through
        // int.MaxValue and int.MinValue.
        session.NextIncomingReliableSequenceByChannel[0] = int.MaxValue - 1;
        IEnumerable<int> Enqueue(int sequence, int span)
            => PhotonUdpHandshakeServer.EnqueueIncomingReliable(session, 0, sequence, span, [1]).Select(p => p.StartSequence);

        // int.MinValue + 1 is three ahead of the expected sequence, so it is held.
        Assert.Empty(Enqueue(int.MinValue + 1, 1));
        Assert.Empty(Enqueue(int.MaxValue, 2)); // a fragment set occupying int.MaxValue and int.MinValue
        // Delivering int.MaxValue - 1 releases all three in order, listed by their start
        // sequences.
        Assert.Equal([int.MaxValue - 1, int.MaxValue, int.MinValue + 1], Enqueue(int.MaxValue - 1, 1));
        Assert.Empty(Enqueue(int.MinValue, 1)); // already delivered
        Assert.False(session.InboundReliableWindowExceeded);
        // After int.MinValue + 1 the next expected sequence is int.MinValue + 2.
        Assert.Equal(int.MinValue + 2, session.NextIncomingReliableSequenceByChannel[0]);
    }

    [Theory]
    [InlineData("overlap")] // the second fragment rewrites bytes of the first
    [InlineData("hole")]    // every fragment came, yet bytes between them are missing
    [InlineData("cap")]     // a 17th unfinished set on one session
    public async Task FragmentSetsOutsideTheLimitsAreNotDelivered(string fault)
    {
        await using var host = await TestServer.StartAsync();
        await using var client = await UdpTestClient.ConnectAsync(host.Port);
        var payload = Auth("fragment");
        var start = client.NextSequence(0);
        client.NextSequence(0);
        if (fault == "overlap")
        {
            // The total is 5 more than the payload, and the second fragment writes 5 bytes at
            // offset 0 over the first.
            await FragmentAsync(client, start, 0, 2, payload.Length + 5, 0, payload);
            await FragmentAsync(client, start, 1, 2, payload.Length + 5, 0, payload[..5]);
        }
        else if (fault == "hole")
        {
            // The first fragment ends at payload.Length - 1 and the second writes one byte at
            // payload.Length + 9, so 9 bytes between them are never written.
            await FragmentAsync(client, start, 0, 2, payload.Length + 10, 0, payload);
            await FragmentAsync(client, start, 1, 2, payload.Length + 10, payload.Length + 9, [0]);
        }
        else
        {
            // 16 sets of two at sequences 100, 102 … 130 each get only fragment 0. The complete
            // set that follows is the 17th and is not delivered.
            for (var i = 0; i < 16; i++) await FragmentAsync(client, 100 + 2 * i, 0, 2, 2, 0, [0]);
            await FragmentAsync(client, start, 0, 2, payload.Length, 0, payload[..5]);
            await FragmentAsync(client, start, 1, 2, payload.Length, 5, payload[5..]);
        }
        Assert.True(await client.NoneAsync<UdpResponse>(_ => true));
    }

    [Fact]
    public async Task KeyExchangeThenEncryptedOperationIsAnsweredEncrypted()
    {
        await using var host = await TestServer.StartAsync();
        await using var client = await UdpTestClient.ConnectAsync(host.Port);
        // The payload is encrypted under a fresh random 32-byte key that is never sent to the
        // server.
        byte[] foreign = [0xF3, 0x82, .. PhotonPayloadCrypto.Encrypt(PhotonProtocol16Codec.SerializeEventData(230, new() { [225] = "foreign" }), RandomNumberGenerator.GetBytes(32))];
        await client.SendReliableAsync(0, foreign); // before any key exchange
        await client.ExchangeKeysAsync();
        await client.SendReliableAsync(0, foreign); // under a key the server does not hold

        var response = await client.RequestAsync(230, new() { [225] = "secret" });
        Assert.Equal("secret", response.Parameters[225]);
        // Only three messages came back, none for the two foreign payloads. The last is the answer
        // to "secret".
        Assert.Equal([0x01, 0x07, 0x83], client.MessageTypes);
    }

    [Fact]
    public async Task ProbeIsAnsweredOnlyAsConfigured()
    {
        // The reply is compared byte for byte further down.
        var probe = Convert.FromHexString("7D7D7D7D7D7D7D7D7D7D7D7D2A");
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await using (var host = await TestServer.StartAsync()) // SWISS_UDP_PROBE_REPLY unset: no reply
        {
            await udp.SendAsync(probe, new IPEndPoint(IPAddress.Loopback, host.Port));
            // Nothing has arrived after 300 ms.
            await Task.Delay(300);
            Assert.Equal(0, udp.Available);
        }

        // The mode is read once per process, so the program itself is started with it.
        var port = TestServer.FreePort();
        var dir = Directory.CreateTempSubdirectory("swiss-probe-");
        var config = Path.Combine(dir.FullName, "config.json");
        var ready = Path.Combine(dir.FullName, "ready.txt");
        // A minimal config that binds and advertises loopback on the free port, with the ranked
        // section disabled.
        File.WriteAllText(config, $$$"""{"BindAddress":"127.0.0.1","AdvertisedAddress":"127.0.0.1","Port":{{{port}}},"MongoRanked":{"Enabled":false}}""");
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "SwissRealtimeServer.dll"), config]) { RedirectStandardOutput = true };
        start.Environment["SWISS_UDP_PROBE_REPLY"] = "echo-zero-tail";
        // The ready file lets the test wait for startup. The sanction port gets its own free port.
        start.Environment["SWISS_READY_FILE"] = ready;
        start.Environment["BOLT_TO_SWISS_SANCTION_PORT"] = TestServer.FreePort().ToString();
        using var process = Process.Start(start)!;
        try
        {
            // Waits up to 400 × 25 ms = 10 s for the ready file. The receive below gives up after
            // 5 s.
            for (var i = 0; i < 400 && !File.Exists(ready); i++) await Task.Delay(25);
            var server = new IPEndPoint(IPAddress.Loopback, port);
            await udp.SendAsync(Convert.FromHexString("7C7D7D7D7D7D7D7D7D7D7D7D2A"), server); // not a probe: never answered
            await udp.SendAsync(probe, server);
            using var wait = new CancellationTokenSource(5000);
            // The reply keeps the probe's first twelve bytes and sets the last one to zero.
            Assert.Equal("7D7D7D7D7D7D7D7D7D7D7D7D00", Convert.ToHexString((await udp.ReceiveAsync(wait.Token)).Buffer));
        }
        finally
        {
            // Kill(true) ends the whole process tree, and the temporary directory is deleted even
            // when an assertion fails.
            process.Kill(true);
            process.WaitForExit();
            dir.Delete(true);
        }
    }

    [Fact]
    public async Task IngressIsLimitedPerAddressAndSecond()
    {
        await using var host = await TestServer.StartAsync();
        await using var known = await UdpTestClient.ConnectAsync(host.Port);
        await using var template = new UdpTestClient();
        using var stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var server = new IPEndPoint(IPAddress.Loopback, host.Port);
        var junk = new byte[13];
        while (DateTime.UtcNow.Millisecond > 100) await Task.Delay(5);
        var second = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // An address without a session may send 180 datagrams a second: its CONNECT after them is ignored.
        for (var i = 0; i < 190; i++) await stranger.SendAsync(junk, server);
        await stranger.SendAsync(template.ConnectDatagram(), server);
        // A known transport on the same address goes on up to 1400.
        await known.SendRawAsync(Control(known, 5, 101));
        for (var i = 0; i < 1250; i++) await known.SendRawAsync(junk);
        await known.SendRawAsync(Control(known, 5, 102));
        Assert.Equal(second, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        await known.NextAsync<(string, int)>(a => a == ("ack", 101));
        Assert.True(await known.NoneAsync<(string, int)>(a => a == ("ack", 102), 200));
        // The stranger's CONNECT got no answer.
        Assert.Equal(0, stranger.Available);

        // The next second starts a fresh window.
        while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() == second) await Task.Delay(10);
        await known.SendRawAsync(Control(known, 5, 103));
        await known.NextAsync<(string, int)>(a => a == ("ack", 103));
    }

    [Fact]
    public void IngressShardFollowsPeerAndChallengeAcrossPorts()
    {
        // Only the peer id, byte 3 and the challenge are filled in, since those are what shard
        // choice reads here.
        static int Shard(int port, ushort peer, int challenge)
        {
            var datagram = new byte[24];
            BinaryPrimitives.WriteUInt16BigEndian(datagram, peer);
            datagram[3] = 1;
            BinaryPrimitives.WriteInt32BigEndian(datagram.AsSpan(8), challenge);
            return PhotonUdpHandshakeServer.SelectIngressShard(new IPEndPoint(IPAddress.Loopback, port), datagram);
        }

        Assert.Equal(Shard(1000, 7, 42), Shard(2000, 7, 42));          // a connected peer keeps its worker when its port changes
        Assert.Equal(Shard(1000, 0xFFFF, 42), Shard(1000, 0xFFFF, 43)); // an unassigned one is placed by its endpoint
        var random = new Random(1);
        // Random(1) makes the run repeatable. 512 peers land in shards 0 to 63 and spread over
        // more than 32 of them.
        var shards = Enumerable.Range(0, 512).Select(i => Shard(1000, (ushort)i, random.Next())).ToHashSet();
        Assert.All(shards, s => Assert.InRange(s, 0, 63));
        Assert.True(shards.Count > 32);
    }
}
