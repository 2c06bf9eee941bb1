/*
 * Runs the team vote lifecycle for ranked UDP rooms, executes passed kick, give-up and pause
 * votes, and provides tolerant readers for loosely typed property maps. A periodic tick
 * recalculates each open vote's eligible voters and threshold, settles it early or at its
 * deadline, and broadcasts the result as a room property. After a result delay it carries out the
 * action and later clears the vote's property. Vote state and room membership are changed only
 * under room.SyncRoot, while network sends happen after the lock is released. A passed give-up
 * also starts a background task that re-sends the end-of-game route request a few times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SwissRealtimeServer.Core;
using MongoDB.Bson;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    // ── Captured replay toolkit: DISABLED outside targeted diagnostics ──────
    private static readonly bool CaptureUdp = ReadBool("SWISS_UDP_CAPTURE", "SWISS_UDP_033_CAPTURE", false);
    private static readonly int CaptureLimit = ReadInt("SWISS_UDP_CAPTURE_LIMIT", "SWISS_UDP_033_CAPTURE_LIMIT", 256, 1, 100000);
    private static readonly string ProbeReplyMode = ReadProbeReplyMode();
    private static readonly string UdpCapturePath = GetCapturePath();
    private static readonly SemaphoreSlim UdpCaptureLock = new(1, 1);
    private static readonly TimeSpan RankedRoomTombstoneLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// True only when the variable is "1" or "true" in any letter case; unset or any other value
    /// gives false.
    /// </summary>
    private static readonly bool VerbosePacketTrace = string.Equals(Environment.GetEnvironmentVariable("SWISS_UDP_PACKET_TRACE"), "1", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Environment.GetEnvironmentVariable("SWISS_UDP_PACKET_TRACE"), "true", StringComparison.OrdinalIgnoreCase);
    private static readonly string[] BaseLobbyPropertyKeys = ["C0", "C1", "C2", "C3", "C4", "game_type", "GameVersion", "TrTeamCount", "CtTeamCount", "TrMaxMoney", "CtMaxMoney"];
    private static readonly int[] PostMatchLowTierSkinPool = [
        12002, 12003, 44007, 15001, 41101, 44901, 41201, 41502, 41601, 41703, 51701, 63401, 65201, 66201, 45302,
        240159, 71104, 71607, 71702, 73610, 81107, 81108, 81214, 81215, 93600, 94400, 95100, 103200, 103500,
        144400, 146300, 146400, 151600, 151700, 156300, 165200, 170004, 170006, 170007, 170010, 220001, 220002,
        220003, 220004, 240005, 240006, 240083, 240084, 240085, 240086, 240103, 240104, 240116, 240117, 240118,
        240119, 240134, 240135, 240145, 240146
    ];
    private static readonly int[] PostMatchStandardCasePool = [304, 305, 307, 308, 309, 311, 319, 329, 347, 351, 359];

    // ── Knife ownership RPC shortcuts ──
    private static readonly HashSet<int> KnifeOwnershipRpcShortcuts = LoadKnifeOwnershipRpcShortcuts();
    /// <summary>
    /// Parsed with the same rule as the packet trace flag: only "1" or "true", in any case, turn it
    /// on.
    /// </summary>
    private static readonly bool KnifeOwnershipRpcTrace = string.Equals(Environment.GetEnvironmentVariable("SWISS_KNIFE_RPC_TRACE"), "1", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Environment.GetEnvironmentVariable("SWISS_KNIFE_RPC_TRACE"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Being a record struct, two claims are equal only when all five fields match, including a
    /// null Team.
    /// </summary>
    private readonly record struct SkinPropertyClaim(
        SkinPropertyKind Kind,
        int ItemDefinitionId,
        int InventoryItemId,
        int? Team,
        string RawKey);

    /// <summary>
    /// Every claimed knife id must match an item with positive quantity and that WeaponId, whose
    /// IsCatalogSkin is not false (null passes); an empty set returns true.
    /// </summary>
    private static bool CandidateOwnsClaimedKnives(SkinOwnershipSnapshot candidate, HashSet<int> claimedKnifeIds)
    {
        foreach (var knifeWeaponId in claimedKnifeIds)
        {
            if (!candidate.Items.Values.Any(item => item.Quantity > 0 && item.IsCatalogSkin != false && item.WeaponId == knifeWeaponId))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Works in three passes: settle votes and queue patches under the lock, broadcast patches and
    /// cleared keys, then execute due actions one vote at a time.
    /// </summary>
    private async Task TickUdpVotesAsync(UdpGameRoom room, CancellationToken token)
    {
        var changedVotes = new List<VoteRuntime>();
        var patches = new List<Hashtable>();
        var clearKeys = new List<string>();
        lock (room.SyncRoot)
        {
            var runtime = room.RankedRuntime;
            if (runtime is null) return;
            // Iterates over a copy because finished votes are removed from runtime.Votes inside
            // this loop.
            foreach (var vote in runtime.Votes.Values.ToArray())
            {
                if (vote.Result == VoteResultNotStated)
                {
                    RecalculateUdpVoteLocked(room, vote);
                    // Before EarliestDecisionUtc a vote can only close at its deadline, even if
                    // the outcome is already certain.
                    var canDecideEarly = DateTime.UtcNow >= vote.EarliestDecisionUtc;
                    var earlyDecision = canDecideEarly
                        ? DetermineUdpVoteResult(vote)
                        : null;
                    if ((canDecideEarly && earlyDecision.HasValue) || DateTime.UtcNow >= vote.EndsUtc)
                    {
                        // At the deadline with no early decision, the plain threshold decides:
                        // with RequiredFor 3 and two yes ballots the vote fails.
                        vote.Result = earlyDecision ?? (vote.VotedFor.Count >= vote.RequiredFor ? VoteResultSucceeded : VoteResultFailed);
                        vote.FinishedUtc = DateTime.UtcNow;
                        // VoteResultSeconds of zero or less is treated as 1, so an action waits at
                        // least one second after the result.
                        vote.EarliestActionUtc = vote.FinishedUtc.Value.AddSeconds(Math.Max(1, _server.RankedOptions.VoteResultSeconds));
                        changedVotes.Add(vote);
                        patches.Add(BuildUdpVotePatchLocked(room, vote));
                    }
                }
                else if (!vote.ActionExecuted)
                {
                    // Settled votes whose action has not run are requeued every tick, so the
                    // action pass retries until EarliestActionUtc is reached.
                    changedVotes.Add(vote);
                }
                // A passed give-up stays visible while the pending give-up is still running and
                // the room has not reached FinalStatistics.
                var giveUpIsStillGameplay = vote.Type == VoteTypeGiveUp && vote.Result == VoteResultSucceeded && runtime.PendingGiveUp
                    && GetUdpRoomState(room) < RankedStateRules.FinalStatistics;
                // A vote is dropped once its result has been shown long enough and it either did
                // not succeed or its action already ran.
                if (vote.FinishedUtc.HasValue && DateTime.UtcNow - vote.FinishedUtc.Value >= TimeSpan.FromSeconds(Math.Max(1, _server.RankedOptions.VoteResultSeconds))
                    && (vote.Result != VoteResultSucceeded || vote.ActionExecuted) && !giveUpIsStillGameplay)
                {
                    // Uses the same key fallback as BuildUdpVotePatchLocked, so the property that
                    // gets cleared is the one that was published.
                    var oldKey = string.IsNullOrWhiteSpace(vote.StockPropertyKey) ? ResolveCurrentTeamForMatchTeamLocked(room, vote.MatchTeam) == 1 ? "Tr" : "Ct" : vote.StockPropertyKey;
                    // Votes are keyed by match team, so removing by MatchTeam frees that team to
                    // start a new vote.
                    runtime.Votes.Remove(vote.MatchTeam);
                    clearKeys.Add(oldKey);
                }
            }
        }
        foreach (var patch in patches) await BroadcastUdpRoomPropertiesAsync(room, 0, patch, token);
        // Sending a null value for the key clears the vote property on clients.
        foreach (var key in clearKeys) await BroadcastUdpRoomPropertiesAsync(room, 0, new Hashtable { [key] = null }, token);
        foreach (var vote in changedVotes.Distinct())
        {
            bool shouldExecute;
            lock (room.SyncRoot)
            {
                // Checking and setting ActionExecuted under the lock lets only one tick run an
                // action; failed votes are marked too, which lets the removal check drop them.
                shouldExecute = !vote.ActionExecuted && DateTime.UtcNow >= vote.EarliestActionUtc;
                if (shouldExecute) vote.ActionExecuted = true;
            }
            if (!shouldExecute || vote.Result != VoteResultSucceeded) continue;
            if (vote.Type == VoteTypeKick) await ExecuteUdpKickAsync(room, vote, token);
            else if (vote.Type == VoteTypeGiveUp)
            {
                // The winner is the other match team: team 0 yields 1, any other value yields 0.
                var winningTeam = (byte)(vote.MatchTeam == 0 ? 1 : 0);
                var finishReason = $"vote-give-up-team-{vote.MatchTeam}";
                // Resolve the real current match-team pairing at approval time.
                byte resolvedWinningTeam;
                lock (room.SyncRoot)
                {
                    resolvedWinningTeam = ResolveCurrentTeamForMatchTeamLocked(room, winningTeam);
                    // Recreates the ranked runtime if it was cleared, detecting the mode from the
                    // C0 property and the room name.
                    room.RankedRuntime ??= new UdpRankedRuntime { Mode = RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name) };
                    room.RankedRuntime.PendingGiveUp = true;
                    room.RankedRuntime.PendingWinningTeam = resolvedWinningTeam;
                    room.RankedRuntime.PendingFinishReason = finishReason;
                    room.RankedRuntime.AddEvent("GiveUpApproved", vote.InitPlayer, $"matchTeam={vote.MatchTeam};winnerMatchTeam={winningTeam};winnerTeam={resolvedWinningTeam}");
                }
                await BroadcastUdpRoomPropertiesAsync(room, 0, new Hashtable { ["RouteToGameStateId"] = (byte)RankedStateRules.RankedGameEndRequest }, token);
                ScheduleUdpGiveUpEndRequestRouteRetry(room);
            }
            else if (vote.Type == VoteTypePause) await ExecutePendingVotePauseAsync(room, vote, token);
        }
    }

    /// <summary>
    /// Retries the give-up end-request route broadcast a few times, because UDP
    /// room property updates can be lost.
    /// </summary>
    private void ScheduleUdpGiveUpEndRequestRouteRetry(UdpGameRoom room)
    {
        // Runs detached and swallows every exception, so a failed retry never affects the vote
        // tick.
        _ = Task.Run(async () =>
        {
            try
            {
                // The delays add up, so the retries fire about 1.5, 4 and 8 seconds after
                // approval.
                int[] delaysMs = [1500, 2500, 4000];
                for (var attempt = 0; attempt < delaysMs.Length; attempt++)
                {
                    await Task.Delay(delaysMs[attempt]);
                    int state;
                    lock (room.SyncRoot)
                    {
                        var runtime = room.RankedRuntime;
                        // Stops as soon as the give-up is no longer pending, finalization has
                        // started or been scheduled, or the room is being deleted.
                        if (room.IsDeleting || runtime is null || !runtime.PendingGiveUp
                            || runtime.FinalizationCompleted || runtime.FinalizationInProgress
                            || runtime.FinalizationScheduled)
                            return;
                        state = GetUdpRoomState(room);
                        if (state == RankedStateRules.RankedGameEndRequest || RankedStateRules.IsNativePostMatch(state))
                            return;
                        runtime.AddEvent(
                            "GiveUp201RouteRetry", "",
                            $"attempt={attempt + 1};state={state}");
                    }
                    await BroadcastUdpRoomPropertiesAsync(
                        room, 0,
                        new Hashtable { ["RouteToGameStateId"] = (byte)RankedStateRules.RankedGameEndRequest },
                        CancellationToken.None);
                }
                // After the last retry no more broadcasts are sent; a room still short of the
                // end-request or post-match state is only recorded as a hold event.
                lock (room.SyncRoot)
                {
                    if (room.RankedRuntime?.PendingGiveUp == true
                        && GetUdpRoomState(room) != RankedStateRules.RankedGameEndRequest
                        && !RankedStateRules.IsNativePostMatch(GetUdpRoomState(room)))
                        room.RankedRuntime.AddEvent("GiveUp201NativeHold", "", $"state={GetUdpRoomState(room)}");
                }
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Eligible voters are active players whose match_team equals the vote's; a missing match_team
    /// reads as byte.MaxValue and so never matches.
    /// </summary>
    private void RecalculateUdpVoteLocked(UdpGameRoom room, VoteRuntime vote)
    {
        var eligible = room.Players.Values
            .Where(x => !x.IsInactive && GetUdpActorByte(x, "match_team", byte.MaxValue) == vote.MatchTeam)
            .ToList();
        // A player accused of kicking another team member is not a member of their
        // own victim pool.  The native clients block that self-vote; keeping the
        // accused in EligibleCount makes a one-actor vote impossible and leaves the
        // ranked counterpart endlessly waiting for a human ballot.
        if (vote.Type == VoteTypeKick)
            eligible.RemoveAll(x => string.Equals(x.UserId, vote.ElectedSubject, StringComparison.Ordinal));
        // Players with a null or empty UserId cannot vote, and ballots from players who are no
        // longer eligible are discarded.
        var ids = eligible.Select(x => x.UserId ?? string.Empty).Where(x => x.Length > 0).ToHashSet(StringComparer.Ordinal);
        vote.VotedFor.RemoveWhere(x => !ids.Contains(x));
        vote.VotedAgainst.RemoveWhere(x => !ids.Contains(x));
        vote.EligibleCount = ids.Count;
        var fraction = vote.Type == VoteTypeKick ? Math.Clamp(_server.RankedOptions.KickRequiredFraction, 0.50, 1) : Math.Clamp(_server.RankedOptions.GiveUpRequiredFraction, 0.50, 1);
        // The fraction is clamped to 0.5–1 and rounded up: 5 voters at 0.6 need 3, 4 voters with
        // 0.3 configured need 2, and zero voters still need 1.
        vote.RequiredFor = Math.Max(1, (int)Math.Ceiling(ids.Count * fraction));
        if (vote.Type == VoteTypeKick) vote.RequiredFor = Math.Max(1, vote.RequiredFor);
    }

    /// <summary>
    /// Succeeds when the threshold is met and fails when yes votes plus unused ballots cannot reach
    /// it; with 5 eligible, 3 required, 1 yes and 3 no, one ballot remains, 1+1 &lt; 3, so it
    /// fails.
    /// </summary>
    internal static byte? DetermineUdpVoteResult(VoteRuntime vote)
    {
        if (vote.VotedFor.Count >= vote.RequiredFor) return VoteResultSucceeded;
        var pendingBallots = Math.Max(0, vote.EligibleCount - vote.VotedFor.Count - vote.VotedAgainst.Count);
        if (vote.VotedFor.Count + pendingBallots < vote.RequiredFor) return VoteResultFailed;
        return null;
    }

    /// <summary>
    /// Voter lists are sorted ordinally so the same ballots always give the same payload; fields
    /// use byte keys 0 to 8.
    /// </summary>
    private static Hashtable BuildUdpVotePatchLocked(UdpGameRoom room, VoteRuntime vote)
    {
        var key = string.IsNullOrWhiteSpace(vote.StockPropertyKey) ? ResolveCurrentTeamForMatchTeamLocked(room, vote.MatchTeam) == 1 ? "Tr" : "Ct" : vote.StockPropertyKey;

        // Stock vote voters are user-id strings.
        var value = new Hashtable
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
        return new Hashtable { [key] = value };
    }

    private static string GetUdpPausePropertyName(byte currentTeam)
    {
        // Team 1 maps to the Tr pause key and every other value to Ct.
        return currentTeam == 1 ? "Tr_Pause" : "Ct_Pause";
    }

    /// <summary>
    /// Moves each pause property that is at 1 to 2; when neither is at 1, nothing is broadcast.
    /// </summary>
    private async Task ConsumeUdpPauseAsync(UdpGameRoom room, byte channelId, CancellationToken token)
    {
        var changed = new Hashtable();
        lock (room.SyncRoot)
        {
            foreach (var key in new[] { "Tr_Pause", "Ct_Pause" })
            {
                if (GetUdpRoomInt(room, key, 0) == 1)
                    changed[key] = (byte)2;
            }
        }
        if (changed.Count == 0) return;
        await BroadcastUdpRoomPropertiesAsync(room, channelId, changed, token);
    }

    /// <summary>
    /// Marks the target as kicked, tells clients and the target, removes the actor and reassigns
    /// master, then applies any penalty and detaches the session.
    /// </summary>
    private async Task ExecuteUdpKickAsync(UdpGameRoom room, VoteRuntime vote, CancellationToken token)
    {
        PhotonUdpPeerSession? target;
        int actor;
        int oldMaster;
        int newMaster;
        UdpRankedParticipantRuntime? participant;
        lock (room.SyncRoot)
        {
            target = room.Players.Values.FirstOrDefault(x => string.Equals(x.UserId, vote.ElectedSubject, StringComparison.Ordinal));
            // A subject who is no longer in the room makes the kick a no-op.
            if (target is null) return;
            actor = target.ActorNumber;
            oldMaster = room.MasterClientId;
            lock (target.SyncRoot)
            {
                target.CustomActorProperties["disconnect_cause"] = (byte)3;
                target.CustomActorProperties["RankedAbandon"] = false;
            }
            room.RankedRuntime.Participants.TryGetValue(vote.ElectedSubject, out participant);
            if (participant is not null)
            {
                participant.Kicked = true;
                participant.TerminalExit = true;
                participant.Abandoned = false;
                // The participant is marked as pending abandonment rather than abandoned; ??=
                // keeps any earlier disconnect timestamps.
                participant.AbandonPending = true;
                participant.AbandonPendingUtc ??= DateTime.UtcNow;
                participant.DisconnectedUtc ??= DateTime.UtcNow;
                participant.ExitReason = "vote-kick";
            }
            room.RankedRuntime.AddEvent("PlayerKicked", vote.ElectedSubject, $"actor={actor};initiator={vote.InitPlayer}");
        }
        await BroadcastUdpActorPropertiesAsync(room, 0, actor, new Hashtable { ["disconnect_cause"] = (byte)3, ["RankedAbandon"] = false }, token);
        // Event 199 carries the kicked actor number and is sent while the actor is still listed in
        // the room.
        await SendEventAsync(target, 0, 199, new Dictionary<byte, object> { [ParameterCode.ActorNr] = 0, [ParameterCode.CustomEventContent] = actor }, true, token, false);
        lock (room.SyncRoot)
        {
            room.Players.Remove(actor);
            // Cached events owned by the actor are purged only when the room cleans its cache on
            // leave.
            if (room.CleanupCacheOnLeave)
                room.EventCache.RemoveAll(x => x.OwnerActorId == actor);
            UpdateRoomCountersAndMaster(room);
            newMaster = room.MasterClientId;
            RecordUdpMasterTransitionLocked(room, oldMaster, newMaster, "vote-kick");
        }
        // A master switch is announced only if removing the actor changed the master client.
        if (oldMaster != newMaster)
            await BroadcastMasterSwitchAsync(room, oldMaster, newMaster, token);
        await BroadcastLeaveAsync(room, actor, false, token, null);
        // The penalty runs only when PenalizeVoteKick is set and the player has a ranked
        // participant record; on failure only the exception type name is logged.
        if (participant is not null && _server.RankedOptions.PenalizeVoteKick)
        {
            try
            {
                // A failed penalty is logged, and the session is still detached and removed.
                await FinalizeRankedParticipantExitAsync(room, participant, true, "vote-kick");
            }
            catch (Exception ex)
            {
                _server.LogLine($"[RANKED] vote-kick penalty for {participant.PlayerId} in {room.Name} failed: {ex.GetType().Name}");
            }
        }
        // Clears the session's room binding now and removes the session after 250 ms, so the
        // earlier sends can go out first.
        target.RoomName = null;
        target.ActorNumber = 0;
        target.BootstrapCompleted = false;
        _ = Task.Run(async () =>
        {
            await Task.Delay(250);
            RemoveSession(target.EndPoint, "vote-kick", null);
        });
    }

    /// <summary>
    /// Returns the fallback for a missing key, a null value or one Convert cannot turn into an int;
    /// the conversion exception is caught.
    /// </summary>
    private static int GetMapIntValue(IDictionary map, object key, int fallback)
    {
        try
        {
            return map.Contains(key) && map[key] is not null ? Convert.ToInt32(map[key]) : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Same rule as GetMapIntValue, so a value outside 0–255 also falls back.
    /// </summary>
    private static byte GetMapByteValue(IDictionary map, object key, byte fallback)
    {
        try
        {
            return map.Contains(key) && map[key] is not null ? Convert.ToByte(map[key]) : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Same rule as GetMapIntValue, using Convert.ToBoolean.
    /// </summary>
    private static bool GetMapBoolValue(IDictionary map, object key, bool fallback)
    {
        try
        {
            return map.Contains(key) && map[key] is not null ? Convert.ToBoolean(map[key]) : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// A missing key or a null value yields an empty string; other values use their
    /// Convert.ToString text.
    /// </summary>
    private static string GetMapStringValue(IDictionary map, object key)
    {
        if (!map.Contains(key)) return string.Empty;
        return Convert.ToString(map[key]) ?? string.Empty;
    }
}
