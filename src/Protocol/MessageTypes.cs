/*
 * Encodes and decodes a self-describing binary value format in which every value is one tag byte
 * followed by its payload. Write picks the tag by pattern-matching on the runtime type, and it
 * recurses into arrays, dictionaries and enum wrappers. Read switches on the tag and calls typed
 * helpers, and most of those helpers size their result through ReadCount before allocating.
 * ReadByteDictionary and WriteByteDictionary handle maps without a leading tag, which is the same
 * map type held by the three frame records at the end of the file.
 */
using System.Runtime.CompilerServices;

namespace SwissRealtimeServer.Protocol;

internal static class ValueCodec
{
    /// <summary>
    /// The numeric values are the wire format, so renumbering a member breaks compatibility with
    /// data already encoded. Read casts any byte to Tag, so a byte that matches no handled member
    /// reaches the default arm and throws.
    /// </summary>
    private enum Tag : byte
    {
        Null = 0,
        Bool = 1,
        Byte = 2,
        SByte = 3,
        Int16 = 4,
        UInt16 = 5,
        Int32 = 6,
        UInt32 = 7,
        Int64 = 8,
        UInt64 = 9,
        Single = 10,
        Double = 11,
        String = 12,
        ByteArray = 13,
        ObjectArray = 14,
        StringArray = 15,
        Int32Array = 16,
        Hashtable = 17,
        ByteDictionary = 18,
        StringDictionary = 19,
        BoolArray = 20,
        ByteTypedArray = 21,
        Vector2 = 30,
        Vector3 = 31,
        Quaternion = 32,
        PhotonPlayer = 33,
        Int16Array = 34,
        SingleArray = 35,
        DoubleArray = 36,
        Vector2Array = 37,
        Vector3Array = 38,
        QuaternionArray = 39,
        EnumValue = 40
    }

    /// <summary>
    /// The count is written as a four-byte int, followed by the key byte and the tagged value for
    /// each entry. No tag precedes the map itself, so the ByteDictionary case of Write writes its
    /// tag first.
    /// </summary>
    public static void WriteByteDictionary(BinaryWriter bw, Dictionary<byte, object?> values)
    {
        bw.Write(values.Count);
        foreach (var kv in values)
        {
            bw.Write(kv.Key);
            Write(bw, kv.Value);
        }
    }

    public static Dictionary<byte, object?> ReadByteDictionary(BinaryReader br)
    {
        // Each entry takes at least two bytes, the key and a value tag, which gives the minimum
        // element size of 2. A repeated key overwrites the earlier value through the indexer
        // rather than throwing.
        var count = ReadCount(br, 2);
        var values = new Dictionary<byte, object?>(count);
        for (var i = 0; i < count; i++)
            values[br.ReadByte()] = Read(br);
        return values;
    }

