/*
 * Sends single lines to the server's SanctionPort with LineAsync and checks the text reply. Fields
 * are encoded by B64 and separated by |. A BAN removes the joined sessions whose user id is the
 * third field and answers OK with the count removed. Once BOLT_TO_SWISS_SANCTION_SECRET is set,
 * the secret must come first with exactly three fields after BAN; otherwise the reply is ERR|auth.
 */
using SwissRealtimeServer.Tests.Support;
using static SwissRealtimeServer.Tests.Security.SecurityRoom;

namespace SwissRealtimeServer.Tests.Security;

public class SanctionBridgeTests
{
    [Fact]
    public async Task BanLineRemovesTheJoinedPlayerAndCountsTheRemovedSessions()
    {
        await using var host = await TestServer.StartAsync();
        await using var alice = await JoinAsync(host.Port, "alice", "sanction-room", true);
        await using var bob = await JoinAsync(host.Port, "bob", "sanction-room", false);

        var ban = $"BAN|{B64("10.1.2.3")}|{B64("PF-BOB")}|{B64("bob")}";
        // The second player is actor 2, so the first ban removes one session and the repeat finds
        // none left.
        Assert.Equal("OK|1", await LineAsync(host.SanctionPort, ban));
        await LeaveAsync(alice, 2);
        Assert.Equal("OK|0", await LineAsync(host.SanctionPort, ban));
    }

    [Fact]
    public async Task BridgeChecksSecretFieldsAndCommand()
    {
        Environment.SetEnvironmentVariable("BOLT_TO_SWISS_SANCTION_SECRET", "bridge-secret");
        try
        {
            await using var host = await TestServer.StartAsync();
            await using var alice = await JoinAsync(host.Port, "alice", "sanction-rules", true);
            var fields = $"{B64("10.1.2.3")}|{B64("PF-ALICE")}|{B64("alice")}";
            // A line of only whitespace is answered ERR|empty.
            Assert.Equal("ERR|empty", await LineAsync(host.SanctionPort, " "));
            Assert.Equal("ERR|auth", await LineAsync(host.SanctionPort, "BAN|" + fields));
            Assert.Equal("ERR|auth", await LineAsync(host.SanctionPort, "wrong|BAN|" + fields));
            // Only two fields after BAN is treated as an auth failure, not a command error.
            Assert.Equal("ERR|auth", await LineAsync(host.SanctionPort, $"bridge-secret|BAN|{B64("10.1.2.3")}|{B64("alice")}"));
            // With the right secret, a command other than BAN gets ERR|command.
            Assert.Equal("ERR|command", await LineAsync(host.SanctionPort, "bridge-secret|KICK|" + fields));
            // An undecodable user id is an empty one: nobody is removed.
            Assert.Equal("OK|0", await LineAsync(host.SanctionPort, "bridge-secret|BAN|x|y|%%%"));
            // The user id is the third value, not the PlayFab id or the address.
            Assert.Equal("OK|0", await LineAsync(host.SanctionPort, $"bridge-secret|BAN|{B64("alice")}|{B64("alice")}|{B64("other")}"));
            Assert.Equal("OK|1", await LineAsync(host.SanctionPort, "bridge-secret|BAN|" + fields));
        }
        finally { Environment.SetEnvironmentVariable("BOLT_TO_SWISS_SANCTION_SECRET", null); }
    }
}
