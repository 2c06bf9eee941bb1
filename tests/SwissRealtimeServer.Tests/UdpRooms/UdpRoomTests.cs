/*
 * Tests room operations over UDP against a TestServer started without store options, and provides
 * static helpers that UdpRoomStoreTests also imports. AuthAsync connects and authenticates with
 * operation 230. EnterAsync builds on it to create or join a room and assert success, and
 * RoomAsync builds on EnterAsync to fill a room in actor order. RaiseAsync sends operation 253
 * without waiting for an answer, so tests follow it with a request or an event wait whenever
 * ordering matters. Most tests start a fresh server of their own, and each disposes its clients at
 * the end.
 */
using System.Collections;
using MongoDB.Bson;
using MongoDB.Driver;
using SwissRealtimeServer.Protocol;
using SwissRealtimeServer.Tests.Support;

namespace SwissRealtimeServer.Tests.UdpRooms;

/// <summary>
/// Room operations over UDP (jobs 19–24) against a started SwissServer; the store-backed and
/// companion side effects against the MongoDB and companion stand-ins.
/// </summary>
public class UdpRoomTests
{
    /// <summary>
    /// Room properties with byte key 255 set to maxPlayers and C0 set to "casual"; the tests use
    /// the max to fill rooms, for example Casual(2) turns away a third joiner.
    /// </summary>
    internal static Hashtable Casual(byte maxPlayers = 4) => new() { [(byte)255] = maxPlayers, ["C0"] = "casual" };

    internal static async Task<UdpTestClient> AuthAsync(int port, string user)
    {
        var client = await UdpTestClient.ConnectAsync(port);
        // Sends user 225, app 224 and version 220; the response is not checked here, and callers
        // assert on their next request.
        await client.RequestAsync(230, new() { [225] = user, [224] = "app", [220] = "1.0" });
        return client;
    }

    /// <summary>Authenticates, then creates (227) or joins (226) the room and checks the response.</summary>
    internal static async Task<UdpTestClient> EnterAsync(int port, string user, string room, byte op = 226, Hashtable? props = null, Dictionary<byte, object?>? extra = null)
    {
        var client = await AuthAsync(port, user);
        var parameters = new Dictionary<byte, object?> { [255] = room, [248] = props ?? Casual() };
        // Entries in extra overwrite the room name or properties when they use key 255 or 248.
        foreach (var (k, v) in extra ?? new()) parameters[k] = v;
        var response = await client.RequestAsync(op, parameters);
        // On failure the server's DebugMessage becomes the assertion message.
        Assert.True(response.ReturnCode == 0, response.DebugMessage);
        return client;
    }

    internal static async Task<UdpTestClient[]> RoomAsync(int port, string room, int count, Hashtable? props = null)
    {
        var clients = new UdpTestClient[count];
        // For RoomAsync(port, "p", 3), user p-u1 creates with 227, then p-u2 and p-u3 join with
        // 226, so actor numbers 1 to 3 match the array order.
        for (var i = 0; i < count; i++)
            clients[i] = await EnterAsync(port, room + "-u" + (i + 1), room, i == 0 ? (byte)227 : (byte)226, props);
        // Each earlier client sees every later Join before the test starts.
        for (var i = 0; i < count; i++)
            for (var actor = i + 2; actor <= count; actor++)
                await clients[i].EventAsync(255, e => (int)e.Parameters[254]! == actor);
        return clients;
    }

    internal static Task RaiseAsync(UdpTestClient client, byte code, object? content = null, Dictionary<byte, object?>? extra = null)
    {
        // Key 244 carries the event code and 245 the content; extra can add receiver, cache or
        // group keys, or overwrite these two.
        var parameters = new Dictionary<byte, object?> { [244] = code, [245] = content };
        foreach (var (k, v) in extra ?? new()) parameters[k] = v;
        return client.SendOperationAsync(253, parameters);
    }

    /// <summary>The actor numbers (1-based index) of the clients that get event code.</summary>
    internal static async Task<string> ReceiversAsync(UdpTestClient[] clients, byte code)
    {
        var got = new List<int>();
        for (var i = 0; i < clients.Length; i++)
            if (!await clients[i].NoneAsync<UdpEvent>(e => e.Code == code, 250)) got.Add(i + 1);
        return string.Join(",", got);
    }

    internal static async Task DisposeAllAsync(IEnumerable<UdpTestClient> clients)
    {
        // Clients are disposed one after another; an exception stops the rest.
        foreach (var client in clients) await client.DisposeAsync();
    }

