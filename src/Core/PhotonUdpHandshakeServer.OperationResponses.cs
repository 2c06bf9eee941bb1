/*
 * Turns one decoded client operation request into a response parameter map for a UDP peer session,
 * and carries out the room changes that request implies. BuildOperationResponseAsync switches on
 * the operation code: 230 and 231 authenticate through a shared token map, 225 picks and reserves
 * a random room, 226 and 227 either route the client to the game address or seat it in a room, and
 * 254 leaves the room. Failures are reported through SetOperationError on the session while a
 * partly filled or empty map is still returned. Room state changes only under the room's SyncRoot,
 * and a 12-second reservation links the matchmaking step to the later enter. Rooms are created
 * through CreateUdpRoomFromCreateRequest, and a replaced ranked transport is finished on a
 * background task by FinishRankedTransportReplacementAsync.
 */
using System.Collections;
using System.Net;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Returns the response parameters for one request; the caller reads the outcome code and
    /// message from the session, so an empty dictionary plus a set return code is how a rejection
    /// is signalled. Some branches also start fire-and-forget tasks and change shared room and
    /// token state before returning.
    /// </summary>
    private async Task<Dictionary<byte, object?>> BuildOperationResponseAsync(
        PhotonUdpPeerSession session,
        PhotonOperationRequest request,
        IPEndPoint remote,
        byte channelId,
        CancellationToken token)
    {
        // Cleared first so an error from an earlier operation on this session cannot leak into
        // this response; every rejection below overwrites both fields through SetOperationError.
        session.OperationReturnCode = 0;
        session.OperationDebugMessage = null;

        var response = new Dictionary<byte, object?>();
        switch (request.OperationCode)
        {
            // Operations 230 and 231 share one path: a known token restores its stored identity,
            // anything else mints a new token and identity.
            case 230:
            case 231:
                {
                    // An empty or unknown token in parameter 221 is not an error; it simply falls
                    // through to the branch that creates a new identity.
                    var requestedToken = GetString(request.Parameters, 221);
                    UdpAuthIdentity identity;
                    if (!string.IsNullOrEmpty(requestedToken) &&
                        _authTokens.TryGetValue(requestedToken, out var existing))
                    {
                        // With a reused token the user, application and version stored on first
                        // use win over any 225, 224 or 220 values sent in this request.
                        identity = existing;
                        session.AuthToken = requestedToken;
                    }
                    else
                    {
                        // The "N" format writes the GUID as 32 hex digits without hyphens, giving
                        // a token of "udp-" followed by those 32 characters.
                        var authToken = $"udp-{Guid.NewGuid():N}";
                        // A missing user id falls back to the peer id, so peer 7 with no parameter
                        // 225 becomes "user-7"; missing application id and version become empty
                        // strings.
                        identity = new UdpAuthIdentity(
                            GetString(request.Parameters, 225) ?? $"user-{session.PeerId}",
                            GetString(request.Parameters, 224) ?? string.Empty,
                            GetString(request.Parameters, 220) ?? string.Empty);
                        _authTokens[authToken] = identity;
                        session.AuthToken = authToken;
                    }

                    // Both branches end authenticated; the later room filters compare
                    // ApplicationId and AppVersion copied here, so they must be set before any
                    // 225, 226 or 227 request.
                    session.Authenticated = true;
                    session.UserId = identity.UserId;
                    session.ApplicationId = identity.ApplicationId;
                    session.AppVersion = identity.AppVersion;
                    // The token is sent back so the client can present it again in parameter 221
                    // and get the same identity.
                    response[221] = session.AuthToken;
                    response[225] = session.UserId;
                    return response;
                }

            // Random join: collect rooms that fit under each room's own lock, then claim one with
            // a reservation under its lock again.
            case 225:
                {
                    // A missing lobby name matches only rooms whose lobby name is empty, since the
                    // comparison below is exact.
                    var lobby = GetString(request.Parameters, 213) ?? string.Empty;
                    var lobbyType = GetByte(request.Parameters, 212);
                    var matchingType = GetByte(request.Parameters, 223);
                    var filter = GetString(request.Parameters, 245) ?? string.Empty;
                    // The session's own reservation key is left out of every capacity count, so
                    // repeating the request does not count this player twice.
                    var reservationKey = GetReservationKey(session);
                    // Users named in parameter 238 want seats alongside this player, so those not
                    // yet expected by a room count against its capacity.
                    var expectedUsers = ConvertToStringArray(request.Parameters.GetValueOrDefault((byte)238));
                    // Zero means the client set no max-players requirement, and the per-room
                    // max-players filter is then skipped.
                    byte expectedMaxPlayers = 0;
                    if (request.Parameters.TryGetValue(248, out var expectedProps) &&
                        expectedProps is IDictionary expectedPropsDict)
                    {
                        // The max-players entry of the expected properties must equal the room's
                        // MaxPlayers exactly, not merely fit under it.
                        var rawMaxCount = FindMapValue(expectedPropsDict, RoomProperties.MaxPlayers);
                        if (rawMaxCount != null)
                        {
                            expectedMaxPlayers = Convert.ToByte(rawMaxCount);
                        }
                    }
                    // The parsed filter decides both which rooms match (RoomMatchesSpec) and
                    // whether the ranked or the casual selection below is used.
                    var spec = ParseMatchFilter(filter);
                    // A random join in a ranked mode is a queue-join attempt, not a room search;
                    // it is rejected with a structured reason.
                    if (IsRankedMode(spec.Mode) &&
                        await TryRejectRankedQueueAsync(session, ResolveRankedMode(spec.Mode), "JoinRandomGame").ConfigureAwait(false))
                    {
                        return response;
                    }
                    // Only one room lock is held at a time while collecting, so a chosen room can
                    // change before it is claimed; both selection paths therefore check again
                    // under the lock.
                    var candidates = new List<UdpGameRoom>();
                    foreach (var candidate in _udpRooms.Values)
                    {
                        lock (candidate.SyncRoot)
                        {
                            // Expired reservations are removed before counting so stale claims do
                            // not make a room look full.
                            CleanupExpiredReservations(candidate);
                            if (!string.Equals(candidate.ApplicationId, session.ApplicationId ?? string.Empty, StringComparison.Ordinal) ||
                                !string.Equals(candidate.AppVersion, session.AppVersion ?? string.Empty, StringComparison.Ordinal) ||
                                candidate.LobbyName != lobby ||
                                candidate.LobbyType != lobbyType ||
                                candidate.IsDeleting ||
                                !candidate.IsOpen ||
                                !candidate.IsVisible ||
                                !RoomMatchesSpec(candidate, spec))
                            {
                                continue;
                            }

                            // A room that already seats this user id is skipped, so one user
                            // cannot be matched into the same room twice.
                            if (!string.IsNullOrEmpty(session.UserId) &&
                                candidate.Players.Values.Any(existing => string.Equals(existing.UserId, session.UserId, StringComparison.Ordinal)))
                            {
                                continue;
                            }

                            // Example: with 248 asking for 4 players, a room with MaxPlayers 6 is
                            // skipped even when it has free seats.
                            if (expectedMaxPlayers != 0 && candidate.MaxPlayers != expectedMaxPlayers)
                            {
                                continue;
                            }

                            // Seat estimate is players plus other sessions' reservations plus this
                            // player plus newly expected users; for 3 players, 2 other
                            // reservations and 1 new expected user that is 3 + 2 + 1 + 1 = 7,
                            // which a room with MaxPlayers 6 rejects.
                            var reservationCount = candidate.Reservations.Count(pair =>
                                !string.Equals(pair.Key, reservationKey, StringComparison.Ordinal));
                            var anyExpectedCount = expectedUsers.Count(userId => !candidate.ExpectedUsers.Contains(userId));
                            var projectedCount = candidate.Players.Count + reservationCount + 1 + anyExpectedCount;
                            // A MaxPlayers of 0 means no limit, so such rooms pass regardless of
                            // the estimate.
                            if (candidate.MaxPlayers != 0 && projectedCount > candidate.MaxPlayers)
                            {
                                continue;
                            }

                            candidates.Add(candidate);
                        }
                    }

                    UdpGameRoom? match;
                    if (IsRankedMode(spec.Mode))
                    {
                        // matchingType 1 takes the oldest room with the name as tie-break, 2 the
                        // room with the fewest players, and any other value the most active
                        // players with the oldest first among equals.
                        var ordered = matchingType switch
                        {
                            1 => candidates.OrderBy(r => r.CreatedUtc).ThenBy(r => r.Name, StringComparer.Ordinal),
                            2 => candidates.OrderBy(r => r.Players.Count),
                            _ => candidates.OrderByDescending(GetActivePlayerCount).ThenBy(r => r.CreatedUtc),
                        };
                        // Ranked selection tries only the first room in this order; if the
                        // re-check fails, the request fails rather than moving on to the next
                        // candidate.
                        match = ordered.FirstOrDefault();
                        if (match == null)
                        {
                            SetOperationError(session, 32760, "No random match found");
                            return response;
                        }

                        lock (match.SyncRoot)
                        {
                            // The re-check repeats the deleting, open and capacity tests with
                            // fresh reservations, but not the lobby, application or filter tests
                            // made during collection.
                            CleanupExpiredReservations(match);
                            // Checked again under the lock: the room may have filled up or closed
                            // since it was chosen.
                            if (match.IsDeleting || !match.IsOpen || (match.MaxPlayers != 0 && match.Players.Count + 1 +
                                match.Reservations.Count(pair => !string.Equals(pair.Key, reservationKey, StringComparison.Ordinal)) +
                                expectedUsers.Count(userId => !match.ExpectedUsers.Contains(userId)) > match.MaxPlayers))
                            {
                                SetOperationError(session, 32760, "No random match found");
                                return response;
                            }
                            // Writing under the same key refreshes rather than adds a reservation,
                            // so one session never holds two seats in a room.
                            match.Reservations[reservationKey] = DateTime.UtcNow.AddSeconds(12);
                            foreach (var userId in expectedUsers.Where(userId => !string.IsNullOrWhiteSpace(userId)))
                            {
                                match.ExpectedUsers.Add(userId);
                                // When unreserved ranked rooms are allowed, the expected users are
                                // also added to the roster allow list so their later enter passes
                                // the roster check on RankedAllowedUsers.
                                if (match.IsRanked && _server.RankedStore.AllowUnreservedRankedRooms)
                                {
                                    match.RankedAllowedUsers.Add(userId);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Casual matchmaking re-checks the best three candidates under their locks
                        // and claims the first one that still fits.
                        var candidateList = candidates
                            .OrderByDescending(r => r.Players.Count)
                            .ThenByDescending(GetActivePlayerCount)
                            .ThenBy(r => r.CreatedUtc)
                            .ThenBy(r => r.Name, StringComparer.Ordinal)
                            .ToList();
                        UdpGameRoom? claimed = null;
                        // At most three rooms are tried; if none of them still fits under its
                        // lock, the request fails even when more candidates were collected.
                        foreach (var candidate in candidateList.Take(3))
                        {
                            var claimedThis = false;
                            lock (candidate.SyncRoot)
                            {
                                CleanupExpiredReservations(candidate);
                                // All collection filters are repeated under the lock because the
                                // room may have changed since it was collected.
                                if (string.Equals(candidate.ApplicationId, session.ApplicationId ?? string.Empty, StringComparison.Ordinal) &&
                                    string.Equals(candidate.AppVersion, session.AppVersion ?? string.Empty, StringComparison.Ordinal) &&
                                    candidate.LobbyName == lobby &&
                                    candidate.LobbyType == lobbyType &&
                                    !candidate.IsDeleting &&
                                    candidate.IsOpen &&
                                    candidate.IsVisible &&
                                    RoomMatchesSpec(candidate, spec) &&
                                    (expectedMaxPlayers == 0 || candidate.MaxPlayers == expectedMaxPlayers) &&
                                    (string.IsNullOrEmpty(session.UserId) || !candidate.Players.Values.Any(existing => string.Equals(existing.UserId, session.UserId, StringComparison.Ordinal))))
                                {
                                    var reservationCount = candidate.Reservations.Count(pair =>
                                        !string.Equals(pair.Key, reservationKey, StringComparison.Ordinal));
                                    var anyExpectedCount = expectedUsers.Count(userId => !candidate.ExpectedUsers.Contains(userId));
                                    var projectedCount = candidate.Players.Count + reservationCount + 1 + anyExpectedCount;
                                    if (candidate.MaxPlayers == 0 || projectedCount <= candidate.MaxPlayers)
                                    {
                                        candidate.Reservations[reservationKey] = DateTime.UtcNow.AddSeconds(12);
                                        foreach (var userId in expectedUsers.Where(userId => !string.IsNullOrWhiteSpace(userId)))
                                        {
                                            candidate.ExpectedUsers.Add(userId);
                                        }

                                        // The flag carries the result out of the lock so the loop
                                        // breaks only after the lock is released.
                                        claimedThis = true;
                                    }
                                }
                            }

                            if (claimedThis)
                            {
                                claimed = candidate;
                                break;
                            }
                        }

                        match = claimed;
                        if (match == null)
                        {
                            SetOperationError(session, 32760, "No random match found");
                            return response;
                        }
                    }

                    // The later 226 or 227 falls back to PendingRoomName when it sends no room
                    // name, which is how this match reaches the enter step.
                    session.PendingRoomName = match.Name;
                    session.ReservedRoomName = match.Name;
                    // The session's own expiry is taken from a second clock read, so it can trail
                    // the room's reservation entry by a moment.
                    session.ReservationExpiresUtc = DateTime.UtcNow.AddSeconds(12);
                    response[255] = match.Name;
                    // Parameter 230 carries the advertised address the client connects to for the
                    // matched room.
                    response[230] = _server.AdvertisedAddress;
                    return response;
                }

            // Operations 226 and 227 share one path; a request with neither parameter 248 nor 249
            // only routes the client, while one with either enters or creates the room.
            case 226:
            case 227:
                {
                    // Falls back to the room picked by an earlier 225 when parameter 255 is
                    // absent.
                    var roomName = GetString(request.Parameters, 255) ?? session.PendingRoomName;
                    var explicitLobbyType = request.Parameters.ContainsKey(248);
                    var explicitMatchmakeType = request.Parameters.ContainsKey(249);
                    if (!explicitLobbyType && !explicitMatchmakeType)
                    {
                        // Master route: resolve the room the client is dispatched to and
                        // return the game server address.
                        if (string.IsNullOrWhiteSpace(roomName))
                        {
                            SetOperationError(session, 32758, "Room name is missing");
                            return response;
                        }

                        UdpGameRoom? liveRoom = null;
                        var liveReason = string.Empty;
                        // A live ranked room the user may rejoin wins over any stored handoff; the
                        // client is pointed at the live room's name, which can differ from the
                        // requested one.
                        if (IsRecognizedRankedRoomName(roomName) &&
                            TryAuthorizeLiveRankedRejoin(roomName, session.UserId, out liveRoom, out liveReason) &&
                            liveRoom != null)
                        {
                            var requestedRoomName = roomName;
                            roomName = liveRoom.Name;
                            // Tombstones are cleared under the requested name, the live name and
                            // the canonical match id, so none of them makes a later tombstone
                            // check report the match as finished.
                            ClearRankedRoomTombstone(requestedRoomName, "live-room-master-route");
                            ClearRankedRoomTombstone(roomName, "live-room-master-route");
                            lock (liveRoom.SyncRoot)
                            {
                                // The canonical match id is read under the room lock because the
                                // Locked helper expects the lock to be held.
                                ClearRankedRoomTombstone(GetCanonicalRankedMatchIdLocked(liveRoom), "live-room-master-route");
                            }

                            session.PendingRoomName = roomName;
                            response[255] = roomName;
                            response[230] = _server.AdvertisedAddress;
                            return response;
                        }

                        if (IsRecognizedRankedRoomName(roomName))
                        {
                            try
                            {
                                // The routing request has no 248 properties, so mode, match id and
                                // region are passed as empty strings and the store resolves by
                                // room name and user alone.
                                var routedHandoff = _server.RankedStore.ResolveClientRoomHandoff(
                                    roomName, session.UserId, string.Empty, string.Empty, string.Empty);
                                if (routedHandoff.CanPlayerJoin(session.UserId))
                                {
                                    // Dispatch to the authoritative room of the handoff.
                                    var requestedRoomName = roomName;
                                    // An empty RoomId keeps the requested name, so the client is
                                    // routed to the name it asked for.
                                    if (!string.IsNullOrWhiteSpace(routedHandoff.RoomId))
                                    {
                                        roomName = routedHandoff.RoomId;
                                    }

                                    ClearRankedRoomTombstone(requestedRoomName, "durable-nonterminal-master-route");
                                    ClearRankedRoomTombstone(roomName, "durable-nonterminal-master-route");
                                    ClearRankedRoomTombstone(routedHandoff.MatchId, "durable-nonterminal-master-route");
                                    session.PendingRoomName = roomName;
                                    response[255] = roomName;
                                    response[230] = _server.AdvertisedAddress;
                                    return response;
                                }

                                // A handoff the player cannot join that has already ended is
                                // reported with Code 5, the same finished message used for
                                // tombstones.
                                if (IsDurableRankedHandoffTerminal(routedHandoff))
                                {
                                    SetOperationError(
                                        session,
                                        32764,
                                        "{\"Code\":5,\"Message\":\"ranked-match-already-finished\"}");
                                    return response;
                                }

                                // When unreserved ranked rooms are allowed, a non-joinable handoff
                                // falls through to the tombstone check and then routes to the
                                // requested name.
                                if (!_server.RankedStore.AllowUnreservedRankedRooms)
                                {
                                    SetOperationError(
                                        session,
                                        32764,
                                        "{\"Code\":0,\"Message\":\"ranked-handoff-not-ready-or-player-not-allowed\"}");
                                    return response;
                                }
                            }
                            catch (Exception)
                            {
                                SetOperationError(
                                    session,
                                    32764,
                                    "{\"Code\":0,\"Message\":\"ranked-authority-unavailable\"}");
                                return response;
                            }

                            // This point is reached only for a ranked name whose handoff was
                            // neither joinable nor terminal, with unreserved rooms allowed.
                            if (TryGetRankedRoomTombstone(roomName, out _))
                            {
                                SetOperationError(
                                    session,
                                    32764,
                                    "{\"Code\":5,\"Message\":\"ranked-match-already-finished\"}");
                                return response;
                            }
                        }

                        // Only 226 for a casual name checks that the room still exists and is
                        // open; 227 routes a name that may not exist yet, and ranked names are
                        // checked in the enter step.
                        if (request.OperationCode == 226 && !IsRecognizedRankedRoomName(roomName))
                        {
                            // Only dispatch players to rooms that are still live.
                            if (!_udpRooms.TryGetValue(roomName, out var joinCandidate))
                            {
                                SetOperationError(session, 32758, "Room no longer exists");
                                return response;
                            }

                            lock (joinCandidate.SyncRoot)
                            {
                                if (joinCandidate.IsDeleting || !joinCandidate.IsOpen)
                                {
                                    SetOperationError(session, 32764, "Room is closed");
                                    return response;
                                }
                            }
                        }

                        // Routing changes no room state; it only records the pending name so the
                        // enter request can default to it.
                        session.PendingRoomName = roomName;
                        response[255] = roomName;
                        response[230] = _server.AdvertisedAddress;
                        return response;
                    }

                    if (string.IsNullOrWhiteSpace(roomName))
                    {
                        SetOperationError(session, 32758, "Room name is missing");
                        return response;
                    }

                    // sourceRoomName is what the client asked for; dispatchRoomName is where it is
                    // seated, and the two differ after a live rejoin or a handoff redirect.
                    var sourceRoomName = roomName!;
                    var dispatchRoomName = roomName!;
                    RankedHandoffSnapshot? handoff = null;
                    var inferredRankedMode = string.Empty;
                    var inferredRankedMatchId = string.Empty;
                    var inferredRankedRegion = string.Empty;
                    var looksRankedRoom = IsRecognizedRankedRoomName(sourceRoomName);
                    // The 248 map may carry C0 as mode, C1 as match id and region, which both mark
                    // the room as ranked and guide the handoff lookup.
                    if (request.Parameters.TryGetValue(248, out var inferredProps) &&
                        inferredProps is IDictionary inferredMap)
                    {
                        inferredRankedMode = Convert.ToString(FindMapValue(inferredMap, "C0")) ?? string.Empty;
                        inferredRankedMatchId = Convert.ToString(FindMapValue(inferredMap, "C1")) ?? string.Empty;
                        inferredRankedRegion = Convert.ToString(FindMapValue(inferredMap, "region")) ?? string.Empty;
                        looksRankedRoom = looksRankedRoom ||
                                          IsRankedMode(inferredRankedMode) ||
                                          IsRankedRoomDefinition(sourceRoomName, inferredRankedMode, inferredMap);
                    }

                    var liveRankedRoom = default(UdpGameRoom);
                    var liveRankedReason = string.Empty;
                    // A live rejoin is tried first; when it succeeds no handoff is fetched and
                    // handoff stays null, so the later tombstone and handoff-snapshot checks are
                    // skipped.
                    var liveRankedRejoin = looksRankedRoom &&
                                           TryAuthorizeLiveRankedRejoin(
                                               sourceRoomName,
                                               session.UserId,
                                               out liveRankedRoom,
                                               out liveRankedReason);
                    if (liveRankedRejoin && liveRankedRoom != null)
                    {
                        dispatchRoomName = liveRankedRoom.Name;
                    }
                    else if (looksRankedRoom)
                    {
                        try
                        {
                            handoff = _server.RankedStore.ResolveClientRoomHandoff(
                                sourceRoomName, session.UserId, inferredRankedMode, inferredRankedMatchId, inferredRankedRegion);
                            // When the handoff cannot be joined but unreserved rooms are allowed,
                            // the code continues with a non-joinable handoff that still feeds room
                            // creation and the tombstone check.
                            if (handoff?.CanPlayerJoin(session.UserId) == true &&
                                !string.IsNullOrWhiteSpace(handoff.RoomId))
                            {
                                // The requested room name identifies the handoff; the player is
                                // dispatched to the handoff's authoritative room instead.
                                dispatchRoomName = handoff.RoomId;
                                ClearRankedRoomTombstone(sourceRoomName, "durable-nonterminal-game-enter");
                                ClearRankedRoomTombstone(dispatchRoomName, "durable-nonterminal-game-enter");
                                ClearRankedRoomTombstone(handoff.MatchId, "durable-nonterminal-game-enter");
                            }
                            else if (!_server.RankedStore.AllowUnreservedRankedRooms)
                            {
                                SetOperationError(
                                    session,
                                    32764,
                                    "{\"Code\":0,\"Message\":\"ranked-handoff-not-ready-or-player-not-allowed\"}");
                                return response;
                            }
                        }
                        catch (Exception)
                        {
                            SetOperationError(
                                session,
                                32764,
                                "{\"Code\":0,\"Message\":\"ranked-authority-unavailable\"}");
                            return response;
                        }
                    }

                    // A ranked room without a joinable handoff that has a tombstone is already finished.
                    if (looksRankedRoom && !liveRankedRejoin)
                    {
                        // The tombstone is checked on the dispatch name; a joinable handoff
                        // bypasses it, since its tombstones were just cleared.
                        if (handoff?.CanPlayerJoin(session.UserId) != true &&
                            TryGetRankedRoomTombstone(dispatchRoomName, out _))
                        {
                            SetOperationError(
                                session,
                                32764,
                                "{\"Code\":5,\"Message\":\"ranked-match-already-finished\"}");
                            return response;
                        }
                    }

                    // In this code joinMode 1 lets a missing room be created, 2 and 3 expect a
                    // reconnect, 3 allows only a rejoin of an inactive seat, and 0 refuses a
                    // casual join while the user has an inactive seat.
                    var joinMode = GetByte(request.Parameters, 215);
                    // Join cache slice requested by the client; invalid values fall back to 0.
                    var joinCacheSliceIndex = 0;
                    // Example: -5 becomes 0 through Math.Max, a text value that cannot be
                    // converted throws and falls back to 0, and 3 stays 3.
                    if (request.Parameters.TryGetValue(205, out var joinCacheSliceObject) && joinCacheSliceObject != null)
                    {
                        try { joinCacheSliceIndex = Math.Max(0, Convert.ToInt32(joinCacheSliceObject)); }
                        catch { joinCacheSliceIndex = 0; }
                    }
                    // Written under the session lock because the same value is read back under
                    // that lock when the join snapshot is captured.
                    lock (session.SyncRoot)
                        session.JoinCacheSliceIndex = joinCacheSliceIndex;
                    var createOnly = request.OperationCode == 227;
                    var existingRoomFound = _udpRooms.TryGetValue(dispatchRoomName, out var room);
                    // Only a ranked room that does not exist yet and had no handoff fetched above
                    // gets a snapshot by dispatch name; that snapshot supplies the roster when the
                    // room is created.
                    if (looksRankedRoom && !liveRankedRejoin && handoff == null && !existingRoomFound)
                    {
                        try
                        {
                            handoff = _server.RankedStore.GetHandoffSnapshot(dispatchRoomName);
                            if (!_server.RankedStore.AllowUnreservedRankedRooms &&
                                !handoff.CanPlayerJoin(session.UserId))
                            {
                                SetOperationError(
                                    session,
                                    32764,
                                    "{\"Code\":0,\"Message\":\"ranked-handoff-not-ready-or-player-not-allowed\"}");
                                return response;
                            }
                        }
                        catch (Exception)
                        {
                            SetOperationError(
                                session,
                                32764,
                                "{\"Code\":0,\"Message\":\"ranked-authority-unavailable\"}");
                            return response;
                        }
                    }
                    // A CreateGame for an existing room is only accepted for a ranked room of the
                    // same application and version; it is then handled as a join.
                    if (createOnly && existingRoomFound)
                    {
                        // An existing ranked room of the same application and version lets 227
                        // carry on as a join of that room; a casual name already in use is
                        // rejected.
                        var sameRankedHandoff = room != null &&
                                                room.IsRanked &&
                                                string.Equals(room.ApplicationId, session.ApplicationId ?? string.Empty, StringComparison.Ordinal) &&
                                                string.Equals(room.AppVersion, session.AppVersion ?? string.Empty, StringComparison.Ordinal);
                        if (!sameRankedHandoff)
                        {
                        // The error code keeps the existing room untouched; nothing has been
                        // registered or changed by this request yet.
                        SetOperationError(session, 32766, "Game ID already exists");
                            return response;
                        }
                    }
                    if (!existingRoomFound)
                    {
                        // A 226 may also create a ranked handoff room when parameter 248 is
                        // present, joinMode is not 3, and either expected users are listed in 238
                        // or parameter 249 is present.
                        var createsRankedHandoffRoom = !createOnly &&
                                                       explicitLobbyType &&
                                                       joinMode != 3 &&
                                                       looksRankedRoom &&
                                                       (ConvertToStringArray(request.Parameters.GetValueOrDefault((byte)238)).Length != 0 || explicitMatchmakeType);
                        // Example: 226 with joinMode 0 for a missing casual room fails here, while
                        // 227 always creates.
                        if (!(createOnly || joinMode == 1 || createsRankedHandoffRoom))
                        {
                            SetOperationError(session, 32758, "Game does not exist");
                            return response;
                        }

                        // When another request registered the same name first,
                        // CreateUdpRoomFromCreateRequest returns that room instead of the one it
                        // built.
                        room = CreateUdpRoomFromCreateRequest(session, request, dispatchRoomName, handoff);
                    }
                    // A room of another application or version is reported as not existing rather
                    // than as a mismatch.
                    if (room == null ||
                        !string.Equals(room.ApplicationId, session.ApplicationId ?? string.Empty, StringComparison.Ordinal) ||
                        !string.Equals(room.AppVersion, session.AppVersion ?? string.Empty, StringComparison.Ordinal))
                    {
                        SetOperationError(session, 32758, "Game does not exist for this application/version");
                        return response;
                    }

                    var incomingActorProperties = new Hashtable();
                    if (request.Parameters.TryGetValue(Param.ActorProperties, out var actorProperties) &&
                        actorProperties is IDictionary actorDict)
                    {
                        // At most 2048 entries are accepted, and the nested value check starts at
                        // depth 0; breaking either rejects the whole join with code -3.
                        if (actorDict.Count > 2048 ||
                            !ClientWireValueWithinLimits(actorDict, 0))
                        {
                            SetOperationError(session, -3, "actor-properties-hard-safety-bound");
                            return response;
                        }
                        foreach (DictionaryEntry entry in actorDict)
                        {
                            // Keys the server sets itself are dropped so a client cannot overwrite
                            // them through its join properties.
                            if (IsServerOwnedActorProperty(entry.Key))
                                continue;
                            // A missing, empty or oversized name under key 255 is not forwarded.
                            if (entry.Key is byte b && b == ActorProperties.NickName &&
                                (entry.Value is not string candidateName ||
                                 candidateName.Length == 0 || candidateName.Length > 64))
                                continue;
                            // Values are cloned so the stored properties do not share references
                            // with the request's objects.
                            incomingActorProperties[entry.Key] = CloneWireValue(entry.Value);
                        }
                    }
                    // The skin-bound filter may drop or change entries before any of them are
                    // written to the session.
                    incomingActorProperties = await FilterSkinBoundPropertiesAsync(
                        room!, session, session, incomingActorProperties, token).ConfigureAwait(false);

                    // Without a usable avatar in the join, the player's stored avatar is used.
                    var initialAvatar = incomingActorProperties["avatar"] as byte[];
                    // An avatar that is missing, empty or over 2 MiB (2,097,152 bytes) is replaced
                    // by the stored one when that lies within the same bounds.
                    if ((initialAvatar == null || initialAvatar.Length == 0 || initialAvatar.Length > 2 * 1024 * 1024) &&
                        !string.IsNullOrWhiteSpace(session.UserId))
                    {
                        var storedAvatar = await _server.RankedStore.GetPlayerAvatarBytesAsync(session.UserId);
                        if (storedAvatar is { Length: > 0 and <= 2 * 1024 * 1024 })
                            incomingActorProperties["avatar"] = storedAvatar;
                    }

                    // Recomputed so the reservation made by 225 can be released once the seat is
                    // taken.
                    var reservationKey = GetReservationKey(session);
                    var expectedUsers = ConvertToStringArray(request.Parameters.GetValueOrDefault((byte)238));
                    bool wasRejoin = false;
                    PhotonUdpPeerSession? replacedTransport = null;
                    UdpRankedParticipantRuntime? rankedParticipantForStats = null;
                    // A repeated enter from a session that is already active in the room is idempotent.
                    bool wasIdempotentEnter = false;
                    bool wasTransportReplacement = false;
                    var activeJoinFlowStarted = false;
                    // Assigned on every path inside the lock that does not return an error.
                    int actor;
                    // Validation, seat assignment and snapshot capture all happen under one room
                    // lock, so the captured actor list and properties match the seat just taken.
                    lock (room.SyncRoot)
                    {
                        // The master before this join is kept so the transition recorded below
                        // compares old and new master.
                        var previousMasterActor = room.MasterClientId;
                        CleanupExpiredReservations(room);
                        // A deleting room or a cancelled ranked room refuses every kind of entry,
                        // including rejoins.
                        if (room.IsDeleting || (room.IsRanked && GetUdpRoomBool(room, "ranked_cancelled", false)))
                        {
                            SetOperationError(session, 32764, "Ranked match is cancelled and the room is closed");
                            return response;
                        }
                        // An empty allow list puts no limit on who may enter; once it has entries,
                        // a user without an id is refused too.
                        if (room.IsRanked && room.RankedAllowedUsers.Count > 0 &&
                            (string.IsNullOrWhiteSpace(session.UserId) ||
                             !room.RankedAllowedUsers.Contains(session.UserId!)))
                        {
                            SetOperationError(session, 32764, "{\"Code\":0,\"Message\":\"ranked-player-not-in-handoff-roster\"}");
                            return response;
                        }
                        // The finished reason keeps Code 5; any other reason is escaped into a
                        // Code 0 JSON message.
                        if (IsUdpRankedJoinDenied(room, session.UserId, out var joinDenialReason))
                        {
                            var joinDeniedMessage = joinDenialReason == "ranked-match-already-finished"
                                ? "{\"Code\":5,\"Message\":\"ranked-match-already-finished\"}"
                                : "{\"Code\":0,\"Message\":\"" + EscapeJsonString(joinDenialReason) + "\"}";
                            SetOperationError(session, 32764, joinDeniedMessage);
                            return response;
                        }

                        // Three cases are told apart: this very session object, another inactive
                        // session of the same user, and another active session of the same user.
                        var existing = room.Players.Values.FirstOrDefault(s => ReferenceEquals(s, session));
                        var existingInactive = room.Players.Values.FirstOrDefault(s =>
                            !ReferenceEquals(s, session) &&
                            s.IsInactive &&
                            string.Equals(s.UserId, session.UserId, StringComparison.Ordinal));
                        var reconnecting = room.Players.Values.FirstOrDefault(s =>
                            !ReferenceEquals(s, session) &&
                            !s.IsInactive &&
                            string.Equals(s.UserId, session.UserId, StringComparison.Ordinal));
                        var isReconnectingExpected = joinMode is 2 or 3;
                        // In a ranked room an inactive seat of the same user allows a rejoin
                        // whatever the joinMode, so the joinMode 0 refusal below applies in
                        // practice to casual rooms.
                        var isRankedReconnectFallback =
                            room.IsRanked &&
                            existingInactive != null &&
                            !string.IsNullOrWhiteSpace(session.UserId);
                        var mayRejoinInactive = isReconnectingExpected || isRankedReconnectFallback;

                        // The same session entering again either reactivates its own inactive seat
                        // or, when already active, repeats the enter with nothing else changed.
                        if (existing != null)
                        {
                            actor = existing.ActorNumber;
                            wasRejoin = existing.IsInactive;
                            wasIdempotentEnter = !wasRejoin;
                            if (wasRejoin)
                            {
                                // Keep properties already set on the session; only add missing ones.
                                ArmPhotonJoinTransaction(session);
                                // On reactivation, properties the session already holds win;
                                // incoming ones fill only missing keys.
                                foreach (DictionaryEntry entry in incomingActorProperties)
                                {
                                    if (!session.CustomActorProperties.ContainsKey(entry.Key))
                                        session.CustomActorProperties[entry.Key] = CloneWireValue(entry.Value);
                                }
                            }
                            else
                            {
                                // An idempotent enter overwrites keys with the incoming values but
                                // keeps any others the session already has.
                                foreach (DictionaryEntry entry in incomingActorProperties)
                                    session.CustomActorProperties[entry.Key] = CloneWireValue(entry.Value);
                            }

                            session.CustomActorProperties["disconnect_cause"] = (byte)0;
                            session.RoomName = room.Name;
                            session.PendingRoomName = room.Name;
                            session.ReservedRoomName = null;
                            session.ReservationExpiresUtc = null;
                            session.ActorNumber = actor;
                            session.IsInactive = false;
                            session.InactiveSinceUtc = null;
                            if (wasRejoin)
                            {
                                // Clearing the bootstrap fields makes the reactivated session go
                                // through the bootstrap step again.
                                session.BootstrapCompleted = false;
                                session.BootstrapRoomName = null;
                                session.BootstrapActorNumber = 0;
                            }
                        }
                        else if (reconnecting != null && room.IsRanked && isReconnectingExpected)
                        {
                            // Transport replacement: this session takes over the active actor of the
                            // old transport, including the properties the old transport holds.
                            actor = reconnecting.ActorNumber;
                            wasTransportReplacement = true;
                            replacedTransport = reconnecting;
                            // Incoming properties are applied first and the old transport's copied
                            // after, so for any key in both the old value wins.
                            foreach (DictionaryEntry entry in incomingActorProperties)
                                session.CustomActorProperties[entry.Key] = CloneWireValue(entry.Value);
                            lock (reconnecting.SyncRoot)
                            {
                                foreach (DictionaryEntry entry in reconnecting.CustomActorProperties)
                                    session.CustomActorProperties[entry.Key] = CloneWireValue(entry.Value);
                            }
                            session.CustomActorProperties["disconnect_cause"] = (byte)0;
                            session.RoomName = room.Name;
                            session.PendingRoomName = room.Name;
                            session.ReservedRoomName = null;
                            session.ReservationExpiresUtc = null;
                            session.ActorNumber = actor;
                            session.IsInactive = false;
                            session.InactiveSinceUtc = null;
                            ArmPhotonJoinTransaction(session);
                            // The slot now points at the new session and the old one loses its
                            // room and actor, so a later leave from the old transport fails the
                            // mapping check in HandleLeaveOperationAsync.
                            room.Players[actor] = session;
                            reconnecting.RoomName = null;
                            reconnecting.ActorNumber = 0;
                        }
                        else
                        {
                            if (reconnecting != null)
                            {
                                SetOperationError(session, 32746, "Found active joiner with the same UserId");
                                return response;
                            }

                            if (mayRejoinInactive && existingInactive != null)
                            {
                                // Rejoin: this session takes over the inactive actor of the same user.
                                actor = existingInactive.ActorNumber;
                                wasRejoin = true;
                                // As with transport replacement, the inactive seat's stored
                                // properties override the incoming ones for shared keys.
                                foreach (DictionaryEntry entry in incomingActorProperties)
                                    session.CustomActorProperties[entry.Key] = CloneWireValue(entry.Value);
                                lock (existingInactive.SyncRoot)
                                {
                                    foreach (DictionaryEntry entry in existingInactive.CustomActorProperties)
                                        session.CustomActorProperties[entry.Key] = CloneWireValue(entry.Value);
                                }
                                session.CustomActorProperties["disconnect_cause"] = (byte)0;
                                session.RoomName = room.Name;
                                session.PendingRoomName = room.Name;
                                session.ReservedRoomName = null;
                                session.ReservationExpiresUtc = null;
                                session.ActorNumber = actor;
                                session.IsInactive = false;
                                session.InactiveSinceUtc = null;
                                ArmPhotonJoinTransaction(session);
                                room.Players[actor] = session;
                                existingInactive.RoomName = null;
                                existingInactive.ActorNumber = 0;
                            }
                            else
                            {
                                // joinMode 3 needs an inactive seat of the same user to take over;
                                // without one the join fails.
                                if (joinMode == 3)
                                {
                                    SetOperationError(session, 32748, "Rejoiner not found");
                                    return response;
                                }
                                if (joinMode == 0 && existingInactive != null)
                                {
                                    SetOperationError(
                                        session,
                                        32749,
                                        "{\"Code\":0,\"Message\":\"ranked-inactive-actor-rejoin-required\"}");
                                    return response;
                                }

                                // The open check applies only to a new seat; reactivation,
                                // transport replacement and rejoin ignore IsOpen.
                                if (!room.IsOpen)
                                {
                                    SetOperationError(session, 32764, "Game is closed");
                                    return response;
                                }

                                // Expected users are not counted here, only players and other
                                // sessions' reservations; with MaxPlayers 4, 3 players and one
                                // other reservation the total is 5 and the room is full, but if
                                // that reservation is this session's own the total is 4 and the
                                // join goes through.
                                var reservationCount = room.Reservations.Count(pair =>
                                    !string.Equals(pair.Key, reservationKey, StringComparison.Ordinal));

                                var projectedCount = room.Players.Count + reservationCount + 1;
                                if (room.MaxPlayers != 0 && projectedCount > room.MaxPlayers)
                                {
                                    SetOperationError(session, 32765, "Game is full");
                                    return response;
                                }

                                // The counter is incremented before use, so the first actor in a
                                // fresh room gets 1 and later new seats take the next higher
                                // numbers.
                                actor = ++room.LastActorId;
                                foreach (DictionaryEntry entry in incomingActorProperties)
                                    session.CustomActorProperties[entry.Key] = CloneWireValue(entry.Value);
                                session.RoomName = room.Name;
                                session.PendingRoomName = room.Name;
                                session.ReservedRoomName = null;
                                session.ReservationExpiresUtc = null;
                                session.ActorNumber = actor;
                                session.IsInactive = false;
                                session.InactiveSinceUtc = null;
                                ArmPhotonJoinTransaction(session);
                                room.Players[actor] = session;
                            }
                        }

                        // The seat is taken, so this session's reservation is released and no
                        // longer holds a second place.
                        room.Reservations.Remove(reservationKey);
                        foreach (var userId in expectedUsers.Where(userId => !string.IsNullOrWhiteSpace(userId)))
                            room.ExpectedUsers.Add(userId);
                        // The joining user is removed after the new ones are added, so listing
                        // oneself in 238 leaves no expected entry behind.
                        if (!string.IsNullOrEmpty(session.UserId))
                            room.ExpectedUsers.Remove(session.UserId);
                        // Clearing EmptySinceUtc stops the empty-room timer as soon as anyone is
                        // seated.
                        room.EmptySinceUtc = null;
                        UdpRankedParticipantRuntime? rankedParticipant = null;
                        if (room.IsRanked)
                        {
                            EnsureUdpRankedActorProperties(room, session);
                            rankedParticipant = RegisterUdpRankedParticipantLocked(
                                room, session, wasRejoin || wasTransportReplacement);
                        }
                        // Runs after Players has changed so counters and master reflect the seat
                        // just taken.
                        UpdateRoomCountersAndMaster(room);
                        // Only a fresh casual join into a running match starts the active-join flow.
                        var activeJoinState = GetUdpRoomState(room);
                        // Example: a casual fresh join into a room in state 50 with 2 active
                        // players starts the flow; state 10, state 200, or a single active player
                        // does not.
                        activeJoinFlowStarted = !room.IsRanked &&
                            !wasRejoin &&
                            !wasTransportReplacement &&
                            !wasIdempotentEnter &&
                            GetActivePlayerCount(room) > 1 &&
                            activeJoinState >= 20 &&
                            activeJoinState < 200;
                        lock (session.SyncRoot)
                        {
                            // The lifecycle follows the seating path: transport replacement first,
                            // then rejoin, otherwise a fresh join, which includes an idempotent
                            // enter.
                            session.JoinLifecycle = wasTransportReplacement
                                ? UdpJoinLifecycle.TransportReplace
                                : wasRejoin ? UdpJoinLifecycle.Reconnect : UdpJoinLifecycle.FreshJoin;
                            session.CasualActiveJoinPending = activeJoinFlowStarted;
                            session.CasualActiveJoinPreassignedTeam = 0;
                            session.CasualActiveJoinStartedUtc = activeJoinFlowStarted
                                ? DateTime.UtcNow
                                : null;
                            session.CasualActiveJoinSceneReadySignal = null;
                            session.CasualActiveJoinUiAckSent = false;
                            session.CasualActiveJoinPeerTeamPublished = false;
                            session.CasualActiveJoinReadyObserved = false;
                            session.CasualActiveJoinTransitionSent = false;
                            session.CasualActiveJoinInitialState = activeJoinState;
                        }
                        // A ranked actor that left as master while keeping its seat is marked as
                        // preferred master on leave; when it rejoins, mastership returns to it and
                        // the mark is cleared.
                        if (room.IsRanked && (wasRejoin || wasTransportReplacement) &&
                            room.RankedPreferredMasterActor == actor &&
                            actor > 0 &&
                            room.Players.TryGetValue(actor, out var preferredMasterSession) &&
                            !preferredMasterSession.IsInactive)
                        {
                            var restoreFrom = room.MasterClientId;
                            room.MasterClientId = actor;
                            room.RankedPreferredMasterActor = 0;
                            // The epoch is raised only when the master actually changes, and
                            // master_epoch is published as 0 when there is no ranked runtime.
                            if (room.RankedRuntime != null && restoreFrom != actor)
                                room.RankedRuntime.MasterEpoch = room.RankedRuntime.MasterEpoch + 1;
                            room.CustomProperties["master_epoch"] =
                                room.RankedRuntime?.MasterEpoch ?? 0;
                            lock (session.SyncRoot)
                            {
                                session.RankedRejoinMasterRestoreFrom = restoreFrom;
                                session.RankedRejoinMasterRestoreTo = actor;
                            }
                        }
                        RecordUdpMasterTransitionLocked(
                            room, previousMasterActor, room.MasterClientId, wasRejoin ? "rejoin" : "join");
                        // An idempotent enter captures no new snapshot, so the response below uses
                        // any snapshot still pending or builds one from live room state.
                        if (!wasIdempotentEnter)
                        {
                            int capturedSliceIndex;
                            lock (session.SyncRoot)
                            {
                                capturedSliceIndex = session.JoinCacheSliceIndex;
                                session.RejoinAwaitingClientReady = false;
                                session.RejoinBarrierCompleting = false;
                                session.RejoinBarrierArmedUtc = null;
                                session.RejoinBarrierChannel = channelId;
                                session.RankedRejoinSnapshotPending = room.IsRanked &&
                                                                      (wasRejoin || wasTransportReplacement);
                            }
                            // The snapshot is captured in the same lock as the seat assignment,
                            // using the slice index read under the session lock.
                            var capturedSnapshot = CapturePhotonJoinSnapshotLocked(
                                room, session, wasRejoin || wasTransportReplacement, capturedSliceIndex);
                            StorePendingPhotonJoinSnapshot(session, capturedSnapshot);
                        }
                        rankedParticipantForStats = rankedParticipant;
                    }

                    // Ranked stats are loaded without holding up the join response.
                    if (rankedParticipantForStats is not null && !wasIdempotentEnter)
                        LoadAndPublishUdpRankedStatsAsync(room, rankedParticipantForStats, actor);

                    if (room.IsRanked && (wasRejoin || wasTransportReplacement) &&
                        !string.IsNullOrWhiteSpace(session.UserId))
                    {
                        RankedModeKind rejoinMode;
                        string rejoinMatchId;
                        lock (room.SyncRoot)
                        {
                            // The mode comes from the ranked runtime when present, else it is
                            // detected from the C0 property and the room name.
                            rejoinMode = room.RankedRuntime?.Mode ??
                                RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name);
                            rejoinMatchId = GetCanonicalRankedMatchIdLocked(room);
                        }
                        try
                        {
                            // Awaited outside the room lock because C# does not allow await inside
                            // a lock statement.
                            await _server.RankedStore.MarkRejoinedAsync(session.UserId!, rejoinMode, rejoinMatchId);
                        }
                        catch (Exception)
                        {
                            // Marking the rejoin is best effort.
                        }
                    }

                    if (replacedTransport != null)
                    {
                        // The old transport is finished off the packet handler.
                        _ = Task.Run(() => FinishRankedTransportReplacementAsync(
                            room, session, replacedTransport), CancellationToken.None);
                    }

                    var isPhotonClient = IsPhotonVersion(room.AppVersion);
                    // A pending snapshot is preferred so the response matches the state captured
                    // at seating; otherwise properties are built from the room now.
                    var joinSnapshot = GetPendingPhotonJoinSnapshot(session);
                    var actorsInJoinResponse = joinSnapshot?.ResponseActorProperties
                        ?? BuildAllActorProperties(room, isPhotonClient);
                    var gameProperties = joinSnapshot?.GameProperties
                        ?? BuildGameProperties(room);
                    if (isPhotonClient)
                        LogRoomProperties("outgoing-join", room.Name, gameProperties);

                    int[] currentActors;
                    if (joinSnapshot != null)
                        currentActors = joinSnapshot.AllActors;
                    else
                    {
                        // Without a snapshot the actor list is read under the room lock and sorted
                        // ascending.
                        lock (room.SyncRoot) currentActors = room.Players.Keys.OrderBy(id => id).ToArray();
                    }

                    response[ParameterCode.ActorNr] = actor;
                    response[255] = room.Name;
                    response[Param.ActorList] = currentActors;
                    response[248] = gameProperties;
                    response[Param.ActorProperties] = actorsInJoinResponse;
                    string? roomGameVersionForPresence = null;
                    lock (room.SyncRoot)
                        roomGameVersionForPresence = Convert.ToString(room.CustomProperties["GameVersion"]);
                    // Presence is recorded with fixed fallbacks for region and application
                    // version; an empty user id is passed as an empty string.
                    BoltPresenceBridge.Set(
                        session.UserId ?? string.Empty,
                        room.Name,
                        "eur",
                        session.AppVersion ?? "0.33.0_1.96",
                        roomGameVersionForPresence);

                    // A fresh ranked join opens a ranked probe session off the packet handler.
                    if (room.IsRanked && !wasIdempotentEnter && !wasRejoin && !wasTransportReplacement &&
                        !string.IsNullOrWhiteSpace(session.UserId))
                    {
                        RankedModeKind joinedMode; string joinedMatchId, joinedRegion;
                        lock (room.SyncRoot)
                        {
                            joinedMode = room.RankedRuntime?.Mode ??
                                RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name);
                            joinedMatchId = GetCanonicalRankedMatchIdLocked(room);
                            // The region defaults to "eur" when the room has no region property.
                            joinedRegion = Convert.ToString(room.CustomProperties["region"]) ?? "eur";
                        }
                        var joinedPlayerId = session.UserId!;
                        var joinedVersion = session.AppVersion ?? "0.33.0F1";
                        // Values are copied out of the room and session first, so the background
                        // task does not touch them later.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await _server.BeginRankedProbeSessionAsync(
                                    joinedPlayerId, joinedMode, joinedMatchId,
                                    joinedRegion, "join");
                            }
                            catch (OperationCanceledException) { }
                            catch (Exception ex)
                            {
                                // Only the exception type name is logged; cancellation is ignored
                                // silently.
                                _server.LogLine($"[RANKED-JOIN] probe repair warning for {joinedPlayerId}: {ex.GetType().Name}");
                            }
                        }, CancellationToken.None);
                    }
                    return response;
                }

            case 254:
                // The leave result is reported only through the session state set by the handler;
                // the response map stays empty.
                await HandleLeaveOperationAsync(session, request);
                return response;

            default:
                // Unknown operation codes get an empty response with return code 0.
                return response;
        }
    }

    /// <summary>
    /// Builds the room of a create request and registers it under roomName. The 248 game
    /// properties give max players (the mode's default when absent), open, visible and cache
    /// cleanup; their other entries become custom properties, with C1 resolved to a level and the
    /// lobby-listed keys always holding the base ones. Parameters 213 and 212 give the lobby, 235
    /// and 236 the player and empty-room TTLs. A joinable ranked handoff fixes the match id, the
    /// roster, the match teams and the roster hash. When another request registered the name
    /// first, that room is returned.
    /// </summary>
    private UdpGameRoom CreateUdpRoomFromCreateRequest(PhotonUdpPeerSession session, PhotonOperationRequest request, string roomName, RankedHandoffSnapshot? handoff)
    {
        // A missing or non-dictionary 248 becomes an empty Hashtable, so every default below
        // applies.
        var properties = request.Parameters.GetValueOrDefault((byte)248) as IDictionary ?? new Hashtable();
        var mode = Convert.ToString(FindMapValue(properties, "C0")) ?? string.Empty;
        var room = new UdpGameRoom(
            roomName,
            session.ApplicationId ?? string.Empty,
            session.AppVersion ?? string.Empty,
            GetString(request.Parameters, 213) ?? string.Empty,
            GetByte(request.Parameters, 212),
            (byte)Math.Clamp(GetMapInt(properties, RoomProperties.MaxPlayers, GetDefaultMaxPlayers(mode)), 0, byte.MaxValue))
        {
            IsOpen = GetMapBool(properties, RoomProperties.IsOpen, true),
            IsVisible = GetMapBool(properties, RoomProperties.IsVisible, true),
            CleanupCacheOnLeave = GetMapBool(properties, RoomProperties.CleanupCacheOnLeave, true),
            EmptyRoomTtl = GetParameterInt(request.Parameters, 236, 0),
            IsRanked = IsRecognizedRankedRoomName(roomName) || IsRankedRoomDefinition(roomName, mode, properties) || handoff?.Found == true
        };
        // When parameter 235 is absent, the PlayerTtl set by the UdpGameRoom constructor is kept.
        room.PlayerTtl = GetParameterInt(request.Parameters, 235, room.PlayerTtl);
        foreach (DictionaryEntry entry in properties)
        {
            // Byte keys from 245 up are held in the room's own fields, except the lobby list 250.
            if (entry.Value is null || (entry.Key is byte key && key >= 245 && key != 250))
                continue;
            room.CustomProperties[entry.Key] = CloneWireValue(entry.Value);
        }
        var requestedLevel = FindMapValue(properties, "C1");
        // A non-empty C1 string becomes a one-element array; any other value is converted to a
        // string array before ResolveLevel picks the level.
        room.CustomProperties["C1"] = ResolveLevel(mode, requestedLevel is string { Length: > 0 } level ? [level] : ConvertToStringArray(requestedLevel));
        // Union keeps the client's keys first, drops duplicates by ordinal comparison, and then
        // adds any missing base keys.
        room.CustomProperties[(byte)250] = ConvertToStringArray(FindMapValue(properties, (byte)250))
            .Union(BaseLobbyPropertyKeys, StringComparer.Ordinal)
            .ToArray();

        // Only a joinable handoff fills match id, roster hash, status, allow list and teams; a
        // found but unjoinable one just marks the room ranked.
        if (handoff is { IsJoinable: true })
        {
            room.CustomProperties["ranked_match_id"] = handoff.MatchId;
            room.RankedRosterHash = handoff.RosterHash;
            room.RankedHandoffStatus = handoff.Status;
            foreach (var player in handoff.Players.Values)
            {
                room.RankedAllowedUsers.Add(player.PlayerId);
                // Only teams 0 and 1 and lower are recorded; a player with a higher MatchTeam is
                // allowed in but gets no team entry.
                if (player.MatchTeam <= 1)
                    room.RankedMatchTeams[player.PlayerId] = player.MatchTeam;
            }
        }

        // Returns at once for a casual room.
        InitializeUdpRankedRuntime(room, mode.Length > 0 ? mode : handoff?.Mode ?? string.Empty);
        // GetOrAdd returns the room already registered under the name if another request won the
        // race, and the room built here is then discarded.
        return _udpRooms.GetOrAdd(roomName, room);
    }

    /// <summary>
    /// Operation 254 leaves the room as a disconnect does, but the connection stays. Parameter 233
    /// true keeps the seat inactive when the room has a PlayerTtl; otherwise the player and, with
    /// CleanupCacheOnLeave, their cached events are removed. A ranked leave is marked as an explicit
    /// leave, and a leave that does not keep the seat brings the terminal evaluation forward.
    /// Presence is kept only for an inactive ranked seat.
    /// </summary>
    private async Task HandleLeaveOperationAsync(PhotonUdpPeerSession session, PhotonOperationRequest request)
    {
        // Missing parameter 233 means the seat is not kept.
        var becomeInactive = GetParameterBool(request.Parameters, 233, false);
        // Without a current room only RoomName is cleared, so leaving twice is harmless.
        if (session.RoomName is not null && _udpRooms.TryGetValue(session.RoomName, out var room))
        {
            var actor = session.ActorNumber;
            var left = false;
            var inactive = false;
            var emptyRoom = false;
            int oldMaster;
            lock (room.SyncRoot)
            {
                oldMaster = room.MasterClientId;
                // The actor must still map to this very session; a transport whose seat was taken
                // over has actor 0 and leaves no trace in the room.
                if (actor != 0 && room.Players.TryGetValue(actor, out var mapped) && ReferenceEquals(mapped, session))
                {
                    left = true;
                    if (room.IsRanked && room.RankedRuntime != null && !string.IsNullOrWhiteSpace(session.UserId))
                    {
                        MarkUdpRankedDisconnectedLocked(room, session, "explicit-leave");
                        // Exit evaluation is brought forward only when the seat is given up; an
                        // inactive leave waits for a rejoin.
                        if (!becomeInactive && room.RankedRuntime.Participants.TryGetValue(session.UserId, out var participant))
                            AccelerateTerminalEvaluationAfterExplicitExitLocked(room, participant, "explicit-leave");
                    }

                    // Example: 233 true in a room with PlayerTtl 0 removes the player as if 233
                    // were false.
                    inactive = becomeInactive && room.PlayerTtl != 0;
                    if (inactive)
                    {
                        session.IsInactive = true;
                        session.InactiveSinceUtc = DateTime.UtcNow;
                        session.BootstrapCompleted = false;
                        session.BootstrapRoomName = null;
                        session.BootstrapActorNumber = 0;
                        // A ranked master that keeps its seat is remembered, so its rejoin can
                        // restore mastership.
                        if (oldMaster == actor && room.IsRanked)
                            room.RankedPreferredMasterActor = actor;
                    }
                    else
                    {
                        room.Players.Remove(actor);
                        if (room.CleanupCacheOnLeave)
                            room.EventCache.RemoveAll(e => e.OwnerActorId == actor);
                        session.ActorNumber = 0;
                    }

                    // Inactive seats stay in Players, so the room never counts as empty while any
                    // inactive seat remains.
                    if (room.Players.Count == 0)
                    {
                        room.EmptySinceUtc ??= DateTime.UtcNow;
                        // The room is deleted only when no reservation, empty-room TTL or ranked
                        // post-match retention would keep it.
                        emptyRoom = room.Reservations.Count == 0 && room.EmptyRoomTtl == 0 &&
                                    !IsUdpRankedPostMatchRetentionActiveLocked(room, DateTime.UtcNow);
                        // The |= keeps a deleting mark set earlier.
                        room.IsDeleting |= emptyRoom;
                    }
                }
            }

            if (left)
            {
                // Resolved and awaited outside the room lock; the broadcast passes the new master
                // only when it changed.
                var newMaster = await ResolveFinalMasterWithTelemetryAsync(room, "leave", CancellationToken.None);
                _ = BroadcastLeaveAsync(room, actor, inactive, CancellationToken.None, oldMaster == newMaster ? null : newMaster);
                // Presence is cleared for every leave except a ranked seat kept inactive for a
                // rejoin.
                if ((!room.IsRanked || !inactive) && !string.IsNullOrWhiteSpace(session.UserId))
                    BoltPresenceBridge.Clear(session.UserId, room.Name);
                if (emptyRoom)
                    _ = TryRemoveUdpRoom(room.Name);
            }
        }

        // An inactive seat keeps the actor number for the rejoin; the session itself is out of the
        // room.
        session.RoomName = null;
    }

    /// <summary>
    /// The new connection already holds the actor, so the replaced transport is dropped without
    /// any room change: its room reference was cleared at the takeover.
    /// </summary>
    private Task FinishRankedTransportReplacementAsync(UdpGameRoom room, PhotonUdpPeerSession session, PhotonUdpPeerSession replaced)
    {
        lock (room.SyncRoot)
        {
            // The replacement event is added under the room lock because the ranked runtime
            // belongs to the room.
            room.RankedRuntime?.AddEvent(
                "TransportReplaced",
                session.UserId ?? string.Empty,
                $"actor={session.ActorNumber};old={EndpointKey(replaced.EndPoint)};new={EndpointKey(session.EndPoint)}");
        }

        // The replaced instance is passed so RemoveSession can target that session object by its
        // endpoint.
        RemoveSession(replaced.EndPoint, "transport-replaced", replaced);
        return Task.CompletedTask;
    }
}
