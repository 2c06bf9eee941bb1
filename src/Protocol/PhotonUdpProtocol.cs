/*
 * Reads and writes the binary framing of a UDP peer protocol: a 12-byte packet header followed by
 * commands that each begin with a 12-byte command header, with every multi-byte field big-endian.
 * An incoming datagram is checked with TryReadPacketHeader, its commands are then walked with
 * TryReadCommandHeader, and a connect command is decoded by TryReadConnect. Outgoing traffic is
 * built as a fresh byte array holding exactly one packet, laid out by the shared WritePacketHeader
 * and WriteCommandHeader helpers. Further methods recognise and answer the init and key-exchange
 * payloads carried inside commands, and no state is kept between calls.
 */
using System;
using System.Buffers.Binary;

namespace SwissRealtimeServer.Protocol;

internal static class PhotonUdpProtocol
{
    public const int PacketHeaderSize = 12;
    public const int CommandHeaderSize = 12;
    public const int AckCommandSize = 20;
    public const int ConnectCommandSize = 44;
    public const int VerifyConnectCommandSize = 44;
    /// <summary>
    /// Peer id written into a packet header before the server has assigned one.
    /// </summary>
    public const ushort UnassignedPeerId = 65535;
    public const byte ControlChannel = 255;

    public static bool TryReadPacketHeader(ReadOnlySpan<byte> data, out PhotonUdpPacketHeader header, out string error)
    {
        header = default;
        error = string.Empty;

        // The header is read with the same layout WritePacketHeader writes: peer id, flags byte,
        // command count byte, sent time, challenge.
        if (data.Length < PacketHeaderSize)
        {
            error = $"packet too short: {data.Length}";
            return false;
        }

        header = new PhotonUdpPacketHeader(
            BinaryPrimitives.ReadUInt16BigEndian(data[..2]),
            data[2],
            data[3],
            BinaryPrimitives.ReadInt32BigEndian(data[4..8]),
            BinaryPrimitives.ReadInt32BigEndian(data[8..12]));

        // A packet with no commands has nothing to process, so it is rejected rather than accepted
        // as empty.
        if (header.CommandCount == 0)
        {
            error = "commandCount is zero";
            return false;
        }

        if (header.CommandCount > 64)
        {
            error = $"commandCount exceeds guard limit: {header.CommandCount}";
            return false;
        }

        // Checks only that every command header fits, not the command bodies; those are bounded
        // later by TryReadCommandHeader. Example: 3 commands need 12 + 3 * 12 = 48 bytes, so a
        // 40-byte datagram fails.
        var minimumSize = PacketHeaderSize + header.CommandCount * CommandHeaderSize;
        if (minimumSize > data.Length)
        {
            error = $"packet cannot contain {header.CommandCount} command header(s): " +
                    $"minimum={minimumSize} actual={data.Length}";
            return false;
        }

        return true;
    }

    public static bool TryReadCommandHeader(
        ReadOnlySpan<byte> data,
        int offset,
        out PhotonUdpCommandHeader header,
        out string error)
    {
        header = default;
        error = string.Empty;

        // Ensures the 12 header bytes exist at offset before the length field at bytes 4..8 of the
        // command is read.
        if (offset < 0 || offset + CommandHeaderSize > data.Length)
        {
            error = $"command header out of range offset={offset} packet={data.Length}";
            return false;
        }

        var command = data[offset..];
        var length = BinaryPrimitives.ReadInt32BigEndian(command.Slice(4, 4));
        // The length counts the command header itself, as the Build methods write it, so anything
        // under 12 is malformed and the next command begins at offset + length.
        if (length < CommandHeaderSize)
        {
            error = $"invalid command length={length}";
            return false;
        }

        // Widening to long keeps a huge length from wrapping negative and slipping past the bound.
        // Example: offset 12, length 20 fits a 32-byte packet but not a 30-byte one.
        if ((long)offset + length > data.Length)
        {
            error = $"command exceeds packet offset={offset} length={length} packet={data.Length}";
            return false;
        }

        header = new PhotonUdpCommandHeader(
            command[0],
            command[1],
            (PhotonUdpCommandFlags)command[2],
            command[3],
            length,
            BinaryPrimitives.ReadInt32BigEndian(command.Slice(8, 4)));

        return true;
    }