    [Fact]
    public async Task AuthenticateReturnsTokenAndUserAndTokenReuseKeepsIdentity()
    {
        await using var host = await TestServer.StartAsync();
        await using var first = await UdpTestClient.ConnectAsync(host.Port);
        var auth = await first.RequestAsync(230, new() { [225] = "alice", [224] = "app", [220] = "1.0" });
        Assert.Equal(0, auth.ReturnCode);
        Assert.Equal("alice", auth.Parameters[225]);
        var token = Assert.IsType<string>(auth.Parameters[221]);

        await using var second = await UdpTestClient.ConnectAsync(host.Port);
        // The token from the first session keeps its identity even when a different user name is
        // sent, so 225 comes back as the original user.
        var reused = await second.RequestAsync(230, new() { [221] = token, [225] = "mallory" });
        Assert.Equal((token, "alice"), (reused.Parameters[221], reused.Parameters[225]));

        await using var anonymous = await UdpTestClient.ConnectAsync(host.Port);
        // With no parameters at all, the user name becomes "user-" followed by the peer id.
        Assert.Equal("user-" + anonymous.PeerId, (await anonymous.RequestAsync(230)).Parameters[225]);
    }

    [Fact]
    public async Task JoinRandomMatchesTheFilterAndReservesTheSeat()
    {
        await using var host = await TestServer.StartAsync();
        var props = new Hashtable { [(byte)255] = (byte)2, ["C0"] = "casual", ["C1"] = "Rust", ["C2"] = 5 };
        await using var owner = await EnterAsync(host.Port, "owner", "r", 227, props);
        await using var seeker = await AuthAsync(host.Port, "seeker");
        // Each filter checks the room's C0, C1 and C2 values: matching is case-sensitive, IN and
        // <= are supported, an unknown key matches nothing, and an empty filter matches any room.
        foreach (var (filter, found) in new[]
        {
            ("C0 = 'casual'", true), ("C0 = 'Casual'", false), ("C0='casual' AND C1 IN ('Zone9','Rust')", true),
            ("C1 IN ('Zone9')", false), ("C2 <= 5", true), ("C2 <= 4", false), ("C3 = 1", false), ("", true),
        })
        {
            var response = await seeker.RequestAsync(225, new() { [245] = filter });
            Assert.True(found ? response.ReturnCode == 0 && "r".Equals(response.Parameters[255]) && ("127.0.0.1:" + host.Port).Equals(response.Parameters[230])
                : response.ReturnCode == 32760, filter);
        }
        // An expected max of 3 does not match the room's 2, and lobby 213 set to another name
        // finds no room.
        Assert.Equal(32760, (await seeker.RequestAsync(225, new() { [248] = new Hashtable { [(byte)255] = (byte)3 } })).ReturnCode);
        Assert.Equal(32760, (await seeker.RequestAsync(225, new() { [213] = "other-lobby" })).ReturnCode);

        // The seeker's reservation holds the second seat against others, not against the seeker.
        await using var late = await AuthAsync(host.Port, "late");
        Assert.Equal(32760, (await late.RequestAsync(225)).ReturnCode);
        Assert.Equal(32765, (await late.RequestAsync(226, new() { [255] = "r", [248] = props })).ReturnCode);
        Assert.Equal(0, (await seeker.RequestAsync(226, new() { [255] = "r", [248] = props })).ReturnCode);
    }

