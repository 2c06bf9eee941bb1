/*
 * xUnit tests for the UDP layer. A connect packet is parsed step by step into its packet header,
 * command header and connect data, and the built reply is compared byte for byte. Patched connect
 * commands must be refused. Raw datagrams are classified with a count of the bytes walked. Built
 * payload packets must read back as complete commands. A Diffie-Hellman exchange must agree on a
 * key that decrypts a payload, while weak keys and broken ciphertext throw.
 */
using System.Security.Cryptography;
using System.Text;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Tests.Protocol;

public class PhotonUdpTests
{
    /// <summary>
    /// The packet header is 12 bytes and the command header that follows is another 12. The command
    /// length 0x2C (44) covers its own header plus the 32-byte ConnectBody.
    /// </summary>
    private const string ConnectHeaders = "FFFF 00 01 000004D2 0BADF00D 02 FF 01 00 0000002C 00000009";
    private const string ConnectBody = "000004B0 00000080 00000002 00000000 00000000 00001388 00000002 00000002";
    private const string AckPacket = "0001 00 01 00000000 00000000 01 00 00 04 00000014 00000000 00000005 00000006";

    [Fact]
    public void ConnectIsParsedAndAnsweredWithAckAndVerifyConnect()
    {
        var packet = Wire.Bytes(ConnectHeaders + ConnectBody);

        Assert.True(PhotonUdpProtocol.TryReadPacketHeader(packet, out var header, out var error), error);
        Assert.Equal(new PhotonUdpPacketHeader(0xFFFF, 0, 1, 1234, 0x0BADF00D), header);
        Assert.True(PhotonUdpProtocol.TryReadCommandHeader(packet, 12, out var command, out error), error);
        Assert.Equal(new PhotonUdpCommandHeader(2, 255, PhotonUdpCommandFlags.Reliable, 0, 44, 9), command);
        // TryReadConnect receives the whole 44-byte command, header included, cut at offset 12.
        Assert.True(PhotonUdpProtocol.TryReadConnect(packet.AsSpan(12, command.Length), out var connect, out error), error);
        Assert.Equal(new PhotonUdpConnectData(1200, 128, 2, 0, 0, 5000, 2, 2), connect);

        // The expected reply carries peer id 7, the echoed challenge and a count of two commands:
        // an acknowledgement that returns sequence 9 and the client's sent time 1234, then a
        // second command carrying the last argument, 1.
        var reply = PhotonUdpProtocol.BuildConnectAcceptedPacket(7, header.Challenge, 99, command.ReliableSequenceNumber, header.SentTime, connect, 1);

        Assert.Equal(Wire.Bytes("0007 00 02 00000063 0BADF00D" +
            "01 FF 00 04 00000014 00000000 00000009 000004D2" +
            "03 FF 01 04 0000002C 00000001 0007 02 00 000004B0 00000080 00000000 00000000 00001388 00000002 00000002"), reply);
    }

    [Theory]
    [InlineData(12, "0000023F")] // MTU 576 - 1
    [InlineData(20, "00000000")] // no channel
    [InlineData(40, "000002")]   // 43 bytes
    public void BadConnectIsRefused(int offset, string replacement)
    {
        var command = Wire.Bytes(ConnectHeaders + ConnectBody)[12..];
        // Offsets count from the start of the command, so 12 is the first body field and 20 the
        // third. At offset 40 a 3-byte replacement shrinks the command to 43 bytes.
        var patched = command[..offset].Concat(Wire.Bytes(replacement)).Concat(command[(offset + 4)..]).ToArray();

        Assert.False(PhotonUdpProtocol.TryReadConnect(patched, out _, out var error));
        Assert.NotEmpty(error);
    }

    [Theory]
    [InlineData("7D7D7D7D7D7D7D7D7D7D7D7D 01", "Probe", 0)]
    [InlineData("7D7D7D7D7D7D7D7D7D7D7D7C 01", "UnknownShort", 0)]
    [InlineData(AckPacket, "LegacyPhoton", 32)]
    [InlineData(AckPacket + "FFFF", "LegacyPhoton", 32)]
    [InlineData("0001 00 00 00000000 00000000 01 00 00 04 00000014 00000000", "MalformedLegacyCandidate", 0)]
    [InlineData("0001 00 41 00000000 00000000 01 00 00 04 00000014 00000000", "MalformedLegacyCandidate", 0)]
    [InlineData("0001 00 02 00000000 00000000 01 00 00 04 0000000C 00000000", "MalformedLegacyCandidate", 0)]
    [InlineData("0001 00 01 00000000 00000000 01 00 00 04 0000000D 00000000", "MalformedLegacyCandidate", 12)]
    [InlineData("0001 00 02 00000000 00000000 01 00 00 04 00000014 00000000 00000005 00000006 01 00 00 04 0000000B 00000000", "MalformedLegacyCandidate", 32)]
    public void DatagramIsClassified(string hex, string kind, int parsedBytes)
    {
        // ParsedBytes is how far classification walked. For the good packet that is 32 (12-byte
        // header plus one 20-byte command), and two trailing bytes leave it unchanged. A packet
        // whose second command is malformed still reports the 32 bytes of its good first part.
        var result = PhotonUdpDatagramClassifier.Classify(Wire.Bytes(hex));

        Assert.Equal((kind, parsedBytes), (result.Kind.ToString(), result.ParsedBytes));
    }

