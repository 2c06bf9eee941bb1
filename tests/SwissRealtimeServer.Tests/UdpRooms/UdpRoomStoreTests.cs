/*
 * Runs the room tests whose side effects land in the database or reach the companion. One shared
 * class fixture starts a StandIn for Mongo, one for Bolt, and a TestServer given the Mongo store
 * options. The tests seed collections through Database, drive UDP clients with the helpers
 * imported from UdpRoomTests, and then wait for the command lines that Bolt receives. Every test
 * shares the one server and database, so each uses its own room and user names to keep its
 * documents and events apart.
 */
using System.Collections;
using MongoDB.Bson;
using MongoDB.Driver;
using SwissRealtimeServer.Tests.Support;
using static SwissRealtimeServer.Tests.UdpRooms.UdpRoomTests;

namespace SwissRealtimeServer.Tests.UdpRooms;

/// <summary>One server with the store on the MongoDB stand-in and the bridge on the companion stand-in.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    internal StandIn Mongo { get; private set; } = null!;
    internal StandIn Bolt { get; private set; } = null!;
    internal TestServer Host { get; private set; } = null!;
    /// <summary>
    /// Each read builds a new MongoClient from the Mongo store options and opens the "server"
    /// database, so tests can seed and inspect documents without holding a client.
    /// </summary>
    internal IMongoDatabase Database => new MongoClient(Mongo.StoreOptions().ConnectionString).GetDatabase("server");

    public async Task InitializeAsync()
    {
        Mongo = StandIn.Mongo();
        Bolt = StandIn.Bolt();
        // The server starts only after both StandIns exist, and it is passed only the Mongo store
        // options.
        Host = await TestServer.StartAsync(Mongo.StoreOptions());
    }

    public async Task DisposeAsync()
    {
        // Disposal runs in reverse order, so the server stops before the StandIns it talks to go
        // away.
        await Host.DisposeAsync();
        Bolt.Dispose();
        Mongo.Dispose();
        // Environment variables are process-wide, so both bridge settings are cleared rather than
        // left set for whatever runs next in the process.
        Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_PORT", null);
        Environment.SetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_SECRET", null);
    }
}

/// <summary>
/// IClassFixture makes xUnit build one StandInServer for all tests in this class and pass it to
/// each instance.
/// </summary>
public class UdpRoomStoreTests(StandInServer standIns) : IClassFixture<StandInServer>
{
    private int Port => standIns.Host.Port;

    /// <summary>
    /// Waits for the first companion line that holds the command, a space, and a JSON prefix
    /// starting with the user; the doubled braces emit one literal brace. For example, ("CLEAR",
    /// "pr-u1", ",\"room\":\"pr\"") matches a line containing CLEAR {"user":"pr-u1","room":"pr". So
    /// rest must begin with a comma, and its fields must follow the user in the server's own order.
    /// </summary>
    private Task<string> CompanionAsync(string command, string user, string rest = "")
        => standIns.Bolt.LineAsync(l => l.Contains($"{command} {{\"user\":\"{user}\"{rest}"));

