/*
 * Marks a ranked UDP match as running in MongoDB and then keeps its liveness fields current.
 * MarkUdpRunningAsync checks the stored match record against the runtime snapshot (mode, player
 * count and team per player) and moves it to Running with a conditional update, retried up to
 * three times. It then writes per-player stats and an activeMatch entry. HeartbeatUdpMatchAsync
 * updates only records that are already Running or Disconnected, and only moves lastHeartbeatAt
 * and lastSeenAt forward, so a late, older heartbeat cannot overwrite a newer one.
 */
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{
    /// <summary>
    /// Returns true once the match record is committed as Running, whether updated here or already
    /// Running and owned by "Swiss". After that it writes the per-player stats and activeMatch
    /// entries; any failed check returns false before anything is written.
    /// </summary>
    public async Task<bool> MarkUdpRunningAsync(UdpRankedMatchSnapshot snapshot)
    {
        // A disabled store or a blank match id does nothing and returns false.
        if (!Enabled || string.IsNullOrWhiteSpace(snapshot.MatchId))
            return false;
        var rules = GetRules(snapshot.Mode);
        BsonDocument? committedMatch = null;
        var now = DateTime.UtcNow;
        // Each attempt re-reads the record, so a conditional update lost to another writer is
        // retried against fresh data. If all three attempts fail, the method returns false.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var match = await _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId)).FirstOrDefaultAsync();
            if (match == null)
            {
                // When unreserved rooms are not allowed, a missing record is an error and throws
                // rather than returning false.
                if (!AllowUnreservedRankedRooms)
                    throw new InvalidOperationException("ranked handoff missing for " + snapshot.MatchId);
                await EnsureUdpMatchRecordAsync(snapshot);
                match = await _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId)).FirstOrDefaultAsync();
                if (match == null)
                    return false;
            }

            var status = match.GetValue("status", string.Empty).ToString();
            // A finalized record, or a status other than Ready, Running or Disconnected, is passed
            // to TryRepairBoltTransportCancellationAsync. Only if that reports success is the
            // record re-read and its status refreshed.
            if (GetBool(match, "finalized", false) ||
                (!string.Equals(status, "Ready", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(status, "Disconnected", StringComparison.OrdinalIgnoreCase)))
            {
                if (!await TryRepairBoltTransportCancellationAsync(match, snapshot, rules, now))
                    return false;
                match = await _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId)).FirstOrDefaultAsync();
                if (match == null)
                    return false;
                status = match.GetValue("status", string.Empty).ToString();
            }

            // A record with no mode field defaults to rules.Name, so it passes this check.
            var storedMode = match.GetValue("mode", rules.Name).ToString();
            if (!string.Equals(storedMode, rules.Name, StringComparison.OrdinalIgnoreCase))
                return false;

            var handoff = GetHandoffSnapshot(snapshot.MatchId);
            // Snapshot players are keyed by ordinal PlayerId. Blank ids are dropped and duplicates
            // collapse to the first entry, so the counts compared below are distinct ids.
            var snapshotById = snapshot.Players
                .Where(x => !string.IsNullOrWhiteSpace(x.PlayerId))
                .GroupBy(x => x.PlayerId, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            if (AllowUnreservedRankedRooms)
            {
                // If the record has no requiredPlayers, the snapshot's count is used; for example,
                // 4 distinct snapshot players gives 4 required.
                var requiredPlayers = GetInt(match, "requiredPlayers", snapshotById.Count);
                if (requiredPlayers <= 0 || snapshotById.Count != requiredPlayers)
                    return false;
                var storedPlayers = match.TryGetValue("roster", out var playersValue) && playersValue.IsBsonArray
                    ? playersValue.AsBsonArray
                    : new BsonArray();
                var storedById = storedPlayers
                    .Where(x => x.IsBsonDocument)
                    .Select(x => x.AsBsonDocument)
                    .Where(x => !string.IsNullOrWhiteSpace(x.GetValue("playerId", string.Empty).ToString()))
                    .GroupBy(x => x.GetValue("playerId", string.Empty).ToString(), StringComparer.Ordinal)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
                // The stored roster must have exactly requiredPlayers ids, each present in the
                // snapshot with the same team. A roster entry without matchTeam defaults to the
                // runtime team, so it passes.
                if (storedById.Count != requiredPlayers ||
                    storedById.Any(kv => !snapshotById.TryGetValue(kv.Key, out var runtime) ||
                                         runtime.MatchTeam != GetByte(kv.Value, "matchTeam", runtime.MatchTeam)))
                {
                    return false;
                }
            }
            else
            {
                // Reserved rooms are checked against the in-memory handoff instead, which must
                // exist, be unfinalized and hold a full roster that matches the snapshot's
                // distinct player count.
                if (!handoff.Found ||
                    handoff.Finalized ||
                    handoff.RequiredPlayers <= 0 ||
                    handoff.Players.Count != handoff.RequiredPlayers ||
                    snapshotById.Count != handoff.RequiredPlayers)
                {
                    return false;
                }
                // Every handoff identity must appear in the snapshot with the same MatchTeam.
                if (handoff.Players.Values.Any(identity =>
                        !snapshotById.TryGetValue(identity.PlayerId, out var runtime) ||
                        runtime.MatchTeam != identity.MatchTeam))
                {
                    return false;
                }
            }

            // A record already Running and owned by "Swiss" counts as committed without another
            // write, but the per-player stats below are still rewritten.
            if (string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(match.GetValue("owner", string.Empty).ToString(), "Swiss", StringComparison.OrdinalIgnoreCase))
            {
                committedMatch = match;
                break;
            }

            var players = MergeRuntimePlayers(match, snapshot.Players);
            // The filter repeats the status and finalized checks, so a record finalized or moved
            // after the read is not overwritten.
            var filters = new List<FilterDefinition<BsonDocument>>
            {
                Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId),
                Builders<BsonDocument>.Filter.In("status", new[] { "Ready", "Running", "Disconnected" }),
                Builders<BsonDocument>.Filter.Ne("finalized", true)
            };
            // Optimistic versioning applies only when the record has a version field. For example,
            // a read of version 7 matches only version 7 and writes 8; records without the field
            // skip both steps.
            var hasCurrentVersion = match.Contains("version");
            var version = GetLong(match, "version", 0L);
            if (hasCurrentVersion)
                filters.Add(Builders<BsonDocument>.Filter.Eq("version", version));

            var updates = new List<UpdateDefinition<BsonDocument>>
            {
                Builders<BsonDocument>.Update.Set("mode", rules.Name),
                Builders<BsonDocument>.Update.Set("map", snapshot.Map),
                Builders<BsonDocument>.Update.Set("region", snapshot.Region),
                Builders<BsonDocument>.Update.Set("status", "Running"),
                Builders<BsonDocument>.Update.Set("matchState", "Running"),
                Builders<BsonDocument>.Update.Set("startedAt", snapshot.StartedUtc),
                Builders<BsonDocument>.Update.Set("players", players),
                Builders<BsonDocument>.Update.Set("owner", "Swiss"),
                Builders<BsonDocument>.Update.Set("serverInstanceId", _serverInstanceId),
                Builders<BsonDocument>.Update.Set("lastHeartbeatAt", now)
            };
            if (hasCurrentVersion)
            {
                updates.Add(Builders<BsonDocument>.Update.Inc("version", 1L));
            }
            var result = await _matches.UpdateOneAsync(
                Builders<BsonDocument>.Filter.And(filters),
                Builders<BsonDocument>.Update.Combine(updates));
            // MatchedCount is used, so an update that changes no field values still counts as
            // committed. committedMatch keeps the document as it was read before the update.
            if (result.MatchedCount > 0)
            {
                committedMatch = match;
                break;
            }
        }

        if (committedMatch == null)
            return false;

        // The checked cast throws OverflowException if the Unix seconds exceed the int range.
        var unix = checked((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // The two parts returned by SplitTime go into the two last_activity_time stats.
        var (low, high) = SplitTime(unix);
        foreach (var player in snapshot.Players.Where(x => !string.IsNullOrWhiteSpace(x.PlayerId)))
        {
            await SetStatsAsync(player.PlayerId, new Dictionary<string, BsonValue>
            {
                [rules.Key("last_match_status")] = 0,
                [rules.Key("last_match_start_time")] = unix,
                [rules.Key("last_match_running")] = 1,
                [rules.Key("last_activity_time1")] = low,
                [rules.Key("last_activity_time2")] = high
            });
            // Each player's activeMatch is reset to Running with abandonPending false.
            await SetActiveMatchAsync(player.PlayerId, new BsonDocument
            {
                ["matchId"] = snapshot.MatchId,
                ["roomId"] = snapshot.RoomId,
                ["mode"] = rules.Name,
                ["modeId"] = (int)snapshot.Mode,
                ["status"] = "Running",
                ["startedAt"] = snapshot.StartedUtc,
                ["lastSeenAt"] = now,
                ["serverInstanceId"] = _serverInstanceId,
                ["abandonPending"] = false
            });
        }

        return true;
    }

    public async Task HeartbeatUdpMatchAsync(UdpRankedMatchSnapshot snapshot)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(snapshot.MatchId))
            return;
        var receivedAt = DateTime.UtcNow;
        // A set FinishedUtc is used as the heartbeat time, converted to UTC unless its Kind is
        // already Utc; otherwise the receive time is used.
        var heartbeatUtc = snapshot.FinishedUtc == default
            ? receivedAt
            : (snapshot.FinishedUtc.Kind == DateTimeKind.Utc ? snapshot.FinishedUtc : snapshot.FinishedUtc.ToUniversalTime());
        // Times more than 5 seconds ahead of receipt are clamped. For example, received 12:00:00
        // and sent 12:00:09 gives 12:00:00, while 12:00:04 is kept.
        var now = heartbeatUtc > receivedAt.AddSeconds(5) ? receivedAt : heartbeatUtc;
        // Disconnected applies only when the list is non-empty and every player is inactive or
        // kicked; an empty list counts as Running.
        var hasInactivePlayers = snapshot.Players.Count > 0 && snapshot.Players.All(x => x.IsInactive || x.Kicked);
        // The Lte filter means a heartbeat older than the stored one matches nothing; an equal
        // timestamp still matches.
        var matchUpdate = await _matches.UpdateOneAsync(
            Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Eq("matchId", snapshot.MatchId),
                Builders<BsonDocument>.Filter.In("status", new[] { "Running", "Disconnected" }),
                Builders<BsonDocument>.Filter.Ne("finalized", true),
                Builders<BsonDocument>.Filter.Or(
                    Builders<BsonDocument>.Filter.Exists("lastHeartbeatAt", false),
                    Builders<BsonDocument>.Filter.Lte("lastHeartbeatAt", now))),
            Builders<BsonDocument>.Update
                .Set("status", hasInactivePlayers ? "Disconnected" : "Running")
                .Set("matchState", hasInactivePlayers ? "Disconnected" : "Running")
                .Set("serverInstanceId", _serverInstanceId)
                .Set("lastHeartbeatAt", now));
        // If the match did not update (unknown, finalized, not Running or Disconnected, or stale),
        // player records are left untouched.
        if (matchUpdate.MatchedCount == 0)
            return;

        foreach (var player in snapshot.Players.Where(x => !string.IsNullOrWhiteSpace(x.PlayerId)))
        {
            // The stats document is looked up by the resolved id, which ResolveStatsPlayerIdAsync
            // derives from the runtime PlayerId.
            var statsPlayerId = await ResolveStatsPlayerIdAsync(player.PlayerId);
            var updates = new List<UpdateDefinition<BsonDocument>>
            {
                Builders<BsonDocument>.Update.Set("activeMatch.lastSeenAt", now),
                Builders<BsonDocument>.Update.Set("activeMatch.serverInstanceId", _serverInstanceId),
                Builders<BsonDocument>.Update.Set("activeMatch.status", player.Kicked ? "Kicked" : (player.IsInactive ? "Disconnected" : "Running")),
                Builders<BsonDocument>.Update.Set("updatedAt", now)
            };
            // Disconnect markers are cleared only for players who are active and not kicked.
            if (!player.IsInactive && !player.Kicked)
            {
                updates.Add(Builders<BsonDocument>.Update.Set("activeMatch.abandonPending", false));
                updates.Add(Builders<BsonDocument>.Update.Unset("activeMatch.disconnectReason"));
                updates.Add(Builders<BsonDocument>.Update.Unset("activeMatch.disconnectedAt"));
            }
            // Stats are skipped when activeMatch points to another match, records a terminal exit
            // or penalty, or already has a newer lastSeenAt. The update result is not checked.
            await _stats.UpdateOneAsync(
                Builders<BsonDocument>.Filter.And(
                    Builders<BsonDocument>.Filter.Eq("playerId", statsPlayerId),
                    Builders<BsonDocument>.Filter.Eq("activeMatch.matchId", snapshot.MatchId),
                    Builders<BsonDocument>.Filter.Ne("activeMatch.terminalExit", true),
                    Builders<BsonDocument>.Filter.Ne("activeMatch.penaltyApplied", true),
                    Builders<BsonDocument>.Filter.Or(
                        Builders<BsonDocument>.Filter.Exists("activeMatch.lastSeenAt", false),
                        Builders<BsonDocument>.Filter.Lte("activeMatch.lastSeenAt", now))),
                Builders<BsonDocument>.Update.Combine(updates));
        }
    }
}
