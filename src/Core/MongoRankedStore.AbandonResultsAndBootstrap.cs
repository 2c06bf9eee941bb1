/*
 * Records ranked abandons and bans, writes each player's finished-match result to their stats,
 * moves older stats into the current profile layout, and creates a match record for a UDP
 * snapshot. MarkAbandonPendingAsync flags a player as disconnected or kicked on both the stats and
 * match documents while the match keeps running. At finalization, WriteResultStatsAsync turns an
 * abandoned or kicked result into a ban through ApplyAbandonAsync and then writes the mode's
 * stats. Results pass through PrepareResultPlanAsync, which bootstraps the profile first and
 * prefers a result already stored on the match over the proposed one. When a ledger collection is
 * present, an entry per mode, match and player moves from Applying to Done, so a repeated call for
 * the same result writes nothing.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{
    /// <summary>
    /// Flags the player's current match as abandon-pending without banning. The stats update
    /// matches only when the document's activeMatch.matchId is this match, so a player already tied
    /// to another match is left alone. Its stats key last_match_running is set to 1 under the
    /// mode's prefix, and the result or ban write sets it back to 0 later.
    /// </summary>
    public async Task MarkAbandonPendingAsync(string playerId, RankedModeKind mode, string matchId, string reason, bool kicked = false)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(matchId)) return;
        var rules = GetRules(mode);
        var resolved = await ResolveStatsPlayerIdAsync(playerId);
        var now = DateTime.UtcNow;
        await _stats.UpdateOneAsync(
            Builders<BsonDocument>.Filter.And(Builders<BsonDocument>.Filter.Eq("playerId", resolved), Builders<BsonDocument>.Filter.Eq("activeMatch.matchId", matchId)),
            Builders<BsonDocument>.Update.Set("activeMatch.status", kicked ? "Kicked" : "Disconnected").Set("activeMatch.abandonPending", true).Set("activeMatch.kicked", kicked).Set("activeMatch.disconnectReason", reason ?? string.Empty).Set("activeMatch.disconnectedAt", now).Set("activeMatch.lastSeenAt", now).Set("activeMatch.serverInstanceId", _serverInstanceId).Set("stats." + rules.Key("last_match_running"), 1).Set("updatedAt", now));
        // Touches only a match that is still Running or Disconnected and not finalized, holding a
        // players entry under the original or resolved id. The positional $ writes to that entry.
        // The match status is set back to Running because play goes on without the player, and
        // version is increased by one.
        await _matches.UpdateOneAsync(
            Builders<BsonDocument>.Filter.And(Builders<BsonDocument>.Filter.Eq("matchId", matchId), Builders<BsonDocument>.Filter.In("status", new[] { "Running", "Disconnected" }), Builders<BsonDocument>.Filter.Ne("finalized", true), Builders<BsonDocument>.Filter.Or(Builders<BsonDocument>.Filter.Eq("players.playerId", playerId), Builders<BsonDocument>.Filter.Eq("players.playerId", resolved))),
            Builders<BsonDocument>.Update.Set("players.$.inactive", true).Set("players.$.kicked", kicked).Set("players.$.abandonPending", true).Set("players.$.disconnectReason", reason ?? string.Empty).Set("players.$.disconnectedAt", now).Set("status", "Running").Set("matchState", "Running").Set("serverInstanceId", _serverInstanceId).Set("lastHeartbeatAt", now).Inc("version", 1L));
    }

    /// <summary>
    /// Writes a ban under the mode's own stat keys and returns its length in seconds. The reason
    /// string is stored as banned_match_no. Unlike the other writers, this method does not check
    /// Enabled.
    /// </summary>
    public async Task<int> ApplyAbandonAsync(string playerId, RankedModeKind mode, string matchId, string reason, bool kicked = false)
    {
        var rules = GetRules(mode);
        // The ban is the first configured duration, and a kick doubles it, for example 900
        // seconds becomes 1800.
        long banSeconds = kicked ? _banDurations[0] * 2L : _banDurations[0];
        // Kick and Abandon are the two RankedStatisticsFlags values, and kicked chooses between
        // them.
        long lastMatchStatus = kicked ? RankedStatisticsFlags.Kick : RankedStatisticsFlags.Abandon;
        // banned_until is now plus the ban, for example 2,000,000 + 1800 = 2,001,800. In the
        // checked context, casting the Unix seconds to int throws OverflowException once they pass
        // int.MaxValue. The sum itself is a long.
        long nowSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The same values MarkAbandonAsync writes, under the mode's own keys.
        await SetStatsAsync(playerId, new Dictionary<string, BsonValue>
        {
            [rules.Key("ban_code")] = 1,
            [rules.Key("ban_duration")] = (int)banSeconds,
            [rules.Key("last_match_status")] = lastMatchStatus,
            [rules.Key("banned_match_no")] = reason,
            [rules.Key("banned_until")] = checked((int)nowSeconds + banSeconds),
            [rules.Key("last_match_running")] = 0
        });
        // The checked cast throws if the doubled duration exceeds int range.
        return checked((int)banSeconds);
    }

    /// <summary>
    /// Writes a ban under fixed ranked_ keys, with a length chosen by the caller and a numeric
    /// reason. The status is always Abandon, never Kick. Both operands of banned_until are int
    /// here, so the checked addition throws OverflowException if now plus banSeconds passes
    /// int.MaxValue.
    /// </summary>
    public Task MarkAbandonAsync(string playerId, int banSeconds, int reason) =>
        SetStatsAsync(playerId, new Dictionary<string, BsonValue>
        {
            ["ranked_ban_code"] = 1,
            ["ranked_ban_duration"] = banSeconds,
            ["ranked_last_match_status"] = RankedStatisticsFlags.Abandon,
            ["ranked_banned_match_no"] = reason,
            ["ranked_banned_until"] = checked((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() + banSeconds),
            ["ranked_last_match_running"] = 0
        });

    /// <summary>
    /// Returns the result to apply. A result already stored for playerId on the match document,
    /// read through ReadResults, wins over proposed, so a retried finalization applies the same
    /// numbers. Bootstrap runs first, on the resolved stats id, with the caller's id as the
    /// identity it came from. When the store is disabled, no match is read and proposed is
    /// returned.
    /// </summary>
    private async Task<RankedPlayerResult> PrepareResultPlanAsync(string playerId, RankedModeRules rules, string matchId, RankedPlayerResult proposed)
    {
        await EnsureProfileBootstrappedAsync(await ResolveStatsPlayerIdAsync(playerId), playerId);
        BsonDocument? match = Enabled ? await _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", matchId)).FirstOrDefaultAsync() : null;
        var stored = match is null ? null : ReadResults(match).GetValueOrDefault(playerId);
        return stored ?? proposed;
    }

    private async Task WriteResultStatsAsync(string playerId, RankedModeRules rules, string matchId, RankedPlayerResult proposed)
    {
        if (!Enabled) return;
        var result = await PrepareResultPlanAsync(playerId, rules, matchId, proposed);
        // One ledger entry per mode prefix, match and player. For example, prefix P, match m1 and
        // player p1 give "result:P:m1:p1".
        var ledgerKey = $"result:{rules.StatPrefix}:{matchId}:{playerId}";
        if (_ledger is not null)
        {
            var existing = await _ledger.Find(Builders<BsonDocument>.Filter.Eq("key", ledgerKey)).FirstOrDefaultAsync();
            // A Done entry, compared ignoring case, means this result was fully applied already,
            // so nothing is written again.
            if (existing is not null && string.Equals(existing.GetValue("status", string.Empty).ToString(), "Done", StringComparison.OrdinalIgnoreCase)) return;
            // The entry is created here with the result it applies, so recovery after a crash
            // (RecoverInterruptedFinalizationsAsync) finds it by matchId, kind and playerId.
            await _ledger.UpdateOneAsync(
                Builders<BsonDocument>.Filter.Eq("key", ledgerKey),
                Builders<BsonDocument>.Update.Set("matchId", matchId).Set("kind", "result").Set("playerId", playerId).Set("result", ResultToBson(playerId, result, null)).Set("status", "Applying").Set("applyStartedAt", DateTime.UtcNow),
                new UpdateOptions { IsUpsert = true });
        }
        // The ban is written before the stats below. The stats then overwrite last_match_status
        // with result.LastMatchStatus and set last_match_running to 0, so the result's values
        // replace those ApplyAbandonAsync wrote.
        if (result.Abandoned || result.Kicked)
            await ApplyAbandonAsync(playerId, rules.Mode, matchId, result.Kicked ? "vote-kick" : "absent-at-finalization", result.Kicked);
        // calibration_status is 0 while the calibration count is below CalibrationMatches. It is 1
        // once that count is reached and played matches are still at most CalibrationMatches, and
        // 2 otherwise. With 10 calibration matches: a count of 9 gives 0; a count of 10 with 10
        // played gives 1; 11 played gives 2.
        var stats = new Dictionary<string, BsonValue>
        {
            [rules.Key("current_mmr")] = result.NewMmr,
            [rules.Key("rank")] = result.NewRank,
            [rules.Key("best_rank")] = result.BestRank,
            [rules.Key("played_matches")] = result.PlayedMatches,
            [rules.WonMatchesKey] = result.WonMatches,
            [rules.CalibrationMatchCountKey] = result.CalibrationMatchCount,
            [rules.Key("calibration_won_match_count")] = result.CalibrationWonMatches,
            [rules.Key("calibration_status")] = result.CalibrationMatchCount < rules.CalibrationMatches ? 0 : result.PlayedMatches <= rules.CalibrationMatches ? 1 : 2,
            [rules.Key("client_key_contract")] = 1,
            [rules.Key("last_match_status")] = result.LastMatchStatus,
            [rules.Key("last_match_running")] = 0
        };
        await SetStatsAsync(playerId, stats);
        // The active match is cleared only after the stats are written.
        await ClearActiveMatchAsync(playerId, matchId);
        // Done is written last with IsUpsert false, so it only updates the entry created above. A
        // failure before this point leaves the entry at Applying, still holding its result.
        if (_ledger is not null)
            await _ledger.UpdateOneAsync(Builders<BsonDocument>.Filter.Eq("key", ledgerKey), Builders<BsonDocument>.Update.Set("status", "Done").Set("result", ResultToBson(playerId, result, null)).Set("completedAt", DateTime.UtcNow), new UpdateOptions { IsUpsert = false });
    }

    /// <summary>
    /// Bootstraps a player's profile. Stats from the ranked_stats collection are merged in, then
    /// the stats are read back. From them it writes a top-level MMR and rank summary and per-mode
    /// progress for three modes, and fills in placements on each mode's last match. The flag is set
    /// only at the end, so a failure part way leaves it unset and the whole bootstrap runs again on
    /// the next call. Every write is a Set, so a rerun rewrites the same fields.
    /// </summary>
    private async Task EnsureProfileBootstrappedAsync(string playerId, string originalIdentity)
    {
        if (!Enabled || _stats is null || string.IsNullOrWhiteSpace(playerId)) return;
        // The profile is the player's stats document.
        var profile = await _stats.Find(Builders<BsonDocument>.Filter.Eq("playerId", playerId)).FirstOrDefaultAsync();
        // Bootstrap runs once per player: the flag written last skips everything below.
        if (profile?.GetValue("stats", new BsonDocument()) is BsonDocument profileStats && GetBool(profileStats, "ranked_profile_bootstrap_v3")) return;
        // The older document is looked up by the same playerId in the same database. Every one of
        // its fields, _id included, is handed to SetStatsAsync.
        var oldDoc = await _stats.Database.GetCollection<BsonDocument>("ranked_stats").Find(Builders<BsonDocument>.Filter.Eq("playerId", playerId)).FirstOrDefaultAsync();
        if (oldDoc is not null)
            await SetStatsAsync(playerId, oldDoc.Names.ToDictionary(name => name, name => oldDoc.GetValue(name)));
        // Read again after the merge so the copied values count. A missing profile or stats
        // document gives an empty document, and every GetInt then falls back to its default.
        var current = (await _stats.Find(Builders<BsonDocument>.Filter.Eq("playerId", playerId)).FirstOrDefaultAsync())?.GetValue("stats", new BsonDocument()) as BsonDocument ?? new BsonDocument();
        var mmr = GetInt(current, "current_mmr", RankedStats.Default.Mmr);
        // bestMmr falls back to the current mmr. The upsert creates the profile if none exists,
        // setting playerId only on insert.
        await _stats.UpdateOneAsync(Builders<BsonDocument>.Filter.Eq("playerId", playerId), Builders<BsonDocument>.Update.SetOnInsert("playerId", playerId).Set("currentMmr", mmr).Set("bestMmr", GetInt(current, "best_mmr", mmr)).Set("rank", GetInt(current, "rank", RankedStats.Default.Rank)).Set("bestRank", GetInt(current, "best_rank", RankedStats.Default.Rank)).Set("bootstrappedAt", DateTime.UtcNow).Set("updatedAt", DateTime.UtcNow).Set("loginCount", GetInt(current, "login_count", 0)), new UpdateOptions { IsUpsert = true });
        foreach (RankedModeKind mode in new[] { RankedModeKind.Ranked5v5, RankedModeKind.Ranked2v2, RankedModeKind.RankedDuel })
        {
            var rules = GetRules(mode);
            long playedMatches = GetInt(current, rules.Key("played_matches"), 0);
            // Here calibration status is only 1 or 2: 2 once played matches reach
            // CalibrationMatches. Each mode's progress is kept on the profile under modes.<name>.
            var progress = "modes." + rules.Name + ".";
            await _stats.UpdateOneAsync(Builders<BsonDocument>.Filter.Eq("playerId", playerId),
                Builders<BsonDocument>.Update.Set(progress + "currentMmr", GetInt(current, rules.Key("current_mmr"), RankedStats.Default.Mmr)).Set(progress + "bestMmr", GetInt(current, rules.Key("best_mmr"), RankedStats.Default.Mmr)).Set(progress + "rank", GetInt(current, rules.Key("rank"), RankedStats.Default.Rank)).Set(progress + "bestRank", GetInt(current, rules.Key("best_rank"), RankedStats.Default.Rank)).Set(progress + "playedMatches", playedMatches).Set(progress + "wonMatches", GetInt(current, rules.Key("won_matches"), 0)).Set(progress + "drawMatches", GetInt(current, rules.Key("draw_matches"), 0)).Set(progress + "calibrationMatchCount", GetInt(current, rules.CalibrationMatchCountKey, 0)).Set(progress + "calibrationWonMatches", GetInt(current, rules.Key("calibration_won_match_count"), 0)).Set(progress + "calibrationStatus", playedMatches >= rules.CalibrationMatches ? 2 : 1).Set(progress + "lastMatchId", current.GetValue(rules.Key("ranked_match_id"), string.Empty).ToString()).Set(progress + "lastMatchEndedAt", GetInt(current, rules.Key("last_match_finish_time_seconds"), 0)).Set("updatedAt", DateTime.UtcNow));
            int statOffset = rules.StatOffset;
            var updates = new List<UpdateDefinition<BsonDocument>>();
            // At most 16 slots are checked, even when the mode allows more players.
            for (var slot = 0; slot < Math.Min(rules.MaxPlayers, 16); slot++)
            {
                // Each slot uses three consecutive stat numbers. With statOffset 0, slot 0 gives
                // idx 1: placement from ranked_place_1 and the player id from ranked_place_2. Slot
                // 1 gives idx 4, reading ranked_place_4 and ranked_place_5.
                int idx = 1 + statOffset + checked(slot * 3);
                string oldPid = current.GetValue("ranked_place_" + (idx + 1), string.Empty).ToString();
                int place = GetInt(current, "ranked_place_" + idx, 0);
                if (place <= 0 || string.IsNullOrWhiteSpace(oldPid)) continue;
                // Only slots held by this player, under the profile id or the identity it came from.
                if (!string.Equals(oldPid, playerId, StringComparison.Ordinal) && !string.Equals(oldPid, originalIdentity, StringComparison.Ordinal)) continue;
                // players.<slot> addresses the match's players array by position, with the same
                // slot number as the stats.
                updates.Add(Builders<BsonDocument>.Update.Set("players." + slot + ".placement", place).Set("players." + slot + ".scoreHeld", GetInt(current, "ranked_score_holded_" + idx, 0)).Set("players." + slot + ".scoreLost", GetInt(current, "ranked_score_lost_" + idx, 0)).Set("players." + slot + ".mmrBefore", GetInt(current, "ranked_mmr_before_" + idx, 0)).Set("players." + slot + ".resultResolved", true));
            }
            // All slot updates go into one update on the match whose id is the mode's stored
            // ranked_match_id. Nothing is written when no slot belongs to this player.
            if (updates.Count > 0)
                await _matches.UpdateOneAsync(Builders<BsonDocument>.Filter.Eq("matchId", current.GetValue(rules.Key("ranked_match_id"), string.Empty).ToString()), Builders<BsonDocument>.Update.Combine(updates));
        }
        await SetStatsAsync(playerId, new Dictionary<string, BsonValue> { ["ranked_profile_bootstrap_v3"] = true });
    }

    /// <summary>
    /// Creates a match record for a UDP snapshot only when no record with its matchId exists.
    /// requiredPlayers is the count of distinct non-blank player ids.
    /// </summary>
    private async Task EnsureUdpMatchRecordAsync(UdpRankedMatchSnapshot snapshot)
    {
        if (!Enabled || _matches is null) return;
        var existing = await _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId)).FirstOrDefaultAsync();
        if (existing is not null) return;
        // createdAt and lastHeartbeatAt use this time, as does startedAt when the snapshot's
        // StartedUtc is default. A blank RoomId falls back to the matchId.
        var now = DateTime.UtcNow;
        var rules = GetRules(snapshot.Mode);
        // Blank ids are dropped and duplicate ids keep the first entry, as MarkUdpRunningAsync
        // counts them.
        var players = snapshot.Players
            .Where(x => !string.IsNullOrWhiteSpace(x.PlayerId))
            .GroupBy(x => x.PlayerId, StringComparer.Ordinal)
            .Select(x => x.First())
            .ToList();
        // The shape MarkUdpRunningAsync and the FinalizeAsync claim accept: the mode's rules name,
        // a live status, and a confirmed roster of exactly requiredPlayers with their match teams.
        var match = new BsonDocument
        {
            ["matchId"] = snapshot.MatchId,
            ["roomId"] = string.IsNullOrWhiteSpace(snapshot.RoomId) ? snapshot.MatchId : snapshot.RoomId,
            ["mode"] = rules.Name,
            ["modeId"] = (int)snapshot.Mode,
            ["map"] = snapshot.Map,
            ["region"] = snapshot.Region,
            ["requiredPlayers"] = players.Count,
            ["status"] = "Running",
            ["matchState"] = "Running",
            ["finalized"] = false,
            ["serverInstanceId"] = _serverInstanceId,
            ["createdAt"] = now,
            ["startedAt"] = snapshot.StartedUtc == default ? now : snapshot.StartedUtc,
            ["lastHeartbeatAt"] = now,
            ["version"] = 0L,
            ["roster"] = new BsonArray(players.Select(player => new BsonDocument
            {
                ["playerId"] = player.PlayerId,
                ["matchTeam"] = player.MatchTeam,
                ["confirmed"] = true
            })),
            ["players"] = new BsonArray(players.Select(PlayerToBson))
        };
        // Only duplicate-key write errors are caught. Any other failure reaches the caller.
        try
        {
            await _matches.InsertOneAsync(match);
        }
        catch (MongoWriteException ex) when (ex.WriteError?.Category == ServerErrorCategory.DuplicateKey)
        {
            // A concurrent caller inserted the record first; it is kept as it is.
        }
    }
}
