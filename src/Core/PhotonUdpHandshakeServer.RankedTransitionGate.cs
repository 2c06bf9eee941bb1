/*
 * Gates the ranked-match state changes that a client asks for in a room. It takes a room, a
 * requested state and the sending actor, and runs only the branch for that state. Each branch
 * reads or changes `room.RankedRuntime`, the in-progress flags and custom properties under
 * `room.SyncRoot`, and does its broadcasts and persistence outside the lock. The start and
 * team-swap gates set their in-progress flag in the same lock as the check and clear it in
 * `finally`, so overlapping requests for the same gate return early. An end request queues
 * finalization on a background task, and `FinalStatistics` clears the pending give-up data.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Any requested state not matched by a branch below returns with no effect. Broadcasts take
    /// `token`, but finalization runs with `CancellationToken.None`.
    /// </summary>
    private async Task RunRankedTransitionGateAsync(UdpGameRoom room, byte channelId, int requestedState, int senderActor, CancellationToken token)
    {
        // These seven control states are accepted only from the current master. Other states, such
        // as `TeamSwap` and `TeamSwapEnd`'s neighbours outside this list, pass from any actor.
        if (requestedState == RankedStateRules.RoundStarting || requestedState == RankedStateRules.RankedGameStartRequest || requestedState == RankedStateRules.RankedPauseStarting
            || requestedState == RankedStateRules.TeamSwapStartRequest || requestedState == RankedStateRules.TeamSwapEnd
            || requestedState == RankedStateRules.RankedGameEndRequest || requestedState == RankedStateRules.FinalStatistics)
        {
            bool actorMatchesMaster;
            lock (room.SyncRoot)
            {
                // Both ids must be positive, so an actor id of 0 cannot match a room with no
                // master set (`MasterClientId` 0).
                actorMatchesMaster = senderActor > 0 && room.MasterClientId > 0 && senderActor == room.MasterClientId;
            }
            if (!actorMatchesMaster)
                return;
        }

        if (requestedState == RankedStateRules.RankedGameStartRequest)
        {
            lock (room.SyncRoot)
            {
                // A deleting or cancelled room gets no start approval.
                if (room.IsDeleting || GetUdpRoomBool(room, "ranked_cancelled", false))
                    return;

                int activeCount = GetActivePlayerCount(room);
                int required = GetRankedRequiredPlayers(room);
                if (activeCount < required)
                {
                    // `??=` keeps the moment the room first fell short, so repeated start requests
                    // while short do not move it. It is cleared at the next line once enough
                    // players are active.
                    room.RankedMissingSinceUtc ??= DateTime.UtcNow;
                    return;
                }

                room.RankedMissingSinceUtc = null;
                // The runtime is created once, with its mode taken from the "C0" property and the
                // room name.
                room.RankedRuntime ??= new UdpRankedRuntime { Mode = RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name) };
                // The check and the set below share one lock, so only one caller runs the start
                // gate at a time.
                if (room.RankedGateInProgress)
                    return;

                room.RankedGateInProgress = true;
                room.RankedRuntime.StartGateEpoch = room.RankedRuntime.MasterEpoch;
                room.RankedRuntime.StartApprovedUtc ??= DateTime.UtcNow;
            }

            try
            {
                // If persisting the running state returns false, no approval is sent. The
                // `finally` still clears the gate flag.
                if (!await EnsureUdpRankedRunningPersistedAsync(room))
                    return;

                // Warmup combat stats are reset before approval and the `RoundStarting` route go
                // out.
                await ResetUdpRankedWarmupCombatStatsAsync(room, channelId, token);
                await BroadcastUdpRoomPropertiesAsync(room, channelId, new Hashtable { { "ranked_approved", true }, { "ranked_cancelled", false }, { "RouteToGameStateId", (byte)RankedStateRules.RoundStarting } }, token);

                bool cancelled;
                lock (room.SyncRoot)
                {
                    // Cancellation may have been set while the awaits ran, so it is read again
                    // under the lock.
                    cancelled = room.IsDeleting || GetUdpRoomBool(room, "ranked_cancelled", false);
                }

                if (cancelled)
                {
                    // The approval just broadcast is retracted, and clients are routed to
                    // `GameFailed` with the not-all-connected error.
                    await BroadcastUdpRoomPropertiesAsync(room, channelId, new Hashtable
                    {
                        { "ranked_approved", false },
                        { "ranked_cancelled", true },
                        { "GameFailedErrorMsg", NotAllPlayersConnectedErrorJson },
                        { "RouteToGameStateId", (byte)RankedStateRules.GameFailed }
                    }, token);
                }
            }
            finally
            {
                // Clears the gate on every exit, including an early return, an exception or
                // cancellation of `token`.
                lock (room.SyncRoot)
                    room.RankedGateInProgress = false;
            }
            return;
        }

        if (requestedState == RankedStateRules.RoundStarting || requestedState == RankedStateRules.RankedPauseStarting)
        {
            int currentActiveCount;
            int currentRequired;
            lock (room.SyncRoot)
            {
                currentActiveCount = GetActivePlayerCount(room);
                currentRequired = GetRankedRequiredPlayers(room);
                // `StartApprovedUtc` is stamped only when a runtime already exists. This branch
                // never creates one.
                if (currentActiveCount >= currentRequired && room.RankedRuntime != null)
                    room.RankedRuntime.StartApprovedUtc ??= DateTime.UtcNow;
            }

            // Uses the counts captured under the lock. When the room is short, nothing is
            // persisted and no pause is consumed.
            if (currentActiveCount >= currentRequired)
            {
                await EnsureUdpRankedRunningPersistedAsync(room);
                if (requestedState == RankedStateRules.RankedPauseStarting)
                    await ConsumeUdpPauseAsync(room, channelId, token);
            }
            return;
        }

        if (requestedState == RankedStateRules.TeamSwapStartRequest)
        {
            // Votes are stopped before the cancellation check, so they stop even in a cancelled
            // room.
            await StopUdpVotesAsync(room, "team-swap-start-request", token);

            lock (room.SyncRoot)
            {
                if (room.IsDeleting || GetUdpRoomBool(room, "ranked_cancelled", false))
                    return;

                int activeCount = GetActivePlayerCount(room);
                int required = GetRankedRequiredPlayers(room);

                room.RankedRuntime ??= new UdpRankedRuntime { Mode = RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name) };
                // The state is recorded before the duplicate check, so repeated requests are still
                // observed.
                ObserveUdpRankedStateLocked(room, RankedStateRules.TeamSwapStartRequest);

                // `TeamSwapRouteSent` stays true after a successful broadcast, so later requests
                // return here.
                if (room.RankedTeamSwapGateInProgress || room.RankedRuntime.TeamSwapRouteSent)
                    return;

                // Scores are captured and the side swap is committed in the same lock that claims
                // the gate, before any client is routed.
                CaptureMatchTeamScoresLocked(room);
                CommitUdpRankedSideSwapLocked(room, "state-110-gate");
                room.RankedTeamSwapGateInProgress = true;
                room.RankedRuntime.TeamSwapRouteSent = true;
                room.RankedRuntime.TeamSwapGateEpoch = room.RankedRuntime.MasterEpoch;
            }

            bool swapRouteSent = false;
            try
            {
                await BroadcastUdpRoomPropertiesAsync(room, channelId, new Hashtable
                {
                    { "RouteToGameStateId", (byte)RankedStateRules.TeamSwap }
                }, token);
                // Set only once the broadcast completes. If the broadcast throws, the `finally`
                // resets `TeamSwapRouteSent` so a later request can try again.
                swapRouteSent = true;

                ScheduleUdpRankedPost112SwapCompletion(room, channelId);
            }
            finally
            {
                lock (room.SyncRoot)
                {
                    room.RankedTeamSwapGateInProgress = false;
                    if (!swapRouteSent && room.RankedRuntime != null)
                        room.RankedRuntime.TeamSwapRouteSent = false;
                }
            }
            return;
        }

        if (requestedState == RankedStateRules.TeamSwapEnd)
        {
            // The end of a team swap applies the physical swap directly, with no gate flag.
            await ApplyUdpRankedPhysicalTeamSwapAsync(room, channelId, token);
            return;
        }

        if (requestedState == RankedStateRules.RankedGameEndRequest)
        {
            bool finalizationQueued = false;
            lock (room.SyncRoot)
            {
                room.RankedRuntime ??= new UdpRankedRuntime { Mode = RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name) };

                // These three flags together let finalization be queued at most once per runtime.
                if (!room.RankedRuntime.FinalizationCompleted
                    && !room.RankedRuntime.FinalizationInProgress
                    && !room.RankedRuntime.FinalizationScheduled)
                {
                    room.RankedRuntime.FinalizationScheduled = true;
                    room.RankedRuntime.EndGateEpoch = room.RankedRuntime.MasterEpoch;
                    room.RankedRuntime.PostMatchStartedUtc ??= DateTime.UtcNow;
                    // Retention has a floor of 1000 ms: an option of 0 gives 1000, and 5000 gives
                    // 5000.
                    room.RankedRuntime.PostMatchKeepUntilUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(1000, this._server.RankedOptions.PostMatchRetentionMs));
                    finalizationQueued = true;
                }
            }

            if (finalizationQueued)
            {
                bool isGiveUp;
                byte? winningTeamOverride;
                string? finishReason;

                lock (room.SyncRoot)
                {
                    var runtime = room.RankedRuntime!;
                    isGiveUp = runtime.PendingGiveUp;
                    // The winning-team override applies only to a give-up. The reason falls back
                    // to "client-end-request-201" when there is no give-up or the pending reason
                    // is blank.
                    winningTeamOverride = isGiveUp ? runtime.PendingWinningTeam : null;
                    finishReason = isGiveUp && !string.IsNullOrWhiteSpace(runtime.PendingFinishReason)
                        ? runtime.PendingFinishReason
                        : "client-end-request-201";
                }

                int finalState;
                double finalTime;
                object? finalHash;

                lock (room.SyncRoot)
                {
                    if (room.CustomProperties["FinalPlayers"] is IDictionary previousFinalSnapshot)
                    {
                        int playerCount = previousFinalSnapshot.Count;
                    }

                    finalState = GetUdpRoomInt(room, "RouteToGameStateId", 0);
                    finalTime = room.CustomProperties.Contains("Time") && room.CustomProperties["Time"] != null
                        ? Convert.ToDouble(room.CustomProperties["Time"])
                        : 0d;
                    finalHash = room.CustomProperties.Contains("Hash") ? room.CustomProperties["Hash"] : null;
                }

                // Fire-and-forget on the thread pool with `CancellationToken.None`, so
                // finalization does not depend on this request's token, and its outcome is not
                // awaited here.
                _ = Task.Run(() => FinalizeRankedMatchAsync(room, finishReason, isGiveUp, winningTeamOverride, channelId, CancellationToken.None), CancellationToken.None);
            }
            return;
        }

        if (requestedState == RankedStateRules.FinalStatistics)
        {
            lock (room.SyncRoot)
            {
                IDictionary? snapshot202 = room.CustomProperties["FinalPlayers"] as IDictionary;
                int count202 = snapshot202?.Count ?? 0;
                int route202 = GetUdpRoomInt(room, "RouteToGameStateId", 0);
                double time202 = room.CustomProperties.Contains("Time") && room.CustomProperties["Time"] != null
                    ? Convert.ToDouble(room.CustomProperties["Time"])
                    : 0d;
                object? hash202 = room.CustomProperties.Contains("Hash") ? room.CustomProperties["Hash"] : null;

                if (room.RankedRuntime != null)
                {
                    room.RankedRuntime.LastPostMatchState = RankedStateRules.FinalStatistics;
                    // Pending give-up data is cleared so a later end request does not reuse it.
                    room.RankedRuntime.PendingGiveUp = false;
                    room.RankedRuntime.PendingWinningTeam = 0;
                    room.RankedRuntime.PendingFinishReason = string.Empty;
                    // Time is logged with three decimals, so 12.5 becomes "12.500".
                    room.RankedRuntime.AddEvent("Native202Observed", string.Empty, $"players={count202};time={time202:0.000};hash={hash202};route={route202}");
                }
            }
            return;
        }

        if (requestedState == RankedStateRules.TeamSwap)
        {
            lock (room.SyncRoot)
            {
                _ = room.RankedRuntime?.TeamSwapCycleId;
                _ = room.RankedRuntime?.CurrentTrMatchTeam;
                _ = room.RankedRuntime?.CurrentCtMatchTeam;
            }
            // A `TeamSwap` report from any actor schedules swap completion again, as the team-swap
            // start gate does after its broadcast.
            ScheduleUdpRankedPost112SwapCompletion(room, channelId);
        }
    }
}
