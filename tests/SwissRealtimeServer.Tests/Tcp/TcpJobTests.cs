/*
 * Drives the TCP operations end to end. Each test starts a TestServer and connects TcpTestClient
 * instances that log in with operation 230. The tests then send byte-keyed request parameters and
 * check return codes, response parameters and events. EnterAsync creates or joins and enters the
 * room. SettleAsync relies on ping ordering, so relayed events are queued before a test asserts
 * that one is absent. One test reaches the server's private token table by reflection to plant
 * tokens of a chosen age.
 */
using System.Collections.Concurrent;
using System.Reflection;
using SwissRealtimeServer.Core;
using SwissRealtimeServer.Protocol;
using SwissRealtimeServer.Tests.Support;

namespace SwissRealtimeServer.Tests.Tcp;

/// <summary>The TCP jobs (3–14 of jobs.md), each driven by TcpTestClients against a started SwissServer.</summary>
public class TcpJobTests
{
    /// <summary>
    /// Builds the object-keyed maps nested in parameters such as 248, 249 and 251. ToDictionary
    /// throws on a duplicate key.
    /// </summary>
    internal static Dictionary<object, object?> Map(params (object Key, object? Value)[] pairs) => pairs.ToDictionary(p => p.Key, p => p.Value);

    /// <summary>
    /// A nonzero return code from authentication fails the test at once, so later steps can assume
    /// a logged-in connection.
    /// </summary>
    internal static async Task<TcpTestClient> LoginAsync(TestServer host, string user, string app = "app")
    {
        var client = await TcpTestClient.ConnectAsync(host.Port);
        Assert.Equal(0, (await client.RequestAsync(230, new() { [225] = user, [224] = app, [220] = "1.0" })).ReturnCode);
        return client;
    }

    /// <summary>Create (227) or join (226) with 249, so the operation enters the room.</summary>
    private static Task<OperationResponseFrame> EnterAsync(TcpTestClient client, byte code, string room, Dictionary<object, object?>? state = null, string? team = null, byte mode = 0, Dictionary<byte, object?>? more = null)
    {
        // The extra parameters are copied first, and then 255, 249 and 215 are written over them,
        // so `more` cannot replace the room name, team map or mode. The team string is parsed to a
        // byte, and an empty map is sent when there is no team.
        var parameters = new Dictionary<byte, object?>(more ?? new()) { [255] = room, [249] = team is null ? Map() : Map(("team", byte.Parse(team))), [215] = mode };
        // 248 is only sent when a state is given.
        if (state is not null) parameters[248] = state;
        return client.RequestAsync(code, parameters);
    }

    /// <summary>
    /// A pong comes after every frame the server wrote before it on that connection, so pinging the
    /// sender and then the receivers leaves every relayed event queued.
    /// </summary>
    private static async Task SettleAsync(params TcpTestClient[] clients)
    {
        foreach (var client in clients) await client.PingAsync(0);
    }

    /// <summary>
    /// The cast is unchecked, so a response without 248 throws.
    /// </summary>
    private static Dictionary<object, object?> Game(OperationResponseFrame response) => (Dictionary<object, object?>)response.Parameters[248]!;

    /// <summary>
    /// The dictionary in 222 is keyed by room name, as the ContainsKey checks below rely on.
    /// </summary>
    private static async Task<Dictionary<object, object?>> RoomListAsync(TcpTestClient client)
        => (Dictionary<object, object?>)(await client.RequestAsync(217)).Parameters[222]!;

    [Fact]
    public async Task PingAndAuthenticateIssueReuseAndExpireTokens()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await TcpTestClient.ConnectAsync(host.Port);
        // The ping returns the client value 77 unchanged.
        Assert.Equal(77, (await a.PingAsync(77)).Client);

        var issued = await a.RequestAsync(230, new() { [225] = "alice", [224] = "app", [220] = "1.0" });
        var token = Assert.IsType<string>(issued.Parameters[221]);
        Assert.Matches("^[0-9A-F]{64}$", token);
        Assert.Equal("alice", issued.Parameters[225]);

        // Reflection reads the private _tokens field, so aged tokens can be planted without
        // waiting. Renaming that field breaks this test.
        var tokens = (ConcurrentDictionary<string, SessionToken>)typeof(SwissServer).GetField("_tokens", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host.Server)!;
        // EDGE is 30 seconds short of 12 hours old and must still work. OLD is one second past 12
        // hours and must not.
        tokens["EDGE"] = new SessionToken("edge", "app", "1.0", DateTime.UtcNow - TimeSpan.FromHours(12) + TimeSpan.FromSeconds(30));
        tokens["OLD"] = new SessionToken("old", "app", "1.0", DateTime.UtcNow - TimeSpan.FromHours(12) - TimeSpan.FromSeconds(1));

