/*
 * Runs the ranked-match side of the UDP room server: rejoin hand-off, targeted and broadcast
 * property events, join checks, and per-room ranked bookkeeping of participants, game states, side
 * swaps and scores. A rejoining peer stays behind a barrier until CompleteRejoinSceneBarrierAsync
 * sends it every active actor's properties and a room snapshot, then clears its deferred bootstrap
 * state. Methods ending in Locked change room.RankedRuntime without taking room.SyncRoot. Their
 * callers hold it, as LoadAndPublishUdpRankedStatsAsync shows. ObserveUdpRankedStateLocked drives
 * side swaps through CommitUdpRankedSideSwapLocked, which hands off to the score-ownership methods
 * below it.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Finishes a rejoin barrier by sending the rejoining session a fresh view of the room. It
    /// sends one actor-properties event per active player, including the session itself, then the
    /// room snapshot, then clears the barrier flags. Only one completion can run per session at a
    /// time.
    /// </summary>
    private async Task CompleteRejoinSceneBarrierAsync(
        UdpGameRoom room,
        PhotonUdpPeerSession session,
        byte channelId,
        string reason,
        CancellationToken token)
    {
        int actorNumber;
        DateTime? armedUtc;
        lock (session.SyncRoot)
        {
            // Returns early if no barrier is armed or another call is already completing it. The
            // RejoinBarrierCompleting flag set just below is what keeps a second caller out.
            if (!session.RejoinAwaitingClientReady || session.RejoinBarrierCompleting)
                return;

            session.RejoinBarrierCompleting = true;
            // Copies the actor number and arm time under the lock, so the room checks and the
            // elapsed-time math below don't depend on the session changing mid-way.
            actorNumber = session.ActorNumber;
            armedUtc = session.RejoinBarrierArmedUtc;
        }

        try
        {
            bool stillValid;
            PhotonUdpPeerSession[] peers;
            lock (room.SyncRoot)
            {
                // Goes ahead only if the room is still live and this exact session object still
                // holds its actor slot. A newer session that replaced it for the same actor number
                // fails the ReferenceEquals test.
                stillValid = !room.IsDeleting &&
                             actorNumber > 0 &&
                             room.Players.TryGetValue(actorNumber, out var active) &&
                             ReferenceEquals(active, session) &&
                             !session.IsInactive;
                // Takes a snapshot of the active peers inside the room lock, so the sends below
                // iterate a fixed array and not the shared Players map.
                peers = room.Players.Values.Where(x => !x.IsInactive).ToArray();
            }
            if (!stillValid)
                return;

            var photon = IsPhotonVersion(room.AppVersion);
            foreach (var peer in peers)
            {
                var properties = BuildActorProperties(peer, photon);
                // Forces IsInactive to false in what is sent, so the rejoining client sees each of
                // these peers as present whatever its cached state says.
                properties[ActorProperties.IsInactive] = false;
                // bootstrapBypass is true for these sends because they are the barrier's own
                // bootstrap traffic.
                await SendUdpActorPropertiesToPeerAsync(
                    session,
                    channelId,
                    peer.ActorNumber,
                    properties,
                    token,
                    bootstrapBypass: true).ConfigureAwait(false);
            }

            var roomPatch = BuildUdpRankedRejoinRoomSnapshot(room);
            if (roomPatch.Count > 0)
                await SendUdpRoomPropertiesToPeerAsync(
                    session,
                    channelId,
                    roomPatch,
                    token,
                    bootstrapBypass: true).ConfigureAwait(false);

            lock (session.SyncRoot)
            {
                // Checked again because the awaits above give other code time to clear the
                // barrier. In that case the reset below is skipped and the finally block only
                // drops the completing flag.
                if (!session.RejoinAwaitingClientReady)
                    return;

                var deferredCount = session.DeferredBootstrapEvents.Count;
                var droppedUnreliable = session.BootstrapDroppedUnreliable;
                // Any events deferred while the barrier was up are thrown away, not replayed. The
                // properties just sent take their place.
                session.DeferredBootstrapEvents.Clear();
                session.BootstrapReplayInProgress = false;
                session.BootstrapBarrierOverflow = false;
                session.BootstrapDroppedUnreliable = 0;
                session.RejoinAwaitingClientReady = false;
                session.RankedRejoinSnapshotPending = false;
                var elapsedMs = armedUtc.HasValue
                    ? (DateTime.UtcNow - armedUtc.Value).TotalMilliseconds
                    : -1.0;
                session.RejoinBarrierArmedUtc = null;
                session.RejoinBarrierCompleting = false;
            }

            if (roomPatch.ContainsKey("C2")) _ = roomPatch["C2"];
            if (roomPatch.ContainsKey("Time")) _ = roomPatch["Time"];
            if (roomPatch.ContainsKey("Round")) _ = roomPatch["Round"];
            if (roomPatch.ContainsKey("RoundStartTime")) _ = roomPatch["RoundStartTime"];
        }
        finally
        {
            // Runs on every exit path: early returns, exceptions and cancellation. This way a
            // failed attempt never leaves the completing flag stuck, and a later call can try
            // again.
            lock (session.SyncRoot)
            {
                if (session.RejoinBarrierCompleting)
                    session.RejoinBarrierCompleting = false;
            }
        }
    }

    /// <summary>
    /// Builds the room-state patch for a rejoining ranked client. Each listed custom key is copied
    /// only if the room has it. Master client id, player TTL and empty-room TTL are always added,
    /// so the result never has fewer than three entries.
    /// </summary>
    private Hashtable BuildUdpRankedRejoinRoomSnapshot(UdpGameRoom room)
    {
        var result = new Hashtable();
        lock (room.SyncRoot)
        {
            foreach (var key in new[]
                     {
                         "C0", "C1", "C2", "C3", "RouteToGameStateId", "Time", "Timed", "Round", "RoundStartTime",
                         "round_count", "CtScore", "TrScore", "Score", "CtCoLosses", "TrCoLosses",
                         "WinTeam", "BombSite", "bomberId", "swapped_team", "Tr_Pause", "Ct_Pause",
                         "FinalPlayers", "FinalWinTeam", "WinPlayers", "MvpPlayer"
                     })
            {
                // Each value goes through CloneWireValue while the room lock is held, so what is
                // read matches a single moment of room state.
                if (room.CustomProperties.Contains(key)) result[key] = CloneWireValue(room.CustomProperties[key]);
            }

            result[RoomProperties.MasterClientId] = room.MasterClientId;
            result[RoomProperties.PlayerTtl] = room.PlayerTtl;
            result[RoomProperties.EmptyRoomTtl] = room.EmptyRoomTtl;
        }

        return result;
    }

    /// <summary>
    /// Sends one reliable PropertiesChanged event for room properties to a single recipient. Both
    /// the sender and the target actor are 0, which marks a room-level change.
    /// </summary>
    private async Task SendUdpRoomPropertiesToPeerAsync(PhotonUdpPeerSession recipient, byte channelId, IDictionary changed, CancellationToken token, bool bootstrapBypass = false)
    {
        var clone = new Hashtable();
        // Builds a new Hashtable from CloneWireValue results. The caller's dictionary is never the
        // object handed to SendEventAsync.
        foreach (DictionaryEntry entry in changed) clone[entry.Key] = CloneWireValue(entry.Value);
        var parameters = new Dictionary<byte, object?>
        {
            [ParameterCode.ActorNr] = 0,
            [ParameterCode.TargetActorNr] = 0,
            [ParameterCode.Properties] = clone
        };

        await SendEventAsync(
            recipient,
            channelId,
            PhotonEventCode.PropertiesChanged,
            parameters,
            reliable: true,
            token,
            bootstrapBypass: bootstrapBypass).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as the room variant, but TargetActorNr is set to actorNumber, so the recipient applies
    /// the properties to that actor. The sender actor stays 0.
    /// </summary>
    private async Task SendUdpActorPropertiesToPeerAsync(PhotonUdpPeerSession recipient, byte channelId, int actorNumber, IDictionary changed, CancellationToken token, bool bootstrapBypass = false)
    {
        var clone = new Hashtable();
        foreach (DictionaryEntry entry in changed) clone[entry.Key] = CloneWireValue(entry.Value);
        var parameters = new Dictionary<byte, object?>
        {
            [ParameterCode.ActorNr] = 0,
            [ParameterCode.TargetActorNr] = actorNumber,
            [ParameterCode.Properties] = clone
        };

        await SendEventAsync(
            recipient,
            channelId,
            PhotonEventCode.PropertiesChanged,
            parameters,
            reliable: true,
            token,
            bootstrapBypass: bootstrapBypass).ConfigureAwait(false);
    }

    private async Task BroadcastMasterSwitchAsync(UdpGameRoom room, int oldMaster, int newMaster, CancellationToken token)
    {
        // Does nothing when the master didn't change, or when the new master is 0.
        if (oldMaster == newMaster || newMaster == 0) return;
        // Broadcast the new master with a compact room snapshot as actor 0.
        // Resend up to three times, stopping as soon as another master has been applied.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                Hashtable changed;
                lock (room.SyncRoot)
                {
                    // Stops resending once the room's master is no longer newMaster, so a newer
                    // switch is never overwritten by this older broadcast.
                    if (room.MasterClientId != newMaster) break;
                    changed = new Hashtable
                    {
                        [RoomProperties.MasterClientId] = newMaster,
                        ["master_epoch"] = room.RankedRuntime?.MasterEpoch ?? 0,
                        ["C2"] = room.CustomProperties["C2"]
                    };
                    foreach (var key in new[] { "RouteToGameStateId", "Time", "CtScore", "TrScore" })
                        if (room.CustomProperties.Contains(key)) changed[key] = CloneWireValue(room.CustomProperties[key]);
                }
                // A successful send does not end the loop. All three attempts go out while
                // newMaster stays master, spread 150 ms apart: sends at about 0, 150 and 300 ms.
                await BroadcastUdpRoomPropertiesAsync(room, 0, changed, token);
            }
            catch (Exception)
            {
                // A failed send is retried on the next attempt.
            }
            // Task.Delay is outside the try, so cancelling token ends the retries by throwing out
            // of the method instead of being swallowed.
            if (attempt < 3) await Task.Delay(150, token);
        }
    }

    /// <summary>
    /// Hands out peer ids in a rising sequence that wraps back to 1 when the counter reaches
    /// ushort.MaxValue, so results stay at or below 65534. Any id already held by a live session is
    /// skipped and the next is tried.
    /// </summary>
    private ushort AllocatePeerId()
    {
        while (true)
        {
            var value = Interlocked.Increment(ref _nextPeerId);
            if (value >= ushort.MaxValue)
            {
                // Resetting after a wrap can race with another caller's Increment. Such a clash is
                // only a possible duplicate candidate, and the uniqueness check below catches it.
                Interlocked.Exchange(ref _nextPeerId, 1);
                value = 1;
            }

            var candidate = checked((ushort)value);
            if (_sessions.Values.All(x => x.PeerId != candidate))
                return candidate;
        }
    }

    /// <summary>
    /// The cast keeps only the low 32 bits of the 64-bit tick count, so the result wraps around
    /// after about 24.8 days of uptime.
    /// </summary>
    private static int CurrentTickCount() => (int)Environment.TickCount64;
    /// <summary>
    /// Builds an "address:port" string from the endpoint, used as a key.
    /// </summary>
    private static string EndpointKey(IPEndPoint endpoint) => $"{endpoint.Address}:{endpoint.Port}";
    /// <summary>
    /// Makes a new IPEndPoint, so later changes to the mutable source endpoint don't affect the
    /// stored one.
    /// </summary>
    private static IPEndPoint CloneEndpoint(IPEndPoint endpoint) => new(endpoint.Address, endpoint.Port);

    /// <summary>
    /// Maps a protocol command type byte to a readable name. Any byte not listed, such as 9, comes
    /// out as UNKNOWN.
    /// </summary>
    private static string CommandName(byte type) => type switch
    {
        1 => "ACK",
        2 => "CONNECT",
        3 => "VERIFY_CONNECT",
        4 => "DISCONNECT",
        5 => "PING",
        6 => "SEND_RELIABLE",
        7 => "SEND_UNRELIABLE",
        8 => "SEND_FRAGMENT",
        12 => "FETCH_SERVER_TIMESTAMP",
        17 => "ACK2",
        18 => "ACK2_UNSEQUENCED",
        19 => "ACK2_NULL",
        _ => "UNKNOWN"
    };

    /// <summary>
    /// Hex-encodes at most maxBytes bytes. For example, a 600-byte buffer with the default of 512
    /// gives 1024 hex characters followed by "...". Inputs at or under the limit get no suffix.
    /// </summary>
    private static string ToHex(ReadOnlySpan<byte> bytes, int maxBytes = 512)
    {
        var take = Math.Min(bytes.Length, maxBytes);
        var value = Convert.ToHexString(bytes[..take]);
        return bytes.Length <= take ? value : value + "...";
    }

    /// <summary>
    /// Disposes only the UDP socket, synchronously, and returns a completed task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _udp.Dispose();
        return ValueTask.CompletedTask;
    }

    private int GetEffectiveRankedReconnectGraceMs()
    {
        // Uses the largest of 1000 ms, the configured grace and RankedRejoinSafetyWindowMs. For
        // example, a configured 500 ms never yields less than 1000 ms.
        return Math.Max(Math.Max(1000, _server.RankedOptions.ActiveReconnectGraceMs), RankedRejoinSafetyWindowMs);
    }

    /// <summary>
    /// Sets up the ranked runtime once per ranked room. ??= keeps an existing runtime, but a
    /// RoomCreated event is still logged on every call.
    /// </summary>
    private void InitializeUdpRankedRuntime(UdpGameRoom room, string mode)
    {
        if (!room.IsRanked) return;
        lock (room.SyncRoot)
        {
            room.RankedRuntime ??= new UdpRankedRuntime
            {
                Mode = RankedModeRules.Detect(mode, room.Name),
                LastObservedState = GetUdpRoomState(room),
                LastStateChangeUtc = DateTime.UtcNow
            };
            // Gives both pause counters a byte 0 only when the keys are absent, so values already
            // set are kept.
            if (!room.CustomProperties.ContainsKey("Tr_Pause")) room.CustomProperties["Tr_Pause"] = (byte)0;
            if (!room.CustomProperties.ContainsKey("Ct_Pause")) room.CustomProperties["Ct_Pause"] = (byte)0;
            room.RankedRuntime.AddEvent("RoomCreated", "", $"mode={room.RankedRuntime.Mode}");
        }
    }

    /// <summary>
    /// Decides whether a known ranked participant may join again. Players the runtime has never
    /// seen are always let through here. The checks run in order: match finished or cancelled,
    /// kicked, terminal exit or penalty, then expired reconnect window. The first match sets
    /// reason.
    /// </summary>
    private bool IsUdpRankedJoinDenied(UdpGameRoom room, string? playerId, out string reason)
    {
        reason = string.Empty;
        if (!room.IsRanked || string.IsNullOrWhiteSpace(playerId) || room.RankedRuntime == null) return false;
        if (!room.RankedRuntime.Participants.TryGetValue(playerId, out var participant)) return false;
        if (GetUdpRoomState(room) >= RankedStateRules.FinalStatistics || GetUdpRoomBool(room, "ranked_cancelled", false))
        {
            reason = "ranked-match-already-finished";
            return true;
        }
        if (participant.Kicked)
        {
            reason = "player-was-kicked-from-this-match";
            return true;
        }
        if (participant.TerminalExit || participant.PenaltyApplied)
        {
            reason = "player-terminal-exit-from-this-match";
            return true;
        }
        // Applies only when the player disconnected and has a deadline. A participant whose
        // deadline was cleared, for example by an explicit abandon, is caught by the terminal-exit
        // check above instead.
        if (participant.DisconnectedUtc.HasValue &&
            participant.ReconnectDeadlineUtc.HasValue &&
            DateTime.UtcNow > participant.ReconnectDeadlineUtc.Value)
        {
            reason = "ranked-reconnect-window-expired";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Creates or refreshes the ranked record for a session under its stable player id, and updates
    /// live team placement from match-team ownership. On a valid rejoin it also settles the
    /// disconnect bookkeeping, then mirrors the stored stats into the session's actor properties.
    /// </summary>
    private UdpRankedParticipantRuntime RegisterUdpRankedParticipantLocked(UdpGameRoom room, PhotonUdpPeerSession session, bool wasRejoin)
    {
        if (room.RankedRuntime == null)
        {
            room.RankedRuntime = new UdpRankedRuntime
            {
                Mode = RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name),
                LastObservedState = GetUdpRoomState(room)
            };
        }
        // Sessions without a UserId are keyed as "actor-N". Such a player reconnecting under a
        // different actor number gets a separate record.
        var playerId = session.UserId ?? $"actor-{session.ActorNumber}";
        if (!room.RankedRuntime.Participants.TryGetValue(playerId, out var participant))
        {
            participant = new UdpRankedParticipantRuntime
            {
                PlayerId = playerId,
                ActorNumber = session.ActorNumber,
                MatchTeam = room.RankedMatchTeams.TryGetValue(playerId, out var matchTeam)
                    ? matchTeam
                    : GetUdpActorByte(session, "match_team", 255),
                CurrentTeam = ResolveCurrentTeamForMatchTeamLocked(
                    room,
                    room.RankedMatchTeams.TryGetValue(playerId, out var startingMatchTeam)
                        ? startingMatchTeam
                        : GetUdpActorByte(session, "match_team", 255)),
                JoinedUtc = DateTime.UtcNow
            };
            room.RankedRuntime.Participants[playerId] = participant;
            room.RankedRuntime.AddEvent("PlayerJoined", playerId, $"actor={session.ActorNumber}");
        }
        else
        {
            participant.ActorNumber = session.ActorNumber;
            participant.MatchTeam = room.RankedMatchTeams.TryGetValue(playerId, out var matchTeam) ? matchTeam : participant.MatchTeam;
            participant.CurrentTeam = ResolveCurrentTeamForMatchTeamLocked(room, participant.MatchTeam);
            // Rejoin recovery is skipped for players who exited for good, were kicked or were
            // penalised. Their records keep their exit state and only get the new actor number and
            // teams.
            if (wasRejoin && !participant.TerminalExit && !participant.Kicked && !participant.PenaltyApplied)
            {
                if (participant.DisconnectedUtc.HasValue)
                {
                    // Adds up the time spent away. For example, a player who disconnected 42.5 s
                    // ago adds 42.5. Max(0, …) stops a clock step backwards from lowering the
                    // total.
                    participant.TotalDisconnectedSeconds +=
                        Math.Max(0, (DateTime.UtcNow - participant.DisconnectedUtc.Value).TotalSeconds);
                }
                participant.DisconnectedUtc = null;
                participant.ReconnectDeadlineUtc = null;
                participant.RejoinCount++;
                participant.ExitReason = string.Empty;
                participant.AbandonPending = false;
                participant.AbandonPendingUtc = null;
                participant.Abandoned = false;
                RefreshParticipantCombatStatsLocked(participant, session);
                room.RankedRuntime.AddEvent("PlayerRejoined", playerId, $"actor={session.ActorNumber};count={participant.RejoinCount}");
            }
        }
        lock (session.SyncRoot)
        {
            // Writes the cached stats under the session lock. For a new participant these are
            // whatever Stats holds before LoadAndPublishUdpRankedStatsAsync replaces them.
            session.CustomActorProperties["target_mmr"] = participant.Stats.Mmr;
            session.CustomActorProperties["mmr"] = participant.Stats.Mmr;
            session.CustomActorProperties["current_rank"] = participant.Stats.Rank;
            session.CustomActorProperties["disconnect_cause"] = (byte)0;
        }
        return participant;
    }

    /// <summary>
    /// Fetches the player's stored ranked stats and saves them on the participant, then pushes MMR
    /// and rank to every peer if the same user still holds the actor slot.
    /// </summary>
    private async Task LoadAndPublishUdpRankedStatsAsync(UdpGameRoom room, UdpRankedParticipantRuntime participant, int actorNumber)
    {
        try
        {
            // The store call runs outside any lock. The room lock is taken only after it returns.
            var stats = await _server.RankedStore.GetStatsAsync(participant.PlayerId, room.RankedRuntime?.Mode ?? RankedModeKind.Ranked5v5);
            PhotonUdpPeerSession? session;
            lock (room.SyncRoot)
            {
                // The stats are saved even when the player has since left, so later MMR processing
                // can use them.
                participant.Stats = stats;
                participant.StatsLoaded = true;
                // If the slot is empty or now belongs to another user, the broadcast is skipped.
                // That keeps one player's MMR from being stamped on someone else.
                if (!room.Players.TryGetValue(actorNumber, out session) ||
                    !string.Equals(session.UserId, participant.PlayerId, StringComparison.Ordinal))
                {
                    return;
                }
                lock (session.SyncRoot)
                {
                    session.CustomActorProperties["target_mmr"] = stats.Mmr;
                    session.CustomActorProperties["mmr"] = stats.Mmr;
                    session.CustomActorProperties["current_rank"] = stats.Rank;
                }
            }
            await BroadcastUdpActorPropertiesAsync(
                room,
                0,
                actorNumber,
                new Hashtable
                {
                    ["target_mmr"] = stats.Mmr,
                    ["mmr"] = stats.Mmr,
                    ["current_rank"] = stats.Rank
                },
                CancellationToken.None);
        }
        catch (Exception)
        {
            // Non-fatal. Server MMR update still uses the cached stats for this room.
        }
    }

    /// <summary>
    /// Records a game-state observation for the ranked runtime. It logs the transition, stamps
    /// roster-ready, start and post-match times the first time each applies, and moves the
    /// side-swap cycle along.
    /// </summary>
    private void ObserveUdpRankedStateLocked(UdpGameRoom room, int state)
    {
        var runtime = room.RankedRuntime;
        if (runtime == null) return;
        var previousState = runtime.LastObservedState;
        if (previousState != state)
        {
            runtime.LastObservedState = state;
            runtime.LastStateChangeUtc = DateTime.UtcNow;
            runtime.AddEvent("StateChanged", "", $"{previousState}->{state}");
        }

        // RosterEverReady stays set once reached. The ??= keeps the first ready time even if
        // players later drop below the required count.
        if (state >= RankedStateRules.WaitingPlayers &&
            room.RankedAllowedUsers.Count > 0 &&
            GetActivePlayerCount(room) >= GetRankedRequiredPlayers(room))
        {
            runtime.RosterEverReady = true;
            runtime.RosterReadyUtc ??= DateTime.UtcNow;
        }

        if (state is RankedStateRules.RoundStarting or RankedStateRules.RankedPauseStarting or RankedStateRules.RoundRunning or RankedStateRules.BombPlanted or RankedStateRules.RoundEnding)
        {
            runtime.StartApprovedUtc ??= DateTime.UtcNow;
            runtime.StartedUtc ??= DateTime.UtcNow;
        }

        if (RankedStateRules.IsNativePostMatch(state))
        {
            runtime.LastPostMatchState = state;
            runtime.PostMatchStartedUtc ??= DateTime.UtcNow;
            // Post-match data is kept for 60 s from the first post-match state seen. Later
            // post-match states don't move that deadline, though each one logs an event.
            runtime.PostMatchKeepUntilUtc ??= DateTime.UtcNow.AddSeconds(60);
            runtime.AddEvent("PostMatchState", "", state.ToString());
        }

        if (state == RankedStateRules.TeamSwapStart)
        {
            // A swap start opens a new cycle only if none is open, so repeated start states don't
            // bump TeamSwapCycleId twice.
            if (!runtime.TeamSwapCycleActive)
            {
                runtime.TeamSwapCycleActive = true;
                runtime.TeamSwapRouteSent = false;
                runtime.TeamSwapCycleId++;
                runtime.AddEvent("TeamSwapCycleStarted", "", $"cycle={runtime.TeamSwapCycleId};source=111");
            }
        }
        else if (state == RankedStateRules.TeamSwapStartRequest)
        {
            // A swap request can open the cycle itself when the start state was never seen. The
            // event's source text records that case.
            if (!runtime.TeamSwapCycleActive)
            {
                runtime.TeamSwapCycleActive = true;
                runtime.TeamSwapRouteSent = false;
                runtime.TeamSwapCycleId++;
                runtime.AddEvent("TeamSwapCycleStarted", "", $"cycle={runtime.TeamSwapCycleId};source=110-fallback");
            }
            runtime.AddEvent("TeamSwapRequested", "", $"cycle={runtime.TeamSwapCycleId}");
        }
        else if (state == RankedStateRules.TeamSwap ||
                 state == RankedStateRules.TeamSwapEnd)
        {
            if (state == RankedStateRules.TeamSwap)
            {
                // Side ownership is committed only on the TeamSwap state itself.
                // CommitUdpRankedSideSwapLocked ignores repeat calls in the same cycle.
                CommitUdpRankedSideSwapLocked(room, "state-112-observed");
                runtime.AddEvent("TeamSwapStarted", "", $"cycle={runtime.TeamSwapCycleId}");
            }
            else runtime.AddEvent("TeamSwapEnded", "", $"cycle={runtime.TeamSwapCycleId}");
        }
        else if (runtime.TeamSwapCycleActive && state is RankedStateRules.RoundStarting or RankedStateRules.RankedPauseStarting or RankedStateRules.RoundRunning or RankedStateRules.RoundEnding)
        {
            // Seeing a round state after a swap closes the cycle, so the next swap start opens a
            // fresh one with a new id.
            runtime.TeamSwapCycleActive = false;
            runtime.TeamSwapRouteSent = false;
            runtime.AddEvent("TeamSwapCycleRearmed", "", $"cycle={runtime.TeamSwapCycleId};state={state}");
        }
    }

    /// <summary>
    /// Swaps which stable match team holds each physical side, at most once per swap cycle. It
    /// returns false when there is no runtime or the cycle was already applied.
    /// </summary>
    private bool CommitUdpRankedSideSwapLocked(UdpGameRoom room, string source)
    {
        var runtime = room.RankedRuntime;
        if (runtime == null) return false;
        EnsureScoreOwnershipInitializedLocked(room);
        var cycleId = runtime.TeamSwapCycleId;
        if (runtime.LastScoreRemapCycleId == cycleId) return false;

        // Scores are synced before the swap, so the last physical scores still go to the teams
        // that held those sides.
        SynchronizeMatchTeamScoresFromPhysicalLocked(room, null);
        (runtime.CurrentCtMatchTeam, runtime.CurrentTrMatchTeam) =
            (runtime.CurrentTrMatchTeam, runtime.CurrentCtMatchTeam);
        runtime.LastScoreRemapCycleId = cycleId;
        // Compared against the starting mapping, so a second swap sets swapped_team back to false.
        runtime.SidesSwapped = runtime.CurrentTrMatchTeam != runtime.InitialTrMatchTeam;
        room.CustomProperties["swapped_team"] = runtime.SidesSwapped;
        // Marks the swap as pending until the physical scores are seen to follow it. Example: with
        // TR=m0 at 7 and CT=m1 at 5, the swap makes TR=m1 and CT=m0, so TrScore 5 and CtScore 7
        // are now expected.
        runtime.ScoreSideSwapPending = true;
        runtime.ScoreSideSwapPendingCycle = cycleId;
        runtime.PendingScoreRemapUtc = DateTime.UtcNow;

        // Stable match-team ownership and live teams move together.
        foreach (var match in runtime.Participants.Values.Where(x => x.MatchTeam <= 1))
            match.CurrentTeam = ResolveCurrentTeamForMatchTeamLocked(room, match.MatchTeam);

        runtime.AddEvent("PhysicalSideOwnershipCommitted", "", $"cycle={cycleId};source={source};TR=m{runtime.CurrentTrMatchTeam};CT=m{runtime.CurrentCtMatchTeam};swapped={runtime.SidesSwapped}");
        return true;
    }

    /// <summary>
    /// Runs once per runtime. It works out which stable match team starts on each side, then takes
    /// the current physical scores into the stable per-team totals.
    /// </summary>
    private void EnsureScoreOwnershipInitializedLocked(UdpGameRoom room)
    {
        var runtime = room.RankedRuntime; if (runtime == null || runtime.MatchTeamScoresInitialized) return;
        foreach (var participant in runtime.Participants.Values)
        {
            var player = room.Players.Values.FirstOrDefault(x => string.Equals(x.UserId, participant.PlayerId, StringComparison.Ordinal));
            // Only participants with a live session in the room are refreshed. Others keep their
            // stored teams.
            if (player == null) continue;
            participant.MatchTeam = room.RankedMatchTeams.TryGetValue(participant.PlayerId, out var matchTeam) ? matchTeam : participant.MatchTeam;
            participant.CurrentTeam = ResolveCurrentTeamForMatchTeamLocked(room, participant.MatchTeam);
        }
        var trMatchTeam = ResolveMatchTeamForCurrentTeamLocked(room, 1);
        var ctMatchTeam = ResolveMatchTeamForCurrentTeamLocked(room, 2);
        // Falls back to TR=m0 and CT=m1 when either side has no valid match team (above 1) or both
        // sides resolve to the same team.
        if (trMatchTeam > 1 || ctMatchTeam > 1 || trMatchTeam == ctMatchTeam) { trMatchTeam = 0; ctMatchTeam = 1; }
        runtime.InitialTrMatchTeam = trMatchTeam;
        runtime.InitialCtMatchTeam = ctMatchTeam;
        runtime.CurrentTrMatchTeam = trMatchTeam;
        runtime.CurrentCtMatchTeam = ctMatchTeam;
        runtime.MatchTeamScoresInitialized = true;
        SynchronizeMatchTeamScoresFromPhysicalLocked(room, null);
        runtime.AddEvent("ScoreOwnershipInitialized", "", $"TR=m{trMatchTeam};CT=m{ctMatchTeam};m0={runtime.MatchTeam0Score};m1={runtime.MatchTeam1Score}");
    }

    /// <summary>
    /// Moves physical TrScore and CtScore into stable per-match-team scores through the current
    /// side mapping. A null changed means both scores are treated as changed.
    /// </summary>
    private void SynchronizeMatchTeamScoresFromPhysicalLocked(UdpGameRoom room, IDictionary? changed)
    {
        var runtime = room.RankedRuntime;
        if (runtime == null || !runtime.MatchTeamScoresInitialized) return;
        var hasTrChange = changed == null || changed.Contains("TrScore");
        var hasCtChange = changed == null || changed.Contains("CtScore");
        if (runtime.ScoreSideSwapPending)
        {
            // During a pending swap, a change that carries only one of the two scores is ignored.
            // Both are needed to check the new mapping.
            if (!hasTrChange || !hasCtChange) return;
            // While a side swap is pending, physical scores are accepted only once they
            // match the swapped stable ownership.
            var tr = GetUdpRoomInt(room, "TrScore", 0);
            var ct = GetUdpRoomInt(room, "CtScore", 0);
            var expectedTr = runtime.CurrentTrMatchTeam == 0 ? runtime.MatchTeam0Score : runtime.MatchTeam1Score;
            var expectedCt = runtime.CurrentCtMatchTeam == 0 ? runtime.MatchTeam0Score : runtime.MatchTeam1Score;
            if (tr != expectedTr || ct != expectedCt)
            {
                runtime.AddEvent("StalePhysicalScoreIgnored", "", $"cycle={runtime.ScoreSideSwapPendingCycle};got={tr}:{ct};expected={expectedTr}:{expectedCt}");
                return;
            }
            runtime.ScoreSideSwapPending = false;
            runtime.PendingScoreRemapUtc = null;
            runtime.AddEvent("PhysicalScoreRemapObserved", "", $"cycle={runtime.ScoreSideSwapPendingCycle};tr={tr};ct={ct};stable={runtime.MatchTeam0Score}:{runtime.MatchTeam1Score}");
            return;
        }

        // With no swap pending, each side's score goes to the match team now holding it. Mappings
        // above 1 are skipped.
        var physicalTr = GetUdpRoomInt(room, "TrScore", 0);
        var physicalCt = GetUdpRoomInt(room, "CtScore", 0);
        if (hasTrChange && runtime.CurrentTrMatchTeam <= 1)
            if (runtime.CurrentTrMatchTeam == 0) runtime.MatchTeam0Score = physicalTr;
            else runtime.MatchTeam1Score = physicalTr;
        if (hasCtChange && runtime.CurrentCtMatchTeam <= 1)
            if (runtime.CurrentCtMatchTeam == 0) runtime.MatchTeam0Score = physicalCt;
            else runtime.MatchTeam1Score = physicalCt;
    }

    /// <summary>
    /// Makes sure ownership is set up and scores are synced, then clears the pending-remap time.
    /// ScoreSideSwapPending itself is left as it is.
    /// </summary>
    private void CaptureMatchTeamScoresLocked(UdpGameRoom room)
    {
        EnsureScoreOwnershipInitializedLocked(room);
        SynchronizeMatchTeamScoresFromPhysicalLocked(room, null);
        var runtime = room.RankedRuntime;
        if (runtime == null) return;
        runtime.PendingScoreRemapUtc = null;
        runtime.AddEvent("MatchTeamScoresCaptured", "", $"m0={runtime.MatchTeam0Score};m1={runtime.MatchTeam1Score};TR=m{runtime.CurrentTrMatchTeam};CT=m{runtime.CurrentCtMatchTeam}");
    }

    /// <summary>
    /// Marks the participant holding actorNumber as having left the match for good. It returns
    /// false once finalization has completed or when no participant has that actor.
    /// </summary>
    private bool MarkExplicitRankedAbandonLocked(UdpGameRoom room, int actorNumber, string reason)
    {
        var runtime = room.RankedRuntime;
        if (runtime == null || runtime.FinalizationCompleted) return false;
        var participant = runtime.Participants.Values.FirstOrDefault(x => x.ActorNumber == actorNumber);
        if (participant == null) return false;
        participant.TerminalExit = true;
        participant.Abandoned = true;
        participant.AbandonPending = true;
        // ??= keeps any earlier abandon or disconnect time, so the original moment is kept on
        // repeat calls.
        participant.AbandonPendingUtc ??= DateTime.UtcNow;
        participant.DisconnectedUtc ??= DateTime.UtcNow;
        // The reconnect deadline is cleared because TerminalExit now blocks rejoining in
        // IsUdpRankedJoinDenied whatever the time.
        participant.ReconnectDeadlineUtc = null;
        participant.ExitReason = reason;
        runtime.AddEvent("PlayerAbandonRequested", participant.PlayerId, $"actor={actorNumber};reason={reason}");
        return true;
    }
}
