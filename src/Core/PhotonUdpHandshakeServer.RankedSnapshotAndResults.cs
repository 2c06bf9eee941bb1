/*
 * Builds the end-of-match ranked data for a UDP game room and routes ranked vote traffic.
 * BuildRankedSnapshot merges the live sessions into the room's ranked participant runtime and
 * keeps the highest combat stats seen. It maps scores between match teams and current sides and
 * picks a winner. The resulting snapshot feeds the final player table, a fallback outcome and the
 * per-player result tables built from RankedPlayerResult. Team resolution maps a match team (0 or
 * 1) to a side (1 or 2), first from the runtime's side assignment, then from a majority of player
 * properties, then from a fixed default. Vote helpers turn events 100 and 101 into vote requests,
 * stop open votes, and republish a running vote twice.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;

namespace SwissRealtimeServer.Core;

sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Returns a finished-match snapshot; winningTeamOverride is a side value in which 0 means a
    /// draw, and isGiveUp is copied through unchanged.
    /// </summary>
    private UdpRankedMatchSnapshot BuildRankedSnapshot(UdpGameRoom room, string finishReason, bool isGiveUp = false, byte? winningTeamOverride = null)
    {
        // When the room has no runtime, this one is never assigned to the room, so participants
        // registered below exist only inside the returned snapshot.
        var runtime = room.RankedRuntime ?? new UdpRankedRuntime
        {
            Mode = RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name)
        };
        // Any present player missing from the runtime is registered first, keyed by UserId or by
        // "actor-N" when UserId is null.
        foreach (var player in room.Players.Values)
        {
            var playerId = player.UserId ?? $"actor-{player.ActorNumber}";
            if (!runtime.Participants.TryGetValue(playerId, out var participant))
            {
                participant = new UdpRankedParticipantRuntime
                {
                    PlayerId = playerId,
                    ActorNumber = player.ActorNumber,
                    MatchTeam = GetUdpActorByte(player, "match_team", byte.MaxValue),
                    CurrentTeam = GetUdpActorByte(player, "team", 0)
                };
                runtime.Participants[playerId] = participant;
            }
        }
        
        var players = new List<UdpRankedPlayerSnapshot>();
        // Ordering by ActorNumber gives the Players list a stable order from one snapshot to the
        // next.
        foreach (var participant in runtime.Participants.Values.OrderBy(x => x.ActorNumber))
        {
            // Matching is by UserId with ordinal comparison, so a participant keyed as "actor-N"
            // never finds a session and is reported as inactive.
            var session = room.Players.Values.FirstOrDefault(x => string.Equals(x.UserId, participant.PlayerId, StringComparison.Ordinal));
            if (session != null)
            {
                participant.ActorNumber = session.ActorNumber;
                // An entry in room.RankedMatchTeams takes precedence over the match team the
                // participant already holds.
                participant.MatchTeam = room.RankedMatchTeams.TryGetValue(participant.PlayerId, out var matchTeam) ? matchTeam : participant.MatchTeam;
                participant.CurrentTeam = ResolveCurrentTeamForMatchTeamLocked(room, participant.MatchTeam);
                RefreshParticipantCombatStatsLocked(participant, session);
                var stats = ReadActorMatchStats(session);
                // Math.Max means a lower value read later from the session never reduces a cached
                // count.
                participant.CachedKills = Math.Max(participant.CachedKills, stats.Kills);
                participant.CachedDeaths = Math.Max(participant.CachedDeaths, stats.Deaths);
                participant.CachedAssists = Math.Max(participant.CachedAssists, stats.Assists);
                participant.CachedScore = Math.Max(participant.CachedScore, stats.Score);
            }
            // Participants without a session still get their side recomputed when their match team
            // is 0 or 1; an unassigned match team keeps the previous side.
            if (participant.MatchTeam <= 1)
                participant.CurrentTeam = ResolveCurrentTeamForMatchTeamLocked(room, participant.MatchTeam);
            // Adds the disconnect that is still in progress, for example 30 stored seconds plus a
            // disconnect 12 seconds ago gives 42; Math.Max stops a future timestamp from
            // subtracting.
            var totalDisconnectedSeconds = participant.TotalDisconnectedSeconds;
            if (participant.DisconnectedUtc is { } disconnected)
                totalDisconnectedSeconds += Math.Max(0, (DateTime.UtcNow - disconnected).TotalSeconds);
            // Session properties are cloned under the session lock, then user id, team and
            // match_team are overwritten so the snapshot carries the resolved values.
            var actorProperties = new Hashtable();
            if (session != null)
            {
                lock (session.SyncRoot)
                {
                    foreach (DictionaryEntry entry in session.CustomActorProperties)
                        actorProperties[entry.Key] = CloneWireValue(entry.Value);
                }
            }
            actorProperties[ActorProperties.UserId] = participant.PlayerId;
            actorProperties["team"] = participant.CurrentTeam;
            actorProperties["match_team"] = participant.MatchTeam;
            players.Add(new UdpRankedPlayerSnapshot
            {
                PlayerId = participant.PlayerId,
                ActorNumber = participant.ActorNumber,
                MatchTeam = participant.MatchTeam,
                CurrentTeam = participant.CurrentTeam,
                IsInactive = session == null || session.IsInactive,
                Kicked = participant.Kicked,
                Abandoned = participant.Kicked || participant.TerminalExit || participant.Abandoned,
                DisconnectCount = participant.DisconnectCount,
                RejoinCount = participant.RejoinCount,
                TotalDisconnectedSeconds = totalDisconnectedSeconds,
                Kills = participant.CachedKills,
                Deaths = participant.CachedDeaths,
                Assists = participant.CachedAssists,
                Score = participant.CachedScore,
                Mvp = participant.CachedMvp,
                Damage = participant.CachedDamage,
                ActorProperties = actorProperties
            });
        }
        // Match-team scores are refreshed from the physical side scores only while no side swap is
        // pending.
        EnsureScoreOwnershipInitializedLocked(room);
        if (!runtime.ScoreSideSwapPending)
            SynchronizeMatchTeamScoresFromPhysicalLocked(room, null);
        var masterScoreTeam0 = runtime.MatchTeam0Score;
        var masterScoreTeam1 = runtime.MatchTeam1Score;
        // RankedDuel scores are clamped to 0..8, and the clamped values are written back to the
        // runtime.
        if (runtime.Mode == RankedModeKind.RankedDuel)
        {
            masterScoreTeam0 = Math.Clamp(masterScoreTeam0, 0, 8);
            masterScoreTeam1 = Math.Clamp(masterScoreTeam1, 0, 8);
            runtime.MatchTeam0Score = masterScoreTeam0;
            runtime.MatchTeam1Score = masterScoreTeam1;
        }
        // The TR score is the score of whichever match team currently holds TR; if neither 0 nor 1
        // holds it, the room's "TrScore" property is read instead, and ctScore follows the same
        // rule.
        var trScore = runtime.CurrentTrMatchTeam == 0
            ? masterScoreTeam0
            : runtime.CurrentTrMatchTeam == 1
                ? masterScoreTeam1
                : GetUdpRoomInt(room, "TrScore");
        var ctScore = runtime.CurrentCtMatchTeam == 0
            ? masterScoreTeam0
            : runtime.CurrentCtMatchTeam == 1
                ? masterScoreTeam1
                : GetUdpRoomInt(room, "CtScore");
        byte winningMatchTeam;
        bool isDraw;
        byte winningTeam;
        // With an override, the side given decides and is mapped back to a match team. Otherwise
        // the match-team scores decide: 9 to 7 makes match team 0 the winner with its current side
        // as winningTeam, and equal scores give a draw with side 0 and match team byte.MaxValue.
        if (winningTeamOverride is { } explicitWinningTeam)
        {
            winningTeam = explicitWinningTeam;
            isDraw = winningTeam == 0;
            winningMatchTeam = isDraw ? byte.MaxValue : ResolveMatchTeamForCurrentTeamLocked(room, winningTeam);
        }
        else if (masterScoreTeam0 == masterScoreTeam1)
        {
            isDraw = true;
            winningMatchTeam = byte.MaxValue;
            winningTeam = 0;
        }
        else
        {
            isDraw = false;
            winningMatchTeam = masterScoreTeam0 > masterScoreTeam1
                ? (byte)0
                : (byte)1;
            winningTeam = ResolveCurrentTeamForMatchTeamLocked(room, winningMatchTeam);
        }
        return new UdpRankedMatchSnapshot
        {
            MatchId = Convert.ToString(room.CustomProperties["ranked_match_id"]) ?? room.Name,
            RoomId = room.Name,
            Mode = runtime.Mode,
            Map = Convert.ToString(room.CustomProperties["C1"]) ?? string.Empty,
            Region = Convert.ToString(room.CustomProperties["region"]) ?? string.Empty,
            StartedUtc = runtime.StartedUtc ?? room.CreatedUtc,
            FinishedUtc = DateTime.UtcNow,
            CtScore = ctScore,
            TrScore = trScore,
            MatchTeam0Score = masterScoreTeam0,
            MatchTeam1Score = masterScoreTeam1,
            WinningTeam = winningTeam,
            WinningMatchTeam = winningMatchTeam,
            IsDraw = isDraw,
            IsGiveUp = isGiveUp,
            FinishReason = finishReason,
            Players = players,
            Events = runtime.Events.ToArray(),
            MasterHistory = runtime.MasterHistory.ToArray()
        };
    }

    private int MergeMissingNativeFinalStatisticsLocked(UdpGameRoom room, int senderActor, Hashtable accepted)
    {
        return 0;
    }

    /// <summary>
    /// Builds a table keyed by actor number from the snapshot's players, skipping actor numbers of
    /// zero or less. Each value is a cloned copy of the player's properties with the user id
    /// restamped, and a repeated actor number keeps the later player.
    /// </summary>
    private Hashtable BuildRankedFinalPlayersExact(UdpGameRoom room, UdpRankedMatchSnapshot snapshot)
    {
        var result = new Hashtable();
        lock (room.SyncRoot)
        {
            foreach (var participant in snapshot.Players.Where(x => x.ActorNumber > 0))
            {
                var properties = new Hashtable();
                foreach (DictionaryEntry entry in participant.ActorProperties)
                    properties[entry.Key] = CloneWireValue(entry.Value);
                properties[ActorProperties.UserId] = participant.PlayerId;
                result[participant.ActorNumber] = properties;
            }
        }
        return result;
    }

    /// <summary>
    /// Builds an outcome that changes nothing. Each player's current stats appear as both old and
    /// new MMR and rank, with a delta of 0, no win flags, and Kick taking priority over Abandon in
    /// the flags. The outcome reports Success but Persisted false, and its id is "fallback-" plus
    /// 32 hex digits.
    /// </summary>
    private RankedFinalizeOutcome BuildFallbackOutcome(UdpGameRoom room, UdpRankedMatchSnapshot snapshot, string error)
    {
        var results = new Dictionary<string, RankedPlayerResult>(StringComparer.Ordinal);
        lock (room.SyncRoot)
        {
            foreach (var player in snapshot.Players)
            {
                // A missing runtime or an unknown player falls back to RankedStats.Default.
                var stats = room.RankedRuntime?.Participants.TryGetValue(player.PlayerId, out var participant) == true
                    ? participant.Stats
                    : RankedStats.Default;
                results[player.PlayerId] = new RankedPlayerResult(
                    stats.Mmr,
                    stats.Rank,
                    stats.PlayedMatches,
                    stats.WonMatches,
                    stats.CalibrationMatchCount,
                    stats.CalibrationWonMatches,
                    stats.Mmr,
                    stats.Rank,
                    0,
                    stats.BestRank,
                    false,
                    false,
                    snapshot.IsDraw,
                    player.Abandoned,
                    player.Kicked,
                    player.Kicked ? RankedStatisticsFlags.Kick : player.Abandoned ? RankedStatisticsFlags.Abandon : 0,
                    Math.Max(0, _server.RankedStore.GetRules(snapshot.Mode).CalibrationMatches - stats.CalibrationMatchCount),
                    0,
                    0,
                    0);
            }
        }

        return new RankedFinalizeOutcome
        {
            Success = true,
            Persisted = false,
            Error = error,
            FinalizationId = "fallback-" + Guid.NewGuid().ToString("N"),
            Results = results
        };
    }

    /// <summary>
    /// Builds the rank assignment table for one player, splitting the snapshot's players into own
    /// team and enemies by MatchTeam. Players with no entry in allResults are left out of the sums,
    /// rank arrays and team sizes.
    /// </summary>
    private static Hashtable BuildRankAssignmentResult(
        RankedPlayerResult result,
        UdpRankedMatchSnapshot snapshot,
        IReadOnlyDictionary<string, RankedPlayerResult> allResults,
        UdpRankedPlayerSnapshot currentPlayer)
    {
        // The floor of 1 keeps the per-round arrays non-empty and the fraction below finite when
        // no rounds were scored.
        var roundCount = Math.Max(1, snapshot.CtScore + snapshot.TrScore);
        var selfTeamResults = snapshot.Players
            .Where(x => x.MatchTeam == currentPlayer.MatchTeam)
            .Select(x => allResults.TryGetValue(x.PlayerId, out var item) ? item : null)
            .Where(x => x is not null)
            .Cast<RankedPlayerResult>()
            .ToArray();
        // Every player whose match team differs counts as an enemy, including ones with an
        // unassigned match team.
        var enemyResults = snapshot.Players
            .Where(x => x.MatchTeam != currentPlayer.MatchTeam)
            .Select(x => allResults.TryGetValue(x.PlayerId, out var item) ? item : null)
            .Where(x => x is not null)
            .Cast<RankedPlayerResult>()
            .ToArray();
        var playerTeamSumMmr = selfTeamResults.Sum(x => x.OldMmr);
        var enemyTeamSumMmr = enemyResults.Sum(x => x.OldMmr);
        var playerTeamRanks = selfTeamResults.Select(x => x.OldRank).ToArray();
        var enemyTeamRanks = enemyResults.Select(x => x.OldRank).ToArray();
        // MMR is spread linearly over the rounds, so OldMmr 1000 with delta 30 over 3 rounds gives
        // 1010, 1020, 1030, and the last entry always equals OldMmr plus the delta.
        var mmrPerRound = new float[roundCount];
        for (var i = 0; i < roundCount; i++)
        {
            var roundFraction = (i + 1d) / roundCount;
            mmrPerRound[i] = (float)(result.OldMmr + (result.MmrDelta * roundFraction));
        }
        // Team sizes repeat unchanged for every round, with a floor of 1 per round.
        var playersPerRound = Enumerable.Repeat(Math.Max(1, selfTeamResults.Length), roundCount).ToArray();
        var enemiesPerRound = Enumerable.Repeat(Math.Max(1, enemyResults.Length), roundCount).ToArray();

        return new Hashtable
        {
            ["IsSuccessful"] = true,
            ["RankNew"] = result.NewRank,
            ["RankOld"] = result.OldRank,
            ["CalibrationMatchCount"] = result.CalibrationMatchesLeft,
            ["CalibrationMatchesPlayed"] = result.CalibrationMatchCount,
            ["Mmr"] = result.NewMmr,
            ["DeltaMmr"] = result.MmrDelta,
            ["MmrPerRound"] = mmrPerRound,
            ["PlayersPerRound"] = playersPerRound,
            ["EnemiesPerRound"] = enemiesPerRound,
            ["PlayerTeamSumMmr"] = playerTeamSumMmr,
            ["EnemyTeamSumMmr"] = enemyTeamSumMmr,
            ["PlayerTeamRanks"] = playerTeamRanks,
            ["EnemyTeamRanks"] = enemyTeamRanks
        };
    }

    /// <summary>
    /// Builds the match-result table for one player, including the MMR breakdown and a calibration
    /// status.
    /// </summary>
    private static Hashtable BuildRankedPlayerMatchResult(RankedPlayerResult result, UdpRankedPlayerSnapshot currentPlayer)
    {
        // Required calibration matches are matches played plus matches left, with a floor of 1.
        var requiredMatches = Math.Max(1, result.CalibrationMatchCount + result.CalibrationMatchesLeft);
        // Status is 0 while calibration matches remain. It becomes 1 once they are done and total
        // played does not exceed the requirement, and 2 after that. With 10 required, 10 played
        // gives 1 and 11 gives 2.
        var calibrationStatus = result.CalibrationMatchCount < requiredMatches
            ? 0
            : result.PlayedMatches <= requiredMatches
                ? 1
                : 2;
        return new Hashtable
        {
            ["PlayerId"] = currentPlayer.PlayerId,
            ["CalibrationStatus"] = calibrationStatus,
            ["CalibrationMatchesPlayed"] = result.CalibrationMatchCount,
            ["CalibrationMatchesRequired"] = requiredMatches,
            ["Mmr"] = result.OldMmr,
            ["WinLossMmr"] = result.WinLossMmr,
            ["RoundDifferenceMmr"] = result.RoundDifferenceMmr,
            ["PersonalResultMmr"] = result.PersonalResultMmr,
            ["NewMmr"] = result.NewMmr
        };
    }

    /// <summary>
    /// Returns fallback both when the key is absent and when the stored value cannot be converted
    /// to int.
    /// </summary>
    private static int GetUdpActorInt(PhotonUdpPeerSession player, object key, int fallback = 0)
    {
        lock (player.SyncRoot)
        {
            try { return player.CustomActorProperties.ContainsKey(key) ? Convert.ToInt32(player.CustomActorProperties[key]) : fallback; }
            catch { return fallback; }
        }
    }

    /// <summary>
    /// Returns side 1 (TR) or 2 (CT) for a match team. The runtime's side assignment is used first,
    /// once scores are initialized. Otherwise the side most often set by players of that match team
    /// wins, so [1, 1, 2] gives 1. With no such players, match team 0 maps to 1 and anything else
    /// to 2.
    /// </summary>
    private static byte ResolveCurrentTeamForMatchTeamLocked(UdpGameRoom room, byte matchTeam)
    {
        var runtime = room.RankedRuntime;
        if (runtime?.MatchTeamScoresInitialized == true)
        {
            if (runtime.CurrentTrMatchTeam == matchTeam)
                return 1;
            if (runtime.CurrentCtMatchTeam == matchTeam)
                return 2;
        }

        var explicitTeams = room.Players.Values
            .Where(x => GetUdpActorByte(x, "match_team", byte.MaxValue) == matchTeam)
            .Select(x => GetUdpActorByte(x, "team", 0))
            .Where(x => x is 1 or 2)
            .ToArray();
        if (explicitTeams.Length > 0)
            return explicitTeams.GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key;

        return (byte)(matchTeam == 0
            ? 1
            : 2);
    }

    /// <summary>
    /// Copies accepted team and match_team values onto the ranked participant for an actor, then
    /// refreshes its combat stats from the live session.
    /// </summary>
    private static void SynchronizeUdpRankedParticipantFromActorPropertiesLocked(UdpGameRoom room, int actorNumber, IDictionary accepted)
    {
        var runtime = room.RankedRuntime;
        if (runtime is null)
            return;
        var participant = runtime.Participants.Values.FirstOrDefault(x => x.ActorNumber == actorNumber);
        // A session with a non-blank UserId but no participant yet is registered before the
        // update.
        if (participant is null && room.Players.TryGetValue(actorNumber, out var existingSession) && !string.IsNullOrWhiteSpace(existingSession.UserId))
            participant = RegisterParticipantFromExistingSessionLocked(room, existingSession);
        if (participant is null)
            return;

        if (accepted.Contains("team") && accepted["team"] is not null)
        {
            // Values that do not convert to a byte are ignored and the previous team is kept.
            try { participant.CurrentTeam = Convert.ToByte(accepted["team"]); }
            catch { }
        }
        if (accepted.Contains("match_team") && accepted["match_team"] is not null)
        {
            try { participant.MatchTeam = Convert.ToByte(accepted["match_team"]); }
            catch { }
        }
        if (room.Players.TryGetValue(actorNumber, out var session))
            RefreshParticipantCombatStatsLocked(participant, session);
    }

    /// <summary>
    /// Requires room.RankedRuntime to be non-null. It returns an existing participant untouched and
    /// records a PlayerObserved event only when it creates a new one.
    /// </summary>
    private static UdpRankedParticipantRuntime RegisterParticipantFromExistingSessionLocked(UdpGameRoom room, PhotonUdpPeerSession session)
    {
        var runtime = room.RankedRuntime!;
        var playerId = session.UserId ?? $"actor-{session.ActorNumber}";
        if (!runtime.Participants.TryGetValue(playerId, out var participant))
        {
            participant = new UdpRankedParticipantRuntime
            {
                PlayerId = playerId,
                ActorNumber = session.ActorNumber,
                MatchTeam = room.RankedMatchTeams.TryGetValue(playerId, out var matchTeam) ? matchTeam : GetUdpActorByte(session, "match_team", byte.MaxValue),
                CurrentTeam = ResolveCurrentTeamForMatchTeamLocked(room, room.RankedMatchTeams.TryGetValue(playerId, out var currentMatchTeam) ? currentMatchTeam : GetUdpActorByte(session, "match_team", byte.MaxValue)),
                JoinedUtc = DateTime.UtcNow
            };
            runtime.Participants[playerId] = participant;
            runtime.AddEvent("PlayerObserved", playerId, $"actor={session.ActorNumber}");
        }

        return participant;
    }

    /// <summary>
    /// Only string keys can be protected; any other key type returns false.
    /// </summary>
    private static bool IsProtectedRankedActorProperty(object key) => key is string text && text switch
    {
        "target_mmr" => true,
        "match_team" => true,
        "mmr" => true,
        "current_rank" => true,
        "rank_assigment_result_prop" => true,
        "result_rank" => true,
        "disconnect_cause" => true,
        "conf_particip" => true,
        _ => false
    };

    /// <summary>
    /// Handles vote events only when content is a dictionary, the room has a ranked runtime and the
    /// sender has a UserId.
    /// </summary>
    private async Task HandleUdpVoteEventAsync(
        UdpGameRoom room,
        PhotonUdpPeerSession sender,
        byte eventCode,
        object content,
        byte channelId,
        CancellationToken token)
    {
        if (content is not IDictionary data || room.RankedRuntime is null || string.IsNullOrWhiteSpace(sender.UserId))
            return;

        // Event 100 starts a vote. Only kick, give-up and pause types pass, and each request gets
        // a fresh sequence number from the shared counter.
        if (eventCode == 100)
        {
            var voteType = GetMapByteValue(data, (byte)0, 0);
            var voteTopic = GetMapStringValue(data, (byte)1);
            if (voteType is not (VoteTypeKick or VoteTypeGiveUp or VoteTypePause))
                return;

            var request = new Hashtable
            {
                [(byte)1] = voteType,
                [(byte)2] = true,
                [(byte)3] = voteTopic,
                [(byte)4] = Interlocked.Increment(ref _nextVoteRequestSequence)
            };
            await HandleRankedVoteAsync(room, request, sender, channelId, token);
            return;
        }
        // Event 101 answers a vote. It is forwarded only if the sender's match team has an open
        // vote with the same voting id, and it is then sent with VoteTypeNone and an empty topic.
        if (eventCode == 101)
        {
            var acceptedVote = GetMapBoolValue(data, (byte)0, false);
            var votingId = GetMapIntValue(data, (byte)1, 0);
            bool senderOwnsCurrentVote;
            lock (room.SyncRoot)
            {
                if (!room.RankedRuntime.Participants.TryGetValue(sender.UserId, out var participant))
                    participant = RegisterUdpRankedParticipantLocked(room, sender, false);
                // Votes are keyed by match team, so a sender with an unassigned match team above 1
                // can never answer.
                senderOwnsCurrentVote = participant.MatchTeam <= 1
                    && room.RankedRuntime.Votes.TryGetValue(participant.MatchTeam, out var senderVote)
                    && senderVote.Result == VoteResultNotStated
                    && senderVote.VotingId == votingId;
            }
            if (!senderOwnsCurrentVote)
                return;

            var answerRequest = new Hashtable
            {
                [(byte)1] = VoteTypeNone,
                [(byte)2] = acceptedVote,
                [(byte)3] = string.Empty,
                [(byte)4] = Interlocked.Increment(ref _nextVoteRequestSequence)
            };
            await HandleRankedVoteAsync(room, answerRequest, sender, channelId, token);
        }
    }

    /// <summary>
    /// Voting is allowed only during round states. It is refused on the half-time round, so
    /// round_count 30 blocks Round 15, and it is refused while a team swap cycle runs. A missing or
    /// zero round_count skips the half-time check.
    /// </summary>
    private static bool CanStartUdpVotingLocked(UdpGameRoom room, out string reason)
    {
        var state = GetUdpRoomState(room);
        if (state is not (RankedStateRules.RoundStarting or RankedStateRules.RoundRunning or RankedStateRules.BombPlanted or RankedStateRules.RoundEnding))
        {
            reason = $"state-{state}";
            return false;
        }

        var totalRounds = GetUdpRoomInt(room, "round_count");
        var currentRound = GetUdpRoomInt(room, "Round");
        if (totalRounds > 0 && currentRound == totalRounds / 2)
        {
            reason = $"half-time-round-{currentRound}";
            return false;
        }

        if (room.RankedRuntime?.TeamSwapCycleActive == true)
        {
            reason = "team-swap-active";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Marks every open vote as stopped and executed under the room lock and logs each stop. Votes
    /// that already have a result are left as they are. The patches are broadcast on channel 0 only
    /// after the lock is released.
    /// </summary>
    private async Task StopUdpVotesAsync(UdpGameRoom room, string reason, CancellationToken token)
    {
        var patches = new List<Hashtable>();
        lock (room.SyncRoot)
        {
            var runtime = room.RankedRuntime;
            if (runtime is null) return;
            foreach (var vote in runtime.Votes.Values)
            {
                if (vote.Result != VoteResultNotStated) continue;
                vote.Result = VoteResultStopped;
                vote.FinishedUtc = DateTime.UtcNow;
                vote.ActionExecuted = true;
                runtime.AddEvent("VoteStopped", vote.InitPlayer, $"type={vote.Type};reason={reason}");
                patches.Add(BuildUdpVotePatchLocked(room, vote));
            }
        }
        foreach (var patch in patches)
            await BroadcastUdpRoomPropertiesAsync(room, 0, patch, token);
    }

    /// <summary>
    /// Republishes a running vote in the background, 300 ms and then a further 600 ms after
    /// scheduling, which is 900 ms in total.
    /// </summary>
    private void ScheduleUdpVoteRunningRepublish(UdpGameRoom room, byte matchTeam, int votingId, byte channelId)
    {
        _ = Task.Run(async () =>
        {
            var delays = new[] { 300, 600 };
            for (var i = 0; i < delays.Length; i++)
            {
                try
                {
                    await Task.Delay(delays[i]);
                }
                catch
                {
                    break;
                }

                Hashtable? patch = null;
                lock (room.SyncRoot)
                {
                    // The loop ends once the room is being deleted, the runtime is gone, or the
                    // vote was replaced or got a result.
                    if (room.IsDeleting || room.RankedRuntime is null)
                        break;
                    if (!room.RankedRuntime.Votes.TryGetValue(matchTeam, out var vote) || vote.VotingId != votingId || vote.Result != VoteResultNotStated)
                        break;
                    patch = BuildUdpVotePatchLocked(room, vote);
                    room.RankedRuntime.AddEvent("VoteRunningRepublish", vote.InitPlayer, $"id={votingId};republish={i + 1}");
                }

                // Broadcasts outside the lock with no cancellation token, so a republish already
                // started still completes.
                await BroadcastUdpRoomPropertiesAsync(room, channelId, patch, CancellationToken.None);
            }
        }, CancellationToken.None);
    }
}
