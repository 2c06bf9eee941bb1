/*
 * Puts a player back into a ranked match that is still Ready, Running or Disconnected, logs
 * runtime events on a match document, and turns a finished match snapshot into per-player rating
 * results. MarkRejoinedAsync reads the match once and then sends two conditional updates: one to
 * the player's stats profile and one to that player's entry in the match's players array. Each
 * update's filter checks its conditions again, so a call that is out of date changes nothing.
 * RecordUdpEventAsync appends to the match's event list. CalculateResults writes nothing; it reads
 * a snapshot and stats that were loaded earlier and returns one result per player id.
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
    public async Task MarkRejoinedAsync(string playerId, RankedModeKind mode, string matchId)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(matchId))
        {
            return;
        }

        var rules = GetRules(mode);
        // The profile id can differ from the raw player id, so the match update below accepts
        // either one in the players array.
        var profileId = await ResolveStatsPlayerIdAsync(playerId);
        var now = DateTime.UtcNow;

        var match = await _matches.Find(Builders<BsonDocument>.Filter.Eq("matchId", matchId)).FirstOrDefaultAsync();
        // A missing or finalized match gets no update at all.
        if (match == null || GetBool(match, "finalized", false))
        {
            return;
        }

        var matchStatus = match.GetValue("status", string.Empty).ToString();
        if (!string.Equals(matchStatus, "Ready", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(matchStatus, "Running", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(matchStatus, "Disconnected", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A Ready match puts the profile into Joined, while Running or Disconnected put it into
        // Running; the match document itself becomes Running in every case.
        var activeStatus = string.Equals(matchStatus, "Ready", StringComparison.OrdinalIgnoreCase)
            ? "Joined"
            : "Running";

        // This only applies while the profile's activeMatch is this match, has no penalty applied,
        // and has no lastSeenAt later than now. A write carrying an older timestamp therefore
        // cannot overwrite a newer one. The last-match fields are set under the mode's own keys.
        await _stats.UpdateOneAsync(
            Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Eq("playerId", profileId),
                Builders<BsonDocument>.Filter.Eq("activeMatch.matchId", matchId),
                Builders<BsonDocument>.Filter.Ne("activeMatch.penaltyApplied", true),
                Builders<BsonDocument>.Filter.Or(
                    Builders<BsonDocument>.Filter.Exists("activeMatch.lastSeenAt", false),
                    Builders<BsonDocument>.Filter.Lte("activeMatch.lastSeenAt", now))),
            Builders<BsonDocument>.Update
                .Set("activeMatch.status", activeStatus)
                .Set("activeMatch.abandonPending", false)
                .Set("activeMatch.terminalExit", false)
                .Set("activeMatch.penaltyApplied", false)
                .Set("activeMatch.photonJoined", true)
                .Set("activeMatch.lastSeenAt", now)
                .Set("activeMatch.serverInstanceId", _serverInstanceId)
                .Unset("activeMatch.disconnectReason")
                .Unset("activeMatch.disconnectedAt")
                .Set($"stats.{rules.Key("last_match_status")}", 0)
                .Set($"stats.{rules.Key("last_match_running")}", 1)
                .Set("updatedAt", now));

        // The $elemMatch picks the players entry whose playerId is the raw id or the profile id
        // and which has no penalty applied, and players.$ updates that entry. The status and
        // finalized checks are repeated here, so a match finalized or cancelled since the read
        // above is left alone. Each rejoin also raises version by one.
        await _matches.UpdateOneAsync(
            Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Eq("matchId", matchId),
                Builders<BsonDocument>.Filter.In("status", new[] { "Ready", "Running", "Disconnected" }),
                Builders<BsonDocument>.Filter.Ne("finalized", true),
                new BsonDocument("players", new BsonDocument("$elemMatch", new BsonDocument
                {
                    ["playerId"] = new BsonDocument("$in", new BsonArray { playerId, profileId }),
                    ["penaltyApplied"] = new BsonDocument("$ne", true)
                }))),
            Builders<BsonDocument>.Update
                .Set("status", "Running")
                .Set("matchState", "Running")
                .Set("players.$.inactive", false)
                .Set("players.$.abandonPending", false)
                .Set("players.$.abandoned", false)
                .Set("players.$.terminalExit", false)
                .Set("players.$.penaltyApplied", false)
                .Unset("players.$.disconnectReason")
                .Unset("players.$.disconnectedAt")
                .Set("serverInstanceId", _serverInstanceId)
                .Set("lastHeartbeatAt", now)
                .Inc("version", 1L));
    }

    /// <summary>
    /// Pushes the event's BSON form onto the match's events array and refreshes lastHeartbeatAt,
    /// whatever the match status is; an unknown matchId updates nothing.
    /// </summary>
    public async Task RecordUdpEventAsync(string matchId, RankedRuntimeEvent runtimeEvent)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(matchId))
        {
            return;
        }

        await _matches.UpdateOneAsync(
            Builders<BsonDocument>.Filter.Eq("matchId", matchId),
            Builders<BsonDocument>.Update
                .Push("events", runtimeEvent.ToBson())
                .Set("lastHeartbeatAt", DateTime.UtcNow));
    }

    /// <summary>
    /// Each player's MMR change has three parts: the result against the Elo expectation, the round
    /// score margin, and personal performance against the team. All three are scaled by team size,
    /// clamped, and floored at the mode's lower threshold. A player with a blank id or no entry in
    /// stats is skipped and gets no result.
    /// </summary>
    private Dictionary<string, RankedPlayerResult> CalculateResults(
        UdpRankedMatchSnapshot snapshot,
        RankedModeRules rules,
        RankedRuntimeOptions options,
        IReadOnlyDictionary<string, RankedStats> stats)
    {
        var results = new Dictionary<string, RankedPlayerResult>(StringComparer.Ordinal);

        var ratingContext = new TeamRatingContext { snapshot = snapshot, stats = stats };
        var team0Rating = ratingContext.AverageTeamMmr(0);
        var team1Rating = ratingContext.AverageTeamMmr(1);

        foreach (var player in snapshot.Players)
        {
            if (string.IsNullOrWhiteSpace(player.PlayerId) || !stats.TryGetValue(player.PlayerId, out var playerStats))
            {
                continue;
            }

            var abandoned = player.Abandoned || player.Kicked;
            // Abandoned or kicked players can never win. Outside a draw, every non-winner is a
            // loss, abandoned players included.
            var win = !snapshot.IsDraw && !abandoned && player.MatchTeam == snapshot.WinningMatchTeam;
            var loss = !snapshot.IsDraw && !win;
            var score = snapshot.IsDraw ? 0.5d : (win ? 1d : 0d);
            var ownRating = player.MatchTeam == 0 ? team0Rating : team1Rating;
            var enemyRating = player.MatchTeam == 0 ? team1Rating : team0Rating;
            // Elo expected score from the team averages. With own 1000 and enemy 1200, 10^0.5 ≈
            // 3.162, so expected ≈ 0.24. A win with k 30 then gives round(30*0.65*0.76) = 15.
            var expected = 1d / (1d + Math.Pow(10d, (enemyRating - ownRating) / 400d));
            var calibration = playerStats.CalibrationMatchCount < rules.CalibrationMatches;
            var k = calibration ? options.CalibrationK : options.NormalK;
            var resultDelta = (int)Math.Round(k * 0.65d * (score - expected), MidpointRounding.AwayFromZero);

            var ownScore = player.MatchTeam == 0 ? snapshot.MatchTeam0Score : snapshot.MatchTeam1Score;
            var enemyScore = player.MatchTeam == 0 ? snapshot.MatchTeam1Score : snapshot.MatchTeam0Score;
            // Max(1, …) keeps a 0–0 score from dividing by zero. A 7–3 score gives 4/10 = 0.4, and
            // with k 30 this part is round(30*0.25*0.4) = 3.
            var scoreDeltaMax = Math.Max(1, ownScore + enemyScore);
            var normalizedScoreDelta = Math.Clamp((double)(ownScore - enemyScore) / scoreDeltaMax, -1d, 1d);
            var scoreDelta = (int)Math.Round(k * 0.25d * normalizedScoreDelta, MidpointRounding.AwayFromZero);

            var teamAverageCombat = ratingContext.AveragePerformance(player.MatchTeam);
            var teamCombatSpread = ratingContext.PerformanceSpread(player.MatchTeam);
            // The player's performance minus the team average, divided by the team spread from the
            // rating context and clamped to ±1. Calibration players get a slightly larger weight.
            var normalizedCombatDelta = Math.Clamp((ComputeMatchPerformance(player) - teamAverageCombat) / teamCombatSpread, -1d, 1d);
            var combatDelta = (int)Math.Round(k * (calibration ? 0.12d : 0.10d) * normalizedCombatDelta, MidpointRounding.AwayFromZero);
            var ownPlayerCount = ratingContext.ActivePlayerCount(player.MatchTeam);
            var oppositePlayerCount = ratingContext.ActivePlayerCount((byte)(player.MatchTeam == 0 ? 1 : 0));
            var playerCountMultiplier = 1d;
            // The side with more active players has all three parts scaled down on a win and up
            // otherwise, by 0.15 per extra player, within 0.65 to 1.30; the smaller side gets the
            // mirror image. Draws take the non-win branch. A 5-player side beating 3 gets
            // max(0.65, 0.70) = 0.70.
            var playerCountDifference = ownPlayerCount - oppositePlayerCount;
            if (playerCountDifference > 0)
            {
                playerCountMultiplier = win
                    ? Math.Max(0.65d, 1d - (0.15d * playerCountDifference))
                    : Math.Min(1.30d, 1d + (0.15d * playerCountDifference));
            }
            else if (playerCountDifference < 0)
            {
                playerCountMultiplier = win
                    ? Math.Min(1.30d, 1d + (0.15d * -playerCountDifference))
                    : Math.Max(0.65d, 1d - (0.15d * -playerCountDifference));
            }

            resultDelta = (int)Math.Round(resultDelta * playerCountMultiplier, MidpointRounding.AwayFromZero);
            scoreDelta = (int)Math.Round(scoreDelta * playerCountMultiplier, MidpointRounding.AwayFromZero);
            combatDelta = (int)Math.Round(combatDelta * playerCountMultiplier, MidpointRounding.AwayFromZero);

            // Max(1, …) keeps the clamp bounds valid even when MaxMmrDelta is zero or negative.
            var cap = Math.Max(1, options.MaxMmrDelta);
            var total = resultDelta + scoreDelta + combatDelta;
            total = Math.Clamp(total, -cap, cap);

            // A draw moves at most ±min(cap, 5). A normal win or loss is forced to at least 15 and
            // at most 30 points (20 and 40 in calibration), both bounded by cap. For example, a
            // normal win totalling 8 with cap 50 becomes 15.
            if (!abandoned && snapshot.IsDraw)
            {
                var drawCap = Math.Min(cap, 5);
                total = Math.Clamp(total, -drawCap, drawCap);
            }
            else if (!abandoned)
            {
                if (calibration)
                {
                    var boundedCap = Math.Max(1, Math.Min(cap, 40));
                    var minimum = Math.Min(boundedCap, 20);
                    total = win ? Math.Clamp(total, minimum, boundedCap) : Math.Clamp(total, -boundedCap, -minimum);
                }
                else
                {
                    var boundedCap = Math.Max(1, Math.Min(cap, 30));
                    var minimum = Math.Min(boundedCap, 15);
                    total = win ? Math.Clamp(total, minimum, boundedCap) : Math.Clamp(total, -boundedCap, -minimum);
                }
            }

            if (abandoned)
            {
                // An abandon or kick costs at least |AbandonMmrPenalty|, even beyond the cap
                // applied above.
                total = Math.Min(total, -Math.Abs(options.AbandonMmrPenalty));
            }

            // Folds whatever the clamps changed into resultDelta, so the three stored parts still
            // add up to total.
            resultDelta += total - (resultDelta + scoreDelta + combatDelta);
            // The lower threshold can shrink the loss. With MMR 110, total -20 and threshold 100,
            // newMmr is 100 and total becomes -10, which is then folded into resultDelta again.
            var newMmr = Math.Max(rules.MmrLowerThreshold, playerStats.Mmr + total);
            total = newMmr - playerStats.Mmr;
            resultDelta += total - (resultDelta + scoreDelta + combatDelta);

            var playedMatches = playerStats.PlayedMatches + 1;
            var wonMatches = playerStats.WonMatches + (win ? 1 : 0);
            // The calibration count stops at the mode's limit. Rank stays 0 until that limit is
            // reached, and only then is it derived from the new MMR.
            var calibrationMatches = Math.Min(rules.CalibrationMatches, playerStats.CalibrationMatchCount + 1);
            // Calibration wins only count for matches the player started while still in
            // calibration.
            var calibrationWon = playerStats.CalibrationWonMatches + (calibration && win ? 1 : 0);
            var newRank = calibrationMatches >= rules.CalibrationMatches ? rules.RankByMmr(newMmr) : 0;
            var bestRank = Math.Max(playerStats.BestRank, newRank);
            // Kick takes precedence over abandon, then draw 3, win 1 and loss 2.
            var resultCode = player.Kicked ? RankedStatisticsFlags.Kick : player.Abandoned ? RankedStatisticsFlags.Abandon : snapshot.IsDraw ? 3 : (win ? 1 : 2);

            results[player.PlayerId!] = new RankedPlayerResult(
                NewMmr: newMmr,
                NewRank: newRank,
                PlayedMatches: playedMatches,
                WonMatches: wonMatches,
                CalibrationMatchCount: calibrationMatches,
                CalibrationWonMatches: calibrationWon,
                OldMmr: playerStats.Mmr,
                OldRank: playerStats.Rank,
                MmrDelta: total,
                BestRank: bestRank,
                Won: win,
                Lost: loss,
                Draw: snapshot.IsDraw,
                Abandoned: player.Abandoned,
                Kicked: player.Kicked,
                LastMatchStatus: resultCode,
                CalibrationMatchesLeft: Math.Max(0, rules.CalibrationMatches - calibrationMatches),
                WinLossMmr: resultDelta,
                RoundDifferenceMmr: scoreDelta,
                PersonalResultMmr: combatDelta);
        }

        return results;
    }
}
