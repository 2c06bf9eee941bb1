/*
 * Runs the ranked-match bookkeeping for a UDP game room: recording participant disconnects and
 * reconnect deadlines, turning raw combat counters into per-match stats, logging master-client
 * changes, and deciding when a match ends by team forfeit or total absence. UpdateRankedRoomAsync
 * is the periodic tick. It takes room.SyncRoot in short sections, collects work while holding the
 * lock, and then awaits store writes and finalization outside it. Methods ending in Locked expect
 * the caller to already hold room.SyncRoot. Shared state lives on room.RankedRuntime, whose
 * RunningMarked, FinalizationScheduled, FinalizationInProgress and FinalizationCompleted flags
 * decide which steps a tick may still take.
 */
using System.Net.Sockets;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Maps a current side (1 or 2) to a match team. Once team scores are initialized, it returns
    /// the stored side mapping. Otherwise the match teams (0 or 1) of participants on that side
    /// vote, and a tie goes to the lower key. For example, three participants on side 1 with
    /// MatchTeam 0 and two with MatchTeam 1 give 0, and a 2-to-2 split also gives 0.
    /// </summary>
    private byte ResolveMatchTeamForCurrentTeamLocked(UdpGameRoom room, byte currentTeam)
    {
        // byte.MaxValue is 255, the same "unknown" value that DefaultIfEmpty yields below.
        var runtime = room.RankedRuntime; if (runtime == null) return byte.MaxValue;
        // A currentTeam other than 1 or 2 falls through to the vote even after the scores are
        // initialized.
        if (runtime.MatchTeamScoresInitialized)
        {
            if (currentTeam == 1) return runtime.CurrentTrMatchTeam;
            if (currentTeam == 2) return runtime.CurrentCtMatchTeam;
        }

        return runtime.Participants.Values
            .Where(x => x.CurrentTeam == currentTeam && x.MatchTeam <= 1)
            .GroupBy(x => x.MatchTeam)
            .OrderByDescending(x => x.Count())
            .ThenBy(x => x.Key)
            .Select(x => x.Key)
            .DefaultIfEmpty((byte)255)
            .First();
    }

    /// <summary>
    /// Persists the "running" state at most once per match. A per-room semaphore serializes
    /// concurrent callers so two store writes cannot race. The room lock is held only while the
    /// snapshot is built, because the store call is awaited. Returns true if the match was already
    /// marked or the store accepted the write. On refusal or an exception it returns false and
    /// leaves RunningMarked unset, so a later call tries again.
    /// </summary>
    private async Task<bool> EnsureUdpRankedRunningPersistedAsync(UdpGameRoom room)
    {
        // Gates are keyed by room name and created on first use, so every caller for the same room
        // shares one semaphore.
        var gate = _rankedRunningGates.GetOrAdd(room.Name, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            UdpRankedMatchSnapshot snapshot;
            lock (room.SyncRoot)
            {
                // Creates the runtime lazily, passing the room's "C0" custom property converted to
                // a string.
                if (room.RankedRuntime == null)
                    InitializeUdpRankedRuntime(room, Convert.ToString(room.CustomProperties["C0"]));
                if (room.RankedRuntime!.RunningMarked)
                    return true;
                // ??= keeps the first start time when an earlier persist attempt failed and this
                // is a retry.
                room.RankedRuntime.StartedUtc ??= DateTime.UtcNow;
                snapshot = BuildRankedSnapshot(room, "running");
            }

            try
            {
                if (!await _server.RankedStore.MarkUdpRunningAsync(snapshot))
                    return false;

                lock (room.SyncRoot)
                {
                    // The runtime is read again under the lock after the await. The flag and event
                    // are set only if a runtime is still present.
                    if (room.RankedRuntime != null)
                    {
                        room.RankedRuntime.RunningMarked = true;
                        room.RankedRuntime.AddEvent("MatchRunning", string.Empty, "match=" + snapshot.MatchId);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Records a ranked participant going offline. An unknown user is registered first, and a
    /// participant who has already exited terminally is ignored. The first call stamps the
    /// disconnect time, counts the disconnect and sets the reconnect deadline to now plus the
    /// grace. Repeated calls keep the original time and the first non-blank reason, and only fill
    /// in a missing deadline.
    /// </summary>
    private void MarkUdpRankedDisconnectedLocked(UdpGameRoom room, PhotonUdpPeerSession session, string reason)
    {
        if (!room.IsRanked || room.RankedRuntime == null || string.IsNullOrWhiteSpace(session.UserId))
            return;

        if (!room.RankedRuntime.Participants.TryGetValue(session.UserId, out var participant))
            participant = RegisterUdpRankedParticipantLocked(room, session, false);

        if (participant.TerminalExit)
            return;

        var now = DateTime.UtcNow;
        if (participant.DisconnectedUtc == null)
        {
            participant.DisconnectedUtc = now;
            participant.DisconnectCount++;
            participant.ReconnectDeadlineUtc = now.AddMilliseconds(GetEffectiveRankedReconnectGraceMs());
            participant.ExitReason = reason;
        }
        else
        {
            participant.ReconnectDeadlineUtc ??= participant.DisconnectedUtc.Value.AddMilliseconds(GetEffectiveRankedReconnectGraceMs());
            participant.ExitReason = string.IsNullOrWhiteSpace(participant.ExitReason) ? reason : participant.ExitReason;
        }

        // Restores the frozen match team from room.RankedMatchTeams when one exists, then derives
        // the current side from that match team.
        participant.MatchTeam = room.RankedMatchTeams.TryGetValue(participant.PlayerId, out var frozenTeam) ? frozenTeam : participant.MatchTeam;
        participant.CurrentTeam = ResolveCurrentTeamForMatchTeamLocked(room, participant.MatchTeam);
        RefreshParticipantCombatStatsLocked(participant, session);
        room.RankedRuntime.AddEvent("PlayerDisconnected", participant.PlayerId,
            $"actor={session.ActorNumber};reason={reason};deadline={participant.ReconnectDeadlineUtc:O}");
        // Values are copied into locals so the background task below reads no room state outside
        // the lock.
        var disconnectMode = room.RankedRuntime.Mode;
        var disconnectMatchId = GetCanonicalRankedMatchIdLocked(room);
        var disconnectPlayerId = participant.PlayerId;
        var disconnectRoomId = room.Name;
        // DisconnectedUtc is always set by this point, so the store gets the first disconnect time
        // rather than the time of a repeat call.
        var disconnectObservedUtc = participant.DisconnectedUtc ?? now;
        if (!string.Equals(reason, "explicit-leave", StringComparison.OrdinalIgnoreCase))
        {
            // Fire-and-forget. Store failures are swallowed so they never reach the caller, who
            // holds the room lock. An "explicit-leave" is not written here.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _server.RankedStore.MarkUdpDisconnectedAsync(
                        disconnectPlayerId,
                        disconnectMode,
                        disconnectMatchId,
                        disconnectRoomId,
                        reason,
                        disconnectObservedUtc);
                }
                catch (Exception)
                {
                }
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Reads the actor's counters, clamping each negative value to 0. Before a baseline is
    /// captured, the cached values are the raw totals. After that, each cached value is the current
    /// counter minus its baseline. For example, a kills baseline of 5 and a current count of 8
    /// cache 3.
    /// </summary>
    private static void RefreshParticipantCombatStatsLocked(UdpRankedParticipantRuntime participant, PhotonUdpPeerSession session)
    {
        int currentKills = Math.Max(0, GetUdpActorInt(session, "kills", 0));
        // Deaths fall back from "death" to "deaths", and damage falls back from "damage" to
        // "total_damage".
        int currentDeaths = Math.Max(0, GetUdpActorInt(session, "death", GetUdpActorInt(session, "deaths", 0)));
        int currentAssists = Math.Max(0, GetUdpActorInt(session, "assists", 0));
        int currentScore = Math.Max(0, GetUdpActorInt(session, "score", 0));
        int currentMvp = Math.Max(0, GetUdpActorInt(session, "mvp", 0));
        int currentDamage = Math.Max(0, GetUdpActorInt(session, "damage", GetUdpActorInt(session, "total_damage", 0)));

        if (!participant.CombatBaselineCaptured)
        {
            participant.CachedKills = currentKills;
            participant.CachedDeaths = currentDeaths;
            participant.CachedAssists = currentAssists;
            participant.CachedScore = currentScore;
            participant.CachedMvp = currentMvp;
            participant.CachedDamage = currentDamage;
            return;
        }

        // A counter that dropped below its baseline has been reset, so the baseline becomes 0 and
        // the raw value is cached. For example, a baseline of 5 with a current count of 2 caches 2
        // rather than 0.
        if (currentKills < participant.KillsBaseline) participant.KillsBaseline = 0;
        if (currentDeaths < participant.DeathsBaseline) participant.DeathsBaseline = 0;
        if (currentAssists < participant.AssistsBaseline) participant.AssistsBaseline = 0;
        if (currentScore < participant.ScoreBaseline) participant.ScoreBaseline = 0;
        if (currentMvp < participant.MvpBaseline) participant.MvpBaseline = 0;
        if (currentDamage < participant.DamageBaseline) participant.DamageBaseline = 0;

        participant.CachedKills = Math.Max(0, currentKills - participant.KillsBaseline);
        participant.CachedDeaths = Math.Max(0, currentDeaths - participant.DeathsBaseline);
        participant.CachedAssists = Math.Max(0, currentAssists - participant.AssistsBaseline);
        participant.CachedScore = Math.Max(0, currentScore - participant.ScoreBaseline);
        participant.CachedMvp = Math.Max(0, currentMvp - participant.MvpBaseline);
        participant.CachedDamage = Math.Max(0, currentDamage - participant.DamageBaseline);
    }

    /// <summary>
    /// Ignored for unranked rooms, for a master that did not change, and when there is no runtime.
    /// Each real change bumps MasterEpoch by one and mirrors the new value into the room's
    /// "master_epoch" custom property.
    /// </summary>
    private void RecordUdpMasterTransitionLocked(UdpGameRoom room, int oldMaster, int newMaster, string reason)
    {
        if (!room.IsRanked || oldMaster == newMaster || room.RankedRuntime == null)
            return;

        room.RankedRuntime.MasterEpoch++;
        room.CustomProperties["master_epoch"] = room.RankedRuntime.MasterEpoch;
        room.RankedRuntime.MasterHistory.Add(new RankedMasterTransition
        {
            AtUtc = DateTime.UtcNow,
            OldActor = oldMaster,
            NewActor = newMaster,
            Reason = reason
        });
        room.RankedRuntime.AddEvent("MasterChanged", string.Empty, $"{oldMaster}->{newMaster};reason={reason}");
    }

    /// <summary>
    /// After an explicit exit, back-dates the "missing since" timestamps by the full grace period,
    /// so the next tick's forfeit check finds the grace already elapsed. The method does nothing
    /// before the match has started, once finalization has begun or completed, or for participants
    /// outside match teams 0 and 1.
    /// </summary>
    private void AccelerateTerminalEvaluationAfterExplicitExitLocked(UdpGameRoom room, UdpRankedParticipantRuntime participant, string reason)
    {
        var runtime = room.RankedRuntime;
        if (runtime == null || runtime.FinalizationCompleted || runtime.FinalizationInProgress)
            return;
        // The match counts as started if it was persisted as running, has a start time, was
        // approved, or has left the pre-start states.
        var matchStarted = runtime.RunningMarked ||
            runtime.StartedUtc != null ||
            GetUdpRoomBool(room, "ranked_approved", false) ||
            !RankedStateRules.IsPreStart(GetUdpRoomState(room));
        if (!matchStarted || participant.MatchTeam > 1)
            return;

        var now = DateTime.UtcNow;
        // A participant is active when it has not exited terminally, has not been kicked and is
        // not disconnected.
        var hasActive0 = runtime.Participants.Values.Any(x => x.MatchTeam == 0 && x.TerminalExit == false && x.Kicked == false && x.DisconnectedUtc == null);
        var hasActive1 = runtime.Participants.Values.Any(x => x.MatchTeam == 1 && x.TerminalExit == false && x.Kicked == false && x.DisconnectedUtc == null);
        // Both graces are floored at 10000 ms.
        var forfeitGrace = TimeSpan.FromMilliseconds(Math.Max(10000, _server.RankedOptions.TeamForfeitGraceMs));
        var allPlayersGrace = TimeSpan.FromMilliseconds(Math.Max(10000, _server.RankedOptions.AllPlayersMissingGraceMs));
        // With a configured grace of 3000 ms, the floor raises it to 10000 ms. MissingSince then
        // becomes now minus 10 s, which already meets the tick's threshold. If both teams are
        // still active, no timestamp changes, but the event is still logged.
        if (!hasActive0 && hasActive1)
            runtime.MatchTeam0MissingSinceUtc = now.Subtract(forfeitGrace);
        else if (!hasActive1 && hasActive0)
            runtime.MatchTeam1MissingSinceUtc = now.Subtract(forfeitGrace);
        else if (!hasActive0 && !hasActive1)
        {
            runtime.MatchTeam0MissingSinceUtc = now.Subtract(forfeitGrace);
            runtime.MatchTeam1MissingSinceUtc = now.Subtract(forfeitGrace);
            runtime.AllPlayersMissingSinceUtc = now.Subtract(allPlayersGrace);
        }

        runtime.AddEvent(
            "TerminalEvaluationAccelerated",
            participant.PlayerId,
            $"reason={reason};team={participant.MatchTeam};active0={hasActive0};active1={hasActive1}");
    }

    /// <summary>
    /// The periodic ranked tick, run in order: a watchdog for the game-end-request state,
    /// reconnect-grace expiry, the forfeit or all-absent timeout, a heartbeat at most every 10 s,
    /// and finally vote processing. Starting finalization ends the tick early, so later phases,
    /// including votes, are skipped for that tick.
    /// </summary>
    private async Task UpdateRankedRoomAsync(UdpGameRoom room, CancellationToken token)
    {
        var watchdogTrigger = false;
        lock (room.SyncRoot)
        {
            var runtime = room.RankedRuntime;
            if (runtime == null || runtime.FinalizationCompleted)
                return;
            var state = GetUdpRoomState(room);
            // Finalization is scheduled only once. Post-match retention lasts at least 1000 ms.
            if (state == RankedStateRules.RankedGameEndRequest && !runtime.FinalizationInProgress && !runtime.FinalizationScheduled)
            {
                runtime.FinalizationScheduled = true;
                runtime.PostMatchStartedUtc ??= DateTime.UtcNow;
                runtime.PostMatchKeepUntilUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(1000, _server.RankedOptions.PostMatchRetentionMs));
                runtime.AddEvent("FinalizationRetryScheduled", string.Empty, "watchdog-state-201");
                watchdogTrigger = true;
            }
        }

        if (watchdogTrigger)
        {
            // Finalization runs in the background, and this tick returns without checking
            // penalties, forfeits or heartbeats.
            _ = Task.Run(() => FinalizeRankedMatchAsync(room, "watchdog-state-201", false, null, 0, CancellationToken.None), CancellationToken.None);
            return;
        }
        // Penalties are gathered under the lock and applied afterwards, because
        // FinalizeRankedParticipantExitAsync is awaited.
        var pendingPenalties = new List<(UdpRankedParticipantRuntime Participant, string Reason, bool Kicked)>();

        lock (room.SyncRoot)
        {
            var runtime = room.RankedRuntime;
            if (runtime == null || runtime.FinalizationCompleted)
                return;

            var now = DateTime.UtcNow;
            // Same "match started" test as in AccelerateTerminalEvaluationAfterExplicitExitLocked.
            // Before the start, disconnects never expire into penalties.
            if (runtime.StartedUtc != null || runtime.RunningMarked || GetUdpRoomBool(room, "ranked_approved", false) || !RankedStateRules.IsPreStart(GetUdpRoomState(room)))
            {
                foreach (var participant in runtime.Participants.Values)
                {
                    // Skips connected participants and those already exited, kicked, or being
                    // penalized or already penalized.
                    if (participant.DisconnectedUtc == null || participant.TerminalExit || participant.Kicked || participant.PenaltyApplying || participant.PenaltyApplied)
                        continue;
                    // A missing deadline is filled from the disconnect time. With a 30000 ms
                    // grace, a player gone for 5 s is skipped, while one gone for 31 s becomes
                    // abandon-pending.
                    participant.ReconnectDeadlineUtc ??= participant.DisconnectedUtc.Value.AddMilliseconds(GetEffectiveRankedReconnectGraceMs());
                    if (now < participant.ReconnectDeadlineUtc.Value)
                        continue;

                    participant.AbandonPending = true;
                    participant.AbandonPendingUtc ??= now;
                    // An earlier reason, such as the disconnect reason, wins over the generic
                    // expiry reason.
                    participant.ExitReason = string.IsNullOrWhiteSpace(participant.ExitReason) ? "reconnect-grace-expired" : participant.ExitReason;
                    runtime.AddEvent("ReconnectGraceExpired", participant.PlayerId, participant.ExitReason);
                    pendingPenalties.Add((participant, participant.ExitReason, false));
                }
            }
        }

        foreach (var item in pendingPenalties)
        {
            // Each failure is swallowed so that one participant's error does not stop the
            // penalties for the rest.
            try
            {
                await FinalizeRankedParticipantExitAsync(room, item.Participant, item.Kicked, item.Reason);
            }
            catch (Exception)
            {
            }
        }

        byte? forfeitWinner = null;
        var forfeitReason = string.Empty;
        var allPlayersAbsentTimeout = false;
        lock (room.SyncRoot)
        {
            var runtime = room.RankedRuntime;
            // Forfeit checks run only after the running state has been persisted and while no
            // finalization is scheduled, running or done.
            if (runtime != null && runtime.RunningMarked && !runtime.FinalizationCompleted && !runtime.FinalizationInProgress && !runtime.FinalizationScheduled)
            {
                var now = DateTime.UtcNow;
                var tr = runtime.Participants.Values.Where(x => x.MatchTeam == 0).ToArray();
                var ct = runtime.Participants.Values.Where(x => x.MatchTeam == 1).ToArray();
                var activeTr = tr.Count(x => x.TerminalExit == false && x.Kicked == false && x.DisconnectedUtc == null);
                var activeCt = ct.Count(x => x.TerminalExit == false && x.Kicked == false && x.DisconnectedUtc == null);

                // Both teams must have members. A team with no participants never counts as
                // missing.
                if (tr.Length > 0 && ct.Length > 0 && activeTr == 0 && activeCt == 0)
                {
                    runtime.MatchTeam0MissingSinceUtc ??= now;
                    runtime.MatchTeam1MissingSinceUtc ??= now;
                    runtime.AllPlayersMissingSinceUtc ??= now;
                    // The all-absent grace is floored at 10000 ms. Each timestamp keeps its first
                    // value across ticks, so the wait is measured from when absence began.
                    var allPlayersGraceMs = Math.Max(10000, _server.RankedOptions.AllPlayersMissingGraceMs);
                    if (now - runtime.AllPlayersMissingSinceUtc.Value >= TimeSpan.FromMilliseconds(allPlayersGraceMs))
                    {
                        allPlayersAbsentTimeout = true;
                        forfeitReason = "all-players-absent-timeout";
                    }
                }
                else
                {
                    // At least one team still has someone active, so the all-absent timer
                    // restarts.
                    runtime.AllPlayersMissingSinceUtc = null;
                    // Team 0 is gone while team 1 still has players. Team 0's timer runs, team 1's
                    // is cleared, and the winner is the current side of match team 1.
                    if (tr.Length > 0 && activeTr == 0 && activeCt > 0)
                    {
                        runtime.MatchTeam0MissingSinceUtc ??= now;
                        runtime.MatchTeam1MissingSinceUtc = null;
                        if (now - runtime.MatchTeam0MissingSinceUtc.Value >= TimeSpan.FromMilliseconds(Math.Max(10000, _server.RankedOptions.TeamForfeitGraceMs)))
                        {
                            forfeitWinner = ResolveCurrentTeamForMatchTeamLocked(room, 1);
                            forfeitReason = "technical-forfeit-match-team-0";
                        }
                    }
                    else if (ct.Length > 0 && activeCt == 0 && activeTr > 0)
                    {
                        runtime.MatchTeam1MissingSinceUtc ??= now;
                        runtime.MatchTeam0MissingSinceUtc = null;
                        if (now - runtime.MatchTeam1MissingSinceUtc.Value >= TimeSpan.FromMilliseconds(Math.Max(10000, _server.RankedOptions.TeamForfeitGraceMs)))
                        {
                            forfeitWinner = ResolveCurrentTeamForMatchTeamLocked(room, 0);
                            forfeitReason = "technical-forfeit-match-team-1";
                        }
                    }
                    else
                    {
                        // Both teams are active, or a team has no members, so both timers clear
                        // and any later absence starts a fresh grace.
                        runtime.MatchTeam0MissingSinceUtc = null;
                        runtime.MatchTeam1MissingSinceUtc = null;
                    }
                }

                if (forfeitWinner.HasValue || allPlayersAbsentTimeout)
                {
                    // Setting the flag under the lock stops another tick from also starting
                    // finalization.
                    runtime.FinalizationScheduled = true;
                    runtime.AddEvent("AuthoritativeTimeoutFinish", string.Empty, forfeitReason);
                }
            }
        }

        if (forfeitWinner.HasValue || allPlayersAbsentTimeout)
        {
            // An all-absent timeout passes 0 as the winner argument. A forfeit passes the winning
            // side.
            await FinalizeRankedMatchAsync(room, forfeitReason, false, allPlayersAbsentTimeout ? 0 : forfeitWinner, 0, CancellationToken.None);
            return;
        }
        UdpRankedMatchSnapshot? heartbeatSnapshot = null;
        lock (room.SyncRoot)
        {
            var runtime = room.RankedRuntime;
            var now = DateTime.UtcNow;
            // LastHeartbeatPersistUtc advances before the write, so a failed heartbeat waits
            // another 10 s instead of retrying every tick.
            if (runtime != null && runtime.RunningMarked && !runtime.FinalizationCompleted && now - runtime.LastHeartbeatPersistUtc >= TimeSpan.FromSeconds(10))
            {
                runtime.LastHeartbeatPersistUtc = now;
                heartbeatSnapshot = BuildRankedSnapshot(room, "heartbeat");
            }
        }
        if (heartbeatSnapshot != null)
        {
            // Heartbeat failures are ignored, and the tick goes on to votes.
            try { await _server.RankedStore.HeartbeatUdpMatchAsync(heartbeatSnapshot); } catch (Exception) { }
        }

        await TickUdpVotesAsync(room, token);
    }
}