    /// <summary>
    /// Expects the whole command, header included, so the eight big-endian int32 fields are read in
    /// order from bytes 12 through 43.
    /// </summary>
    public static bool TryReadConnect(
        ReadOnlySpan<byte> command,
        out PhotonUdpConnectData connect,
        out string error)
    {
        connect = default;
        error = string.Empty;

        if (command.Length != ConnectCommandSize)
        {
            error = $"CONNECT length must be {ConnectCommandSize}, got {command.Length}";
            return false;
        }

        connect = new PhotonUdpConnectData(
            BinaryPrimitives.ReadInt32BigEndian(command.Slice(12, 4)),
            BinaryPrimitives.ReadInt32BigEndian(command.Slice(16, 4)),
            BinaryPrimitives.ReadInt32BigEndian(command.Slice(20, 4)),
            BinaryPrimitives.ReadInt32BigEndian(command.Slice(24, 4)),
            BinaryPrimitives.ReadInt32BigEndian(command.Slice(28, 4)),
            BinaryPrimitives.ReadInt32BigEndian(command.Slice(32, 4)),
            BinaryPrimitives.ReadInt32BigEndian(command.Slice(36, 4)),
            BinaryPrimitives.ReadInt32BigEndian(command.Slice(40, 4)));

        if (connect.Mtu is < 576 or > 65535)
        {
            error = $"unsupported MTU {connect.Mtu}";
            return false;
        }

        // Bounding the count to 1..255 lets BuildConnectAcceptedPacket narrow it to one byte with
        // checked without throwing.
        if (connect.ChannelCount is <= 0 or > 255)
        {
            error = $"invalid channel count {connect.ChannelCount}";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Answers a connect with one 76-byte packet (12 + 20 + 44) holding two commands: an
    /// acknowledgement of the client's reliable command on the control channel, then a reliable
    /// command of type 3 that echoes the negotiated connect settings.
    /// </summary>
    public static byte[] BuildConnectAcceptedPacket(
        ushort assignedPeerId,
        int challenge,
        int serverSentTime,
        int receivedReliableSequence,
        int receivedSentTime,
        PhotonUdpConnectData connect,
        int verifyReliableSequence)
    {
        var packet = new byte[PacketHeaderSize + AckCommandSize + VerifyConnectCommandSize];
        Span<byte> destination = packet;

        // The packet header already carries the newly assigned peer id, and its command count of 2
        // must match the two commands written below.
        WritePacketHeader(
            destination,
            assignedPeerId,
            0,
            2,
            serverSentTime,
            challenge);

        var offset = PacketHeaderSize;
        WriteCommandHeader(
            destination[offset..],
            PhotonUdpCommandType.Acknowledge,
            ControlChannel,
            PhotonUdpCommandFlags.None,
            AckCommandSize,
            0);
        // Acknowledgement body: the acknowledged reliable sequence at command bytes 12..15 and the
        // sent time being echoed at bytes 16..19.
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(offset + CommandHeaderSize, 4),
            receivedReliableSequence);
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(offset + 16, 4),
            receivedSentTime);

        // The second command begins right after the 20-byte acknowledgement, at packet byte 32.
        offset += AckCommandSize;
        WriteCommandHeader(
            destination[offset..],
            3,
            ControlChannel,
            PhotonUdpCommandFlags.Reliable,
            VerifyConnectCommandSize,
            verifyReliableSequence);
        // Verify body layout: peer id at bytes 12..13, channel count at byte 14, a zero at byte
        // 15, then int32 settings from byte 16 through 43.
        BinaryPrimitives.WriteUInt16BigEndian(
            destination.Slice(offset + CommandHeaderSize, 2),
            assignedPeerId);
        destination[offset + CommandHeaderSize + 2] = checked((byte)connect.ChannelCount);
        destination[offset + CommandHeaderSize + 3] = 0;
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(offset + 16, 4),
            connect.Mtu);
        // offset + AckCommandSize is byte 20 of this command, where the window size goes.
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(offset + AckCommandSize, 4),
            connect.WindowSize);
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(offset + 24, 4),
            connect.IncomingBandwidth);
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(offset + 28, 4),
            connect.OutgoingBandwidth);
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(offset + 32, 4),
            connect.PacketThrottleInterval);
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(offset + 36, 4),
            connect.PacketThrottleAcceleration);
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(offset + 40, 4),
            connect.PacketThrottleDeceleration);

        return packet;
    }

    /// <summary>
    /// Builds a 32-byte packet with one acknowledgement on the given channel; the two int32 body
    /// fields land at packet bytes 24 and 28, right after the 12-byte packet header and 12-byte
    /// command header.
    /// </summary>
    public static byte[] BuildAckPacket(
        ushort peerId,
        int challenge,
        int serverSentTime,
        byte channelId,
        int receivedReliableSequence,
        int receivedSentTime)
    {
        var packet = new byte[PacketHeaderSize + AckCommandSize];
        Span<byte> destination = packet;

        WritePacketHeader(
            destination,
            peerId,
            0,
            1,
            serverSentTime,
            challenge);
        WriteCommandHeader(
            destination[PacketHeaderSize..],
            PhotonUdpCommandType.Acknowledge,
            channelId,
            PhotonUdpCommandFlags.None,
            AckCommandSize,
            0);
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(24, 4),
            receivedReliableSequence);
        BinaryPrimitives.WriteInt32BigEndian(
            destination.Slice(28, 4),
            receivedSentTime);

        return packet;
    }

    public static byte[] BuildReliablePayloadPacket(
        ushort peerId,
        int challenge,
        int serverSentTime,
        byte channelId,
        int reliableSequenceNumber,
        ReadOnlySpan<byte> payload)
    {
        // Example: a 100-byte payload gives a 112-byte command and a 124-byte packet.
        var commandLength = CommandHeaderSize + payload.Length;
        var packet = new byte[PacketHeaderSize + commandLength];
        Span<byte> destination = packet;

        WritePacketHeader(
            destination,
            peerId,
            0,
            1,
            serverSentTime,
            challenge);
        WriteCommandHeader(
            destination[PacketHeaderSize..],
            6,
            channelId,
            PhotonUdpCommandFlags.Reliable,
            commandLength,
            reliableSequenceNumber);
        payload.CopyTo(destination[(PacketHeaderSize + CommandHeaderSize)..]);

        return packet;
    }

    // Photon sends large application messages as one reliable sequence of fragments.
    // The envelope describes the whole logical command, while the command body carries
    // only one fragment and its byte offset inside that logical payload.
    public static byte[] BuildFragmentPayloadPacket(
        ushort peerId,
        int challenge,
        int serverSentTime,
        byte channelId,
        int reliableSequenceNumber,
        int startSequenceNumber,
        int fragmentCount,
        int fragmentNumber,
        int totalLength,
        int fragmentOffset,
        ReadOnlySpan<byte> fragmentData)
    {
        // The command body is a 20-byte fragment header of five int32s followed by the fragment
        // bytes. Example: 500 data bytes give a 532-byte command and a 544-byte packet.
        var commandLength = CommandHeaderSize + 20 + fragmentData.Length;
        var packet = new byte[PacketHeaderSize + commandLength];
        Span<byte> destination = packet;

        WritePacketHeader(destination, peerId, 0, 1, serverSentTime, challenge);
        WriteCommandHeader(
            destination[PacketHeaderSize..],
            8,
            channelId,
            PhotonUdpCommandFlags.Reliable,
            commandLength,
            reliableSequenceNumber);

        var fragmentHeaderOffset = PacketHeaderSize + CommandHeaderSize;
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(fragmentHeaderOffset, 4), startSequenceNumber);
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(fragmentHeaderOffset + 4, 4), fragmentCount);
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(fragmentHeaderOffset + 8, 4), fragmentNumber);
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(fragmentHeaderOffset + 12, 4), totalLength);
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(fragmentHeaderOffset + 16, 4), fragmentOffset);
        fragmentData.CopyTo(destination[(fragmentHeaderOffset + 20)..]);

        return packet;
    }

    public static byte[] BuildUnreliablePayloadPacket(
        ushort peerId,
        int challenge,
        int serverSentTime,
        byte channelId,
        int reliableSequenceNumber,
        int unreliableSequenceNumber,
        ReadOnlySpan<byte> payload)
    {
        // The unreliable command adds a 4-byte unreliable sequence before the payload, yet still
        // puts the reliable sequence number in its header.
        var commandLength = CommandHeaderSize + 4 + payload.Length;
        var packet = new byte[PacketHeaderSize + commandLength];
        Span<byte> destination = packet;

        WritePacketHeader(destination, peerId, 0, 1, serverSentTime, challenge);
        WriteCommandHeader(
            destination[PacketHeaderSize..],
            7,
            channelId,
            PhotonUdpCommandFlags.None,
            commandLength,
            reliableSequenceNumber);

        var offset = PacketHeaderSize + CommandHeaderSize;
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(offset, 4), unreliableSequenceNumber);
        payload.CopyTo(destination[(offset + 4)..]);

        return packet;
    }

    /// <summary>
    /// Only the first byte and the low seven bits of the second are tested; the high bit of the
    /// second byte is ignored, and anything after is not inspected.
    /// </summary>
    public static bool IsPhotonInitRequest(ReadOnlySpan<byte> payload)
    {
        return payload.Length >= 2 &&
               payload[0] == 243 &&
               (payload[1] & 127) == 0;
    }

    /// <summary>
    /// Returns a new two-byte array on each call.
    /// </summary>
    public static byte[] BuildPhotonInitResponsePayload()
    {
        return
        [
            243,
            1
        ];
    }

    /// <summary>
    /// Accepts only an exact layout: bytes 0 and 1 as checked below, operation code at byte 2,
    /// parameter count at 3..4, parameter key at 5, type at 6, key length at 7..10, and the key
    /// from byte 11 to the end.
    /// </summary>
    public static bool TryParseInitEncryptionRequest(
        ReadOnlySpan<byte> payload,
        out byte[] clientPublicKey,
        out string error)
    {
        clientPublicKey = Array.Empty<byte>();
        error = string.Empty;

        // Twelve bytes is the 11-byte prefix plus at least one key byte.
        if (payload.Length < 12)
        {
            error = $"internal request too short: {payload.Length}";
            return false;
        }

        if (payload[0] != 243 ||
            (payload[1] & 127) != 6)
        {
            error = "not an InternalOperationRequest";
            return false;
        }

        var opCode = payload[2];
        if (opCode != 0)
        {
            error = $"unexpected internal operation code {opCode}";
            return false;
        }

        var parameterCount = BinaryPrimitives.ReadUInt16BigEndian(payload.Slice(3, 2));
        if (parameterCount != 1)
        {
            error = $"expected one parameter, got {parameterCount}";
            return false;
        }

        var parameterKey = payload[5];
        var parameterType = payload[6];
        if (parameterKey != 1 || parameterType != 120)
        {
            error = $"unexpected parameter key/type {parameterKey}/0x{parameterType:X2}";
            return false;
        }

        var rawKeyLength = BinaryPrimitives.ReadInt32BigEndian(payload.Slice(7, 4));
        // The length must fill the rest of the payload exactly, so trailing bytes are rejected.
        // Example: a 32-byte key needs a 43-byte payload.
        if (rawKeyLength <= 0 ||
            rawKeyLength > 4096 ||
            11 + rawKeyLength != payload.Length)
        {
            error = $"invalid client key length {rawKeyLength} for payload {payload.Length}";
            return false;
        }

        // The key is copied out so the result does not depend on the caller's buffer.
        clientPublicKey = payload.Slice(11, rawKeyLength).ToArray();
        return true;
    }

    // The InitEncryption response has return code 0. A typed ByteArray parameter
    // carries the server public key.
    public static byte[] BuildInitEncryptionResponsePayload(ReadOnlySpan<byte> serverPublicKey)
    {
        // Layout: three fixed bytes, the int16 return code, a byte of 42, the parameter count, key
        // and type bytes, the int32 key length, then the key. Example: a 32-byte key gives a
        // 46-byte payload.
        var payload = new byte[14 + serverPublicKey.Length];
        var destination = payload.AsSpan();
        var offset = 0;

        destination[offset++] = 243;
        destination[offset++] = 7;
        destination[offset++] = 0;
        BinaryPrimitives.WriteInt16BigEndian(destination[offset..], 0);
        offset += 2;

        destination[offset++] = 42;
        BinaryPrimitives.WriteUInt16BigEndian(destination[offset..], 1);
        offset += 2;
        destination[offset++] = 1;
        destination[offset++] = 120;
        BinaryPrimitives.WriteInt32BigEndian(destination[offset..], serverPublicKey.Length);
        offset += 4;
        serverPublicKey.CopyTo(destination[offset..]);

        return payload;
    }

    /// <summary>
    /// Fills the first 12 bytes of destination; every caller here passes flags 0 and a command
    /// count matching the commands it appends.
    /// </summary>
    private static void WritePacketHeader(
        Span<byte> destination,
        ushort peerId,
        byte flags,
        byte commandCount,
        int sentTime,
        int challenge)
    {
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(0, 2), peerId);
        destination[2] = flags;
        destination[3] = commandCount;
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(4, 4), sentTime);
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(8, 4), challenge);
    }

    /// <summary>
    /// No caller here overrides reservedByte, so byte 3 of every written command header is 4;
    /// TryReadCommandHeader reads that byte back without checking it.
    /// </summary>
    private static void WriteCommandHeader(
        Span<byte> destination,
        byte type,
        byte channelId,
        PhotonUdpCommandFlags flags,
        int length,
        int reliableSequenceNumber,
        byte reservedByte = 4)
    {
        destination[0] = type;
        destination[1] = channelId;
        destination[2] = (byte)flags;
        destination[3] = reservedByte;
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(4, 4), length);
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(8, 4), reliableSequenceNumber);
    }
}
