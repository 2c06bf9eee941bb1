/*
 * Integration tests start a test server, drive it over UDP with UdpTestClient and check what it
 * writes to MongoDB; other tests call MongoRankedStore directly. Each test gets its own database
 * from the fixture. SeedAsync writes the rules and, if asked, a Ready match with its profiles. The
 * test then starts TestServer with the shared Ranked options or builds a store on that database.
 * The server persists asynchronously, so database checks go through DocAsync, which polls until a
 * predicate holds. A client must enter a room before it sets room states or raises events.
 */
using System.Collections;
using MongoDB.Bson;
using MongoDB.Driver;
using SwissRealtimeServer.Core;
using SwissRealtimeServer.Protocol;
using SwissRealtimeServer.Tests.Support;

namespace SwissRealtimeServer.Tests.UdpRanked;

/// <summary>
/// Ranked UDP matches (job 25) and UDP votes (job 26) on the MongoDB stand-in, seeded as a user's
/// matchmaker leaves it: a Ready ranked_matches document with its roster, ranked_profiles for the
/// players and the game_settings rules.
/// </summary>
public class RankedUdpTests(MongoStandInFixture fixture) : IClassFixture<MongoStandInFixture>
{
    /// <summary>
    /// Environment variables are process-wide, so UnreservedRoomRunsAndFinalizesWithoutHandoff sets
    /// this one to "1" only for its own try block and clears it in finally.
    /// </summary>
    private const string Unreserved = "RANKED_ALLOW_UNRESERVED_ROOMS";
    /// <summary>
    /// Short timings keep the waits inside the polling windows: a 1000 ms connect grace lets the
    /// missing-player cancel arrive well within the 8000 ms event wait, a minimum team size of 2
    /// lets kicks run in 2v2, and one-second vote cooldown and result times keep the vote tests
    /// fast.
    /// </summary>
    private static readonly RankedRuntimeOptions Ranked = new() { InitialConnectGraceMs = 1000, VoteKickMinActiveTeamSize = 2, VoteCooldownSeconds = 1, VoteResultSeconds = 1 };

    /// <summary>
    /// Opens a client for the given options' database, so a test only ever reads and writes its own
    /// isolated database.
    /// </summary>
    private static IMongoCollection<BsonDocument> Collection(MongoRankedOptions options, string name)
        => new MongoClient(options.ConnectionString).GetDatabase(options.Database).GetCollection<BsonDocument>(name);

    /// <summary>
    /// The rules (duel calibration 3, bans from 600 s) and, unless status is null, a match whose
    /// roster alternates match teams 0/1; the first player is calibrated at 700 MMR, the others
    /// are new at 500.
    /// </summary>
    private static async Task SeedAsync(MongoRankedOptions options, string matchId, string mode, string? status, params string[] players)
    {
        // The upsert replaces any existing rules document instead of adding a duplicate. The
        // values are JSON strings, and the first duel ban entry, 600, is what the abandon and
        // missing-player cases read back; the kick case reads 1200, double that.
        await Collection(options, "game_settings").ReplaceOneAsync(new BsonDocument("_id", 330), new BsonDocument
        {
            ["_id"] = 330,
            ["androidSettings"] = new BsonDocument
            {
                ["ranked_client_matchmaking_config"] = "{\"BanDurations\":[600,1800]}",
                ["ranked_2v2_profile_settings_season-1"] = "{\"CalibrationMatchesCount\":5,\"MmrLowerThreshold\":100}",
                ["ranked_duel_profile_settings_season-1"] = "{\"CalibrationMatchesCount\":3,\"MmrLowerThreshold\":100,\"RankDistribution\":[0,400,600,800]}"
            }
        }, new ReplaceOptions { IsUpsert = true });
        // A null status seeds only the rules, for the unreserved-room test, where the server
        // creates the match document itself.
        if (status is null) return;
        // Stat keys carry the mode's prefix: the asserts read ranked_duel_ keys for RankedDuel and
        // ranked_2v2_ keys for Ranked2v2, and they check that no bare ranked_ key appears.
        var prefix = RankedModeRules.Defaults(RankedModeRules.Detect(mode)).StatPrefix + "_";
        // matchTeam alternates by roster index, so players a, b, c, d put a and c on team 0 and b
        // and d on team 1. Every entry is confirmed, and the handoff test flips one back to false.
        // The version starts at 1 and is expected to be 2 once the match runs.
        await Collection(options, "ranked_matches").InsertOneAsync(new BsonDocument
        {
            ["matchId"] = matchId, ["roomId"] = matchId, ["mode"] = mode, ["status"] = status, ["region"] = "eu",
            ["requiredPlayers"] = players.Length, ["rosterHash"] = "h1", ["createdAt"] = DateTime.UtcNow, ["readyAt"] = DateTime.UtcNow, ["version"] = 1L,
            ["roster"] = new BsonArray(players.Select((id, i) => new BsonDocument { ["playerId"] = id, ["matchTeam"] = i % 2, ["mmr"] = 600, ["confirmed"] = true }))
        });
        // Index 0 gets a calibrated profile (700 MMR, 3 calibration matches, 5 played); the others
        // get only 500 MMR. So a follows calibrated rules and b follows calibration rules, and a's
        // played count becomes 6 after one finalization.
        foreach (var (id, i) in players.Select((id, i) => (id, i)))
            await Collection(options, "ranked_profiles").InsertOneAsync(new BsonDocument
            {
                ["playerId"] = id,
                ["activeMatch"] = new BsonDocument { ["matchId"] = matchId, ["mode"] = mode, ["status"] = "Ready" },
                ["stats"] = i == 0
                    ? new BsonDocument { [prefix + "current_mmr"] = 700, [prefix + "rank"] = 2, [prefix + "best_rank"] = 2, [prefix + "played_matches"] = 5, [prefix + "won_match_count"] = 3, [prefix + "calibration_match_count"] = 3, [prefix + "client_key_contract"] = 1 }
                    : new BsonDocument { [prefix + "current_mmr"] = 500, [prefix + "client_key_contract"] = 1 }
            });
    }

