/*
 * Holds the data shapes and rule tables for ranked rooms. `RankedRuntimeOptions` supplies tunable
 * defaults, and `RankedModeRules` maps a mode to its stat key names, rank thresholds and seat
 * counts, picking the mode from a mode string or room-name prefix. `UdpRankedRuntime` and
 * `UdpRankedParticipantRuntime` are mutable per-match and per-player state. The snapshot and
 * outcome classes are init-only copies for handoff, persistence and finalization.
 * `RankedHandoffSnapshot` decides whether a player may join. `RankedStateRules` checks which
 * client stage changes are allowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace SwissRealtimeServer.Core;

/// <summary>
/// Mutable per-room lifecycle flags and timestamps; the nullable times have no default and stay
/// null until a caller sets them.
/// </summary>
internal sealed class RankedRoomState
{
    public DateTime ConfirmationDeadlineUtc { get; set; }
    public DateTime? StartedUtc { get; set; }
    public bool MatchApproved { get; set; }
    public bool Cancelled { get; set; }
    public DateTime? TrForfeitSinceUtc { get; set; }
    public DateTime? CtForfeitSinceUtc { get; set; }
    public DateTime? PreApprovalMissingSinceUtc { get; set; }
}

/// <summary>
/// Tunable settings with built-in defaults; the suffix gives the unit, so PlayerTtlMs 120000 is two
/// minutes and EmptyRoomTtlMs 600000 is ten minutes, while ConfirmationSeconds 20 is already in
/// seconds.
/// </summary>
internal sealed class RankedRuntimeOptions
{
    public int RequiredPlayers { get; set; } = 10;
    public int RequiredPlayers5v5 { get; set; } = 10;
    public int RequiredPlayers2v2 { get; set; } = 4;
    public int Capacity5v5 { get; set; } = 10;
    public int Capacity2v2 { get; set; } = 4;
    public int ConfirmationSeconds { get; set; } = 20;
    public int PlayerTtlMs { get; set; } = 120000;
    public int InitialConnectGraceMs { get; set; } = 30000;
    public int WarmupReconnectGraceMs { get; set; } = 90000;
    public int ActiveReconnectGraceMs { get; set; } = 90000;
    public int TeamForfeitGraceMs { get; set; } = 90000;
    public int AllPlayersMissingGraceMs { get; set; } = 90000;
    public int WarmupRejoinGraceMs { get; set; } = 90000;
    public int AbandonGraceMs { get; set; } = 90000;
    public int EmptyRoomTtlMs { get; set; } = 600000;
    public int PostMatchRetentionMs { get; set; } = 90000;
    public int CancelledRoomDeleteDelayMs { get; set; } = 10000;
    public bool PenalizeFailedInitialConnect { get; set; } = true;
    public bool PenalizeExplicitLeave { get; set; } = true;
    public bool PenalizeVoteKick { get; set; } = true;
    public int VoteKickMinActiveTeamSize { get; set; } = 3;
    public int VoteCooldownSeconds { get; set; } = 60;
    /// <summary>
    /// Both vote fractions are ratios of 1, not percentages, so 0.60 means sixty percent.
    /// </summary>
    public double GiveUpRequiredFraction { get; set; } = 0.60d;
    public double KickRequiredFraction { get; set; } = 0.67d;
    public int CalibrationK { get; set; } = 50;
    public int NormalK { get; set; } = 25;
    public int MaxMmrDelta { get; set; } = 50;
    public int AbandonMmrPenalty { get; set; } = 25;
    public int VoteDurationSeconds { get; set; } = 20;
    public int VoteResultSeconds { get; set; } = 5;
    public int WinMmr { get; set; } = 25;
    public int LoseMmr { get; set; } = 25;
}

/// <summary>
/// Init-only per-mode rules whose property defaults describe the 5v5 mode; Defaults overrides only
/// the fields that differ for the other modes.
/// </summary>
internal sealed class RankedModeRules
{
    public RankedModeKind Mode { get; init; }
    public string Name { get; init; } = "RankedDefuse";
    public string StatPrefix { get; init; } = "ranked";
    public string CombatPrefix { get; init; } = "rankeddefuse";
    public int CalibrationMatches { get; init; } = 10;
    public int MmrLowerThreshold { get; init; } = 250;
    public int RequiredLevel { get; init; } = 5;
    public double LobbyMaxMmrDifference { get; init; } = 100000d;
    /// <summary>
    /// Ascending MMR thresholds; the index of the highest threshold a player reaches is the rank
    /// that RankByMmr returns.
    /// </summary>
    public int[] RankDistribution { get; init; } = { 250, 300, 400, 500, 600, 700, 800, 900, 1000, 1100, 1200, 1300, 1400, 1500, 1600, 1700, 1800, 1900 };
    /// <summary>
    /// Seats of the mode and where its slots start among the shared legacy ranked_place_N stats:
    /// each slot spans three indices, so 5v5 uses 1..30, 2v2 31..42 and Duel 43..48.
    /// </summary>
    public int MaxPlayers { get; init; } = 10;
    public int StatOffset { get; init; }
    /// <summary>
    /// Builds stat keys by joining the prefix and suffix with an underscore, so a StatPrefix of
    /// "ranked_2v2" gives "ranked_2v2_won_match_count" for WonMatchesKey.
    /// </summary>
    public string Key(string suffix) => StatPrefix + "_" + suffix;
    public string WonMatchesKey => Key("won_match_count");
    public string CalibrationMatchCountKey => Key("calibration_match_count");
    /// <summary>
    /// Walks the thresholds in order, remembering the last index whose value is at most mmr and
    /// stopping at the first larger one. With the default table, mmr 650 passes 250 through 600 and
    /// stops at 700, giving rank 4, and mmr 5000 gives 17. Any mmr below 250 breaks at index 0 and
    /// also yields rank 0, the same as 250 to 299. The result assumes the table is ascending.
    /// </summary>
    public int RankByMmr(int mmr)
    {
        // Without this guard the clamp below would get a maximum of -1, and Math.Clamp throws when
        // the minimum exceeds the maximum.
        if (RankDistribution.Length == 0) return 0;
        var lastEnabled = 0;
        for (var i = 0; i < RankDistribution.Length; i++) { if (mmr < RankDistribution[i]) break; lastEnabled = i; }
        return Math.Clamp(lastEnabled, 0, RankDistribution.Length - 1);
    }

    /// <summary>
    /// Each mode group tests the mode string and the room-name prefixes together, and the groups
    /// run 2v2, then Duel, then Defuse. An earlier group therefore wins on conflicting input: mode
    /// "RankedDuel" with a room name starting "Ranked2v2_" yields Ranked2v2. All comparisons ignore
    /// case.
    /// </summary>
    public static RankedModeKind Detect(string? mode, string? roomName = null)
    {
        // Null becomes empty and surrounding whitespace is trimmed, so " ranked2v2 " still matches
        // and missing values reach the fallback below.
        var m = (mode ?? string.Empty).Trim();
        var n = (roomName ?? string.Empty).Trim();
        if (string.Equals(m, "Ranked2v2", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("Ranked2v2_ranked2v2_", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("Ranked2v2_ranked_", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("Ranked2v2_", StringComparison.OrdinalIgnoreCase))
        {
            return RankedModeKind.Ranked2v2;
        }
        if (string.Equals(m, "RankedDuel", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("RankedDuel_rankedduel_", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("RankedDuel_ranked_", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("RankedDuel_", StringComparison.OrdinalIgnoreCase))
        {
            return RankedModeKind.RankedDuel;
        }
        if (string.Equals(m, "RankedDefuse", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("RankedDefuse_ranked5v5_", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("RankedDefuse_ranked_", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("RankedDefuse_", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("Ranked5v5_", StringComparison.OrdinalIgnoreCase))
        {
            return RankedModeKind.Ranked5v5;
        }
        // Unrecognized or empty input, like an explicit 5v5 match, resolves to Ranked5v5.
        return RankedModeKind.Ranked5v5;
    }

    /// <summary>
    /// The 5v5 branch keeps the property defaults of MaxPlayers 10 and StatOffset 0. Calibration
    /// count, MMR threshold, required level, lobby MMR gap and rank table are not set in any
    /// branch, so every mode shares them.
    /// </summary>
    public static RankedModeRules Defaults(RankedModeKind mode) => mode switch
    {
        RankedModeKind.Ranked2v2 => new RankedModeRules { Mode = mode, Name = "Ranked2v2", StatPrefix = "ranked_2v2", CombatPrefix = "ranked2v2", MaxPlayers = 4, StatOffset = 30 },
        RankedModeKind.RankedDuel => new RankedModeRules { Mode = mode, Name = "RankedDuel", StatPrefix = "ranked_duel", CombatPrefix = "rankedduel", MaxPlayers = 2, StatOffset = 42 },
        _ => new RankedModeRules { Mode = mode, Name = "RankedDefuse", StatPrefix = "ranked", CombatPrefix = "rankeddefuse" }
    };
}

/// <summary>
/// Init-only view of one queued player for handoff; MatchTeam defaults to 255 and Mmr to 500 when
/// not provided.
/// </summary>
internal sealed class RankedHandoffPlayer
{
    public string PlayerId { get; init; } = string.Empty;
    public long QueueGeneration { get; init; }
    public bool Confirmed { get; init; }
    public bool Kicked { get; init; }
    public bool TerminalExit { get; init; }
    public bool PenaltyApplied { get; init; }
    public DateTime? DisconnectedAtUtc { get; init; }
    public byte MatchTeam { get; init; } = 255;
    public int Mmr { get; init; } = 500;
}

/// <summary>
/// Init-only copy of a match roster used to decide joins; Players defaults to an empty ordinal
/// dictionary.
/// </summary>
internal sealed class RankedHandoffSnapshot
{
    public bool Found { get; init; }
    public string MatchId { get; init; } = string.Empty;
    public string RoomId { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public int RequiredPlayers { get; init; }
    public string Status { get; init; } = string.Empty;
    public string RosterHash { get; init; } = string.Empty;
    public bool Finalized { get; init; }
    public IReadOnlyDictionary<string, RankedHandoffPlayer> Players { get; init; } = new Dictionary<string, RankedHandoffPlayer>(StringComparer.Ordinal);
    /// <summary>
    /// Joinable only when every condition holds: found, not finalized, a positive required count, a
    /// roster of exactly that size, every player confirmed, and a status of Ready, Running or
    /// Disconnected in any letter case. For example, RequiredPlayers 4 with three entries is not
    /// joinable even if all three are confirmed.
    /// </summary>
    public bool IsJoinable => Found && !Finalized && RequiredPlayers > 0 && Players.Count == RequiredPlayers && Players.Values.All(x => x.Confirmed) && (string.Equals(Status, "Ready", StringComparison.OrdinalIgnoreCase) || string.Equals(Status, "Running", StringComparison.OrdinalIgnoreCase) || string.Equals(Status, "Disconnected", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Checks the whole match first, then the player's own entry; a blank id or an id missing from
    /// the roster is refused.
    /// </summary>
    public bool CanPlayerJoin(string playerId)
    {
        if (!IsJoinable || string.IsNullOrWhiteSpace(playerId) || !Players.TryGetValue(playerId, out var p)) return false;
        // A kick or an applied penalty blocks joining regardless of exit state.
        if (p.Kicked || p.PenaltyApplied) return false;
        if (!p.TerminalExit) return true;
        // A terminal exit still allows joining if the recorded disconnect is at most 105 seconds
        // old. A player who disconnected 100 seconds ago may join, one who left 110 seconds ago
        // may not, and one with no disconnect time is refused.
        return p.DisconnectedAtUtc.HasValue && p.DisconnectedAtUtc.Value >= DateTime.UtcNow.AddSeconds(-(105d));
    }
}

/// <summary>
/// Mutable state for one running ranked match, covering timing, gate epochs, team mapping, scores,
/// votes, post-match handling and an event log. Only CreatedUtc is fixed, at construction time.
/// </summary>
internal sealed class UdpRankedRuntime
{
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;
    public RankedModeKind Mode { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? RosterReadyUtc { get; set; }
    public bool RosterEverReady { get; set; }
    public DateTime? StartApprovedUtc { get; set; }
    public DateTime LastStateChangeUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedUtc { get; set; }
    /// <summary>
    /// Starts at DateTime.MinValue, earlier than any real timestamp.
    /// </summary>
    public DateTime LastHeartbeatPersistUtc { get; set; } = DateTime.MinValue;
    public bool RunningMarked { get; set; }
    public bool FinalizationScheduled { get; set; }
    public bool FinalizationInProgress { get; set; }
    public bool FinalizationCompleted { get; set; }
    public string FinalizationId { get; set; } = string.Empty;
    public bool TeamSwapRouteSent { get; set; }
    public int StartGateEpoch { get; set; }
    public int TeamSwapGateEpoch { get; set; }
    public int EndGateEpoch { get; set; }
    public int MasterEpoch { get; set; }
    public bool TeamSwapCycleActive { get; set; }
    public int TeamSwapCycleId { get; set; }
    /// <summary>
    /// Both cycle markers start at -1, which differs from TeamSwapCycleId's initial value of 0.
    /// </summary>
    public int LastScoreRemapCycleId { get; set; } = -1;
    public int LastPhysicalTeamSwapCycleId { get; set; } = -1;
    public int LastObservedState { get; set; }
    /// <summary>
    /// Team bytes default to 255 until a caller assigns a match team.
    /// </summary>
    public byte InitialTrMatchTeam { get; set; } = 255;
    public byte InitialCtMatchTeam { get; set; } = 255;
    public byte CurrentTrMatchTeam { get; set; } = 255;
    public byte CurrentCtMatchTeam { get; set; } = 255;
    public DateTime? MatchTeam0MissingSinceUtc { get; set; }
    public DateTime? MatchTeam1MissingSinceUtc { get; set; }
    public DateTime? AllPlayersMissingSinceUtc { get; set; }
    public bool MatchTeamScoresInitialized { get; set; }
    public int MatchTeam0Score { get; set; }
    public int MatchTeam1Score { get; set; }
    public bool SidesSwapped { get; set; }
    public bool ScoreSideSwapPending { get; set; }
    public int ScoreSideSwapPendingCycle { get; set; } = -1;
    public DateTime? PendingScoreRemapUtc { get; set; }
    public bool LiveCombatStatsResetDone { get; set; }
    public bool DuelScoreLimitRouteSent { get; set; }
    public DateTime? PostMatchStartedUtc { get; set; }
    public DateTime? PostMatchKeepUntilUtc { get; set; }
    public int LastPostMatchState { get; set; }
    public string PendingFinishReason { get; set; } = string.Empty;
    public bool PendingGiveUp { get; set; }
    public byte PendingWinningTeam { get; set; }
    public bool PostMatch202GuardScheduled { get; set; }
    /// <summary>
    /// Keyed by player id with ordinal, case-sensitive comparison.
    /// </summary>
    public Dictionary<string, UdpRankedParticipantRuntime> Participants { get; } = new(StringComparer.Ordinal);
    public List<RankedRuntimeEvent> Events { get; } = new();
    public List<RankedMasterTransition> MasterHistory { get; } = new();
    /// <summary>
    /// At most one VoteRuntime per byte key, since a dictionary holds one value per key.
    /// </summary>
    public Dictionary<byte, VoteRuntime> Votes { get; } = new();
    /// <summary>
    /// Stamps each event with the current UTC time and keeps only the newest 512. Adding a 513th
    /// removes the first one from the front, so the log stays in arrival order.
    /// </summary>
    public void AddEvent(string type, string playerId = "", string data = "")
    {
        Events.Add(new RankedRuntimeEvent { Type = type, PlayerId = playerId, Data = data, AtUtc = DateTime.UtcNow });
        if (Events.Count > 512) Events.RemoveRange(0, Events.Count - 512);
    }
}

/// <summary>
/// Mutable per-player match state. It holds connection counters, exit and penalty flags, and paired
/// Cached and Baseline values for each combat stat.
/// </summary>
internal sealed class UdpRankedParticipantRuntime
{
    public string PlayerId { get; init; } = string.Empty;
    public int ActorNumber { get; set; }
    public byte CurrentTeam { get; set; }
    public byte MatchTeam { get; set; } = 255;
    public RankedStats Stats { get; set; } = RankedStats.Default;
    public bool StatsLoaded { get; set; }
    public DateTime JoinedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? DisconnectedUtc { get; set; }
    public int DisconnectCount { get; set; }
    public int RejoinCount { get; set; }
    public double TotalDisconnectedSeconds { get; set; }
    public bool Kicked { get; set; }
    public bool TerminalExit { get; set; }
    public string ExitReason { get; set; } = string.Empty;
    public bool Abandoned { get; set; }
    public bool AbandonPending { get; set; }
    public DateTime? AbandonPendingUtc { get; set; }
    public DateTime? ReconnectDeadlineUtc { get; set; }
    /// <summary>
    /// Starts at -1 and DateTime.MinValue before the player starts any vote.
    /// </summary>
    public int LastVoteRequestNumber { get; set; } = -1;
    public DateTime LastVoteStartedUtc { get; set; } = DateTime.MinValue;
    public bool PenaltyApplying { get; set; }
    public bool PenaltyApplied { get; set; }
    public int BanSeconds { get; set; }
    public int CachedKills { get; set; }
    public int CachedDeaths { get; set; }
    public int CachedAssists { get; set; }
    public int CachedScore { get; set; }
    public int CachedMvp { get; set; }
    public int CachedDamage { get; set; }
    public bool CombatBaselineCaptured { get; set; }
    public int KillsBaseline { get; set; }
    public int DeathsBaseline { get; set; }
    public int AssistsBaseline { get; set; }
    public int ScoreBaseline { get; set; }
    public int MvpBaseline { get; set; }
    public int DamageBaseline { get; set; }
}

/// <summary>
/// Init-only log entry; ToBson writes it with camelCase field names.
/// </summary>
internal sealed class RankedRuntimeEvent
{
    public DateTime AtUtc { get; init; }
    public string Type { get; init; } = string.Empty;
    public string PlayerId { get; init; } = string.Empty;
    public string Data { get; init; } = string.Empty;
    /// <summary>
    /// AtUtc is written as a BSON date, which keeps only millisecond precision.
    /// </summary>
    public BsonDocument ToBson() => new BsonDocument { ["at"] = AtUtc, ["type"] = Type, ["playerId"] = PlayerId, ["data"] = Data };
}

/// <summary>
/// Records one change of the actor number with a reason, serialized the same way as events.
/// </summary>
internal sealed class RankedMasterTransition
{
    public DateTime AtUtc { get; init; }
    public int OldActor { get; init; }
    public int NewActor { get; init; }
    public string Reason { get; init; } = string.Empty;
    public BsonDocument ToBson() => new BsonDocument { ["at"] = AtUtc, ["oldActor"] = OldActor, ["newActor"] = NewActor, ["reason"] = Reason };
}

/// <summary>
/// Init-only per-player copy taken for a match snapshot; ActorProperties is a non-generic Hashtable
/// that starts empty.
/// </summary>
internal sealed class UdpRankedPlayerSnapshot
{
    public string PlayerId { get; init; } = string.Empty;
    public int ActorNumber { get; init; }
    public byte MatchTeam { get; init; }
    public byte CurrentTeam { get; init; }
    public bool IsInactive { get; init; }
    public bool Kicked { get; init; }
    public bool Abandoned { get; init; }
    public int DisconnectCount { get; init; }
    public int RejoinCount { get; init; }
    public double TotalDisconnectedSeconds { get; init; }
    public int Kills { get; init; }
    public int Deaths { get; init; }
    public int Assists { get; init; }
    public int Score { get; init; }
    public int Mvp { get; init; }
    public int Damage { get; init; }
    public Hashtable ActorProperties { get; init; } = new();
}

/// <summary>
/// Init-only summary of a finished match. The list properties default to empty arrays rather than
/// null.
/// </summary>
internal sealed class UdpRankedMatchSnapshot
{
    public RankedModeKind Mode { get; init; }
    public string MatchId { get; init; } = string.Empty;
    public string RoomId { get; init; } = string.Empty;
    public string Map { get; init; } = string.Empty;
    public string Region { get; init; } = string.Empty;
    public DateTime StartedUtc { get; init; }
    public DateTime FinishedUtc { get; init; }
    public int CtScore { get; init; }
    public int TrScore { get; init; }
    public int MatchTeam0Score { get; init; }
    public int MatchTeam1Score { get; init; }
    public byte WinningTeam { get; init; }
    /// <summary>
    /// Unlike WinningTeam, which defaults to 0, WinningMatchTeam defaults to 255.
    /// </summary>
    public byte WinningMatchTeam { get; init; } = 255;
    public bool IsDraw { get; init; }
    public bool IsGiveUp { get; init; }
    public string FinishReason { get; init; } = string.Empty;
    public IReadOnlyList<UdpRankedPlayerSnapshot> Players { get; init; } = Array.Empty<UdpRankedPlayerSnapshot>();
    public IReadOnlyList<RankedRuntimeEvent> Events { get; init; } = Array.Empty<RankedRuntimeEvent>();
    public IReadOnlyList<RankedMasterTransition> MasterHistory { get; init; } = Array.Empty<RankedMasterTransition>();
}

/// <summary>
/// Init-only result of a finalization attempt, with per-player results keyed by ordinal player id.
/// </summary>
internal sealed class RankedFinalizeOutcome
{
    public bool Success { get; init; }
    public bool Persisted { get; init; }
    public bool AlreadyFinalized { get; init; }
    public string FinalizationId { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
    public Dictionary<string, RankedPlayerResult> Results { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Init-only answer to a queue request, giving the reason, ban time and code when it is not
/// allowed.
/// </summary>
internal sealed class RankedQueueStatus
{
    public bool Allowed { get; init; }
    public string Reason { get; init; } = string.Empty;
    public int BanSecondsLeft { get; init; }
    public int BanCode { get; init; }
    public bool LastMatchRunning { get; init; }
}

/// <summary>
/// Состояния Ranked-комнаты и допустимые переходы текущей стадии клиента:
///   21/23 = s_start,
///   22/24 = s_round_start,
///   31 = s_round_running,
///   40 = s_bomb_planted,
///   101 = s_round_ending_action,
///   110/111/112/113 = team_swap_start_request/s_team_swap_start/team_swap/team_swap_end,
///   201/202/203/255 = финальная цепочка.
/// </summary>
internal static class RankedStateRules
{
    /// <summary>
    /// Numeric values do not follow progression order: WaitingPlayers 10 leads to WaitingWarmup 13
    /// and only then Warmup 11.
    /// </summary>
    public const int None = 0;
    public const int WaitingPlayers = 10;
    public const int WaitingWarmup = 13;
    public const int Warmup = 11;
    public const int Starting = 21;
    public const int RankedGameStartRequest = 23;
    public const int RoundStarting = 22;
    public const int RankedPauseStarting = 24;
    public const int DuelRoundState30 = 30;
    public const int RoundRunning = 31;
    public const int BombPlanted = 40;
    public const int RoundEnding = 101;
    public const int TeamSwapStartRequest = 110;
    public const int TeamSwapStart = 111;
    public const int TeamSwap = 112;
    public const int TeamSwapEnd = 113;
    public const int RankedGameEndRequest = 201;
    public const int FinalStatistics = 202;
    public const int RankAssignment = 203;
    public const int LevelUp = 204;
    public const int Reward = 205;
    public const int NextLevelVoting = 206;
    public const int WaitForNextGame = 207;
    public const int GameFailed = 208;
    public const int GameFinished = 255;

    /// <summary>
    /// The checks run in order. Staying in the same state is always allowed. Any state except
    /// GameFinished may jump to GameFailed, and GameFailed may only move to GameFinished. Every
    /// other case uses the table, so Warmup to Starting passes while Warmup to RoundRunning fails.
    /// Raw values 1 and 2 are treated like None, and unlisted values are refused.
    /// </summary>
    public static bool IsAllowedClientC2Transition(int current, int proposed)
    {
        if (current == proposed) return true;
        if (proposed == GameFailed && current != GameFinished) return true;
        if (current == GameFailed) return proposed == GameFinished;
        // The team swap runs 111, then optionally 110, then 112 and 113 before returning to 22.
        // The duel path goes from 31 to 30 and then to 22, 201 or 202. After the match, 201 leads
        // to 202, which can go to 203, 204 or straight to 255.
        return current switch
        {
            None => proposed == WaitingPlayers,
            1 or 2 => proposed == WaitingPlayers,
            WaitingPlayers => proposed == WaitingWarmup,
            WaitingWarmup => proposed == Warmup,
            Warmup => proposed == Starting,
            Starting => proposed == RankedGameStartRequest,
            RankedGameStartRequest => proposed == RoundStarting || proposed == RankedPauseStarting,
            RoundStarting => proposed == RoundRunning,
            RankedPauseStarting => proposed == RoundRunning,
            DuelRoundState30 => proposed == RoundStarting || proposed == RankedGameEndRequest || proposed == FinalStatistics,
            RoundRunning => proposed == DuelRoundState30 || proposed == BombPlanted || proposed == RoundEnding,
            BombPlanted => proposed == RoundEnding,
            RoundEnding => proposed == RoundStarting || proposed == RankedPauseStarting || proposed == TeamSwapStart || proposed == RankedGameEndRequest,
            TeamSwapStart => proposed == TeamSwapStartRequest || proposed == TeamSwap,
            TeamSwapStartRequest => proposed == TeamSwap,
            TeamSwap => proposed == TeamSwapEnd,
            TeamSwapEnd => proposed == RoundStarting,
            RankedGameEndRequest => proposed == FinalStatistics,
            FinalStatistics => proposed == RankAssignment || proposed == LevelUp || proposed == GameFinished,
            RankAssignment => proposed == LevelUp,
            LevelUp => proposed == Reward,
            Reward => proposed == NextLevelVoting || proposed == GameFinished,
            NextLevelVoting => proposed == WaitForNextGame || proposed == GameFinished,
            WaitForNextGame => proposed == GameFinished,
            GameFinished => false,
            _ => false
        };
    }

    /// <summary>
    /// Covers 10, 11, 13, 21 and 23 but not None or the round-start states 22 and 24.
    /// </summary>
    public static bool IsPreStart(int state) => state is WaitingPlayers or Warmup or WaitingWarmup or Starting or RankedGameStartRequest;
    public static bool IsRoundStart(int state) => state == RoundStarting || state == RankedPauseStarting;
    /// <summary>
    /// Includes 201 to 207 and 255 but not GameFailed 208, even though it is numbered in the same
    /// range.
    /// </summary>
    public static bool IsNativePostMatch(int state) => state is RankedGameEndRequest or FinalStatistics or RankAssignment or LevelUp or Reward or NextLevelVoting or WaitForNextGame or GameFinished;
}

/// <summary>
/// The value is stored as the match's modeId.
/// </summary>
internal enum RankedModeKind { Ranked5v5, Ranked2v2, RankedDuel }

/// <summary>
/// LastMatchStatus: 1 win, 2 loss, 3 draw, 4 abandon, 5 kick.
/// </summary>
internal sealed record RankedPlayerResult(
    int NewMmr, int NewRank, int PlayedMatches, int WonMatches, int CalibrationMatchCount, int CalibrationWonMatches,
    int OldMmr, int OldRank, int MmrDelta, int BestRank,
    bool Won, bool Lost, bool Draw, bool Abandoned, bool Kicked,
    int LastMatchStatus, int CalibrationMatchesLeft, int WinLossMmr, int RoundDifferenceMmr, int PersonalResultMmr);