    [Fact]
    public async Task CreateAndJoinAnnounceJoinsReplayTheCacheLoadTheStoredAvatarAndSetPresence()
    {
        // Links the joining player to avatar av1 and stores that avatar's bytes, so the join
        // announcement can be checked for them.
        await standIns.Database.GetCollection<BsonDocument>("players").InsertOneAsync(new BsonDocument { ["playerId"] = "bob", ["avatarId"] = "av1" });
        await standIns.Database.GetCollection<BsonDocument>("avatars").InsertOneAsync(new BsonDocument { ["avatarId"] = "av1", ["bytes"] = new BsonBinaryData(new byte[] { 1, 2, 3 }) });
        await using var alice = await AuthAsync(Port, "alice");
        // A 227 carrying only the room name is answered with that name and the server address; the
        // next request, which carries properties, is the one that returns actor number 1.
        var route = await alice.RequestAsync(227, new() { [255] = "j" });
        Assert.Equal(("j", "127.0.0.1:" + Port), (route.Parameters[255], route.Parameters[230]));
        var created = await alice.RequestAsync(227, new() { [255] = "j", [248] = Casual(2), [249] = new Hashtable { [(byte)255] = "Alice" } });
        Assert.Equal(1, created.Parameters[254]);
        Assert.Equal(new[] { 1 }, created.Parameters[252]);
        var game = (Hashtable)created.Parameters[248]!;
        Assert.Equal(((byte)2, "casual", 1), (game[(byte)255], game["C0"], game[(byte)248]));
        // Consumes the creator's own join event, so the later wait on event 255 matches only the
        // second joiner.
        await alice.EventAsync(255);
        await RaiseAsync(alice, 40, "cached", new() { [247] = (byte)4 });
        // RaiseAsync does not wait for an answer, so this empty property request serves as a round
        // trip that has the cached event handled before anyone joins.
        await alice.RequestAsync(252, new() { [251] = new Hashtable() });

        await using var bob = await AuthAsync(Port, "bob");
        var joined = await bob.RequestAsync(226, new() { [255] = "j", [248] = Casual(2) });
        Assert.Equal(2, joined.Parameters[254]);
        Assert.Equal(new[] { 1, 2 }, joined.Parameters[252]);
        // The join response carries the creator's actor properties keyed by actor number, here the
        // name set at creation.
        Assert.Equal("Alice", ((Hashtable)((Hashtable)joined.Parameters[249]!)[1]!)[(byte)255]);
        var announced = await alice.EventAsync(255, e => e.Parameters[254] is 2);
        // The announcement sent to the existing member holds the seeded bytes 1, 2, 3 under
        // "avatar".
        Assert.Equal(new byte[] { 1, 2, 3 }, ((Hashtable)announced.Parameters[249]!)["avatar"]);
        Assert.Equal(new[] { 1, 2 }, (await bob.EventAsync(255)).Parameters[252]);
        // The event cached with option 4 before the join is replayed to the joiner.
        Assert.Equal("cached", (await bob.EventAsync(40)).Parameters[245]);
        await CompanionAsync("SET", "bob", ",\"room\":\"j\"");

        // From here on, each request checks one rejection code: creating a room that already
        // exists, joining an unknown room, a second session of a user already in the room, and a
        // third user in a room capped at 2.
        Assert.Equal(32766, (await bob.RequestAsync(227, new() { [255] = "j", [248] = Casual(2) })).ReturnCode);
        Assert.Equal(32758, (await bob.RequestAsync(226, new() { [255] = "missing", [248] = Casual(2) })).ReturnCode);
        await using var bobAgain = await AuthAsync(Port, "bob");
        Assert.Equal(32746, (await bobAgain.RequestAsync(226, new() { [255] = "j", [248] = Casual(2) })).ReturnCode);
        await using var carol = await AuthAsync(Port, "carol");
        Assert.Equal(32765, (await carol.RequestAsync(226, new() { [255] = "j", [248] = Casual(2) })).ReturnCode);
    }

    [Fact]
    public async Task ActorPropertiesSendStatTrackAndBattlePassToTheCompanion()
    {
        var clients = await RoomAsync(Port, "s", 2);
        // The key stattrack_value_5_77 with value 12 yields a STATTRACK line with def 5, inv 77
        // and value 12; kills and headshots yield a BP_MATCH line with completed false.
        await clients[1].RequestAsync(252, new() { [254] = 2, [251] = new Hashtable { ["stattrack_value_5_77"] = 12, ["kills"] = 4, ["headshots"] = 2 } });
        // Waiting for the change event at the master makes sure the request was handled before the
        // companion lines are awaited.
        await clients[0].EventAsync(253);
        await CompanionAsync("STATTRACK", "s-u2", ",\"def\":\"5\",\"inv\":\"77\",\"value\":\"12\"");
        await CompanionAsync("BP_MATCH", "s-u2", ",\"match\":\"s\",\"kills\":\"4\",\"headshots\":\"2\",\"completed\":\"false\"");
        await DisposeAllAsync(clients);
    }

