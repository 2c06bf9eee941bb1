/*
 * Handles the inbound half of a UDP peer transport after the handshake. Acks and post-handshake
 * commands are checked against the session's peer id and challenge before they touch state.
 * Reliable commands are put in order per channel through a reorder buffer, and split commands are
 * rebuilt from fragments first. Unreliable commands are held until the reliable sequence they
 * reference has been dispatched. Each delivered reliable payload is routed by its Photon operation
 * code and then releases the unreliable payloads waiting on it. Per-session state is guarded by
 * session.SyncRoot, and room removal records ranked-room tombstones in shared concurrent maps.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Puts a session back to the state of a fresh connection. It clears handshake, encryption,
    /// authentication, join and bootstrap flags, and the per-channel sequencing state. Reliable
    /// counters restart at 1 (next expected incoming and next outgoing), and outgoing unreliable
    /// counters restart at 0.
    /// </summary>
    private static void ResetTransportEpoch(PhotonUdpPeerSession session)
    {
        session.PendingReliable.Clear();
        session.VerifyReliableSequence = 0;
        session.VerifyAcknowledged = false;
        session.LastVerifyPacket = null;
        session.ApplicationInitialized = false;
        session.InitResponseReliableSequence = 0;
        session.InitResponseAcknowledged = false;
        session.InitRequestPayload = null;
        session.LastInitResponsePacket = null;
        // DiffieHellman is disposable, so it is disposed before the reference is dropped.
        session.DiffieHellman?.Dispose();
        session.DiffieHellman = null;
        session.ClientPublicKey = null;
        session.SharedKeyHash = null;
        session.EncryptionEstablished = false;
        session.Authenticated = false;
        session.AuthToken = null;
        session.EncryptionResponseReliableSequence = 0;
        session.EncryptionResponseAcknowledged = false;
        session.LastEncryptionResponsePayload = null;
        session.LastEncryptionResponsePacket = null;
        session.LastHandledClientOperationSequence = 0;
        session.LastEncryptedOperationResponseReliableSequence = 0;
        session.LastEncryptedOperationResponsePacket = null;
        session.OperationResponseCache.Clear();
        session.JoinCacheSliceIndex = 0;
        session.BootstrapReplayInProgress = false;
        session.PendingJoinSnapshot = null;
        session.BootstrapStartedUtc = null;
        session.DeferredBootstrapEvents.Clear();
        session.BootstrapBarrierOverflow = false;
        session.BootstrapDroppedUnreliable = 0;
        session.RejoinAwaitingClientReady = false;
        session.RejoinBarrierCompleting = false;
        session.RejoinBarrierArmedUtc = null;
        session.RejoinBarrierChannel = 0;
        session.CasualActiveJoinPending = false;
        session.CasualActiveJoinSceneReadySignal = null;
        session.CasualActiveJoinPreassignedTeam = 0;
        session.CasualActiveJoinStartedUtc = null;
        session.CasualActiveJoinUiAckSent = false;
        session.CasualActiveJoinPeerTeamPublished = false;
        session.CasualActiveJoinReadyObserved = false;
        session.CasualActiveJoinTransitionSent = false;
        session.CasualActiveJoinInitialState = 0;
        session.JoinLifecycle = UdpJoinLifecycle.None;
        session.ReliableBackpressureOverflow = false;
        session.FragmentAssemblies.Clear();
        session.SeenIncomingReliableNoResponse.Clear();
        session.SeenIncomingReliableNoResponseOrder.Clear();
        Array.Fill(session.HighestIncomingUnreliableSequence, int.MinValue);
        Array.Clear(session.IncomingUnreliableBitmap, 0, session.IncomingUnreliableBitmap.Length);
        Array.Clear(session.IncomingUnreliableEpochInitialized, 0, session.IncomingUnreliableEpochInitialized.Length);
        Array.Clear(session.IncomingUnreliableReliableReference, 0, session.IncomingUnreliableReliableReference.Length);
        Array.Fill(session.HighestIncomingUnreliableEpochSequence, int.MinValue);
        Array.Clear(session.IncomingUnreliableEpochBitmap, 0, session.IncomingUnreliableEpochBitmap.Length);
        // Resetting last-dispatched to 0 matches the next expected reliable sequence of 1: an
        // unreliable command referencing 0 counts as already delivered, because
        // SerialGreaterThan(0, 0) is false, while one referencing 1 waits for reliable 1.
        Array.Clear(session.LastDispatchedIncomingReliableSequenceByChannel, 0,
            session.LastDispatchedIncomingReliableSequenceByChannel.Length);
        foreach (var buffer in session.IncomingUnreliableBuffers) buffer.Clear();
        session.InboundReliableWindowExceeded = false;
        // The loop bound comes from NextOutgoingReliableSequenceByChannel, so every per-channel
        // array indexed here must be at least that long.
        for (var channel = 0; channel < session.NextOutgoingReliableSequenceByChannel.Length; channel++)
        {
            session.NextOutgoingReliableSequenceByChannel[channel] = 1;
            session.NextOutgoingUnreliableSequenceByChannel[channel] = 0;
            session.NextIncomingReliableSequenceByChannel[channel] = 1;
            session.IncomingReliableBuffers[channel].Clear();
            session.IncomingReliableGapSinceUtc[channel] = null;
        }

        session.NextOutgoingReliableSequence = 1;
    }

    /// <summary>
    /// Handles a single-sequence ack: bytes 12..15 of the command hold the acknowledged reliable
    /// sequence, big-endian. Short commands, unknown endpoints and a peer id or challenge that
    /// doesn't match are dropped silently, before any session state changes.
    /// </summary>
    private void HandleAck(
        IPEndPoint remote,
        PhotonUdpPacketHeader packet,
        PhotonUdpCommandHeader command,
        ReadOnlySpan<byte> commandBytes)
    {
        if (commandBytes.Length < PhotonUdpProtocol.AckCommandSize)
        {
            return;
        }

        var acknowledgedReliableSequence = BinaryPrimitives.ReadInt32BigEndian(commandBytes.Slice(12, 4));
        var receivedSentTime = BinaryPrimitives.ReadInt32BigEndian(commandBytes.Slice(16, 4));
        if (!_sessions.TryGetValue(EndpointKey(remote), out var session))
        {
            return;
        }

        if (packet.PeerId != session.PeerId || packet.Challenge != session.Challenge)
        {
            return;
        }

        lock (session.SyncRoot)
        {
            session.LastSeenUtc = DateTime.UtcNow;
            // Passing true lets this ack feed the RTT estimate when the acknowledged entry was
            // sent only once.
            ApplySingleAckLocked(session, command.ChannelId, acknowledgedReliableSequence, true);
        }
    }

    /// <summary>
    /// Handles the ack forms that carry a cumulative sequence plus a 32-bit selective mask. Type 19
    /// only refreshes LastSeenUtc for a matching session. Type 18 refreshes LastSeenUtc but removes
    /// nothing from PendingReliable.
    /// </summary>
    private void HandleAck2(IPEndPoint remote, PhotonUdpPacketHeader packet,
        PhotonUdpCommandHeader command, ReadOnlySpan<byte> commandBytes)
    {
        if (command.Type == 19)
        {
            if (_sessions.TryGetValue(EndpointKey(remote), out var keepAliveSession) &&
                packet.PeerId == keepAliveSession.PeerId && packet.Challenge == keepAliveSession.Challenge)
                lock (keepAliveSession.SyncRoot) keepAliveSession.LastSeenUtc = DateTime.UtcNow;
            return;
        }
        if (commandBytes.Length < 20 || !_sessions.TryGetValue(EndpointKey(remote), out var session))
            return;
        if (packet.PeerId != session.PeerId || packet.Challenge != session.Challenge)
            return;

        var completeSequence = BinaryPrimitives.ReadInt32BigEndian(commandBytes.Slice(12, 4));
        var _ = BinaryPrimitives.ReadInt32BigEndian(commandBytes.Slice(16, 4));
        // The selective mask travels in the header's reliable-sequence field, and byte 2 of the
        // command picks which 32-sequence block after the cumulative sequence the mask covers.
        var receivedMask = (uint)command.ReliableSequenceNumber;
        var maskBlock = commandBytes[2];
        var isUnsequencedAcknowledgement = command.Type == 18;
        var cumulativeAcked = 0;
        lock (session.SyncRoot)
        {
            session.LastSeenUtc = DateTime.UtcNow;
            if (!isUnsequencedAcknowledgement)
            {
                // Every pending entry on this channel at or before completeSequence in serial
                // order counts as acknowledged. Only the entry exactly equal to completeSequence
                // may give an RTT sample. ToArray takes a snapshot because ApplySingleAckLocked
                // removes entries from PendingReliable while the loop runs.
                var prefixAcked = session.PendingReliable.Values
                    .Where(p => p.ChannelId == command.ChannelId
                                && (p.Sequence == completeSequence || SerialGreaterThan(completeSequence, p.Sequence)))
                    .ToArray();
                foreach (var pending in prefixAcked)
                    if (ApplySingleAckLocked(session, command.ChannelId, pending.Sequence, pending.Sequence == completeSequence))
                        cumulativeAcked++;
                // Example: completeSequence 100 with maskBlock 0 gives base 101, so bit 0 acks 101
                // and bit 5 acks 106. With maskBlock 1 the base is 133.
                var selectiveBase = SerialAdd(completeSequence, 1 + maskBlock * 32);
                for (var bit = 0; bit < 32; bit++)
                {
                    if ((receivedMask & (1u << bit)) == 0)
                    {
                        continue;
                    }

                    var acknowledgedSequence = SerialAdd(selectiveBase, bit);
                    if (ApplySingleAckLocked(session, command.ChannelId, acknowledgedSequence, false))
                        cumulativeAcked++;
                }
            }
        }
    }

    /// <summary>
    /// Removes one pending reliable entry and sets the handshake-stage flags. Callers must hold
    /// session.SyncRoot. It returns whether the entry was still pending, so a duplicate ack returns
    /// false but still sets the matching stage flag.
    /// </summary>
    private static bool ApplySingleAckLocked(
        PhotonUdpPeerSession session,
        byte channelId,
        int sequence,
        bool updateRtt)
    {
        var key = ReliableKey(channelId, sequence);
        var hadPending = session.PendingReliable.TryGetValue(key,
            out var pending);
        // RTT is sampled only from entries sent once (Attempts == 1), because an ack for a
        // retransmitted packet cannot tell which send it answers.
        if (hadPending && updateRtt && pending is not null && pending.Attempts == 1)
        {
            var sample = Math.Max(1d, (DateTime.UtcNow - pending.LastSentUtc).TotalMilliseconds);
            // Worked example: a first sample of 80 ms gives SRTT 80, RTTVAR 40 and RTO 240. A next
            // sample of 120 ms gives RTTVAR 0.75*40+0.25*40 = 40, SRTT 70+15 = 85 and RTO 245.
            if (session.SrttMs <= 0)
            {
                session.SrttMs = sample;
                session.RttVarMs = sample / 2;
            }
            else
            {
                session.RttVarMs = 0.75 * session.RttVarMs +
                                      0.25 * Math.Abs(session.SrttMs - sample);
                session.SrttMs = 0.875 * session.SrttMs + 0.125 * sample;
            }

            // The retransmit timeout is clamped to 150..1200 ms, whatever the samples are, and
            // each sample is floored at 1 ms.
            session.RtoMs = Math.Clamp(session.SrttMs + 4 * session.RttVarMs, 150d, 1200d);
        }

        session.PendingReliable.Remove(key);
        // The verify flag is matched only on the control channel and the init-response flag only
        // on channel 0. The encryption-response flag is matched on any channel.
        if (channelId == PhotonUdpProtocol.ControlChannel && sequence == session.VerifyReliableSequence)
            session.VerifyAcknowledged = true;
        if (channelId == 0 &&
            sequence == session.InitResponseReliableSequence)
            session.InitResponseAcknowledged = true;
        if (sequence == session.EncryptionResponseReliableSequence)
            session.EncryptionResponseAcknowledged = true;
        return hadPending;
    }

    /// <summary>
    /// Main path for a command after the handshake. It validates the session, refreshes liveness,
    /// sends any requested ack, then sorts the command into unreliable, fragment or plain reliable
    /// handling. Reliable payloads are dispatched in sequence order, and each one releases the
    /// unreliable payloads that were waiting on it.
    /// </summary>
    private async Task HandlePostHandshakeCommandAsync(
        IPEndPoint remote,
        PhotonUdpPacketHeader packet,
        PhotonUdpCommandHeader command,
        byte[] commandBytes,
        CancellationToken token)
    {
        if (!_sessions.TryGetValue(EndpointKey(remote), out var session))
        {
            // For an unknown session it only records a timestamp per endpoint and peer id, at most
            // once every 2 seconds per key, and the command is discarded.
            var noSessionKey = $"{remote}:{packet.PeerId}";
            var now = DateTime.UtcNow;
            if (!_noSessionLogUtc.TryGetValue(noSessionKey, out var lastLog)
                || (now - lastLog).TotalSeconds >= 2.0)
            {
                _noSessionLogUtc[noSessionKey] = now;
            }
            return;
        }

        if (packet.PeerId != session.PeerId || packet.Challenge != session.Challenge)
        {
            return;
        }

        lock (session.SyncRoot)
        {
            session.LastSeenUtc = DateTime.UtcNow;
            session.LastClientSentTime = packet.SentTime;
            // LastClientReliableSequence only moves forward in serial order, so a reordered older
            // packet cannot pull it back.
            if (SerialGreaterThan(command.ReliableSequenceNumber, session.LastClientReliableSequence))
                session.LastClientReliableSequence = command.ReliableSequenceNumber;
        }

        // The ack goes out before the payload is handled, so commands that are later buffered or
        // dropped as duplicates are still acknowledged.
        await SendAckIfRequestedAsync(remote, packet, command, token);

        var payloadOffset       = PhotonUdpProtocol.CommandHeaderSize;
        var commandPayloadBytes = commandBytes.AsSpan(payloadOffset).ToArray();

        var commandCode            = command.Type;
        var startSequence = command.ReliableSequenceNumber;
        var sequenceSpan = 1;
        byte[]? fragmentPayload = null;
        // Type 7 is unreliable: the first 4 payload bytes are its unreliable sequence, and the
        // header's reliable sequence is the reliable command it must not overtake. It is
        // dispatched at once only if that reference has already been delivered.
        if (commandCode == 7)
        {
            if (commandPayloadBytes.Length < 4) return;
            var unreliableSequence = BinaryPrimitives.ReadInt32BigEndian(commandPayloadBytes.AsSpan(0, 4));
            var unreliablePayload = commandPayloadBytes[4..];
            if (!TryQueueOrAcceptIncomingUnreliable(
                    session, command.ChannelId, command.ReliableSequenceNumber, unreliableSequence,
                    unreliablePayload, out var acceptedUnreliable))
                return;
            if (acceptedUnreliable is not null)
                await ProcessPhotonPayloadAsync(session, remote, command.ChannelId,
                    acceptedUnreliable.ReliableReference, false, acceptedUnreliable.Payload, token).ConfigureAwait(false);
            return;
        }
        // Type 8 is a fragment. Until the last piece arrives nothing is enqueued. The rebuilt
        // payload then takes up fragmentCount reliable sequence numbers starting at the sequence
        // in the fragment header.
        if (commandCode == 8)
        {
            if (!TryAcceptFragment(session, command.ChannelId, commandPayloadBytes,
                    out fragmentPayload, out startSequence, out sequenceSpan))
                return;
            commandPayloadBytes = fragmentPayload!;
        }
        var deliverable = EnqueueIncomingReliable(session, command.ChannelId, startSequence,
            sequenceSpan, commandPayloadBytes);
        // The flag is set by reorder-window overflow, by a conflicting duplicate, or by an
        // unreliable-buffer flood, and any of these closes the session.
        if (session.InboundReliableWindowExceeded)
        {
            RemoveSession(remote, "reliable-rx-window", session);
            return;
        }
        if (deliverable.Count == 0)
            return;
        // Items arrive already in sequence order. After each one, unreliable payloads referencing
        // any sequence it covered are drained. Example: a fragment starting at 10 with span 3
        // marks delivery through 12.
        foreach (var item in deliverable)
        {
            await ProcessPhotonPayloadAsync(session, remote, item.ChannelId, item.StartSequence, true,
                item.Payload, token).ConfigureAwait(false);
            var drainedUnreliable = MarkReliableDeliveredAndDrainUnreliable(
                session, item.ChannelId, SerialAdd(item.StartSequence, Math.Max(1, item.SequenceSpan) - 1));
            foreach (var drained in drainedUnreliable)
                await ProcessPhotonPayloadAsync(session, remote, drained.ChannelId,
                    drained.ReliableReference, false, drained.Payload, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Wraparound comparison over 32-bit sequence space: a is greater when the forward distance
    /// from b is between 1 and 2^31-1. Example: int.MinValue counts as greater than int.MaxValue
    /// (distance 1), and two values exactly 2^31 apart compare false both ways.
    /// </summary>
    internal static bool SerialGreaterThan(int a, int b)
    {
        var delta = unchecked((uint)a - (uint)b);
        return delta != 0 && delta < 2147483648u;
    }

    /// <summary>
    /// Forward distance modulo 2^32. Example: from 5 to 3 is 4294967294, which callers read as
    /// "behind".
    /// </summary>
    internal static uint SerialForwardDistance(int from, int to) => unchecked((uint)to - (uint)from);

    /// <summary>
    /// A negative delta is treated as 0, and the sum wraps instead of throwing.
    /// </summary>
    internal static int SerialAdd(int value, int delta) => unchecked(value + Math.Max(0, delta));

    /// <summary>
    /// Accepts one reliable command (or a rebuilt fragment spanning several sequences) and returns
    /// whatever can now be delivered in order. An old or duplicate command whose sequence is behind
    /// the next expected one is dropped. A command ahead of it is buffered. The expected one is
    /// delivered together with every buffered run that follows it without a gap.
    /// </summary>
    internal static List<InboundReliablePayload> EnqueueIncomingReliable(
        PhotonUdpPeerSession session,
        byte channelId,
        int startSequence,
        int sequenceSpan,
        byte[] payload)
    {
        var result = new List<InboundReliablePayload>();
        sequenceSpan = Math.Max(1, sequenceSpan);
        lock (session.SyncRoot)
        {
            var expected = session.NextIncomingReliableSequenceByChannel[channelId];
            var pending = session.IncomingReliableBuffers[channelId];
            var distance = SerialForwardDistance(expected, startSequence);
            // A distance of 2^31 or more means the sequence is before the expected one, i.e.
            // already delivered, so it is ignored.
            if (distance >= 2147483648u)
                return result;
            if (distance != 0)
            {
                // Buffering is limited to 2048 sequences ahead and 1024 waiting entries. Going
                // beyond either marks the session for removal instead of growing memory.
                if (distance > 2048u ||
                    pending.Count >= 1024)
                {
                    session.InboundReliableWindowExceeded = true;
                    return result;
                }

                var incoming = new InboundReliablePayload(channelId, startSequence, sequenceSpan, payload.ToArray());
                // A retransmit with identical span and bytes is harmless. The same start sequence
                // with different contents is treated as a protocol violation.
                if (pending.TryGetValue(startSequence, out var duplicate))
                {
                    if (duplicate.SequenceSpan != incoming.SequenceSpan ||
                        !duplicate.Payload.AsSpan().SequenceEqual(incoming.Payload))
                        session.InboundReliableWindowExceeded = true;
                    return result;
                }

                pending.Add(startSequence, incoming);
                // The gap timer starts when the first out-of-order command is buffered and is
                // kept, not restarted, by later ones.
                session.IncomingReliableGapSinceUtc[channelId] ??= DateTime.UtcNow;
                return result;
            }

            // Example: expected 5 with 7 buffered. Receiving 5 delivers it and sets expected to 6,
            // and the loop stops because 6 is missing. Later, 6 delivers both 6 and 7 and expected
            // becomes 8.
            result.Add(new InboundReliablePayload(channelId, startSequence, sequenceSpan, payload.ToArray()));
            expected = SerialAdd(startSequence, sequenceSpan);
            while (pending.Remove(expected, out var queued))
            {
                result.Add(queued);
                expected = SerialAdd(queued.StartSequence, Math.Max(1, queued.SequenceSpan));
            }

            session.NextIncomingReliableSequenceByChannel[channelId] = expected;
            // After progress, the gap timer restarts if something is still buffered and is cleared
            // once the buffer is empty.
            session.IncomingReliableGapSinceUtc[channelId] =
                pending.Count == 0 ? null : DateTime.UtcNow;
        }

        return result;
    }

    /// <summary>
    /// Returns true only when the payload can be dispatched now, through immediate. A payload whose
    /// reliable reference is still ahead of the last dispatched reliable sequence is buffered and
    /// returns false. Otherwise TryAcceptIncomingUnreliableEpoch decides whether it is accepted.
    /// </summary>
    private static bool TryQueueOrAcceptIncomingUnreliable(
        PhotonUdpPeerSession session,
        byte channelId,
        int reliableReference,
        int unreliableSequence,
        byte[] payload,
        out InboundUnreliablePayload? immediate)
    {
        immediate = null;
        lock (session.SyncRoot)
        {
            var deliveredThrough = session.LastDispatchedIncomingReliableSequenceByChannel[channelId];
            if (SerialGreaterThan(reliableReference, deliveredThrough))
            {
                var buffer = session.IncomingUnreliableBuffers[channelId];
                if (buffer.Count >= 4096)
                {
                    // A flood cannot make the server retain unbounded state.
                    session.InboundReliableWindowExceeded = true;
                    return false;
                }

                // The compound key packs the reference into the high 32 bits and the unreliable
                // sequence into the low 32. Example: reference 3 with sequence 9 gives
                // 0x0000000300000009. TryAdd ignores a repeat of the same pair.
                var key = (ulong)(uint)reliableReference << 32 | (uint)unreliableSequence;
                buffer.TryAdd(key,
                    new InboundUnreliablePayload(channelId, reliableReference, unreliableSequence, payload.ToArray()));
                return false;
            }

            if (!TryAcceptIncomingUnreliableEpoch(session, channelId, reliableReference, unreliableSequence))
                return false;
            immediate = new InboundUnreliablePayload(channelId, reliableReference,
                unreliableSequence, payload.ToArray());
            return true;
        }
    }

    /// <summary>
    /// Records reliable delivery through deliveredThrough and pulls out buffered unreliable
    /// payloads that no longer have to wait. Each released item is removed from the buffer even
    /// when the epoch check then rejects it.
    /// </summary>
    private static InboundUnreliablePayload[] MarkReliableDeliveredAndDrainUnreliable(
        PhotonUdpPeerSession session, byte channelId, int deliveredThrough)
    {
        lock (session.SyncRoot)
        {
            var previous = session.LastDispatchedIncomingReliableSequenceByChannel[channelId];
            // Last-dispatched only moves forward or stays the same, so a stale call cannot
            // re-block payloads that were already released.
            if (SerialGreaterThan(deliveredThrough, previous) || deliveredThrough == previous)
                session.LastDispatchedIncomingReliableSequenceByChannel[channelId] = deliveredThrough;
            var buffer = session.IncomingUnreliableBuffers[channelId];
            if (buffer.Count == 0)
                return Array.Empty<InboundUnreliablePayload>();

            var nowDelivered = session.LastDispatchedIncomingReliableSequenceByChannel[channelId];

            // Ready items are ordered by their reference's distance past the previous delivery
            // point, then by unreliable sequence compared as unsigned. This keeps release order
            // close to send order for the epoch check.
            var ready = buffer.Values.Where(x => !SerialGreaterThan(x.ReliableReference, nowDelivered))
                .OrderBy(x => SerialForwardDistance(previous, x.ReliableReference))
                .ThenBy(x => unchecked((uint)x.UnreliableSequence))
                .ToArray();
            var accepted = new List<InboundUnreliablePayload>(ready.Length);
            foreach (var item in ready)
            {
                var compoundKey = (ulong)(uint)item.ReliableReference << 32 | (uint)item.UnreliableSequence;
                buffer.Remove(compoundKey);
                if (TryAcceptIncomingUnreliableEpoch(
                        session, channelId, item.ReliableReference, item.UnreliableSequence))
                    accepted.Add(item);
            }

            return accepted.ToArray();
        }
    }

    /// <summary>
    /// Routes one delivered payload. An init request counts only when it came reliably on channel
    /// 0. Everything else needs at least 2 bytes and a first byte of 243. The second byte's low 7
    /// bits are the operation code and its high bit marks encryption, so 0x82 is an encrypted code
    /// 2.
    /// </summary>
    private async Task ProcessPhotonPayloadAsync(
        PhotonUdpPeerSession session,
        IPEndPoint remote,
        byte channelId,
        int logicalReliableSequence,
        bool requestWasReliable,
        byte[] payload,
        CancellationToken token)
    {
        if (requestWasReliable && channelId == 0 &&
            PhotonUdpProtocol.IsPhotonInitRequest(payload))
        {
            await HandlePhotonInitAsync(session, remote, payload.ToArray(), token).ConfigureAwait(false);
            return;
        }

        if (payload.Length < 2 || payload[0] != 243)
        {
            return;
        }

        var operationCode = (byte)(payload[1] & 0x7F);
        var encrypted     = (payload[1] & 0x80) != 0;

        // Only three code and encryption combinations are routed: plain 6, encrypted 2 and plain
        // 2. Any other payload is dropped without a reply.
        if (!encrypted && operationCode == 6)
        {
            await HandleInternalOperationRequestAsync(session, remote, channelId, payload.ToArray(), token)
                .ConfigureAwait(false);
            return;
        }

        if (encrypted && operationCode == 2)
        {
            await HandleEncryptedOperationRequestAsync(session, remote, channelId, logicalReliableSequence,
                    requestWasReliable, payload.ToArray(), token)
                .ConfigureAwait(false);
            return;
        }

        if (!encrypted && operationCode == 2)
        {
            await HandlePlainOperationRequestAsync(session, remote, channelId, logicalReliableSequence,
                    requestWasReliable, payload.ToArray(), token)
                .ConfigureAwait(false);
            return;
        }
    }

    /// <summary>
    /// Adds one fragment to a per-session assembly and returns true with the whole payload once
    /// every piece is present. The 20-byte fragment header holds, in order and big-endian, the
    /// start sequence, fragment count, fragment number, total length and offset, and the data
    /// follows it.
    /// </summary>
    private static bool TryAcceptFragment(PhotonUdpPeerSession session,
        byte channelId, ReadOnlySpan<byte> payload, out byte[]? completedPayload,
        out int startSequence, out int sequenceSpan)
    {
        completedPayload = null;
        startSequence = 0;
        sequenceSpan = 0;
        if (payload.Length < 20)
            return false;
        startSequence = BinaryPrimitives.ReadInt32BigEndian(payload[..4]);
        var fragmentCount = BinaryPrimitives.ReadInt32BigEndian(payload.Slice(4, 4));
        sequenceSpan = fragmentCount;
        var fragmentNumber = BinaryPrimitives.ReadInt32BigEndian(payload.Slice(8, 4));
        var totalLength = BinaryPrimitives.ReadInt32BigEndian(payload.Slice(12, 4));
        var fragmentOffset = BinaryPrimitives.ReadInt32BigEndian(payload.Slice(16, 4));
        var data = payload[20..];
        // These limits keep counts at 1..1024 and totals at up to 2 MiB, keep the fragment number
        // inside the count, and keep the data inside the total length, so the copy below stays in
        // bounds.
        if (fragmentCount <= 0 || fragmentCount > 1024 ||
            fragmentNumber < 0 || fragmentNumber >= fragmentCount || totalLength <= 0 ||
            totalLength > 2097152 || fragmentOffset < 0 ||
            fragmentOffset > totalLength || data.Length > totalLength - fragmentOffset)
            return false;
        var key = $"{channelId}:{startSequence}";
        lock (session.SyncRoot)
        {
            var now = DateTime.UtcNow;
            // Assemblies idle for more than 15 seconds are dropped each time any fragment arrives.
            foreach (var stale in session.FragmentAssemblies
                         .Where(kv => now - kv.Value.LastUpdatedUtc > TimeSpan.FromSeconds(15))
                         .Select(kv => kv.Key).ToArray())
                session.FragmentAssemblies.Remove(stale);
            // An assembly whose count or total length differs from the new fragment's is replaced,
            // which discards its pieces. A new assembly is refused past 16 per session or 2 MiB
            // outstanding.
            if (!session.FragmentAssemblies.TryGetValue(key, out var assembly) ||
                assembly.FragmentCount != fragmentCount || assembly.TotalLength != totalLength)
            {
                var outstandingBytes = session.FragmentAssemblies.Values.Sum(x => x.TotalLength);
                if (session.FragmentAssemblies.Count >= 16 ||
                    outstandingBytes + totalLength > 2097152)
                    return false;
                assembly = new PhotonFragmentAssembly(fragmentCount, totalLength);
                session.FragmentAssemblies[key] = assembly;
            }

            if (assembly.Received[fragmentNumber])
            {
                return false;
            }

            // A fragment overlapping any piece already received is rejected. Example: an existing
            // piece at 0..1000 and an incoming piece at 500 with length 600 overlap on 500..1000.
            for (var existing = 0; existing < assembly.FragmentCount; existing++)
            {
                if (!assembly.Received[existing]) continue;
                var existingStart = assembly.Offsets[existing];
                var existingEnd = existingStart + assembly.Lengths[existing];
                var incomingEnd = fragmentOffset + data.Length;
                if (Math.Max(existingStart, fragmentOffset) < Math.Min(existingEnd, incomingEnd))
                    return false;
            }

            data.CopyTo(assembly.Buffer.AsSpan(fragmentOffset));
            assembly.Received[fragmentNumber] = true;
            assembly.Offsets[fragmentNumber] = fragmentOffset;
            assembly.Lengths[fragmentNumber] = data.Length;
            assembly.ReceivedCount++;
            assembly.ReceivedBytes += data.Length;
            assembly.LastUpdatedUtc = now;
            // If every fragment number has arrived but the byte total falls short, the assembly is
            // discarded, since it can never complete.
            if (assembly.ReceivedCount != fragmentCount)
                return false;
            if (assembly.ReceivedBytes != assembly.TotalLength)
            {
                session.FragmentAssemblies.Remove(key);
                return false;
            }

            // The assembly buffer is handed out directly. The entry is removed right after, so no
            // later fragment writes into it.
            completedPayload = assembly.Buffer;
            session.FragmentAssemblies.Remove(key);
            return true;
        }
    }

    /// <summary>
    /// Removes a room and its ranked bookkeeping, and returns false with no other effect when the
    /// name isn't present. A non-ranked name is kept in the retired set. A ranked room that was
    /// cancelled or finalized gets a tombstone, and its entry and running gates are removed.
    /// </summary>
    private bool TryRemoveUdpRoom(string roomName)
    {
        if (!_udpRooms.TryRemove(roomName, out var removedRoom))
        {
            return false;
        }

        if (!removedRoom.IsRanked)
        {
            _retiredNonRankedRoomNames.TryAdd(roomName, 0);
        }

        var rankedFinished = removedRoom.IsRanked
                             && (removedRoom.RankedCancellationCompleted || GetUdpRoomBool(removedRoom, "ranked_cancelled", false));
        var rankedCompleted = removedRoom.IsRanked
                              && (removedRoom.RankedRuntime?.FinalizationCompleted == true
                                  || GetUdpRoomBool(removedRoom, "ranked_finalized", false));
        // When a room is both cancelled and finalized, the tombstone reason is "cancelled". The
        // canonical match id is read under the room's lock.
        if ((rankedFinished || rankedCompleted) && removedRoom.IsRanked)
        {
            string terminalMatchId;
            lock (removedRoom.SyncRoot)
                terminalMatchId = GetCanonicalRankedMatchIdLocked(removedRoom);
            MarkRankedRoomTerminal(terminalMatchId, rankedFinished ? "cancelled" : "finished");
        }

        // The newline separator makes the prefix match only gates for this exact room, so removing
        // "A" does not drop the gates of "AB".
        var roomPrefix = roomName + "\n";
        foreach (var gateKey in _rankedEntryGates.Keys.Where(x => x.StartsWith(roomPrefix, StringComparison.Ordinal)))
        {
            _rankedEntryGates.TryRemove(gateKey, out _);
        }

        _rankedRunningGates.TryRemove(roomName, out _);
        return true;
    }

    /// <summary>
    /// Blank names are ignored. When a tombstone already exists, the one with the later expiry is
    /// kept along with its reason, so a repeat mark never shortens a tombstone's life.
    /// </summary>
    private void MarkRankedRoomTerminal(string roomName, string reason)
    {
        if (string.IsNullOrWhiteSpace(roomName))
            return;
        var expiresUtc = DateTime.UtcNow.Add(RankedRoomTombstoneLifetime);
        _rankedRoomTombstones.AddOrUpdate(
            roomName,
            _ => new RankedRoomTombstone(reason, expiresUtc),
            (_, existing) => existing.ExpiresUtc >= expiresUtc ? existing : new RankedRoomTombstone(reason, expiresUtc));
    }

    /// <summary>
    /// Expired tombstones are removed when they are looked up. A miss or an expired entry returns
    /// false with a default tombstone.
    /// </summary>
    private bool TryGetRankedRoomTombstone(string roomName, out RankedRoomTombstone tombstone)
    {
        if (_rankedRoomTombstones.TryGetValue(roomName, out tombstone))
        {
            if (tombstone.ExpiresUtc > DateTime.UtcNow)
                return true;
            _rankedRoomTombstones.TryRemove(roomName, out _);
        }

        tombstone = default;
        return false;
    }

    /// <summary>
    /// Removes any tombstone for the name and ignores blank names.
    /// </summary>
    private void ClearRankedRoomTombstone(string roomName, string authority)
    {
        if (string.IsNullOrWhiteSpace(roomName))
            return;

        _rankedRoomTombstones.TryRemove(roomName, out _);
    }

    /// <summary>
    /// Treats a handoff as terminal when it is finalized, or when its status matches one of the
    /// listed end states, ignoring case. A null or not-found handoff and a null status are never
    /// terminal.
    /// </summary>
    private static bool IsDurableRankedHandoffTerminal(RankedHandoffSnapshot handoff)
    {
        if (handoff is null || !handoff.Found)
            return false;
        if (handoff.Finalized)
            return true;
        var status = handoff.Status ?? string.Empty;
        return string.Equals(status, "Finished", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Cancelled", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Canceled", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Annulled", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "GameFailed", StringComparison.OrdinalIgnoreCase);
    }
}