    [Fact]
    public async Task SetPropertiesAppliesRoomAndActorRulesAndAnnouncesToOthers()
    {
        await using var host = await TestServer.StartAsync();
        var clients = await RoomAsync(host.Port, "p", 3);
        var (master, b, c) = (clients[0], clients[1], clients[2]);

        // Master-only room keys from another actor are dropped; the rest reach the others only.
        await b.RequestAsync(252, new() { [251] = new Hashtable { ["C2"] = 99, ["x"] = 1 } });
        var changed = await master.EventAsync(253);
        // Parameter 254 names the sender and 253 the target, 0 for room properties; the
        // master-only key C2 has been dropped from the set.
        Assert.Equal((2, 0), (changed.Parameters[254], changed.Parameters[253]));
        Assert.Equal(new Hashtable { ["x"] = 1 }, changed.Parameters[251]);
        await c.EventAsync(253);
        // The sender gets no change event for its own update.
        Assert.True(await b.NoneAsync<UdpEvent>(e => e.Code == 253));
        await master.RequestAsync(252, new() { [251] = new Hashtable { ["C2"] = 20 } });
        Assert.Equal(new Hashtable { ["C2"] = 20 }, (await b.EventAsync(253)).Parameters[251]);

        // Another actor's properties: only the master may set them.
        await b.RequestAsync(252, new() { [254] = 3, [251] = new Hashtable { ["k"] = 1 } });
        Assert.True(await master.NoneAsync<UdpEvent>(e => e.Code == 253 && e.Parameters[253] is 3));
        await master.RequestAsync(252, new() { [254] = 3, [251] = new Hashtable { ["k"] = 2 } });
        Assert.Equal(new Hashtable { ["k"] = 2 }, (await b.EventAsync(253, e => e.Parameters[253] is 3)).Parameters[251]);

        // Expected values: a mismatch changes nothing; a match is announced to the sender too.
        await b.RequestAsync(252, new() { [251] = new Hashtable { ["x"] = 2 }, [231] = new Hashtable { ["x"] = 5 } });
        Assert.True(await master.NoneAsync<UdpEvent>(e => e.Code == 253));
        // Expected x is 1, the value set at the start of the test, so this change is applied and
        // announced.
        await b.RequestAsync(252, new() { [251] = new Hashtable { ["x"] = 2 }, [231] = new Hashtable { ["x"] = 1 } });
        await master.EventAsync(253);
        Assert.Equal(new Hashtable { ["x"] = 2 }, (await b.EventAsync(253)).Parameters[251]);
        await DisposeAllAsync(clients);
    }

    [Fact]
    public async Task RaiseEventReachesReceiverGroupTargetsAndCarriesTheInterestGroup()
    {
        await using var host = await TestServer.StartAsync();
        var clients = await RoomAsync(host.Port, "e", 3);
        var sender = clients[1];
        await RaiseAsync(sender, 10, 1);
        // Sender 2 raises with no receiver key and reaches only the others; 246 = 1 includes the
        // sender, 246 = 2 reaches only the master, and 252 lists target actors, the sender among
        // them.
        Assert.Equal("1,3", await ReceiversAsync(clients, 10));
        await RaiseAsync(sender, 11, 1, new() { [246] = (byte)1 });
        Assert.Equal("1,2,3", await ReceiversAsync(clients, 11));
        await RaiseAsync(sender, 12, 1, new() { [246] = (byte)2 });
        Assert.Equal("1", await ReceiversAsync(clients, 12));
        await RaiseAsync(sender, 13, 1, new() { [252] = new[] { 2, 3 } });
        Assert.Equal("2,3", await ReceiversAsync(clients, 13));
        await RaiseAsync(sender, 14, "voice", new() { [240] = (byte)7 });
        var grouped = await clients[0].EventAsync(14);
        // The receiver sees the sender's actor number, the content and interest group 7 unchanged.
        Assert.Equal((2, "voice", (byte)7), (grouped.Parameters[254], grouped.Parameters[245], grouped.Parameters[240]));
        await RaiseAsync(sender, 203, 1);
        // Code 203 reaches no client.
        Assert.Equal("", await ReceiversAsync(clients, 203));
        await DisposeAllAsync(clients);
    }

    [Fact]
    public async Task RaiseEventCacheIsReplayedToJoinersAndEditedByCacheOperations()
    {
        await using var host = await TestServer.StartAsync();
        var props = Casual(8);
        props[(byte)249] = false;
        var clients = await RoomAsync(host.Port, "c", 2, props);
        var (a, b) = (clients[0], clients[1]);
        var cached = new Dictionary<byte, object?> { [247] = (byte)4 };
        // Cache option 4 stores an event for replay, and option 5 stores it under the room, as the
        // check after actor 2 leaves shows.
        await RaiseAsync(a, 40, "a-own", cached);
        await RaiseAsync(a, 41, "global", new() { [247] = (byte)5 });
        // Stored with receiver group 2, so it is not replayed to a joiner who is not the master.
        await RaiseAsync(a, 45, "for-master", new() { [247] = (byte)4, [246] = (byte)2 });
        await RaiseAsync(b, 42, "b-own", cached);
        await RaiseAsync(b, 43, "b-dropped", cached);
        await RaiseAsync(b, 200, new Hashtable { [(byte)0] = 1001, [(byte)5] = (byte)3 }, cached);
        // Option 6 with code 43 and no content drops the cached 43; the next line drops the cached
        // 200 whose content matches key 0 = 1001.
        await RaiseAsync(b, 43, null, new() { [247] = (byte)6 });
        await RaiseAsync(b, 200, new Hashtable { [(byte)0] = 1001 }, new() { [247] = (byte)6 });
        // These empty property requests work as round trips, so every raise above is handled
        // before a joiner enters.
        await a.RequestAsync(252, new() { [251] = new Hashtable() });
        await b.RequestAsync(252, new() { [251] = new Hashtable() });

        async Task<string> ReplayedAsync(string user)
        {
            await using var joiner = await EnterAsync(host.Port, user, "c", props: props);
            var codes = new List<int>();
            // Gathers every non-join event until 300 ms pass in silence, then sorts the codes so
            // arrival order does not matter.
            try { while (true) codes.Add((await joiner.NextAsync<UdpEvent>(e => e.Code != 255, 300)).Code); }
            catch (TimeoutException) { }
            return string.Join(",", codes.Order());
        }
        // The replay is 40 and 41 from actor 1 and 42 from actor 2; 43 and 200 were dropped, and
        // 45 was stored for the master.
        Assert.Equal("40,41,42", await ReplayedAsync("j1"));
        // Cache operation 7 drops the events of actors gone from the room, not the room's own.
        await b.RequestAsync(254);
        await RaiseAsync(a, 0, null, new() { [247] = (byte)7 });
        await a.RequestAsync(252, new() { [251] = new Hashtable() });
        Assert.Equal("40,41", await ReplayedAsync("j2"));
        await DisposeAllAsync(clients);
    }