    [Fact]
    public void OversizedDatagramIsClassified()
    {
        // 65508 bytes is one more than the largest IPv4 UDP payload of 65507.
        Assert.Equal(PhotonUdpDatagramKind.Oversized, PhotonUdpDatagramClassifier.Classify(new byte[65508]).Kind);
    }

    [Fact]
    public void BuiltPayloadPacketsAreCompleteCommands()
    {
        byte[] payload = [1, 2, 3];
        // Every builder gets channel 4 and reliable sequence 5 in its fourth and fifth arguments,
        // and each must produce command types 6, 7 and 8 respectively, with the payload at the
        // very end.
        var packets = new[]
        {
            (6, PhotonUdpProtocol.BuildReliablePayloadPacket(1, 2, 3, 4, 5, payload)),
            (7, PhotonUdpProtocol.BuildUnreliablePayloadPacket(1, 2, 3, 4, 5, 6, payload)),
            (8, PhotonUdpProtocol.BuildFragmentPayloadPacket(1, 2, 3, 4, 5, 5, 1, 0, 3, 0, payload)),
        };
        foreach (var (type, packet) in packets)
        {
            Assert.Equal(PhotonUdpDatagramKind.LegacyPhoton, PhotonUdpDatagramClassifier.Classify(packet).Kind);
            Assert.Equal(packet.Length, PhotonUdpDatagramClassifier.Classify(packet).ParsedBytes);
            Assert.True(PhotonUdpProtocol.TryReadCommandHeader(packet, 12, out var command, out _));
            Assert.Equal((type, 4, 5), (command.Type, command.ChannelId, command.ReliableSequenceNumber));
            Assert.Equal(payload, packet[^3..]);
        }
    }

    [Fact]
    public void InitEncryptionExchangeAgreesOnKeyThatDecryptsPayload()
    {
        using var client = new PhotonDiffieHellman();
        using var server = new PhotonDiffieHellman();
        var request = Wire.Bytes("F3 86 00 0001 01 78 00000060").Concat(client.PublicKey).ToArray();

        Assert.True(PhotonUdpProtocol.TryParseInitEncryptionRequest(request, out var clientKey, out var error), error);
        // The response's first 14 bytes are fixed, and the server's public key starts at offset
        // 14; the client derives its key from that point.
        var response = PhotonUdpProtocol.BuildInitEncryptionResponsePayload(server.PublicKey);
        Assert.Equal(Wire.Bytes("F3 07 00 0000 2A 0001 01 78 00000060"), response[..14]);

        var serverSecret = server.DeriveSharedKeyHash(clientKey);
        var clientSecret = client.DeriveSharedKeyHash(response.AsSpan(14));
        Assert.Equal(serverSecret, clientSecret);
        using var stranger = new PhotonDiffieHellman();
        // A third party that pairs its own key with the client's public key must reach a different
        // secret.
        Assert.NotEqual(serverSecret, stranger.DeriveSharedKeyHash(client.PublicKey));

        var plain = Encoding.UTF8.GetBytes("seventeen bytes!!");
        var cipher = PhotonPayloadCrypto.Encrypt(plain, serverSecret);
        // A 17-byte plaintext becomes 32 bytes of ciphertext, which is padding up to two whole
        // 16-byte blocks.
        Assert.Equal(32, cipher.Length);
        Assert.Equal(plain, PhotonPayloadCrypto.Decrypt(cipher, clientSecret));
    }

    [Fact]
    public void WeakPublicKeyAndRaggedCiphertextAreRefused()
    {
        using var side = new PhotonDiffieHellman();
        // A one-byte public key and a 15-byte ciphertext (not a whole block) must both throw
        // CryptographicException rather than return a value.
        Assert.Throws<CryptographicException>(() => side.DeriveSharedKeyHash([1]));
        Assert.Throws<CryptographicException>(() => PhotonPayloadCrypto.Decrypt(new byte[15], new byte[32]));
    }
}
