/*
 * Works out which ranked match a client should be handed to, builds join snapshots from stored
 * match documents, merges live per-player data into match players, finalizes matches, and records
 * a player's UDP join. ResolveClientRoomHandoff first tries the requested room through
 * GetHandoffSnapshot. If that room does not admit the player, it searches _matches for the newest
 * active match listing the player, working through filter tiers from most to least specific.
 * FinalizeAsync upserts the finished match and then writes per-player stats. MarkUdpJoinedAsync
 * updates the player's activeMatch in _stats, but only while the stored match is still Ready,
 * Running or Disconnected and not finalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{
    /// <summary>
    /// The requested room's snapshot is returned whenever it admits the player, when no search can
    /// run, or when no tier yields a joinable match.
    /// </summary>
    public RankedHandoffSnapshot ResolveClientRoomHandoff(string requestedRoomName, string playerId, string mode, string selectedLevel, string region)
    {
        // Adds equality filters only for the non-blank values among mode, selectedLevel and
        // region. If all three are blank the list is empty, so the first tier matches any active
        // match of the player.
        List<FilterDefinition<BsonDocument>> ExactTier()
        {
            var tier = new List<FilterDefinition<BsonDocument>>();
            if (!string.IsNullOrWhiteSpace(mode))
            {
                tier.Add(Builders<BsonDocument>.Filter.Eq("mode", mode));
            }

            if (!string.IsNullOrWhiteSpace(selectedLevel))
            {
                tier.Add(Builders<BsonDocument>.Filter.Eq("selectedLevel", selectedLevel));
            }

            if (!string.IsNullOrWhiteSpace(region))
            {
                tier.Add(Builders<BsonDocument>.Filter.Eq("region", region));
            }

            return tier;
        }

        var requested = GetHandoffSnapshot(requestedRoomName);
        if (requested.CanPlayerJoin(playerId))
        {
            return requested;
        }

        // With the store disabled or a blank playerId there is nothing to search, so the requested
        // snapshot comes back even though it does not admit the player.
        if (!Enabled || string.IsNullOrWhiteSpace(playerId))
        {
            return requested;
        }

        // Ne("finalized", true) also matches documents with no finalized field. The roster filter
        // matches any roster element whose playerId equals the argument.
        var activeForPlayer = Builders<BsonDocument>.Filter.And(
            Builders<BsonDocument>.Filter.In("status", new[] { "Ready", "Running", "Disconnected" }),
            Builders<BsonDocument>.Filter.Ne("finalized", true),
            Builders<BsonDocument>.Filter.Eq("roster.playerId", playerId));

        // Tiers run in order of specificity. For example, with mode set, level blank and region
        // set, the exact tier holds mode and region, mode+level is skipped, and mode+region and
        // mode are added, giving three tiers.
        var tiers = new List<(string Name, List<FilterDefinition<BsonDocument>> Filters)>
        {
            ("mode+level+region", ExactTier())
        };
        if (!string.IsNullOrWhiteSpace(mode) && !string.IsNullOrWhiteSpace(selectedLevel))
        {
            tiers.Add(("mode+level", new List<FilterDefinition<BsonDocument>>
            {
                Builders<BsonDocument>.Filter.Eq("mode", mode),
                Builders<BsonDocument>.Filter.Eq("selectedLevel", selectedLevel)
            }));
        }

        if (!string.IsNullOrWhiteSpace(mode) && !string.IsNullOrWhiteSpace(region))
        {
            tiers.Add(("mode+region", new List<FilterDefinition<BsonDocument>>
            {
                Builders<BsonDocument>.Filter.Eq("mode", mode),
                Builders<BsonDocument>.Filter.Eq("region", region)
            }));
        }

        if (!string.IsNullOrWhiteSpace(mode))
        {
            tiers.Add(("mode", new List<FilterDefinition<BsonDocument>>
            {
                Builders<BsonDocument>.Filter.Eq("mode", mode)
            }));
        }

        foreach (var tier in tiers)
        {
            var filters = new List<FilterDefinition<BsonDocument>> { activeForPlayer };
            filters.AddRange(tier.Filters);
            // Only the single newest document per tier is tried, ordered by readyAt and then
            // createdAt. If that document does not admit the player, the loop moves to the next
            // tier rather than to the next document.
            var candidateMatch = _matches
                .Find(Builders<BsonDocument>.Filter.And(filters))
                .Sort(Builders<BsonDocument>.Sort.Descending("readyAt").Descending("createdAt"))
                .Limit(1)
                .FirstOrDefault();

            if (candidateMatch is null)
            {
                continue;
            }

            // A document without a usable matchId yields an empty string and is skipped.
            var candidateId = candidateMatch.GetValue("matchId", string.Empty).ToString();
            if (string.IsNullOrWhiteSpace(candidateId))
            {
                continue;
            }

            // The candidate is re-read through GetHandoffSnapshot so that CanPlayerJoin judges it
            // on the same snapshot shape as the requested room.
            var candidate = GetHandoffSnapshot(candidateId);
            if (candidate.CanPlayerJoin(playerId))
            {
                return candidate;
            }
        }

        return requested;
    }

    /// <summary>
    /// Found stays at its default unless a stored match document is read; the disabled, blank-id
    /// and not-found cases carry only MatchId.
    /// </summary>
    public RankedHandoffSnapshot GetHandoffSnapshot(string matchId)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(matchId))
        {
            // A null matchId is normalized to an empty string.
            return new RankedHandoffSnapshot { MatchId = matchId ?? string.Empty };
        }

        var match = _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", matchId)).FirstOrDefault();
        if (match is null)
        {
            return new RankedHandoffSnapshot { MatchId = matchId };
        }

        // The roster comes from the "roster" array, or from "players" when roster is missing or
        // not an array.
        var roster = match.TryGetValue("roster", out var rosterValue) && rosterValue.IsBsonArray
            ? rosterValue.AsBsonArray
            : match.TryGetValue("players", out var oldPlayersValue) && oldPlayersValue.IsBsonArray
                ? oldPlayersValue.AsBsonArray
                : new BsonArray();
        // Indexes runtime player documents by playerId, dropping non-documents and blank ids. With
        // duplicate ids, GroupBy plus First keeps the earliest entry.
        var players = (match.TryGetValue("players", out var playersValue) && playersValue.IsBsonArray ? playersValue.AsBsonArray : new BsonArray())
            .Where(x => x.IsBsonDocument)
            .Select(x => x.AsBsonDocument)
            .Where(x => !string.IsNullOrWhiteSpace(x.GetValue("playerId", string.Empty).ToString()))
            .GroupBy(x => x.GetValue("playerId", string.Empty).ToString(), StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
        // If the roster lists a playerId twice, the later entry overwrites the earlier one.
        var output = new Dictionary<string, RankedHandoffPlayer>(StringComparer.Ordinal);
        foreach (var rosterValueItem in roster.Where(x => x.IsBsonDocument).Select(x => x.AsBsonDocument))
        {
            var playerId = rosterValueItem.GetValue("playerId", string.Empty).ToString();
            if (string.IsNullOrWhiteSpace(playerId))
            {
                continue;
            }

            players.TryGetValue(playerId, out var runtime);
            // Missing roster fields default to team 255, mmr 500 and generation 0. Confirmed holds
            // if either the bool flag is set or confirmState equals "Confirmed" ignoring case.
            // Kicked, TerminalExit, PenaltyApplied and DisconnectedAtUtc stay false or null when
            // the player has no runtime entry.
            output[playerId] = new RankedHandoffPlayer
            {
                PlayerId = playerId,
                MatchTeam = GetByte(rosterValueItem, "matchTeam", 255),
                Mmr = GetInt(rosterValueItem, "mmr", 500),
                QueueGeneration = GetLong(rosterValueItem, "queueGeneration", 0),
                Confirmed = GetBool(rosterValueItem, "confirmed", false)
                    || string.Equals(rosterValueItem.GetValue("confirmState", string.Empty).ToString(), "Confirmed", StringComparison.OrdinalIgnoreCase),
                Kicked = runtime is not null && GetBool(runtime, "kicked", false),
                TerminalExit = runtime is not null && GetBool(runtime, "terminalExit", false),
                PenaltyApplied = runtime is not null && GetBool(runtime, "penaltyApplied", false),
                DisconnectedAtUtc = runtime is not null && runtime.TryGetValue("disconnectedAt", out var disconnectedAt) && disconnectedAt.IsBsonDateTime
                    ? disconnectedAt.AsBsonDateTime.ToUniversalTime()
                    : null
            };
        }

        // MatchId and RoomId fall back to the argument, and RequiredPlayers falls back to the
        // number of roster players built above.
        return new RankedHandoffSnapshot
        {
            Found = true,
            MatchId = match.GetValue("matchId", matchId).ToString(),
            RoomId = match.GetValue("roomId", matchId).ToString(),
            Mode = match.GetValue("mode", string.Empty).ToString(),
            Status = match.GetValue("status", string.Empty).ToString(),
            RosterHash = match.GetValue("rosterHash", string.Empty).ToString(),
            RequiredPlayers = GetInt(match, "requiredPlayers", output.Count),
            Finalized = GetBool(match, "finalized", false),
            Players = output
        };
    }

    /// <summary>
    /// Works on a deep clone, so the match document passed in is left unchanged. It prefers
    /// "players" over "roster", the reverse of the priority in GetHandoffSnapshot.
    /// </summary>
    private static BsonArray MergeRuntimePlayers(BsonDocument match, IReadOnlyList<UdpRankedPlayerSnapshot> snapshots)
    {
        var players = match.TryGetValue("players", out var value) && value.IsBsonArray
            ? value.AsBsonArray.DeepClone().AsBsonArray
            : match.TryGetValue("roster", out var rosterValue) && rosterValue.IsBsonArray
                ? rosterValue.AsBsonArray.DeepClone().AsBsonArray
                : new BsonArray();
        foreach (var snapshot in snapshots)
        {
            // Snapshots whose PlayerId has no document in the array are skipped; no new entries
            // are added.
            var player = players.Where(x => x.IsBsonDocument).Select(x => x.AsBsonDocument).FirstOrDefault(x => string.Equals(x.GetValue("playerId", string.Empty).ToString(), snapshot.PlayerId, StringComparison.Ordinal));
            if (player is null)
            {
                continue;
            }

            player["actorNumber"] = snapshot.ActorNumber;
            player["currentTeam"] = snapshot.CurrentTeam;
            player["inactive"] = snapshot.IsInactive;
            player["kicked"] = snapshot.Kicked;
            // Abandon flags are reset to false on every merge, whatever they held before.
            player["abandoned"] = false;
            player["abandonPending"] = false;
            player["disconnectCount"] = snapshot.DisconnectCount;
            player["rejoinCount"] = snapshot.RejoinCount;
            player["totalDisconnectedSeconds"] = snapshot.TotalDisconnectedSeconds;
            player["lastSeenAt"] = DateTime.UtcNow;
        }

        return players;
    }

    /// <summary>
    /// ct and tr are stored as ctScore and trScore.
    /// </summary>
    public async Task FinalizeAsync(GameRoom room, int ct, int tr, IReadOnlyDictionary<string, RankedPlayerResult> results)
    {
        if (!Enabled)
        {
            return;
        }

        // A fresh finalizationId is generated on each call, so repeated finalization overwrites
        // the previous id and results.
        var finalizationId = Guid.NewGuid().ToString("N");

        var resultArray = new BsonArray(results.Select(pair => ResultToBson(pair.Key, pair.Value, null)));
        // Upsert by matchId. The SetOnInsert fields are written only when no document exists yet,
        // and startedAt falls back to the current time when room.Ranked is null.
        await _matches.UpdateOneAsync(
            Builders<BsonDocument>.Filter.Eq("matchId", room.Name),
            Builders<BsonDocument>.Update.SetOnInsert("matchId", room.Name)
                .SetOnInsert("roomId", room.Name)
                .SetOnInsert("startedAt", room.Ranked?.StartedUtc ?? DateTime.UtcNow)
                .Set("status", "Finished")
                .Set("finishedAt", DateTime.UtcNow)
                .Set("ctScore", ct)
                .Set("trScore", tr)
                .Set("finalized", true)
                .Set("finalizationId", finalizationId)
                .Set("playerResults", resultArray),
            new UpdateOptions { IsUpsert = true });

        // The mode is detected from the text of room property "C0" together with the room name,
        // and it selects the rules used for stat keys.
        RankedModeKind mode = RankedModeRules.Detect(Convert.ToString(room.Properties.GetValueOrDefault("C0")), room.Name);
        var modeRules = GetRules(mode);
        // Stats are written one player at a time after the match document. An exception stops the
        // loop and leaves later players unwritten while the match is already marked finalized.
        foreach (var pair in results)
        {
            var playerId = pair.Key;
            var result = pair.Value;
            await WriteResultStatsAsync(playerId, modeRules, room.Name, result);
        }
    }

    /// <summary>
    /// Returns silently when disabled, when any id is blank, or when the match is missing,
    /// finalized or not in an active status.
    /// </summary>
    public async Task MarkUdpJoinedAsync(string playerId, RankedModeKind mode, string matchId, string roomId, string region, string gameVersion)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(matchId) || string.IsNullOrWhiteSpace(roomId))
        {
            return;
        }

        var rules = GetRules(mode);
        var match = await _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", matchId)).FirstOrDefaultAsync();
        if (match is null || GetBool(match, "finalized", false))
        {
            return;
        }

        var durableStatus = match.GetValue("status", string.Empty).ToString();
        if (!string.Equals(durableStatus, "Ready", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(durableStatus, "Running", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(durableStatus, "Disconnected", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Stats are keyed by the resolved id, which may differ from the playerId passed in.
        var statsPlayerId = await ResolveStatsPlayerIdAsync(playerId);
        var now = DateTime.UtcNow;
        // A Ready match moves the player to Joined; Running and Disconnected both map to Running.
        var joinedStatus = string.Equals(durableStatus, "Ready", StringComparison.OrdinalIgnoreCase) ? "Joined" : "Running";
        // The checked cast throws OverflowException once Unix seconds exceed int range. The two
        // parts from SplitTime go to the two last_activity_time keys.
        var times = SplitTime(checked((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

        // Updates only when the player's activeMatch is this match, is in an active status, and
        // has no terminal exit or penalty. There is no upsert, so a non-matching stats document is
        // left untouched.
        await _stats.UpdateOneAsync(
            Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Eq("playerId", statsPlayerId),
                Builders<BsonDocument>.Filter.Eq("activeMatch.matchId", matchId),
                Builders<BsonDocument>.Filter.In("activeMatch.status", new[] { "Ready", "Joined", "Running", "Disconnected" }),
                Builders<BsonDocument>.Filter.Ne("activeMatch.terminalExit", true),
                Builders<BsonDocument>.Filter.Ne("activeMatch.penaltyApplied", true)),
            Builders<BsonDocument>.Update
                .Set("activeMatch.roomId", roomId)
                .Set("activeMatch.status", joinedStatus)
                .Set("activeMatch.photonJoined", true)
                .Set("activeMatch.region", region ?? string.Empty)
                .Set("activeMatch.gameVersion", string.IsNullOrWhiteSpace(gameVersion) ? "0.33.0F1" : gameVersion)
                .Set("activeMatch.lastSeenAt", now)
                .Set("activeMatch.serverInstanceId", _serverInstanceId)
                .Set("stats." + rules.Key("last_match_status"), 0)
                .Set("stats." + rules.Key("last_match_running"), 1)
                .Set("stats." + rules.Key("last_activity_time1"), times.Item1)
                .Set("stats." + rules.Key("last_activity_time2"), times.Item2)
                .Set("updatedAt", now));
    }
}
