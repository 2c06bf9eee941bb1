/*
 * Runs a UDP server whose RunAsync starts a ranked-room watchdog, a reliable retransmit loop, one
 * ingress worker per shard channel and a 15-second cleanup task, then reads datagrams from one
 * shared socket. Each datagram that passes AllowIngress goes to a shard channel chosen by
 * SelectIngressShard, so traffic from the same peer is handled in order by a single worker.
 * Workers parse the packet header, resolve the session by endpoint or by peer id plus challenge,
 * and dispatch each command by type. Sessions and rooms are shared across all these loops and
 * guarded per object by their SyncRoot. Sends, broadcasts and cancellations that await are started
 * only after those locks are released.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SwissRealtimeServer.Protocol;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Runs until the token is cancelled or an unhandled exception leaves the receive loop. On the
    /// way out it cancels the linked token, waits for every background loop and drains the shard
    /// workers.
    /// </summary>
    public async Task RunAsync(CancellationToken token)
    {
        LogCompatibilitySettings();

        // The linked source lets the finally block stop the background loops even when the loop
        // ends by an exception rather than by the caller's token.
        using var loopCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var loopToken = loopCts.Token;
        var rankedWatchdogTask = RunUdpRankedWatchdogAsync(loopToken);
        var reliableRetransmitTask = RunReliableRetransmitLoopAsync(loopToken);
        // Each worker reads its own channel one datagram at a time, so datagrams routed to the
        // same shard are handled in the order they were queued.
        var ingressWorkers = _ingressShards
            .Select((channel, index) => RunIngressShardAsync(index, channel.Reader, loopToken))
            .ToArray();

        using var cleanupTimer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        // CancellationToken.None makes the task always start; it stops through loopToken. Any
        // other exception is caught outside the while loop, so it also ends cleanup for the rest
        // of the run.
        var cleanupTask = Task.Run(async () =>
        {
            try
            {
                while (await cleanupTimer.WaitForNextTickAsync(loopToken))
                {
                    // A session last seen 50 s ago is removed on this tick, while one seen 44 s
                    // ago waits for a later tick. With a 15 s timer, removal can therefore happen
                    // up to about 60 s after the last packet.
                    var sessionCutoff = DateTime.UtcNow - TimeSpan.FromSeconds(45);
                    // Snapshots are taken so entries can be removed from the dictionaries while
                    // they are being walked.
                    foreach (var entry in _sessions.ToArray())
                    {
                        var session = entry.Value;
                        bool timedOut;
                        IPEndPoint endpoint;
                        lock (session.SyncRoot)
                        {
                            timedOut = session.LastSeenUtc < sessionCutoff;
                            // The endpoint is read under the lock because
                            // TryResolveSessionForPacket can rebind it concurrently.
                            endpoint = CloneEndpoint(session.EndPoint);
                        }

                        if (timedOut)
                        {
                            // RemoveSession is given the session instance, so the endpoint key it
                            // uses is the one observed under the lock.
                            RemoveSession(endpoint, "timeout", session);
                        }
                    }

                    var cleanupNow = DateTime.UtcNow;
                    foreach (var tombstone in _rankedRoomTombstones.ToArray())
                    {
                        if (tombstone.Value.ExpiresUtc <= cleanupNow)
                            _rankedRoomTombstones.TryRemove(tombstone.Key, out _);
                    }

                    foreach (var entry in _udpRooms.ToArray())
                    {
                        var roomName = entry.Key;
                        var room = entry.Value;
                        List<int> leftActors = new List<int>();
                        bool shouldRemoveRoom = false;
                        int roomMasterId;
                        int newMasterId;

                        lock (room.SyncRoot)
                        {
                            CleanupExpiredReservations(room);

                            // The master is captured before any removal, so a change caused by TTL
                            // expiry can be detected and recorded.
                            roomMasterId = room.MasterClientId;
                            var now = DateTime.UtcNow;
                            foreach (var kv in room.Players.ToArray())
                            {
                                var actor = kv.Key;
                                var player = kv.Value;
                                // Only players that are both inactive and have an inactive
                                // timestamp can expire.
                                if (!player.IsInactive || !player.InactiveSinceUtc.HasValue)
                                    continue;

                                // PlayerTtl of 0 expires the player on the next tick, a negative
                                // value never expires it, and a positive value is in milliseconds.
                                // For example, with 60000 a player inactive for 30 s stays and one
                                // inactive for 61 s is removed.
                                var ttl = room.PlayerTtl;
                                if (ttl != 0 && (ttl < 0 || now - player.InactiveSinceUtc.Value < TimeSpan.FromMilliseconds(ttl)))
                                    continue;

                                room.Players.Remove(actor);
                                // With CleanupCacheOnLeave set, cached events owned by the
                                // departing actor are dropped, so they are not replayed to later
                                // joiners.
                                if (room.CleanupCacheOnLeave)
                                    room.EventCache.RemoveAll(e => e.OwnerActorId == actor);

                                leftActors.Add(actor);
                            }

                            UpdateRoomCountersAndMaster(room);
                            if (room.Players.Count == 0)
                            {
                                // ??= keeps the first time the room was seen empty, so the empty
                                // TTL counts from then and not from each tick.
                                room.EmptySinceUtc ??= now;
                                // An empty room with no live reservations is removed at once when
                                // EmptyRoomTtl is 0, after that many milliseconds when it is
                                // positive, and never when it is negative.
                                if (room.Reservations.Count == 0 && (room.EmptyRoomTtl == 0 ||
                                                                     (room.EmptyRoomTtl > 0 && now - room.EmptySinceUtc.Value >= TimeSpan.FromMilliseconds(room.EmptyRoomTtl))))
                                {
                                    shouldRemoveRoom = true;
                                    // A ranked room whose finalization has not completed is kept
                                    // even when empty, unless the ranked_cancelled property is
                                    // set.
                                    if (shouldRemoveRoom && room.IsRanked && room.RankedRuntime != null &&
                                        !room.RankedRuntime.FinalizationCompleted &&
                                        !GetUdpRoomBool(room, "ranked_cancelled"))
                                    {
                                        shouldRemoveRoom = false;
                                    }

                                    if (shouldRemoveRoom && IsUdpRankedPostMatchRetentionActiveLocked(room, now))
                                        shouldRemoveRoom = false;

                                    // IsDeleting is set under the lock; TickUdpRankedRoomAsync
                                    // checks it and skips the room.
                                    if (shouldRemoveRoom)
                                        room.IsDeleting = true;
                                }
                            }
                            else
                            {
                                // A room with players again restarts its empty timer from scratch
                                // the next time it empties.
                                room.EmptySinceUtc = null;
                            }

                            newMasterId = room.MasterClientId;
                            RecordUdpMasterTransitionLocked(room, roomMasterId, newMasterId, "ttl-expired");
                        }

                        foreach (var actor in leftActors)
                        {
                            // Leave broadcasts are not awaited and run outside the lock. The new
                            // master id is passed only when it changed; for example, if master 1
                            // expired and actor 3 took over, 3 is passed, otherwise null.
                            _ = BroadcastLeaveAsync(room, actor, false, CancellationToken.None,
                                roomMasterId == newMasterId ? null : newMasterId);
                        }

                        if (shouldRemoveRoom)
                            TryRemoveUdpRoom(roomName);
                    }
                }
            }
            catch (OperationCanceledException) when (loopToken.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
            }
        }, CancellationToken.None);

        try
        {
            while (!loopToken.IsCancellationRequested)
            {
                UdpReceiveResult receive;
                try
                {
                    receive = await _udp.ReceiveAsync(loopToken);
                }
                catch (OperationCanceledException) when (loopToken.IsCancellationRequested)
                {
                    break;
                }
                catch (ObjectDisposedException) when (loopToken.IsCancellationRequested)
                {
                    break;
                }
                catch (SocketException)
                {
                    // Windows can report transient ICMP/remote-port errors for a peer/client that disappeared.
                    // They must not kill the shared UDP listener.
                    continue;
                }

                // Datagrams rejected by AllowIngress are dropped before any parsing or queuing.
                if (!AllowIngress(receive.RemoteEndPoint, receive.Buffer))
                    continue;

                var shard = SelectIngressShard(receive.RemoteEndPoint, receive.Buffer);
                var queued = new UdpInboundDatagram(CloneEndpoint(receive.RemoteEndPoint), receive.Buffer);
                // A false result from TryWrite is ignored, so a datagram the channel does not
                // accept is dropped.
                _ingressShards[shard].Writer.TryWrite(queued);
            }
        }
        finally
        {
            // Cancelling first makes every timer loop and worker stop. Completing the channels
            // also ends ReadAllAsync for any worker still reading, before Task.WhenAll is awaited.
            loopCts.Cancel();
            try { await rankedWatchdogTask; } catch (OperationCanceledException) when (loopToken.IsCancellationRequested) { }
            try { await cleanupTask; } catch (OperationCanceledException) when (loopToken.IsCancellationRequested) { }
            try { await reliableRetransmitTask; } catch (OperationCanceledException) when (loopToken.IsCancellationRequested) { }
            foreach (var channel in _ingressShards)
                channel.Writer.TryComplete();
            try { await Task.WhenAll(ingressWorkers); } catch (OperationCanceledException) when (loopToken.IsCancellationRequested) { }
        }
    }

    // Enet-style deterministic datagram routing. Fully handshaken/encrypted traffic
    // uses peerID+challenge so unrelated NATs/local endpoints do not contend on
    // one receive loop. The per-datagram AEAD envelope remains the authority.
    internal static int SelectIngressShard(IPEndPoint remote, ReadOnlySpan<byte> datagram)
    {
        // Packets with an assigned peer id are routed by peer id and challenge rather than
        // endpoint, so a peer whose port changes stays on the same shard. All other packets are
        // routed by their endpoint key.
        if (PhotonUdpProtocol.TryReadPacketHeader(datagram, out var packet, out _) && packet.PeerId != PhotonUdpProtocol.UnassignedPeerId)
        {
            // FNV-style mixing: the offset basis is xored with the peer id and multiplied by the
            // prime, then xored with the challenge; the return line multiplies once more before
            // the modulo.
            var key = unchecked(((2166136261u ^ packet.PeerId) * 16777619u) ^ (uint)packet.Challenge);
            // The hash is unsigned, so the modulo always falls in 0..IngressShardCount-1.
            return (int)(unchecked(key * 16777619u) % IngressShardCount);
        }

        // string.GetHashCode is randomized per process, so endpoint-based routing is stable only
        // within one run. The & int.MaxValue clears the sign bit so the modulo is never negative.
        return (EndpointKey(remote).GetHashCode(StringComparison.Ordinal) & int.MaxValue) % IngressShardCount;
    }

    /// <summary>
    /// An exception from one datagram is swallowed, so a single bad packet cannot stop the shard
    /// worker; only cancellation ends the loop.
    /// </summary>
    private async Task RunIngressShardAsync(int shardIndex, ChannelReader<UdpInboundDatagram> reader, CancellationToken token)
    {
        try
        {
            await foreach (var datagram in reader.ReadAllAsync(token))
            {
                try
                {
                    await HandleDatagramAsync(datagram.Remote, datagram.Datagram, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception)
                {
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Every 100 ms, decides for each session whether to disconnect it or resend due reliable
    /// packets. The decision is made under the session lock and the resends happen after it is
    /// released.
    /// </summary>
    private async Task RunReliableRetransmitLoopAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                var now = DateTime.UtcNow;
                // Distinct by reference is needed because, during an endpoint rebind, one session
                // briefly sits under two keys in _sessions.
                foreach (PhotonUdpPeerSession session in _sessions.Values.Distinct(ReferenceEqualityComparer.Instance).ToArray())
                {
                    List<PendingReliablePacket> resend = new();
                    var disconnect = false;
                    IPEndPoint endpoint;
                    lock (session.SyncRoot)
                    {
                        endpoint = CloneEndpoint(session.EndPoint);
                        // TrackReliablePacketLocked sets this flag once 2048 packets are pending;
                        // the session is then dropped on the next tick.
                        if (session.ReliableBackpressureOverflow)
                        {
                            disconnect = true;
                        }
                        // A bootstrap replay that runs longer than 20 s disconnects the session,
                        // unless it is waiting for the client to report ready after a rejoin.
                        if (!disconnect && session.BootstrapReplayInProgress && !session.RejoinAwaitingClientReady)
                        {
                            var bootstrap = session.BootstrapStartedUtc;
                            if (bootstrap.HasValue && now - bootstrap.Value > TimeSpan.FromSeconds(20))
                            {
                                disconnect = true;
                            }
                        }

                        // The gap limit is 16 RTOs clamped to 15–30 s. For example, RtoMs 500
                        // gives 8000, raised to 15000; 1500 gives 24000; 3000 gives 48000, capped
                        // at 30000.
                        var gapLimitMs = Math.Clamp(session.RtoMs * 16.0, 15000, 30000);
                        // A channel with buffered out-of-order reliable data whose missing
                        // sequence has been outstanding past the limit disconnects the session.
                        for (var gapIndex = 0; !disconnect && gapIndex < session.IncomingReliableGapSinceUtc.Length; gapIndex++)
                        {
                            var gapSince = session.IncomingReliableGapSinceUtc[gapIndex];
                            if (gapSince is not null &&
                                session.IncomingReliableBuffers[gapIndex].Count > 0 &&
                                now - gapSince.Value > TimeSpan.FromMilliseconds(gapLimitMs))
                            {
                                disconnect = true;
                                break;
                            }
                        }

                        if (!disconnect)
                        {
                        foreach (var item in session.PendingReliable.ToArray())
                        {
                            var key = item.Key;
                            var pending = item.Value;
                            // Backoff uses the RTO clamped to 150–1200 ms, times 1.6 per earlier
                            // attempt, capped at 2400 ms. With an RTO of 300 the waits are 300,
                            // 480, 768, about 1229, about 1966 and then 2400 ms.
                            var rto = Math.Clamp(session.RtoMs, 150, 1200);
                            var deadlineMs = Math.Min(2400, rto * Math.Pow(1.6, Math.Max(0, pending.Attempts - 1)));
                            if (now - pending.LastSentUtc < TimeSpan.FromMilliseconds(deadlineMs))
                                continue;
                            // The session is abandoned after 20 attempts, or after 30 s since the
                            // first send, whichever comes first.
                            if (pending.Attempts >= 20 || now - pending.FirstSentUtc > TimeSpan.FromSeconds(30))
                            {
                                session.PendingReliable.Remove(key);
                                disconnect = true;
                                break;
                            }

                            // The pending entry is a record, so the with-expression builds an
                            // updated copy that must be stored back.
                            var retained = pending with { LastSentUtc = now, Attempts = pending.Attempts + 1 };
                            session.PendingReliable[key] = retained;
                            resend.Add(retained);
                        }
                        }
                    }

                    if (disconnect)
                    {
                        RemoveSession(endpoint, "reliable-timeout", session);
                        continue;
                    }

                    if (resend.Count == 0)
                        continue;

                    // Resends use the session's OutboundApplicationGate instead of SyncRoot,
                    // because a lock cannot be held across await.
                    await session.OutboundApplicationGate.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        foreach (var pending in resend)
                        {
                            await _udp.SendAsync(pending.Packet, endpoint, token).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        session.OutboundApplicationGate.Release();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// The channel goes in the high 32 bits and the sequence, cast to uint, in the low 32 bits.
    /// Channel 2 with sequence 5 gives 0x0000000200000005, and a negative sequence does not
    /// sign-extend into the channel bits.
    /// </summary>
    private static long ReliableKey(byte channelId, int sequence) => ((long)channelId << 32) | (uint)sequence;

    /// <summary>
    /// Mutates session state without taking the lock itself. Reaching 2048 entries flags overflow
    /// but the packet is still tracked, and tracking the same channel and sequence again replaces
    /// the entry and resets its attempt count.
    /// </summary>
    private static void TrackReliablePacketLocked(PhotonUdpPeerSession session, byte channelId, int sequence, byte[] packet, string purpose)
    {
        if (session.PendingReliable.Count >= 2048 && !session.ReliableBackpressureOverflow)
        {
            session.ReliableBackpressureOverflow = true;
        }
        var now = DateTime.UtcNow;
        session.PendingReliable[ReliableKey(channelId, sequence)] = new PendingReliablePacket(channelId, sequence, packet, now, now, 1, purpose);
    }

    /// <summary>
    /// Every 2 s, ticks each ranked room. A failure in one room is swallowed so the other rooms
    /// still tick, and cancellation ends the whole loop.
    /// </summary>
    private async Task RunUdpRankedWatchdogAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                foreach (var room in _udpRooms.Values.ToArray())
                {
                    if (!room.IsRanked)
                    {
                        continue;
                    }

                    try
                    {
                        await TickUdpRankedRoomAsync(room, token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private async Task TickUdpRankedRoomAsync(UdpGameRoom room, CancellationToken token)
    {
        // A startup UPDATE can discover the assigned runtime server after the room was already
        // created locally. A later owner-only application command can then find no separate
        // authority and incorrectly promote the receiving block server. Reconcile the persisted
        // assignment before trusting either MasterClientId or a null local RankedRuntime.
        await UpdateRankedRoomAsync(room, token);

        // These values are copied out under the room lock, so the cancel decision after the lock
        // uses one consistent snapshot.
        int state;
        int actors;
        int requiredPlayers;
        bool approved;
        bool cancelledState;
        bool rosterEverReady;
        bool connectTimedOut = false;
        double missingSeconds = 0;
        double timeoutSeconds = 0;
        string reason = string.Empty;

        lock (room.SyncRoot)
        {
            if (room.IsDeleting)
            {
                return;
            }

            state = GetUdpRoomState(room);
            actors = GetActivePlayerCount(room);
            requiredPlayers = GetRankedRequiredPlayers(room);
            approved = GetUdpRoomBool(room, "ranked_approved");
            cancelledState = GetUdpRoomBool(room, "ranked_cancelled");
            rosterEverReady = room.RankedRuntime?.RosterEverReady ?? false;

            // The ranked_cancelled property takes precedence over every roster check.
            if (cancelledState)
            {
                reason = "ranked-cancelled-property";
            }
            else if (!approved && IsUdpPreApprovalState(state))
            {
                // A full active roster clears the missing timer and marks the roster as having
                // been ready. From then on, shortfalls use the warmup reconnect grace instead of
                // the initial connect grace.
                if (actors >= requiredPlayers)
                {
                    room.RankedMissingSinceUtc = null;
                    if (room.RankedRuntime != null)
                    {
                        room.RankedRuntime.RosterEverReady = true;
                        room.RankedRuntime.RosterReadyUtc ??= DateTime.UtcNow;
                    }

                    return;
                }

                room.RankedMissingSinceUtc ??= DateTime.UtcNow;
                missingSeconds = (DateTime.UtcNow - room.RankedMissingSinceUtc.Value).TotalSeconds;
                var configuredMs = rosterEverReady
                    ? _server.RankedOptions.WarmupReconnectGraceMs
                    : _server.RankedOptions.InitialConnectGraceMs;
                // The grace is at least 1000 ms and is capped by a positive PlayerTtl. For
                // example, 30000 configured with PlayerTtl 10000 gives 10 s; with PlayerTtl 0 it
                // gives 30 s; 500 configured gives 1 s.
                var playerTtl = room.PlayerTtl > 0 ? room.PlayerTtl : configuredMs;
                var effectiveMs = Math.Min(Math.Max(1000, configuredMs), Math.Max(1000, playerTtl));
                timeoutSeconds = Math.Max(1, effectiveMs / 1000.0);
                connectTimedOut = missingSeconds >= timeoutSeconds;
                if (connectTimedOut)
                {
                    reason = rosterEverReady
                        ? "warmup-player-reconnect-timeout"
                        : "initial-player-connect-timeout";
                }
            }
            else
            {
                // Once the room is approved or past the pre-start states, missing players no
                // longer start a countdown.
                room.RankedMissingSinceUtc = null;
            }
        }

        if (cancelledState || connectTimedOut)
        {
            // Cancellation awaits work, so it runs after the lock is released; the IsDeleting
            // check inside this method guards later ticks.
            await CancelUdpRankedRoomAsync(room, reason, token);
            return;
        }

        if (missingSeconds > 0)
        {
            lock (room.SyncRoot)
            {
                // Only stamps LastRankedWatchdogLogUtc, at most once every 10 s, while players are
                // missing; nothing else is written here.
                var log = DateTime.UtcNow - room.LastRankedWatchdogLogUtc >= TimeSpan.FromSeconds(10);
                if (log)
                {
                    room.LastRankedWatchdogLogUtc = DateTime.UtcNow;
                }
            }
        }
    }

    private static string GetCanonicalRankedMatchIdLocked(UdpGameRoom room)
    {
        // A blank or whitespace ranked_match_id falls back to the room name.
        var matchId = Convert.ToString(room.CustomProperties["ranked_match_id"]);
        return string.IsNullOrWhiteSpace(matchId) ? room.Name : matchId;
    }

    private static bool IsUdpRankedPostMatchRetentionActiveLocked(UdpGameRoom room, DateTime now)
    {
        if (!room.IsRanked || room.RankedRuntime == null)
            return false;

        if (!room.RankedRuntime.FinalizationCompleted &&
            !room.RankedRuntime.FinalizationInProgress &&
            !room.RankedRuntime.FinalizationScheduled)
        {
            return false;
        }

        // With neither PostMatchKeepUntilUtc nor FinishedUtc set, the fallback of now plus 90 s
        // makes retention active on this check.
        var keepUntil = room.RankedRuntime.PostMatchKeepUntilUtc
                        ?? room.RankedRuntime.FinishedUtc?.AddSeconds(90)
                        ?? now.AddSeconds(90);
        return now < keepUntil;
    }

    private static bool IsUdpPreApprovalState(int state)
    {
        return RankedStateRules.IsPreStart(state);
    }

    private static int GetActivePlayerCount(UdpGameRoom room) => room.Players.Values.Count(p => !p.IsInactive);

    /// <summary>
    /// The caller holds room.SyncRoot. PlayerCount counts active players. A master that is gone or
    /// inactive passes to the lowest active actor, or to 0 when nobody is active.
    /// </summary>
    private static void UpdateRoomCountersAndMaster(UdpGameRoom room)
    {
        room.PlayerCount = GetActivePlayerCount(room);
        if (room.Players.TryGetValue(room.MasterClientId, out var master) && !master.IsInactive)
            return;
        // For example, with actors 2, 5 and 7 where the master 2 is inactive, the master becomes
        // 5; with no active actor it becomes 0.
        room.MasterClientId = room.Players.Where(p => !p.Value.IsInactive).Select(p => p.Key).DefaultIfEmpty(0).Min();
    }

    /// <summary>
    /// The caller holds room.SyncRoot. A reservation ends at its expiry time.
    /// </summary>
    private static void CleanupExpiredReservations(UdpGameRoom room)
    {
        var now = DateTime.UtcNow;
        // Reservation values are expiry times, and keys are collected first so the dictionary is
        // not changed while it is enumerated.
        foreach (var expired in room.Reservations.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray())
            room.Reservations.Remove(expired);
    }

    /// <summary>
    /// The user id, so the reservation made on the matchmaking connection is found again from the
    /// game connection; a session without one is keyed by its endpoint.
    /// </summary>
    private static string GetReservationKey(PhotonUdpPeerSession session)
        => string.IsNullOrWhiteSpace(session.UserId) ? EndpointKey(session.EndPoint) : session.UserId;

    private static int GetUdpRoomState(UdpGameRoom room)
    {
        // A missing or null C2 reads as 0, and a value that cannot convert to an int also gives 0.
        try { return Convert.ToInt32(room.CustomProperties["C2"] ?? 0); } catch { return 0; }
    }

    private static bool GetUdpRoomBool(UdpGameRoom room, object key, bool fallback = false)
    {
        try
        {
            // Returns the fallback when the key is absent, its value is null, or the value does
            // not convert to a bool.
            return room.CustomProperties.Contains(key) && room.CustomProperties[key] != null
                ? Convert.ToBoolean(room.CustomProperties[key])
                : fallback;
        }
        catch { return fallback; }
    }

    private async Task HandleDatagramAsync(IPEndPoint remote, byte[] datagram, CancellationToken token)
    {
        // Datagrams that are not classified as LegacyPhoton go to a separate handler; a malformed
        // legacy header is dropped silently.
        var classification = PhotonUdpDatagramClassifier.Classify(datagram);
        if (classification.Kind != PhotonUdpDatagramKind.LegacyPhoton)
        {
            await HandleNonLegacyDatagramAsync(remote, datagram, classification, token);
            return;
        }

        if (!PhotonUdpProtocol.TryReadPacketHeader(datagram, out var packet, out var reason))
        {
            return;
        }

        // A packet with peer id 0xffff skips session lookup. Any other peer id refreshes the
        // session's last-seen time and may rebind its endpoint; only a matched session can be
        // disconnected by it.
        PhotonUdpPeerSession? matchedSession = null;
        if (packet.PeerId != PhotonUdpProtocol.UnassignedPeerId)
        {
            TryResolveSessionForPacket(remote, packet, allowEndpointRebind: true, out matchedSession);
        }

        var offset = PhotonUdpProtocol.PacketHeaderSize;
        // Commands are parsed in sequence from just after the packet header. A malformed command
        // stops the rest, but commands before it have already been handled.
        for (var i = 0; i < packet.CommandCount; i++)
        {
            if (!PhotonUdpProtocol.TryReadCommandHeader(datagram, offset, out var command, out reason))
            {
                return;
            }

            // Because offset advances by command.Length, the length spans the whole command and
            // the copied slice includes its header.
            var commandPayload = datagram.AsSpan(offset, command.Length).ToArray();
            switch (command.Type)
            {
                case 2:
                    await HandleConnectCommandAsync(remote, packet, commandPayload, command, token);
                    break;
                case 1:
                    HandleAck(remote, packet, command, commandPayload);
                    break;
                case 17:
                case 18:
                case 19:
                    HandleAck2(remote, packet, command, commandPayload);
                    break;
                case 4:
                    // A disconnect command removes the session only when this packet's peer id and
                    // challenge resolved to it.
                    if (matchedSession is not null)
                        RemoveSession(remote, "client disconnect", matchedSession);
                    break;
                case 5:
                case 12:
                    await SendAckIfRequestedAsync(remote, packet, command, token);
                    break;
                case 6:
                case 7:
                case 8:
                    await HandlePostHandshakeCommandAsync(remote, packet, command, commandPayload, token);
                    break;
                default:
                    await SendAckIfRequestedAsync(remote, packet, command, token);
                    break;
            }

            offset += command.Length;
        }
    }

    /// <summary>
    /// Returns the session that owns this packet and refreshes its last-seen time. The endpoint key
    /// is tried first; failing that, the transport key of peer id and challenge is tried, and a
    /// matching session can be moved to the new endpoint.
    /// </summary>
    private bool TryResolveSessionForPacket(IPEndPoint remote, PhotonUdpPacketHeader packet, bool allowEndpointRebind, out PhotonUdpPeerSession? session)
    {
        session = null;
        var remoteKey = EndpointKey(remote);
        var now = DateTime.UtcNow;
        if (_sessions.TryGetValue(remoteKey, out var exact))
        {
            // An endpoint hit with a mismatching peer id or challenge fails outright, without
            // trying the rebind path.
            if (packet.PeerId != exact.PeerId || packet.Challenge != exact.Challenge) return false;
            lock (exact.SyncRoot) { exact.LastSeenUtc = now; exact.LastClientSentTime = packet.SentTime; }
            session = exact;
            return true;
        }
        if (!allowEndpointRebind || packet.PeerId == PhotonUdpProtocol.UnassignedPeerId) return false;
        if (!_sessionsByTransport.TryGetValue(TransportKey(packet.PeerId, packet.Challenge), out var owner)) return false;

        lock (owner.SyncRoot)
        {
            // Rebinding requires the same ids, an authenticated session with encryption
            // established, and the same IP address, though the port may differ. The owner must
            // also have been seen within the last 30 s.
            if (owner.PeerId != packet.PeerId || owner.Challenge != packet.Challenge || !owner.Authenticated || !owner.EncryptionEstablished ||
                !owner.EndPoint.Address.Equals(remote.Address) || now - owner.LastSeenUtc > TimeSpan.FromSeconds(30))
                return false;
            owner.LastSeenUtc = now;
            owner.LastClientSentTime = packet.SentTime;

            var oldKey = EndpointKey(owner.EndPoint);
            if (!string.Equals(oldKey, remoteKey, StringComparison.Ordinal))
            {
                // The rebind is refused when the new endpoint key already belongs to a different
                // session.
                if (_sessions.TryGetValue(remoteKey, out var occupant) && !ReferenceEquals(occupant, owner)) return false;
                // The new key is added before the old one is removed, so the session is always
                // reachable under at least one key. The old key is removed only if it still maps
                // to this session.
                _sessions[remoteKey] = owner;
                if (_sessions.TryGetValue(oldKey, out var previous) && ReferenceEquals(previous, owner))
                    _sessions.TryRemove(oldKey, out _);
                owner.EndPoint = CloneEndpoint(remote);
            }
        }

        session = owner;
        return true;
    }
}
