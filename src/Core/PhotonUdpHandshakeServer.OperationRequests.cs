/*
 * Handles incoming Photon operation requests for the UDP server. Plain and encrypted payloads are
 * decoded. Raise-event requests (code 253) are checked and passed on without a response. Every
 * other operation gets a built response that is sent reliably, followed by follow-up work such as
 * the room bootstrap after a join. Ranked joins for the same room and user are run one at a time
 * through semaphore gates, and a ranked rejoin is matched to a live room by checking the roster,
 * the retained actor and the reconnect window under each room's lock. Session state here is read
 * and written under session.SyncRoot. Repeated encrypted requests are answered from a per-session
 * response cache, and unreliable packets pass through per-channel 64-entry sliding windows.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core
{
    internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
    {
        /// <summary>
        /// Decides whether playerId may re-enter a live ranked room and returns that room plus a
        /// reason label. If roomName exists in _udpRooms, only that room is checked, and only if it
        /// is ranked. Otherwise every ranked room is scanned, so a player reconnecting under
        /// another room name can still be found. A rejection reason is written only when the named
        /// room was checked, so an unsuccessful scan returns false with an empty reason.
        /// </summary>
        private bool TryAuthorizeLiveRankedRejoin(string roomName, string playerId, out UdpGameRoom? liveRoom, out string reason)
        {
            liveRoom = null;
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(roomName) || string.IsNullOrWhiteSpace(playerId))
                return false;
            // A room that exists but is not ranked yields no candidates at all, so the method
            // returns false.
            var hasRequestedRoom = _udpRooms.TryGetValue(roomName, out var requestedRoom);
            var candidateRooms = hasRequestedRoom
                ? (requestedRoom != null && requestedRoom.IsRanked ? new[] { requestedRoom } : Array.Empty<UdpGameRoom>())
                : _udpRooms.Values.Where(x => x.IsRanked).ToArray();
            UdpGameRoom? authorizedRoom = null;
            string authorizationReason = string.Empty;
            foreach (var candidate in candidateRooms)
            {
                // Each candidate is examined under its own lock, so the state, roster, players and
                // participant data read below, and the terminal repair, stay consistent with the
                // room's other writers.
                lock (candidate.SyncRoot)
                {
                    var c2 = GetUdpRoomState(candidate);
                    // Rooms being deleted or cancelled, and rooms whose state value is at or past
                    // GameFinished or equals GameFailed, can no longer accept a rejoin.
                    if (candidate.IsDeleting || GetUdpRoomBool(candidate, "ranked_cancelled") || c2 >= RankedStateRules.GameFinished || c2 == RankedStateRules.GameFailed)
                    {
                        if (hasRequestedRoom) reason = $"terminal-or-closing:C2={c2}";
                        continue;
                    }
                    // An empty RankedAllowedUsers set means no roster restriction. A non-empty set
                    // must contain the player.
                    if (candidate.RankedAllowedUsers.Count > 0 && !candidate.RankedAllowedUsers.Contains(playerId))
                    {
                        if (hasRequestedRoom) reason = "not-in-live-ranked-roster";
                        continue;
                    }
                    UdpRankedParticipantRuntime? participant = null;
                    candidate.RankedRuntime?.Participants.TryGetValue(playerId, out participant);
                    // A rejoin needs an existing player entry in the room with the same UserId,
                    // compared exactly. The player takes that retained actor slot back; no new
                    // slot is created.
                    var retainedSessionCandidate = candidate.Players.Values.FirstOrDefault(x => string.Equals(x.UserId, playerId, StringComparison.Ordinal));
                    if (retainedSessionCandidate == null)
                    {
                        if (hasRequestedRoom) reason = "no-retained-photon-actor";
                        continue;
                    }
                    if (participant != null)
                    {
                        // A kicked player, or one whose penalty is applied or is being applied, is
                        // refused even if the retained actor still exists.
                        if (participant.Kicked || participant.PenaltyApplied || participant.PenaltyApplying)
                        {
                            if (hasRequestedRoom) reason = participant.Kicked ? "participant-kicked" : "participant-penalized";
                            continue;
                        }
                        // A terminal exit can be turned back into a pending abandon only under
                        // three conditions: the retained session is marked inactive, its
                        // disconnect time is known, and that time is no older than the effective
                        // grace period. The room must also still be before RankedGameEndRequest.
                        if (participant.TerminalExit)
                        {
                            var now = DateTime.UtcNow;
                            var wasTransportInactive = retainedSessionCandidate?.IsInactive == true;
                            var disconnectedAt = retainedSessionCandidate?.InactiveSinceUtc ?? participant.DisconnectedUtc;
                            var graceMs = GetEffectiveRankedReconnectGraceMs();
                            var repairableTerminal = wasTransportInactive
                                && disconnectedAt != null
                                && now - disconnectedAt.Value <= TimeSpan.FromMilliseconds(graceMs);
                            if (c2 < RankedStateRules.RankedGameEndRequest && repairableTerminal)
                            {
                                participant.TerminalExit = false;
                                participant.Abandoned = false;
                                participant.AbandonPending = true;
                                participant.AbandonPendingUtc ??= disconnectedAt;
                                participant.DisconnectedUtc ??= disconnectedAt;
                                // The new deadline is measured from the original disconnect, not
                                // from now. With a 20000 ms grace, a player who disconnected 5 s
                                // ago has 15 s left, so the deadline check further down passes.
                                participant.ReconnectDeadlineUtc = disconnectedAt!.Value.AddMilliseconds(graceMs);
                                participant.ExitReason = "legacy-terminal-rejoin-repaired";
                                // This repair changes the participant even if the room is later
                                // rejected as ambiguous, because the changes are made inside the
                                // loop before that check.
                                candidate.RankedRuntime?.AddEvent("LegacyTerminalRejoinRepaired", participant.PlayerId, $"actor={participant.ActorNumber};deadline={participant.ReconnectDeadlineUtc:O}");
                            }
                            else
                            {
                                if (hasRequestedRoom) reason = "participant-terminal";
                                continue;
                            }
                        }
                        // Applies to every participant that reaches this point, including one just
                        // repaired. Once the reconnect deadline has passed, the slot can no longer
                        // be reclaimed.
                        if (participant.ReconnectDeadlineUtc is { } deadline
                            && DateTime.UtcNow > deadline)
                        {
                            if (hasRequestedRoom) reason = "reconnect-window-expired";
                            continue;
                        }
                    }
                    // Two different rooms passing every check means the player cannot be placed
                    // safely, so the whole call fails. This can only happen during a scan, because
                    // a named room gives just one candidate.
                    if (authorizedRoom != null && !ReferenceEquals(authorizedRoom, candidate))
                    {
                        reason = "ambiguous-live-ranked-room";
                        return false;
                    }
                    authorizedRoom = candidate;
                    // A player counts as returning from inactivity if the transport is marked
                    // inactive or the participant has a recorded disconnect. This picks between
                    // the retained and live labels, and the requested-versus-alias choice picks
                    // the other half of the label.
                    var wasInactive = retainedSessionCandidate?.IsInactive == true || participant?.DisconnectedUtc != null;
                    authorizationReason = hasRequestedRoom
                        ? (wasInactive ? "retained-inactive-actor" : "same-user-live-transport")
                        : (wasInactive ? "alias-recovered-retained-actor" : "alias-recovered-live-transport");
                }
            }
            if (authorizedRoom == null)
                return false;
            liveRoom = authorizedRoom;
            reason = authorizationReason;
            return true;
        }
        /// <summary>
        /// Returns a per-room, per-user semaphore only for operations 226 and 227 that carry
        /// parameter 248 or 249 and name a recognized ranked room. Otherwise it returns null, and
        /// callers treat that as no gating. The room name comes from parameter 255, or from the
        /// session's pending room if that parameter is absent.
        /// </summary>
        private SemaphoreSlim GetRankedEntryGate(PhotonUdpPeerSession session, PhotonOperationRequest request)
        {
            var code = request.OperationCode;
            if (code != 226 && code != 227)
                return null!;
            if (!(request.Parameters.ContainsKey(248) || request.Parameters.ContainsKey(249)))
                return null!;
            var roomName = GetString(request.Parameters, 255) ?? session.PendingRoomName;
            if (string.IsNullOrWhiteSpace(roomName) || string.IsNullOrWhiteSpace(session.UserId) || !IsRecognizedRankedRoomName(roomName))
                return null!;
            // The newline separator keeps room and user parts from merging into the same key.
            // Capacity 1 lets only one entry operation per room and user run at a time. Later
            // arrivals wait in WaitAsync.
            return _rankedEntryGates.GetOrAdd(roomName + "\n" + session.UserId, _ => new SemaphoreSlim(1, 1));
        }
        /// <summary>
        /// Accepts the null returned when no gate applied, so callers can release without a check.
        /// </summary>
        private void ReleaseRankedEntryGate(SemaphoreSlim gate)
        {
            if (gate != null)
                gate.Release();
        }
        /// <summary>
        /// Runs after the response has been sent, so the client gets the join or set-properties
        /// reply before any follow-up traffic that depends on it.
        /// </summary>
        private async Task CompleteSuccessfulOperationAsync(PhotonUdpPeerSession session, PhotonOperationRequest request, byte channelId, short returnCode, CancellationToken token)
        {
            var authoritativeJoinCompleted = returnCode == 0
                && (request.OperationCode == 226 || request.OperationCode == 227);
            if (authoritativeJoinCompleted && !string.IsNullOrEmpty(session.RoomName))
            {
                await SendRoomBootstrapAsync(session, channelId, token);
                int masterOld;
                int masterNew;
                // The pending master-restore pair is read and reset in one locked step, so the
                // switch is broadcast at most once per stored pair even if joins complete
                // concurrently.
                lock (session.SyncRoot)
                {
                    masterOld = session.RankedRejoinMasterRestoreFrom;
                    masterNew = session.RankedRejoinMasterRestoreTo;
                    session.RankedRejoinMasterRestoreFrom = 0;
                    session.RankedRejoinMasterRestoreTo = 0;
                }
                // The broadcast needs two positive actor numbers that differ and a room that can
                // still be found. Otherwise the cleared values are simply dropped.
                if (masterOld > 0 && masterNew > 0 && masterOld != masterNew && session.RoomName is string masterRoomName && _udpRooms.TryGetValue(masterRoomName, out var masterRoom))
                    await BroadcastMasterSwitchAsync(masterRoom, masterOld, masterNew, token);
            }
            else if (returnCode == 0 && request.OperationCode == 252)
            {
                await HandleSetPropertiesAsync(session, request, channelId, token);
                await MaybeCompleteRejoinSceneBarrierFromClientActivityAsync(session, channelId, request, token).ConfigureAwait(false);
            }
        }
        private async Task HandleEncryptedOperationRequestAsync(PhotonUdpPeerSession session, IPEndPoint remote, byte channelId, int clientReliableSequence, bool requestWasReliable, byte[] photonPayload, CancellationToken token)
        {
            byte[] key;
            // The key is copied under the lock so it can be zeroed in the finally block without
            // touching the session's stored hash. A missing hash gives an empty array, and the
            // length check rejects it.
            lock (session.SyncRoot)
                key = session.SharedKeyHash?.ToArray() ?? Array.Empty<byte>();
            if (key.Length != 32)
                return;

            // The first two bytes are a header and are skipped before decryption. A payload with
            // no bytes after them is ignored.
            if (photonPayload.Length <= 2)
                return;

            byte[]? plaintext;
            try
            {
                plaintext = PhotonPayloadCrypto.Decrypt(photonPayload.AsSpan(2), key);
            }
            catch (Exception)
            {
                // A payload that fails to decrypt is dropped silently, with no response and no
                // session change.
                return;
            }

            SemaphoreSlim? entryGate = null;
            try
            {
                if (!PhotonProtocol16Codec.TryDeserializeOperationRequest(plaintext, out var request, out var error))
                    return;

                if (request.OperationCode == 253)
                {
                    // Raise events get no response. A reliable one is handled only the first time
                    // its channel and sequence are seen, so a retransmission is not raised to the
                    // room twice.
                    if (requestWasReliable && !TryMarkIncomingReliableNoResponse(session, channelId, clientReliableSequence))
                        return;
                    await HandleRaiseEventAsync(session, request, channelId, requestWasReliable, token);
                    return;
                }
                byte[][]? cachedPackets = null;
                // The cache key combines channel, client reliable sequence and operation code. A
                // retransmitted request therefore finds the packets already sent for it.
                var requestCacheKey = OperationRequestCacheKey(channelId, clientReliableSequence, request.OperationCode);
                lock (session.SyncRoot)
                {
                    if (session.OperationResponseCache.TryGetValue(requestCacheKey, out var cached))
                        cachedPackets = cached.Packets;
                }
                if (cachedPackets != null)
                {
                    // Cached packets are resent exactly as they were, without running the
                    // operation again. The outbound gate stops them from interleaving with other
                    // application sends on this session.
                    await session.OutboundApplicationGate.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        foreach (var packet in cachedPackets)
                            await _udp.SendAsync(packet, remote, token).ConfigureAwait(false);
                        return;
                    }
                    finally
                    {
                        session.OutboundApplicationGate.Release();
                    }
                }
                // The gate is stored in entryGate only after WaitAsync succeeds. If the wait is
                // cancelled, the finally block then releases nothing it does not hold.
                var gate = GetRankedEntryGate(session, request);
                if (gate != null)
                {
                    await gate.WaitAsync(token);
                    entryGate = gate;
                }
                var responseParameters = await BuildOperationResponseAsync(session, request, remote, channelId, token);
                var responseReturnCode = GetReturnCode(session, request);
                var responsePayload = PhotonPayloadCrypto.Encrypt(
                    PhotonProtocol16Codec.SerializeOperationResponse(
                        request.OperationCode,
                        responseReturnCode,
                        responseReturnCode == 0 ? null : session.OperationDebugMessage,
                        responseParameters),
                    key);
                // The encrypted response gets a two-byte prefix that differs from the plain path's
                // prefix only in its second byte.
                var responsePayloadWithEncryptedMode = new byte[responsePayload.Length + 2];
                responsePayloadWithEncryptedMode[0] = 0xF3;
                responsePayloadWithEncryptedMode[1] = 0x83;
                Buffer.BlockCopy(responsePayload, 0, responsePayloadWithEncryptedMode, 2, responsePayload.Length);

                var responseSend = await SendReliablePayloadAsync(session, remote, channelId, responsePayloadWithEncryptedMode, token, $"encrypted-op={request.OperationCode}").ConfigureAwait(false);
                var responseSequence = responseSend.StartSequence;
                // These fields record the response that was sent, and the cache entry lets the
                // next copy of this request be answered from cache.
                lock (session.SyncRoot)
                {
                    session.LastHandledClientOperationSequence = clientReliableSequence;
                    session.LastEncryptedOperationResponseReliableSequence = responseSequence;
                    session.LastEncryptedOperationResponsePacket = responseSend.Packets.Length > 0 ? responseSend.Packets[0] : null;
                    session.LastOperationCode = request.OperationCode;
                    session.OperationResponseCache[requestCacheKey] = new CachedOperationResponse(responseSequence, responseSend.Packets, DateTime.UtcNow);
                    // Above 512 entries, the 64 oldest entries by creation time are removed. A
                    // burst that pushes the count to 513 brings it back to 449.
                    if (session.OperationResponseCache.Count > 512)
                    {
                        var toRemove = session.OperationResponseCache.OrderBy(kv => kv.Value.CreatedUtc).Take(64).Select(kv => kv.Key).ToArray();
                        foreach (var evictedKey in toRemove)
                            session.OperationResponseCache.Remove(evictedKey);
                    }
                }
                await CompleteSuccessfulOperationAsync(session, request, channelId, responseReturnCode, token).ConfigureAwait(false);
            }
            finally
            {
                // Runs on every exit path, including the early returns after decryption, so the
                // gate is released and the plaintext and key copies are wiped.
                ReleaseRankedEntryGate(entryGate);
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(key);
            }
        }

        /// <summary>
        /// Same flow as the encrypted handler, but the payload after the two-byte header is parsed
        /// directly. No response cache is consulted or filled here, so every request that arrives
        /// is built and answered.
        /// </summary>
        private async Task HandlePlainOperationRequestAsync(PhotonUdpPeerSession session, IPEndPoint remote, byte channelId, int clientReliableSequence, bool requestWasReliable, byte[] photonPayload, CancellationToken token)
        {
            if (photonPayload.Length <= 2)
                return;

            if (!PhotonProtocol16Codec.TryDeserializeOperationRequest(photonPayload.AsSpan(2).ToArray(), out var request, out var error))
                return;

            if (request.OperationCode == 253)
            {
                if (requestWasReliable && !TryMarkIncomingReliableNoResponse(session, channelId, clientReliableSequence))
                    return;
                await HandleRaiseEventAsync(session, request, channelId, requestWasReliable, token);
                return;
            }

            // The gate is awaited before the try block, so a cancelled wait skips the release in
            // the finally block.
            SemaphoreSlim? entryGate = GetRankedEntryGate(session, request);
            if (entryGate != null)
                await entryGate.WaitAsync(token);
            try
            {
                var responseParameters = await BuildOperationResponseAsync(session, request, remote, channelId, token);
                var responseReturnCode = GetReturnCode(session, request);
                var response = PhotonProtocol16Codec.SerializeOperationResponse(
                    request.OperationCode,
                    responseReturnCode,
                    responseReturnCode == 0 ? null : session.OperationDebugMessage,
                    responseParameters);

                var responsePayload = new byte[response.Length + 2];
                responsePayload[0] = 0xF3;
                responsePayload[1] = 0x03;
                Buffer.BlockCopy(response, 0, responsePayload, 2, response.Length);

                await SendReliablePayloadAsync(session, remote, channelId, responsePayload, token, $"op={request.OperationCode}");
                await CompleteSuccessfulOperationAsync(session, request, channelId, responseReturnCode, token);
            }
            finally
            {
                ReleaseRankedEntryGate(entryGate);
            }
        }
        /// <summary>
        /// The channel sits in the top byte, the sequence as an unsigned value in bits 8 to 39, and
        /// the operation code in the low byte. These ranges do not overlap, so the XOR acts as an
        /// OR. Channel 1, sequence 5, operation 226 gives 0x01000000000005E2.
        /// </summary>
        private static long OperationRequestCacheKey(byte channelId, int sequence, byte operationCode) =>
            ((long)channelId << 56) ^ ((long)(uint)sequence << 8) ^ operationCode;
        /// <summary>
        /// Filters unreliable packets per channel within an epoch set by the reliable reference
        /// they carry. A newer reference starts a fresh window, and an older one is refused. Inside
        /// an epoch, bit n of the bitmap marks the sequence n steps below the highest one seen.
        /// </summary>
        private static bool TryAcceptIncomingUnreliableEpoch(
            PhotonUdpPeerSession session,
            byte channelId,
            int reliableReference,
            int unreliableSequence)
        {
            lock (session.SyncRoot)
            {
                var epoch = session.IncomingUnreliableReliableReference[channelId];
                var highest = session.HighestIncomingUnreliableEpochSequence[channelId];
                var bitmap = session.IncomingUnreliableEpochBitmap[channelId];

                // The first packet on a channel adopts its reliable reference as the epoch.
                if (!session.IncomingUnreliableEpochInitialized[channelId])
                {
                    session.IncomingUnreliableEpochInitialized[channelId] = true;
                    epoch = reliableReference;
                }
                else if (SerialGreaterThan(reliableReference, epoch))
                {
                    epoch = reliableReference;
                    highest = int.MinValue;
                    bitmap = 0UL;
                }
                else if (reliableReference != epoch)
                {
                    return false;
                }

                // A window left empty by a new epoch is started by this packet, with only bit 0
                // set.
                if (highest == int.MinValue)
                {
                    session.IncomingUnreliableReliableReference[channelId] = epoch;
                    session.HighestIncomingUnreliableEpochSequence[channelId] = unreliableSequence;
                    session.IncomingUnreliableEpochBitmap[channelId] = 1UL;
                    return true;
                }

                // Moving forward shifts the bitmap by the gap and marks the new highest. From
                // highest 10 with bitmap 1, sequence 13 gives bitmap 0b1001. A gap of 64 or more
                // clears all history.
                if (SerialGreaterThan(unreliableSequence, highest))
                {
                    var distance = SerialForwardDistance(highest, unreliableSequence);
                    var shift = distance >= 64 ? 64 : (int)distance;
                    bitmap = shift >= 64 ? 1UL : ((bitmap << shift) | 1UL);
                    session.IncomingUnreliableReliableReference[channelId] = epoch;
                    session.HighestIncomingUnreliableEpochSequence[channelId] = unreliableSequence;
                    session.IncomingUnreliableEpochBitmap[channelId] = bitmap;
                    return true;
                }

                // A packet 64 or more steps behind the highest falls outside the window and is
                // refused, as is one whose bit is already set.
                var delta = SerialForwardDistance(unreliableSequence, highest);
                if (delta >= 64U)
                    return false;

                var flag = 1UL << (int)delta;
                if ((bitmap & flag) != 0UL)
                    return false;

                session.IncomingUnreliableEpochBitmap[channelId] = bitmap | flag;
                return false;
            }
        }

        /// <summary>
        /// Per-channel sliding window over unreliable sequence numbers with no epoch. Bit n marks
        /// the sequence n below the highest seen. An int.MinValue highest means nothing has been
        /// seen yet.
        /// </summary>
        private static bool TryAcceptIncomingUnreliable(PhotonUdpPeerSession session, byte channelId, int sequence)
        {
            lock (session.SyncRoot)
            {
                var highest = session.HighestIncomingUnreliableSequence[channelId];
                var bitmap = session.IncomingUnreliableBitmap[channelId];
                if (highest == int.MinValue)
                {
                    session.HighestIncomingUnreliableSequence[channelId] = sequence;
                    session.IncomingUnreliableBitmap[channelId] = 1UL;
                    return true;
                }
                if (SerialGreaterThan(sequence, highest))
                {
                    var distance = SerialForwardDistance(highest, sequence);
                    // A gap that does not fit in an int is treated as 64 or more, and that resets
                    // the bitmap to just the new highest.
                    var shift = distance > int.MaxValue ? 64 : (int)distance;
                    bitmap = shift >= 64 ? 1UL : ((bitmap << shift) | 1UL);
                    session.HighestIncomingUnreliableSequence[channelId] = sequence;
                    session.IncomingUnreliableBitmap[channelId] = bitmap;
                    return true;
                }
                // A packet 64 or more behind the highest, or one whose bit is already set, is
                // refused.
                var delta = SerialForwardDistance(sequence, highest);
                if (delta >= 64)
                    return false;
                var bit = 1UL << (int)delta;
                if ((bitmap & bit) != 0)
                    return false;
                session.IncomingUnreliableBitmap[channelId] = bitmap | bit;
                return false;
            }
        }

        /// <summary>
        /// Gives a rough size charge for an event's parameters, starting from 64. Strings, arrays
        /// and dictionaries are capped per item, byte arrays are not, and the total is capped at 1
        /// MiB. A 100-byte array plus a 10-character string gives 64 + 116 + 36 = 216.
        /// </summary>
        private static int EstimateCachedEventBytes(Dictionary<byte, object?> parameters)
        {
            const int overheadLimit = 1024 * 1024;
            var total = 64;
            foreach (var (_, value) in parameters)
            {
                var item = value switch
                {
                    null => 1,
                    byte[] bytes => bytes.Length + 16,
                    string text => Math.Min(8192, text.Length * 2 + 16),
                    Array array => Math.Min(64 * 1024, array.Length * 16 + 16),
                    System.Collections.IDictionary dict => Math.Min(64 * 1024, dict.Count * 48 + 32),
                    _ => 32
                };
                total += item;
                // Once the running total reaches the limit, the remaining parameters are not
                // counted.
                if (total >= overheadLimit)
                    return overheadLimit;
            }
            return total;
        }

        /// <summary>
        /// Records a reliable channel and sequence pair that needs no response, and returns false
        /// if it was already recorded. At most 4096 pairs are remembered, and the oldest are
        /// forgotten first, so a very late duplicate of an evicted pair is accepted again.
        /// </summary>
        private static bool TryMarkIncomingReliableNoResponse(PhotonUdpPeerSession session, byte channelId, int reliableSequence)
        {
            var key = ((long)channelId << 32) | (uint)reliableSequence;
            lock (session.SyncRoot)
            {
                if (!session.SeenIncomingReliableNoResponse.Add(key))
                    return false;
                session.SeenIncomingReliableNoResponseOrder.Enqueue(key);
                while (session.SeenIncomingReliableNoResponseOrder.Count > 4096)
                {
                    var oldest = session.SeenIncomingReliableNoResponseOrder.Dequeue();
                    session.SeenIncomingReliableNoResponse.Remove(oldest);
                }
                return true;
            }
        }

        /// <summary>
        /// Operation 253. The raise-event guards run for the event codes they are written for: 200
        /// RPC, 201 and 206 serialize, 202 instantiation, 204 destroy, 209 and 210 ownership, and the
        /// knife-ownership check on skin RPCs, but not to cache removals and slice operations. An
        /// event failing one is dropped; the rest go to HandleNativeRequestAsync. Views of an
        /// accepted instantiation belong to the sender.
        /// </summary>
        private async Task HandleRaiseEventAsync(PhotonUdpPeerSession session, PhotonOperationRequest request, byte channelId, bool reliable, CancellationToken token)
        {
            // Events are dropped when the sender is not in a room that still exists, or when
            // ConsumeSecurityBudget refuses the request.
            if (session.RoomName == null || !_udpRooms.TryGetValue(session.RoomName, out var room) || !ConsumeSecurityBudget(session, true))
                return;
            // A missing event code or cache option counts as 0.
            var code = request.Parameters.TryGetValue(244, out var codeObj) ? Convert.ToByte(codeObj) : (byte)0;
            var cache = request.Parameters.TryGetValue(247, out var cacheObj) ? Convert.ToByte(cacheObj) : (byte)0;
            request.Parameters.TryGetValue(ParameterCode.CustomEventContent, out var content);
            // A cache removal or slice operation carries a filter, not an event payload.
            switch (cache is 6 or 7 or (>= 10 and <= 13) ? (byte)0 : code)
            {
                case 200 when content is null || !IsValidRpcPayload(content):
                case 201 or 206 when content is null || !IsValidSerializePayload(content):
                case 204 when content is null || !IsValidDestroyForSender(room, session, content):
                case 209 or 210 when content is null || !IsValidOwnershipPayload(room, session, code, content):
                case 202 when content is null:
                    return;
                case 202:
                    if (!IsValidInstantiationPayload(room, session, content!, out var viewIds, out var ownershipSpoof))
                    {
                        if (ownershipSpoof)
                            RegisterSecurityViolation(room, session, "instantiation-ownership-spoof", 5, true);
                        return;
                    }
                    // Each view ID in the accepted instantiation is assigned to the sender under
                    // the room lock, overwriting any earlier owner.
                    lock (room.SyncRoot)
                    {
                        foreach (var viewId in viewIds)
                            room.ViewOwners[viewId] = session.ActorNumber;
                    }
                    break;
            }
            // The knife-ownership check runs for every event, cache operations included. It is the
            // last check before the request is handed on.
            if (!await AllowKnifeOwnershipRpcAsync(room, session, code, cache, content, token).ConfigureAwait(false))
                return;
            await HandleNativeRequestAsync(session, request, channelId, reliable, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the code the session holds when called. Both handlers call this after
        /// BuildOperationResponseAsync returns. The request is not consulted.
        /// </summary>
        private short GetReturnCode(PhotonUdpPeerSession session, PhotonOperationRequest request)
        {
            return session.OperationReturnCode;
        }
    }
}
