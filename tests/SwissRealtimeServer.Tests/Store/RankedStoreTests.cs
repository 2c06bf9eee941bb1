/*
 * Ranked-store tests, each on its own fresh database from the class fixture. Start-up is tested
 * through a full server: it loads rules and the anti-cheat policy from settings documents,
 * recovers or annuls unfinished matches and releases their players, and a UDP queue request then
 * checks the result. The other tests build a MongoRankedStore directly and check queue admission,
 * per-mode stat keys, policy parsing and the once-only casual currency reward. One test calls a
 * private repair method by reflection to check a race between a read and a later write.
 */
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Driver;
using SwissRealtimeServer.Core;
using SwissRealtimeServer.Tests.Support;

namespace SwissRealtimeServer.Tests.Store;

public class RankedStoreTests(MongoStandInFixture fixture) : IClassFixture<MongoStandInFixture>
{
    private static readonly FilterDefinitionBuilder<BsonDocument> F = Builders<BsonDocument>.Filter;

    /// <summary>
    /// Each test class instance gets a new database name from the fixture, so seeded documents
    /// never leak between tests.
    /// </summary>
    private readonly MongoRankedOptions _options = fixture.NewDatabase();

    /// <summary>
    /// A new client per call reads what the store wrote, without sharing the store's connection.
    /// </summary>
    private IMongoDatabase Database() => new MongoClient(_options.ConnectionString).GetDatabase(_options.Database);

    /// <summary>
    /// Ban deadlines are stored as Unix seconds, so seeds are built relative to this value.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// A profile holds its counters under stats and, optionally, the match the player is currently
    /// bound to under activeMatch.
    /// </summary>
    private static BsonDocument Profile(string playerId, BsonDocument stats, BsonDocument? activeMatch = null)
    {
        var doc = new BsonDocument { ["playerId"] = playerId, ["stats"] = stats };
        if (activeMatch is not null) doc["activeMatch"] = activeMatch;
        return doc;
    }

    private static async Task<BsonDocument> OneAsync(IMongoDatabase db, string collection, string field, string value)
        => await db.GetCollection<BsonDocument>(collection).Find(F.Eq(field, value)).FirstAsync();

    /// <summary>
    /// Every queue attempt uses a new UDP peer: request 230 sends the player id before request 225
    /// names the mode, and the queue reply is returned.
    /// </summary>
    private static async Task<UdpResponse> JoinRankedQueueAsync(int port, string playerId, string mode)
    {
        await using var udp = await UdpTestClient.ConnectAsync(port);
        await udp.RequestAsync(230, new() { [225] = playerId, [224] = "app", [220] = "0.33.0_1.96" });
        return await udp.RequestAsync(225, new() { [245] = $"C0 = \"{mode}\"" });
    }

