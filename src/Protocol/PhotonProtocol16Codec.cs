/*
 * Encodes and decodes Photon Protocol16 operation payloads: a one-byte code, then a big-endian
 * ushort parameter count, then key and type-tagged value pairs. Decoding goes through the
 * span-backed Reader, whose ReadValue dispatches on the type byte and recurses for containers
 * under a depth limit; any exception inside becomes a false result with the message as error.
 * Encoding writes responses and events to a MemoryStream through WriteValue, which picks the type
 * tag from each value's runtime type. All multi-byte integers and float bit patterns are
 * big-endian, and Describe renders a decoded request as one log line.
 */
using System.Buffers.Binary;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;

namespace SwissRealtimeServer.Protocol;

/// <summary>
/// Photon Protocol16 codec for inner operation requests/responses.
/// The UDP packet layer wraps these bytes; this layer does not know about UDP pings.
/// </summary>
internal static class PhotonProtocol16Codec
{
    /// <summary>
    /// Type tags as they appear on the wire; Unknown is only used by ReadDictionary to mean that
    /// each entry carries its own type byte.
    /// </summary>
    private const byte Unknown = 0;
    private const byte Nil = 42;
    private const byte TByte = 98;
    private const byte TBool = 111;
    private const byte TShort = 107;
    private const byte TInteger = 105;
    private const byte TLong = 108;
    private const byte TFloat = 102;
    private const byte TDouble = 100;
    private const byte TString = 115;
    private const byte TByteArray = 120;
    private const byte TStringArray = 97;
    private const byte TObjectArray = 122;
    private const byte THashtable = 104;
    private const byte TDictionary = 68;
    private const byte TArray = 121;
    private const byte TIntArray = 110;
    private const byte TCustom = 99;

