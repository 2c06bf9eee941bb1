/*
 * Serves one TCP client. RunAsync reads frames, answers pings itself and sends each operation
 * frame, by its code, to a handler. Handlers authenticate, create, join or leave rooms, change
 * properties, relay and cache events, and answer list queries. Shared GameRoom state is changed
 * only under room.SyncRoot, and whatever a later send needs is copied out first, because C#
 * forbids await inside a lock statement. Room and Player are set by EnterRoomAsync and cleared by
 * RemoveFromRoomAsync, so room handlers need a successful join first. Every socket write,
 * including broadcasts started by other connections, goes through one semaphore.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core
{
    internal sealed class ClientConnection : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly SwissServer _server;
        /// <summary>
        /// Passed to FrameIO.WriteFrameAsync on every send. This connection's own replies and
        /// broadcasts sent from other connections' tasks both write to this stream, so the
        /// semaphore is what keeps their frames apart.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        /// <summary>
        /// Cancelled by KickFromRoomAsync and Dispose to end this connection's read loop without
        /// touching the server-wide token.
        /// </summary>
        private readonly CancellationTokenSource _localCts = new();
        public Guid Id { get; }
        /// <summary>
        /// These identity values stay empty until an authenticate operation runs. Room lookups key
        /// on ApplicationId and AppVersion, so a client that never authenticates searches and
        /// creates rooms under empty strings.
        /// </summary>
        public string UserId { get; private set; } = string.Empty;
        public string NickName { get; private set; } = string.Empty;
        public string Token { get; private set; } = string.Empty;
        public string ApplicationId { get; private set; } = string.Empty;
        public string AppVersion { get; private set; } = string.Empty;
        /// <summary>
        /// Set together with Player by EnterRoomAsync and cleared together by RemoveFromRoomAsync.
        /// Methods that await copy both into locals first, because the public KickFromRoomAsync can
        /// clear them while they run.
        /// </summary>
        public GameRoom? Room { get; private set; }
        public RoomPlayer? Player { get; private set; }

        /// <summary>
        /// The stream is taken once here. Dispose later releases the stream, the client, the
        /// semaphore and the token source.
        /// </summary>
        public ClientConnection(Guid id, TcpClient tcp, SwissServer server)
        {
            Id = id;
            _tcp = tcp;
            _stream = tcp.GetStream();
            _server = server;
        }

        /// <summary>
        /// Handles one frame at a time: each operation is awaited before the next frame is read, so
        /// a slow handler also delays ping replies. The loop ends normally when either token is
        /// cancelled or ReadFrameAsync returns null. Exceptions from reading, decoding or sending
        /// escape to the caller.
        /// </summary>
        public async Task RunAsync(CancellationToken serverToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(serverToken, _localCts.Token);
            while (!linked.IsCancellationRequested)
            {
                // A null body ends the session; the code after the loop treats it as an orderly
                // close.
                var body = await FrameIO.ReadFrameAsync(_stream, linked.Token).ConfigureAwait(false);
                if (body is null) break;
                // A frame yields either a ping time or an operation. A frame that is neither a
                // ping nor carries an operation falls through both branches and is ignored.
                var (kind, operation, pingTime) = WireMessageCodec.DecodeClientFrame(body);
                if (kind == FrameKind.Ping)
                {
                    // Sends the client's own time back together with the server's millisecond tick
                    // count. Environment.TickCount wraps around, so only differences between its
                    // values mean anything.
                    await SendBodyAsync(WireMessageCodec.EncodePong(pingTime, Environment.TickCount), linked.Token).ConfigureAwait(false);
                }
                else if (operation is not null)
                {
                    await HandleOperationAsync(operation, linked.Token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Turns handler failures into error responses, so that one bad request does not end the
        /// read loop.
        /// </summary>
        private async Task HandleOperationAsync(OperationFrame op, CancellationToken token)
        {
            try
            {
                // The dispatch table. Codes 230 and 231 share a handler, 228 only acknowledges
                // with result 0, and 248 (ChangeGroups) sends no response at all.
                switch (op.Code)
                {
                    case 230:
                    case 231:
                        await AuthenticateAsync(op, token).ConfigureAwait(false); break;
                    case 229:
                        await JoinLobbyAsync(op, token).ConfigureAwait(false); break;
                    case 228:
                        await SendOkAsync(op.Code, token).ConfigureAwait(false); break;
                    case 227:
                        await CreateGameAsync(op, token).ConfigureAwait(false); break;
                    case 226:
                        await JoinGameAsync(op, token).ConfigureAwait(false); break;
                    case 225:
                        await JoinRandomAsync(op, token).ConfigureAwait(false); break;
                    case 254:
                        await LeaveAsync(op, token).ConfigureAwait(false); break;
                    case 252:
                        await SetPropertiesAsync(op, token).ConfigureAwait(false); break;
                    case 253:
                        await RaiseEventAsync(op, token).ConfigureAwait(false); break;
                    case 248:
                        ChangeGroups(op); break;
                    case 217:
                        await GetGameListAsync(op, token).ConfigureAwait(false); break;
                    case 222:
                        await FindFriendsAsync(op, token).ConfigureAwait(false); break;
                    // Any code not listed above gets result -3 and no state changes.
                    default:
                        await SendResponseAsync(op.Code, -3, "Unsupported operation", new(), token).ConfigureAwait(false); break;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                // Reached for any failure except cancellation of this connection's token, which is
                // rethrown so RunAsync stops. A cancellation from some other token also lands
                // here. The -1 reply lets the loop keep reading, but if this send also fails, that
                // exception escapes to RunAsync.
                await SendResponseAsync(op.Code, -1, "Internal server error", new(), token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Either takes the identity from a token the server can resolve, or builds it from request
        /// fields and has the server issue a new token. In both cases the reply carries the token
        /// and user id, and the nickname falls back to UserId.
        /// </summary>
        private async Task AuthenticateAsync(OperationFrame op, CancellationToken token)
        {
            var jwt = Get<string>(op.Parameters, 221);
            // A missing token and one the server cannot resolve take the same path; no error is
            // returned, and the client simply gets a new identity.
            if (!string.IsNullOrEmpty(jwt) && _server.TryResolveToken(jwt, out var resolved))
            {
                Token = jwt;
                UserId = resolved.UserId;
                ApplicationId = resolved.ApplicationId;
                AppVersion = resolved.AppVersion;
            }
            else
            {
                // When parameter 225 is absent, the id becomes "local-" followed by 32 hex digits,
                // because the N format drops the hyphens.
                UserId = Get<string>(op.Parameters, 225) ?? $"local-{Guid.NewGuid():N}";
                ApplicationId = Get<string>(op.Parameters, 224) ?? string.Empty;
                AppVersion = Get<string>(op.Parameters, 220) ?? string.Empty;
                Token = _server.IssueToken(UserId, ApplicationId, AppVersion);
            }

            // Read on both paths, so a resolved token never restores an earlier nickname.
            NickName = Get<string>(op.Parameters, 202) ?? UserId;
            await SendResponseAsync(op.Code, 0, string.Empty, new()
            {
                [221] = Token,
                [225] = UserId,
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Acknowledges first, then pushes a single event 226 with the server's player and room
        /// counts. The entry at key 227 is always 0.
        /// </summary>
        private async Task JoinLobbyAsync(OperationFrame op, CancellationToken token)
        {
            await SendOkAsync(op.Code, token).ConfigureAwait(false);
            // This event is sent only to this connection, not broadcast.
            await SendEventAsync(new EventFrame(226, 0, new()
            {
                [229] = _server.PlayersInRooms,
                [227] = 0,
                [228] = _server.RoomsCount,
            }), token).ConfigureAwait(false);
        }

        /// <summary>
        /// Separates the two phases of create and join. Without the actor-properties parameter,
        /// those handlers change no state and only answer with the room name and AdvertisedAddress.
        /// With it, they seat the player.
        /// </summary>
        private bool IsGameServerOperation(OperationFrame op) => op.Parameters.ContainsKey(Param.ActorProperties);

        /// <summary>
        /// In its first phase this only checks that the name is free and echoes the address. In its
        /// second phase it builds the room from the request and seats the creator through
        /// EnterRoomAsync.
        /// </summary>
        private async Task CreateGameAsync(OperationFrame op, CancellationToken token)
        {
            // With no name, a new Guid in its default hyphenated form becomes the room name.
            var name = Get<string>(op.Parameters, 255) ?? Guid.NewGuid().ToString();
            if (!IsGameServerOperation(op))
            {
                // This check is only a snapshot. Another client may create the same name before
                // this one returns, in which case TryCreate in the second phase reports the same
                // 32766 error.
                if (_server.Rooms.TryGet(ApplicationId, AppVersion, name, out _))
                {
                    await SendResponseAsync(op.Code, 32766, "Room already exists", new(), token).ConfigureAwait(false); return;
                }
                await SendResponseAsync(op.Code, 0, string.Empty, new()
                {
                    [255] = name,
                    [230] = _server.AdvertisedAddress,
                }, token).ConfigureAwait(false); return;
            }
            // Room settings come from the property map at key 248. A missing MaxPlayers becomes 0,
            // while open, visible and cache cleanup default to true; an unconvertible value also
            // falls back to these defaults.
            var state = GetMap(op.Parameters, 248);
            byte maxPlayers = ConvertToByte(GetMapValue(state, RoomProperties.MaxPlayers), 0);
            bool isOpen = ConvertToBool(GetMapValue(state, RoomProperties.IsOpen), true);
            bool isVisible = ConvertToBool(GetMapValue(state, RoomProperties.IsVisible), true);
            bool cleanup = ConvertToBool(GetMapValue(state, RoomProperties.CleanupCacheOnLeave), true);
            var playerTtl = GetInt(op.Parameters, 235, 0);
            var emptyTtl = GetInt(op.Parameters, 236, 0);
            var expectedUsers = Get<string[]>(op.Parameters, 238) ?? Array.Empty<string>();
            var lobbyName = Get<string>(op.Parameters, 213) ?? string.Empty;
            var lobbyType = GetByte(op.Parameters, 212, 0);
            // TryCreate failing is always reported as "already exists"; no other cause is
            // separated out.
            if (!_server.Rooms.TryCreate(name, ApplicationId, AppVersion, lobbyName, lobbyType, state, maxPlayers, isOpen, isVisible, cleanup, playerTtl, emptyTtl, expectedUsers, out var created))
            {
                await SendResponseAsync(op.Code, 32766, "Room already exists", new(), token).ConfigureAwait(false); return;
            }
            // Ranked tracking is told about the room before the creator enters it, the same order
            // TryCreateRoomFromOperation uses.
            _server.Ranked.OnRoomCreated(created);
            await EnterRoomAsync(op, created, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Join mode 1 creates the room if it is missing, and modes 2 and 3 count as a rejoin of a
        /// reserved inactive seat. As in CreateGameAsync, a request without actor properties only
        /// checks and answers with the address.
        /// </summary>
        private async Task JoinGameAsync(OperationFrame op, CancellationToken token)
        {
            var name = Get<string>(op.Parameters, 255) ?? string.Empty;
            var joinMode = GetByte(op.Parameters, 215, 0);
            // Only mode 1 allows creation. Modes 2 and 3 on a missing room get 32758 like any
            // other mode.
            var createIfNotExists = joinMode == 1;
            if (!_server.Rooms.TryGet(ApplicationId, AppVersion, name, out var room))
            {
                if (!createIfNotExists) { await SendResponseAsync(op.Code, 32758, "Room not found", new(), token).ConfigureAwait(false); return; }
                if (!IsGameServerOperation(op))
                {
                    await SendResponseAsync(op.Code, 0, string.Empty, new()
                    {
                        [255] = name,
                        [230] = _server.AdvertisedAddress,
                    }, token).ConfigureAwait(false);
                    return;
                }
                // If creation loses a race with another connection making the same name, the
                // second TryGet picks up that connection's room. Only when both fail is -1
                // returned.
                if (!TryCreateRoomFromOperation(op, name, out room) && !_server.Rooms.TryGet(ApplicationId, AppVersion, name, out room))
                {
                    await SendResponseAsync(op.Code, -1, "Room creation race failed", new(), token).ConfigureAwait(false); return;
                }
            }
            // A pre-check for the address phase only. It seats no one, so EnterRoomAsync repeats
            // the open and capacity checks under the lock when the client comes back.
            if (!IsGameServerOperation(op))
            {
                bool reservedRejoin = joinMode == 3 || joinMode == 2;
                bool hasInactiveSeat;
                bool hasActiveSeat;
                lock (room.SyncRoot)
                {
                    hasInactiveSeat = room.Players.Values.Any(p => string.Equals(p.UserId, UserId, StringComparison.Ordinal) && p.IsInactive);
                    hasActiveSeat = room.Players.Values.Any(p => string.Equals(p.UserId, UserId, StringComparison.Ordinal) && !p.IsInactive);
                }
                // A user whose only seats here are inactive, and who asks for mode 2 or 3, skips
                // both the closed check and the capacity check. Example: a closed room, mode 3,
                // one inactive seat with this UserId and no active seat passes; the same request
                // with mode 0 gets 32764.
                bool inactiveReservedSeatBypassesClosedRoom = reservedRejoin && hasInactiveSeat && !hasActiveSeat;
                if (!room.IsOpen && !inactiveReservedSeatBypassesClosedRoom)
                {
                    await SendResponseAsync(op.Code, 32764, "Room is closed", new(), token).ConfigureAwait(false);
                    return;
                }
                // No extra expected users are passed, so capacity is judged against the room's own
                // reservations only.
                if (!inactiveReservedSeatBypassesClosedRoom && !RoomManager.HasCapacity(room, UserId, Array.Empty<string>()))
                {
                    await SendResponseAsync(op.Code, 32765, "Room is full", new(), token).ConfigureAwait(false);
                    return;
                }
                await SendResponseAsync(op.Code, 0, string.Empty, new()
                {
                    [255] = room.Name,
                    [230] = _server.AdvertisedAddress,
                }, token).ConfigureAwait(false);
                return;
            }
            await EnterRoomAsync(op, room, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the same parameters with the same defaults as CreateGameAsync's second phase. It
        /// returns false instead of answering, so JoinGameAsync can fall back to a room created
        /// concurrently.
        /// </summary>
        private bool TryCreateRoomFromOperation(OperationFrame op, string roomName, out GameRoom room)
        {
            var state = GetMap(op.Parameters, 248);
            byte maxPlayers = ConvertToByte(GetMapValue(state, RoomProperties.MaxPlayers), 0);
            bool isOpen = ConvertToBool(GetMapValue(state, RoomProperties.IsOpen), true);
            bool isVisible = ConvertToBool(GetMapValue(state, RoomProperties.IsVisible), true);
            bool cleanup = ConvertToBool(GetMapValue(state, RoomProperties.CleanupCacheOnLeave), true);
            var playerTtl = GetInt(op.Parameters, 235, 0);
            var emptyTtl = GetInt(op.Parameters, 236, 0);
            var expectedUsers = Get<string[]>(op.Parameters, 238) ?? Array.Empty<string>();
            var lobbyName = Get<string>(op.Parameters, 213) ?? string.Empty;
            var lobbyType = GetByte(op.Parameters, 212, 0);
            if (!_server.Rooms.TryCreate(roomName, ApplicationId, AppVersion, lobbyName, lobbyType, state, maxPlayers, isOpen, isVisible, cleanup, playerTtl, emptyTtl, expectedUsers, out room)) return false;
            _server.Ranked.OnRoomCreated(room);
            return true;
        }

        /// <summary>
        /// Only chooses a room; it never seats the player. The client receives the name and address
        /// and joins through a later operation.
        /// </summary>
        private async Task JoinRandomAsync(OperationFrame op, CancellationToken token)
        {
            var matchLobbyName = Get<string>(op.Parameters, 213) ?? string.Empty;
            var matchLobbyType = GetByte(op.Parameters, 212, 0);
            var matchSqlFilter = Get<string>(op.Parameters, 245);
            byte filterMaxPlayers = 0;
            // The MaxPlayers filter is read only when key 248 holds a map with that entry;
            // otherwise 0 is passed. A missing SQL filter is passed on as null.
            if (GetMap(op.Parameters, 248).TryGetValue(RoomProperties.MaxPlayers, out var filterMaxPlayersObj))
            {
                filterMaxPlayers = ConvertToByte(filterMaxPlayersObj, 0);
            }
            var expectedUsers = Get<string[]>(op.Parameters, 238) ?? Array.Empty<string>();
            // A null result means no room matched, which is answered with 32760.
            var match = _server.Rooms.FindRandom(ApplicationId, AppVersion, UserId, matchLobbyName, matchLobbyType, matchSqlFilter, filterMaxPlayers, expectedUsers);
            if (match is null)
            {
                await SendResponseAsync(op.Code, 32760, "No random match found", new(), token).ConfigureAwait(false); return;
            }
            await SendResponseAsync(op.Code, 0, string.Empty, new()
            {
                [255] = match.Name,
                [230] = _server.AdvertisedAddress,
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Seats the player under the room lock. Then, outside the lock, it informs ranked logic,
        /// sends the join response, sends a join event to the joiner and another to the other
        /// active players, and finally replays the cached events. Everything needed after the lock
        /// is copied into locals first.
        /// </summary>
        private async Task EnterRoomAsync(OperationFrame op, GameRoom room, CancellationToken token)
        {
            RoomPlayer? player = null;
            var actorProperties = GetMap(op.Parameters, Param.ActorProperties);
            var existingConnections = new List<ClientConnection>();
            int[] actorList = Array.Empty<int>();
            var playerProperties = new Dictionary<object, object>();
            var gameProperties = new Dictionary<object, object>();
            short error = 0;
            string message = string.Empty;
            bool wasRejoin = false;

            // All seat decisions and snapshots happen under one lock, so two joins of the same
            // user cannot both pass the active-seat test.
            lock (room.SyncRoot)
            {
                byte joinMode = GetByte(op.Parameters, 215, 0);
                IEnumerable<RoomPlayer> sameActive = room.Players.Values.Where(p => p.UserId == UserId && !p.IsInactive);
                IEnumerable<RoomPlayer> sameInactive = room.Players.Values.Where(p => p.UserId == UserId && p.IsInactive);
                var active = sameActive.FirstOrDefault();
                var inactive = sameInactive.FirstOrDefault();
                bool live = active is not null;

                // The order of these checks decides the result. An active seat for this user
                // always wins with 32746, even on a rejoin. An inactive seat is reused only for
                // modes 2 and 3, and otherwise gives 32749. Mode 3 with no seat gets 32748. Only
                // after that are openness and capacity checked, so a reclaimed inactive seat
                // ignores both.
                if (live)
                {
                    error = 32746;
                    message = "User is already active in this room";
                }
                else if (inactive is not null && (joinMode == 3 || joinMode == 2))
                {
                    player = inactive;
                    wasRejoin = true;
                    // The seat keeps its old ActorId and properties, so other players see the same
                    // actor come back, now bound to this connection.
                    player.Connection = this;
                    player.IsInactive = false;
                    player.LastSeenUtc = DateTime.UtcNow;
                }
                else if (inactive is not null)
                {
                    error = 32749;
                    message = "Inactive actor exists; use rejoin";
                }
                else if (joinMode == 3)
                {
                    error = 32748;
                    message = "Rejoin actor was not found";
                }
                else if (!room.IsOpen)
                {
                    error = 32764;
                    message = "Room is closed";
                }
                else if (!RoomManager.HasCapacity(room, UserId, Array.Empty<string>()))
                {
                    error = 32765;
                    message = "Room is full";
                }
                else
                {
                    // A fresh seat gets a new id from the room and is indexed by that id in
                    // Players.
                    player = new RoomPlayer { ActorId = room.AllocateActorId(), UserId = UserId, NickName = NickName, Connection = this };
                    room.Players[player.ActorId] = player;
                }

                if (player is not null)
                {

                // Only string keys are stored as custom properties. ApplyWellKnownActorProperties
                // still reads the nickname and inactive flag from the whole map, whatever the key
                // type.
                foreach (var pair in actorProperties.Where(x => x.Key is string))
                {
                    player.Properties[pair.Key] = pair.Value;
                }
                ApplyWellKnownActorProperties(player, actorProperties);

                var expectedUsers = Get<string[]>(op.Parameters, 238) ?? Array.Empty<string>();
                var occupiedUserIds = room.Players.Values
                    .Select(x => x.UserId)
                    .ToHashSet(StringComparer.Ordinal);
                // Merges the room's expected users with this request's, dropping blanks, the
                // joiner, anyone already holding a seat (active or inactive) and duplicates.
                // Example: the room expects [a, b], the request adds [b, c] and a holds a seat, so
                // the result is [b, c].
                room.ExpectedUsers = room.ExpectedUsers
                    .Concat(expectedUsers)
                    .Where(id => !string.IsNullOrWhiteSpace(id) && id != UserId && !occupiedUserIds.Contains(id))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                SwissServer.EnsureMaster(room);
                Room = room;
                Player = player;
                room.EmptySinceUtc = null;
                // Only fresh seats set this time. SetPropertiesAsync uses it for its three-second
                // guard on round counters.
                if (!wasRejoin) room.LastFreshActorJoinUtc = DateTime.UtcNow;
                // Lists the active players other than the joiner. Distinct guards against one
                // connection holding two seats.
                existingConnections = room.Players.Values
                    .Where(p => !p.IsInactive && p.ActorId != player.ActorId)
                    .Select(p => p.Connection)
                    .Distinct()
                    .ToList();
                // Actor ids are sent in ascending order.
                actorList = room.Players.Keys.OrderBy(x => x).ToArray();
                playerProperties = room.BuildActorProperties();
                gameProperties = room.BuildGameProperties();
                }
            }

            if (player is null)
            {
                await SendResponseAsync(op.Code, error, message, new(), token).ConfigureAwait(false);
                return;
            }

            // OnPlayerJoined runs outside the lock, so both property snapshots are rebuilt after
            // it returns. actorList and existingConnections keep the values taken earlier.
            _server.Ranked.OnPlayerJoined(room, player, wasRejoin);
            lock (room.SyncRoot)
            {
                gameProperties = room.BuildGameProperties();
                playerProperties = room.BuildActorProperties();
            }
            // Records presence with region "eur". RemoveFromRoomAsync clears it only when the seat
            // is fully removed, not when it becomes inactive.
            BoltPresenceBridge.Set(player.UserId, room.Name, "eur", AppVersion ?? "0.33.0_1.96", null);
            await SendResponseAsync(op.Code, 0, string.Empty, new()
            {
                [255] = room.Name,
                [ParameterCode.ActorNr] = player.ActorId,
                [Param.ActorList] = actorList,
                [Param.ActorProperties] = playerProperties,
                [248] = gameProperties,
            }, token).ConfigureAwait(false);

            var join = new Dictionary<byte, object?>
            {
                [ParameterCode.ActorNr] = player.ActorId,
                [Param.ActorList] = actorList,
                [Param.ActorProperties] = BuildSinglePlayerProperties(player),
                [248] = gameProperties,
            };
            // The joiner gets its own join event with the full actor list and game properties.
            // Other players get a smaller event without them.
            await SendEventAsync(new EventFrame(255, player.ActorId, join), token).ConfigureAwait(false);
            var joinBroadcast = new Dictionary<byte, object?>
            {
                [ParameterCode.ActorNr] = player.ActorId,
                [Param.ActorProperties] = BuildSinglePlayerProperties(player),
            };
            // Sent only to the connections captured under the earlier lock, so a player who joined
            // in between receives no event for this join.
            await BroadcastAsync(existingConnections, new EventFrame(255, player.ActorId, joinBroadcast), token).ConfigureAwait(false);
            _server.Ranked.OnJoinPublished(room);

            CachedEvent[] replayCache;
            lock (room.SyncRoot)
            {
                // The cache is copied under the lock and replayed after it. During ranked warmup,
                // a rejoining actor first loses its own cached events.
                if (wasRejoin && ShouldUseFreshWarmupSpawn(room))
                {
                    // A same-user reconnect during ranked warmup drops only that actor's stale cached events.
                    room.EventCache.RemoveAll(e => e.OwnerActorId == player.ActorId);
                }
                replayCache = room.EventCache.ToArray();
            }
            // Replay keeps cache order and each event's original sender. Each parameter map is
            // cloned, but nested values are still shared with the cache.
            foreach (var cached in replayCache)
            {
                await SendEventAsync(new EventFrame(cached.EventCode, cached.SenderActorId, Clone(cached.Parameters)), token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// True only for ranked rooms whose match is not yet approved and whose room state still
        /// counts as pre-start.
        /// </summary>
        private static bool ShouldUseFreshWarmupSpawn(GameRoom room)
        {
            if (room.Ranked is null) return false;
            if (room.Ranked.MatchApproved) return false;
            return RankedStateRules.IsPreStart(GetRoomState(room));
        }

        /// <summary>
        /// Reads room property "C2" as a byte. A missing, null or unconvertible value gives 0; for
        /// example, 300 overflows a byte and also gives 0.
        /// </summary>
        private static byte GetRoomState(GameRoom room)
        {
            if (!room.Properties.TryGetValue("C2", out var value) || value is null) return 0;
            try { return Convert.ToByte(value); } catch { return 0; }
        }

        /// <summary>
        /// A leave defaults to full removal. In a ranked room that keeps inactive seats and whose
        /// state is still below RankedGameEndRequest, the seat is kept inactive even when not
        /// requested. RemoveFromRoomAsync still requires PlayerTtl greater than 0 before it keeps a
        /// seat.
        /// </summary>
        private async Task LeaveAsync(OperationFrame op, CancellationToken token)
        {
            var requestedInactive = GetBool(op.Parameters, 233, false);
            var currentRoom = Room;
            var keepRankedActiveUserReservation = !requestedInactive
                && currentRoom is not null
                && _server.Ranked.IsRanked(currentRoom)
                && _server.Ranked.ShouldKeepInactive(currentRoom)
                && GetRoomState(currentRoom) < RankedStateRules.RankedGameEndRequest;
            // The leave event reaches the others before this client gets its ok.
            await RemoveFromRoomAsync(requestedInactive || keepRankedActiveUserReservation, token).ConfigureAwait(false);
            await SendOkAsync(op.Code, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets actor properties when a target actor above 0 is given, and room properties
        /// otherwise. The change applies only when every expected value matches, checked and
        /// applied under the room lock.
        /// </summary>
        private async Task SetPropertiesAsync(OperationFrame op, CancellationToken token)
        {
            if (Room is null || Player is null)
            {
                await SendResponseAsync(op.Code, -3, "Not in room", new(), token).ConfigureAwait(false); return;
            }
            var properties = GetMap(op.Parameters, ParameterCode.Properties);
            var expected = GetMap(op.Parameters, ParameterCode.ExpectedValues);
            int targetActor = GetInt(op.Parameters, ParameterCode.ActorNr, 0);
            Dictionary<object, object> changed = new();
            List<ClientConnection> targets = new();
            bool expectedMismatch = false;
            bool targetPlayerMissing = false;

            lock (Room.SyncRoot)
            {
                // A target that is missing gives -3 and a failed expectation gives -2. In both
                // cases nothing changes and nothing is broadcast.
                if (targetActor > 0)
                {
                    if (!Room.Players.TryGetValue(targetActor, out var target)) targetPlayerMissing = true;
                    else if (!PropertyTools.MatchesExpected(target.Properties, expected)) expectedMismatch = true;
                    else
                    {
                        changed = PropertyTools.ApplyPatch(target.Properties, properties);
                        ApplyWellKnownActorProperties(target, changed);
                        _server.Ranked.OnPlayerPropertiesChanged(Room, target, changed);
                        _server.Voting.OnPlayerPropertiesChanged(Room, target, changed);
                    }
                }
                else
                {
                    if (!PropertyTools.MatchesExpected(Room.Properties, expected)) expectedMismatch = true;
                    else
                    {
                        // Shortly after a fresh join, the master client must not move round counters backwards.
                        if (Player.ActorId == Room.MasterClientId && Room.LastFreshActorJoinUtc != DateTime.MinValue && DateTime.UtcNow - Room.LastFreshActorJoinUtc <= TimeSpan.FromSeconds(3))
                        {
                            // Within three seconds of a fresh join, the master may not lower a
                            // round counter. Example: room C2 is 4 and the master sends 3, so that
                            // key is dropped; 5 is kept. Values that cannot be converted leave the
                            // key as it was sent.
                            foreach (var key in properties.Keys.ToArray())
                            {
                                if (key is string name && Room.Properties.TryGetValue(key, out var oldValue) && oldValue is not null && properties[key] is not null)
                                {
                                    var isRoundCounter = name == "C2" || name == "Round" || name == "RoundNumber" || name == "RoundsCount" || name == "round_count";
                                    if (isRoundCounter)
                                    {
                                        try
                                        {
                                            var oldRound = Convert.ToInt32(oldValue);
                                            var newRound = Convert.ToInt32(properties[key]);
                                            if (newRound < oldRound) properties.Remove(key);
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        // Only the entries ApplyPatch returns are copied into room fields and
                        // broadcast. An empty result still gets an ok but sends no event.
                        changed = PropertyTools.ApplyPatch(Room.Properties, properties);
                        ApplyWellKnownRoomProperties(Room, changed);
                        _server.Ranked.OnRoomPropertiesChanged(Room, changed);
                    }
                }
                if (!expectedMismatch && !targetPlayerMissing)
                {
                    // When expected values were supplied, the sender also receives the change
                    // event; otherwise it is left out. The target list is taken under the same
                    // lock as the change.
                    bool includeSender = expected.Count > 0;
                    targets = Room.Players.Values.Where(p => !p.IsInactive && (includeSender || p.ActorId != Player.ActorId)).Select(p => p.Connection).Distinct().ToList();
                }
            }
            if (targetPlayerMissing)
            {
                await SendResponseAsync(op.Code, -3, "Target actor was not found", new(), token).ConfigureAwait(false);
                return;
            }
            if (expectedMismatch)
            {
                await SendResponseAsync(op.Code, -2, "Expected property values do not match", new(), token).ConfigureAwait(false);
                return;
            }
            // The ok goes out before the broadcast, so the sender's reply comes before its own
            // change event.
            await SendOkAsync(op.Code, token).ConfigureAwait(false);
            if (changed.Count == 0) return;
            // TargetActorNr is 0 for room changes and the actor id for actor changes.
            await BroadcastAsync(targets, new EventFrame(PhotonEventCode.PropertiesChanged, Player.ActorId, new()
            {
                [ParameterCode.TargetActorNr] = targetActor,
                [ParameterCode.Properties] = changed,
            }), token).ConfigureAwait(false);
        }

        /// <summary>
        /// Does nothing and sends no reply when the client is not in a room.
        /// </summary>
        private async Task RaiseEventAsync(OperationFrame op, CancellationToken token)
        {
            if (Room is null || Player is null) return;
            var eventCode = GetByte(op.Parameters, 244, 0);
            var receiverGroup = GetByte(op.Parameters, 246, 0);
            var group = GetByte(op.Parameters, 240, 0);
            var target = Get<int[]>(op.Parameters, 252);
            var cacheOperation = GetByte(op.Parameters, 247, 0);
            var content = op.Parameters.TryGetValue(ParameterCode.CustomEventContent, out var dataValue) ? dataValue : null;
            // Interest groups 45 and 46 are treated as voice: they are checked against the
            // sender's team and delivered only to teammates.
            var isVoiceEvent = group is 45 or 46;
            // A rejected voice packet gets no reply and no relay, even if it asked for a cache
            // operation.
            if (isVoiceEvent && !ValidateVoiceEvent(Player, group, content, out var voiceReason, out var voiceBytes))
            {
                // Voice packets can be very frequent; invalid ones are dropped silently.
                var now = DateTime.UtcNow;
                if ((now - Player.LastVoiceLogUtc).TotalSeconds >= 1)
                {
                    Player.LastVoiceLogUtc = now;
                }
                return;
            }
            var param = new Dictionary<byte, object?> { [ParameterCode.CustomEventContent] = content };
            // The group goes into the event only when it is not 0.
            if (group != 0) param[240] = group;
            // Cache removal operations only edit the room cache and are acknowledged without being relayed.
            if (cacheOperation == 6 || cacheOperation == 7)
            {
                // Cache operations 6 and 7 only edit the cache. Operation 7 drops events whose
                // owner holds no seat at all; inactive seats still count, and events without an
                // owner survive. Operation 6 drops the events that match the event filter.
                lock (Room.SyncRoot)
                {
                    if (cacheOperation == 7)
                    {
                        var liveActors = Room.Players.Keys.ToHashSet();
                        Room.EventCache.RemoveAll(e => e.OwnerActorId.HasValue && !liveActors.Contains(e.OwnerActorId.Value));
                    }
                    else
                    {
                        Room.EventCache.RemoveAll(e => MatchesEventFilter(e, eventCode, target, content));
                    }
                }
                await SendOkAsync(op.Code, token).ConfigureAwait(false);
                return;
            }

            List<RoomPlayer> receivers;
            lock (Room.SyncRoot)
            {
                // An explicit target list overrides receiverGroup and may include the sender.
                // Otherwise group 2 means the master only, group 1 means everyone including the
                // sender, and any other value means everyone except the sender. The interest-group
                // and voice-team filters then apply to both cases.
                receivers = Room.Players.Values.Where(p => !p.IsInactive)
                    .Where(p => target is { Length: > 0 }
                        ? target.Contains(p.ActorId)
                        : receiverGroup switch { 2 => p.ActorId == Room.MasterClientId, 1 => true, _ => p.ActorId != Player.ActorId })
                    .Where(p => group == 0 || p.InterestGroups.Contains(group))
                    // Voice is team-isolated.
                    .Where(p => !isVoiceEvent || GetPlayerTeam(p) == GetPlayerTeam(Player))
                    .ToList();
                // Operations 4 and 5 cache the event, even when nobody receives it now. Operation
                // 5 stores no owner, so that event survives the owner's leave cleanup and
                // operation 7.
                if (cacheOperation == 4 || cacheOperation == 5)
                {
                    // At 4096 entries the oldest 256 are dropped before the add. Example: 4096
                    // entries become 3840, and then 3841.
                    if (Room.EventCache.Count >= 4096) Room.EventCache.RemoveRange(0, Math.Min(256, Room.EventCache.Count));
                    // The cached map is a copy, so later changes to param do not reach the cache.
                    Room.EventCache.Add(new CachedEvent { EventCode = eventCode, SenderActorId = Player.ActorId, Parameters = Clone(param), OwnerActorId = cacheOperation != 5 ? Player.ActorId : null });
                }
            }

            // Sent after the lock is released. A failure for one receiver does not stop the
            // others.
            await BroadcastAsync(receivers.Select(p => p.Connection).Distinct(), new EventFrame(eventCode, Player.ActorId, param), token).ConfigureAwait(false);
            // Plain events get no reply. Any cache operation other than 0 gets an ok after the
            // relay.
            if (cacheOperation != 0)
            {
                await SendOkAsync(op.Code, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Every criterion given must hold. Event code 0 matches any code, a target list compares
        /// against the event's owner rather than its sender, and null content matches everything.
        /// </summary>
        private static bool MatchesEventFilter(CachedEvent cached, byte eventCode, int[]? targetActors, object? content)
        {
            if (eventCode != 0 && cached.EventCode != eventCode) return false;
            // An event without an owner never matches a non-empty target list.
            if (targetActors is { Length: > 0 } && !(cached.OwnerActorId.HasValue && targetActors.Contains(cached.OwnerActorId.Value))) return false;
            return content is null || WireValueMatches(cached.Parameters.GetValueOrDefault(ParameterCode.CustomEventContent), content);
        }

        /// <summary>
        /// Checks the team group, the payload size and a fixed one-second window. The counters are
        /// raised before the limits are tested, so rejected packets also use up the window.
        /// </summary>
        private static bool ValidateVoiceEvent(RoomPlayer player, byte group, object? content, out string reason, out int binaryBytes)
        {
            binaryBytes = CountBinaryBytes(content, 0);
            var team = GetPlayerTeam(player);
            // Team 2 may speak only in group 45 and team 1 only in group 46. No team, or any other
            // team, rejects every voice packet.
            var allowedGroup = team switch
            {
                2 => (byte)45,
                1 => (byte)46,
                _ => (byte)0,
            };
            if (allowedGroup == 0) { reason = "player-has-no-team"; return false; }
            if (group != allowedGroup) { reason = "wrong-team-group"; return false; }
            if (binaryBytes > 4096) { reason = "packet-too-large"; return false; }

            // The window restarts only once a full second has passed since it started; it does not
            // slide. Example: the 31st packet in a window is rejected, and so is every later one
            // until the reset.
            var now = DateTime.UtcNow;
            if ((now - player.VoiceRateWindowUtc).TotalSeconds >= 1.0)
            {
                player.VoiceRateWindowUtc = now;
                player.VoicePacketsInWindow = 0;
                player.VoiceBytesInWindow = 0;
            }
            // Packets over 4096 bytes return before these lines and are never counted.
            player.VoicePacketsInWindow++;
            player.VoiceBytesInWindow += binaryBytes;
            if (player.VoicePacketsInWindow > 30) { reason = "packet-rate-limit"; return false; }
            if (player.VoiceBytesInWindow > 96_000) { reason = "bandwidth-rate-limit"; return false; }
            reason = string.Empty;
            return true;
        }

        private static byte GetPlayerTeam(RoomPlayer player)
        {
            if (!player.Properties.TryGetValue("team", out var value) || value is null) return 0;
            try { return Convert.ToByte(value); } catch { return 0; }
        }

        /// <summary>
        /// Counts only byte-array lengths, nested up to depth 8; strings and numbers count as 0.
        /// Example: an array holding a 100-byte array and a map with a 50-byte array gives 150.
        /// </summary>
        private static int CountBinaryBytes(object? value, int depth)
        {
            if (value is null || depth > 8) return 0;
            if (value is byte[] bytes) return bytes.Length;
            if (value is object?[] arr) return arr.Sum(x => CountBinaryBytes(x, depth + 1));
            if (value is Dictionary<object, object?> dict) return dict.Values.Sum(x => CountBinaryBytes(x, depth + 1));
            if (value is Dictionary<byte, object?> bdict) return bdict.Values.Sum(x => CountBinaryBytes(x, depth + 1));
            return 0;
        }

        /// <summary>
        /// Compares a filter with a cached value. A map filter needs each of its keys present with
        /// a matching value, and the cached map may have extra keys. Array filters need the same
        /// length and matching elements; anything else uses Equals.
        /// </summary>
        private static bool WireValueMatches(object? cached, object? filter)
        {
            if (filter is Dictionary<object, object?> filterMap)
            {
                // The cached value must be the same map type; a map of any other type fails.
                if (cached is not Dictionary<object, object?> cachedMap) return false;
                foreach (var pair in filterMap)
                {
                    if (!cachedMap.TryGetValue(pair.Key, out var cachedValue) || !WireValueMatches(cachedValue, pair.Value)) return false;
                }
                return true;
            }
            if (filter is object?[] filterArray)
            {
                // Arrays are compared by position, so the same elements in a different order do
                // not match.
                if (cached is not object?[] cachedArray || filterArray.Length != cachedArray.Length) return false;
                for (int i = 0; i < filterArray.Length; i++)
                {
                    if (!WireValueMatches(cachedArray[i], filterArray[i])) return false;
                }
                return true;
            }
            return Equals(cached, filter);
        }

        /// <summary>
        /// Disabling runs before enabling, and no response is sent. Example: disable [] with enable
        /// [3] leaves only group 3.
        /// </summary>
        private void ChangeGroups(OperationFrame op)
        {
            if (Player is null) return;
            lock (Room?.SyncRoot ?? this)
            {
                var disable = Get<byte[]>(op.Parameters, 239);
                if (disable is not null)
                {
                    // An empty disable list clears all groups, while null leaves them as they are.
                    if (disable.Length == 0) Player.InterestGroups.Clear();
                    else foreach (var group in disable) Player.InterestGroups.Remove(group);
                }
                var enable = Get<byte[]>(op.Parameters, 238);
                if (enable is not null)
                {
                    if (enable.Length == 0)
                    {
                        // Empty enableGroup means enable every interest group.
                        Player.InterestGroups.Clear();
                        // An empty enable list adds every group from 1 to 255. Group 0 is never
                        // added.
                        for (int group = 1; group <= 255; group++) Player.InterestGroups.Add((byte)group);
                    }
                    else
                    {
                        foreach (var group in enable)
                        {
                            // Group 0 is skipped, so it is never an interest group.
                            if (group != 0) Player.InterestGroups.Add(group);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists the visible rooms of this client's application and version, keyed by room name.
        /// Each room's properties are built under that room's own lock.
        /// </summary>
        private async Task GetGameListAsync(OperationFrame op, CancellationToken token)
        {
            Dictionary<object, object> games = new();
            foreach (var room in _server.Rooms.Rooms)
            {
                lock (room.SyncRoot)
                    if (room.ApplicationId == ApplicationId && room.AppVersion == AppVersion && room.IsVisible)
                        games[room.Name] = room.BuildGameProperties();
            }
            await SendResponseAsync(op.Code, 0, string.Empty, new()
            {
                [222] = games,
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Answers with two arrays in the request's order and length: whether each user is online,
        /// and their room. Only active seats count.
        /// </summary>
        private async Task FindFriendsAsync(OperationFrame op, CancellationToken token)
        {
            var requestedFriends = Get<string[]>(op.Parameters, 1) ?? Array.Empty<string>();
            var onlineByUser = new Dictionary<string, bool>(StringComparer.Ordinal);
            var roomByUser = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var friendId in requestedFriends)
            {
                // Duplicate ids in the request share one entry here but still appear twice in the
                // answer.
                if (!onlineByUser.ContainsKey(friendId)) onlineByUser[friendId] = false;
                if (!roomByUser.ContainsKey(friendId)) roomByUser[friendId] = string.Empty;
            }

            foreach (var room in _server.Rooms.Rooms)
            {
                lock (room.SyncRoot)
                {
                    if (room.ApplicationId != ApplicationId || room.AppVersion != AppVersion)
                        continue;
                    foreach (var roomPlayer in room.Players.Values.Where(p => !p.IsInactive))
                    {
                        if (onlineByUser.ContainsKey(roomPlayer.UserId))
                        {
                            onlineByUser[roomPlayer.UserId] = true;
                            roomByUser[roomPlayer.UserId] = room.Name;
                        }
                    }
                }
            }

            // If a user is active in several rooms, the last room scanned wins.
            var online = requestedFriends.Select(id => onlineByUser[id]).ToArray();
            var rooms = requestedFriends.Select(id => roomByUser[id]).ToArray();
            await SendResponseAsync(op.Code, 0, string.Empty, new()
            {
                [1] = online,
                [2] = rooms,
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Records the cause as an actor property and broadcasts it, removes the seat fully (never
        /// inactive), and then cancels this connection's read loop.
        /// </summary>
        public async Task KickFromRoomAsync(byte reason, CancellationToken token)
        {
            var room = Room;
            var player = Player;
            if (room is null || player is null) return;
            lock (room.SyncRoot)
            {
                player.Properties["disconnect_cause"] = reason;
            }
            await _server.BroadcastPlayerPropertiesAsync(room, player.ActorId, new() { ["disconnect_cause"] = reason }, token).ConfigureAwait(false);
            await RemoveFromRoomAsync(false, token).ConfigureAwait(false);
            // Cancelling after the removal lets the leave event go out first. Errors from
            // cancellation are ignored.
            try { _localCts.Cancel(); } catch { }
        }

        /// <summary>
        /// Asks for an inactive seat whenever the room keeps seats for some time. All errors are
        /// ignored, because the connection is already gone.
        /// </summary>
        public async Task HandleDisconnectedAsync()
        {
            try
            {
                var targetRoom = Room;
                // CancellationToken.None means a server shutdown cannot cut the leave broadcast
                // short.
                await RemoveFromRoomAsync(targetRoom is not null && targetRoom.PlayerTtl > 0, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// The seat becomes inactive only when asked for, when PlayerTtl is above 0 and when ranked
        /// logic agrees; otherwise it is removed. The leaving player never receives its own leave
        /// event, because it is then either inactive or gone.
        /// </summary>
        private async Task RemoveFromRoomAsync(bool inactive, CancellationToken token)
        {
            var room = Room;
            var player = Player;
            if (room is null || player is null) return;
            List<ClientConnection> notify;
            int masterId;
            bool actuallyInactive;
            lock (room.SyncRoot)
            {
                // Computed under the lock, so the broadcast and the presence clean-up both use the
                // same decision.
                actuallyInactive = inactive && room.PlayerTtl > 0 && _server.Ranked.ShouldKeepInactive(room);
                if (actuallyInactive)
                {
                    player.IsInactive = true;
                    player.LastSeenUtc = DateTime.UtcNow;
                }
                else
                {
                    room.Players.Remove(player.ActorId);
                    // Removing a seat drops its owned cached events only when the room asks for
                    // that. Inactive seats always keep theirs.
                    if (room.CleanupCacheOnLeave) room.EventCache.RemoveAll(e => e.OwnerActorId == player.ActorId);
                }
                // The master is chosen again before masterId is read, so the event carries the
                // current master.
                SwissServer.EnsureMaster(room);
                masterId = room.MasterClientId;
                _server.Ranked.OnPlayerLeft(room, player, actuallyInactive);
                // Only active players are told.
                notify = room.Players.Values.Where(p => !p.IsInactive).Select(p => p.Connection).Distinct().ToList();
            }
            // The event carries whether the seat was kept inactive and who the master now is.
            await BroadcastAsync(notify, new EventFrame(PhotonEventCode.Leave, player.ActorId, new()
            {
                [233] = actuallyInactive,
                [203] = masterId,
            }), token).ConfigureAwait(false);
            if (!actuallyInactive) BoltPresenceBridge.Clear(player.UserId, room.Name);
            // Cleared after the broadcast. A later leave or disconnect then finds nothing and
            // returns early.
            Room = null; Player = null;
            // Whether the room is removed once expired is decided last, under the lock.
            lock (room.SyncRoot) _server.Rooms.RemoveIfExpired(room);
        }

        /// <summary>
        /// Copies changed well-known keys into the room's fields. A value that cannot be converted
        /// leaves the field unchanged.
        /// </summary>
        private static void ApplyWellKnownRoomProperties(GameRoom room, Dictionary<object, object> changed)
        {
            if (changed.TryGetValue(RoomProperties.IsOpen, out var open)) room.IsOpen = ConvertToBool(open, room.IsOpen);
            if (changed.TryGetValue(RoomProperties.IsVisible, out var visible)) room.IsVisible = ConvertToBool(visible, room.IsVisible);
            if (changed.TryGetValue(RoomProperties.MaxPlayers, out var max)) room.MaxPlayers = ConvertToByte(max, room.MaxPlayers);
            if (changed.TryGetValue(RoomProperties.CleanupCacheOnLeave, out var cleanup)) room.CleanupCacheOnLeave = ConvertToBool(cleanup, room.CleanupCacheOnLeave);
            if (changed.TryGetValue(RoomProperties.PlayerTtl, out var playerTtl) && playerTtl is not null) room.PlayerTtl = Convert.ToInt32(playerTtl);
            if (changed.TryGetValue(RoomProperties.EmptyRoomTtl, out var emptyTtl) && emptyTtl is not null) room.EmptyRoomTtl = Convert.ToInt32(emptyTtl);
            // A master change is accepted only for an actor with an active seat; otherwise
            // MasterClientId stays as it was.
            if (changed.TryGetValue(RoomProperties.MasterClientId, out var master) && master is not null)
            {
                var actorId = Convert.ToInt32(master);
                if (room.Players.TryGetValue(actorId, out var player) && !player.IsInactive) room.MasterClientId = actorId;
            }
            // Any value that is not a string array clears the expected users.
            if (changed.TryGetValue(RoomProperties.ExpectedUsers, out var expectedUsers)) room.ExpectedUsers = expectedUsers as string[] ?? Array.Empty<string>();
            if (changed.TryGetValue((byte)250, out var lobbyProps)) room.PropertiesListedInLobby = lobbyProps as string[] ?? Array.Empty<string>();
        }

        /// <summary>
        /// Only a string nickname is accepted. The inactive flag changes only when its value
        /// converts to a bool.
        /// </summary>
        private static void ApplyWellKnownActorProperties(RoomPlayer player, Dictionary<object, object> changed)
        {
            if (changed.TryGetValue(ActorProperties.NickName, out var name) && name is string nick) player.NickName = nick;
            if (changed.TryGetValue(ActorProperties.IsInactive, out var inactive) && inactive is not null) player.IsInactive = ConvertToBool(inactive, player.IsInactive);
        }

        /// <summary>
        /// Starts from a copy of the custom properties, then sets nickname, user id and inactive
        /// flag, overwriting any entries under those keys.
        /// </summary>
        private static Dictionary<object, object> BuildSinglePlayerProperties(RoomPlayer p) => new(p.Properties)
        {
            [ActorProperties.NickName] = p.NickName,
            [ActorProperties.UserId] = p.UserId,
            [ActorProperties.IsInactive] = p.IsInactive,
        };

        private Task SendOkAsync(byte code, CancellationToken token) => SendResponseAsync(code, 0, string.Empty, new(), token);

        /// <summary>
        /// Every response goes through the same locked writer as events.
        /// </summary>
        private Task SendResponseAsync(byte code, short rc, string msg, Dictionary<byte, object?> p, CancellationToken token)
            => SendBodyAsync(WireMessageCodec.EncodeResponse(new OperationResponseFrame(code, rc, msg, p)), token);

        public Task SendEventAsync(EventFrame e, CancellationToken token) => SendBodyAsync(WireMessageCodec.EncodeEvent(e), token);

        /// <summary>
        /// The shared semaphore is passed along, so concurrent senders take turns writing frames.
        /// </summary>
        private Task SendBodyAsync(byte[] body, CancellationToken token)
        {
            return FrameIO.WriteFrameAsync(_stream, body, _writeLock, token);
        }

        /// <summary>
        /// Sends to a snapshot one client at a time. A failing client is skipped silently, but a
        /// slow one delays the clients after it.
        /// </summary>
        private static async Task BroadcastAsync(IEnumerable<ClientConnection> clients, EventFrame e, CancellationToken token)
        {
            foreach (var c in clients.ToArray()) { try { await c.SendEventAsync(e, token).ConfigureAwait(false); } catch { } }
        }

        /// <summary>
        /// A shallow copy: the keys and the top-level values are copied, and nested maps stay
        /// shared.
        /// </summary>
        private static Dictionary<byte, object?> Clone(Dictionary<byte, object?> p) => p.ToDictionary(x => x.Key, x => x.Value);
        /// <summary>
        /// Returns the default when the key is missing or the value has another type; for example,
        /// an int where a string is expected gives null.
        /// </summary>
        private static T? Get<T>(IReadOnlyDictionary<byte, object?> p, byte key) => p.TryGetValue(key, out var v) && v is T t ? t : default;
        /// <summary>
        /// Unlike GetByte, a value that cannot be converted throws here, and HandleOperationAsync
        /// turns that into a -1 response.
        /// </summary>
        private static int GetInt(IReadOnlyDictionary<byte, object?> p, byte key, int d) => p.TryGetValue(key, out var v) && v is not null ? Convert.ToInt32(v) : d;
        private static byte GetByte(IReadOnlyDictionary<byte, object?> p, byte key, byte d) => p.TryGetValue(key, out var v) ? ConvertToByte(v, d) : d;
        private static bool GetBool(IReadOnlyDictionary<byte, object?> p, byte key, bool d) => p.TryGetValue(key, out var v) ? ConvertToBool(v, d) : d;
        private static Dictionary<object, object> GetMap(IReadOnlyDictionary<byte, object?> p, byte key) => p.TryGetValue(key, out var v) && v is Dictionary<object, object> m ? m : new();
        private static object? GetMapValue(Dictionary<object, object> p, object key) => p.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// Out-of-range or unconvertible values give the default; for example, 256 and -1 both do.
        /// </summary>
        private static byte ConvertToByte(object? value, byte d) { try { return value == null ? d : Convert.ToByte(value); } catch { return d; } }
        /// <summary>
        /// Numbers convert as non-zero meaning true, and the strings "true" and "false" parse;
        /// anything else gives the default.
        /// </summary>
        private static bool ConvertToBool(object? value, bool d) { try { return value == null ? d : Convert.ToBoolean(value); } catch { return d; } }
        /// <summary>
        /// Cancels first so the read loop stops, then disposes the stream, the client, the
        /// semaphore and the token source.
        /// </summary>
        public void Dispose() { _localCts.Cancel(); _stream.Dispose(); _tcp.Dispose(); _writeLock.Dispose(); _localCts.Dispose(); }
    }
}
