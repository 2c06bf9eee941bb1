/*
 * Calls BoltPresenceBridge's static stat-track and sanction methods against bolt, which is set up
 * with a secret. A player's join first produces a SET line answered OK. A get before any set
 * returns null, and a set returns the stored value. A wrong BOLT_PRESENCE_BRIDGE_SECRET turns the
 * replies into null or false, and the only errors logged are about the secret.
 */
using SwissRealtimeServer.Core;
using SwissRealtimeServer.Tests.Support;
using static SwissRealtimeServer.Tests.Security.SecurityRoom;

namespace SwissRealtimeServer.Tests.Security;

public class CompanionBridgeTests
{
    [Fact]
    public async Task CommandsReachTheCompanionWithTheSecretAndRepliesAreParsed()
    {
        using var bolt = StandIn.Bolt("bolt-secret");
        try
        {
            await using var host = await TestServer.StartAsync();
            await using var player = await JoinAsync(host.Port, "carol", "bridge-room", true);
            await bolt.LineAsync(l => l.Contains("SET {\"user\":\"carol\",\"room\":\"bridge-room\"") && l.EndsWith("-> OK"));

            Assert.Null(await BoltPresenceBridge.StatTrackGetAsync("carol", 9072, 602));
            Assert.Equal(11, await BoltPresenceBridge.StatTrackSetAsync("carol", 9072, 602, 11));
            Assert.Equal(11, await BoltPresenceBridge.StatTrackGetAsync("carol", 9072, 602));
            // A negative count is stored and returned as 0.
            Assert.Equal(0, await BoltPresenceBridge.StatTrackSetAsync("carol", 9071, 501, -4));
            // Resolve skips 0 and the repeated 9072 and lists the known items in ascending key
            // order; an unknown key gives an empty list.
            Assert.Equal(
                [new(9071, 501, 0), new(9072, 602, 11)],
                await BoltPresenceBridge.StatTrackResolveAsync("carol", [9072, 0, 9071, 9072]));
            Assert.Empty(await BoltPresenceBridge.StatTrackResolveAsync("carol", [1]));
            Assert.True(await BoltPresenceBridge.SanctionConfirmedAsync("carol", 0, -1, "cheat|x", "test"));
            // A ban code of 0 is sent as 1 and an until of -1 as 0.
            Assert.Contains("\"banCode\":\"1\",\"until\":\"0\",\"reason\":\"cheat|x\"", await bolt.LineAsync(l => l.Contains("SANCTION")));

            Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_SECRET", "wrong");
            Assert.Null(await BoltPresenceBridge.StatTrackGetAsync("carol", 9072, 602));
            Assert.False(await BoltPresenceBridge.SanctionConfirmedAsync("carol", 1, 0, "r", "s"));
            Assert.DoesNotContain(bolt.Lines, l => l.Contains("-> ERR") && !l.Contains("bad or missing secret"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_PORT", null);
            Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_SECRET", null);
        }
    }
}
