/*
 * Handles a peer's ranked-match vote request, which either starts a team vote or casts a ballot on
 * the team's running vote. All checks and state changes happen under the room's SyncRoot lock,
 * which yields at most one room-property patch. Network work happens only after the lock is
 * released: the patch is broadcast, a newly started vote gets a republish scheduled, and the votes
 * are ticked. Running votes are kept in RankedRuntime.Votes, keyed by match team.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using SwissRealtimeServer.Core.Runtime;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer
{
    private async Task HandleRankedVoteAsync(UdpGameRoom room, object? rawRequest, PhotonUdpPeerSession sender, byte channelId, CancellationToken token)
    {
        // A payload that is not a dictionary, a room without a ranked runtime, or a sender without
        // a user id is silently ignored.
        if (rawRequest is not System.Collections.IDictionary request || room.RankedRuntime == null || string.IsNullOrWhiteSpace(sender.UserId))
            return;

        System.Collections.Hashtable? patch = null;
        // The values 0 and 255 mean no vote was started, and they suppress the republish that runs
        // after the lock.
        var republishVoting = 0;
        byte republishTeam = 255;
        lock (room.SyncRoot)
        {
            if (room.RankedRuntime.FinalizationCompleted || room.RankedRuntime.FinalizationInProgress)
                return;

            // A sender the ranked runtime doesn't know yet is registered here, so that its
            // participant state can gate the vote.
            if (!room.RankedRuntime.Participants.TryGetValue(sender.UserId, out var participantRuntime))
                participantRuntime = RegisterUdpRankedParticipantLocked(room, sender, false);

            if (participantRuntime.TerminalExit || participantRuntime.Kicked)
                return;
            // The request number under key 4 must rise strictly for each participant, so a
            // repeated or older number (for example 7 after 7) is dropped.
            var requestNumber = GetMapIntValue(request, (byte)4, 0);
            if (requestNumber <= participantRuntime.LastVoteRequestNumber)
                return;
            participantRuntime.LastVoteRequestNumber = requestNumber;
            var voteType = GetMapByteValue(request, (byte)1, 0);
            var voteFor = GetMapBoolValue(request, (byte)2, false);
            var voteSubject = GetMapStringValue(request, (byte)3);
            var matchTeam = participantRuntime.MatchTeam;
            // Only match teams 0 and 1 can start or cast votes.
            if (matchTeam > 1)
                return;

            // A nonzero vote type starts a vote, while type none casts a ballot on the team's
            // current vote.
            if (voteType != VoteTypeNone)
            {
                if (!CanStartUdpVotingLocked(room, out _))
                    return;
                if (voteType is < VoteTypeKick or > VoteTypePause)
                    return;
                if (voteType == VoteTypeKick && string.IsNullOrWhiteSpace(voteSubject))
                    return;
                if (voteType != VoteTypeKick)
                    voteSubject = string.Empty;
                // Each match team has one vote entry at a time, and any existing entry blocks a
                // new start whatever its result.
                if (room.RankedRuntime.Votes.TryGetValue(matchTeam, out var existing))
                    return;
                // The cooldown is per initiator and lasts at least 1 second, even if the option is
                // zero or negative.
                if (DateTime.UtcNow - participantRuntime.LastVoteStartedUtc < TimeSpan.FromSeconds(Math.Max(1, _server.RankedOptions.VoteCooldownSeconds)))
                    return;
                PhotonUdpPeerSession? subjectPeer = null;
                if (voteType == VoteTypeKick)
                {
                    // The kick subject must be an active peer on the sender's match team and not
                    // the sender. The team also needs at least max(2, option) active players, so
                    // an option of 4 with 3 active teammates rejects the kick.
                    subjectPeer = room.Players.Values.FirstOrDefault(x => !x.IsInactive && string.Equals(x.UserId, voteSubject, StringComparison.Ordinal));
                    var activeTeamSize = room.Players.Values.Count(x => !x.IsInactive && GetUdpActorByte(x, "match_team", byte.MaxValue) == matchTeam);
                    if (subjectPeer == null || ReferenceEquals(subjectPeer, sender) || GetUdpActorByte(subjectPeer, "match_team", byte.MaxValue) != matchTeam || activeTeamSize < Math.Max(2, _server.RankedOptions.VoteKickMinActiveTeamSize))
                        return;
                }
                var currentTeam = ResolveCurrentTeamForMatchTeamLocked(room, matchTeam);
                var senderCurrentTeam = GetUdpActorByte(sender, "team", currentTeam);
                // The sender's own "team" actor property decides the side when it is 1 or 2.
                // Otherwise the side resolved for the match team is used, and side 1 maps to "Tr"
                // while any other side maps to "Ct".
                var voteTeam = senderCurrentTeam is 1 or 2 ? senderCurrentTeam : currentTeam;
                var stockPropertyKey = voteTeam == 1 ? "Tr" : "Ct";
                var pausePropertyKey = GetUdpPausePropertyName(voteTeam);
                // A pause vote is refused while that side's pause property is nonzero.
                if (voteType == VoteTypePause && GetUdpRoomInt(room, pausePropertyKey, 0) != 0)
                    return;
                participantRuntime.LastVoteStartedUtc = DateTime.UtcNow;
                // VotingId is Unix milliseconds truncated to int. Both Duration and EndsUtc are at
                // least 5 seconds, and no result can be decided in the first 2 seconds.
                var vote = new VoteRuntime
                {
                    VotingId = (int)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    MatchTeam = matchTeam,
                    Type = voteType,
                    InitPlayer = sender.UserId,
                    ElectedSubject = subjectPeer?.UserId ?? string.Empty,
                    StartedUtc = DateTime.UtcNow,
                    EndsUtc = DateTime.UtcNow.AddSeconds(Math.Max(5, _server.RankedOptions.VoteDurationSeconds)),
                    StartPhotonTime = CurrentTickCount() / 1000.0,
                    Duration = Math.Max(5, _server.RankedOptions.VoteDurationSeconds),
                    EarliestDecisionUtc = DateTime.UtcNow.AddMilliseconds(2000),
                    StockPropertyKey = stockPropertyKey,
                    PausePropertyKey = pausePropertyKey
                };
                // The initiator counts as the first yes vote.
                vote.VotedFor.Add(sender.UserId);
                RecalculateUdpVoteLocked(room, vote);
                room.RankedRuntime.Votes[matchTeam] = vote;
                (republishVoting, republishTeam) = (vote.VotingId, matchTeam);
                room.RankedRuntime.AddEvent("VoteStarted", sender.UserId, $"type={voteType};subject={vote.ElectedSubject};need={vote.RequiredFor}/{vote.EligibleCount}");
                patch = BuildUdpVotePatchLocked(room, vote);
            }
            else if (room.RankedRuntime.Votes.TryGetValue(matchTeam, out var vote) && vote.Result == VoteResultNotStated)
            {
                // A kick subject can't vote on its own kick, and each user votes only once.
                if (vote.Type == VoteTypeKick && string.Equals(vote.ElectedSubject, sender.UserId, StringComparison.Ordinal))
                    return;
                if (vote.VotedFor.Contains(sender.UserId) || vote.VotedAgainst.Contains(sender.UserId))
                    return;
                if (voteFor)
                    vote.VotedFor.Add(sender.UserId);
                else
                    vote.VotedAgainst.Add(sender.UserId);
                RecalculateUdpVoteLocked(room, vote);
                // Before EarliestDecisionUtc the ballot is counted but no result is set. After it,
                // a null from DetermineUdpVoteResult leaves the vote open.
                var decision = DateTime.UtcNow >= vote.EarliestDecisionUtc ? DetermineUdpVoteResult(vote) : null;
                if (decision != null)
                {
                    vote.Result = decision.Value;
                    vote.FinishedUtc = DateTime.UtcNow;
                    // A decided result holds for at least 1 second before EarliestActionUtc.
                    vote.EarliestActionUtc = vote.FinishedUtc.Value.AddSeconds(Math.Max(1, _server.RankedOptions.VoteResultSeconds));
                }
                room.RankedRuntime.AddEvent("VoteCast", sender.UserId, $"for={voteFor};yes={vote.VotedFor.Count};no={vote.VotedAgainst.Count};need={vote.RequiredFor}");
                patch = BuildUdpVotePatchLocked(room, vote);
            }
        }

        if (patch != null)
        {
            await BroadcastUdpRoomPropertiesAsync(room, channelId, patch, token);
            if (republishVoting != 0 && republishTeam <= 1)
                ScheduleUdpVoteRunningRepublish(room, republishTeam, republishVoting, channelId);
            await TickUdpVotesAsync(room, token);
        }
    }

    private enum SkinPropertyKind
    {
        Pattern = 0,
        StatTrack = 1
    }

}
