/*
 * Encodes server-to-client frames and decodes client-to-server frames with BinaryWriter and
 * BinaryReader, which use little-endian integers and length-prefixed UTF-8 strings. Every frame
 * starts with one FrameKind byte, and ValueCodec writes and reads the parameter dictionaries. Both
 * ends must use the same field order.
 */
using System.Text;

namespace SwissRealtimeServer.Protocol;

// The numbers are chosen here once, after the UDP payload's message types (2 operation,
// 3 response, 4 event); ping and pong follow them.
internal enum FrameKind : byte { Operation = 2, OperationResponse = 3, Event = 4, Ping = 5, Pong = 6 }

internal static class WireMessageCodec
{
    /// <summary>
    /// Layout: kind byte, Code, ReturnCode, the debug message (null sent as an empty string), then
    /// the parameter dictionary.
    /// </summary>
    public static byte[] EncodeResponse(OperationResponseFrame frame)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        writer.Write((byte)FrameKind.OperationResponse);
        writer.Write(frame.Code);
        writer.Write(frame.ReturnCode);
        writer.Write(frame.DebugMessage ?? string.Empty);
        ValueCodec.WriteByteDictionary(writer, frame.Parameters);
        return ms.ToArray();
    }

    public static byte[] EncodeEvent(EventFrame frame)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        writer.Write((byte)FrameKind.Event);
        writer.Write(frame.Code);
        writer.Write(frame.Sender);
        ValueCodec.WriteByteDictionary(writer, frame.Parameters);
        return ms.ToArray();
    }

    /// <summary>
    /// The frame is the kind byte followed by two 8-byte longs, 17 bytes in all.
    /// </summary>
    public static byte[] EncodePong(long clientTicks, long serverTicks)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        writer.Write((byte)FrameKind.Pong);
        writer.Write(clientTicks);
        writer.Write(serverTicks);
        return ms.ToArray();
    }

    /// <summary>
    /// An operation yields its code, ack flag, channel and parameters with ticks 0, and a ping
    /// yields only its 8-byte tick value. Any other byte is cast into FrameKind without checking
    /// and returned with no operation. A body too short for its fields makes BinaryReader throw
    /// EndOfStreamException.
    /// </summary>
    public static (FrameKind Kind, OperationFrame? Operation, long PingTicks) DecodeClientFrame(byte[] body)
    {
        using var ms = new MemoryStream(body, writable: false);
        using var reader = new BinaryReader(ms, Encoding.UTF8, leaveOpen: true);
        var kind = (FrameKind)reader.ReadByte();
        if (kind == FrameKind.Operation)
        {
            var code = reader.ReadByte();
            var requireAck = reader.ReadBoolean();
            var channel = reader.ReadByte();
            var parameters = ValueCodec.ReadByteDictionary(reader);
            return (kind, new OperationFrame(code, requireAck, channel, parameters), 0);
        }
        if (kind == FrameKind.Ping)
            return (kind, null, reader.ReadInt64());
        return (kind, null, 0);
    }
}