    [Fact]
    public async Task RaiseEventGuardsDropInvalidAndForeignPayloads()
    {
        await using var host = await TestServer.StartAsync();
        var clients = await RoomAsync(host.Port, "g", 2);
        var (a, b) = (clients[0], clients[1]);
        await RaiseAsync(b, 200, new Hashtable { [(byte)0] = 5 });
        await RaiseAsync(b, 202, new Hashtable { [(byte)0] = "Player", [(byte)7] = 1001 });
        // A 202 from actor 2 with a string at key 0 is passed on, and the receiver sees 1001 at
        // key 7.
        Assert.Equal(1001, ((Hashtable)(await a.EventAsync(202)).Parameters[245]!)[(byte)7]);
        await RaiseAsync(a, 204, new Hashtable { [(byte)0] = 1001 });
        Assert.True(await b.NoneAsync<UdpEvent>(e => e.Code == 204));
        // The 204 naming 1001 is dropped when actor 1 sends it and delivered when actor 2, which
        // raised the 202 carrying 1001, sends it.
        await RaiseAsync(b, 204, new Hashtable { [(byte)0] = 1001 });
        await a.EventAsync(204);
        // The 200 sent at the start with key 0 set to 5 never reached actor 1.
        Assert.True(await a.NoneAsync<UdpEvent>(e => e.Code == 200));
        await DisposeAllAsync(clients);
    }

    [Fact]
    public async Task MoneyEventsAnswerPrivatelyAndRepeatATransactionWithoutApplyingItTwice()
    {
        await using var host = await TestServer.StartAsync();
        var clients = await RoomAsync(host.Port, "m", 2);
        var (other, buyer) = (clients[0], clients[1]);
        // Reads "money" from the next property change seen by the other client, which shows the
        // buyer's balance.
        async Task<object?> MoneyAsync() => ((Hashtable)(await other.EventAsync(253)).Parameters[251]!)["money"];

        await RaiseAsync(buyer, 32, new object[] { 1, 800 });
        Assert.Equal(800, await MoneyAsync());
        await RaiseAsync(buyer, 30, new object[] { 5, 300 });
        Assert.Equal(new object[] { true, 5, 300 }, (await buyer.EventAsync(30)).Parameters[245]);
        // Event 30 with transaction 5 takes 300 from 800, leaving 500, and is answered only to the
        // buyer.
        Assert.Equal(500, await MoneyAsync());
        await RaiseAsync(buyer, 30, new object[] { 5, 300 });
        // Repeating transaction 5 gets the same true answer but changes nothing, so no change
        // event follows.
        Assert.Equal(new object[] { true, 5, 300 }, (await buyer.EventAsync(30)).Parameters[245]);
        await RaiseAsync(buyer, 30, new object[] { 6, 600 });
        // Taking 600 from 500 is refused, and the balance stays 500.
        Assert.Equal(new object[] { false, 6, 600 }, (await buyer.EventAsync(30)).Parameters[245]);
        await RaiseAsync(buyer, 31, new object[] { 7, 100 });
        Assert.Equal(new object[] { true, 7, 100 }, (await buyer.EventAsync(31)).Parameters[245]);
        // Event 31 with transaction 7 adds 100 to 500, giving 600.
        Assert.Equal(600, await MoneyAsync());
        Assert.True(await other.NoneAsync<UdpEvent>(e => e.Code is 30 or 31));
        await DisposeAllAsync(clients);
    }

