/*
 * Drives ranked rooms and team votes over TCP, and checks vote rules by calling server.Voting
 * directly on an in-memory room. StartMatchAsync is the shared path. It starts a TestServer; the
 * first client creates the room with the expected player count and the rest join. It then waits
 * for every player's stats patch and C2 = 2, sends each confirmation, waits for C2 = 10, sends the
 * master's C2 = 23, waits for approval and sets C2 = 31. Each TCP test then sets room or actor
 * properties and waits for the matching patch or event with PatchAsync or EventAsync.
 */
using System.Net;
using SwissRealtimeServer.Core;
using SwissRealtimeServer.Protocol;
using SwissRealtimeServer.Tests.Support;

namespace SwissRealtimeServer.Tests.Ranked;

/// <summary>
/// Ranked rooms (RankedCoordinator) and team votes (VotingCoordinator) driven by TCP clients.
/// </summary>
public class RankedTcpTests
{
    /// <summary>
    /// Clients is a List so that a test can replace a dropped client in place. DisposeAsync closes
    /// every client before the server.
    /// </summary>
    private sealed record Match(TestServer Host, List<TcpTestClient> Clients, string[] Users, string Room) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            foreach (var client in Clients) await client.DisposeAsync();
            await Host.DisposeAsync();
        }
    }

    /// <summary>
    /// Sends code 230 with user, app and version before any room request. It then sends 227 with
    /// room options when expectedPlayers &gt; 0, or 226 otherwise; key 215 is added only for a
    /// nonzero joinMode. Any nonzero return code fails the test here.
    /// </summary>
    private static async Task<TcpTestClient> EnterAsync(int port, string room, string user, int expectedPlayers, byte joinMode = 0)
    {
        var client = await TcpTestClient.ConnectAsync(port);
        await client.RequestAsync(230, new() { [225] = user, [224] = "app", [220] = "v1" });
        var request = new Dictionary<byte, object?> { [255] = room, [249] = new Dictionary<object, object> { ["nick"] = user } };
        if (joinMode != 0) request[215] = joinMode;
        var create = expectedPlayers > 0;
        // RankedExpectedPlayers carries the count passed in, for example 2 for StartMatchAsync(2),
        // which then waits for that many stats patches.
        if (create) request[248] = new Dictionary<object, object> { [(byte)255] = (byte)10, ["C0"] = "RankedDefuse", ["RankedExpectedPlayers"] = expectedPlayers };
        var response = await client.RequestAsync(create ? (byte)227 : (byte)226, request);
        Assert.Equal(0, response.ReturnCode);
        return client;
    }

    /// <summary>The next room (actor 0) or actor property patch the server sends that matches.</summary>
    private static async Task<Dictionary<object, object?>> PatchAsync(TcpTestClient client, int actor, Func<Dictionary<object, object?>, bool> match, int milliseconds = 10000)
    {
        // Skips every other event until code 253 arrives whose key 253 equals the actor (0 for the
        // room) and whose key 251 is a dictionary accepted by match. It waits up to milliseconds,
        // 10 s by default.
        var e = await client.NextAsync<EventFrame>(e => e.Code == 253 && Equals(e.Parameters[253], actor)
            && e.Parameters[251] is Dictionary<object, object?> p && match(p), milliseconds);
        return (Dictionary<object, object?>)e.Parameters[251]!;
    }

    private static Task SetRoomAsync(TcpTestClient client, Dictionary<object, object> properties)
        => client.RequestAsync(252, new() { [251] = properties });

    /// <summary>
    /// Uses the same code 252 as SetRoomAsync; adding key 254 targets one actor's properties
    /// instead of the room's.
    /// </summary>
    private static Task SetActorAsync(TcpTestClient client, int actor, Dictionary<object, object> properties)
        => client.RequestAsync(252, new() { [254] = actor, [251] = properties });

    /// <summary>
    /// A room of n players (actor i+1 is Users[i]; even indices on match team 0 / Tr, odd on 1 / Ct)
    /// taken through confirmation and the master's start request to approval and C2 = 31.
    /// </summary>
    private static async Task<Match> StartMatchAsync(int players, RankedRuntimeOptions? options = null, MongoRankedOptions? store = null)
    {
        var host = await TestServer.StartAsync(store, options);
        // Each call starts its own server, and a random 8-character tag keeps room and user names
        // apart between tests.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var room = "RankedDefuse_ranked5v5_" + tag;
        var users = Enumerable.Range(0, players).Select(i => $"p{i}_{tag}").ToArray();
        var clients = new List<TcpTestClient>();
        // Players enter one after another, so users[i] becomes actor i + 1, which later actor
        // numbers rely on. Only index 0 passes the player count and takes the 227 path.
        for (var i = 0; i < players; i++) clients.Add(await EnterAsync(host.Port, room, users[i], i == 0 ? players : 0));
        var match = new Match(host, clients, users, room);
        // Every player's stats are loaded, as clients see before they confirm.
        for (var i = 1; i <= players; i++) await PatchAsync(clients[0], i, p => p.ContainsKey("target_mmr"));
        await PatchAsync(clients[0], 0, p => Equals(p.GetValueOrDefault("C2"), (byte)2));
        // Each client confirms only its own actor, i + 1.
        // CountdownTimeoutAndMissingPlayerBeforeApproval shows that a single confirmation does not
        // reach C2 = 10.
        for (var i = 0; i < players; i++) await SetActorAsync(clients[i], i + 1, new() { ["conf_particip"] = true });
        await PatchAsync(clients[0], 0, p => Equals(p.GetValueOrDefault("C2"), (byte)10));
        await SetRoomAsync(clients[0], new() { ["C2"] = (byte)23 });
        // Approval is awaited on the second client, which shows that the patch reaches a player
        // other than the sender. It must route to state 22.
        var approved = await PatchAsync(clients[1], 0, p => Equals(p.GetValueOrDefault("ranked_approved"), true));
        Assert.Equal((byte)22, approved["RouteToGameStateId"]);
        // The round runs (a lower C2 than 23 would be dropped so soon after the joins).
        await SetRoomAsync(clients[0], new() { ["C2"] = (byte)31 });
        return match;
    }

    /// <summary>
    /// Wraps one request under vote_request: key 1 is the type, 2 is yes or no, 3 is the subject
    /// user id and 4 is a request number. Tests change the number when they need a fresh request
    /// from the same sender.
    /// </summary>
    private static Dictionary<object, object> Vote(byte type, int number, bool yes = true, string subject = "")
        => new() { ["vote_request"] = new Dictionary<object, object> { [(byte)1] = type, [(byte)2] = yes, [(byte)3] = subject, [(byte)4] = number } };

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RankedMatchRunsToFinalizationWithAndWithoutTheStore(bool storeOn)
    {
        using var mongo = storeOn ? StandIn.Mongo() : null;
        // The environment is process-wide, so the variable is set only for this test and cleared
        // in finally.
        Environment.SetEnvironmentVariable("RANKED_ALLOW_UNRESERVED_ROOMS", "1");
        try
        {
            await using var m = await StartMatchAsync(2, store: mongo?.StoreOptions());
            var store = m.Host.Server.RankedStore;
            if (storeOn)
            {
                // Approval marks the match running: the players' active match now holds the queue.
                for (var i = 0; i < 50 && (await store.GetQueueStatusAsync(m.Users[0], RankedModeKind.Ranked5v5)).Allowed; i++) await Task.Delay(100);
                // The loop above polls up to 50 × 100 ms = 5 s for Allowed to turn false; the
                // reason must then begin with unfinished-ranked-match.
                Assert.StartsWith("unfinished-ranked-match", (await store.GetQueueStatusAsync(m.Users[0], RankedModeKind.Ranked5v5)).Reason);
            }

            // A player who drops out rejoins the running match: the seat and stats come back.
            await m.Clients[1].DisposeAsync();
            // The rejoin waits for event 254 with key 233 true, so the server has handled the
            // departure before the player enters again.
            await m.Clients[0].EventAsync(254, e => Equals(e.Parameters[233], true));
            // expectedPlayers 0 takes the 226 path, and joinMode 3 adds key 215 = 3.
            m.Clients[1] = await EnterAsync(m.Host.Port, m.Room, m.Users[1], 0, joinMode: 3);
            // The returning player is again actor 2 and announces restore_request = 2 in its own
            // properties.
            var rejoined = await m.Clients[0].EventAsync(255, e => e.Sender == 2 && e.Parameters[249] is Dictionary<object, object?> p && p.ContainsKey("restore_request"));
            Assert.Equal((byte)2, ((Dictionary<object, object?>)rejoined.Parameters[249]!)["restore_request"]);
            await PatchAsync(m.Clients[0], 2, p => p.ContainsKey("target_mmr"));

            // CtScore 13 over TrScore 7 gives the match to Ct, match team 1, which is actor 2
            // (Users[1]). C2 = 201 ends the round.
            await SetRoomAsync(m.Clients[0], new() { ["CtScore"] = 13, ["TrScore"] = 7, ["C2"] = (byte)201 });
            var loser = await PatchAsync(m.Clients[1], 1, p => p.ContainsKey("result_rank"));
            // Both players start from the same MMR and move by 25: 475 for the losing actor 1
            // here, 525 for the winner below.
            Assert.Equal(475, ((Dictionary<object, object?>)loser["result_rank"]!)["Mmr"]);
            var final = await PatchAsync(m.Clients[1], 0, p => p.ContainsKey("ranked_finalized"));
            Assert.Equal((byte)202, final["RouteToGameStateId"]);

            var ct = await store.GetStatsAsync(m.Users[1], RankedModeKind.Ranked5v5);
            var tr = await store.GetStatsAsync(m.Users[0], RankedModeKind.Ranked5v5);
            // Without a store, stats reads still return RankedStats.Default after a finished
            // match.
            if (!storeOn)
            {
                Assert.Equal(RankedStats.Default, ct);
                return;
            }
            // The winner's 525 is rank 3, like 500 in RankFollowsMmr; best rank 3, one played, one
            // won, last status 1. The loser's 475 is rank 2 with no win and status 2.
            Assert.Equal((525, 3, 3, 1, 1, 1), (ct.Mmr, ct.Rank, ct.BestRank, ct.PlayedMatches, ct.WonMatches, ct.LastMatchStatus));
            Assert.Equal((475, 2, 1, 0, 2), (tr.Mmr, tr.Rank, tr.PlayedMatches, tr.WonMatches, tr.LastMatchStatus));
            // Finalization releases the queue hold that approval set.
            Assert.True((await store.GetQueueStatusAsync(m.Users[0], RankedModeKind.Ranked5v5)).Allowed);
        }
        finally { Environment.SetEnvironmentVariable("RANKED_ALLOW_UNRESERVED_ROOMS", null); }
    }

    [Fact]
    public async Task FinalizationRetriesFromTheSameStatsWhileTheStoreIsDown()
    {
        using var mongo = StandIn.Mongo();
        await using var m = await StartMatchAsync(2, store: mongo.StoreOptions());
        // The database is disposed after approval, so every finalization attempt after C2 = 201
        // runs without a store.
        mongo.Dispose();
        await SetRoomAsync(m.Clients[0], new() { ["CtScore"] = 13, ["TrScore"] = 7, ["C2"] = (byte)201 });
        // Each failed attempt is retried from the room tick, every time with the same result.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Two separate result_rank patches for the winner, actor 2, must both say 525. Each
            // retry therefore starts from the pre-match stats instead of adding the 25 again.
            var winner = await PatchAsync(m.Clients[0], 2, p => p.ContainsKey("result_rank"));
            Assert.Equal(525, winner["target_mmr"]);
        }
        Assert.True(await m.Clients[0].NoneAsync<EventFrame>(e => e.Parameters.GetValueOrDefault((byte)251) is Dictionary<object, object?> p && p.ContainsKey("ranked_finalized")));
    }

    [Fact]
    public async Task CountdownTimeoutAndMissingPlayerBeforeApproval()
    {
        // A one-second confirmation window and a 1000 ms warmup rejoin grace keep both timeouts
        // short.
        await using var host = await TestServer.StartAsync(ranked: new RankedRuntimeOptions { ConfirmationSeconds = 1, WarmupRejoinGraceMs = 1000 });
        var room = "RankedDefuse_" + Guid.NewGuid().ToString("N");
        // a creates the room for two and b joins, so a is actor 1 and b is actor 2.
        await using var a = await EnterAsync(host.Port, room, "a-" + room, 2);
        await using var b = await EnterAsync(host.Port, room, "b-" + room, 0);
        await PatchAsync(a, 0, p => Equals(p.GetValueOrDefault("C2"), (byte)2));
        // Only a confirms: the countdown runs out, the room refills and names b alone.
        await SetActorAsync(a, 1, new() { ["conf_particip"] = true });
        var reset = await PatchAsync(a, 0, p => Equals(p.GetValueOrDefault("C2"), (byte)1));
        Assert.Equal(new[] { "b-" + room }, (string[])((Dictionary<object, object?>)reset["RankedRoomExtParam"]!)[(byte)4]!);
        // The player who did not confirm, actor 2, is marked with disconnect_cause 7.
        await PatchAsync(a, 2, p => Equals(p.GetValueOrDefault("disconnect_cause"), (byte)7));

        // b comes back for a second countdown, both confirm (C2 = 10), then b drops out.
        await b.RequestAsync(254);
        Assert.Equal(0, (await b.RequestAsync(226, new() { [255] = room, [249] = new Dictionary<object, object>() })).ReturnCode);
        await PatchAsync(a, 0, p => Equals(p.GetValueOrDefault("C2"), (byte)2));
        await SetActorAsync(a, 1, new() { ["conf_particip"] = true });
        await SetActorAsync(b, 3, new() { ["conf_particip"] = true });
        await PatchAsync(a, 0, p => Equals(p.GetValueOrDefault("C2"), (byte)10));
        await b.RequestAsync(254);
        // The master's start request is held back while a player is missing; after the grace the
        // match is cancelled instead.
        await SetRoomAsync(a, new() { ["C2"] = (byte)23 });
        var cancelled = await PatchAsync(a, 0, p => Equals(p.GetValueOrDefault("ranked_cancelled"), true));
        // A cancelled match routes to state 208, and the room's ranked state never records
        // approval.
        Assert.Equal((byte)208, cancelled["RouteToGameStateId"]);
        Assert.False(host.Server.Rooms.Rooms.Single().Ranked!.MatchApproved);
    }

    [Fact]
    public async Task PassingKickVoteRemovesThePlayer()
    {
        // Six players make three per match team; VoteResultSeconds = 1 shortens the result wait.
        await using var m = await StartMatchAsync(6, new RankedRuntimeOptions { VoteResultSeconds = 1 });
        // Match team 0 is actors 1, 3 and 5; actor 1 asks to kick actor 5 and actor 3 agrees.
        await SetActorAsync(m.Clients[0], 1, Vote(1, 1, subject: m.Users[4]));
        var started = await PatchAsync(m.Clients[2], 0, p => p.ContainsKey("Tr"));
        // The vote is published under the room's Tr key, the starter's team, with the subject at
        // key 7.
        Assert.Equal(m.Users[4], ((Dictionary<object, object?>)started["Tr"]!)[(byte)7]);
        await SetActorAsync(m.Clients[2], 3, Vote(0, 1));
        var passed = await PatchAsync(m.Clients[0], 0, p => p.GetValueOrDefault("Tr") is Dictionary<object, object?> v && Equals(v[(byte)8], (byte)1));
        // Actor 5 is the subject and does not count, so 2 yes from the 2 remaining players pass
        // the vote. Key 4 lists them.
        Assert.Equal(new[] { m.Users[0], m.Users[2] }, ((Dictionary<object, object?>)passed["Tr"]!)[(byte)4]);
        // The removed player gets disconnect_cause 3, and the leave event from actor 5 carries key
        // 233 false.
        await PatchAsync(m.Clients[0], 5, p => Equals(p.GetValueOrDefault("disconnect_cause"), (byte)3));
        var leave = await m.Clients[0].EventAsync(254, e => e.Sender == 5);
        Assert.Equal(false, leave.Parameters[233]);
        Assert.DoesNotContain(m.Host.Server.Rooms.Rooms.Single().Players.Values, p => p.UserId == m.Users[4]);
    }

    [Fact]
    public async Task GiveUpVoteSurrendersAndPauseVoteSetsThePauseFlag()
    {
        await using var m = await StartMatchAsync(2, new RankedRuntimeOptions { VoteResultSeconds = 1 });
        // Ct (match team 1) votes a pause, Tr (match team 0) gives up: each a one-player team.
        await SetActorAsync(m.Clients[1], 2, Vote(3, 1));
        await SetActorAsync(m.Clients[0], 1, Vote(2, 1));
        // A one-player team passes its own vote at once, so Ct_Pause is set to 1.
        await PatchAsync(m.Clients[0], 0, p => Equals(p.GetValueOrDefault("Ct_Pause"), (byte)1));
        // Tr's surrender gives the match to Ct, so actor 2 gains DeltaMmr 25 before the room is
        // finalized.
        var ct = await PatchAsync(m.Clients[0], 2, p => p.ContainsKey("result_rank"));
        Assert.Equal(25, ((Dictionary<object, object?>)ct["result_rank"]!)["DeltaMmr"]);
        await PatchAsync(m.Clients[0], 0, p => p.ContainsKey("ranked_finalized"));
        // Setting C2 = 24 after finalization moves Ct_Pause from 1 to 2.
        await SetRoomAsync(m.Clients[0], new() { ["C2"] = (byte)24 });
        await PatchAsync(m.Clients[1], 0, p => Equals(p.GetValueOrDefault("Ct_Pause"), (byte)2));
    }

    /// <summary>
    /// Builds a room with no network: actor i + 1 is user u{i} with team i % 2 + 1 and match_team i
    /// % 2. Odd actors are therefore match team 0 (Tr) and even actors match team 1 (Ct); C2 starts
    /// at 31.
    /// </summary>
    private static (SwissServer Server, GameRoom Room) VoteRoom(int perTeam, RankedRuntimeOptions? options = null)
    {
        var server = new SwissServer(IPAddress.Loopback, 0, "127.0.0.1:0", options ?? new RankedRuntimeOptions(), new MongoRankedOptions());
        var room = new GameRoom { Name = "RankedDefuse_votes" };
        room.Properties["C0"] = "RankedDefuse";
        room.Properties["C2"] = (byte)31;
        for (var i = 0; i < perTeam * 2; i++)
        {
            var player = new RoomPlayer { ActorId = i + 1, UserId = "u" + i, NickName = "u" + i, Connection = null! };
            player.Properties["team"] = (byte)(i % 2 + 1);
            player.Properties["match_team"] = (byte)(i % 2);
            room.Players[player.ActorId] = player;
        }
        return (server, room);
    }

    /// <summary>
    /// Calls the voting handler directly with the player and the property request, as a property
    /// change from that player would.
    /// </summary>
    private static void Send(SwissServer server, GameRoom room, int actor, Dictionary<object, object> request)
        => server.Voting.OnPlayerPropertiesChanged(room, room.Players[actor], request);

    [Fact]
    public void VoteStartsOnlyWhereTheRulesAllow()
    {
        var (server, room) = VoteRoom(3, new RankedRuntimeOptions { VoteCooldownSeconds = 60 });
        // At C2 = 10 no vote starts.
        room.Properties["C2"] = (byte)10;
        Send(server, room, 1, Vote(2, 1));
        Assert.Empty(room.Votes);
        room.Properties["C2"] = (byte)31;
        // A surrender at round 12 of 24 is refused; round 5 below no longer blocks one.
        room.Properties["round_count"] = 24;
        room.Properties["Round"] = 12;
        Send(server, room, 1, Vote(2, 2));
        Assert.Empty(room.Votes);
        room.Properties["Round"] = 5;
        // A kick needs a subject on the sender's own match team, other than the sender.
        Send(server, room, 1, Vote(1, 3, subject: "u1"));
        Send(server, room, 1, Vote(1, 4, subject: "u0"));
        Assert.Empty(room.Votes);
        Send(server, room, 1, Vote(1, 5, subject: "u2"));
        Assert.Equal("u2", room.Votes[0].ElectedSubject);
        Assert.Equal("Tr", room.Votes[0].StockPropertyKey);
        // One vote per team, held by its match team whatever the sender's request.
        Send(server, room, 5, Vote(3, 1));
        Assert.Equal(1, room.Votes[0].Type);
        // Actor 2 starts team 1's surrender, and actor 4's type 0 ballot adds u3 next to the
        // starter u1.
        Send(server, room, 2, Vote(2, 1));
        Send(server, room, 4, Vote(0, 1));
        Assert.Equal(new[] { "u1", "u3" }, room.Votes[1].VotedFor.Order());
        room.Votes.Remove(1);
        // The starter's cooldown, a repeated request number and a set pause flag each hold a start.
        Send(server, room, 2, Vote(3, 2));
        Send(server, room, 4, Vote(3, 1));
        room.Properties["Ct_Pause"] = (byte)2;
        Send(server, room, 6, Vote(3, 1));
        Assert.False(room.Votes.ContainsKey(1));
        room.Properties.Remove("Ct_Pause");
        // With the flag removed and a new request number, actor 4 starts the pause vote, stored
        // under Ct with Ct_Pause as its flag.
        Send(server, room, 4, Vote(3, 2));
        Assert.Equal(("Ct", "Ct_Pause"), (room.Votes[1].StockPropertyKey, room.Votes[1].PausePropertyKey));
    }

    [Theory]
    // 5 on the team at 0.6 need 3 yes; a kick leaves its subject out: 4 eligible at 0.67 need 3.
    [InlineData(2, new[] { true, true }, 1)]
    [InlineData(2, new[] { false, false, false }, 2)]
    [InlineData(2, new[] { false, true }, 0)]
    [InlineData(1, new[] { true }, 0)]
    [InlineData(1, new[] { true, true }, 1)]
    [InlineData(1, new[] { false, false }, 2)]
    public void VoteShareDecidesTheResult(byte type, bool[] ballots, byte result)
    {
        // Five per team puts u0, u2, u4, u6 and u8 (actors 1, 3, 5, 7, 9) on match team 0.
        var (server, room) = VoteRoom(5);
        var subject = type == 1 ? "u8" : string.Empty;
        // The vote is installed directly, already started by u0 with that player's yes counted.
        var vote = new VoteRuntime { MatchTeam = 0, Type = type, InitPlayer = "u0", ElectedSubject = subject, EndsUtc = DateTime.UtcNow.AddMinutes(1) };
        vote.VotedFor.Add("u0");
        room.Votes[0] = vote;
        // A second ballot of the starter and a ballot of the kick's subject never count.
        Send(server, room, 1, Vote(0, 1, true));
        if (type == 1) Send(server, room, 9, Vote(0, 1, true));
        // Ballots come from actors 3, 5 and 7 in order. Type 2 with two yes makes 3 of 5 and gives
        // result 1. Three no leave at most 2 yes, giving 2. One no and one yes stay at 0.
        for (var i = 0; i < ballots.Length; i++) Send(server, room, 2 * i + 3, Vote(0, 1, ballots[i]));
        Assert.Equal(type == 1 ? 4 : 5, vote.EligibleCount);
        Assert.Equal(3, vote.RequiredFor);
        Assert.Equal(result, vote.Result);
    }

    /// <summary>
    /// Boundaries: below 300 is rank 0 and 300 starts rank 1; 500 is rank 3; 1799 is 15 and 1800 is
    /// 16, which holds through 2099 before 17 at 2100.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(299, 0)]
    [InlineData(300, 1)]
    [InlineData(500, 3)]
    [InlineData(1799, 15)]
    [InlineData(1800, 16)]
    [InlineData(2099, 16)]
    [InlineData(2100, 17)]
    public void RankFollowsMmr(int mmr, int rank) => Assert.Equal(rank, RankedCoordinator.RankByMmr(mmr));
}
