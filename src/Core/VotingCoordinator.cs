namespace SwissRealtimeServer.Core;

/// <summary>
/// Team votes in ranked TCP rooms, under the same rules as the UDP server. A player starts or
/// answers a vote by setting their "vote_request" actor property to {1 type (0 ballot, 1 kick,
/// 2 give-up, 3 pause), 2 for, 3 subject, 4 request number}. Each match team (0 or 1) holds at
/// most one vote, published as the room property "Tr" or "Ct" of its current side. State changes
/// happen under room.SyncRoot; actions run from the room tick after the lock is released.
/// </summary>
internal sealed class VotingCoordinator
{
    private readonly SwissServer _server;

    public VotingCoordinator(SwissServer server)
    {
        _server = server;
    }

    /// <summary>
    /// Called inside the room lock after a player's properties changed.
    /// </summary>
    public void OnPlayerPropertiesChanged(GameRoom room, RoomPlayer player, Dictionary<object, object> changed)
    {
        if (!changed.TryGetValue("vote_request", out var raw) || raw is not Dictionary<object, object> request) return;
        if (!_server.Ranked.IsRanked(room) || player.IsInactive || string.IsNullOrWhiteSpace(player.UserId)) return;
        if (RankedCoordinator.GetBool(room.Properties, "ranked_finalized") || RankedCoordinator.GetBool(room.Properties, "ranked_finalization_started")) return;

        // Request numbers must strictly rise per player, so repeated or reordered requests are
        // dropped. A request without key 4 reads as 0.
        var requestNumber = RankedCoordinator.GetInt(request, (byte)4);
        if (requestNumber <= player.LastVoteRequestNumber) return;
        player.LastVoteRequestNumber = requestNumber;
        var voteType = RankedCoordinator.GetByte(request, (byte)1);
        var voteFor = RankedCoordinator.GetBool(request, (byte)2);
        var voteSubject = Convert.ToString(request.GetValueOrDefault((byte)3)) ?? string.Empty;
        var matchTeam = RankedCoordinator.GetByte(player.Properties, "match_team", byte.MaxValue);
        if (matchTeam > 1) return;

        VoteRuntime? vote;
        if (voteType != 0)
        {
            if (voteType > 3 || !CanStartVoting(room)) return;
            if (voteType == 1 && string.IsNullOrWhiteSpace(voteSubject)) return;
            if (voteType != 1) voteSubject = string.Empty;
            // Any stored vote for this team, decided or not, blocks a new one.
            if (room.Votes.ContainsKey(matchTeam)) return;
            // The cooldown is at least one second, even when configured to zero or less.
            if (DateTime.UtcNow - player.LastVoteStartedUtc < TimeSpan.FromSeconds(Math.Max(1, _server.RankedOptions.VoteCooldownSeconds))) return;
            RoomPlayer? subject = null;
            if (voteType == 1)
            {
                subject = room.Players.Values.FirstOrDefault(p => !p.IsInactive && string.Equals(p.UserId, voteSubject, StringComparison.Ordinal));
                var activeTeamSize = room.Players.Values.Count(p => !p.IsInactive && RankedCoordinator.GetByte(p.Properties, "match_team", byte.MaxValue) == matchTeam);
                // A kick needs an active subject on the same match team who is not the sender,
                // and at least max(2, configured) active teammates.
                if (subject is null || ReferenceEquals(subject, player) || RankedCoordinator.GetByte(subject.Properties, "match_team", byte.MaxValue) != matchTeam || activeTeamSize < Math.Max(2, _server.RankedOptions.VoteKickMinActiveTeamSize)) return;
            }
            var currentTeam = ResolveCurrentTeam(room, matchTeam);
            var senderTeam = RankedCoordinator.GetByte(player.Properties, "team", currentTeam);
            var voteTeam = senderTeam is 1 or 2 ? senderTeam : currentTeam;
            var pausePropertyKey = voteTeam == 1 ? "Tr_Pause" : "Ct_Pause";
            if (voteType == 3 && RankedCoordinator.GetInt(room.Properties, pausePropertyKey) != 0) return;
            // Stamped only after every check passed, so a rejected start does not use up the cooldown.
            player.LastVoteStartedUtc = DateTime.UtcNow;
            var duration = Math.Max(5, _server.RankedOptions.VoteDurationSeconds);
            vote = new VoteRuntime
            {
                VotingId = (int)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                MatchTeam = matchTeam,
                Type = voteType,
                InitPlayer = player.UserId,
                ElectedSubject = subject?.UserId ?? string.Empty,
                StartedUtc = DateTime.UtcNow,
                EndsUtc = DateTime.UtcNow.AddSeconds(duration),
                // The time base of the pong frames the clients sync to.
                StartPhotonTime = Environment.TickCount / 1000.0,
                Duration = duration,
                // No result is decided in the first 2 seconds.
                EarliestDecisionUtc = DateTime.UtcNow.AddMilliseconds(2000),
                StockPropertyKey = voteTeam == 1 ? "Tr" : "Ct",
                PausePropertyKey = pausePropertyKey
            };
            // The starter counts as a yes vote.
            vote.VotedFor.Add(player.UserId);
            Recalculate(room, vote);
            room.Votes[matchTeam] = vote;
        }
        else
        {
            if (!room.Votes.TryGetValue(matchTeam, out vote) || vote.Result != 0) return;
            if (vote.Type == 1 && string.Equals(vote.ElectedSubject, player.UserId, StringComparison.Ordinal)) return;
            // One ballot per user, and it cannot be changed.
            if (vote.VotedFor.Contains(player.UserId) || vote.VotedAgainst.Contains(player.UserId)) return;
            if (voteFor) vote.VotedFor.Add(player.UserId);
            else vote.VotedAgainst.Add(player.UserId);
            Recalculate(room, vote);
            var decision = DateTime.UtcNow >= vote.EarliestDecisionUtc ? PhotonUdpHandshakeServer.DetermineUdpVoteResult(vote) : null;
            if (decision.HasValue) Finish(vote, decision.Value);
        }
        _ = _server.BroadcastRoomPropertiesAsync(room, StoreVoteProperty(room, vote), CancellationToken.None);
    }

