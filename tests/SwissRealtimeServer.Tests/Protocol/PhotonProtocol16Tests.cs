/*
 * xUnit tests for PhotonProtocol16Codec. Event data and an operation request share one layout, so
 * events built from a set of every written value kind are decoded back through the request parser.
 * A response must equal the same parameter block behind a header of code, return code and debug
 * message. Hand-written bytes cover tags that only the reader understands and the reporting of
 * trailing bytes. Malformed input must fail with an error and empty parameters, and nesting depth
 * has a fixed limit. Decoded structures are compared through Wire.Shape.
 */
using System.Collections;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Tests.Protocol;

public class PhotonProtocol16Tests
{
    /// <summary>
    /// Each call returns a fresh dictionary, so a test can add or remove keys without changing the
    /// baseline it compares against. The edge values include -0.0f, double.Epsilon, the integer
    /// extremes, non-ASCII "é", an empty string and nulls nested inside arrays and hashtables.
    /// </summary>
    private static Dictionary<byte, object?> Values() => new()
    {
        // scalars
        [0] = null, [1] = (byte)7, [2] = true, [3] = (short)-2, [4] = int.MinValue, [5] = long.MaxValue,
        [6] = -0.0f, [7] = double.Epsilon,
        // strings and byte arrays
        [8] = "é", [9] = new byte[] { 0, 255 }, [10] = new[] { "a", "" },
        // typed arrays
        [11] = new short[] { 1 }, [12] = new[] { 1, 2 }, [13] = new long[] { 3 }, [14] = new[] { 1.5f },
        [15] = new[] { 2.5 }, [16] = new[] { true, false },
        // containers
        [17] = new object?[] { 1, null, new object[] { (byte)2 } },
        [18] = new Hashtable { ["k"] = new Hashtable { [1] = null }, [(byte)2] = new[] { "v" } },
    };

    private static PhotonOperationRequest Decode(byte[] data)
    {
        // The decoder's error is passed as the assertion message so that a failure shows its
        // reason, and success must leave the error empty.
        Assert.True(PhotonProtocol16Codec.TryDeserializeOperationRequest(data, out var request, out var error), error);
        Assert.Equal("", error);
        return request;
    }

    [Fact]
    public void EventOfEveryWrittenTagDecodes()
    {
        var parameters = Values();
        parameters[19] = new PhotonCustomType(0x56, [1, 2, 3]);

        var decoded = Decode(PhotonProtocol16Codec.SerializeEventData(201, parameters));

        Assert.Equal(201, decoded.OperationCode);
        // The custom type is checked field by field, then removed, because the Values() baseline
        // has no key 19.
        var custom = Assert.IsType<PhotonCustomType>(decoded.Parameters[19]);
        Assert.Equal(0x56, custom.Code);
        Assert.Equal([1, 2, 3], custom.Data);
        decoded.Parameters.Remove(19);
        Assert.Equal(Wire.Shape(Values()), Wire.Shape(decoded.Parameters));
    }

    [Fact]
    public void ResponseHeadsTheEventLayoutWithReturnCodeAndDebugMessage()
    {
        // Slicing from 1 drops the event's leading code byte, which leaves only the parameter
        // block that the response must repeat.
        var tail = PhotonProtocol16Codec.SerializeEventData(9, Values())[1..];

        // Trace of the header: code 09, -2 as FFFE, string tag 0x73, UInt16 length 2, then "é" in
        // UTF-8 as C3 A9.
        Assert.Equal(Wire.Bytes("09 FFFE 73 0002 C3A9").Concat(tail), PhotonProtocol16Codec.SerializeOperationResponse(9, -2, "é", Values()));
        // With no debug message and no parameters the response is the code, return code 0, the Nil
        // byte 0x2A and a zero count.
        Assert.Equal(Wire.Bytes("09 0000 2A 0000"), PhotonProtocol16Codec.SerializeOperationResponse(9, 0));
    }

    [Fact]
    public void ReadOnlyTagsDecodeAndTrailingBytesAreReported()
    {
        var data = Wire.Bytes("05 0003" +
            "01 44 73 00 0001 0001 61 69 00000007" + // Dictionary<string, tagged>: {"a": 7}
            "02 6E 00000002 00000001 00000002" +     // int array
            "03 79 0002 62 0102" +                   // typed byte array
            "00");

        // The single trailing 00 does not fail the decode; it is reported only through the error
        // text while the method still returns true.
        Assert.True(PhotonProtocol16Codec.TryDeserializeOperationRequest(data, out var request, out var error));
        Assert.Equal("decoded with 1 trailing byte(s)", error);
        var expected = new Dictionary<byte, object?>
        {
            [1] = new Dictionary<object, object?> { ["a"] = 7 }, [2] = new[] { 1, 2 }, [3] = new byte[] { 1, 2 },
        };
        Assert.Equal(Wire.Shape(expected), Wire.Shape(request.Parameters));
    }

    [Theory]
    [InlineData("05 0001 01 69 0000")] // int cut short
    [InlineData("05 0001 01 01 00")]   // unknown tag
    public void MalformedRequestFails(string hex)
    {
        Assert.False(PhotonProtocol16Codec.TryDeserializeOperationRequest(Wire.Bytes(hex), out var request, out var error));
        Assert.NotEmpty(error);
        // A failed decode still returns a Parameters dictionary, empty rather than null.
        Assert.Empty(request.Parameters);
    }

    [Fact]
    public void NestingDeeperThanSixteenFails()
    {
        object nested = 1;
        // Each pass wraps one more object[] around the int, so depths 1 to 16 must decode and
        // depth 17 must fail, which pins the limit exactly.
        for (var depth = 1; depth <= 17; depth++)
        {
            nested = new object[] { nested };
            var data = PhotonProtocol16Codec.SerializeEventData(0, new() { [0] = nested });
            Assert.Equal(depth <= 16, PhotonProtocol16Codec.TryDeserializeOperationRequest(data, out _, out _));
        }
    }
}
