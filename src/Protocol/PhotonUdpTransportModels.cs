/*
 * Declares immutable value types for a UDP packet header, the header of each command inside a
 * packet, and connection parameters, along with a command-type code and a flag set. These types
 * only hold fields and do no parsing themselves.
 */
using System;
using System.Buffers;
using System.Threading.Channels;

namespace SwissRealtimeServer.Protocol;

/// <summary>
/// The enum is backed by a byte, matching the one-byte Flags field of PhotonUdpCommandHeader.
/// </summary>
[Flags]
internal enum PhotonUdpCommandFlags : byte { None = 0, Reliable = 1 }

internal static class PhotonUdpCommandType
{
    public const byte Acknowledge = 1;
}

internal readonly record struct PhotonUdpPacketHeader(
    ushort PeerId,
    byte Flags,
    byte CommandCount,
    int SentTime,
    int Challenge);

internal readonly record struct PhotonUdpCommandHeader(
    byte Type,
    byte ChannelId,
    PhotonUdpCommandFlags Flags,
    byte Reserved,
    int Length,
    int ReliableSequenceNumber);

internal readonly record struct PhotonUdpConnectData(
    int Mtu,
    int WindowSize,
    int ChannelCount,
    int IncomingBandwidth,
    int OutgoingBandwidth,
    int PacketThrottleInterval,
    int PacketThrottleAcceleration,
    int PacketThrottleDeceleration);