    /// <summary>
    /// Decides running votes that are due, removes finished ones after the result display
    /// window, and runs each passed vote's action once.
    /// </summary>
    public async Task TickAsync(GameRoom room, CancellationToken token)
    {
        if (!_server.Ranked.IsRanked(room)) return;
        var changedVotes = new List<VoteRuntime>();
        var patches = new List<Dictionary<object, object?>>();
        var clearKeys = new List<string>();
        var resultWindow = TimeSpan.FromSeconds(Math.Max(1, _server.RankedOptions.VoteResultSeconds));
        lock (room.SyncRoot)
        {
            foreach (var vote in room.Votes.Values.ToArray())
            {
                if (vote.Result == 0)
                {
                    // Recounted every tick, so players who left or switched team stop counting.
                    Recalculate(room, vote);
                    var earlyDecision = DateTime.UtcNow >= vote.EarliestDecisionUtc ? PhotonUdpHandshakeServer.DetermineUdpVoteResult(vote) : null;
                    if (earlyDecision.HasValue || DateTime.UtcNow >= vote.EndsUtc)
                    {
                        // Without an early decision this is the timeout: 1 passed, 2 failed.
                        Finish(vote, earlyDecision ?? (vote.VotedFor.Count >= vote.RequiredFor ? (byte)1 : (byte)2));
                        changedVotes.Add(vote);
                        patches.Add(StoreVoteProperty(room, vote));
                    }
                }
                else if (!vote.ActionExecuted)
                {
                    changedVotes.Add(vote);
                }
                // A passed give-up keeps its entry while the match is still being finished.
                var giveUpIsStillGameplay = vote.Type == 2 && vote.Result == 1
                    && !RankedCoordinator.GetBool(room.Properties, "ranked_finalized") && RankedCoordinator.GetByte(room.Properties, "C2") < RankedStateRules.FinalStatistics;
                if (vote.FinishedUtc.HasValue && DateTime.UtcNow - vote.FinishedUtc.Value >= resultWindow
                    && (vote.Result != 1 || vote.ActionExecuted) && !giveUpIsStillGameplay)
                {
                    var key = VotePropertyKey(room, vote);
                    room.Votes.Remove(vote.MatchTeam);
                    room.Properties.Remove(key);
                    clearKeys.Add(key);
                }
            }
        }
        foreach (var patch in patches) await _server.BroadcastRoomPropertiesAsync(room, patch, token);
        foreach (var key in clearKeys) await _server.BroadcastRoomPropertiesAsync(room, new Dictionary<object, object?> { [key] = null }, token);
        foreach (var vote in changedVotes.Distinct())
        {
            bool shouldExecute;
            lock (room.SyncRoot)
            {
                // Checked and set under the lock, so each action runs at most once.
                shouldExecute = !vote.ActionExecuted && DateTime.UtcNow >= vote.EarliestActionUtc;
                if (shouldExecute) vote.ActionExecuted = true;
            }
            // Failed votes are marked executed too, but trigger no action.
            if (!shouldExecute || vote.Result != 1) continue;
            if (vote.Type == 1) await KickAsync(room, vote, token);
            else if (vote.Type == 2) _server.Ranked.FinalizeSurrender(room, vote.MatchTeam, $"vote-give-up-team-{vote.MatchTeam}");
            else if (vote.Type == 3) await PauseAsync(room, vote, token);
        }
    }

    private static async Task KickAsync(GameRoom room, VoteRuntime vote, CancellationToken token)
    {
        RoomPlayer? target;
        lock (room.SyncRoot)
        {
            target = room.Players.Values.FirstOrDefault(p => !p.IsInactive && string.Equals(p.UserId, vote.ElectedSubject, StringComparison.Ordinal));
        }
        // If the subject has already left, the kick does nothing.
        if (target is null) return;
        await target.Connection.KickFromRoomAsync(3, token);
    }