    /// <summary>
    /// Reads an operation code, a ushort parameter count and that many key, type byte and value
    /// triples. It returns true even when bytes remain after the last parameter, and then error
    /// describes the leftover count. Any read or format failure is caught and returned as false
    /// with the exception message.
    /// </summary>
    public static bool TryDeserializeOperationRequest(
        ReadOnlySpan<byte> data,
        out PhotonOperationRequest request,
        out string error)
    {
        // Assigned before the try so the out parameters hold an empty request and an empty error
        // on every path, including failure.
        request = new PhotonOperationRequest(0, new Dictionary<byte, object?>());
        error = string.Empty;
        try
        {
            var reader = new Reader(data);
            var operationCode = reader.ReadByte();
            var parameterCount = reader.ReadUInt16();
            // Capacity comes from the wire count, which the ushort bounds to 65535, so a large
            // count cannot force a huge allocation.
            var parameters = new Dictionary<byte, object?>(parameterCount);
            for (var i = 0; i < parameterCount; i++)
            {
                var key = reader.ReadByte();
                var type = reader.ReadByte();
                // Indexer assignment rather than Add, so a repeated key overwrites the earlier
                // value instead of throwing.
                parameters[key] = reader.ReadValue(type, depth: 0);
            }

            // Trailing bytes are reported but not treated as failure, so callers must check error
            // as well as the return value.
            if (reader.Remaining != 0)
                error = $"decoded with {reader.Remaining} trailing byte(s)";
            request = new PhotonOperationRequest(operationCode, parameters);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes the operation code, the big-endian return code, the debug message as a tagged value
    /// (Nil or string), then the parameter count and the key and value pairs. For example, opcode 5
    /// with return code 0, no message and no parameters gives 05 00 00 2A 00 00.
    /// </summary>
    public static byte[] SerializeOperationResponse(
        byte operationCode,
        short returnCode,
        string? debugMessage = null,
        Dictionary<byte, object?>? parameters = null)
    {
        using var stream = new MemoryStream();
        stream.WriteByte(operationCode);
        WriteInt16(stream, returnCode);
        // Null and empty messages both go out as Nil, so a receiver never sees an empty string in
        // this slot.
        if (string.IsNullOrEmpty(debugMessage))
        {
            stream.WriteByte(Nil);
        }
        else
        {
            stream.WriteByte(TString);
            WriteString(stream, debugMessage);
        }

        parameters ??= new Dictionary<byte, object?>();
        // Keys are bytes, so the count stays at or below 256 and always fits the ushort field.
        WriteUInt16(stream, checked((ushort)parameters.Count));
        foreach (var (key, value) in parameters)
        {
            stream.WriteByte(key);
            WriteValue(stream, value);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Uses the response layout without the return code and debug message: the event code, the
    /// parameter count, then a key and a tagged value for each parameter.
    /// </summary>
    public static byte[] SerializeEventData(
        byte eventCode,
        Dictionary<byte, object?>? parameters = null)
    {
        using var stream = new MemoryStream();
        stream.WriteByte(eventCode);
        parameters ??= new Dictionary<byte, object?>();
        WriteUInt16(stream, checked((ushort)parameters.Count));
        foreach (var (key, value) in parameters)
        {
            stream.WriteByte(key);
            WriteValue(stream, value);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Produces one line such as op=3 params=2 [1=Int32:7] [9=null], listing parameters by
    /// ascending key whatever the dictionary order.
    /// </summary>
    public static string Describe(PhotonOperationRequest request)
    {
        var sb = new StringBuilder();
        sb.Append("op=").Append(request.OperationCode).Append(" params=").Append(request.Parameters.Count);
        foreach (var (key, value) in request.Parameters.OrderBy(static x => x.Key))
            sb.Append(" [").Append(key).Append('=').Append(DescribeValue(value)).Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Byte arrays show at most their first 24 bytes as hex, with ... appended when longer.
    /// Containers show only their size, and other values show their runtime type name and ToString.
    /// </summary>
    private static string DescribeValue(object? value)
        => value switch
        {
            null => "null",
            byte[] bytes => $"byte[{bytes.Length}] {Convert.ToHexString(bytes.AsSpan(0, Math.Min(24, bytes.Length)))}{(bytes.Length > 24 ? "..." : "")}",
            PhotonCustomType c => $"custom[0x{c.Code:X2}, {c.Data.Length} bytes]",
            string[] strings => $"string[{strings.Length}]",
            object[] values => $"object[{values.Length}]",
            IDictionary dict => $"dictionary[{dict.Count}]",
            _ => $"{value.GetType().Name}:{value}",
        };

    /// <summary>
    /// Chooses the type tag from the runtime type and recurses for object arrays and dictionaries,
    /// with no depth limit on this side. string[] must come before object[], because array
    /// covariance would otherwise send string arrays to the object branch. Primitive arrays are
    /// written as TArray with one element tag followed by the raw elements, which the Reader turns
    /// back into the matching typed array.
    /// </summary>
    private static void WriteValue(Stream stream, object? value)
    {
        switch (value)
        {
            case null:
                stream.WriteByte(Nil);
                break;
            case byte b:
                stream.WriteByte(TByte);
                stream.WriteByte(b);
                break;
            case bool b:
                stream.WriteByte(TBool);
                stream.WriteByte(b ? (byte)1 : (byte)0);
                break;
            case short s:
                stream.WriteByte(TShort);
                WriteInt16(stream, s);
                break;
            case int i:
                stream.WriteByte(TInteger);
                WriteInt32(stream, i);
                break;
            case long l:
                stream.WriteByte(TLong);
                WriteInt64(stream, l);
                break;
            case float f:
                stream.WriteByte(TFloat);
                // Floats travel as their IEEE 754 bit pattern in a big-endian Int32, matching
                // ReadFloat.
                WriteInt32(stream, BitConverter.SingleToInt32Bits(f));
                break;
            case double d:
                stream.WriteByte(TDouble);
                WriteInt64(stream, BitConverter.DoubleToInt64Bits(d));
                break;
            case PhotonCustomType c:
                stream.WriteByte(TCustom);
                stream.WriteByte(c.Code);
                // The custom payload length is a ushort, so data longer than 65535 bytes throws
                // OverflowException.
                WriteUInt16(stream, checked((ushort)c.Data.Length));
                stream.Write(c.Data);
                break;
            case string s:
                stream.WriteByte(TString);
                WriteString(stream, s);
                break;
            case byte[] bytes:
                stream.WriteByte(TByteArray);
                // Byte arrays use a signed 32-bit length, unlike the ushort lengths of strings and
                // other arrays.
                WriteInt32(stream, bytes.Length);
                stream.Write(bytes);
                break;
            case string[] strings:
                stream.WriteByte(TStringArray);
                WriteUInt16(stream, checked((ushort)strings.Length));
                foreach (var s in strings)
                    WriteString(stream, s);
                break;
            case short[] shorts:
                stream.WriteByte(TArray);
                WriteUInt16(stream, checked((ushort)shorts.Length));
                stream.WriteByte(TShort);
                foreach (var s in shorts)
                    WriteInt16(stream, s);
                break;
            case int[] ints:
                stream.WriteByte(TArray);
                WriteUInt16(stream, checked((ushort)ints.Length));
                stream.WriteByte(TInteger);
                foreach (var i in ints)
                    WriteInt32(stream, i);
                break;
            case long[] longs:
                stream.WriteByte(TArray);
                WriteUInt16(stream, checked((ushort)longs.Length));
                stream.WriteByte(TLong);
                foreach (var l in longs)
                    WriteInt64(stream, l);
                break;
            case float[] floats:
                stream.WriteByte(TArray);
                WriteUInt16(stream, checked((ushort)floats.Length));
                stream.WriteByte(TFloat);
                foreach (var f in floats)
                    WriteInt32(stream, BitConverter.SingleToInt32Bits(f));
                break;
            case double[] doubles:
                stream.WriteByte(TArray);
                WriteUInt16(stream, checked((ushort)doubles.Length));
                stream.WriteByte(TDouble);
                foreach (var d in doubles)
                    WriteInt64(stream, BitConverter.DoubleToInt64Bits(d));
                break;
            case bool[] bools:
                stream.WriteByte(TArray);
                WriteUInt16(stream, checked((ushort)bools.Length));
                stream.WriteByte(TBool);
                foreach (var b in bools)
                    stream.WriteByte(b ? (byte)1 : (byte)0);
                break;
            case object[] objects:
                stream.WriteByte(TObjectArray);
                WriteUInt16(stream, checked((ushort)objects.Length));
                foreach (var nested in objects)
                    WriteValue(stream, nested);
                break;
            // Any IDictionary, including a generic Dictionary, goes out with the Hashtable tag and
            // tagged keys and values, so a nested Dictionary<byte, object?> is read back as a
            // Hashtable.
            case IDictionary dictionary:
                stream.WriteByte(THashtable);
                WriteUInt16(stream, checked((ushort)dictionary.Count));
                foreach (DictionaryEntry entry in dictionary)
                {
                    WriteValue(stream, entry.Key);
                    WriteValue(stream, entry.Value);
                }
                break;
            default:
                // Unlisted types such as char, uint or List<T> throw here, and the serialize
                // methods do not catch it, so the exception reaches their caller.
                throw new NotSupportedException("Protocol16 response type not supported: " + value.GetType().FullName);
        }
    }

    /// <summary>
    /// The ushort prefix holds the UTF-8 byte length, not the character count; for example "é" is
    /// written as 00 02 C3 A9.
    /// </summary>
    private static void WriteString(Stream stream, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteUInt16(stream, checked((ushort)bytes.Length));
        stream.Write(bytes);
    }

    /// <summary>
    /// Each writer formats big-endian into a stack buffer, so no array is allocated for each
    /// number.
    /// </summary>
    private static void WriteUInt16(Stream s, ushort v)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(b, v);
        s.Write(b);
    }
    private static void WriteInt16(Stream s, short v)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteInt16BigEndian(b, v);
        s.Write(b);
    }
    private static void WriteInt32(Stream s, int v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, v);
        s.Write(b);
    }
    private static void WriteInt64(Stream s, long v)
    {
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(b, v);
        s.Write(b);
    }

    /// <summary>
    /// Cursor over the input span; as a ref struct it lives only on the stack for one decode. Every
    /// read calls Need first, so reading past the end throws EndOfStreamException instead of
    /// returning partial data, and _offset advances only after the bytes are read.
    /// </summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _offset;
        public Reader(ReadOnlySpan<byte> data) { _data = data; _offset = 0; }
        /// <summary>
        /// TryDeserializeOperationRequest checks this after the last parameter to detect trailing
        /// bytes.
        /// </summary>
        public int Remaining => _data.Length - _offset;

        public byte ReadByte()
        {
            Need(1);
            return _data[_offset++];
        }
        public ushort ReadUInt16()
        {
            Need(2);
            var value = BinaryPrimitives.ReadUInt16BigEndian(_data.Slice(_offset, 2));
            _offset += 2;
            return value;
        }
        public short ReadInt16()
        {
            Need(2);
            var value = BinaryPrimitives.ReadInt16BigEndian(_data.Slice(_offset, 2));
            _offset += 2;
            return value;
        }
        public int ReadInt32()
        {
            Need(4);
            var value = BinaryPrimitives.ReadInt32BigEndian(_data.Slice(_offset, 4));
            _offset += 4;
            return value;
        }
        public long ReadInt64()
        {
            Need(8);
            var value = BinaryPrimitives.ReadInt64BigEndian(_data.Slice(_offset, 8));
            _offset += 8;
            return value;
        }
        public float ReadFloat() => BitConverter.Int32BitsToSingle(ReadInt32());
        public double ReadDouble() => BitConverter.Int64BitsToDouble(ReadInt64());
        /// <summary>
        /// Copies the slice out, so the returned array does not depend on the input span.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            // Negative counts can arrive from ReadInt32 in the byte-array case, and they are
            // rejected before Need.
            if (count < 0) throw new InvalidDataException("negative byte count");
            Need(count);
            var bytes = _data.Slice(_offset, count).ToArray();
            _offset += count;
            return bytes;
        }
        public string ReadString()
        {
            var length = ReadUInt16();
            return Encoding.UTF8.GetString(ReadBytes(length));
        }

        /// <summary>
        /// Dispatches on the type tag; container tags pass depth + 1, so each container level adds
        /// one, and any value read at a depth above 16 throws. TIntArray and TDictionary are
        /// accepted here although WriteValue never emits them.
        /// </summary>
        public object? ReadValue(byte type, int depth)
        {
            if (depth > 16) throw new InvalidDataException("Protocol16 nesting too deep");
            return type switch
            {
                Nil => null,
                TByte => ReadByte(),
                TBool => ReadByte() != 0,
                TShort => ReadInt16(),
                TInteger => ReadInt32(),
                TLong => ReadInt64(),
                TFloat => ReadFloat(),
                TDouble => ReadDouble(),
                TString => ReadString(),
                TByteArray => ReadBytes(ReadInt32()),
                TStringArray => ReadStringArray(),
                TObjectArray => ReadObjectArray(depth + 1),
                THashtable => ReadHashtable(depth + 1),
                TDictionary => ReadDictionary(depth + 1),
                TArray => ReadTypedArray(depth + 1),
                TIntArray => ReadIntArray(),
                TCustom => ReadCustomType(),
                _ => throw new InvalidDataException($"Unsupported Protocol16 type 0x{type:X2} at offset {_offset - 1}"),
            };
        }

        /// <summary>
        /// Keeps the code byte and the raw payload without interpreting them, the inverse of the
        /// TCustom case in WriteValue.
        /// </summary>
        private PhotonCustomType ReadCustomType()
        {
            var code = ReadByte();
            var length = ReadUInt16();
            return new PhotonCustomType(code, ReadBytes(length));
        }

        private string[] ReadStringArray()
        {
            var length = ReadUInt16();
            var values = new string[length];
            for (var i = 0; i < length; i++)
                values[i] = ReadString();
            return values;
        }

        /// <summary>
        /// Unlike other arrays, the length is an Int32, so it is checked against the bytes left
        /// (four per element) before allocating. For example, a length of 1000 with 40 bytes
        /// remaining throws before the array is created.
        /// </summary>
        private int[] ReadIntArray()
        {
            var length = ReadInt32();
            if (length < 0) throw new InvalidDataException("negative int array length");
            if (length > Remaining / 4)
                throw new EndOfStreamException($"Protocol16 int array of {length} element(s) at {_offset} exceeds remaining {Remaining}");
            var values = new int[length];
            for (var i = 0; i < length; i++)
                values[i] = ReadInt32();
            return values;
        }

        /// <summary>
        /// Each element carries its own type tag, so an array may mix types.
        /// </summary>
        private object?[] ReadObjectArray(int depth)
        {
            var length = ReadUInt16();
            var values = new object?[length];
            for (var i = 0; i < length; i++)
                values[i] = ReadValue(ReadByte(), depth);
            return values;
        }

        /// <summary>
        /// Keys and values each carry a type tag. A Nil key reads as null and the Hashtable indexer
        /// then throws, which the caller's catch turns into a failed decode; a repeated key keeps
        /// the last value.
        /// </summary>
        private Hashtable ReadHashtable(int depth)
        {
            var length = ReadUInt16();
            var table = new Hashtable(length);
            for (var i = 0; i < length; i++)
            {
                var key = ReadValue(ReadByte(), depth);
                var value = ReadValue(ReadByte(), depth);
                table[key!] = value;
            }
            return table;
        }

        /// <summary>
        /// The header gives one key type and one value type for all entries, and Unknown (0) on
        /// either side means every entry carries its own tag for that side. Entries with a null key
        /// are skipped instead of failing, unlike in ReadHashtable.
        /// </summary>
        private object? ReadDictionary(int depth)
        {
            var keyType = ReadByte();
            var valueType = ReadByte();
            var length = ReadUInt16();
            var table = new Dictionary<object, object?>(length);
            for (var i = 0; i < length; i++)
            {
                var key = ReadValue(keyType == Unknown ? ReadByte() : keyType, depth);
                var value = ReadValue(valueType == Unknown ? ReadByte() : valueType, depth);
                if (key != null)
                    table[key] = value;
            }
            return table;
        }

        /// <summary>
        /// The header is a ushort element count followed by one element tag shared by every
        /// element. The listed primitive tags and string fill a typed array; any other tag fills an
        /// object array, with ReadValue called per element and no per-element tag.
        /// </summary>
        private Array ReadTypedArray(int depth)
        {
            var length = ReadUInt16();
            var type = ReadByte();
            // Rejected before the switch, so a dictionary element tag never reaches the generic
            // branch.
            if (type == TDictionary)
                throw new InvalidDataException("dictionary arrays are not supported in diagnostic parser");
            switch (type)
            {
                case TByte:
                {
                    var values = new byte[length];
                    for (var i = 0; i < length; i++) values[i] = ReadByte();
                    return values;
                }
                case TShort:
                {
                    var values = new short[length];
                    for (var i = 0; i < length; i++) values[i] = ReadInt16();
                    return values;
                }
                case TInteger:
                {
                    var values = new int[length];
                    for (var i = 0; i < length; i++) values[i] = ReadInt32();
                    return values;
                }
                case TLong:
                {
                    var values = new long[length];
                    for (var i = 0; i < length; i++) values[i] = ReadInt64();
                    return values;
                }
                case TBool:
                {
                    var values = new bool[length];
                    for (var i = 0; i < length; i++) values[i] = ReadByte() != 0;
                    return values;
                }
                case TFloat:
                {
                    var values = new float[length];
                    for (var i = 0; i < length; i++) values[i] = ReadFloat();
                    return values;
                }
                case TDouble:
                {
                    var values = new double[length];
                    for (var i = 0; i < length; i++) values[i] = ReadDouble();
                    return values;
                }
                case TString:
                {
                    var values = new string[length];
                    for (var i = 0; i < length; i++) values[i] = ReadString();
                    return values;
                }
                default:
                {
                    // The shared tag is reused for each element, so an array of arrays or object
                    // arrays recurses through ReadValue, where the depth limit applies.
                    var values = new object?[length];
                    for (var i = 0; i < length; i++) values[i] = ReadValue(type, depth);
                    return values;
                }
            }
        }

        /// <summary>
        /// Also rejects negative counts, so a caller passing a computed length cannot move the
        /// cursor backwards.
        /// </summary>
        private void Need(int count)
        {
            if (count < 0 || _offset + count > _data.Length)
                throw new EndOfStreamException($"Protocol16 needs {count} byte(s) at {_offset}, remaining {Remaining}");
        }
    }
}