    /// <summary>
    /// Each integer width keeps its own tag, so Read returns the same boxed CLR type that was
    /// written; an int 5 comes back as an int, not a long.
    /// </summary>
    public static void Write(BinaryWriter bw, object? value)
    {
        // Case order matters. Because of array covariance, a string[] also matches object?[] and
        // Array, so the typed array cases must stay above those two, and object?[] must stay above
        // Array. A uint[], ushort[] or sbyte[] also passes the int[], short[] or byte[] test, so
        // those cases check the exact type and the others take the Array fallback.
        switch (value)
        {
            case null:
                bw.Write((byte)Tag.Null);
                break;
            case bool b:
                bw.Write((byte)Tag.Bool);
                bw.Write(b);
                break;
            case byte b:
                bw.Write((byte)Tag.Byte);
                bw.Write(b);
                break;
            case sbyte b:
                bw.Write((byte)Tag.SByte);
                bw.Write(b);
                break;
            case short h:
                bw.Write((byte)Tag.Int16);
                bw.Write(h);
                break;
            case ushort h:
                bw.Write((byte)Tag.UInt16);
                bw.Write(h);
                break;
            case int i:
                bw.Write((byte)Tag.Int32);
                bw.Write(i);
                break;
            case uint i:
                bw.Write((byte)Tag.UInt32);
                bw.Write(i);
                break;
            case long l:
                bw.Write((byte)Tag.Int64);
                bw.Write(l);
                break;
            case ulong l:
                bw.Write((byte)Tag.UInt64);
                bw.Write(l);
                break;
            case float f:
                bw.Write((byte)Tag.Single);
                bw.Write(f);
                break;
            case double d:
                bw.Write((byte)Tag.Double);
                bw.Write(d);
                break;
            case string s:
                bw.Write((byte)Tag.String);
                // BinaryWriter prefixes the string with its UTF-8 byte length in 7-bit encoded
                // form, and ReadString consumes exactly that form.
                bw.Write(s);
                break;
            case byte[] bytes when bytes.GetType() == typeof(byte[]):
                bw.Write((byte)Tag.ByteArray);
                // The length is written as a four-byte int, so an empty byte array costs five
                // bytes after the tag: a zero count and no payload.
                bw.Write(bytes.Length);
                bw.Write(bytes);
                break;
            case string[] values:
                bw.Write((byte)Tag.StringArray);
                bw.Write(values.Length);
                foreach (var s in values)
                    bw.Write(s ?? string.Empty);
                break;
            case int[] values when values.GetType() == typeof(int[]):
                bw.Write((byte)Tag.Int32Array);
                bw.Write(values.Length);
                foreach (var i in values)
                    bw.Write(i);
                break;
            case bool[] values:
                bw.Write((byte)Tag.BoolArray);
                bw.Write(values.Length);
                foreach (var b in values)
                    bw.Write(b);
                break;
            case short[] values when values.GetType() == typeof(short[]):
                bw.Write((byte)Tag.Int16Array);
                bw.Write(values.Length);
                foreach (var h in values)
                    bw.Write(h);
                break;
            case float[] values:
                bw.Write((byte)Tag.SingleArray);
                bw.Write(values.Length);
                foreach (var f in values)
                    bw.Write(f);
                break;
            case double[] values:
                bw.Write((byte)Tag.DoubleArray);
                bw.Write(values.Length);
                foreach (var d in values)
                    bw.Write(d);
                break;
            // Vector elements are written as bare components with no per-element tags, in the same
            // order that the array helpers read them back.
            case WireVector2[] values:
                bw.Write((byte)Tag.Vector2Array);
                bw.Write(values.Length);
                foreach (var v in values)
                {
                    bw.Write(v.X);
                    bw.Write(v.Y);
                }
                break;
            case WireVector3[] values:
                bw.Write((byte)Tag.Vector3Array);
                bw.Write(values.Length);
                foreach (var v in values)
                {
                    bw.Write(v.X);
                    bw.Write(v.Y);
                    bw.Write(v.Z);
                }
                break;
            case WireQuaternion[] values:
                bw.Write((byte)Tag.QuaternionArray);
                bw.Write(values.Length);
                foreach (var v in values)
                {
                    bw.Write(v.X);
                    bw.Write(v.Y);
                    bw.Write(v.Z);
                    bw.Write(v.W);
                }
                break;
            // Each element carries its own tag through recursion, so an array may mix types and
            // nest further arrays or maps.
            case object?[] values:
                bw.Write((byte)Tag.ObjectArray);
                bw.Write(values.Length);
                foreach (var item in values)
                    Write(bw, item);
                break;
            // Dictionaries match only these exact generic arguments. A Dictionary<byte, int> or a
            // Dictionary<string, string> fails all three cases and reaches the default throw.
            case Dictionary<byte, object?> bytes:
                bw.Write((byte)Tag.ByteDictionary);
                WriteByteDictionary(bw, bytes);
                break;
            case Dictionary<string, object?> strings:
                bw.Write((byte)Tag.StringDictionary);
                bw.Write(strings.Count);
                foreach (var kv in strings)
                {
                    // String keys are written without a tag, because ReadStringDictionary always
                    // reads the key with ReadString.
                    bw.Write(kv.Key);
                    Write(bw, kv.Value);
                }
                break;
            case Dictionary<object, object?> objects:
                bw.Write((byte)Tag.Hashtable);
                bw.Write(objects.Count);
                foreach (var kv in objects)
                {
                    // Keys are written as tagged values, so any supported type can serve as a key,
                    // and ReadHashtable reads the key back with Read.
                    Write(bw, kv.Key);
                    Write(bw, kv.Value);
                }
                break;
            case WireVector2 v:
                bw.Write((byte)Tag.Vector2);
                bw.Write(v.X);
                bw.Write(v.Y);
                break;
            case WireVector3 v:
                bw.Write((byte)Tag.Vector3);
                bw.Write(v.X);
                bw.Write(v.Y);
                bw.Write(v.Z);
                break;
            case WireQuaternion v:
                bw.Write((byte)Tag.Quaternion);
                bw.Write(v.X);
                bw.Write(v.Y);
                bw.Write(v.Z);
                bw.Write(v.W);
                break;
            case WirePhotonPlayer player:
                bw.Write((byte)Tag.PhotonPlayer);
                // Only the ActorId int goes on the wire, and Read rebuilds the wrapper from that
                // int alone.
                bw.Write(player.ActorId);
                break;
            case WireEnum wireEnum:
                bw.Write((byte)Tag.EnumValue);
                // The type name goes first as a string, then the underlying value with its own
                // tag. Read rejects a null underlying value.
                bw.Write(wireEnum.TypeName);
                Write(bw, wireEnum.UnderlyingValue);
                break;
            // Arrays not matched above, such as long[] or multidimensional arrays, are written
            // element by element under the ObjectArray tag, so they read back as object?[] of
            // boxed items. For example, a 2x3 int[,] has Length 6 and becomes a flat six-element
            // array.
            case Array array:
                bw.Write((byte)Tag.ObjectArray);
                bw.Write(array.Length);
                foreach (var item in array)
                    Write(bw, item);
                break;
            default:
                // The value cannot be null here, because null is matched by the first case.
                throw new InvalidDataException($"Unsupported wire value type: {value.GetType().FullName}");
        }
    }