    [Fact]
    public async Task TeamEventsBalanceTheSidesAndAnswerTheSender()
    {
        await using var host = await TestServer.StartAsync();
        var clients = await RoomAsync(host.Port, "t", 2);
        var (a, b) = (clients[0], clients[1]);
        await RaiseAsync(b, 21, new Hashtable { [(byte)0] = (byte)1 });
        // Team event 21 is answered only to the sender as event 20, and the chosen side reaches
        // the others as the "team" property.
        Assert.Equal(new object[] { true, (byte)0, (byte)1, 2 }, (await b.EventAsync(20)).Parameters[245]);
        Assert.Equal(new Hashtable { ["team"] = (byte)1 }, (await a.EventAsync(253)).Parameters[251]);
        await RaiseAsync(b, 21, new Hashtable { [(byte)0] = (byte)1 });
        Assert.Equal(new object[] { true, (byte)1, (byte)1, 0 }, (await b.EventAsync(20)).Parameters[245]);
        await RaiseAsync(a, 23);
        // Event 23 is answered to its sender as event 24.
        Assert.Equal(new object[] { true, (byte)0, (byte)2, 1 }, (await a.EventAsync(24)).Parameters[245]);
        await RaiseAsync(a, 21, new Hashtable { [(byte)0] = (byte)1 });
        // With the other actor already on side 1, actor 1's request for side 1 is refused.
        Assert.Equal(new object[] { false, (byte)2, (byte)2, 1 }, (await a.EventAsync(20)).Parameters[245]);
        await DisposeAllAsync(clients);
    }

    [Fact]
    public async Task LeaveKeepsAnInactiveSeatForRejoinAndPassesTheMaster()
    {
        await using var host = await TestServer.StartAsync();
        var clients = await RoomAsync(host.Port, "l", 2, Casual(2));
        var (a, b) = (clients[0], clients[1]);
        await a.RequestAsync(254, new() { [233] = true });
        var left = await b.EventAsync(254);
        // Actor 1 leaves with 233 set: the others see 233 true, and 203 passes to actor 2.
        Assert.Equal((1, true, 2), (left.Parameters[254], left.Parameters[233], left.Parameters[203]));
        await using var c = await AuthAsync(host.Port, "l-c");
        // The inactive seat still counts, so the room capped at 2 turns away a new user.
        Assert.Equal(32765, (await c.RequestAsync(226, new() { [255] = "l", [248] = Casual(2) })).ReturnCode);
        // Rejoining with 215 = 3 gives back actor number 1, and the remaining member sees a join
        // for actor 1.
        var rejoined = await a.RequestAsync(226, new() { [255] = "l", [248] = Casual(2), [215] = (byte)3 });
        Assert.Equal(1, rejoined.Parameters[254]);
        await b.EventAsync(255, e => e.Parameters[254] is 1);

        // A disconnect leaves the seat inactive too; a leave without 233 removes the actor.
        var disconnect = PhotonUdpProtocol.BuildReliablePayloadPacket(b.PeerId, b.Challenge, Environment.TickCount, 0, b.NextSequence(0), []);
        disconnect[12] = 4;
        await b.SendRawAsync(disconnect);
        left = await a.EventAsync(254);
        // After the disconnect, actor 2 is shown as inactive, and 203 passes back to actor 1.
        Assert.Equal((2, true, 1), (left.Parameters[254], left.Parameters[233], left.Parameters[203]));

        var removal = await RoomAsync(host.Port, "l0", 2, Casual(2));
        await removal[0].RequestAsync(254);
        left = await removal[1].EventAsync(254);
        Assert.Equal((1, false, 2), (left.Parameters[254], left.Parameters[233], left.Parameters[203]));
        // A leave without 233 sends 233 false, passes 203 to actor 2, and lists 2 as the only
        // actor left.
        Assert.Equal(new[] { 2 }, left.Parameters[252]);
        await removal[1].RequestAsync(254);
        // Once the last actor leaves, the room no longer exists, and a join gets the unknown-room
        // code 32758.
        Assert.Equal(32758, (await c.RequestAsync(226, new() { [255] = "l0", [248] = Casual(2) })).ReturnCode);
        await DisposeAllAsync(clients.Concat(removal));
    }
}