    [Fact]
    public async Task StartLoadsRulesRecoversInterruptedFinalizationAndAnnulsOrphans()
    {
        var db = Database();
        await db.GetCollection<BsonDocument>("game_settings").InsertOneAsync(new BsonDocument
        {
            ["_id"] = 330,
            ["androidSettings"] = new BsonDocument
            {
                ["ranked_client_matchmaking_config"] = "{\"BanDurations\":[600,1.5,0,1200]}",
                ["ranked_profile_settings_season-1"] = "{\"CalibrationMatchesCount\":3,\"MmrLowerThreshold\":100,\"RequiredLevel\":7,\"LobbyMaxMmrDifference\":250.5,\"RankDistribution\":[0,400,800]}",
                ["ranked_2v2_profile_settings_season-1"] = "{\"CalibrationMatchesCount\":0,\"MmrLowerThreshold\":-50,\"RankDistribution\":[1.5]}"
            }
        });
        // The string no in enabled is not read as a boolean, so the policy below keeps its default
        // for that field.
        await db.GetCollection<BsonDocument>("server_config").InsertOneAsync(new BsonDocument { ["_id"] = "anti_cheat", ["banSeconds"] = 600, ["enabled"] = "no" });
        var pending = new BsonArray { new BsonDocument("playerId", "pA"), new BsonDocument("playerId", "pB") };
        await db.GetCollection<BsonDocument>("ranked_matches").InsertManyAsync(new[]
        {
            new BsonDocument { ["matchId"] = "RankedDefuse_fin", ["mode"] = "RankedDefuse", ["status"] = "Finalizing", ["finalized"] = false, ["serverInstanceId"] = "old", ["pendingPlayers"] = pending, ["pendingCtScore"] = 13, ["pendingTrScore"] = 7, ["pendingWinningMatchTeam"] = 0, ["pendingFinishReason"] = "score-limit" },
            // One ledger result for two pending players: not recoverable, so annulled instead.
            new BsonDocument { ["matchId"] = "RankedDefuse_half", ["mode"] = "RankedDefuse", ["status"] = "Finalizing", ["finalized"] = false, ["serverInstanceId"] = "old", ["pendingPlayers"] = pending },
            new BsonDocument { ["matchId"] = "Ranked2v2_orphan", ["mode"] = "Ranked2v2", ["status"] = "Running", ["finalized"] = false, ["serverInstanceId"] = "old" },
            new BsonDocument { ["matchId"] = "RankedDefuse_done", ["mode"] = "RankedDefuse", ["status"] = "Finished", ["finalized"] = true, ["serverInstanceId"] = "old" }
        });
        // pA's result carries every field ResultToBson writes; pB's lacks winLossMmr, which reads back as mmrDelta.
        var resultA = new BsonDocument
        {
            ["newMmr"] = 531, ["newRank"] = 4, ["playedMatches"] = 12, ["wonMatches"] = 7, ["calibrationMatchCount"] = 3, ["calibrationWonMatches"] = 2,
            ["oldMmr"] = 500, ["oldRank"] = 3, ["mmrDelta"] = 31, ["bestRank"] = 5, ["won"] = true, ["lost"] = false, ["draw"] = false,
            ["abandoned"] = false, ["kicked"] = false, ["lastMatchStatus"] = 1, ["calibrationMatchesLeft"] = 0, ["winLossMmr"] = 25,
            ["roundDifferenceMmr"] = 4, ["personalResultMmr"] = 2
        };
        var resultB = new BsonDocument { ["newMmr"] = 480, ["oldMmr"] = 500, ["mmrDelta"] = -20, ["lost"] = true, ["lastMatchStatus"] = 2, ["playedMatches"] = 1 };
        await db.GetCollection<BsonDocument>("ranked_ledger").InsertManyAsync(new[]
        {
            new BsonDocument { ["key"] = "result:ranked:RankedDefuse_fin:pA", ["matchId"] = "RankedDefuse_fin", ["kind"] = "result", ["playerId"] = "pA", ["status"] = "Applying", ["result"] = resultA },
            new BsonDocument { ["key"] = "result:ranked:RankedDefuse_fin:pB", ["matchId"] = "RankedDefuse_fin", ["kind"] = "result", ["playerId"] = "pB", ["status"] = "Applying", ["result"] = resultB },
            new BsonDocument { ["key"] = "result:ranked:RankedDefuse_half:pA", ["matchId"] = "RankedDefuse_half", ["kind"] = "result", ["playerId"] = "pA", ["status"] = "Applying", ["result"] = resultB }
        });
        await db.GetCollection<BsonDocument>("ranked_profiles").InsertManyAsync(new[]
        {
            Profile("pA", new BsonDocument("ranked_last_match_running", 1), new BsonDocument { ["matchId"] = "RankedDefuse_fin", ["status"] = "Running" }),
            Profile("pC", new BsonDocument("ranked_2v2_last_match_running", 1), new BsonDocument { ["matchId"] = "Ranked2v2_orphan", ["status"] = "Running" }),
            Profile("pBan", new BsonDocument { ["ranked_2v2_ban_code"] = 3, ["ranked_2v2_banned_until"] = Now + 3600 })
        });

        // Blank settings and player database names fall back to Database, where the rules are.
        _options.SettingsDatabase = _options.PlayerDatabase = "";
        // Starting the host runs rule loading and recovery before the assertions read the
        // database.
        await using var host = await TestServer.StartAsync(_options);
        var store = host.Server.RankedStore;

        Assert.True(store.Enabled);
        // From [600,1.5,0,1200] only the positive whole numbers survive: 1.5 and 0 are dropped,
        // which leaves 600 and 1200.
        Assert.Equal(new[] { 600, 1200 }, store.BanDurations);
        var r5 = store.GetRules(RankedModeKind.Ranked5v5);
        // The 5v5 rules take every seeded value as written, including the fractional 250.5 MMR
        // difference.
        Assert.Equal((3, 100, 7, 250.5, "0,400,800", "ranked"), (r5.CalibrationMatches, r5.MmrLowerThreshold, r5.RequiredLevel, r5.LobbyMaxMmrDifference, string.Join(",", r5.RankDistribution), r5.StatPrefix));
        var r2 = store.GetRules(RankedModeKind.Ranked2v2);
        // Unusable 2v2 values give way to defaults: 0 calibration matches reads as 1, a threshold
        // of -50 as 0, the missing level as 5, and the one-entry fractional distribution is
        // replaced by 18 ranks.
        Assert.Equal((1, 0, 5, 18, "ranked_2v2"), (r2.CalibrationMatches, r2.MmrLowerThreshold, r2.RequiredLevel, r2.RankDistribution.Length, r2.StatPrefix));
        // Only banSeconds differs from the default policy, because the other fields were absent or
        // unreadable.
        Assert.Equal(SwissAntiCheatPolicy.Default with { BanSeconds = 600 }, store.GetAntiCheatPolicy());

        var finished = await OneAsync(db, "ranked_matches", "matchId", "RankedDefuse_fin");
        // Recovery finishes the match from its pending fields, 13 and 7 and team 0 with reason
        // score-limit, because the ledger held a result for every pending player;
        // recoveredFinalization marks that path.
        Assert.Equal(("Finished", true, "score-limit", 13, 7, 0, true), (finished["status"].AsString, finished["finalized"].AsBoolean, finished["finishReason"].AsString, finished["ctScore"].AsInt32, finished["trScore"].AsInt32, finished["winningMatchTeam"].AsInt32, finished["recoveredFinalization"].AsBoolean));
        Assert.False(finished.Contains("pendingPlayers"));
        var results = finished["playerResults"].AsBsonArray.Select(x => x.AsBsonDocument).ToDictionary(x => x["playerId"].AsString);
        // pA's stored result must come back field by field, so the copy into playerResults loses
        // nothing.
        foreach (var field in resultA) Assert.Equal(field.Value, results["pA"][field.Name]);
        // pB had no winLossMmr, so its -20 mmrDelta fills that field too.
        Assert.Equal((-20, -20, true), (results["pB"]["mmrDelta"].AsInt32, results["pB"]["winLossMmr"].AsInt32, results["pB"]["lost"].AsBoolean));
        Assert.Equal("Done", (await OneAsync(db, "ranked_ledger", "key", "result:ranked:RankedDefuse_fin:pA"))["status"].AsString);
        var profileA = await OneAsync(db, "ranked_profiles", "playerId", "pA");
        Assert.False(profileA.Contains("activeMatch"));
        // Applying pA's result writes MMR 531, rank 4 and 7 wins into the 5v5 stats, clears the
        // running flag to 0, and removes the binding to the match.
        Assert.Equal((531, 4, 7, 0), (profileA["stats"]["ranked_current_mmr"].AsInt32, profileA["stats"]["ranked_rank"].AsInt32, profileA["stats"]["ranked_won_match_count"].AsInt32, profileA["stats"]["ranked_last_match_running"].AsInt32));

        foreach (var matchId in new[] { "RankedDefuse_half", "Ranked2v2_orphan" })
        {
            var annulled = await OneAsync(db, "ranked_matches", "matchId", matchId);
            // Both unrecoverable matches are annulled with the same reason and stamped with the
            // new server's instance id, so a later start can tell they were already handled.
            Assert.Equal(("Annulled", true, "server-instance-replaced", store.ServerInstanceId), (annulled["status"].AsString, annulled["finalized"].AsBoolean, annulled["finishReason"].AsString, annulled["serverInstanceId"].AsString));
        }
        // A match that was already finalized is left alone and keeps the old instance id.
        Assert.Equal("old", (await OneAsync(db, "ranked_matches", "matchId", "RankedDefuse_done"))["serverInstanceId"].AsString);
        var profileC = await OneAsync(db, "ranked_profiles", "playerId", "pC");
        Assert.False(profileC.Contains("activeMatch"));
        // Annulling the orphan also releases its player: the binding goes and the 2v2 running flag
        // becomes 0.
        Assert.Equal(0, profileC["stats"]["ranked_2v2_last_match_running"].AsInt32);

        // The queue over UDP: the released player may queue, the banned one is refused in 2v2 only.
        Assert.Equal(32760, (await JoinRankedQueueAsync(host.Port, "pC", "Ranked2v2")).ReturnCode);
        var refused = await JoinRankedQueueAsync(host.Port, "pBan", "Ranked2v2");
        Assert.Equal(-3, refused.ReturnCode);
        // The refusal carries the ban code and reason as JSON in the debug message, with the
        // remaining seconds after them.
        Assert.StartsWith("{\"Code\":3,\"Message\":\"ranked-ban-active\",\"BanSeconds\":", refused.DebugMessage);
        // pBan's ban is stored under ranked_2v2 keys, so the RankedDuel queue accepts the same
        // player.
        Assert.Equal(32760, (await JoinRankedQueueAsync(host.Port, "pBan", "RankedDuel")).ReturnCode);
    }

