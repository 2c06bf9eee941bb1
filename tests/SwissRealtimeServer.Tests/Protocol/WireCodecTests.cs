/*
 * Round-trips the wire protocol through FrameIO, WireMessageCodec and ValueCodec. Client frames
 * are built by hand with a BinaryWriter, length-prefixed by FrameIO.WriteFrameAsync, read back
 * with ReadFrameAsync and split by DecodeClientFrame. Server frames from EncodeResponse,
 * EncodeEvent and EncodePong are read field by field, as a client would, after ClientReader has
 * checked the leading FrameKind byte. Parameter maps are compared through Wire.Shape on both
 * sides. The other tests feed bad lengths and bad value bytes and expect null at a cut-short
 * stream or an InvalidDataException.
 */
using System.Text;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Tests.Protocol;

public class WireCodecTests
{
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes is the largest length ReadFrameAsync accepts:
    /// LargestFrameCutShortGivesNull passes this exact length, and FrameLengthIsRefused rejects one
    /// byte more.
    /// </summary>
    private const int MaxFrame = 16 * 1024 * 1024;

    /// <summary>One value of each ValueCodec tag, with maps and arrays nested in a Hashtable.</summary>
    private static Dictionary<byte, object?> AllValues() => new()
    {
        [0] = null, [1] = true, [2] = (byte)200, [3] = (sbyte)-5, [4] = (short)-300, [5] = (ushort)60000,
        [6] = -70000, [7] = 4000000000u, [8] = long.MinValue, [9] = ulong.MaxValue, [10] = -0.0f, [11] = -2.25,
        [12] = "héllo", [13] = new byte[] { 1, 2, 3 }, [14] = new[] { "a", "" }, [15] = new[] { 1, -1 },
        [16] = new[] { true, false }, [17] = new short[] { -2, 2 }, [18] = new[] { 0.5f }, [19] = new[] { 0.25 },
        [20] = new WireVector2(1, 2), [21] = new WireVector3(1, 2, 3), [22] = new WireQuaternion(1, 2, 3, 4),
        [23] = new[] { new WireVector2(5, 6) }, [24] = new[] { new WireVector3(7, 8, 9) },
        [25] = new[] { new WireQuaternion(0, 0, 0, 1) }, [26] = new WirePhotonPlayer(7), [27] = new WireEnum("Team", 2),
        [28] = new Dictionary<object, object?>
        {
            ["list"] = new object?[] { 1, null, new Dictionary<string, object?> { ["deep"] = new Dictionary<byte, object?> { [9] = "x" } } },
            [3] = (byte)4,
        },
    };

    /// <summary>
    /// The reader decodes strings as UTF-8 for ReadString. It consumes the first byte and asserts
    /// that it is the expected frame kind, so the caller starts at the first field after the kind.
    /// </summary>
    private static BinaryReader ClientReader(byte[] body, FrameKind kind)
    {
        var reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
        Assert.Equal(kind, (FrameKind)reader.ReadByte());
        return reader;
    }

