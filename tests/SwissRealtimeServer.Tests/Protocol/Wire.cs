using System.Collections;

namespace SwissRealtimeServer.Tests.Protocol;

internal static class Wire
{
    /// <summary>Hex digits to bytes; spaces only group the fields for the reader.</summary>
    public static byte[] Bytes(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

    /// <summary>
    /// A value graph as text with every runtime type, so that an int[] read back as object[] or a
    /// -0f read back as 0f differs here, where xunit's Assert.Equal would let it pass. Map entries
    /// are sorted, as Hashtable order is not stable.
    /// </summary>
    public static string Shape(object? value) => value switch
    {
        null => "null",
        IDictionary map => $"{Name(map)}{{{string.Join(", ", map.Keys.Cast<object>().Select(k => $"{Shape(k)}={Shape(map[k])}").Order())}}}",
        Array array => $"{Name(array)}[{string.Join(", ", array.Cast<object?>().Select(Shape))}]",
        _ => $"{Name(value)}:{value}",
    };

    private static string Name(object value) => value.GetType() is { IsGenericType: true } t
        ? $"{t.Name[..t.Name.IndexOf('`')]}<{string.Join(",", t.GenericTypeArguments.Select(a => a.Name))}>"
        : value.GetType().Name;
}
