/*
 * Helpers for the security tests: they put authenticated players into a UDP room through
 * UdpTestClient requests, send one newline-terminated line to a TCP port and read back one line,
 * and watch a witness client for a given actor's leave event or for its absence.
 */
using System.Collections;
using System.Net.Sockets;
using System.Text;
using SwissRealtimeServer.Tests.Support;

namespace SwissRealtimeServer.Tests.Security;

/// <summary>Players authenticated and in a UDP room, and one-line TCP commands.</summary>
internal static class SecurityRoom
{
    /// <summary>Authenticates as user and creates (first player) or joins the room.</summary>
    public static async Task<UdpTestClient> JoinAsync(int port, string user, string room, bool create)
    {
        var client = await UdpTestClient.ConnectAsync(port);
        Assert.Equal(0, (await client.RequestAsync(230, new() { [225] = user })).ReturnCode);
        // The room name goes under key 255, and 248 carries a Hashtable with byte 4 at key 255;
        // create picks code 227, otherwise 226.
        var joined = await client.RequestAsync(create ? (byte)227 : (byte)226, new() { [255] = room, [248] = new Hashtable { [(byte)255] = (byte)4 } });
        Assert.Equal(0, joined.ReturnCode);
        return client;
    }

    public static async Task<string?> LineAsync(int port, string line)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync("127.0.0.1", port);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        // Only the first reply line is read, and it is null if the server closes without one.
        return await new StreamReader(stream).ReadLineAsync();
    }

    public static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>The leave event (254) for actor, as the other players see it.</summary>
    public static Task<UdpEvent> LeaveAsync(UdpTestClient witness, int actor, int milliseconds = 10000)
        => witness.EventAsync(254, e => Equals(e.Parameters.GetValueOrDefault((byte)254), actor), milliseconds);

    /// <summary>
    /// Unlike LeaveAsync, NoneAsync filters only by type, so the code 254 check sits in the
    /// predicate.
    /// </summary>
    public static Task<bool> NoLeaveAsync(UdpTestClient witness, int actor, int milliseconds = 600)
        => witness.NoneAsync<UdpEvent>(e => e.Code == 254 && Equals(e.Parameters.GetValueOrDefault((byte)254), actor), milliseconds);
}
