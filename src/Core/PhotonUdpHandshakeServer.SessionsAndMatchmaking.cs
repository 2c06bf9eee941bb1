/*
 * Supports a UDP realtime server that tracks peer sessions and game rooms. Static helpers read
 * request parameters and property maps and fall back to a default when a value is missing or won't
 * convert. Other helpers classify ranked modes and room names, parse lobby filter strings, and
 * match rooms against them. The encryption and init handshakes each answer once under the session
 * lock, cache the reliable packet, and resend that same packet when the request repeats. Session
 * removal updates the endpoint and transport maps and the room's players, master client, event
 * cache and deletion state under the room lock, then sends broadcasts after the lock is released.
 * A rejoining peer's scene barrier completes either on a client property signal or after a
 * 20-second watchdog.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using SwissRealtimeServer;
using SwissRealtimeServer.Core.Runtime;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    private static void LogRoomProperties(string phase, string roomName, IDictionary properties)
    {
        foreach (DictionaryEntry entry in properties)
        {
            // Formats each key as text: a byte key 5 becomes "byte:5", so it stays distinct from a
            // string key "5"; any other key goes through Convert.ToString, and null falls back to
            // an empty string.
            var key = entry.Key switch
            {
                byte byteKey => $"byte:{byteKey}",
                _ => Convert.ToString(entry.Key) ?? string.Empty
            };
        }
    }

    /// <summary>
    /// Gives the runtime type's short name, such as "Int32", or "null" when there is no value.
    /// </summary>
    private static string DescribePropertyType(object? value)
    {
        return value?.GetType().Name ?? "null";
    }

    /// <summary>
    /// Case order matters: string[] must come before Array so string arrays list their items, e.g.
    /// ['a','b'], while other arrays show only element type and length, such as Int32[3].
    /// Dictionaries show their count as map[n], and anything else is formatted with the invariant
    /// culture.
    /// </summary>
    private static string DescribePropertyValue(object? value)
    {
        return value switch
        {
            null => "null",
            string text => $"'{text}'",
            string[] textArray => "[" + string.Join(",", textArray.Select(item => $"'{item}'")) + "]",
            Array array => $"{value.GetType().GetElementType()?.Name ?? "object"}[{array.Length}]",
            IDictionary dictionary => $"map[{dictionary.Count}]",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? value.ToString() ?? "<value>"
        };
    }

    /// <summary>
    /// A missing key, a null value, or a value Convert.ToBoolean rejects all yield the fallback.
    /// For example, the string "yes" throws FormatException and returns the fallback, while the
    /// number 2 returns true.
    /// </summary>
    private static bool GetParameterBool(Dictionary<byte, object?> parameters, byte key, bool fallback)
    {
        if (!parameters.TryGetValue(key, out var raw) || raw is null)
        {
            return fallback;
        }

        try
        {
            return Convert.ToBoolean(raw);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Convert.ToInt32 parses the string "12" to 12 and rounds the double 2.5 to 2 (to even). A
    /// long such as 5000000000 overflows, and the catch turns that into the fallback.
    /// </summary>
    private static int GetParameterInt(Dictionary<byte, object?> parameters, byte key, int fallback)
    {
        if (!parameters.TryGetValue(key, out var raw) || raw is null)
        {
            return fallback;
        }

        try
        {
            return Convert.ToInt32(raw);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Same rules as GetParameterBool, but the key is looked up through FindMapValue, so a stored
    /// null and a missing key both give the fallback.
    /// </summary>
    private static bool GetMapBool(IDictionary map, object key, bool fallback)
    {
        var raw = FindMapValue(map, key);
        if (raw is null)
        {
            return fallback;
        }

        try
        {
            return Convert.ToBoolean(raw);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Integer counterpart of GetMapBool, with the same conversion and fallback rules as
    /// GetParameterInt.
    /// </summary>
    private static int GetMapInt(IDictionary map, object key, int fallback)
    {
        var raw = FindMapValue(map, key);
        if (raw is null)
        {
            return fallback;
        }

        try
        {
            return Convert.ToInt32(raw);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Only string[] and object[] are read, and blank entries are dropped from both. For example,
    /// object[] { "a", null, 3 } becomes ["a", "3"]. Any other type, such as a List&lt;string&gt;,
    /// yields an empty array.
    /// </summary>
    private static string[] ConvertToStringArray(object? value)
    {
        return value switch
        {
            null => Array.Empty<string>(),
            string[] textArray => textArray.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray(),
            object[] array => array.Select(Convert.ToString).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToArray(),
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Returns true when the request was rejected and an operation error set on the session; false
    /// means the caller may continue. A session without a user id is never checked against the
    /// ranked store.
    /// </summary>
    private async Task<bool> TryRejectRankedQueueAsync(PhotonUdpPeerSession session, RankedModeKind mode, string operation)
    {
        if (string.IsNullOrWhiteSpace(session.UserId))
        {
            return false;
        }

        try
        {
            var queueStatus = await _server.RankedStore.GetQueueStatusAsync(session.UserId, mode).ConfigureAwait(false);
            if (queueStatus.Allowed)
            {
                return false;
            }

            // Builds the error JSON by hand. Only the reason is escaped, so quotes or backslashes
            // in it cannot break the object. For example, code 2, reason "x" and 30 seconds give
            // {"Code":2,"Message":"x","BanSeconds":30}.
            string errorMessage = "{\"Code\":" + queueStatus.BanCode + ",\"Message\":\"" + EscapeJsonString(queueStatus.Reason) + "\",\"BanSeconds\":" + queueStatus.BanSecondsLeft + "}";
            SetOperationError(session, -3, errorMessage);
            return true;
        }
        catch (Exception)
        {
            // A failing store lookup rejects the request with -1 rather than letting the player
            // into the queue.
            SetOperationError(session, -1, "Ranked queue validation failed");
            return true;
        }
    }

    /// <summary>
    /// The text as it stands between the quotes of a JSON string, without the quotes.
    /// </summary>
    private static string EscapeJsonString(string? value) => JsonSerializer.Serialize(value ?? string.Empty)[1..^1];

    /// <summary>
    /// Checks substrings in priority order, ignoring case. Any "2v2" wins first, so "RankedDuel2v2"
    /// maps to Ranked2v2. Duel names come next, and every other text, including an empty one, maps
    /// to Ranked5v5.
    /// </summary>
    private static RankedModeKind ResolveRankedMode(string modeOrRoom)
    {
        if (modeOrRoom.IndexOf("2v2", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return RankedModeKind.Ranked2v2;
        }

        if (modeOrRoom.IndexOf("RankedDuel", StringComparison.OrdinalIgnoreCase) >= 0 ||
            modeOrRoom.IndexOf("rankedduel", StringComparison.OrdinalIgnoreCase) >= 0 ||
            modeOrRoom.IndexOf("ranked_duel", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return RankedModeKind.RankedDuel;
        }

        return RankedModeKind.Ranked5v5;
    }

    /// <summary>
    /// Case-insensitive substring test for "Ranked" anywhere in the mode, or an exact match with
    /// "Competitive". Blank input is never ranked.
    /// </summary>
    private static bool IsRankedMode(string mode)
    {
        return !string.IsNullOrWhiteSpace(mode) &&
               (mode.IndexOf("Ranked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                string.Equals(mode, "Competitive", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only these four prefixes count, compared without regard to case. A name such as
    /// "ranked5v5_abc" passes, and "Ranked5v5" without the underscore does not.
    /// </summary>
    private static bool IsRecognizedRankedRoomName(string roomName)
    {
        return !string.IsNullOrWhiteSpace(roomName) &&
               (roomName.StartsWith("RankedDefuse_", StringComparison.OrdinalIgnoreCase) ||
                roomName.StartsWith("Ranked5v5_", StringComparison.OrdinalIgnoreCase) ||
                roomName.StartsWith("Ranked2v2_", StringComparison.OrdinalIgnoreCase) ||
                roomName.StartsWith("RankedDuel_", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Three tests run in order: the mode text, a "_ranked_" fragment in the room name, then either
    /// marker key in the properties. Contains uses the map's own key comparison, so the marker keys
    /// must match it exactly.
    /// </summary>
    private static bool IsRankedRoomDefinition(string roomName, string? mode, IDictionary? properties)
    {
        if (IsRankedMode(mode ?? string.Empty))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(roomName) &&
            roomName.IndexOf("_ranked_", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return properties is not null &&
               (properties.Contains("RankedExpectedPlayers") || properties.Contains("ranked_match_id"));
    }

    private static bool RoomMatchesSpec(UdpGameRoom room, MatchFilterSpec spec) => RoomMatchesSpec(room.CustomProperties, room.IsRanked, spec);

    /// <summary>
    /// Reads the mode, level, state and sandbox from the C0 to C3 entries. When the indexer yields
    /// null, state and sandbox count as 0 and mode and level become empty. Mode and level compare
    /// ordinally and case-sensitively. For example, a spec with Mode "Defuse" and MaxState 1
    /// rejects a Defuse room whose C2 is 2.
    /// </summary>
    internal static bool RoomMatchesSpec(IDictionary properties, bool isRanked, MatchFilterSpec spec)
    {
        string roomMode = Convert.ToString(properties["C0"]) ?? string.Empty;
        string roomLevel = Convert.ToString(properties["C1"]) ?? string.Empty;
        int roomState = Convert.ToInt32(properties["C2"] ?? 0);
        int roomSandbox = Convert.ToInt32(properties["C3"] ?? 0);

        if (!string.IsNullOrWhiteSpace(spec.Mode) && !string.Equals(roomMode, spec.Mode, StringComparison.Ordinal))
        {
            return false;
        }

        if (spec.Levels.Length > 0 && !spec.Levels.Contains(roomLevel, StringComparer.Ordinal))
        {
            return false;
        }

        if (spec.MaxState.HasValue && roomState > spec.MaxState.Value)
        {
            return false;
        }

        // The sandbox filter is skipped for ranked rooms, so a ranked room passes whatever C3
        // value it carries.
        if (!isRanked && spec.SandboxFilter.HasValue && roomSandbox != spec.SandboxFilter.Value)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs each clause's regex on its own, anywhere in the text, and an absent clause becomes an
    /// empty or null field meaning no constraint. For example, "C0 = 'Defuse' AND C1 IN
    /// ('Rust','Zone9') AND C2 &lt;= 1" gives mode Defuse, levels [Rust, Zone9], MaxState 1 and the
    /// rest null.
    /// </summary>
    internal static MatchFilterSpec ParseMatchFilter(string filter)
    {
        // Takes only the first C0 match, and the quoted value cannot itself contain a quote
        // character.
        string mode = System.Text.RegularExpressions.Regex.Match(filter, "C0\\s*=\\s*[\"'](?<v>[^\"']+)[\"']", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups["v"].Value;

        var stateRange = System.Text.RegularExpressions.Regex.Match(filter, "C2\\s*<=\\s*(?<v>-?\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var sandboxExpr = System.Text.RegularExpressions.Regex.Match(filter, "C3\\s*=\\s*(?<v>-?\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var levelIn = System.Text.RegularExpressions.Regex.Match(filter, "C1\\s+IN\\s*\\((?<v>[^)]*)\\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Collects every quoted item inside the parentheses, and unquoted items are ignored.
        string[] levels = levelIn.Success
            ? System.Text.RegularExpressions.Regex.Matches(levelIn.Groups["v"].Value, "[\"'](?<v>[^\"']+)[\"']")
                .Select(x => x.Groups["v"].Value)
                .Where(x => x.Length > 0)
                .ToArray()
            : Array.Empty<string>();

        // Equality is preferred. Failing that, the first number after BETWEEN or >= is taken as
        // the value, so the upper bound of a BETWEEN is not kept.
        var c4Match = System.Text.RegularExpressions.Regex.Match(filter, "C4\\s*=\\s*(?<v>-?\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!c4Match.Success)
        {
            c4Match = System.Text.RegularExpressions.Regex.Match(filter, "C4\\s+(?:BETWEEN|>=)\\s*(?<v>-?\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        var c5Match = System.Text.RegularExpressions.Regex.Match(filter, "C5\\s*=\\s*(?<v>-?\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var c6Match = System.Text.RegularExpressions.Regex.Match(filter, "C6\\s*=\\s*(?<v>-?\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // int.Parse throws OverflowException when a matched digit run exceeds the Int32 range, and
        // that exception leaves this method.
        return new MatchFilterSpec(
            mode,
            levels,
            stateRange.Success ? int.Parse(stateRange.Groups["v"].Value) : null,
            sandboxExpr.Success ? int.Parse(sandboxExpr.Groups["v"].Value) : null,
            c4Match.Success ? int.Parse(c4Match.Groups["v"].Value) : null,
            c5Match.Success ? int.Parse(c5Match.Groups["v"].Value) : null,
            c6Match.Success ? int.Parse(c6Match.Groups["v"].Value) : null);
    }

    /// <summary>
    /// A requested level is chosen uniformly at random. Otherwise the pick comes from the mode's
    /// default list, matched on the exact, case-sensitive mode text, so Training always gets
    /// Sandstone.
    /// </summary>
    private static string ResolveLevel(string mode, string[] requestedLevels)
    {
        if (requestedLevels.Length > 0)
        {
            return requestedLevels[System.Random.Shared.Next(requestedLevels.Length)];
        }
        string[] defaults = mode switch
        {
            "Defuse" or "Competitive" => new[] { "Sandstone", "Province", "Rust", "Zone9" },
            "DeathMatch" or "TeamDeathMatch" => new[] { "Sandstone", "Province", "Rust", "Zone9" },
            "Escalation" or "ArmsRace" => new[] { "Province", "Rust", "Zone9", "Sandstone" },
            "CaptureTheFlag" => new[] { "Province", "Zone9", "Sandstone", "Rust" },
            "Training" => new[] { "Sandstone" },
            _ => new[] { "Sandstone", "Province", "Rust", "Zone9" }
        };
        return defaults[System.Random.Shared.Next(defaults.Length)];
    }

    /// <summary>
    /// Training rooms hold one player. Every other mode, including unknown ones, holds 10.
    /// </summary>
    private static byte GetDefaultMaxPlayers(string mode)
    {
        return mode switch
        {
            "Defuse" or "Competitive" => 10,
            "DeathMatch" or "TeamDeathMatch" => 10,
            "Escalation" or "ArmsRace" => 10,
            "CaptureTheFlag" => 10,
            "Training" => 1,
            _ => 10
        };
    }

    /// <summary>
    /// Returns only values that really are strings, so a number stored under the key gives null.
    /// </summary>
    private static string? GetString(Dictionary<byte, object?> p, byte key) => p.TryGetValue(key, out var v) && v is string s ? s : null;
    /// <summary>
    /// A missing key gives 0, and so does a stored null (Convert.ToByte(null) returns 0). A value
    /// above 255 or an unparsable string throws out to the caller.
    /// </summary>
    private static byte GetByte(Dictionary<byte, object?> p, byte key) => p.TryGetValue(key, out var v) ? Convert.ToByte(v) : (byte)0;
    /// <summary>
    /// Tries the map's own lookup first. Then it scans every entry with object.Equals for maps
    /// whose comparer does not find the key. A stored null and an absent key both return null.
    /// </summary>
    private static object? FindMapValue(IDictionary map, object key)
    {
        if (map.Contains(key))
        {
            return map[key];
        }

        foreach (DictionaryEntry entry in map)
        {
            if (Equals(entry.Key, key))
            {
                return entry.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Payloads that are not init-encryption requests are dropped. The first request creates a
    /// fresh key exchange, derives the shared key hash from the client's public key, and caches the
    /// response. Later requests on an established session resend the cached packet, with the same
    /// reliable sequence and server key, so a client retry does not receive a different key pair.
    /// </summary>
    private async Task HandleInternalOperationRequestAsync(
        PhotonUdpPeerSession session,
        IPEndPoint remote,
        byte channelId,
        byte[] requestPayload,
        CancellationToken token)
    {
        if (!PhotonUdpProtocol.TryParseInitEncryptionRequest(requestPayload, out var clientPublicKey, out var secret))
        {
            return;
        }

        byte[] packet;
        byte[]? responsePayload;
        lock (session.SyncRoot)
        {
            if (session.EncryptionEstablished &&
                session.LastEncryptionResponsePacket is not null &&
                session.DiffieHellman is not null &&
                session.SharedKeyHash is not null)
            {
                packet = session.LastEncryptionResponsePacket;
                _ = session.EncryptionResponseReliableSequence;
                _ = session.DiffieHellman.PublicKey;
                _ = session.SharedKeyHash;
                responsePayload = session.LastEncryptionResponsePayload;
            }
            else
            {
                // Any earlier key exchange object is disposed before the new one replaces it.
                session.DiffieHellman?.Dispose();
                session.DiffieHellman = new PhotonDiffieHellman();
                _ = clientPublicKey.Length;
                var sharedKeyHash = session.DiffieHellman.DeriveSharedKeyHash(clientPublicKey);
                session.SharedKeyHash = sharedKeyHash;
                session.ClientPublicKey = clientPublicKey;

                responsePayload = PhotonUdpProtocol.BuildInitEncryptionResponsePayload(session.DiffieHellman.PublicKey);
                // Post-increment: if the channel counter is 4, this packet carries 4 and the next
                // reliable send gets 5.
                var reliableSeq = session.NextOutgoingReliableSequenceByChannel[channelId]++;
                packet = PhotonUdpProtocol.BuildReliablePayloadPacket(
                    session.PeerId,
                    session.Challenge,
                    CurrentTickCount(),
                    channelId,
                    reliableSeq,
                    responsePayload);
                session.EncryptionEstablished = true;
                session.EncryptionResponseReliableSequence = reliableSeq;
                session.LastEncryptionResponsePayload = responsePayload;
                session.LastEncryptionResponsePacket = packet;
                session.LastEncryptionResponseSentUtc = DateTime.UtcNow;
                // Registers the packet for retransmission while the session lock is still held.
                TrackReliablePacketLocked(session, channelId, reliableSeq, packet, "init-encryption");
            }
        }

        // The send runs after the lock is released, because C# does not allow await inside a lock
        // block.
        await _udp.SendAsync(packet, remote, token);
    }

    /// <summary>
    /// Follows the same cache-or-build pattern as the encryption step, but always on channel 0. The
    /// response payload is built even when the cached packet ends up being resent.
    /// </summary>
    private async Task HandlePhotonInitAsync(PhotonUdpPeerSession session, IPEndPoint remote, byte[] requestPayload, CancellationToken token)
    {
        var responsePayload = PhotonUdpProtocol.BuildPhotonInitResponsePayload();
        byte[] packet;

        lock (session.SyncRoot)
        {
            if (session.ApplicationInitialized && session.LastInitResponsePacket is not null)
            {
                packet = session.LastInitResponsePacket;
                _ = session.InitResponseReliableSequence;
            }
            else
            {
                var reliableSeq = session.NextOutgoingReliableSequenceByChannel[0]++;
                packet = PhotonUdpProtocol.BuildReliablePayloadPacket(
                    session.PeerId,
                    session.Challenge,
                    CurrentTickCount(),
                    0,
                    reliableSeq,
                    responsePayload);
                session.ApplicationInitialized = true;
                session.InitResponseReliableSequence = reliableSeq;
                session.LastInitResponsePacket = packet;
                // Keeps the client's init request bytes on the session alongside the cached
                // response.
                session.InitRequestPayload = requestPayload;
                session.LastInitResponseSentUtc = DateTime.UtcNow;
                TrackReliablePacketLocked(session, 0, reliableSeq, packet, "photon-init");
            }
        }

        await _udp.SendAsync(packet, remote, token);
    }

    /// <summary>
    /// Only reliable commands are acknowledged, and acknowledgements are never acknowledged, which
    /// would otherwise bounce acks back and forth.
    /// </summary>
    private async Task SendAckIfRequestedAsync(IPEndPoint remote, PhotonUdpPacketHeader packet, PhotonUdpCommandHeader command, CancellationToken token)
    {
        if ((command.Flags & PhotonUdpCommandFlags.Reliable) == 0 || command.Type == PhotonUdpCommandType.Acknowledge)
        {
            return;
        }

        // A known endpoint is answered with its session's peer id; an unknown one gets the peer id
        // from the incoming header echoed back. The reliable sequence and the sender's sent time
        // are echoed too.
        var serverPeerId = packet.PeerId;
        if (_sessions.TryGetValue(EndpointKey(remote), out var ackSession))
        {
            serverPeerId = ackSession.PeerId;
        }

        var ackPacket = PhotonUdpProtocol.BuildAckPacket(
            serverPeerId,
            packet.Challenge,
            CurrentTickCount(),
            command.ChannelId,
            command.ReliableSequenceNumber,
            packet.SentTime);
        await _udp.SendAsync(ackPacket, remote, token);
    }
    /// <summary>
    /// With expectedSession given, the endpoint entry is removed only if it still maps to that
    /// exact session object. This keeps a late cleanup of an old connection from removing a newer
    /// session on the same endpoint.
    /// </summary>
    private void RemoveSession(IPEndPoint remote, string reason, PhotonUdpPeerSession? expectedSession = null)
    {
        var endpointKey = EndpointKey(remote);
        PhotonUdpPeerSession session;
        if (expectedSession is not null)
        {
            var expectedKvp = new KeyValuePair<string, PhotonUdpPeerSession>(endpointKey, expectedSession);
            if (!_sessions.TryRemove(expectedKvp))
            {
                return;
            }

            session = expectedSession;
        }
        else if (!_sessions.TryRemove(endpointKey, out session!))
        {
            return;
        }

        var transportKvp = new KeyValuePair<ulong, PhotonUdpPeerSession>(TransportKey(session.PeerId, session.Challenge), session);
        // The transport index entry is likewise removed only when it points at this session.
        _sessionsByTransport.TryRemove(transportKvp);

        // Reasons starting with "anti-cheat:" select a hard removal instead of an inactive or
        // ranked-disconnect path.
        bool explicitAntiCheatCleanup = reason.StartsWith("anti-cheat:", StringComparison.OrdinalIgnoreCase);
        if (session.RoomName is not null && _udpRooms.TryGetValue(session.RoomName, out var room))
        {
            bool notifyInactive = false;
            bool notifyRemoved = false;
            bool staleConnectionReplaced = false;
            bool emptyRoom = false;
            var actor = session.ActorNumber;
            var oldMasterClientId = 0;
            var newMasterClientId = 0;

            lock (room.SyncRoot)
            {
                oldMasterClientId = room.MasterClientId;
                CleanupExpiredReservations(room);

                // True only when the actor slot holds this very session object, not merely one
                // with the same actor number.
                bool removingCurrentMappedSession = actor != 0 &&
                                                    room.Players.TryGetValue(actor, out var actorSessionCheck) &&
                                                    ReferenceEquals(actorSessionCheck, session);

                // Another session already holds this actor slot, meaning a reconnect replaced this
                // one. This departure then leaves that player's state alone.
                if (actor != 0 &&
                    room.Players.TryGetValue(actor, out var currentPlayer) &&
                    !ReferenceEquals(currentPlayer, session))
                {
                    staleConnectionReplaced = true;
                }
                else if (!staleConnectionReplaced && removingCurrentMappedSession)
                {
                    if (explicitAntiCheatCleanup)
                    {
                        if (room.IsRanked)
                        {
                            MarkExplicitRankedAbandonLocked(room, actor, reason);
                        }
                    }
                    else
                    {
                        MarkUdpRankedDisconnectedLocked(room, session, reason);
                    }
                }

                // Decides the slot's fate. Anti-cheat removal drops the player, the actor's cached
                // events and view ownerships. A nonzero PlayerTtl keeps the slot but marks it
                // inactive. Otherwise the player is removed.
                if (actor != 0 &&
                    room.Players.TryGetValue(actor, out var sessionMappedToActive))
                {
                    if (!ReferenceEquals(sessionMappedToActive, session))
                    {
                        staleConnectionReplaced = true;
                    }
                    else if (explicitAntiCheatCleanup)
                    {
                        bool hadParticipant = room.Players.Remove(actor);
                        int removedEvents = room.EventCache.RemoveAll(e => e.OwnerActorId == actor);
                        var orphanedViews = room.ViewOwners
                            .Where(pair => pair.Value == actor)
                            .Select(pair => pair.Key)
                            .ToArray();
                        foreach (var viewId in orphanedViews)
                        {
                            room.ViewOwners.Remove(viewId);
                        }

                        notifyRemoved = true;
                    }
                    else if (room.PlayerTtl != 0)
                    {
                        // Resets the bootstrap and rejoin-snapshot state, so a later rejoin starts
                        // them again from scratch.
                        session.IsInactive = true;
                        session.InactiveSinceUtc = DateTime.UtcNow;
                        session.BootstrapCompleted = false;
                        session.BootstrapRoomName = null;
                        session.BootstrapActorNumber = 0;
                        session.RankedRejoinSnapshotPending = false;
                        notifyInactive = true;
                    }
                    else
                    {
                        room.Players.Remove(actor);
                        // Cached events survive an ordinary leave unless the room asks for cleanup
                        // on leave.
                        if (room.CleanupCacheOnLeave)
                        {
                            _ = room.EventCache.RemoveAll(e => e.OwnerActorId == actor);
                        }

                        notifyRemoved = true;
                    }
                }

                // When the ranked master only went inactive, the actor is stored as
                // RankedPreferredMasterActor before the master is recomputed.
                if (!explicitAntiCheatCleanup && notifyInactive && oldMasterClientId == actor && actor > 0 && room.IsRanked)
                {
                    room.RankedPreferredMasterActor = actor;
                }

                UpdateRoomCountersAndMaster(room);
                newMasterClientId = room.MasterClientId;
                // Records the master change with the reason prefixed by "disconnect:", e.g.
                // "disconnect:timeout".
                RecordUdpMasterTransitionLocked(room, oldMasterClientId, newMasterClientId, "disconnect:" + reason);

                if (room.Players.Count == 0)
                {
                    // ??= keeps the time the room first became empty across repeated removals.
                    room.EmptySinceUtc ??= DateTime.UtcNow;
                    // Immediate deletion needs no reservations, an EmptyRoomTtl of 0, and no
                    // active ranked post-match retention. IsDeleting is set under the lock, and
                    // the actual removal happens afterwards, outside it.
                    emptyRoom = room.Reservations.Count == 0 && room.EmptyRoomTtl == 0;
                    if (emptyRoom && IsUdpRankedPostMatchRetentionActiveLocked(room, DateTime.UtcNow))
                    {
                        emptyRoom = false;
                    }

                    if (emptyRoom)
                    {
                        room.IsDeleting = true;
                    }
                }
            }

            // Broadcasts start without awaiting and with CancellationToken.None, after the room
            // lock is released. The new master id is passed only when the master changed.
            if (notifyInactive)
            {
                _ = BroadcastLeaveAsync(room, actor, true, CancellationToken.None, oldMasterClientId == newMasterClientId ? null : newMasterClientId);
            }
            else if (notifyRemoved)
            {
                _ = BroadcastLeaveAsync(room, actor, false, CancellationToken.None, oldMasterClientId == newMasterClientId ? null : newMasterClientId);
            }

            // Only ranked rooms get a separate master-switch broadcast.
            if (oldMasterClientId != newMasterClientId && room.IsRanked)
            {
                _ = BroadcastMasterSwitchAsync(room, oldMasterClientId, newMasterClientId, CancellationToken.None);
            }

            // Presence is cleared unless a newer connection took over. Ranked rooms keep it unless
            // the removal came from anti-cheat.
            if (!staleConnectionReplaced && (!room.IsRanked || explicitAntiCheatCleanup) && !string.IsNullOrWhiteSpace(session.UserId))
            {
                BoltPresenceBridge.Clear(session.UserId, room.Name);
            }

            if (emptyRoom)
            {
                _ = TryRemoveUdpRoom(room.Name);
            }
        }

        // These room fields are cleared and the key exchange disposed whether or not the session
        // was in a room. The disposed object stays referenced by the session.
        session.RoomName = null;
        session.PendingRoomName = null;
        session.ReservedRoomName = null;
        session.ReservationExpiresUtc = null;
        session.DiffieHellman?.Dispose();
    }

    /// <summary>
    /// Takes a snapshot under the room lock: recipients are active players other than the leaver,
    /// and the active actor list is sorted ascending. An inactive leave sends an empty actor list.
    /// Key 203 is added only when a new master id is given. Sends run one after another on channel
    /// 0 with the same parameter dictionary, so an exception from one send ends the loop for the
    /// remaining peers.
    /// </summary>
    private async Task BroadcastLeaveAsync(UdpGameRoom room, int actorNumber, bool isInactive, CancellationToken token, int? newMasterClientId = null)
    {
        PhotonUdpPeerSession[] peers;
        int[] activeActorNumbers;
        lock (room.SyncRoot)
        {
            peers = room.Players.Values.Where(p => !p.IsInactive && p.ActorNumber != actorNumber).ToArray();
            activeActorNumbers = room.Players.Values.Where(p => !p.IsInactive).Select(p => p.ActorNumber).OrderBy(x => x).ToArray();
            _ = room.MasterClientId;
        }

        var parameters = new Dictionary<byte, object?>
        {
            [ParameterCode.ActorNr] = actorNumber,
            [Param.ActorList] = isInactive ? Array.Empty<int>() : activeActorNumbers,
            [233] = isInactive
        };

        if (newMasterClientId.HasValue)
        {
            parameters[203] = newMasterClientId.Value;
        }

        foreach (var peer in peers)
        {
            await SendEventAsync(peer, 0, PhotonEventCode.Leave, parameters, true, token, false);
        }
    }

    /// <summary>
    /// Waits 20 seconds with no cancellation. If the session is still waiting for the client when
    /// it wakes, it completes the barrier with the reason "timeout-20s". Any exception is
    /// swallowed, so this task does not fault.
    /// </summary>
    private async Task RejoinBarrierTimeoutWatchdogAsync(
        UdpGameRoom room,
        PhotonUdpPeerSession session,
        byte channelId)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            bool stillAwaiting;
            lock (session.SyncRoot)
            {
                stillAwaiting = session.RejoinAwaitingClientReady;
            }

            if (!stillAwaiting)
            {
                return;
            }

            await CompleteRejoinSceneBarrierAsync(room, session, channelId, "timeout-20s", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // best effort
        }
    }

    /// <summary>
    /// Recognizes the signal only for operation code 252 from a session holding a positive actor
    /// number. The ActorNr parameter must be absent or 0; an unconvertible value fails. The
    /// Properties parameter must be a map holding the actor's own keys. For example, actor 3 with
    /// "3_PlayTime" and "3_MatchDuration" yields "self-room-playtime+matchduration".
    /// </summary>
    private static bool TryGetRejoinSceneReadySignal(PhotonUdpPeerSession session, PhotonOperationRequest request, out string signal)
    {
        signal = string.Empty;
        if (request.OperationCode != 252 || session.ActorNumber <= 0)
        {
            return false;
        }

        int actorNumber = 0;
        if (request.Parameters.TryGetValue(ParameterCode.ActorNr, out var actorRaw))
        {
            try { actorNumber = Convert.ToInt32(actorRaw); } catch { return false; }
        }

        if (actorNumber != 0)
        {
            return false;
        }

        if (!request.Parameters.TryGetValue(ParameterCode.Properties, out var propsRaw) || propsRaw is not IDictionary props)
        {
            return false;
        }

        string actorPrefix = session.ActorNumber.ToString(CultureInfo.InvariantCulture);
        string playTimeKey = actorPrefix + "_PlayTime";
        string matchDurationKey = actorPrefix + "_MatchDuration";
        bool hasPlayTime = props.Contains(playTimeKey);
        bool hasMatchDuration = props.Contains(matchDurationKey);

        if (!hasPlayTime && !hasMatchDuration)
        {
            return false;
        }

        signal = hasPlayTime && hasMatchDuration
            ? "self-room-playtime+matchduration"
            : hasPlayTime
                ? "self-room-playtime"
                : "self-room-matchduration";
        return true;
    }

    /// <summary>
    /// Completes the barrier only when the session's room still exists, the session is waiting for
    /// the client under its lock, and the request carries a scene-ready signal. The reason recorded
    /// is "scene-ready:" followed by that signal.
    /// </summary>
    private async Task MaybeCompleteRejoinSceneBarrierFromClientActivityAsync(
        PhotonUdpPeerSession session,
        byte channelId,
        PhotonOperationRequest request,
        CancellationToken token)
    {
        if (session.RoomName is null)
        {
            return;
        }

        if (!_udpRooms.TryGetValue(session.RoomName, out var room))
        {
            return;
        }

        bool awaiting;
        lock (session.SyncRoot)
        {
            awaiting = session.RejoinAwaitingClientReady;
        }

        if (!awaiting)
        {
            return;
        }

        if (!TryGetRejoinSceneReadySignal(session, request, out var signal))
        {
            return;
        }

        await CompleteRejoinSceneBarrierAsync(room, session, channelId, "scene-ready:" + signal, token).ConfigureAwait(false);
    }

}