    /// <summary>
    /// Containers call back into Read for their elements. The execution-stack check turns deeply
    /// nested input into an InvalidDataException instead of a stack overflow that would end the
    /// process.
    /// </summary>
    public static object? Read(BinaryReader br)
    {
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
            throw new InvalidDataException("Wire value nesting is too deep");

        var tag = (Tag)br.ReadByte();
        // Arms that read several components, such as Vector3, rely on C# evaluating constructor
        // arguments left to right, so the components are read in the order Write emitted them.
        return tag switch
        {
            Tag.Null => null,
            Tag.Bool => br.ReadBoolean(),
            Tag.Byte => br.ReadByte(),
            Tag.SByte => br.ReadSByte(),
            Tag.Int16 => br.ReadInt16(),
            Tag.UInt16 => br.ReadUInt16(),
            Tag.Int32 => br.ReadInt32(),
            Tag.UInt32 => br.ReadUInt32(),
            Tag.Int64 => br.ReadInt64(),
            Tag.UInt64 => br.ReadUInt64(),
            Tag.Single => br.ReadSingle(),
            Tag.Double => br.ReadDouble(),
            Tag.String => br.ReadString(),
            Tag.ByteArray => br.ReadBytes(ReadCount(br, 1)),
            Tag.StringArray => ReadStringArray(br),
            Tag.Int32Array => ReadIntArray(br),
            Tag.BoolArray => ReadBoolArray(br),
            Tag.Int16Array => ReadShortArray(br),
            Tag.SingleArray => ReadFloatArray(br),
            Tag.DoubleArray => ReadDoubleArray(br),
            Tag.Vector2Array => ReadVector2Array(br),
            Tag.Vector3Array => ReadVector3Array(br),
            Tag.QuaternionArray => ReadQuaternionArray(br),
            Tag.ObjectArray => ReadObjectArray(br),
            Tag.ByteDictionary => ReadByteDictionary(br),
            Tag.StringDictionary => ReadStringDictionary(br),
            Tag.Hashtable => ReadHashtable(br),
            Tag.Vector2 => new WireVector2(br.ReadSingle(), br.ReadSingle()),
            Tag.Vector3 => new WireVector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
            Tag.Quaternion => new WireQuaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
            Tag.PhotonPlayer => new WirePhotonPlayer(br.ReadInt32()),
            Tag.EnumValue => new WireEnum(br.ReadString(), Read(br) ?? throw new InvalidDataException("Enum raw value is null")),
            _ => throw new InvalidDataException($"Unsupported tag {tag}")
        };
    }

    /// <summary>
    /// ReadCount validates a count before any array or dictionary is allocated. minElementSize is
    /// the fewest bytes one element can occupy. On a seekable stream, the count is rejected when
    /// count times that size exceeds the bytes left. For example, 1000 ints need at least 4000
    /// bytes, so with only 100 bytes remaining the call throws. A non-seekable stream gets only the
    /// negative check.
    /// </summary>
    private static int ReadCount(BinaryReader br, int minElementSize)
    {
        var count = br.ReadInt32();
        if (count < 0)
            throw new InvalidDataException($"Invalid element count {count}");

        var stream = br.BaseStream;
        // The cast to long keeps the product from overflowing. A count of int.MaxValue times 8
        // would wrap in int arithmetic and could slip past the comparison.
        if (stream.CanSeek && (long)count * minElementSize > stream.Length - stream.Position)
            throw new InvalidDataException($"Element count {count} exceeds remaining data");

        return count;
    }

