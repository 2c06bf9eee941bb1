/*
 * Runs the Photon-style UDP join bootstrap and screens incoming datagrams for the realtime server.
 * A join arms per-session bootstrap state, then captures a room snapshot under the room lock. The
 * snapshot is stored on the session, so a retried join resends the same view. The join then sends
 * Join events to the joiner and current peers, replays cached room events, flushes the bootstrap
 * barrier and only then marks the bootstrap complete. Outbound payloads pass a per-session gate
 * that reserves reliable sequence numbers and fragments large payloads, while ingress is
 * rate-limited per source address and probes or drops can be echoed or logged to a JSON-lines
 * file.
 */
using SwissRealtimeServer.Core.Runtime;
using SwissRealtimeServer.Protocol;
using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Event codes for post-match reward and XP traffic and for the money spend, add and set
    /// events, kept as byte constants to match the wire event code type.
    /// </summary>
    private const byte PostMatchRewardRequestEvent = 66;
    private const byte PostMatchXpEvent = 76;
    private const byte PostMatchRewardResponseEvent = 77;
    private const byte SpendMoneyEvent = 30;
    private const byte AddMoneyEvent = 31;
    private const byte SetMoneyEvent = 32;
    /// <summary>
    /// Hard ceiling for money values and the size cap for the per-session money transaction cache.
    /// </summary>
    private const int MoneyHardMax = 10_000;
    private const int MoneyTransactionCacheLimit = 256;

    private const int ActiveTeamHardCap = 5;
    /// <summary>
    /// Serialized error body with Code 1, sent when a room cannot proceed because not every player
    /// is connected.
    /// </summary>
    private const string NotAllPlayersConnectedErrorJson = """{"Code":1,"Message":"Not all players connected","RpcExceptionCode":0}""";

    private readonly SwissServer _server;
    private readonly UdpClient _udp;

    /// <summary>
    /// Resets the session's bootstrap bookkeeping under its lock so a new join starts with an empty
    /// deferred-event queue, no overflow flag, a zero unreliable-drop count and a fresh start time.
    /// Clearing PendingJoinSnapshot forces the next join prefix to capture a new snapshot instead
    /// of reusing a stale one.
    /// </summary>
    private static void ArmPhotonJoinTransaction(
        PhotonUdpPeerSession session)
    {
        lock (session.SyncRoot)
        {
            session.BootstrapReplayInProgress = true;
            session.BootstrapStartedUtc = DateTime.UtcNow;
            session.DeferredBootstrapEvents.Clear();
            session.BootstrapBarrierOverflow = false;
            session.BootstrapDroppedUnreliable = 0;
            session.PendingJoinSnapshot = null;
        }
    }

    /// <summary>
    /// Builds the immutable view of the room that one join transaction sends. The caller must
    /// already hold room.SyncRoot, as SendPhotonJoinTransactionPrefixAsync does, so players,
    /// properties and the event cache are read consistently.
    /// </summary>
    private PhotonJoinSnapshot CapturePhotonJoinSnapshotLocked(
        UdpGameRoom room,
        PhotonUdpPeerSession joined,
        bool isRejoining,
        int minCacheSlice)
    {
        var isPhotonClient = IsPhotonVersion(room.AppVersion);
        var gameProperties = BuildGameProperties(room);
        var otherActorProperties = new Hashtable();
        foreach (var (actorNumber, other) in room.Players
                     .OrderBy(static x => x.Key))
        {
            // On a first join, the joiner's own properties go only in the self section; a
            // rejoining actor also appears among the other actors.
            if (actorNumber == joined.ActorNumber && !isRejoining)
            {
                continue;
            }

            otherActorProperties[actorNumber] = BuildActorProperties(
                other,
                isPhotonClient);
        }

        var selfActorProperties = BuildActorProperties(joined, isPhotonClient);
        // ActiveActors lists every seated actor, including inactive ones, in ascending order;
        // LiveActors keeps only the non-inactive ones.
        var activeActors = room.Players.Keys
            .OrderBy(static x => x)
            .ToArray();
        var liveActors = room.Players
            .Where(static x => !x.Value.IsInactive)
            .Select(static x => x.Key)
            .OrderBy(static x => x)
            .ToArray();
        // Peers are matched by reference, so a different session object seated under the joiner's
        // actor number would still be notified.
        var peersToNotify = room.Players.Values
            .Where(x => !x.IsInactive && !ReferenceEquals(x, joined))
            .ToArray();
        // Only cache events whose slice index is at least the session's JoinCacheSliceIndex are
        // replayed, so events from earlier slices are skipped.
        var cacheEvents = room.EventCache
            .Where(e => e.SliceIndex >= minCacheSlice)
            .ToArray();
        return new PhotonJoinSnapshot(
            room.Name,
            joined.ActorNumber,
            joined.JoinLifecycle,
            gameProperties,
            otherActorProperties,
            selfActorProperties,
            activeActors,
            liveActors,
            peersToNotify,
            cacheEvents,
            room.MasterClientId,
            GetUdpRoomState(room),
            GetUdpActorByte(joined, "team"),
            DateTime.UtcNow);
    }

    private static PhotonJoinSnapshot?
        GetPendingPhotonJoinSnapshot(PhotonUdpPeerSession session)
    {
        lock (session.SyncRoot)
        {
            return session.PendingJoinSnapshot;
        }
    }

    private static void StorePendingPhotonJoinSnapshot(
        PhotonUdpPeerSession session,
        PhotonJoinSnapshot snapshot)
    {
        lock (session.SyncRoot)
        {
            session.PendingJoinSnapshot = snapshot;
        }
    }

    private static void ClearPendingPhotonJoinSnapshot(
        PhotonUdpPeerSession session)
    {
        lock (session.SyncRoot)
        {
            session.PendingJoinSnapshot = null;
        }
    }

    /// <summary>
    /// A recipient counts as live exactly when its session is not marked inactive.
    /// </summary>
    private static bool IsPhotonLiveRecipient(PhotonUdpPeerSession session)
    {
        return !session.IsInactive;
    }

    /// <summary>
    /// Sends the joiner's Join event, notifies peers, replays the room cache and completes the
    /// bootstrap barrier. It does nothing if the room is gone or the bootstrap already finished for
    /// the same room name and actor number.
    /// </summary>
    private async Task SendPhotonJoinTransactionPrefixAsync(
        PhotonUdpPeerSession joined,
        byte channelId,
        CancellationToken token)
    {
        if (joined.RoomName is null ||
            !_udpRooms.TryGetValue(joined.RoomName, out var room))
        {
            return;
        }

        lock (joined.SyncRoot)
        {
            if (joined.BootstrapCompleted &&
                string.Equals(
                    joined.BootstrapRoomName,
                    joined.RoomName,
                    StringComparison.Ordinal) &&
                joined.BootstrapActorNumber == joined.ActorNumber)
            {
                return;
            }
        }

        // A snapshot left by an earlier failed attempt is reused unchanged, so a retry resends the
        // same properties, actor list and cache events instead of re-reading the room.
        var snapshot = GetPendingPhotonJoinSnapshot(joined);
        if (snapshot is null)
        {
            // Arming runs only when no snapshot is pending, so a retry does not clear events
            // already deferred behind the barrier.
            ArmPhotonJoinTransaction(joined);
            int minCacheSlice;
            lock (joined.SyncRoot)
            {
                minCacheSlice = joined.JoinCacheSliceIndex;
            }

            lock (room.SyncRoot)
            {
                snapshot = CapturePhotonJoinSnapshotLocked(
                    room,
                    joined,
                    isRejoining: joined.JoinLifecycle ==
                        UdpJoinLifecycle.CacheReplaying ||
                        joined.JoinLifecycle ==
                        UdpJoinLifecycle.Completed,
                    minCacheSlice);
            }

            StorePendingPhotonJoinSnapshot(joined, snapshot);
        }

        var selfEvent = new Dictionary<byte, object?>
        {
            [ParameterCode.ActorNr] = snapshot.ActorNumber,
            [Param.ActorProperties] = snapshot.SelfActorProperties,
            [Param.ActorList] = snapshot.ActiveActors
        };
        // Only the joiner's own Join event is sent with bootstrapBypass set.
        await SendEventAsync(
            joined,
            channelId,
            PhotonUdpEventCode.Join,
            selfEvent,
            reliable: true,
            token,
            bootstrapBypass: true).ConfigureAwait(false);
        foreach (var recipient in snapshot.PeersToNotify)
        {
            bool current;
            // Each recipient is rechecked under the room lock, since it may have gone inactive or
            // been replaced in its seat after the snapshot was taken.
            lock (room.SyncRoot)
            {
                current = !recipient.IsInactive &&
                    room.Players.TryGetValue(
                        recipient.ActorNumber,
                        out var seated) &&
                    ReferenceEquals(seated, recipient);
            }

            if (!current)
            {
                continue;
            }

            // Properties are cloned per recipient so each outgoing event owns its own table rather
            // than sharing the snapshot's values.
            var joinProperties = new Hashtable();
            foreach (DictionaryEntry entry in
                     snapshot.SelfActorProperties)
            {
                joinProperties[entry.Key] = CloneWireValue(entry.Value);
            }

            var joinEvent = new Dictionary<byte, object?>
            {
                [ParameterCode.ActorNr] = snapshot.ActorNumber,
                [Param.ActorProperties] = joinProperties,
                [Param.ActorList] = snapshot.ActiveActors
            };
            await SendEventAsync(
                recipient,
                channelId,
                PhotonUdpEventCode.Join,
                joinEvent,
                reliable: true,
                token,
            bootstrapBypass: false).ConfigureAwait(false);
        }

        // Cache replay uses the snapshot's event list, so events added to the room cache after
        // capture are not part of this replay.
        await ReplayRoomCacheAsync(
            room,
            joined,
            channelId,
            token,
            snapshot.CacheEvents).ConfigureAwait(false);

        // Bootstrap is marked complete and the pending snapshot cleared only after the barrier is
        // flushed, so a failure before that point leaves both for the retry.
        lock (joined.SyncRoot)
        {
            joined.BootstrapRoomName = snapshot.RoomName;
            joined.BootstrapActorNumber = snapshot.ActorNumber;
            // Any pending rejoin barrier state is cleared before the flush, so the deferred events
            // are not held back again by a rejoin wait.
            joined.RejoinAwaitingClientReady = false;
            joined.RejoinBarrierCompleting = false;
            joined.RejoinBarrierArmedUtc = null;
            joined.RankedRejoinSnapshotPending = false;
        }

        await FlushBootstrapBarrierAsync(joined, token).ConfigureAwait(false);
        lock (joined.SyncRoot)
            joined.BootstrapCompleted = true;
        ClearPendingPhotonJoinSnapshot(joined);

        // For ranked rooms, a finished bootstrap may be what the room was waiting for, so the
        // lifecycle start and the external gate resume are attempted here.
        if (room.IsRanked)
        {
            StartRankedLifecycleIfReady(room, channelId, token);
            await ResumeUdpRankedExternalGateIfReadyAsync(
                room,
                channelId,
                token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends one application payload reliably, either as a single packet or as a fragment series,
    /// and tracks every packet for retransmission under the given purpose label. The gate
    /// serializes sends per session so reserved sequence numbers leave in order.
    /// </summary>
    private async Task<ReliableSendResult>
        SendPhotonApplicationPayloadAsync(
            PhotonUdpPeerSession session,
            IPEndPoint endpoint,
            byte channelId,
            byte[] payload,
            CancellationToken token,
            string purpose)
    {
        await session.OutboundApplicationGate
            .WaitAsync(token)
            .ConfigureAwait(false);
        try
        {
            int maxDatagram;
            lock (session.SyncRoot)
            {
                // An MTU of zero or less falls back to a 1200-byte datagram.
                maxDatagram = session.Connect.Mtu > 0 ?
                    session.Connect.Mtu :
                    1200;
            }

            // Subtracting 12 and 36 header bytes from the datagram size gives the data room per
            // packet, with a 256-byte floor. For example, an MTU of 1200 gives 1152, and an MTU of
            // 200 would give 152, which is raised to 256.
            var maxFragmentData = Math.Max(
                256,
                maxDatagram - 12 - 36);
            if (payload.Length <= maxFragmentData)
            {
                int sequence;
                byte[] packet;
                lock (session.SyncRoot)
                {
                    // The post-increment takes the current channel sequence for this packet and
                    // advances the counter by one.
                    sequence = session.NextOutgoingReliableSequenceByChannel[channelId]++;
                    packet = PhotonUdpProtocol.BuildReliablePayloadPacket(
                        session.PeerId,
                        session.Challenge,
                        CurrentTickCount(),
                        channelId,
                        sequence,
                        payload);
                    // The packet is tracked before it is sent, so it is already registered for
                    // retransmission if the send or its acknowledgement is lost.
                    TrackReliablePacketLocked(
                        session,
                        channelId,
                        sequence,
                        packet,
                        purpose);
                }

                await _udp.SendAsync(packet, endpoint, token).ConfigureAwait(false);
                return new ReliableSendResult(sequence, 1, new[] { packet });
            }

            // Ceiling division gives the fragment count. For example, a 3000-byte payload with
            // 1152 bytes per fragment needs 3 fragments at offsets 0, 1152 and 2304, and the last
            // fragment carries 696 bytes.
            var fragmentCount =
                (payload.Length + maxFragmentData - 1) / maxFragmentData;
            int startSequence;
            lock (session.SyncRoot)
            {
                // A contiguous block of fragmentCount sequence numbers is reserved in one step;
                // fragment i uses startSequence + i, and every fragment carries startSequence so
                // the receiver can group them.
                startSequence = session.NextOutgoingReliableSequenceByChannel
                    [channelId];
                session.NextOutgoingReliableSequenceByChannel[channelId] +=
                    fragmentCount;
            }

            var packets = new byte[fragmentCount][];
            for (var fragment = 0; fragment < fragmentCount; fragment++)
            {
                var offset = fragment * maxFragmentData;
                var count = Math.Min(
                    maxFragmentData,
                    payload.Length - offset);
                var sequence = startSequence + fragment;
                var packet = PhotonUdpProtocol.BuildFragmentPayloadPacket(
                    session.PeerId,
                    session.Challenge,
                    CurrentTickCount(),
                    channelId,
                    sequence,
                    startSequence,
                    fragmentCount,
                    fragment,
                    payload.Length,
                    offset,
                    payload.AsSpan(offset, count));
                packets[fragment] = packet;
                lock (session.SyncRoot)
                {
                    TrackReliablePacketLocked(
                        session,
                        channelId,
                        sequence,
                        packet,
                        $"{purpose}:fragment={fragment + 1}/{fragmentCount}");
                }

                await _udp.SendAsync(packet, endpoint, token).ConfigureAwait(false);
            }

            return new ReliableSendResult(startSequence, fragmentCount, packets);
        }
        finally
        {
            // The gate is released even when a send throws or is cancelled, so later payloads for
            // this session are not blocked.
            _ = session.OutboundApplicationGate.Release();
        }
    }

    private static void LogCompatibilitySettings()
    {
    }

    /// <summary>
    /// Per-address probe statistics, plus drop counters keyed by address, datagram kind and reason;
    /// both counts limit how much capture logging happens.
    /// </summary>
    private readonly ConcurrentDictionary<string, UdpObservationState> _udpObservationStates = new();
    private readonly ConcurrentDictionary<string, int> _udpGuardDropCounts = new();
    /// <summary>
    /// Probes go to the probe handler. Every other non-legacy datagram is counted under its
    /// address, kind and reason, then logged with the action "drop".
    /// </summary>
    private async Task HandleNonLegacyDatagramAsync(
        IPEndPoint remote,
        byte[] datagram,
        PhotonUdpDatagramClassification classification,
        CancellationToken token)
    {
        if (classification.Kind == PhotonUdpDatagramKind.Probe)
        {
            await HandleProbeAsync(remote, datagram, classification, token);
            return;
        }

        var key = $"{remote.Address}|{classification.Kind}|{classification.Reason}";
        var count = _udpGuardDropCounts.AddOrUpdate(key, 1, static (_, value) => value + 1);
        await AppendUdpCaptureAsync(remote, datagram, classification, count, "drop", token);
    }

    /// <summary>
    /// Records a probe's arrival count, tail byte change and gap since the previous probe from the
    /// same address, logs it, and optionally replies according to ProbeReplyMode.
    /// </summary>
    private async Task HandleProbeAsync(
        IPEndPoint remote,
        byte[] datagram,
        PhotonUdpDatagramClassification classification,
        CancellationToken token)
    {
        var key = remote.Address.ToString();
        var state = _udpObservationStates.GetOrAdd(key, static _ => new UdpObservationState());
        var count = Interlocked.Increment(ref state.Count);
        // Interlocked exchanges let concurrent probes from one address update the shared state
        // without a lock, each getting the previous tail and timestamp it replaced.
        var previousTail = Interlocked.Exchange(ref state.LastTail, classification.Tail);
        var previousTicks = Interlocked.Exchange(ref state.LastSeenTicks, DateTime.UtcNow.Ticks);
        // A negative previous tail yields a delta of 0; otherwise the difference wraps modulo 256.
        // For example, a previous tail of 250 and a current tail of 3 give a delta of 9.
        var tailDelta = previousTail < 0
            ? 0
            : unchecked(classification.Tail - previousTail) & 0xFF;
        var interval = previousTicks <= 0
            ? 0
            : TimeSpan.FromTicks(DateTime.UtcNow.Ticks - previousTicks).TotalMilliseconds;
        await AppendUdpCaptureAsync(
            remote,
            datagram,
            classification,
            count,
            ProbeReplyMode,
            token,
            tailDelta,
            interval);

        byte[]? reply = null;
        if (ProbeReplyMode == UdpProbeReplyEcho)
        {
            // Echo mode returns a byte copy of the probe; echo-zero-tail does the same but zeroes
            // the last byte of a non-empty datagram.
            reply = datagram.ToArray();
        }
        else if (ProbeReplyMode == UdpProbeReplyEchoZeroTail)
        {
            reply = datagram.ToArray();
            if (reply.Length > 0)
            {
                reply[^1] = 0;
            }
        }
        if (reply is not null)
        {
            await _udp.SendAsync(reply, remote, token);
        }
    }

    /// <summary>
    /// Writes one JSON line per datagram with the full payload in hex. Lines are written only while
    /// capture is enabled and the caller's count is within CaptureLimit, so each drop key or probe
    /// address logs at most CaptureLimit entries.
    /// </summary>
    private static async Task AppendUdpCaptureAsync(
        IPEndPoint remote,
        byte[] datagram,
        PhotonUdpDatagramClassification classification,
        int count,
        string action,
        CancellationToken token,
        int tailDelta = 0,
        double interval = 0)
    {
        if (!CaptureUdp || count > CaptureLimit)
        {
            return;
        }

        var entry = new
        {
            time = DateTime.UtcNow.ToString("O"),
            remote = remote.ToString(),
            kind = classification.Kind.ToString(),
            reason = classification.Reason,
            action,
            length = datagram.Length,
            marker = classification.Marker,
            tail = classification.Tail,
            tailDelta,
            interval = Math.Round(interval, 2),
            data = Convert.ToHexString(datagram)
        };
        var line = JsonSerializer.Serialize(entry) + Environment.NewLine;
        // The shared lock serializes appends so lines from concurrent datagrams do not interleave
        // in the file.
        await UdpCaptureLock.WaitAsync(token);
        try
        {
            var directory = Path.GetDirectoryName(UdpCapturePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            await File.AppendAllTextAsync(UdpCapturePath, line, token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so shutdown still propagates through the capture path.
            throw;
        }
        catch (Exception)
        {
            // The capture path is diagnostic only. It must never be able to
            // turn a malformed/oversized probe into a gameplay/listener crash.
        }
        finally
        {
            UdpCaptureLock.Release();
        }
    }

    private static bool ShouldPrintObservation(int count)
    {
        // True for counts 1 to 4 and then every 50th count, such as 50 and 100.
        return count <= 4 || count % 50 == 0;
    }

    /// <summary>
    /// Reads a flag from the primary variable, falling back to the older name when the primary is
    /// blank. Only 1, true, yes or on (case-insensitive) mean true; any other non-blank value
    /// yields false rather than the default.
    /// </summary>
    private static bool ReadBool(string name, string oldName, bool defaultValue)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            value = Environment.GetEnvironmentVariable(oldName);
        }
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        value = value.Trim().ToLowerInvariant();
        return value is "1" or "true" or "yes" or "on";
    }

    /// <summary>
    /// The parsed value is clamped into min to max, while a missing or unparsable value returns
    /// defaultValue as given, without clamping.
    /// </summary>
    private static int ReadInt(
        string name,
        string oldName,
        int defaultValue,
        int min,
        int max)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            value = Environment.GetEnvironmentVariable(oldName);
        }
        return int.TryParse(value, out var parsed)
            ? Math.Clamp(parsed, min, max)
            : defaultValue;
    }

    private const string UdpProbeReplyNone = "none";
    private const string UdpProbeReplyEcho = "echo";
    private const string UdpProbeReplyEchoZeroTail = "echo-zero-tail";

    /// <summary>
    /// Unknown or missing modes collapse to "none", so no probe reply is sent unless echo or
    /// echo-zero-tail is set exactly.
    /// </summary>
    private static string ReadProbeReplyMode()
    {
        var value = Environment.GetEnvironmentVariable("SWISS_UDP_PROBE_REPLY");
        if (string.IsNullOrWhiteSpace(value))
        {
            value = Environment.GetEnvironmentVariable("SWISS_UDP_033_PROBE_REPLY");
        }
        value = (value ?? UdpProbeReplyNone).Trim().ToLowerInvariant();
        return value is UdpProbeReplyEcho or UdpProbeReplyEchoZeroTail
            ? value
            : UdpProbeReplyNone;
    }

    /// <summary>
    /// True for an app version in the Photon form, the game version and the client library version
    /// joined by '_', e.g. "0.33.0_1.96".
    /// </summary>
    private static bool IsPhotonVersion(string? appVersion)
        => appVersion?.IndexOf('_') > 0;

    /// <summary>
    /// Without a configured path, capture goes to logs/udp.jsonl under the application base
    /// directory; a configured path is trimmed and made absolute.
    /// </summary>
    private static string GetCapturePath()
    {
        var configured = Environment.GetEnvironmentVariable("SWISS_UDP_CAPTURE_PATH");
        if (string.IsNullOrWhiteSpace(configured))
        {
            configured = Environment.GetEnvironmentVariable("SWISS_UDP_033_CAPTURE_PATH");
        }
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(AppContext.BaseDirectory, "logs", "udp.jsonl")
            : Path.GetFullPath(configured.Trim());
    }

    private static ulong TransportKey(ushort peerId, int challenge)
    {
        // Places the peer id in the bits from 32 upward and the challenge, reinterpreted as
        // unsigned, in the low 32 bits. For example, peer id 5 with challenge -1 gives
        // 0x5_FFFFFFFF, so the pair maps to one key.
        return (ulong)peerId << 32 | unchecked((uint)challenge);
    }

    /// <summary>
    /// A datagram belongs to a known transport if its endpoint already has a session, or if its
    /// header names an assigned peer id whose peer id and challenge pair is registered.
    /// </summary>
    private bool IsKnownTransport(IPEndPoint remote, ReadOnlySpan<byte> datagram)
    {
        if (_sessions.ContainsKey(EndpointKey(remote)))
        {
            return true;
        }
        return PhotonUdpProtocol.TryReadPacketHeader(datagram, out var header, out _) &&
            header.PeerId != PhotonUdpProtocol.UnassignedPeerId &&
            _sessionsByTransport.ContainsKey(TransportKey(header.PeerId, header.Challenge));
    }

    /// <summary>
    /// Per-address counters for the current Unix second, mutated only while the instance is locked.
    /// </summary>
    private sealed class UdpIngressWindow
    {
        public long Second;
        public int Packets;
        public long Bytes;
    }

    private readonly ConcurrentDictionary<string, UdpIngressWindow> _ingressWindows =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Per-address, per-second rate limit. Empty datagrams and those over 65,507 bytes, the largest
    /// IPv4 UDP payload, are rejected outright.
    /// </summary>
    private bool AllowIngress(
        IPEndPoint remote,
        ReadOnlySpan<byte> datagram)
    {
        var length = datagram.Length;
        if (length <= 0 || length > 65_507)
        {
            return false;
        }
        var address = remote.Address.ToString();
        var second = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var state = _ingressWindows.GetOrAdd(
            address,
            _ => new UdpIngressWindow { Second = second });
        lock (state)
        {
            // A new second resets the counters, so limits apply to fixed one-second windows, not a
            // sliding window.
            if (state.Second != second)
            {
                state.Second = second;
                state.Packets = 0;
                state.Bytes = 0;
            }

            // The datagram is counted before the check, so rejected datagrams still use up the
            // address's budget for that second.
            state.Packets++;
            state.Bytes += length;
            var known = IsKnownTransport(remote, datagram);
            // Known transports may send up to 1400 packets and 4 MiB per second; unknown ones only
            // 180 packets and 512 KiB. All ports on one address share the same counters.
            var packetLimit = known ? 1400 : 180;
            var byteLimit = known ? 4L * 1024 * 1024 : 512L * 1024;
            if (state.Packets > packetLimit || state.Bytes > byteLimit)
            {
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Inbound datagrams are spread over 64 bounded channels of 4096 entries each.
    /// </summary>
    private const int IngressShardCount = 64;
    private const int IngressShardCapacity = 4096;
    private readonly Channel<UdpInboundDatagram>[] _ingressShards =
        new Channel<UdpInboundDatagram>[IngressShardCount];
    private int _nextPeerId;

    /// <summary>
    /// 3,300,000 ms is 55 minutes.
    /// </summary>
    private const int RankedRejoinSafetyWindowMs = 3_300_000;
    /// <summary>
    /// Vote type and vote result codes, used as byte values.
    /// </summary>
    private const byte VoteTypeNone = 0;
    private const byte VoteTypeKick = 1;
    private const byte VoteTypeGiveUp = 2;
    private const byte VoteTypePause = 3;
    private const byte VoteResultNotStated = 0;
    private const byte VoteResultSucceeded = 1;
    private const byte VoteResultFailed = 2;
    private const byte VoteResultStopped = 3;
    private int _nextVoteRequestSequence;

    private readonly ConcurrentDictionary<string, UdpAuthIdentity> _authTokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, UdpGameRoom> _udpRooms = new(StringComparer.Ordinal);
    /// <summary>
    /// Sessions are indexed both by endpoint key and by the peer id and challenge key from
    /// TransportKey, which lets IsKnownTransport match either.
    /// </summary>
    private readonly ConcurrentDictionary<string, PhotonUdpPeerSession> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<ulong, PhotonUdpPeerSession> _sessionsByTransport = new();
    private readonly ConcurrentDictionary<string, DateTime> _noSessionLogUtc = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _rankedEntryGates = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _rankedRunningGates = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, RankedRoomTombstone> _rankedRoomTombstones = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _retiredNonRankedRoomNames = new(StringComparer.Ordinal);

    public PhotonUdpHandshakeServer(SwissServer server, IPAddress bindAddress, int port)
    {
        _server = server;
        _udp = new UdpClient(new IPEndPoint(bindAddress, port));
        // 4 MiB socket buffers give bursts room before the OS drops datagrams; DontFragment false
        // lets oversized datagrams be IP-fragmented.
        _udp.Client.ReceiveBufferSize = 4 * 1024 * 1024;
        _udp.Client.SendBufferSize = 4 * 1024 * 1024;
        _udp.Client.DontFragment = false;
        for (var shard = 0; shard < _ingressShards.Length; shard++)
        {
            // Each shard has one reader and one writer, and Wait mode makes a writer wait for
            // space when a shard is full instead of dropping datagrams.
            _ingressShards[shard] =
                Channel.CreateBounded<UdpInboundDatagram>(
                    new BoundedChannelOptions(IngressShardCapacity)
                    {
                        SingleReader = true,
                        SingleWriter = true,
                        FullMode = BoundedChannelFullMode.Wait
                    });
        }
    }
}
