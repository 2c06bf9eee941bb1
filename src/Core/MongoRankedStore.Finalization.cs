/*
 * Finalizes a ranked UDP match in MongoDB and returns per-player MMR results, claiming the match
 * row before any write. Current stats are loaded, an already finalized row short-circuits to its
 * stored results, and otherwise results are calculated and prepared. A FindOneAndUpdate then
 * claims the row with a fresh finalizationId and stores pending copies of the snapshot. Per-player
 * stats are written, and the row is committed only if it still carries this id, followed by
 * per-player progression. When the store is disabled, calculated results are returned without
 * touching the database.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

/// <summary>
/// Stores the ranked economy and executes final MMR/result writes once per UDP match.
///
/// Design principles:
/// - A finalization id makes finalization restart/reconnect safe.
/// - Ranked persistence must not break the UDP match finish flow; failures are returned to the caller.
/// </summary>
internal sealed partial class MongoRankedStore
{
    /// <summary>
    /// Returns a failure outcome rather than throwing for most database errors after the claim;
    /// errors before the claim, such as stats loading, propagate to the caller.
    /// </summary>
    public async Task<RankedFinalizeOutcome> FinalizeAsync(
        UdpRankedMatchSnapshot snapshot,
        RankedRuntimeOptions runtimeOptions)
    {
        // Mode rules supply the name stored on the row and the calibration match count used both
        // for replayed results and for calculation.
        RankedModeRules rules = GetRules(snapshot.Mode);
        Dictionary<string, RankedStats> currentStatsByPlayerId = new(StringComparer.Ordinal);
        // Players with a blank id are skipped here and in every later per-player step; a repeated
        // id loads the same stats again and overwrites its entry.
        foreach (UdpRankedPlayerSnapshot player in snapshot.Players.Where(x => !string.IsNullOrWhiteSpace(x.PlayerId)))
            currentStatsByPlayerId[player.PlayerId] = await GetStatsAsync(player.PlayerId, snapshot.Mode);

        // The finalized check runs before any calculation, so a retry after a successful commit
        // reuses stored results instead of applying MMR twice.
        if (Enabled)
        {
            BsonDocument? existing = await _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId)).FirstOrDefaultAsync();
            if (existing is not null && GetBool(existing, "finalized", false))
            {
                Dictionary<string, RankedPlayerResult> results = ReadResults(existing);
                foreach (UdpRankedPlayerSnapshot player in snapshot.Players.Where(x => !string.IsNullOrWhiteSpace(x.PlayerId)))
                {
                    // Stored results win; only snapshot players missing from the finalized row get
                    // a synthetic entry.
                    if (results.ContainsKey(player.PlayerId)) continue;
                    RankedStats current = currentStatsByPlayerId.TryGetValue(player.PlayerId, out RankedStats? c) && c is not null ? c : RankedStats.Default;
                    // Abandoned or kicked players never count as winners, even on the winning
                    // team, and a draw gives neither a win nor a loss.
                    bool winner = !snapshot.IsDraw && player.MatchTeam == snapshot.WinningMatchTeam && !player.Abandoned && !player.Kicked;
                    // The synthetic entry leaves MMR and rank unchanged with zero delta, and
                    // remaining calibration is clamped at zero: with 10 calibration matches and 3
                    // played it is 7, and with 12 played it is 0.
                    results[player.PlayerId] = new RankedPlayerResult(
                        current.Mmr, current.Rank, current.PlayedMatches, current.WonMatches, current.CalibrationMatchCount, current.CalibrationWonMatches,
                        current.Mmr, current.Rank, 0, current.BestRank, winner, !snapshot.IsDraw && !winner, snapshot.IsDraw,
                        player.Abandoned, player.Kicked, current.LastMatchStatus, Math.Max(0, rules.CalibrationMatches - current.CalibrationMatchCount), 0, 0, 0);
                }
                // Persisted is true because the results came from the database rather than from
                // this call.
                return new RankedFinalizeOutcome
                {
                    Success = true,
                    Persisted = true,
                    AlreadyFinalized = true,
                    FinalizationId = existing.GetValue("finalizationId", string.Empty).ToString()!,
                    Results = results
                };
            }
        }

        // Calculated before the Enabled check so a disabled store still returns results.
        Dictionary<string, RankedPlayerResult> calculated =
            CalculateResults(snapshot, rules, runtimeOptions, currentStatsByPlayerId);
        // A new id per attempt; the claim and the commit both match on it, which stops a second
        // attempt's commit from landing on a row it does not hold.
        string finalizationId = Guid.NewGuid().ToString("N");
        // The id returned here is never stored, so it cannot be matched against any row later.
        if (!Enabled)
        {
            return new RankedFinalizeOutcome
            {
                Success = true,
                Persisted = false,
                FinalizationId = finalizationId,
                Results = calculated
            };
        }

        // Runs before the claim, whose filter needs an existing row with matchId and an allowed
        // status.
        await EnsureUdpMatchRecordAsync(snapshot);
        Dictionary<string, RankedPlayerResult> preparedResults = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, RankedPlayerResult> kv in calculated)
        {
            // Each calculated result is replaced by its prepared form, and the prepared map is
            // what all later writes and the returned outcome use.
            preparedResults[kv.Key] = await PrepareResultPlanAsync(kv.Key, rules, snapshot.MatchId, kv.Value);
        }
        calculated = preparedResults;

        // Claims whose finalizationStartedAt is older than this cutoff are treated as abandoned
        // and can be taken over.
        DateTime staleLock = DateTime.UtcNow.AddMinutes(-2);
        // A row is claimable only if it is in an allowed status, not finalized, and either has no
        // finalizationId, an empty one, or a claim started more than two minutes ago.
        FilterDefinition<BsonDocument> acquireFilter = Builders<BsonDocument>.Filter.And(
            Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId),
            Builders<BsonDocument>.Filter.In("status", new[] { "Running", "Disconnected", "Finalizing" }),
            Builders<BsonDocument>.Filter.Ne("finalized", true),
            Builders<BsonDocument>.Filter.Or(
                Builders<BsonDocument>.Filter.Exists("finalizationId", false),
                Builders<BsonDocument>.Filter.Eq("finalizationId", string.Empty),
                Builders<BsonDocument>.Filter.Lt("finalizationStartedAt", staleLock)));

        // Built once and written both as pending fields in the claim and as final fields in the
        // commit, so both steps store the same arrays.
        BsonArray pending = new(snapshot.Players.Select(PlayerToBson));
        BsonArray pendingEvents = new(snapshot.Events.Select(x => x.ToBson()));
        BsonArray pendingMasterHistory = new(snapshot.MasterHistory.Select(x => x.ToBson()));
        UpdateDefinition<BsonDocument> acquire = Builders<BsonDocument>.Update
            .Set("status", "Finalizing")
            .Set("serverInstanceId", _serverInstanceId)
            .Set("finalizationId", finalizationId)
            .Set("finalizationStartedAt", DateTime.UtcNow)
            .Set("pendingFinishedAt", snapshot.FinishedUtc)
            .Set("pendingFinishReason", snapshot.FinishReason)
            .Set("pendingCtScore", snapshot.CtScore)
            .Set("pendingTrScore", snapshot.TrScore)
            .Set("pendingMatchTeam0Score", snapshot.MatchTeam0Score)
            .Set("pendingMatchTeam1Score", snapshot.MatchTeam1Score)
            .Set("pendingWinningTeam", snapshot.WinningTeam)
            .Set("pendingWinningMatchTeam", snapshot.WinningMatchTeam)
            .Set("pendingIsDraw", snapshot.IsDraw)
            .Set("pendingIsGiveUp", snapshot.IsGiveUp)
            .Set("pendingPlayers", pending)
            .Set("pendingEvents", pendingEvents)
            .Set("pendingMasterHistory", pendingMasterHistory)
            .Set("lastHeartbeatAt", DateTime.UtcNow)
            .Inc("version", 1L);

        // Null from FindOneAndUpdate means the filter matched no row, which is the only check made
        // on the result.
        FindOneAndUpdateOptions<BsonDocument> options = new() { ReturnDocument = ReturnDocument.After };
        BsonDocument? acquired = await _matches.FindOneAndUpdateAsync(acquireFilter, acquire, options);
        // The claim failed, so the row is re-read to tell a finished finalization apart from one
        // that cannot be claimed.
        if (acquired is null)
        {
            BsonDocument? after = await _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId)).FirstOrDefaultAsync();
            if (after is not null && after.GetValue("finalized", false).ToBoolean())
            {
                return new RankedFinalizeOutcome
                {
                    Success = true,
                    Persisted = true,
                    AlreadyFinalized = true,
                    FinalizationId = after.GetValue("finalizationId", string.Empty).ToString()!,
                    Results = ReadResults(after)
                };
            }
            // Also reached when the row is missing or its status is outside the allowed set; the
            // id is the row's current one, or empty with no row.
            return new RankedFinalizeOutcome
            {
                Success = false,
                Error = "another finalization is currently in progress",
                FinalizationId = after?.GetValue("finalizationId", string.Empty)?.ToString() ?? string.Empty
            };
        }

        try
        {
            foreach ((string playerId, RankedPlayerResult result) in calculated)
                await WriteResultStatsAsync(playerId, rules, snapshot.MatchId, result);

            // When a player id appears more than once, the first snapshot entry is kept.
            Dictionary<string, UdpRankedPlayerSnapshot> snapshotPlayers = snapshot.Players
                .Where(x => !string.IsNullOrWhiteSpace(x.PlayerId))
                .GroupBy(x => x.PlayerId!, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);

            // The result fields come from ResultToBson, the names ResultFromBson reads, so a
            // replayed finalization returns the same values.
            BsonArray results = new(calculated.Select(kv => new BsonDocument
            {
                { "matchId", snapshot.MatchId },
                { "playerId", kv.Key },
                { "modeId", (int)snapshot.Mode },
                { "createdUtc", DateTime.UtcNow }
            }.Merge(ResultToBson(kv.Key, kv.Value, snapshotPlayers.GetValueOrDefault(kv.Key)))));

            // The commit moves the pending fields to their final names and unsets the pending
            // copies in the same update, so a committed row has no pending fields left.
            UpdateDefinition<BsonDocument> commit = Builders<BsonDocument>.Update
                .Set("status", "Finished")
                .Set("matchState", "Finished")
                .Set("finalized", true)
                .Set("finishedAt", snapshot.FinishedUtc)
                .Set("finishReason", snapshot.FinishReason)
                .Set("ctScore", snapshot.CtScore)
                .Set("trScore", snapshot.TrScore)
                .Set("matchTeam0Score", snapshot.MatchTeam0Score)
                .Set("matchTeam1Score", snapshot.MatchTeam1Score)
                .Set("mode", rules.Name)
                .Set("modeId", (int)snapshot.Mode)
                .Set("winningTeam", snapshot.WinningTeam)
                .Set("winningMatchTeam", snapshot.WinningMatchTeam)
                .Set("isDraw", snapshot.IsDraw)
                .Set("isGiveUp", snapshot.IsGiveUp)
                .Set("players", pending)
                .Set("playerResults", results)
                .Set("events", pendingEvents)
                .Set("masterHistory", pendingMasterHistory)
                .Set("finalizationCompletedAt", DateTime.UtcNow)
                .Set("lastHeartbeatAt", DateTime.UtcNow)
                .Unset("pendingFinishedAt")
                .Unset("pendingFinishReason")
                .Unset("pendingCtScore")
                .Unset("pendingTrScore")
                .Unset("pendingMatchTeam0Score")
                .Unset("pendingMatchTeam1Score")
                .Unset("pendingWinningTeam")
                .Unset("pendingWinningMatchTeam")
                .Unset("pendingIsDraw")
                .Unset("pendingIsGiveUp")
                .Unset("pendingPlayers")
                .Unset("pendingEvents")
                .Unset("pendingMasterHistory")
                .Inc("version", 1L);

            // Matching on this attempt's finalizationId means a row taken over after the stale
            // cutoff is not overwritten by this attempt.
            UpdateResult commitResult = await _matches.UpdateOneAsync(
                Builders<BsonDocument>.Filter.And(
                    Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId),
                    Builders<BsonDocument>.Filter.Eq("finalizationId", finalizationId),
                    Builders<BsonDocument>.Filter.Ne("finalized", true)),
                commit);

            // Zero matches means the claim was lost or the row was already finalized; the
            // exception routes to the failure marker below.
            if (commitResult.MatchedCount != 1)
                throw new InvalidOperationException("final match row was not committed");

            // Progression runs only after the commit succeeds, once per player in the prepared
            // results.
            foreach ((string playerId, RankedPlayerResult result) in calculated)
            {
                snapshotPlayers.TryGetValue(playerId, out UdpRankedPlayerSnapshot? player);
                try
                {
                    // Errors are swallowed per player, so one failure neither skips the other
                    // players nor changes the successful outcome.
                    await ApplyGeneralProgressionAsync(snapshot.MatchId, playerId, result, player);
                }
                catch
                {
                }
            }

            // The returned results are the prepared ones, the same values whose fields went into
            // playerResults.
            return new RankedFinalizeOutcome
            {
                Success = true,
                Persisted = true,
                FinalizationId = finalizationId,
                Results = calculated
            };
        }
        catch (Exception ex)
        {
            // Filtered by this attempt's id so a later claimant's row is left alone. The row stays
            // Finalizing with a non-empty finalizationId, so a retry can only claim it once
            // finalizationStartedAt is two minutes old. A failed marker write is dropped, so the
            // failure outcome below still reports the original error.
            try
            {
                await _matches.UpdateOneAsync(
                    Builders<BsonDocument>.Filter.And(
                        Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId),
                        Builders<BsonDocument>.Filter.Eq("finalizationId", finalizationId)),
                    Builders<BsonDocument>.Update
                        .Set("status", "Finalizing")
                        .Set("finalizationError", ex.ToString())
                        .Set("finalizationFailedAt", DateTime.UtcNow)
                        .Set("lastHeartbeatAt", DateTime.UtcNow));
            }
            catch
            {
            }

            // Only the exception message is returned, while the full exception text went to
            // finalizationError on the row.
            return new RankedFinalizeOutcome
            {
                Success = false,
                FinalizationId = finalizationId,
                Error = ex.Message
            };
        }
    }
}