    /// <summary>
    /// Sets the team's pause flag to 1, which RankedCoordinator.ConsumePause later turns into 2.
    /// A flag that is already set is left alone and not broadcast again.
    /// </summary>
    private async Task PauseAsync(GameRoom room, VoteRuntime vote, CancellationToken token)
    {
        string key;
        lock (room.SyncRoot)
        {
            key = string.IsNullOrWhiteSpace(vote.PausePropertyKey)
                ? ResolveCurrentTeam(room, vote.MatchTeam) == 1 ? "Tr_Pause" : "Ct_Pause"
                : vote.PausePropertyKey;
            if (RankedCoordinator.GetInt(room.Properties, key) != 0) return;
            room.Properties[key] = (byte)1;
        }
        await _server.BroadcastRoomPropertiesAsync(room, new Dictionary<object, object?> { [key] = (byte)1 }, token);
    }

    /// <summary>
    /// Voting is allowed only in room states 22, 31, 40 and 101, and not in the half-time round.
    /// </summary>
    private static bool CanStartVoting(GameRoom room)
    {
        var state = RankedCoordinator.GetByte(room.Properties, "C2");
        if (state is not (RankedStateRules.RoundStarting or RankedStateRules.RoundRunning or RankedStateRules.BombPlanted or RankedStateRules.RoundEnding)) return false;
        var totalRounds = RankedCoordinator.GetInt(room.Properties, "round_count");
        return totalRounds <= 0 || RankedCoordinator.GetInt(room.Properties, "Round") != totalRounds / 2;
    }

    private void Recalculate(GameRoom room, VoteRuntime vote)
    {
        // Active players of the vote's match team with a user id are eligible, except the subject
        // of a kick. Ballots of anyone else are dropped.
        var ids = room.Players.Values
            .Where(p => !p.IsInactive && RankedCoordinator.GetByte(p.Properties, "match_team", byte.MaxValue) == vote.MatchTeam)
            .Where(p => vote.Type != 1 || !string.Equals(p.UserId, vote.ElectedSubject, StringComparison.Ordinal))
            .Select(p => p.UserId ?? string.Empty)
            .Where(id => id.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        vote.VotedFor.RemoveWhere(id => !ids.Contains(id));
        vote.VotedAgainst.RemoveWhere(id => !ids.Contains(id));
        vote.EligibleCount = ids.Count;
        // Example: 5 eligible at 0.6 gives 3. With 0 eligible at least 1 is still required.
        var fraction = vote.Type == 1 ? _server.RankedOptions.KickRequiredFraction : _server.RankedOptions.GiveUpRequiredFraction;
        vote.RequiredFor = Math.Max(1, (int)Math.Ceiling(ids.Count * Math.Clamp(fraction, 0.50, 1)));
    }

    /// <summary>
    /// The action waits at least 1 second after the result, so the result goes out first.
    /// </summary>
    private void Finish(VoteRuntime vote, byte result)
    {
        vote.Result = result;
        vote.FinishedUtc = DateTime.UtcNow;
        vote.EarliestActionUtc = vote.FinishedUtc.Value.AddSeconds(Math.Max(1, _server.RankedOptions.VoteResultSeconds));
    }

    /// <summary>
    /// Stores the vote under its room property and returns the patch to broadcast. Voter arrays
    /// are sorted ordinally, so identical ballots give identical patches.
    /// </summary>
    private static Dictionary<object, object?> StoreVoteProperty(GameRoom room, VoteRuntime vote)
    {
        var key = VotePropertyKey(room, vote);
        var value = new Dictionary<object, object>
        {
            [(byte)0] = vote.VotingId,
            [(byte)1] = vote.StartPhotonTime,
            [(byte)2] = vote.Duration,
            [(byte)3] = vote.Type,
            [(byte)4] = vote.VotedFor.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
            [(byte)5] = vote.VotedAgainst.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
            [(byte)6] = vote.InitPlayer,
            [(byte)7] = vote.ElectedSubject,
            [(byte)8] = vote.Result,
        };
        room.Properties[key] = value;
        return new Dictionary<object, object?> { [key] = value };
    }

    /// <summary>
    /// Without a stored key, current team 1 writes "Tr" and any other team "Ct".
    /// </summary>
    private static string VotePropertyKey(GameRoom room, VoteRuntime vote)
        => string.IsNullOrWhiteSpace(vote.StockPropertyKey) ? ResolveCurrentTeam(room, vote.MatchTeam) == 1 ? "Tr" : "Ct" : vote.StockPropertyKey;

    /// <summary>
    /// The side (1 or 2) most players of the match team are on now; without any, match team 0
    /// is side 1 and any other side 2.
    /// </summary>
    private static byte ResolveCurrentTeam(GameRoom room, byte matchTeam)
    {
        var teams = room.Players.Values
            .Where(p => RankedCoordinator.GetByte(p.Properties, "match_team", byte.MaxValue) == matchTeam)
            .Select(p => RankedCoordinator.GetByte(p.Properties, "team"))
            .Where(t => t is 1 or 2)
            .ToArray();
        if (teams.Length > 0) return teams.GroupBy(t => t).OrderByDescending(g => g.Count()).First().Key;
        return (byte)(matchTeam == 0 ? 1 : 2);
    }
}
