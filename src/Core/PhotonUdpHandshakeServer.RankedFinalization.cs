/*
 * Finishes ranked matches on the UDP server and answers connect commands from clients.
 * FinalizeRankedMatchAsync claims the room's ranked runtime under the room lock and takes a
 * snapshot. It then retries durable persistence through the ranked store and falls back to a
 * locally built outcome if that fails. Next it writes each player's result into actor properties
 * and broadcasts them, then publishes room properties that route clients to final statistics.
 * SchedulePostMatchRecovery reruns finalization from the stored pending context when a room
 * reached post-match without a completed result. HandleConnectCommandAsync creates or refreshes
 * the session for an endpoint, tracks challenge changes, re-indexes the session by transport key
 * and sends or resends the verify-connect packet.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Work runs in lock-separated phases: claim and snapshot, then store retries with no lock
    /// held, then apply results, then broadcast. Awaits never run while the room lock is held. The
    /// FinalizationInProgress and FinalizationCompleted flags on the runtime are what stop two
    /// finalizations of one room from overlapping.
    /// </summary>
    private async Task FinalizeRankedMatchAsync(
        UdpGameRoom room,
        string finishReason,
        bool isGiveUp,
        byte? winningTeamOverride,
        byte channelId,
        CancellationToken token)
    {
        UdpRankedMatchSnapshot snapshot;
        lock (room.SyncRoot)
        {
            // Rooms being deleted and rooms marked ranked_cancelled get no result, and their
            // runtime is left as it is.
            if (room.IsDeleting || GetUdpRoomBool(room, "ranked_cancelled", false))
            {
                return;
            }

            // A room that never built a runtime gets one here, with its mode detected from custom
            // property "C0" and the room name.
            room.RankedRuntime ??= new UdpRankedRuntime
            {
                Mode = RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name)
            };
            // The check and the setting of FinalizationInProgress happen under one lock, so only
            // one caller gets past this point until the flag is cleared again.
            if (room.RankedRuntime.FinalizationCompleted || room.RankedRuntime.FinalizationInProgress)
            {
                return;
            }

            room.RankedRuntime.FinalizationScheduled = false;
            room.RankedRuntime.FinalizationInProgress = true;
            room.RankedRuntime.FinishedUtc = DateTime.UtcNow;
            room.RankedRuntime.AddEvent("FinalizationRequested", "", finishReason);
            // The snapshot is taken while the room is locked, so the store calls and the result
            // mapping below read players, teams and winner from it and not from the room.
            snapshot = BuildRankedSnapshot(room, finishReason, isGiveUp, winningTeamOverride);
        }

        RankedFinalizeOutcome? outcome = null;
        var error = string.Empty;
        // There are at most eight attempts, and the loop stops early on a persisted success or on
        // cancellation. error keeps the message from the last failure, whether it came from the
        // outcome or from an exception.
        for (var attempt = 1; attempt <= 8 && !token.IsCancellationRequested; attempt++)
        {
            try
            {
                outcome = await _server.RankedStore.FinalizeAsync(snapshot, _server.RankedOptions);
                // An outcome that succeeded but was not persisted counts as a failure and is
                // retried.
                if (outcome.Success && outcome.Persisted)
                {
                    break;
                }

                error = outcome.Error;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (attempt < 8)
            {
                // Integer division gives waits of 1s after attempts 1–2, 2s after 3–5 and 3s after
                // 6–7. Attempt 8 has no wait. A cancelled wait ends the attempts and the fallback
                // outcome is used.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(3, 1 + attempt / 3)), token); } catch (OperationCanceledException) { }
            }
        }

        // outcome is still null if every attempt threw or the token was already cancelled. In that
        // case, or when the result is unpersisted, the fallback outcome supplies the results to
        // show. A blank error is replaced by a generic reason.
        if (outcome == null || !outcome.Success || !outcome.Persisted)
        {
            var fallbackReason = string.IsNullOrWhiteSpace(error) ? "durable finalization unavailable" : error;
            outcome = BuildFallbackOutcome(room, snapshot, fallbackReason);
            lock (room.SyncRoot)
            {
                room.RankedRuntime?.AddEvent("FinalizationDisplayFallback", "", fallbackReason);
            }
        }
        else if (outcome.AlreadyFinalized)
        {
            // A persisted outcome marked AlreadyFinalized is logged as reused with its id, and its
            // results are still applied and broadcast.
            lock (room.SyncRoot)
            {
                room.RankedRuntime?.AddEvent("FinalizationReused", "", outcome.FinalizationId);
            }
        }

        // Updates are collected while the room is locked and sent after the lock is released,
        // because each broadcast is awaited.
        var actorUpdates = new List<(int ActorNumber, Hashtable Properties)>();
        lock (room.SyncRoot)
        {
            foreach (var player in snapshot.Players)
            {
                // A player is skipped if the outcome has no result for them or if no peer in the
                // room matches their user id under ordinal comparison.
                if (!outcome.Results.TryGetValue(player.PlayerId, out var result))
                {
                    continue;
                }

                var peer = room.Players.Values.FirstOrDefault(
                    x => string.Equals(x.UserId, player.PlayerId, StringComparison.Ordinal));
                if (peer == null)
                {
                    continue;
                }

                var assignment = BuildRankAssignmentResult(result, snapshot, outcome.Results, player);
                var playerResult = BuildRankedPlayerMatchResult(result, player);
                // The peer lock is taken inside the room lock, so the lock order is room first,
                // then peer.
                lock (peer.SyncRoot)
                {
                    peer.CustomActorProperties["rank_assigment_result_prop"] = assignment;
                    peer.CustomActorProperties["ranked_player_result"] = playerResult;
                    peer.CustomActorProperties["result_rank"] = assignment;
                    peer.CustomActorProperties["target_mmr"] = result.NewMmr;
                    peer.CustomActorProperties["mmr"] = result.NewMmr;
                    peer.CustomActorProperties["current_rank"] = result.NewRank;
                }

                // The wire table passes assignment and playerResult through CloneWireValue, while
                // the peer's properties keep the values as built.
                actorUpdates.Add((peer.ActorNumber, new Hashtable
                {
                    ["rank_assigment_result_prop"] = CloneWireValue(assignment),
                    ["ranked_player_result"] = CloneWireValue(playerResult),
                    ["result_rank"] = CloneWireValue(assignment),
                    ["target_mmr"] = result.NewMmr,
                    ["mmr"] = result.NewMmr,
                    ["current_rank"] = result.NewRank
                }));

                // PenaltyApplied is set for players who abandoned or were kicked. LastMatchRunning
                // is reset to 0, and the other stats are taken from the outcome through a
                // with-expression on the record.
                if (room.RankedRuntime.Participants.TryGetValue(player.PlayerId, out var participant))
                {
                    participant.Abandoned = result.Abandoned;
                    participant.PenaltyApplied = result.Abandoned || result.Kicked;
                    participant.Stats = participant.Stats with
                    {
                        Mmr = result.NewMmr,
                        Rank = result.NewRank,
                        PlayedMatches = result.PlayedMatches,
                        WonMatches = result.WonMatches,
                        CalibrationMatchCount = result.CalibrationMatchCount,
                        CalibrationWonMatches = result.CalibrationWonMatches,
                        BestRank = result.BestRank,
                        LastMatchStatus = result.LastMatchStatus,
                        LastMatchRunning = 0
                    };
                }
            }
        }

        // Each actor broadcast is tried on its own and any failure is swallowed, so the other
        // actors and the room properties are still sent.
        foreach (var (actorNumber, properties) in actorUpdates)
        {
            try
            {
                await BroadcastUdpActorPropertiesAsync(room, channelId, actorNumber, properties, token);
            }
            catch (Exception)
            {
            }
        }

        var finalPlayers = BuildRankedFinalPlayersExact(room, snapshot);
        // On a draw the list is empty. Otherwise it holds the distinct actor numbers on the
        // winning team in ascending order; for example, team-1 actors 7, 3, 7 give [3, 7].
        var winPlayers = snapshot.IsDraw
            ? Array.Empty<int>()
            : snapshot.Players
                .Where(x => x.CurrentTeam == snapshot.WinningTeam)
                .Select(x => x.ActorNumber)
                .Distinct()
                .OrderBy(x => x)
                .ToArray();
        // Only players with a positive actor number who neither abandoned nor were kicked qualify.
        // Ties on Mvp fall back to Score, then Kills, then the lowest actor number; for example,
        // equal Mvp and Score with Kills of 10 and 8 picks the player with 10. If no player
        // qualifies, the result is 0.
        var mvpPlayer = snapshot.Players
            .Where(x => x.ActorNumber > 0 && !x.Abandoned && !x.Kicked)
            .OrderByDescending(x => x.Mvp)
            .ThenByDescending(x => x.Score)
            .ThenByDescending(x => x.Kills)
            .ThenBy(x => x.ActorNumber)
            .Select(x => x.ActorNumber)
            .FirstOrDefault();
        var finalWinTeam = new Hashtable
        {
            ["isDraw"] = snapshot.IsDraw,
            ["isGiveUp"] = snapshot.IsGiveUp,
            ["team"] = snapshot.WinningTeam
        };
        // C2 and RouteToGameStateId both route to FinalStatistics, and ranked_approved is true
        // whether or not the outcome was persisted.
        var roomProperties = new Hashtable
        {
            ["FinalPlayers"] = finalPlayers,
            ["FinalWinTeam"] = finalWinTeam,
            ["WinPlayers"] = winPlayers,
            ["MvpPlayer"] = mvpPlayer,
            ["ranked_finalized"] = true,
            ["ranked_persisted"] = outcome.Persisted,
            ["ranked_approved"] = true,
            ["ranked_cancelled"] = false,
            ["C2"] = (byte)RankedStateRules.FinalStatistics,
            ["RouteToGameStateId"] = (byte)RankedStateRules.FinalStatistics
        };

        lock (room.SyncRoot)
        {
            if (room.RankedRuntime != null)
            {
                // The winner context is stored before publishing so that recovery can rerun with
                // the same winner. The reason prefers give-up over draw and otherwise uses
                // score-limit.
                room.RankedRuntime.PendingWinningTeam = snapshot.WinningTeam;
                room.RankedRuntime.PendingGiveUp = snapshot.IsGiveUp;
                room.RankedRuntime.PendingFinishReason = snapshot.IsGiveUp
                    ? "give-up"
                    : snapshot.IsDraw
                        ? "draw"
                        : "score-limit";
                room.RankedRuntime.AddEvent(
                    "FinalWinnerContextArmed",
                    "",
                    $"team={snapshot.WinningTeam};matchTeam={snapshot.WinningMatchTeam};draw={snapshot.IsDraw};giveUp={snapshot.IsGiveUp}");
            }
        }

        try
        {
            await BroadcastUdpRoomPropertiesAsync(room, channelId, roomProperties, token);
        }
        catch (Exception ex)
        {
            lock (room.SyncRoot)
            {
                // When the publish fails, InProgress is cleared while Completed and
                // RankedEndGateCompleted stay unset, which leaves the room open to
                // SchedulePostMatchRecovery. Retention is at least 1000 ms, so a
                // PostMatchRetentionMs of 500 becomes 1000.
                room.RankedRuntime.FinalizationInProgress = false;
                room.RankedRuntime.PostMatchStartedUtc ??= DateTime.UtcNow;
                room.RankedRuntime.PostMatchKeepUntilUtc =
                    DateTime.UtcNow.AddMilliseconds(Math.Max(1000, _server.RankedOptions.PostMatchRetentionMs));
                room.RankedRuntime.AddEvent("FinalizationAtomic202PublishFailed", "", ex.GetType().Name);
            }
            return;
        }

        lock (room.SyncRoot)
        {
            // PostMatchStartedUtc keeps any earlier value. The keep-until time is pushed forward
            // from now.
            room.RankedEndGateCompleted = true;
            room.RankedRuntime.FinalizationInProgress = false;
            room.RankedRuntime.FinalizationCompleted = true;
            room.RankedRuntime.FinalizationId = outcome.FinalizationId;
            room.RankedRuntime.PostMatchStartedUtc ??= DateTime.UtcNow;
            room.RankedRuntime.PostMatchKeepUntilUtc =
                DateTime.UtcNow.AddMilliseconds(Math.Max(1000, _server.RankedOptions.PostMatchRetentionMs));
            var state = GetUdpRoomState(room);
            room.RankedRuntime.LastPostMatchState = state;
            room.RankedRuntime.AddEvent(
                "FinalizedAtomic202Gate",
                "",
                $"id={outcome.FinalizationId};persisted={outcome.Persisted};state={state};winner={snapshot.WinningTeam}");
        }
    }

    /// <summary>
    /// Clients can reach the post-match states while no result was published, e.g. after the 202
    /// publish failed and cleared FinalizationInProgress. After a short delay the finalization runs
    /// again from the pending context. Casual rooms have no result to recover.
    /// </summary>
    private void SchedulePostMatchRecovery(UdpGameRoom room, byte channelId, int state)
    {
        if (!room.IsRanked)
            return;

        // The task runs detached and swallows every exception, so a failed recovery has no effect
        // on the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1500);
                bool isGiveUp;
                byte? winningTeamOverride;
                string finishReason;
                lock (room.SyncRoot)
                {
                    var runtime = room.RankedRuntime;
                    // The flags are checked again after the delay, because a finalization may have
                    // started or completed in the meantime.
                    if (room.IsDeleting || runtime == null || runtime.FinalizationCompleted || runtime.FinalizationInProgress)
                        return;
                    isGiveUp = runtime.PendingGiveUp;
                    // Only a give-up restores the pending winner and reason. Any other case runs
                    // with no override and a reason such as "post-match-recovery-5" for state 5.
                    winningTeamOverride = isGiveUp ? runtime.PendingWinningTeam : null;
                    finishReason = isGiveUp && !string.IsNullOrWhiteSpace(runtime.PendingFinishReason)
                        ? runtime.PendingFinishReason
                        : $"post-match-recovery-{state}";
                    runtime.AddEvent("PostMatchRecovery", string.Empty, $"state={state}");
                }

                // CancellationToken.None keeps the store retries and broadcasts from being cut
                // short by any caller's token.
                await FinalizeRankedMatchAsync(room, finishReason, isGiveUp, winningTeamOverride, channelId, CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }, CancellationToken.None);
    }

    private async Task HandleConnectCommandAsync(
        IPEndPoint remote,
        PhotonUdpPacketHeader packet,
        byte[] commandBytes,
        PhotonUdpCommandHeader command,
        CancellationToken token)
    {
        // Packets that already carry a peer id, or whose connect body cannot be read, are dropped
        // without a reply.
        if (
            packet.PeerId != PhotonUdpProtocol.UnassignedPeerId
            || !PhotonUdpProtocol.TryReadConnect(commandBytes, out var connect, out _)
        )
        {
            return;
        }

        // The client's MTU is clamped to the range 576–1200, so 1400 becomes 1200 and 500 becomes
        // 576.
        connect = connect with { Mtu = Math.Clamp(connect.Mtu, 576, 1200) };
        var key = EndpointKey(remote);
        var created = false;
        // A session for the same endpoint is reused when one exists, and created is true only when
        // this call ran the factory.
        var session = _sessions.GetOrAdd(key, _ =>
        {
            created = true;
            return new PhotonUdpPeerSession(AllocatePeerId(), remote, packet.Challenge, connect);
        });

        var previousChallenge = session.Challenge;
        lock (session.SyncRoot)
        {
            // An existing session with a new challenge means the client reconnected. A challenge
            // that was already retired marks a stale packet and is ignored; otherwise the current
            // challenge is retired and the transport epoch reset.
            if (!created && packet.Challenge != session.Challenge)
            {
                if (session.RetiredChallenges.Contains(packet.Challenge))
                {
                    return;
                }

                session.RetiredChallenges.Add(session.Challenge);
                // The retired set is trimmed so it holds no more than 16 challenges.
                while (session.RetiredChallenges.Count > 16)
                {
                    session.RetiredChallenges.Remove(session.RetiredChallenges.First());
                }

                ResetTransportEpoch(session);
            }

            session.LastSeenUtc = DateTime.UtcNow;
            session.EndPoint = CloneEndpoint(remote);
            session.Connect = connect;
            session.Challenge = packet.Challenge;
            session.LastClientSentTime = packet.SentTime;
            session.LastClientReliableSequence = command.ReliableSequenceNumber;
        }

        // The old transport key is removed only while it still maps to this session, because the
        // KeyValuePair removal matches both key and value.
        if (!created && previousChallenge != packet.Challenge)
        {
            ((ICollection<KeyValuePair<ulong, PhotonUdpPeerSession>>)_sessionsByTransport).Remove(
                new KeyValuePair<ulong, PhotonUdpPeerSession>(TransportKey(session.PeerId, previousChallenge), session));
        }
        _sessionsByTransport[TransportKey(session.PeerId, session.Challenge)] = session;

        byte[] packetBytes;
        lock (session.SyncRoot)
        {
            // While an existing session has not yet acknowledged verify, the cached packet is
            // resent with its original reliable sequence, so no new sequence is used.
            if (!created
                && !session.VerifyAcknowledged
                && session.LastVerifyPacket is { Length: > 0 } lastVerifyPacket)
            {
                packetBytes = lastVerifyPacket;
                session.LastVerifySentUtc = DateTime.UtcNow;
            }
            else
            {
                // A fresh verify packet takes the next reliable sequence, is cached for resends
                // and is tracked on the control channel for reliable delivery.
                var reliableSequence = session.NextOutgoingReliableSequence++;
                packetBytes = PhotonUdpProtocol.BuildConnectAcceptedPacket(
                    session.PeerId,
                    session.Challenge,
                    CurrentTickCount(),
                    command.ReliableSequenceNumber,
                    packet.SentTime,
                    connect,
                    reliableSequence);
                session.VerifyReliableSequence = reliableSequence;
                session.LastVerifyPacket = packetBytes;
                session.LastVerifySentUtc = DateTime.UtcNow;
                TrackReliablePacketLocked(session, PhotonUdpProtocol.ControlChannel, reliableSequence, packetBytes, "verify-connect");
            }
        }

        // The send happens after the session lock is released.
        await _udp.SendAsync(packetBytes, remote, token);
    }
}