    /// <summary>
    /// Fetches the first document whose field equals value and returns it once it exists and passes
    /// ok; otherwise waits 50 ms and tries again. After five seconds it throws a TimeoutException
    /// that carries the last document seen, which shows why the predicate failed.
    /// </summary>
    private static async Task<BsonDocument> DocAsync(MongoRankedOptions options, string collection, string field, string value, Func<BsonDocument, bool>? ok = null)
    {
        // The deadline is checked only after a fetch, so at least one lookup always runs.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            var doc = await Collection(options, collection).Find(new BsonDocument(field, value)).FirstOrDefaultAsync();
            if (doc is not null && (ok is null || ok(doc))) return doc;
            if (DateTime.UtcNow > until) throw new TimeoutException($"{collection} {value}: {doc}");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Looks a match up by matchId. An unreserved room gets a generated matchId, so that test looks
    /// it up by roomId through DocAsync.
    /// </summary>
    private static Task<BsonDocument> MatchAsync(MongoRankedOptions o, string id, Func<BsonDocument, bool>? ok = null) => DocAsync(o, "ranked_matches", "matchId", id, ok);
    private static async Task<BsonDocument> StatsAsync(MongoRankedOptions o, string id) => (await DocAsync(o, "ranked_profiles", "playerId", id))["stats"].AsBsonDocument;
    /// <summary>
    /// Player reads the server-kept players array (inactive flags, disconnect and rejoin counts).
    /// Result reads playerResults, written at finalization. Both use First, so a missing player
    /// throws instead of returning null.
    /// </summary>
    private static BsonDocument Player(BsonDocument match, string id) => match["players"].AsBsonArray.Select(x => x.AsBsonDocument).First(x => x["playerId"] == id);
    private static BsonDocument Result(BsonDocument match, string id) => match["playerResults"].AsBsonArray.Select(x => x.AsBsonDocument).First(x => x["playerId"] == id);

    /// <summary>Authenticates, asks the master route for the room, then enters it as the game server.</summary>
    private static async Task<(UdpTestClient Client, UdpResponse Route, UdpResponse Enter)> EnterAsync(int port, string user, string room, string mode)
    {
        var client = await UdpTestClient.ConnectAsync(port);
        await client.RequestAsync(230, new() { [225] = user, [224] = "app", [220] = "0.33.0_1.96" });
        var route = await client.RequestAsync(226, new() { [255] = room });
        // The mode goes in room property C0, and byte key 255 gets 4 for Ranked2v2 and 2
        // otherwise, matching the roster sizes the tests seed.
        var enter = await client.RequestAsync(227, new() { [255] = room, [248] = new Hashtable { ["C0"] = mode, [(byte)255] = (byte)(mode == "Ranked2v2" ? 4 : 2) } });
        // Both responses are returned so a test can check a refusal at either step; the stranger
        // is refused at both.
        return (client, route, enter);
    }

    /// <summary>
    /// Sends each state as room property C2 and waits up to 15 s for its 252 response before
    /// sending the next, so the server sees the states one at a time in the given order.
    /// </summary>
    private static async Task SetRoomAsync(UdpTestClient master, params int[] states)
    {
        foreach (var state in states)
        {
            await master.SendOperationAsync(252, new() { [251] = new Hashtable { ["C2"] = (byte)state } });
            await master.NextAsync<UdpResponse>(r => r.Code == 252, 15000);
        }
    }

    /// <summary>
    /// Waits for a 253 event whose 251 parameter is a Hashtable containing key and, if ok is given,
    /// whose value passes it. The whole table is returned because callers read keys set alongside
    /// it, such as the cancel reason and ranked_persisted.
    /// </summary>
    private static async Task<Hashtable> RoomPropertyAsync(UdpTestClient client, string key, Func<object?, bool>? ok = null, int milliseconds = 8000)
        => (Hashtable)(await client.EventAsync(253, e => e.Parameters.GetValueOrDefault((byte)251) is Hashtable h && h.ContainsKey(key) && (ok is null || ok(h[key])), milliseconds)).Parameters[251]!;

    /// <summary>
    /// Puts the event code in 244 and the data in 245. Vote tests send 100 with a kind at key 0,
    /// then 101 with a bool at key 0 and, at key 1, the key-0 value read from the vote's room
    /// property.
    /// </summary>
    private static Task RaiseAsync(UdpTestClient client, byte code, Hashtable data) => client.SendOperationAsync(253, new() { [244] = code, [245] = data });

    /// <summary>A DISCONNECT command (type 4) from the client.</summary>
    private static Task DisconnectAsync(UdpTestClient client)
    {
        // NextSequence(0) gives the packet the channel's next sequence number, so it arrives in
        // order. The built packet has an empty reliable payload.
        var packet = PhotonUdpProtocol.BuildReliablePayloadPacket(client.PeerId, client.Challenge, Environment.TickCount, 0, client.NextSequence(0), []);
        // The command-type byte at offset 12 is overwritten to turn that payload command into the
        // one the summary names.
        packet[12] = 4;
        return client.SendRawAsync(packet);
    }

    [Fact]
    public async Task HandoffMatchRunsMarksDisconnectAndRejoinAndFinalizes()
    {
        const string id = "RankedDuel_ranked_h1";
        var (o, server) = await StartAsync(id, "RankedDuel", "a", "b");
        await using var host = server;
        var (stranger, strangerRoute, strangerEnter) = await EnterAsync(host.Port, "stranger", id, "RankedDuel");
        // A player outside the roster is refused at both the route and the enter step, and the
        // enter debug message carries the handoff reason.
        Assert.Equal((32764, 32764), ((int)strangerRoute.ReturnCode, (int)strangerEnter.ReturnCode));
        Assert.Contains("ranked-handoff-not-ready-or-player-not-allowed", strangerEnter.DebugMessage);
        var (a, _, enterA) = await EnterAsync(host.Port, "a", id, "RankedDuel");
        var (b, _, enterB) = await EnterAsync(host.Port, "b", id, "RankedDuel");
        Assert.Equal((0, 0), ((int)enterA.ReturnCode, (int)enterB.ReturnCode));

        // After these states the server approves the match, marks it Running, takes ownership as
        // Swiss and raises the version from 1 to 2.
        await SetRoomAsync(a, 10, 13, 11, 21, 23);
        await RoomPropertyAsync(a, "ranked_approved", v => Equals(v, true));
        var running = await MatchAsync(o, id, m => m["status"] == "Running");
        Assert.Equal(("Swiss", 2L), (running["owner"].AsString, running["version"].ToInt64()));
        await DocAsync(o, "ranked_profiles", "playerId", "b", p => p["activeMatch"]["status"] == "Running");

        // The raw disconnect must mark only b inactive, record the reason and set b's activeMatch
        // status to Disconnected. b then re-enters with a new client, which must clear inactive
        // and remove disconnectedAt.
        await DisconnectAsync(b);
        var disconnected = await MatchAsync(o, id, m => Player(m, "b")["inactive"] == true);
        Assert.Equal("client disconnect", Player(disconnected, "b")["disconnectReason"]);
        await DocAsync(o, "ranked_profiles", "playerId", "b", p => p["activeMatch"]["status"] == "Disconnected");
        var (b2, _, rejoin) = await EnterAsync(host.Port, "b", id, "RankedDuel");
        Assert.Equal(0, rejoin.ReturnCode);
        await MatchAsync(o, id, m => Player(m, "b")["inactive"] == false && !Player(m, "b").Contains("disconnectedAt"));

        // The scores are set before the closing states, and the result asserts expect match team 0
        // (a) to win.
        await a.RequestAsync(252, new() { [251] = new Hashtable { ["TrScore"] = 5, ["CtScore"] = 3 } });
        await SetRoomAsync(a, 22, 31, 101, 201);
        var final = await RoomPropertyAsync(a, "ranked_finalized");
        Assert.Equal(true, final["ranked_persisted"]);
        Assert.Equal(new[] { 1 }, final["WinPlayers"]);
        var finished = await MatchAsync(o, id, m => m["status"] == "Finished");
        Assert.Equal((true, 0, 1, 1), (finished["finalized"].AsBoolean, finished["winningMatchTeam"].AsInt32, Player(finished, "b")["disconnectCount"].AsInt32, Player(finished, "b")["rejoinCount"].AsInt32));
        // a, calibrated at 700, gains 15 to reach 715 with status 1; b, still calibrating at 500,
        // loses 20 to reach 480 with status 2. These match the first row of the finalize theory.
        Assert.Equal((700, 715, 1), (Result(finished, "a")["oldMmr"].AsInt32, Result(finished, "a")["newMmr"].AsInt32, Result(finished, "a")["lastMatchStatus"].AsInt32));
        Assert.Equal((500, 480, 2), (Result(finished, "b")["oldMmr"].AsInt32, Result(finished, "b")["newMmr"].AsInt32, Result(finished, "b")["lastMatchStatus"].AsInt32));
        var statsB = await StatsAsync(o, "b");
        // Finalization resets b's duel last-match-running flag to 0 and removes activeMatch from
        // the profile.
        Assert.Equal((480, 1, 0), (statsB["ranked_duel_current_mmr"].AsInt32, statsB["ranked_duel_played_matches"].AsInt32, statsB["ranked_duel_last_match_running"].AsInt32));
        // The rejoin marks only the duel keys, so the player stays free to queue for 5v5.
        Assert.False(statsB.Contains("ranked_last_match_running"));
        Assert.False((await DocAsync(o, "ranked_profiles", "playerId", "b")).Contains("activeMatch"));
        // Finalization leaves one result ledger entry per player, both Done, and one
        // match_progression document per player.
        var ledger = await Collection(o, "ranked_ledger").Find(new BsonDocument { ["matchId"] = id, ["kind"] = "result" }).ToListAsync();
        Assert.Equal(["Done", "Done"], ledger.Select(x => x["status"].AsString));
        Assert.Equal(2, await Collection(o, "match_progression").CountDocumentsAsync(new BsonDocument("matchId", id)));
        // b's first client is disposed as well, even though the server already handled its
        // disconnect.
        foreach (var c in new[] { a, b, b2, stranger }) await c.DisposeAsync();
    }

    [Fact]
    public async Task UnreservedRoomRunsAndFinalizesWithoutHandoff()
    {
        var o = fixture.NewDatabase();
        // An empty match id with a null status seeds only the rules, so no match exists until the
        // server creates one.
        await SeedAsync(o, "", "RankedDuel", null);
        Environment.SetEnvironmentVariable(Unreserved, "1");
        try
        {
            await using var host = await TestServer.StartAsync(o, Ranked);
            var (a, route, _) = await EnterAsync(host.Port, "a", "RankedDuel_free", "RankedDuel");
            var (b, _, enterB) = await EnterAsync(host.Port, "b", "RankedDuel_free", "RankedDuel");
            Assert.Equal((0, 0), ((int)route.ReturnCode, (int)enterB.ReturnCode));
            // No scores are set before finalizing, so the match ends as a draw and both players
            // get status 3, like the theory's draw row.
            await SetRoomAsync(a, 10, 23);
            await RoomPropertyAsync(a, "ranked_approved", v => Equals(v, true));
            await SetRoomAsync(a, 201);
            await RoomPropertyAsync(a, "ranked_finalized");
            var match = await DocAsync(o, "ranked_matches", "roomId", "RankedDuel_free", m => m["status"] == "Finished");
            // The generated match id starts with the room id, and the roster is built from the two
            // players who entered.
            Assert.StartsWith("RankedDuel_free_rankedduel_unreserved_", match["matchId"].AsString);
            Assert.Equal(("RankedDuel", 2, true), (match["mode"].AsString, match["roster"].AsBsonArray.Count, match["isDraw"].AsBoolean));
            Assert.Equal((3, 3), (Result(match, "a")["lastMatchStatus"].AsInt32, Result(match, "b")["lastMatchStatus"].AsInt32));
            await a.DisposeAsync(); await b.DisposeAsync();
        }
        finally { Environment.SetEnvironmentVariable(Unreserved, null); }
    }

    [Fact]
    public async Task MissingPlayerCancelsTheMatchWithAPenaltyInItsMode()
    {
        const string id = "RankedDuel_ranked_c1";
        var (o, server) = await StartAsync(id, "RankedDuel", "a", "b");
        await using var host = server;
        // A room with no match behind it is refused at the route step, with the reason wrapped in
        // JSON with code 0.
        var (unknown, unknownRoute, _) = await EnterAsync(host.Port, "z", "RankedDuel_nomatch", "RankedDuel");
        Assert.Equal((32764, "{\"Code\":0,\"Message\":\"ranked-handoff-not-ready-or-player-not-allowed\"}"), ((int)unknownRoute.ReturnCode, unknownRoute.DebugMessage));
        var (a, _, _) = await EnterAsync(host.Port, "a", id, "RankedDuel");
        // Only a enters. The one-second connect grace runs out, and the server cancels the match
        // and lists b as missing.
        await SetRoomAsync(a, 10);
        var cancel = await RoomPropertyAsync(a, "ranked_cancelled", v => Equals(v, true));
        Assert.Equal(("initial-player-connect-timeout", (object)(byte)208), (cancel["ranked_cancel_reason"], cancel["RouteToGameStateId"]));
        var match = await MatchAsync(o, id, m => m["status"] == "Cancelled");
        Assert.Equal(new BsonArray { "b" }, match["missingPlayers"]);
        var stats = await StatsAsync(o, "b");
        // Only the absent player b is penalized, and only under duel keys: ban code 1, the first
        // ban duration 600 and status 4. a's activeMatch is cleared.
        Assert.Equal((1, 600, 4), (stats["ranked_duel_ban_code"].AsInt32, stats["ranked_duel_ban_duration"].AsInt32, stats["ranked_duel_last_match_status"].AsInt32));
        Assert.False(stats.Contains("ranked_ban_code"));
        Assert.False((await DocAsync(o, "ranked_profiles", "playerId", "a")).Contains("activeMatch"));
        await a.DisposeAsync(); await unknown.DisposeAsync();
    }

    /// <summary>Team 0 (a, c) passes a pause; team 1 (b, d) fails a give-up that needs both ballots.</summary>
    [Fact]
    public async Task PauseVotePassesAndGiveUpVoteFailsOnAShare()
    {
        var (o, host, c) = await StartTwoVsTwoAsync("Ranked2v2_ranked_v1");
        // a (team 0) starts kind 3 and b (team 1) starts kind 2. The asserts expect a's vote under
        // room property Tr and b's under Ct, with the kind at key 3 and the starter at key 6.
        await RaiseAsync(c["a"], 100, new Hashtable { [(byte)0] = (byte)3 });
        await RaiseAsync(c["b"], 100, new Hashtable { [(byte)0] = (byte)2 });
        var pause = (Hashtable)(await RoomPropertyAsync(c["c"], "Tr"))["Tr"]!;
        var giveUp = (Hashtable)(await RoomPropertyAsync(c["d"], "Ct"))["Ct"]!;
        Assert.Equal(((byte)3, "a", (byte)2, "b"), (pause[(byte)3], pause[(byte)6], giveUp[(byte)3], giveUp[(byte)6]));
        // c votes yes and d votes no. Key 8 stays 0 while a vote is open, so the waits filter on
        // it; the pause ends 1 with a and c at key 4, and the give-up ends 2 with d at key 5.
        await RaiseAsync(c["c"], 101, new Hashtable { [(byte)0] = true, [(byte)1] = pause[(byte)0] });
        await RaiseAsync(c["d"], 101, new Hashtable { [(byte)0] = false, [(byte)1] = giveUp[(byte)0] });
        var passed = (Hashtable)(await RoomPropertyAsync(c["a"], "Tr", v => v is Hashtable h && !Equals(h[(byte)8], (byte)0)))["Tr"]!;
        var failed = (Hashtable)(await RoomPropertyAsync(c["a"], "Ct", v => v is Hashtable h && !Equals(h[(byte)8], (byte)0)))["Ct"]!;
        Assert.Equal(((byte)1, (byte)2), (passed[(byte)8], failed[(byte)8]));
        Assert.Equal(new[] { "a", "c" }, passed[(byte)4]);
        Assert.Equal(new[] { "d" }, failed[(byte)5]);
        // The passed pause sets Tr_Pause to 1. The failed give-up must send no RouteToGameStateId
        // of 201, and the match stays Running.
        Assert.Equal((byte)1, (await RoomPropertyAsync(c["b"], "Tr_Pause"))["Tr_Pause"]);
        Assert.True(await c["a"].NoneAsync<UdpEvent>(e => e.Code == 253 && e.Parameters.GetValueOrDefault((byte)251) is Hashtable h && Equals(h["RouteToGameStateId"], (byte)201)));
        Assert.Equal("Running", (await MatchAsync(o, "Ranked2v2_ranked_v1"))["status"]);
        foreach (var client in c.Values) await client.DisposeAsync();
        await host.DisposeAsync();
    }

    /// <summary>
    /// A kick across teams never starts; team 1 kicks d (the subject has no ballot, so b alone
    /// passes it); team 0 gives up, so team 1 wins.
    /// </summary>
    [Fact]
    public async Task KickVoteRemovesAndBansAndGiveUpVoteFinalizes()
    {
        var (o, host, c) = await StartTwoVsTwoAsync("Ranked2v2_ranked_v2");
        // a targets b on the other team, so that kick never starts. b's kick of d passes on b's
        // ballot alone, and a's give-up then waits for c.
        await RaiseAsync(c["a"], 100, new Hashtable { [(byte)0] = (byte)1, [(byte)1] = "b" });
        await RaiseAsync(c["b"], 100, new Hashtable { [(byte)0] = (byte)1, [(byte)1] = "d" });
        await RaiseAsync(c["a"], 100, new Hashtable { [(byte)0] = (byte)2 });
        // The filter on kind 2 at key 3 skips any other Tr value seen before the give-up.
        var giveUp = (Hashtable)(await RoomPropertyAsync(c["c"], "Tr", v => v is Hashtable h && Equals(h[(byte)3], (byte)2)))["Tr"]!;
        await RaiseAsync(c["c"], 101, new Hashtable { [(byte)0] = true, [(byte)1] = giveUp[(byte)0] });
        // The kicked player d receives event 199 carrying 4 in parameter 245.
        Assert.Equal(4, (await c["d"].EventAsync(199, null, 8000)).Parameters[245]);
        // The passed give-up makes the server announce route 201; the test then sets state 201
        // itself to finalize.
        await RoomPropertyAsync(c["a"], "RouteToGameStateId", v => Equals(v, (byte)201));
        await SetRoomAsync(c["a"], 201);
        var final = await RoomPropertyAsync(c["a"], "ranked_finalized");
        Assert.Equal(new[] { 2, 4 }, final["WinPlayers"]);
        var match = await MatchAsync(o, "Ranked2v2_ranked_v2", m => m["status"] == "Finished");
        Assert.Equal((true, 1, "vote-give-up-team-0"), (match["isGiveUp"].AsBoolean, match["winningMatchTeam"].AsInt32, match["finishReason"].AsString));
        // d gets kick status 5 and −25, like the theory's kick row, plus a 1200-second 2v2 ban
        // marked vote-kick.
        Assert.Equal((5, -25), (Result(match, "d")["lastMatchStatus"].AsInt32, Result(match, "d")["mmrDelta"].AsInt32));
        var stats = await StatsAsync(o, "d");
        Assert.Equal((1200, "vote-kick"), (stats["ranked_2v2_ban_duration"].AsInt32, stats["ranked_2v2_banned_match_no"].AsString));
        foreach (var client in c.Values) await client.DisposeAsync();
        await host.DisposeAsync();
    }

    /// <summary>A duel of a (match team 0, calibrated at 700) against b (team 1, new at 500).</summary>
    private static UdpRankedMatchSnapshot Duel(string id, int score0, int score1, bool abandoned = false, bool kicked = false) => new()
    {
        Mode = RankedModeKind.RankedDuel, MatchId = id, RoomId = id, StartedUtc = DateTime.UtcNow, FinishedUtc = DateTime.UtcNow,
        MatchTeam0Score = score0, MatchTeam1Score = score1, IsDraw = score0 == score1,
        WinningMatchTeam = score0 == score1 ? byte.MaxValue : score0 > score1 ? (byte)0 : (byte)1,
        Players = [new() { PlayerId = "a", MatchTeam = 0, CurrentTeam = 1 }, new() { PlayerId = "b", MatchTeam = 1, CurrentTeam = 2, Abandoned = abandoned || kicked, Kicked = kicked }]
    };

    /// <summary>
    /// Builds a store directly on a seeded Ready duel, with no server, for the store-level tests.
    /// </summary>
    private async Task<(MongoRankedOptions, MongoRankedStore)> StoreAsync(string id)
    {
        var o = fixture.NewDatabase();
        await SeedAsync(o, id, "RankedDuel", "Ready", "a", "b");
        return (o, new MongoRankedStore(o));
    }

    /// <summary>
    /// Columns are the two team scores, then whether b abandoned or was kicked, then the expected
    /// status and MMR delta for a and for b, then b's ban duration. For example, 3–5 gives a
    /// (calibrated) status 2 and −15, and b (calibrating) status 1 and +28.
    /// </summary>
    [Theory]
    [InlineData(5, 3, false, false, 1, 15, 2, -20, 0)]  // a decided match moves at least 15, 20 in calibration
    [InlineData(4, 4, false, false, 3, -4, 3, 5, 0)]    // a draw moves at most 5
    [InlineData(3, 5, false, false, 2, -15, 1, 28, 0)]  // a calibration win
    [InlineData(5, 3, true, false, 1, 15, 4, -25, 600)] // an abandon costs the penalty and the first ban
    [InlineData(5, 3, false, true, 1, 15, 5, -25, 1200)] // a kick doubles the ban
    public async Task FinalizeCalculatesResultsPerOutcome(int score0, int score1, bool abandoned, bool kicked, int statusA, int deltaA, int statusB, int deltaB, int banB)
    {
        var (o, store) = await StoreAsync("RankedDuel_rules");
        var snapshot = Duel("RankedDuel_rules", score0, score1, abandoned, kicked);
        // The match must be marked running first; FinalizeAsync refuses a match that is only
        // Ready. The default RankedRuntimeOptions are used here, not Ranked.
        Assert.True(await store.MarkUdpRunningAsync(snapshot));
        var outcome = await store.FinalizeAsync(snapshot, new RankedRuntimeOptions());
        Assert.True(outcome.Success && outcome.Persisted, outcome.Error);
        Assert.Equal((statusA, deltaA, statusB, deltaB), (outcome.Results["a"].LastMatchStatus, outcome.Results["a"].MmrDelta, outcome.Results["b"].LastMatchStatus, outcome.Results["b"].MmrDelta));
        var stats = await StatsAsync(o, "b");
        // b's MMR becomes 500 plus its delta, its calibration count goes from absent to 1, and a
        // missing ban duration reads as 0.
        Assert.Equal((500 + deltaB, 1, banB), (stats["ranked_duel_current_mmr"].AsInt32, stats["ranked_duel_calibration_match_count"].AsInt32, stats.GetValue("ranked_duel_ban_duration", 0).AsInt32));
    }

    [Fact]
    public async Task FinalizeClaimsOnlyARunningMatchOnceAndReplaysTheStoredResults()
    {
        var (o, store) = await StoreAsync("RankedDuel_claim");
        var snapshot = Duel("RankedDuel_claim", 5, 3);
        // Finalizing while the match is still Ready fails.
        Assert.False((await store.FinalizeAsync(snapshot, Ranked)).Success);
        Assert.True(await store.MarkUdpRunningAsync(snapshot));
        var matches = Collection(o, "ranked_matches");
        var byId = new BsonDocument("matchId", "RankedDuel_claim");
        // A foreign finalizationId with a fresh start time blocks this finalization with an error.
        await matches.UpdateOneAsync(byId, new BsonDocument("$set", new BsonDocument { ["finalizationId"] = "other", ["finalizationStartedAt"] = DateTime.UtcNow }));
        Assert.Equal("another finalization is currently in progress", (await store.FinalizeAsync(snapshot, Ranked)).Error);
        // Moving that start time back three minutes lets this call take the claim over.
        await matches.UpdateOneAsync(byId, new BsonDocument("$set", new BsonDocument("finalizationStartedAt", DateTime.UtcNow.AddMinutes(-3))));
        var first = await store.FinalizeAsync(snapshot, Ranked);
        Assert.True(first.Success && first.Persisted && !first.AlreadyFinalized, first.Error);

        // A replay with reversed scores (0–9) gets AlreadyFinalized with the same id and results.
        // a's played count rises from 5 to 6 only once.
        var replay = await store.FinalizeAsync(Duel("RankedDuel_claim", 0, 9), Ranked);
        Assert.True(replay.AlreadyFinalized);
        Assert.Equal(first.FinalizationId, replay.FinalizationId);
        Assert.Equal(first.Results.OrderBy(x => x.Key), replay.Results.OrderBy(x => x.Key));
        Assert.Equal(6, (await StatsAsync(o, "a"))["ranked_duel_played_matches"].AsInt32);
    }

    [Fact]
    public async Task HandoffAdmitsOnlyTheConfirmedRosterOfALiveMatch()
    {
        var (o, store) = await StoreAsync("RankedDuel_hand");
        // Handoff snapshots are read synchronously: roster members may join and anyone else may
        // not.
        Assert.Equal((true, false), (store.GetHandoffSnapshot("RankedDuel_hand").CanPlayerJoin("a"), store.GetHandoffSnapshot("RankedDuel_hand").CanPlayerJoin("x")));
        // A player asking for another room of the same mode is resolved to their active match.
        Assert.Equal("RankedDuel_hand", store.ResolveClientRoomHandoff("RankedDuel_elsewhere", "a", "RankedDuel", "", "").MatchId);
        var matches = Collection(o, "ranked_matches");
        var byId = new BsonDocument("matchId", "RankedDuel_hand");
        // A players entry with kicked set shuts out b and leaves a free to join.
        await matches.UpdateOneAsync(byId, new BsonDocument("$set", new BsonDocument("players", new BsonArray { new BsonDocument { ["playerId"] = "b", ["kicked"] = true } })));
        Assert.Equal((true, false), (store.GetHandoffSnapshot("RankedDuel_hand").CanPlayerJoin("a"), store.GetHandoffSnapshot("RankedDuel_hand").CanPlayerJoin("b")));
        // One unconfirmed roster entry shuts out everyone, a included.
        await matches.UpdateOneAsync(byId, new BsonDocument("$set", new BsonDocument("roster.1.confirmed", false)));
        Assert.False(store.GetHandoffSnapshot("RankedDuel_hand").CanPlayerJoin("a"));
        // A Finished and finalized match admits no one, even with the roster fully confirmed
        // again.
        await matches.UpdateOneAsync(byId, new BsonDocument("$set", new BsonDocument { ["roster.1.confirmed"] = true, ["status"] = "Finished", ["finalized"] = true }));
        Assert.False(store.GetHandoffSnapshot("RankedDuel_hand").CanPlayerJoin("a"));
    }

    /// <summary>
    /// Seeds a Ready match and starts the server with the Ranked options. The caller disposes the
    /// returned server.
    /// </summary>
    private async Task<(MongoRankedOptions, TestServer)> StartAsync(string id, string mode, params string[] players)
    {
        var o = fixture.NewDatabase();
        await SeedAsync(o, id, mode, "Ready", players);
        return (o, await TestServer.StartAsync(o, Ranked));
    }

    /// <summary>A running 2v2 match (a, c on match team 0; b, d on 1) in round state 22.</summary>
    private async Task<(MongoRankedOptions, TestServer, Dictionary<string, UdpTestClient>)> StartTwoVsTwoAsync(string id)
    {
        var (o, host) = await StartAsync(id, "Ranked2v2", "a", "b", "c", "d");
        var clients = new Dictionary<string, UdpTestClient>();
        foreach (var user in new[] { "a", "b", "c", "d" }) clients[user] = (await EnterAsync(host.Port, user, id, "Ranked2v2")).Client;
        // States 10 and 23 lead to approval; 22 is sent only after ranked_approved is seen.
        // Callers dispose the clients and the host.
        await SetRoomAsync(clients["a"], 10, 23);
        await RoomPropertyAsync(clients["a"], "ranked_approved", v => Equals(v, true));
        await SetRoomAsync(clients["a"], 22);
        return (o, host, clients);
    }
}
