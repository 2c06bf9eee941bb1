/*
 * Reads a player's ranked stats for one mode, decides whether the player may queue, and cancels
 * matches. GetStatsAsync resolves and bootstraps the profile, then reads the mode-keyed fields
 * under stats. It also clears a ban whose end time has passed, both in storage and in the document
 * being read. GetQueueStatusAsync builds on it and refuses queuing for an active ban, an
 * unfinished activeMatch, or a nonzero last_match_running flag, checked in that order.
 * CancelUdpMatchAsync finalizes the match as Cancelled and clears activeMatch and
 * last_match_running on every profile pointing at it, which lifts the two unfinished-match
 * refusals.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{

    /// <summary>
    /// Without a mode, the stats for Ranked5v5 are read.
    /// </summary>
    public async Task<RankedStats> GetStatsAsync(string playerId)
    {
        return await GetStatsAsync(playerId, RankedModeKind.Ranked5v5);
    }

    public async Task<RankedStats> GetStatsAsync(string playerId, RankedModeKind mode)
    {
        var rules = GetRules(mode);
        // When the store is disabled, Default is returned without touching storage.
        if (!Enabled)
        {
            return RankedStats.Default;
        }

        var profileId = await ResolveStatsPlayerIdAsync(playerId);
        await EnsureProfileBootstrappedAsync(profileId, playerId);
        var doc = await _stats.Find(Builders<BsonDocument>.Filter.Eq("playerId", profileId)).FirstOrDefaultAsync();
        // A missing profile, or one without a stats subdocument, also yields Default.
        if (doc == null || !doc.TryGetValue("stats", out var statsValue) || statsValue is not BsonDocument stats)
        {
            return RankedStats.Default;
        }

        int ReadStat(string key, int fallback) => GetNumber(stats, rules.Key(key), fallback);

        // For 2v2, the won and calibration counts come from the rules' dedicated keys only once
        // that mode's client_key_contract is at least 1; before that, the generic mode-keyed names
        // are read. Other modes always use the dedicated keys.
        var canUseSeparateTwoVsTwoStats = mode != RankedModeKind.Ranked2v2
            || GetNumber(stats, rules.Key("client_key_contract"), 0) >= 1;
        var wonMatches = canUseSeparateTwoVsTwoStats
            ? GetNumber(stats, rules.WonMatchesKey, 0)
            : ReadStat("won_match_count", 0);
        var calibrationMatches = canUseSeparateTwoVsTwoStats
            ? GetNumber(stats, rules.CalibrationMatchCountKey, 0)
            : ReadStat("calibration_match_count", 0);

        // checked throws OverflowException if the current Unix seconds exceed the int range.
        var nowUnix = checked((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var bannedUntil = ReadStat("banned_until", 0);
        // A banned_until of 0 means no ban. An expired ban is saved as cleared, with ban_code -1,
        // and the same values are patched into the loaded stats so the returned result already
        // shows no ban.
        if (bannedUntil > 0 && bannedUntil <= nowUnix)
        {
            await SetStatsAsync(playerId, new Dictionary<string, BsonValue>
            {
                [rules.Key("ban_code")] = -1,
                [rules.Key("ban_duration")] = 0,
                [rules.Key("ban_reason")] = 0,
                [rules.Key("banned_until")] = 0
            });

            stats[rules.Key("ban_code")] = -1;
            stats[rules.Key("ban_duration")] = 0;
            stats[rules.Key("ban_reason")] = 0;
            stats[rules.Key("banned_until")] = 0;
        }

        return new RankedStats(
            ReadStat("current_mmr", 500),
            ReadStat("rank", 0),
            ReadStat("played_matches", 0),
            wonMatches,
            calibrationMatches,
            ReadStat("calibration_won_match_count", 0),
            ReadStat("best_rank", 0),
            ReadStat("ban_code", -1),
            ReadStat("ban_duration", 0),
            ReadStat("banned_match_no", 0),
            ReadStat("ban_reason", 0),
            ReadStat("banned_until", 0),
            ReadStat("last_match_status", 0),
            ReadStat("last_match_running", 0));
    }

    public async Task<RankedQueueStatus> GetQueueStatusAsync(string playerId, RankedModeKind mode)
    {
        var stats = await GetStatsAsync(playerId, mode);
        var now = DateTimeOffset.UtcNow;
        var nowUnix = checked((int)now.ToUnixTimeSeconds());
        // A ban ending 90 seconds from now gives 90. A past or zero BannedUntil gives 0, which
        // lets the checks below run.
        var banRemaining = Math.Max(0, stats.BannedUntil - nowUnix);
        if (banRemaining > 0)
        {
            return new RankedQueueStatus
            {
                Allowed = false,
                BanSecondsLeft = banRemaining,
                BanCode = stats.BanCode,
                LastMatchRunning = true,
                Reason = "ranked-ban-active"
            };
        }

        var profileId = await ResolveStatsPlayerIdAsync(playerId);
        var doc = Enabled
            ? await _stats.Find(Builders<BsonDocument>.Filter.Eq("playerId", profileId)).FirstOrDefaultAsync()
            : null;

        if (doc != null && doc.TryGetValue("activeMatch", out var activeValue) && activeValue.IsBsonDocument)
        {
            var active = activeValue.AsBsonDocument;
            var activeStatus = active.GetValue("status", string.Empty).ToString();
            var activeMatchId = active.GetValue("matchId", string.Empty).ToString();
            // Any activeMatch with a matchId and a status other than Finished, Cancelled or
            // Annulled blocks queuing, and the reason names that match.
            if (!string.IsNullOrWhiteSpace(activeMatchId) &&
                !string.Equals(activeStatus, "Finished", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(activeStatus, "Cancelled", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(activeStatus, "Annulled", StringComparison.OrdinalIgnoreCase))
            {
                return new RankedQueueStatus
                {
                    Allowed = false,
                    BanCode = stats.BanCode,
                    LastMatchRunning = true,
                    Reason = $"unfinished-ranked-match:{activeMatchId}"
                };
            }
        }

        // The stored flag blocks queuing even when the profile has no activeMatch document.
        if (stats.LastMatchRunning != 0)
        {
            return new RankedQueueStatus
            {
                Allowed = false,
                BanCode = stats.BanCode,
                LastMatchRunning = true,
                Reason = "unfinished-ranked-match"
            };
        }

        return new RankedQueueStatus { Allowed = true };
    }

    public async Task CancelUdpMatchAsync(string matchId, RankedModeKind mode, string reason, IReadOnlyCollection<string>? missingPlayers = null)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(matchId))
        {
            return;
        }

        var rules = GetRules(mode);
        var now = DateTime.UtcNow;

        // Only a match still Ready, Running or Disconnected and not finalized is cancelled. A null
        // missingPlayers is stored as an empty array.
        await _matches.UpdateOneAsync(
            Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Eq("matchId", matchId),
                Builders<BsonDocument>.Filter.In("status", new[] { "Ready", "Running", "Disconnected" }),
                Builders<BsonDocument>.Filter.Ne("finalized", true)),
            Builders<BsonDocument>.Update
                .Set("status", "Cancelled")
                .Set("matchState", "Cancelled")
                .Set("finalized", true)
                .Set("cancelReason", reason ?? string.Empty)
                .Set("cancelledAt", now)
                .Set("finishedAt", now)
                .Set("serverInstanceId", _serverInstanceId)
                .Set("missingPlayers", new BsonArray(missingPlayers ?? Array.Empty<string>()))
                .Set("lastHeartbeatAt", now)
                .Inc("version", 1L));

        // This runs even when the match update above matched nothing, so profiles pointing at an
        // already finalized match are still released.
        await _stats.UpdateManyAsync(
            Builders<BsonDocument>.Filter.Eq("activeMatch.matchId", matchId),
            Builders<BsonDocument>.Update
                .Unset("activeMatch")
                .Set($"stats.{rules.Key("last_match_running")}", 0)
                .Set("updatedAt", now));
    }
}
