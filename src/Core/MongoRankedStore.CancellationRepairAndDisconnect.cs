/*
 * Decides whether a cancelled match document can be put back to Running, does so with one
 * conditional update, and records a player's UDP disconnect.
 * TryRepairBoltTransportCancellationAsync first checks the in-memory document with
 * IsRepairableBoltTransportCancellation and DurableIdentityMatchesRuntime. It then sends an update
 * whose filter restates the same conditions on the server. MarkUdpDisconnectedAsync issues three
 * separate updates: the player's stats activeMatch, the match heartbeat, and the player's element
 * in the match's players array.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{
    /// <summary>
    /// True only for a finalized Cancelled match with one of two cancel reasons, no finalization
    /// token and no player results; every other document is left alone.
    /// </summary>
    private static bool IsRepairableBoltTransportCancellation(BsonDocument match)
    {
        // A missing status reads as an empty string and fails; a missing finalized defaults to
        // false, so the field must be present and true.
        if (!string.Equals(match.GetValue("status", string.Empty).ToString(), "Cancelled", StringComparison.OrdinalIgnoreCase)
            || !GetBool(match, "finalized", false))
        {
            return false;
        }

        string cancelReason = match.GetValue("cancelReason", string.Empty).ToString();
        if (!string.Equals(cancelReason, "group-member-disconnected", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(cancelReason, "handoff-expired", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A finalized match with a runtime Finalization token is terminal,
        // applied-or-being-applied, and must never be revived. Only the
        // pre-finalization disconnect cancellation carries no token and no
        // emitted results.
        if (!string.IsNullOrWhiteSpace(match.GetValue("finalizationId", string.Empty).ToString()))
        {
            return false;
        }

        // Traced cases: playerResults absent gives true, a non-array value gives true, an empty
        // array gives true, and one element gives false. This matches the playerResults.0 filter
        // used in the update.
        return !match.TryGetValue("playerResults", out BsonValue results)
            || !results.IsBsonArray
            || results.AsBsonArray.Count == 0;
    }

    /// <summary>
    /// Compares the stored match against the live snapshot, checking mode first, then roster size,
    /// then each player's team. The reason text names the first mismatch found and is empty on
    /// success.
    /// </summary>
    private static bool DurableIdentityMatchesRuntime(
        BsonDocument match,
        UdpRankedMatchSnapshot snapshot,
        RankedModeRules rules,
        out string reason)
    {
        // A document without mode falls back to the runtime rules name, so it passes this check.
        string durableMode = match.GetValue("mode", rules.Name).ToString();
        if (!string.Equals(durableMode, rules.Name, StringComparison.OrdinalIgnoreCase))
        {
            reason = $"mode runtime={rules.Name} durable={durableMode}";
            return false;
        }

        // Blank ids are dropped and duplicate PlayerIds collapse to their first entry, so two
        // snapshot entries for one player count once.
        Dictionary<string, UdpRankedPlayerSnapshot> players = snapshot.Players
            .Where(x => !string.IsNullOrWhiteSpace(x.PlayerId))
            .GroupBy(x => x.PlayerId, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
        // Prefers roster, falls back to players, and otherwise uses an empty array.
        BsonArray rosterArray = match.TryGetValue("roster", out BsonValue rosterValue)
            && rosterValue.IsBsonArray
            ? rosterValue.AsBsonArray
            : match.TryGetValue("players", out BsonValue playersValue) && playersValue.IsBsonArray
                ? playersValue.AsBsonArray
                : new BsonArray();
        List<BsonDocument> rosterDocuments = rosterArray
            .Where(x => x.IsBsonDocument)
            .Select(x => x.AsBsonDocument)
            .Where(x => !string.IsNullOrWhiteSpace(x.GetValue("playerId", string.Empty).ToString()))
            .ToList();
        // Without requiredPlayers the roster size is used. Example: four roster entries and three
        // distinct runtime players give required 4, so the reason is "roster-count runtime=3
        // durable=4 required=4". An empty roster with no field gives 0 and also fails.
        int requiredPlayers = GetInt(match, "requiredPlayers", rosterDocuments.Count);
        if (requiredPlayers <= 0
            || rosterDocuments.Count != requiredPlayers
            || players.Count != requiredPlayers)
        {
            reason = $"roster-count runtime={players.Count} durable={rosterDocuments.Count} required={requiredPlayers}";
            return false;
        }

        foreach (BsonDocument rosterDocument in rosterDocuments)
        {
            string playerId = rosterDocument.GetValue("playerId", string.Empty).ToString();
            // A missing matchTeam reads as 255, and the runtime player's MatchTeam must then equal
            // 255 too.
            byte durableMatchTeam = GetByte(rosterDocument, "matchTeam", 255);
            if (!players.TryGetValue(playerId, out UdpRankedPlayerSnapshot? runtimePlayer)
                || runtimePlayer.MatchTeam != durableMatchTeam)
            {
                // A player absent from the snapshot is reported with runtime team 255.
                reason = $"roster-or-match-team player={playerId} runtime={runtimePlayer?.MatchTeam ?? 255} durable={durableMatchTeam}";
                return false;
            }
        }

        reason = string.Empty;
        return true;
    }

    private async Task<bool> TryRepairBoltTransportCancellationAsync(
        BsonDocument match,
        UdpRankedMatchSnapshot snapshot,
        RankedModeRules rules,
        DateTime now)
    {
        // The mismatch reason is discarded here; the caller only sees false.
        if (!IsRepairableBoltTransportCancellation(match)
            || !DurableIdentityMatchesRuntime(match, snapshot, rules, out _))
        {
            return false;
        }

        // Optimistic concurrency: when the document carries a version, the write requires that
        // exact value and bumps it by one. Documents without a version are matched without this
        // guard.
        bool hasVersion = match.Contains("version");
        long expectedVersion = GetLong(match, "version", 0L);

        // These conditions repeat the in-memory checks server-side, so a document finalized or
        // given results after it was read will not match and is not revived.
        List<FilterDefinition<BsonDocument>> repairFilters =
        [
            Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId),
            Builders<BsonDocument>.Filter.Eq("status", "Cancelled"),
            Builders<BsonDocument>.Filter.Eq("finalized", true),
            Builders<BsonDocument>.Filter.In(
                "cancelReason",
                new[] { "group-member-disconnected", "handoff-expired" }),
            Builders<BsonDocument>.Filter.Or(
                Builders<BsonDocument>.Filter.Exists("finalizationId", false),
                Builders<BsonDocument>.Filter.Eq("finalizationId", string.Empty)),
            // No first element: playerResults is missing, not an array, or empty.
            Builders<BsonDocument>.Filter.Exists("playerResults.0", false)
        ];
        if (hasVersion)
        {
            repairFilters.Add(Builders<BsonDocument>.Filter.Eq("version", expectedVersion));
        }

        BsonArray mergedPlayers = MergeRuntimePlayers(match, snapshot.Players);
        // Returns the match to Running under this server instance and removes the cancellation and
        // finish fields that marked it terminal.
        List<UpdateDefinition<BsonDocument>> repairUpdates =
        [
            Builders<BsonDocument>.Update.Set("status", "Running"),
            Builders<BsonDocument>.Update.Set("matchState", "Running"),
            Builders<BsonDocument>.Update.Set("finalized", false),
            Builders<BsonDocument>.Update.Set("mode", rules.Name),
            Builders<BsonDocument>.Update.Set("map", snapshot.Map),
            Builders<BsonDocument>.Update.Set("region", snapshot.Region),
            Builders<BsonDocument>.Update.Set("startedAt", snapshot.StartedUtc),
            Builders<BsonDocument>.Update.Set("players", mergedPlayers),
            Builders<BsonDocument>.Update.Set("owner", "Swiss"),
            Builders<BsonDocument>.Update.Set("serverInstanceId", _serverInstanceId),
            Builders<BsonDocument>.Update.Set("lastHeartbeatAt", now),
            Builders<BsonDocument>.Update.Unset("cancelReason"),
            Builders<BsonDocument>.Update.Unset("cancelledAt"),
            Builders<BsonDocument>.Update.Unset("finishedAt"),
            Builders<BsonDocument>.Update.Unset("confirmationCulpritPlayerId")
        ];
        if (hasVersion)
        {
            repairUpdates.Add(Builders<BsonDocument>.Update.Inc("version", 1L));
        }

        UpdateResult result = await _matches.UpdateOneAsync(
            Builders<BsonDocument>.Filter.And(repairFilters),
            Builders<BsonDocument>.Update.Combine(repairUpdates));
        // Zero modified means the filter no longer matched, for example after a concurrent change,
        // and the repair reports failure.
        return result.ModifiedCount == 1;
    }

    /// <summary>
    /// Does nothing when the store is disabled or the player or match id is blank.
    /// </summary>
    public async Task MarkUdpDisconnectedAsync(
        string playerId,
        RankedModeKind mode,
        string matchId,
        string roomId,
        string reason,
        DateTime? observedUtc = null)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(matchId))
        {
            return;
        }

        RankedModeRules rules = GetRules(mode);
        string resolved = await ResolveStatsPlayerIdAsync(playerId);
        DateTime nowUtc = DateTime.UtcNow;
        // A timestamp whose Kind is not Utc is converted with ToUniversalTime; no timestamp means
        // the current UTC time is used.
        DateTime now = observedUtc.HasValue
            ? (observedUtc.Value.Kind == DateTimeKind.Utc
                ? observedUtc.Value
                : observedUtc.Value.ToUniversalTime())
            : nowUtc;
        // A default timestamp, or one more than 5 seconds ahead of the clock, is replaced.
        // Example: an observation 10 seconds in the future becomes nowUtc.
        if (now == default || now > nowUtc.AddSeconds(5))
        {
            now = nowUtc;
        }

        // This only updates when the stored lastSeenAt is not later than this event, so an older
        // disconnect report cannot overwrite a newer sighting. Players already penalized are
        // skipped.
        FilterDefinition<BsonDocument> statsFilter = Builders<BsonDocument>.Filter.And(
            Builders<BsonDocument>.Filter.Eq("playerId", resolved),
            Builders<BsonDocument>.Filter.Eq("activeMatch.matchId", matchId),
            Builders<BsonDocument>.Filter.Ne("activeMatch.penaltyApplied", true),
            Builders<BsonDocument>.Filter.Or(
                Builders<BsonDocument>.Filter.Exists("activeMatch.lastSeenAt", false),
                Builders<BsonDocument>.Filter.Lte("activeMatch.lastSeenAt", now)));
        await _stats.UpdateOneAsync(
            statsFilter,
            Builders<BsonDocument>.Update
                .Set("activeMatch.roomId", roomId)
                .Set("activeMatch.status", "Disconnected")
                .Set("activeMatch.abandonPending", false)
                .Set("activeMatch.terminalExit", false)
                .Set("activeMatch.penaltyApplied", false)
                .Set("activeMatch.lastSeenAt", now)
                .Set("activeMatch.disconnectedAt", now)
                .Set("activeMatch.disconnectReason", reason ?? string.Empty)
                .Set("activeMatch.serverInstanceId", _serverInstanceId)
                .Set("stats." + rules.Key("last_match_status"), 0)
                .Set("stats." + rules.Key("last_match_running"), 1)
                .Set("updatedAt", now));

        // The heartbeat only moves forward, and a Disconnected match is set back to Running.
        // Finalized matches are never touched.
        FilterDefinition<BsonDocument> matchFilter = Builders<BsonDocument>.Filter.And(
            Builders<BsonDocument>.Filter.Eq("matchId", matchId),
            Builders<BsonDocument>.Filter.In("status", new[] { "Running", "Disconnected" }),
            Builders<BsonDocument>.Filter.Ne("finalized", true),
            Builders<BsonDocument>.Filter.Or(
                Builders<BsonDocument>.Filter.Exists("lastHeartbeatAt", false),
                Builders<BsonDocument>.Filter.Lte("lastHeartbeatAt", now)));
        await _matches.UpdateOneAsync(
            matchFilter,
            Builders<BsonDocument>.Update
                .Set("status", "Running")
                .Set("matchState", "Running")
                .Set("lastHeartbeatAt", now)
                .Set("serverInstanceId", _serverInstanceId));

        // The player's element is matched by either the raw or the resolved id, and entries that
        // are kicked or penalized are skipped. The positional $ below targets the element this
        // $elemMatch selects.
        BsonDocument matchPlayerFilter = new("players", new BsonDocument("$elemMatch", new BsonDocument
        {
            ["playerId"] = new BsonDocument("$in", new BsonArray { playerId, resolved }),
            ["kicked"] = new BsonDocument("$ne", true),
            ["penaltyApplied"] = new BsonDocument("$ne", true)
        }));
        FilterDefinition<BsonDocument> inactiveMatchPlayerFilter = Builders<BsonDocument>.Filter.And(
            Builders<BsonDocument>.Filter.Eq("matchId", matchId),
            Builders<BsonDocument>.Filter.In("status", new[] { "Running", "Disconnected" }),
            Builders<BsonDocument>.Filter.Ne("finalized", true),
            matchPlayerFilter);
        // Unlike the stats update, this update has no lastSeenAt ordering check. It increments
        // version even when the field is absent, and $inc then creates it with the value 1.
        await _matches.UpdateOneAsync(
            inactiveMatchPlayerFilter,
            Builders<BsonDocument>.Update
                .Set("players.$.inactive", true)
                .Set("players.$.abandonPending", false)
                .Set("players.$.abandoned", false)
                .Set("players.$.terminalExit", false)
                .Set("players.$.disconnectReason", reason ?? string.Empty)
                .Set("players.$.disconnectedAt", now)
                .Set("players.$.lastSeenAt", now)
                .Set("lastHeartbeatAt", now)
                .Set("serverInstanceId", _serverInstanceId)
                .Inc("version", 1L));
    }
}