    [Fact]
    public async Task RepairLeavesACancelledMatchThatWasFinalizedAfterItsRead()
    {
        var matches = Database().GetCollection<BsonDocument>("ranked_matches");
        var read = new BsonDocument
        {
            ["matchId"] = "RankedDuel_cut", ["mode"] = "RankedDuel", ["status"] = "Cancelled", ["finalized"] = true, ["cancelReason"] = "handoff-expired", ["requiredPlayers"] = 2,
            ["roster"] = new BsonArray { new BsonDocument { ["playerId"] = "a", ["matchTeam"] = 0 }, new BsonDocument { ["playerId"] = "b", ["matchTeam"] = 1 } }
        };
        // A deep copy is inserted, so the later update changes only the database and read keeps
        // the state from before it.
        await matches.InsertOneAsync(read.DeepClone().AsBsonDocument);
        var store = new MongoRankedStore(_options);
        // A finalization writes its token and results between the store's read and its repair.
        await matches.UpdateOneAsync(F.Eq("matchId", "RankedDuel_cut"), Builders<BsonDocument>.Update.Set("finalizationId", "f1").Set("playerResults", new BsonArray { new BsonDocument("playerId", "a") }));
        var snapshot = new UdpRankedMatchSnapshot { Mode = RankedModeKind.RankedDuel, MatchId = "RankedDuel_cut", Players = [new() { PlayerId = "a", MatchTeam = 0 }, new() { PlayerId = "b", MatchTeam = 1 }] };
        // The repair method is private, so it is found and invoked by reflection, with arguments
        // in the order the method takes them: stale document, snapshot, rules and current time.
        var repair = typeof(MongoRankedStore).GetMethod("TryRepairBoltTransportCancellationAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

        // False means no repair happened, and the status check confirms the Cancelled match was
        // not rewritten.
        Assert.False(await (Task<bool>)repair.Invoke(store, [read, snapshot, store.GetRules(RankedModeKind.RankedDuel), DateTime.UtcNow])!);
        Assert.Equal("Cancelled", (await OneAsync(Database(), "ranked_matches", "matchId", "RankedDuel_cut"))["status"].AsString);
    }

    [Fact]
    public async Task QueueRefusesBansRunningMatchesAndLastMatchRunningAndClearsExpiredBans()
    {
        var db = Database();
        await db.GetCollection<BsonDocument>("ranked_profiles").InsertManyAsync(new[]
        {
            Profile("banned", new BsonDocument { ["ranked_ban_code"] = 2, ["ranked_banned_until"] = Now + 120 }),
            Profile("expired", new BsonDocument { ["ranked_ban_code"] = 1, ["ranked_ban_duration"] = 60, ["ranked_banned_until"] = Now - 5 }),
            Profile("running", new BsonDocument(), new BsonDocument { ["matchId"] = "RankedDefuse_live", ["status"] = "Disconnected" }),
            Profile("finished", new BsonDocument(), new BsonDocument { ["matchId"] = "RankedDefuse_old", ["status"] = "Finished" }),
            Profile("blank", new BsonDocument(), new BsonDocument { ["matchId"] = "", ["status"] = "Running" }),
            Profile("flagged", new BsonDocument("ranked_duel_last_match_running", 1))
        });
        var store = new MongoRankedStore(_options);

        async Task<(bool, string, int, int)> Queue(string id, RankedModeKind mode)
        {
            var status = await store.GetQueueStatusAsync(id, mode);
            return (status.Allowed, status.Reason, status.BanCode, status.BanSecondsLeft);
        }

        // A 5v5 ban until Now+120 is refused with code 2; the range allows for seconds passing
        // between seeding and the check.
        var banned = await Queue("banned", RankedModeKind.Ranked5v5);
        Assert.Equal((false, "ranked-ban-active", 2), (banned.Item1, banned.Item2, banned.Item3));
        Assert.InRange(banned.Item4, 110, 120);
        // A binding whose status is Disconnected blocks queueing in every mode, even a 2v2 queue
        // for a RankedDefuse match, and the match id is appended to the reason. Refusals that are
        // not bans report ban code -1.
        Assert.Equal((false, "unfinished-ranked-match:RankedDefuse_live", -1, 0), await Queue("running", RankedModeKind.Ranked2v2));
        // The duel running flag blocks only the duel queue; the same player is admitted to 5v5
        // below.
        Assert.Equal((false, "unfinished-ranked-match", -1, 0), await Queue("flagged", RankedModeKind.RankedDuel));
        // All of these are admitted with empty reason and zero codes: a ban in another mode, a
        // flag in another mode, a Finished binding, a binding with an empty match id, and a player
        // with no profile.
        foreach (var (id, mode) in new[] { ("banned", RankedModeKind.Ranked2v2), ("flagged", RankedModeKind.Ranked5v5), ("finished", RankedModeKind.Ranked5v5), ("blank", RankedModeKind.Ranked5v5), ("nobody", RankedModeKind.Ranked5v5) })
            Assert.Equal((true, "", 0, 0), await Queue(id, mode));

        // A ban whose deadline has passed admits the player and resets the stored ban.
        Assert.Equal((true, "", 0, 0), await Queue("expired", RankedModeKind.Ranked5v5));
        var cleared = (await OneAsync(db, "ranked_profiles", "playerId", "expired"))["stats"];
        // After the reset the ban code is -1 and the duration and deadline are both 0.
        Assert.Equal((-1, 0, 0), (cleared["ranked_ban_code"].AsInt32, cleared["ranked_ban_duration"].AsInt32, cleared["ranked_banned_until"].AsInt32));
    }

    [Fact]
    public async Task StatsAreReadUnderEachModesOwnKeys()
    {
        var stats = new BsonDocument();
        var values = new Dictionary<RankedModeKind, int> { [RankedModeKind.Ranked5v5] = 700, [RankedModeKind.Ranked2v2] = 800, [RankedModeKind.RankedDuel] = 900 };
        // Seeds all three modes into one stats document, each under its own key prefix. At 700 MMR
        // the 5v5 values are rank 7, 70 played, 35 won and 14 calibration matches.
        foreach (var (mode, mmr) in values)
        {
            var rules = RankedModeRules.Defaults(mode);
            stats[rules.Key("current_mmr")] = mmr;
            stats[rules.Key("rank")] = mmr / 100;
            stats[rules.Key("played_matches")] = mmr / 10;
            stats[rules.WonMatchesKey] = mmr / 20;
            stats[rules.CalibrationMatchCountKey] = mmr / 50;
            // This key is written for each mode but is not among the values read back below.
            stats[rules.Key("client_key_contract")] = 1;
        }
        await Database().GetCollection<BsonDocument>("ranked_profiles").InsertOneAsync(Profile("p1", stats));
        var store = new MongoRankedStore(_options);

        foreach (var (mode, mmr) in values)
        {
            var read = await store.GetStatsAsync("p1", mode);
            // A profile without ban fields reads ban code -1 in every mode.
            Assert.Equal((mmr, mmr / 100, mmr / 10, mmr / 20, mmr / 50, -1), (read.Mmr, read.Rank, read.PlayedMatches, read.WonMatches, read.CalibrationMatchCount, read.BanCode));
        }
        // Without a mode the read uses the 5v5 keys, so it returns the 700 seeded for Ranked5v5.
        Assert.Equal(700, (await store.GetStatsAsync("p1")).Mmr);
        Assert.Equal(RankedStats.Default, await store.GetStatsAsync("p2", RankedModeKind.Ranked2v2));
        // A store with default options reaches no database and returns the default stats, just as
        // it does for an unknown player.
        Assert.Equal(RankedStats.Default, await new MongoRankedStore(new MongoRankedOptions()).GetStatsAsync("p1", RankedModeKind.Ranked2v2));
    }

    [Fact]
    public void AntiCheatPolicyKeepsTheFallbacksValueForEachAbsentOrUnreadableField()
    {
        var fallback = SwissAntiCheatPolicy.Default with { BanSeconds = 77, CacheSeconds = 9, SkinOwnershipGuardEnabled = true };
        // Each field is either read or left at the fallback. The long 4 is read as ban code 4 and
        // the int 0 as false, while the strings false and 60 are unreadable, so matchEnabled and
        // cacheSeconds keep their fallback values.
        var policy = SwissAntiCheatPolicy.FromMongo(new BsonDocument { ["_id"] = "anti_cheat", ["banCode"] = 4L, ["enabled"] = 0, ["matchEnabled"] = "false", ["cacheSeconds"] = "60" }, fallback);

        Assert.Equal(fallback with { BanCode = 4, Enabled = false }, policy);
        // Without a database the store serves the built-in default policy.
        Assert.Equal(SwissAntiCheatPolicy.Default, new MongoRankedStore(new MongoRankedOptions()).GetAntiCheatPolicy());
    }

    [Fact]
    public async Task CasualCurrencyRewardIsAppliedOncePerMatchPlayerAndCurrency()
    {
        var store = new MongoRankedStore(_options);

        // Read positionally, the result is whether this call applied the reward, the amount
        // recorded for the match, player and currency, and the balance before and after. The first
        // grant is (true, 50, 0, 50).
        Assert.Equal(new MongoRankedStore.CasualCurrencyRewardResult(true, 50, 0, 50), await store.ApplyCasualCurrencyRewardAsync("room1", "p1", 101, 50));
        // Repeating room1, p1 and 101 with 80 changes nothing: it reports the recorded 50 and the
        // unchanged balance of 50.
        Assert.Equal(new MongoRankedStore.CasualCurrencyRewardResult(false, 50, 50, 50), await store.ApplyCasualCurrencyRewardAsync("room1", "p1", 101, 80));
        // Another currency in the same match is a separate key, so it applies from a balance of 0.
        Assert.Equal(new MongoRankedStore.CasualCurrencyRewardResult(true, 5, 0, 5), await store.ApplyCasualCurrencyRewardAsync("room1", "p1", 102, 5));
        // Another match applies again on top of the earlier grant: 50 + 20 = 70.
        Assert.Equal(new MongoRankedStore.CasualCurrencyRewardResult(true, 20, 50, 70), await store.ApplyCasualCurrencyRewardAsync("room2", "p1", 101, 20));
        // A zero amount is not applied and reports zeros, not the current balance of 70.
        Assert.Equal(new MongoRankedStore.CasualCurrencyRewardResult(false, 0, 0, 0), await store.ApplyCasualCurrencyRewardAsync("room3", "p1", 101, 0));

        var inventory = await Database().GetCollection<BsonDocument>("player_inventory").Find(F.Eq("playerId", "p1")).FirstAsync();
        // Currency balances are stored under the currency id as a string key.
        Assert.Equal((70d, 5d), (inventory["currencies"]["101"].ToDouble(), inventory["currencies"]["102"].ToDouble()));
    }
}