        await using var b = await TcpTestClient.ConnectAsync(host.Port);
        // A reused token returns the user stored with it and ignores the 225 sent with the
        // request.
        var reused = await b.RequestAsync(231, new() { [221] = token, [225] = "ignored" });
        Assert.Equal((token, "alice"), (reused.Parameters[221], reused.Parameters[225]));
        Assert.Equal("edge", (await b.RequestAsync(231, new() { [221] = "EDGE" })).Parameters[225]);

        foreach (var stale in new[] { "OLD", "unknown" })
        {
            // An expired or unknown token on 230 falls back to a fresh login for the 225 given and
            // issues a new token.
            var fresh = await b.RequestAsync(230, new() { [221] = stale, [225] = "bob" });
            Assert.Equal("bob", fresh.Parameters[225]);
            Assert.NotEqual(stale, fresh.Parameters[221]);
        }
        // Refusing the expired token also removes it from the table.
        Assert.False(tokens.ContainsKey("OLD"));
    }

    [Fact]
    public async Task LobbyJoinSendsStatsAndLeaveAnswers()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        await EnterAsync(a, 227, "r");
        await using var b = await LoginAsync(host, "bob");
        Assert.Equal(0, (await b.RequestAsync(229)).ReturnCode);
        var stats = await b.EventAsync(226);
        // One room holding one player gives 1 and 1 in 229 and 228.
        Assert.Equal((1, 1), (stats.Parameters[229], stats.Parameters[228]));
        Assert.Equal(0, (await b.RequestAsync(228)).ReturnCode);
    }

    [Fact]
    public async Task CreateRoomGivesAddressThenEntersAndRefusesExisting()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        // Without 249 the create only answers with the room name and the address in 230. The next
        // call can therefore create the same name.
        var address = await a.RequestAsync(227, new() { [255] = "r" });
        Assert.Equal((0, "r", $"127.0.0.1:{host.Port}"), ((int)address.ReturnCode, address.Parameters[255], address.Parameters[230]));

        // The second call enters. The returned game map keeps C0, the byte-255 value 4 and the
        // lobby list under 250, and it also carries 248 = 1.
        var entered = await EnterAsync(a, 227, "r", Map(((byte)255, (byte)4), ("C0", "Casual"), ((byte)250, new[] { "C0" })));
        Assert.Equal(0, entered.ReturnCode);
        Assert.Equal(1, entered.Parameters[254]);
        Assert.Equal(new[] { 1 }, entered.Parameters[252]);
        Assert.Equal(("Casual", (byte)4, 1), (Game(entered)["C0"], Game(entered)[(byte)255], Game(entered)[(byte)248]));
        Assert.Equal(new[] { "C0" }, Game(entered)[(byte)250]);
        var actors = (Dictionary<object, object?>)entered.Parameters[249]!;
        Assert.Equal("alice", ((Dictionary<object, object?>)actors[1]!)[(byte)253]);
        // The creator gets its own join event 255 with sender 1.
        Assert.Equal(1, (await a.EventAsync(255)).Sender);

        await using var b = await LoginAsync(host, "bob");
        // An existing name is refused with 32766 both with and without 249.
        Assert.Equal(32766, (await b.RequestAsync(227, new() { [255] = "r" })).ReturnCode);
        Assert.Equal(32766, (await EnterAsync(b, 227, "r")).ReturnCode);
    }

    [Fact]
    public async Task JoinRoomByModesRejoinsInactiveSeatsAndRefuses()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        // 235 is 60000 here, and the inactive seat that bob leaves later is still there for his
        // rejoin. The room has a maximum of 2.
        await EnterAsync(a, 227, "r", Map(((byte)255, (byte)2)), more: new() { [235] = 60000 });
        await using var b = await LoginAsync(host, "bob");
        await using var c = await LoginAsync(host, "carol");
        await using var a2 = await LoginAsync(host, "alice");

        // An unknown name without mode 1 is refused with 32758.
        Assert.Equal(32758, (await b.RequestAsync(226, new() { [255] = "nope" })).ReturnCode);
        Assert.Equal($"127.0.0.1:{host.Port}", (await b.RequestAsync(226, new() { [255] = "r" })).Parameters[230]);
        var joined = await EnterAsync(b, 226, "r");
        Assert.Equal((0, 2), ((int)joined.ReturnCode, joined.Parameters[254]));
        Assert.Equal(2, (await a.EventAsync(255, e => e.Sender == 2)).Parameters[254]);
        // A second login as alice is refused with 32746 while alice's seat is active.
        Assert.Equal(32746, (await EnterAsync(a2, 226, "r")).ReturnCode);
        // With alice and bob seated, the room of 2 refuses carol with 32765, with and without 249.
        Assert.Equal(32765, (await c.RequestAsync(226, new() { [255] = "r" })).ReturnCode);
        Assert.Equal(32765, (await EnterAsync(c, 226, "r")).ReturnCode);

        // A leave with 233 true keeps bob's seat as inactive, which is what the rejoin below
        // needs.
        await b.RequestAsync(254, new() { [233] = true });
        await a.RequestAsync(252, new() { [251] = Map(((byte)253, false)) });
        // After alice sets 253 to false, each case has its own answer. Bob, who holds an inactive
        // seat, gets 32749 without mode 3. Carol, who holds no seat, gets 32748 with mode 3 and
        // 32764 with modes 0 and 2.
        Assert.Equal(32749, (await EnterAsync(b, 226, "r")).ReturnCode);
        Assert.Equal(32748, (await EnterAsync(c, 226, "r", mode: 3)).ReturnCode);
        Assert.Equal(32764, (await EnterAsync(c, 226, "r")).ReturnCode);
        Assert.Equal(32764, (await c.RequestAsync(226, new() { [255] = "r", [215] = (byte)2 })).ReturnCode);
        Assert.Equal(0, (await b.RequestAsync(226, new() { [255] = "r", [215] = (byte)3 })).ReturnCode);
        // The mode 3 rejoin gives bob back actor id 2.
        var rejoined = await EnterAsync(b, 226, "r", mode: 3);
        Assert.Equal((0, 2), ((int)rejoined.ReturnCode, rejoined.Parameters[254]));

        // Join mode 1 creates a missing room; a ranked one is set up as the create path does.
        Assert.Equal(0, (await c.RequestAsync(226, new() { [255] = "ranked", [215] = (byte)1 })).ReturnCode);
        // Mode 1 creates the missing room with carol as actor 1, and the server itself adds C2 = 1
        // to the state.
        var created = await EnterAsync(c, 226, "ranked", Map(((byte)255, (byte)10), ("C0", "RankedDefuse")), mode: 1);
        Assert.Equal((0, 1, (byte)1), ((int)created.ReturnCode, created.Parameters[254], Game(created)["C2"]));
    }

    [Fact]
    public async Task JoinRandomPicksTheFullestMatchingRoomInTheLobby()
    {
        await using var host = await TestServer.StartAsync();
        var lobby = new Dictionary<byte, object?> { [213] = "lob" };
        await using var a = await LoginAsync(host, "alice");
        // r1 ends up with one player and C1 Rust, and r2 with two players and C1 Zone9, both in
        // lobby "lob".
        await EnterAsync(a, 227, "r1", Map(((byte)255, (byte)4), ("C0", "X"), ("C1", "Rust")), more: lobby);
        await using var b = await LoginAsync(host, "bob");
        await EnterAsync(b, 227, "r2", Map(((byte)255, (byte)4), ("C0", "X"), ("C1", "Zone9")), more: lobby);
        await using var c = await LoginAsync(host, "carol");
        await EnterAsync(c, 226, "r2");
        await using var d = await LoginAsync(host, "dave");

        // Both rooms match C0 = 'X', and the fuller r2 is returned with its address.
        var fullest = await d.RequestAsync(225, new() { [213] = "lob", [245] = "C0 = 'X'" });
        Assert.Equal((0, "r2", $"127.0.0.1:{host.Port}"), ((int)fullest.ReturnCode, fullest.Parameters[255], fullest.Parameters[230]));
        // The narrower filter picks r1 even though it holds fewer players.
        Assert.Equal("r1", (await d.RequestAsync(225, new() { [213] = "lob", [245] = "C0 = 'X' AND C1 IN ('Rust')" })).Parameters[255]);
        // Without 213 the lobby "lob" is not searched, and the answer is 32760.
        Assert.Equal(32760, (await d.RequestAsync(225, new() { [245] = "C0 = 'X'" })).ReturnCode);
        // Both rooms were made with 4 under 255, so asking for 5 finds none.
        Assert.Equal(32760, (await d.RequestAsync(225, new() { [213] = "lob", [248] = Map(((byte)255, (byte)5)) })).ReturnCode);
        Assert.Equal(32760, (await d.RequestAsync(225, new() { [213] = "lob", [245] = "C0 = 'Y'" })).ReturnCode);
    }

    [Fact]
    public async Task LeaveAndDisconnectNotifyAndExpireSeatsAndRooms()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        // Setting 235 and 236 to 300 makes the dropped seat and the empty room expire within the
        // test's three-second wait.
        await EnterAsync(a, 227, "r", more: new() { [235] = 300, [236] = 300 });
        var b = await LoginAsync(host, "bob");
        await EnterAsync(b, 226, "r");
        await using var c = await LoginAsync(host, "carol");
        await EnterAsync(c, 226, "r");

        Assert.Equal(0, (await a.RequestAsync(254)).ReturnCode);
        var left = await c.EventAsync(254, e => e.Sender == 1);
        // A plain leave reports 233 false. 203 carries 2, the lowest active actor left once actor
        // 1 is gone.
        Assert.Equal((false, 2), (left.Parameters[233], left.Parameters[203]));

        // Closing bob's connection without a leave first reports his seat inactive (233 true, 203
        // now 3). Once the seat expires, a second event follows with 233 false.
        await b.DisposeAsync();
        var dropped = await c.EventAsync(254, e => e.Sender == 2);
        Assert.Equal((true, 3), (dropped.Parameters[233], dropped.Parameters[203]));
        var expired = await c.EventAsync(254, e => e.Sender == 2);
        Assert.Equal((false, 3), (expired.Parameters[233], expired.Parameters[203]));

        // After carol leaves the room is empty but still listed. The loop polls for up to three
        // seconds until the empty-room expiry removes it.
        await c.RequestAsync(254);
        Assert.True((await RoomListAsync(a)).ContainsKey("r"));
        var until = DateTime.UtcNow.AddSeconds(3);
        while ((await RoomListAsync(a)).ContainsKey("r") && DateTime.UtcNow < until) await Task.Delay(100);
        Assert.False((await RoomListAsync(a)).ContainsKey("r"));
    }

    [Fact]
    public async Task RaiseEventRoutesByReceiversTargetsGroupsAndVoiceTeams()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        await EnterAsync(a, 227, "r", team: "1");
        await using var b = await LoginAsync(host, "bob");
        await EnterAsync(b, 226, "r", team: "1");
        await using var c = await LoginAsync(host, "carol");
        await EnterAsync(c, 226, "r", team: "2");
        // 248 with 238 adds interest groups: alice joins 7 and 46, carol 45 and 46.
        await a.SendAsync(248, new() { [238] = new byte[] { 7, 46 } });
        await c.SendAsync(248, new() { [238] = new byte[] { 45, 46 } });
        await SettleAsync(a, c);

        // Bob raises the event with the given routing, and every client is pinged. The result says
        // whether a, b and c each saw the code within 20 ms.
        async Task<bool[]> Reached(byte code, Dictionary<byte, object?> parameters)
        {
            parameters[244] = code;
            await b.SendAsync(253, parameters);
            await SettleAsync(b, a, c);
            var got = new List<bool>();
            foreach (var client in new[] { a, b, c }) got.Add(!await client.NoneAsync<EventFrame>(e => e.Code == code, 20));
            return got.ToArray();
        }

        // By default, bob's event reaches alice and carol but not bob.
        Assert.Equal(new[] { true, false, true }, await Reached(1, new() { [245] = "others" }));
        // 246 = 1 reaches everyone, bob included, and 246 = 2 reaches only alice.
        Assert.Equal(new[] { true, true, true }, await Reached(2, new() { [246] = (byte)1 }));
        Assert.Equal(new[] { true, false, false }, await Reached(3, new() { [246] = (byte)2 }));
        // 252 = [3] sends to actor 3, carol, alone.
        Assert.Equal(new[] { false, false, true }, await Reached(4, new() { [252] = new[] { 3 } }));
        Assert.Equal(new[] { true, false, false }, await Reached(5, new() { [240] = (byte)7 }));
        // Group 46 holds alice and carol, yet only alice, on bob's team 1, receives. Group 45
        // holds only carol, on team 2, and reaches no one. A 5000-byte payload to 46 reaches no
        // one, while 100 bytes reached alice.
        Assert.Equal(new[] { true, false, false }, await Reached(6, new() { [240] = (byte)46, [245] = new byte[100] }));
        Assert.Equal(new[] { false, false, false }, await Reached(7, new() { [240] = (byte)45, [245] = new byte[100] }));
        Assert.Equal(new[] { false, false, false }, await Reached(8, new() { [240] = (byte)46, [245] = new byte[5000] }));

        // At most 30 voice packets a second: the window opens with the first packet a second on.
        await Task.Delay(1000);
        // 31 packets in a burst: 30 are relayed and the 31st is over the limit.
        for (var i = 0; i < 31; i++) await b.SendAsync(253, new() { [244] = (byte)9, [240] = (byte)46, [245] = new byte[10] });
        await SettleAsync(b, a);
        var relayed = 0;
        while (!await a.NoneAsync<EventFrame>(e => e.Code == 9, 20)) relayed++;
        Assert.Equal(30, relayed);
    }

    [Fact]
    public async Task RaiseEventCacheIsReplayedToJoinersAfterRemoveAndPurge()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        await EnterAsync(a, 227, "r", Map(((byte)249, false)));
        await using var b = await LoginAsync(host, "bob");
        await EnterAsync(b, 226, "r");
        // Bob caches 10, 11, 12 and another 10, using 4 in 247 for all but 11, which uses 5.
        foreach (var (code, op) in new (byte, byte)[] { (10, 4), (11, 5), (12, 4), (10, 4) })
            Assert.Equal(0, (await b.RequestAsync(253, new() { [244] = code, [245] = $"e{code}", [247] = op })).ReturnCode);
        Assert.Equal(0, (await a.RequestAsync(253, new() { [244] = (byte)12, [245] = "mine", [247] = (byte)4 })).ReturnCode);
        Assert.Equal(0, (await a.RequestAsync(253, new() { [244] = (byte)10, [245] = "a10", [247] = (byte)4 })).ReturnCode);
        // 6 with 252 = [2] removes bob's two code-10 entries. 6 with the data "mine" removes
        // alice's own code-12 entry but leaves bob's e12.
        Assert.Equal(0, (await a.RequestAsync(253, new() { [244] = (byte)10, [247] = (byte)6, [252] = new[] { 2 } })).ReturnCode);
        Assert.Equal(0, (await a.RequestAsync(253, new() { [244] = (byte)12, [245] = "mine", [247] = (byte)6 })).ReturnCode);

        // A fresh login joins and settles. It then collects the data of codes 10 to 12 in arrival
        // order until 20 ms pass with nothing new.
        async Task<string[]> ReplayTo(string user)
        {
            var joiner = await LoginAsync(host, user);
            await EnterAsync(joiner, 226, "r");
            await SettleAsync(joiner);
            var seen = new List<string>();
            while (true)
            {
                try { seen.Add((string)(await joiner.NextAsync<EventFrame>(e => e.Code is >= 10 and <= 12, 20)).Parameters[245]!); }
                catch (TimeoutException) { break; }
            }
            return seen.ToArray();
        }

        Assert.Equal(["e11", "e12", "a10"], await ReplayTo("carol"));
        await b.RequestAsync(254);
        // Bob's cached entries are still replayed after he leaves.
        Assert.Equal(["e11", "e12", "a10"], await ReplayTo("dave"));
        Assert.Equal(0, (await a.RequestAsync(253, new() { [247] = (byte)7 })).ReturnCode);
        // 247 = 7 drops e12, which bob cached with 4, and keeps e11, cached with 5, and alice's
        // a10.
        Assert.Equal(["e11", "a10"], await ReplayTo("erin"));
    }

    [Fact]
    public async Task SetPropertiesOnRoomAndActorWithExpectedValues()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        await EnterAsync(a, 227, "r", Map(("C1", 5)));
        await using var b = await LoginAsync(host, "bob");
        await EnterAsync(b, 226, "r");
        // Actor 0 in 253 marks a room property change, and any other value names the actor
        // changed.
        bool Changed(EventFrame e, int actor, string key, object value)
            => e.Code == 253 && Equals(e.Parameters[253], actor) && e.Parameters[251] is Dictionary<object, object?> m && Equals(m[key], value);

        Assert.Equal(0, (await a.RequestAsync(252, new() { [251] = Map(("C1", 6)) })).ReturnCode);
        await b.NextAsync<EventFrame>(e => Changed(e, 0, "C1", 6));
        // Without expected values, the sender gets no change event of its own.
        Assert.True(await a.NoneAsync<EventFrame>(e => e.Code == 253, 20));

        // 231 expects C1 to be 5 while it is 6, so the request fails with -2 and no one is told.
        Assert.Equal(-2, (await a.RequestAsync(252, new() { [251] = Map(("C1", 9)), [231] = Map(("C1", 5)) })).ReturnCode);
        await SettleAsync(b);
        Assert.True(await b.NoneAsync<EventFrame>(e => e.Code == 253, 20));
        // With a matching expected value the change succeeds, and this time the sender is notified
        // as well.
        Assert.Equal(0, (await a.RequestAsync(252, new() { [251] = Map(("C1", 7)), [231] = Map(("C1", 6)) })).ReturnCode);
        await a.NextAsync<EventFrame>(e => Changed(e, 0, "C1", 7));
        await b.NextAsync<EventFrame>(e => Changed(e, 0, "C1", 7));
        Assert.Equal(7, ((Dictionary<object, object?>)(await RoomListAsync(a))["r"]!)["C1"]);

        // 254 = 2 sets a property on bob, and actor 9 does not exist, so that request gets -3.
        Assert.Equal(0, (await a.RequestAsync(252, new() { [254] = 2, [251] = Map(("kills", 3)) })).ReturnCode);
        await b.NextAsync<EventFrame>(e => Changed(e, 2, "kills", 3));
        Assert.Equal(-3, (await a.RequestAsync(252, new() { [254] = 9, [251] = Map(("kills", 3)) })).ReturnCode);
    }

    [Fact]
    public async Task ChangeGroupsEnablesAndDisablesInterestGroups()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        await EnterAsync(a, 227, "r");
        await using var b = await LoginAsync(host, "bob");
        await EnterAsync(b, 226, "r");
        // Pinging alice after her group change makes it apply before bob's event, so each call
        // tests only the change just made.
        async Task<bool> Reaches(byte group, Dictionary<byte, object?> change)
        {
            await a.SendAsync(248, change);
            await a.PingAsync(0);
            await b.SendAsync(253, new() { [244] = (byte)1, [240] = group });
            await SettleAsync(b, a);
            return !await a.NoneAsync<EventFrame>(e => e.Code == 1, 20);
        }

        // The trace runs step by step. Alice starts in no group, so 9 is not reached. An empty 238
        // adds all groups, and 9 is reached. 239 [9] then drops 9, but 3 is still reached. An
        // empty 239 drops every group, and 238 [3] adds 3 back.
        Assert.False(await Reaches(9, new()));
        Assert.True(await Reaches(9, new() { [238] = Array.Empty<byte>() }));
        Assert.False(await Reaches(9, new() { [239] = new byte[] { 9 } }));
        Assert.True(await Reaches(3, new()));
        Assert.False(await Reaches(3, new() { [239] = Array.Empty<byte>() }));
        Assert.True(await Reaches(3, new() { [238] = new byte[] { 3 } }));
    }

    [Fact]
    public async Task RoomListShowsVisibleRoomsOfTheSameApp()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        await EnterAsync(a, 227, "shown", Map(("C0", "X")));
        await using var b = await LoginAsync(host, "bob");
        // The state 254 = false keeps "hidden" out of the list, and a room of app "other" is never
        // listed for "app".
        await EnterAsync(b, 227, "hidden", Map(((byte)254, false)));
        await using var c = await LoginAsync(host, "carol", app: "other");
        await EnterAsync(c, 227, "elsewhere");

        var list = await RoomListAsync(b);
        Assert.Equal(["shown"], list.Keys);
        Assert.Equal(("X", (byte)1), (((Dictionary<object, object?>)list["shown"]!)["C0"], ((Dictionary<object, object?>)list["shown"]!)[(byte)252]));
    }

    [Fact]
    public async Task FindFriendsTellsWhoIsActiveInWhichRoom()
    {
        await using var host = await TestServer.StartAsync();
        await using var a = await LoginAsync(host, "alice");
        await EnterAsync(a, 227, "r", more: new() { [235] = 60000 });
        await using var b = await LoginAsync(host, "bob");
        await EnterAsync(b, 226, "r");
        await b.RequestAsync(254, new() { [233] = true });
        await using var c = await LoginAsync(host, "carol");

        // alice is active in r. Bob left with 233 true, so his inactive seat reports false and no
        // room, and zed is unknown.
        var found = await c.RequestAsync(222, new() { [1] = new[] { "alice", "bob", "zed" } });
        Assert.Equal(new[] { true, false, false }, found.Parameters[1]);
        Assert.Equal(new[] { "r", "", "" }, found.Parameters[2]);
    }
}