    [Fact]
    public async Task PostMatchRewardsAreStoredOnceAndCasualProgressionFollowsTheEndState()
    {
        // The master's stored XP is no number, so storing its match XP fails.
        await standIns.Database.GetCollection<BsonDocument>("stats").InsertOneAsync(new BsonDocument { ["playerId"] = "pm-u1", ["stats"] = new BsonDocument("xp_reworked", "none") });
        var clients = await RoomAsync(Port, "pm", 2);
        var (master, winner) = (clients[0], clients[1]);
        // Puts the winner on side 1 with team event 21 before the score decides the match.
        await RaiseAsync(winner, 21, new Hashtable { [(byte)0] = (byte)1 });
        await winner.RequestAsync(252, new() { [254] = 2, [251] = new Hashtable { ["kills"] = 4 } });
        await master.RequestAsync(252, new() { [251] = new Hashtable { ["TrScore"] = 3, ["CtScore"] = 1 } });
        await RaiseAsync(winner, 66);
        // Event 77 goes to the sender of 66; index 1 holds the amounts and index 2 the currency
        // ids.
        var rewards = (object[])(await winner.EventAsync(77)).Parameters[245]!;
        // Silver: 50 base + 2 per kill + 25 for the win.
        Assert.Equal(new[] { 83f }, rewards[1]);
        Assert.Equal(new[] { 101 }, rewards[2]);
        // The currency line reports the move from 0 to 83 in currency 101, the value the rewards
        // announced.
        await CompanionAsync("CURRENCY", "pm-u2", ",\"currency\":\"101\",\"old\":\"0\",\"new\":\"83\"");
        await CompanionAsync("XP_SYNC", "pm-u2");
        await CompanionAsync("BP_MATCH", "pm-u2", ",\"match\":\"pm\",\"kills\":\"4\",\"headshots\":\"0\",\"completed\":\"true\",\"won\":\"true\"");
        // A second 66 is still answered, yet the stored balance below stays 83 rather than 166, so
        // the reward is applied once.
        await RaiseAsync(winner, 66);
        await winner.EventAsync(77);
        var inventory = standIns.Database.GetCollection<BsonDocument>("player_inventory");
        var stored = await inventory.Find(new BsonDocument("playerId", "pm-u2")).SingleAsync();
        Assert.Equal(83, stored["currencies"]["101"].ToInt32());

        await master.RequestAsync(252, new() { [251] = new Hashtable { ["C2"] = 204 } });
        var xp = (object[])(await winner.EventAsync(76)).Parameters[245]!;
        Assert.True(await master.NoneAsync<UdpEvent>(e => e.Code == 76, 1000)); // not stored, so not announced
        var stats = await standIns.Database.GetCollection<BsonDocument>("stats").Find(new BsonDocument("playerId", "pm-u2")).SingleAsync();
        // The XP announced to the winner equals the number now stored under stats.xp_reworked.
        Assert.Equal(xp[0], stats["stats"]["xp_reworked"].ToInt32());
        await DisposeAllAsync(clients);
    }

    [Fact]
    public async Task LeaveAndDisconnectClearPresence()
    {
        var clients = await RoomAsync(Port, "pr", 2);
        // A leave with 233 set sends CLEAR for that user and room.
        await clients[0].RequestAsync(254, new() { [233] = true });
        await CompanionAsync("CLEAR", "pr-u1", ",\"room\":\"pr\"");
        var disconnect = SwissRealtimeServer.Protocol.PhotonUdpProtocol.BuildReliablePayloadPacket(clients[1].PeerId, clients[1].Challenge, Environment.TickCount, 0, clients[1].NextSequence(0), []);
        // Byte 12 of a reliable payload packet is changed before sending; the server treats the
        // result as a disconnect and clears the second user's presence as well.
        disconnect[12] = 4;
        await clients[1].SendRawAsync(disconnect);
        await CompanionAsync("CLEAR", "pr-u2", ",\"room\":\"pr\"");
        await DisposeAllAsync(clients);
    }
}