    private static string[] ReadStringArray(BinaryReader br)
    {
        // The minimum is 1 because an empty string still takes one length byte.
        var values = new string[ReadCount(br, 1)];
        for (var i = 0; i < values.Length; i++)
            values[i] = br.ReadString();
        return values;
    }

    private static int[] ReadIntArray(BinaryReader br)
    {
        var values = new int[ReadCount(br, sizeof(int))];
        for (var i = 0; i < values.Length; i++)
            values[i] = br.ReadInt32();
        return values;
    }

    private static bool[] ReadBoolArray(BinaryReader br)
    {
        var values = new bool[ReadCount(br, sizeof(bool))];
        for (var i = 0; i < values.Length; i++)
            values[i] = br.ReadBoolean();
        return values;
    }

    private static short[] ReadShortArray(BinaryReader br)
    {
        var values = new short[ReadCount(br, sizeof(short))];
        for (var i = 0; i < values.Length; i++)
            values[i] = br.ReadInt16();
        return values;
    }

    private static float[] ReadFloatArray(BinaryReader br)
    {
        var values = new float[ReadCount(br, sizeof(float))];
        for (var i = 0; i < values.Length; i++)
            values[i] = br.ReadSingle();
        return values;
    }

    private static double[] ReadDoubleArray(BinaryReader br)
    {
        var values = new double[ReadCount(br, sizeof(double))];
        for (var i = 0; i < values.Length; i++)
            values[i] = br.ReadDouble();
        return values;
    }

    private static WireVector2[] ReadVector2Array(BinaryReader br)
    {
        // The minimum element sizes here match the two, three or four floats that each element
        // consumes below.
        var values = new WireVector2[ReadCount(br, 2 * sizeof(float))];
        for (var i = 0; i < values.Length; i++)
            values[i] = new WireVector2(br.ReadSingle(), br.ReadSingle());
        return values;
    }

    private static WireVector3[] ReadVector3Array(BinaryReader br)
    {
        var values = new WireVector3[ReadCount(br, 3 * sizeof(float))];
        for (var i = 0; i < values.Length; i++)
            values[i] = new WireVector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        return values;
    }

    private static WireQuaternion[] ReadQuaternionArray(BinaryReader br)
    {
        var values = new WireQuaternion[ReadCount(br, 4 * sizeof(float))];
        for (var i = 0; i < values.Length; i++)
            values[i] = new WireQuaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        return values;
    }

    private static object?[] ReadObjectArray(BinaryReader br)
    {
        // The minimum is 1 because every element has at least its tag byte, which is all that a
        // Null element takes.
        var values = new object?[ReadCount(br, 1)];
        for (var i = 0; i < values.Length; i++)
            values[i] = Read(br);
        return values;
    }

    private static Dictionary<string, object?> ReadStringDictionary(BinaryReader br)
    {
        // The minimum is two bytes: the one-byte length of an empty key plus the tag of the value.
        var count = ReadCount(br, 2);
        var values = new Dictionary<string, object?>(count);
        for (var i = 0; i < count; i++)
            values[br.ReadString()] = Read(br);
        return values;
    }

    private static Dictionary<object, object?> ReadHashtable(BinaryReader br)
    {
        var count = ReadCount(br, 2);
        var values = new Dictionary<object, object?>(count);
        for (var i = 0; i < count; i++)
        {
            // A Dictionary cannot hold a null key, so a null key is treated as bad data. Keys
            // compare by the equality of their boxed values, so an int 1 and a long 1 remain
            // separate keys.
            var key = Read(br) ?? throw new InvalidDataException("Null map key");
            values[key] = Read(br);
        }
        return values;
    }
}

/// <summary>
/// These are positional records with value equality. Equality on Parameters compares the dictionary
/// reference, not its contents, so two frames with equal but separate maps are not equal.
/// </summary>
internal sealed record OperationFrame(byte Code, bool Reliable, byte Channel, Dictionary<byte, object?> Parameters);
internal sealed record OperationResponseFrame(byte Code, short ReturnCode, string DebugMessage, Dictionary<byte, object?> Parameters);
internal sealed record EventFrame(byte Code, int Sender, Dictionary<byte, object?> Parameters);
