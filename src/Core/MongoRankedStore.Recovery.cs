/*
 * Startup recovery for ranked matches left unfinished by another server instance. Both methods
 * load non-finalized matches whose serverInstanceId differs from this process's and settle each
 * one with a conditional update that only applies while the match is still not finalized. Orphaned
 * running, disconnected or finalizing matches are annulled and the players' activeMatch link is
 * cleared. Interrupted finalizations are completed from the ledger's per-player results. Matches
 * in "Finalizing" fit both filters, so whichever of the two runs first decides whether such a
 * match is annulled or completed.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{
    // Only this process owns in-memory matches. Running matches from a previous
    // process would otherwise block players forever after a redeploy.
    private async Task RecoverOrphanedMatchesAsync()
    {
        if (!Enabled) return;
        // Matches stamped with this instance's id are excluded, so anything this process already
        // owns is left alone.
        FilterDefinition<BsonDocument> filter = Builders<BsonDocument>.Filter.And(
            Builders<BsonDocument>.Filter.Ne("finalized", true),
            Builders<BsonDocument>.Filter.In("status", new[] { "Running", "Disconnected", "Finalizing" }),
            Builders<BsonDocument>.Filter.Ne("serverInstanceId", _serverInstanceId));
        if (_matches is null) return;
        List<BsonDocument> matches = await _matches.Find(filter).ToListAsync();
        foreach (BsonDocument match in matches)
        {
            // A document without a matchId reads as an empty string and is skipped.
            string matchId = match.GetValue("matchId", string.Empty).ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(matchId)) continue;
            // The mode comes from the stored "mode" field together with the matchId, and its rules
            // supply the mode-specific stat key names used below.
            RankedModeKind mode = RankedModeRules.Detect(match.GetValue("mode", string.Empty).ToString(), matchId);
            RankedModeRules rules = GetRules(mode);
            DateTime now = DateTime.UtcNow;
            // Repeating the finalized check in the update filter means a match finalized after the
            // Find returns no match, and then MatchedCount is 0.
            UpdateResult result = await _matches.UpdateOneAsync(Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Eq("matchId", matchId),
                Builders<BsonDocument>.Filter.Ne("finalized", true)),
                Builders<BsonDocument>.Update
                    .Set("status", "Annulled")
                    .Set("matchState", "Annulled")
                    .Set("finalized", true)
                    .Set("finishReason", "server-instance-replaced")
                    .Set("finishedAt", now)
                    .Set("serverInstanceId", _serverInstanceId)
                    .Set("annulledAt", now)
                    .Set("lastHeartbeatAt", now));
            // Player stats are reset only when this call annulled the match. Every stats document
            // whose activeMatch points at it loses that link, and its running and status stats for
            // the mode are set to 0.
            if (result.MatchedCount != 0)
                await _stats!.UpdateManyAsync(
                    Builders<BsonDocument>.Filter.Eq("activeMatch.matchId", matchId),
                    Builders<BsonDocument>.Update
                        .Unset("activeMatch")
                        .Set("stats." + rules.Key("last_match_running"), 0)
                        .Set("stats." + rules.Key("last_match_status"), 0)
                        .Set("updatedAt", now));
        }
    }

    // Completes finalizations that a previous process persisted but did not finish.
    private async Task RecoverInterruptedFinalizationsAsync()
    {
        // Results are read from the ledger, so without a ledger collection nothing can be
        // recovered.
        if (!Enabled || _ledger is null) return;
        FilterDefinition<BsonDocument> filter = Builders<BsonDocument>.Filter.And(
            Builders<BsonDocument>.Filter.Ne("finalized", true),
            Builders<BsonDocument>.Filter.Eq("status", "Finalizing"),
            Builders<BsonDocument>.Filter.Ne("serverInstanceId", _serverInstanceId));
        if (_matches is null) return;
        List<BsonDocument> matches = await _matches.Find(filter).ToListAsync();
        foreach (BsonDocument match in matches)
        {
            string matchId = match.GetValue("matchId", string.Empty).ToString() ?? string.Empty;
            // Only matches with a persisted pendingPlayers array are handled, since that array
            // defines which players need a result.
            if (!string.IsNullOrWhiteSpace(matchId) &&
                match.TryGetValue("pendingPlayers", out BsonValue players) &&
                players.IsBsonArray)
            {
                RankedModeKind mode = RankedModeRules.Detect(match.GetValue("mode", string.Empty).ToString(), matchId);
                RankedModeRules rules = GetRules(mode);
                List<BsonDocument> ledger = await _ledger.Find(
                    Builders<BsonDocument>.Filter.And(
                        Builders<BsonDocument>.Filter.Eq("matchId", matchId),
                        Builders<BsonDocument>.Filter.Eq("kind", "result"),
                        Builders<BsonDocument>.Filter.Exists("result", true))).ToListAsync();
                // Entries that are not documents or have a blank playerId are not counted. For
                // example, three entries with one missing playerId give expected = 2.
                int expected = players.AsBsonArray.Count(x => x.IsBsonDocument &&
                    !string.IsNullOrWhiteSpace(x.AsBsonDocument.GetValue("playerId", string.Empty).ToString()));
                // With no countable players, or fewer ledger results than expected, the match is
                // left unchanged in Finalizing.
                if (expected == 0 || ledger.Count < expected) continue;

                // Keying by playerId collapses duplicate ledger rows for the same player, so the
                // later check counts distinct players.
                Dictionary<string, RankedPlayerResult> results = new(StringComparer.Ordinal);
                foreach (BsonDocument entry in ledger)
                {
                    string playerId = entry.GetValue("playerId", string.Empty).ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(playerId) || !entry.TryGetValue("result", out BsonValue rawResult) || !rawResult.IsBsonDocument)
                        continue;
                    RankedPlayerResult result = ResultFromBson(rawResult.AsBsonDocument);
                    results[playerId] = result;
                    // Stats are written for every valid ledger row, including duplicates, before
                    // the completeness check below. They are written even if that check then skips
                    // the match.
                    await WriteResultStatsAsync(playerId, rules, matchId, result);
                }
                // Duplicates can make ledger.Count reach expected while the distinct players still
                // fall short, and this check catches that case.
                if (results.Count < expected) continue;

                // Each pending* field is copied into its final field, or its shown default is used
                // when absent. Examples are the current time for finishedAt,
                // "recovered-finalization" for finishReason and 255 for winningMatchTeam. The
                // pending fields are then removed.
                UpdateDefinition<BsonDocument> finalize = Builders<BsonDocument>.Update
                    .Set("status", "Finished")
                    .Set("matchState", "Finished")
                    .Set("finalized", true)
                    .Set("finishedAt", match.GetValue("pendingFinishedAt", DateTime.UtcNow))
                    .Set("finishReason", match.GetValue("pendingFinishReason", "recovered-finalization"))
                    .Set("ctScore", match.GetValue("pendingCtScore", 0))
                    .Set("trScore", match.GetValue("pendingTrScore", 0))
                    .Set("winningTeam", match.GetValue("pendingWinningTeam", 0))
                    .Set("winningMatchTeam", match.GetValue("pendingWinningMatchTeam", 255))
                    .Set("isDraw", match.GetValue("pendingIsDraw", false))
                    .Set("isGiveUp", match.GetValue("pendingIsGiveUp", false))
                    .Set("players", players)
                    .Set("playerResults", new BsonArray(results.Select(x => ResultToBson(x.Key, x.Value, null))))
                    .Set("events", match.GetValue("pendingEvents", new BsonArray()))
                    .Set("masterHistory", match.GetValue("pendingMasterHistory", new BsonArray()))
                    .Set("serverInstanceId", _serverInstanceId)
                    .Set("recoveredFinalization", true)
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
                    .Unset("pendingMasterHistory");
                // The finalized guard stops this overwriting a match that was finalized after it
                // was read.
                await _matches!.UpdateOneAsync(
                    Builders<BsonDocument>.Filter.And(Builders<BsonDocument>.Filter.Eq("matchId", matchId),
                        Builders<BsonDocument>.Filter.Ne("finalized", true)),
                    finalize);
            }
        }
    }
}
