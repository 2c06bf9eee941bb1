/*
 * Sorts a raw UDP datagram into a kind with a readable reason before any full decode. Oversized
 * payloads and a fixed 13-byte probe pattern are recognised first. Anything else is tested as a
 * legacy Photon packet: the code checks the command-count byte and the minimum length for that
 * many commands, then walks each command header with PhotonUdpProtocol.TryReadCommandHeader.
 */
using System.Buffers.Binary;

namespace SwissRealtimeServer.Protocol;

internal enum PhotonUdpDatagramKind
{
    Empty,
    Oversized,
    Probe,
    LegacyPhoton,
    UnknownShort,
    MalformedLegacyCandidate
}

/// <summary>
/// Marker and Tail are filled only for probes. ParsedCommandCount and ParsedBytes are filled only
/// for accepted legacy packets and for a command rejected during the walk, and stay 0 otherwise.
/// </summary>
internal readonly record struct PhotonUdpDatagramClassification(
    PhotonUdpDatagramKind Kind,
    string Reason,
    byte Marker = 0,
    byte Tail = 0,
    int ParsedCommandCount = 0,
    int ParsedBytes = 0);

internal static class PhotonUdpDatagramClassifier
{
    /// <summary>
    /// Largest UDP payload over IPv4: 65535 minus the 8-byte UDP header and the 20-byte IP header.
    /// </summary>
    public const int MaxUdpPayloadBytes = 65507;
    /// <summary>
    /// Upper bound on the command-count byte; larger counts are reported as malformed without
    /// parsing.
    /// </summary>
    public const int MaxLegacyCommandsPerPacket = 64;

    public static PhotonUdpDatagramClassification Classify(ReadOnlySpan<byte> data)
    {
        if (data.Length > MaxUdpPayloadBytes)
            return new(PhotonUdpDatagramKind.Oversized, $"UDP payload exceeds {MaxUdpPayloadBytes} bytes");
        // Checked before the length and header tests, so the probe pattern gets its own kind.
        if (TryClassifyProbe(data, out var marker, out var tail))
            return new(PhotonUdpDatagramKind.Probe,
                "13-byte repeated-prefix probe; not a legacy Photon packet", marker, tail);

        const int minimum = PhotonUdpProtocol.PacketHeaderSize + PhotonUdpProtocol.CommandHeaderSize;
        if (data.Length < minimum)
            return new(PhotonUdpDatagramKind.UnknownShort,
                $"too short for legacy packet+command headers: {data.Length} < {minimum}");

        // The command count is the fourth byte of the packet header.
        var commandCount = data[3];
        if (commandCount == 0)
            return new(PhotonUdpDatagramKind.MalformedLegacyCandidate, "legacy header candidate has commandCount=0");
        if (commandCount > MaxLegacyCommandsPerPacket)
            return new(PhotonUdpDatagramKind.MalformedLegacyCandidate,
                $"legacy header candidate has excessive commandCount={commandCount}");

        // The long arithmetic keeps the product from overflowing; with at most 64 commands the
        // bound is 780, and for example 3 commands need 48 bytes.
        var minimumForCommands = 12L + commandCount * 12L;
        if (minimumForCommands > data.Length)
            return new(PhotonUdpDatagramKind.MalformedLegacyCandidate,
                $"command headers require at least {minimumForCommands} bytes, packet has {data.Length}");

        var offset = PhotonUdpProtocol.PacketHeaderSize;
        for (var i = 0; i < commandCount; i++)
        {
            if (!PhotonUdpProtocol.TryReadCommandHeader(data, offset, out var command, out var reason))
                return new(PhotonUdpDatagramKind.MalformedLegacyCandidate,
                    $"command[{i}] rejected: {reason}", ParsedCommandCount: i, ParsedBytes: offset);
            // Advances by the command's own length, so the next header is read where this command
            // ends.
            offset += command.Length;
        }

        // Leftover bytes after the last command still count as a legacy packet; only the reason
        // text changes.
        return new(PhotonUdpDatagramKind.LegacyPhoton,
            offset == data.Length
                ? "complete legacy Photon packet"
                : $"legacy Photon packet with {data.Length - offset} trailing byte(s)",
            ParsedCommandCount: commandCount,
            ParsedBytes: offset);
    }

    /// <summary>
    /// Matches exactly 13 bytes whose first twelve are all 125; the last byte can be anything and
    /// is returned as tail. For example, twelve 125s followed by 0 match with marker 125 and tail
    /// 0.
    /// </summary>
    private static bool TryClassifyProbe(ReadOnlySpan<byte> data, out byte marker, out byte tail)
    {
        marker = 0;
        tail = 0;
        if (data.Length != 13)
            return false;
        marker = data[0];
        tail = data[12];
        if (marker != 125)
            return false;
        for (var i = 1; i < 12; i++)
        {
            if (data[i] != marker)
                return false;
        }
        return true;
    }
}
