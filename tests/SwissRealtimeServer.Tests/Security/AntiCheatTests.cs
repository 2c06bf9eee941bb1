/*
 * Checks the anti-cheat path from violation to sanction. Each test writes an anti_cheat policy
 * into server_config of a fresh database, starts a TestServer on it and joins UDP clients through
 * JoinAsync. Offending operations are then sent. Sanctions show as SANCTION lines recorded by
 * bolt, and removals as leave events seen by a witness client. Both tests clear the bridge port
 * and secret environment variables in finally.
 */
using System.Collections;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Driver;
using SwissRealtimeServer.Core;
using SwissRealtimeServer.Tests.Support;
using static SwissRealtimeServer.Tests.Security.SecurityRoom;

namespace SwissRealtimeServer.Tests.Security;

public class AntiCheatTests(MongoStandInFixture fixture) : IClassFixture<MongoStandInFixture>
{
    /// <summary>A fresh database holding the anti_cheat policy and the given documents.</summary>
    private MongoRankedOptions Store(string policy, params (string Collection, string Json)[] documents)
    {
        var options = fixture.NewDatabase();
        var database = new MongoClient(options.ConnectionString).GetDatabase(options.Database);
        var doc = BsonDocument.Parse(policy);
        // The policy document always gets _id anti_cheat, whatever the JSON holds.
        doc["_id"] = "anti_cheat";
        database.GetCollection<BsonDocument>("server_config").InsertOne(doc);
        foreach (var (collection, json) in documents)
            database.GetCollection<BsonDocument>(collection).InsertOne(BsonDocument.Parse(json));
        return options;
    }

    /// <summary>
    /// Writes key 253 into another actor's properties, which the sanction reason below reports as
    /// reserved-actor-property.
    /// </summary>
    private static Task WriteReservedActorPropertyAsync(UdpTestClient client, int actor)
        => client.SendOperationAsync(252, new() { [254] = actor, [251] = new Hashtable { [(byte)253] = "spoofed" } });

    private static Task InstantiateAsync(UdpTestClient client, int viewId)
        => client.SendOperationAsync(253, new() { [244] = (byte)202, [245] = new Hashtable { [(byte)0] = "Player", [(byte)7] = viewId } });

    /// <summary>
    /// Key 5 is 7, the value added to KnifeOwnershipRpcShortcuts in the first test. Key 4 holds a
    /// single weapon id as the only argument.
    /// </summary>
    private static Task KnifeRpcAsync(UdpTestClient client, int knifeWeaponId)
        => client.SendOperationAsync(253, new() { [244] = (byte)200, [247] = (byte)4, [245] = new Hashtable { [(byte)0] = 2001, [(byte)5] = (byte)7, [(byte)4] = new object[] { knifeWeaponId } } });