    /// <summary>
    /// Writes a 4-byte length in BitConverter (machine) byte order, followed by bodyBytes zero
    /// bytes, and rewinds the stream. The declared length can therefore differ from what is
    /// present: Header(MaxFrame, 10) claims 16,777,216 bytes but holds 10.
    /// </summary>
    private static MemoryStream Header(int length, int bodyBytes)
    {
        var stream = new MemoryStream();
        stream.Write(BitConverter.GetBytes(length));
        stream.Write(new byte[bodyBytes]);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task OperationFramedByClientIsDecodedThenStreamEnds()
    {
        var body = new MemoryStream();
        // Disposing the writer flushes it before body.ToArray(), and leaveOpen stops that disposal
        // from closing body.
        using (var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
        {
            // Field order is kind, code, reliable flag, channel, then the parameter dictionary,
            // matching the (230, true, 17) checked after decoding.
            writer.Write((byte)FrameKind.Operation);
            writer.Write((byte)230);
            writer.Write(true);
            writer.Write((byte)17);
            ValueCodec.WriteByteDictionary(writer, AllValues());
        }
        var stream = new MemoryStream();
        // WriteFrameAsync is given a fresh SemaphoreSlim with one slot, since nothing else writes
        // to this stream.
        await FrameIO.WriteFrameAsync(stream, body.ToArray(), new SemaphoreSlim(1), CancellationToken.None);
        stream.Position = 0;

        var frame = await FrameIO.ReadFrameAsync(stream, CancellationToken.None);
        var (kind, op, _) = WireMessageCodec.DecodeClientFrame(frame!);

        Assert.Equal(FrameKind.Operation, kind);
        Assert.Equal((230, true, 17), (op!.Code, op.Reliable, op.Channel));
        Assert.Equal(Wire.Shape(AllValues()), Wire.Shape(op.Parameters));
        // With the only frame consumed, a read at the end of the stream gives null rather than
        // throwing.
        Assert.Null(await FrameIO.ReadFrameAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task LargestFrameCutShortGivesNull()
    {
        Assert.Null(await FrameIO.ReadFrameAsync(Header(MaxFrame, 10), CancellationToken.None));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(MaxFrame + 1)]
    public async Task FrameLengthIsRefused(int length)
    {
        // Each header carries 4 body bytes, so the refusal comes from the length value itself and
        // not from a short read.
        await Assert.ThrowsAsync<InvalidDataException>(() => FrameIO.ReadFrameAsync(Header(length, 4), CancellationToken.None));
    }

    [Fact]
    public void ResponseIsReadByClient()
    {
        var reader = ClientReader(WireMessageCodec.EncodeResponse(new(226, -3, "no room", AllValues())), FrameKind.OperationResponse);

        // After the kind byte come the code as a byte, the return code as Int16 and the message as
        // a length-prefixed string, then the parameters.
        Assert.Equal((226, (short)-3, "no room"), (reader.ReadByte(), reader.ReadInt16(), reader.ReadString()));
        Assert.Equal(Wire.Shape(AllValues()), Wire.Shape(ValueCodec.ReadByteDictionary(reader)));
    }

    [Fact]
    public void EventIsReadByClient()
    {
        var reader = ClientReader(WireMessageCodec.EncodeEvent(new(253, -1, AllValues())), FrameKind.Event);

        // An event carries its code byte and then the Int32 sender, here -1, before its
        // parameters.
        Assert.Equal((253, -1), (reader.ReadByte(), reader.ReadInt32()));
        Assert.Equal(Wire.Shape(AllValues()), Wire.Shape(ValueCodec.ReadByteDictionary(reader)));
    }

    [Fact]
    public void PingIsAnsweredWithBothTicks()
    {
        // A ping is the kind byte followed by 8 tick bytes. Decoding it yields no OperationFrame
        // and returns the ticks as the third value.
        var ping = new byte[] { (byte)FrameKind.Ping }.Concat(BitConverter.GetBytes(123456789L)).ToArray();
        var (kind, op, ticks) = WireMessageCodec.DecodeClientFrame(ping);
        Assert.Equal((FrameKind.Ping, (OperationFrame?)null, 123456789L), (kind, op, ticks));

        // The pong repeats the client's ticks first and the second argument after them, both as
        // Int64.
        var reader = ClientReader(WireMessageCodec.EncodePong(ticks, 42), FrameKind.Pong);
        Assert.Equal((123456789L, 42L), (reader.ReadInt64(), reader.ReadInt64()));
    }

    [Theory]
    [InlineData("63")]         // unknown tag
    [InlineData("0EFFFFFFFF")] // negative array count
    [InlineData("0D10000000")] // byte array longer than the data
    public void MalformedValueIsRefused(string hex)
    {
        // Assert.Throws requires exactly InvalidDataException, so a plain end-of-stream error or a
        // failed allocation from these bytes would fail the test.
        Assert.Throws<InvalidDataException>(() => ValueCodec.Read(new BinaryReader(new MemoryStream(Wire.Bytes(hex)))));
    }
}