    [Fact]
    public async Task ViolationsLeadToSanctionThenRemoval()
    {
        var shortcuts = (HashSet<int>)typeof(PhotonUdpHandshakeServer)
            .GetField("KnifeOwnershipRpcShortcuts", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Add returns false if 7 was already in the shared static set; only then does finally skip
        // the removal, so the set is left as it was found.
        var addedShortcut = shortcuts.Add(7);
        using var bolt = StandIn.Bolt();
        try
        {
            // The owner holds item 9071, mapped to weapon 71. The cheater holds only 9072, mapped
            // to weapon 72. A score of 20 bans with code 7 for 3600 s.
            await using var host = await TestServer.StartAsync(Store(
                "{ skinOwnershipGuardEnabled: true, violationBanScore: 20, banCode: 7, banSeconds: 3600, liveBanKickDelayMs: 250 }",
                ("player_inventory", "{ playerId: 'owner', InventoryItems: { '501': { itemDefinitionId: 9071, quantity: 1 } } }"),
                ("player_inventory", "{ playerId: 'cheater', InventoryItems: { '601': { itemDefinitionId: 9072 } } }"),
                ("inventory_items", "{ key: 9071, gid: 1, definitionType: 'Skin', properties: { weaponId: 71 } }"),
                ("inventory_items", "{ key: 9072, gid: 1, definitionType: 'Skin', properties: { weaponId: 72 } }")));
            // The witness joins first, so offender, owner and cheater become actors 2, 3 and 4.
            await using var witness = await JoinAsync(host.Port, "witness", "ac-room", true);
            await using var offender = await JoinAsync(host.Port, "offender", "ac-room", false);
            await using var owner = await JoinAsync(host.Port, "owner", "ac-room", false);
            await using var cheater = await JoinAsync(host.Port, "cheater", "ac-room", false);

            // Weight 5 each: three writes stay under the score of 20, the fourth reaches it.
            for (var i = 0; i < 3; i++) await WriteReservedActorPropertyAsync(offender, 2);
            Assert.True(await NoLeaveAsync(witness, 2));
            Assert.DoesNotContain(bolt.Lines, l => l.Contains("SANCTION"));
            await WriteReservedActorPropertyAsync(offender, 2);
            var sanction = await bolt.LineAsync(l => l.Contains("SANCTION") && l.Contains("\"user\":\"offender\""));
            Assert.Contains("\"banCode\":\"7\"", sanction);
            Assert.Contains("\"reason\":\"Anti-cheat: reserved-actor-property\"", sanction);
            Assert.Contains("\"source\":\"swiss-photon:ac-room:2:20\"", sanction);
            var until = long.Parse(System.Text.RegularExpressions.Regex.Match(sanction, "\"until\":\"(\\d+)\"").Groups[1].Value);
            // The ban ends 3600 s from now, with ±10 s allowed for timing.
            Assert.InRange(until - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 3590, 3610);
            await LeaveAsync(witness, 2);

            // The knife held in the inventory passes; one it does not hold is dropped and banned.
            await KnifeRpcAsync(owner, 71);
            // The owner's knife 71 matches its inventory skin, so the witness receives the RPC as
            // event 200.
            await witness.EventAsync(200);
            await KnifeRpcAsync(cheater, 71);
            Assert.Contains("knife-ownership-mismatch", await bolt.LineAsync(l => l.Contains("SANCTION") && l.Contains("\"user\":\"cheater\"")));
            await LeaveAsync(witness, 4);
            // The cheater's RPC is never forwarded, and the owner, actor 3, stays in the room.
            Assert.True(await witness.NoneAsync<UdpEvent>(e => e.Code == 200, 100));
            Assert.True(await NoLeaveAsync(witness, 3, 100));
        }
        finally
        {
            if (addedShortcut) shortcuts.Remove(7);
            Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_PORT", null);
            Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_SECRET", null);
        }
    }

    /// <summary>
    /// Four reserved-property writes (score 20) and one proven instantiation spoof (strong
    /// evidence, weight 5) against the policy's switches, score, window and strong-evidence count.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("strongEvidenceBanHits: 2", false)]
    [InlineData("enabled: false, violationBanScore: 20", false)]
    [InlineData("matchEnabled: false, violationBanScore: 20", false)]
    [InlineData("scoreWindowSeconds: 0, violationBanScore: 20, strongEvidenceBanHits: 2", false)]
    public async Task PolicyDecidesWhetherViolationsBan(string policy, bool banned)
    {
        using var bolt = StandIn.Bolt();
        try
        {
            await using var host = await TestServer.StartAsync(Store("{ liveBanKickDelayMs: 250, " + policy + " }"));
            await using var witness = await JoinAsync(host.Port, "witness", "ac-policy", true);
            await using var offender = await JoinAsync(host.Port, "offender", "ac-policy", false);
            // The witness creates view 1001 first, and the offender sees it as event 202. The
            // offender's later instantiation with the same id is therefore the proven spoof.
            await InstantiateAsync(witness, 1001);
            await offender.EventAsync(202);
            for (var i = 0; i < 4; i++) await WriteReservedActorPropertyAsync(offender, 2);
            await InstantiateAsync(offender, 1001);
            if (banned) await LeaveAsync(witness, 2);
            else Assert.True(await NoLeaveAsync(witness, 2));
            // Exactly one SANCTION line when banned, none otherwise.
            Assert.Equal(banned ? 1 : 0, bolt.Lines.Count(l => l.Contains("SANCTION")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_PORT", null);
            Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_SECRET", null);
        }
    }
}
