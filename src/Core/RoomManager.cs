using System.Collections.Concurrent;
namespace SwissRealtimeServer.Core;

/// <summary>
/// The TCP rooms, keyed by application id, app version and room name. Room state is read and
/// changed under each room's SyncRoot; the map itself is lock-free.
/// </summary>
internal sealed class RoomManager
{
    private readonly ConcurrentDictionary<(string ApplicationId, string AppVersion, string Name), GameRoom> _rooms = new();

    /// <summary>
    /// A snapshot of the rooms at the time of the call.
    /// </summary>
    public ICollection<GameRoom> Rooms => _rooms.Values;

    public bool TryGet(string applicationId, string appVersion, string name, out GameRoom room)
        => _rooms.TryGetValue((applicationId, appVersion, name), out room!);

    /// <summary>
    /// Only the string keys of the state become custom properties; the byte keys are the
    /// well-known settings passed as arguments, except 250, the properties listed in the lobby.
    /// Returns false when a room of that name already exists. A new room counts as empty until
    /// its first player enters.
    /// </summary>
    public bool TryCreate(string name, string applicationId, string appVersion, string lobbyName, byte lobbyType, Dictionary<object, object> state, byte maxPlayers, bool isOpen, bool isVisible, bool cleanupCacheOnLeave, int playerTtl, int emptyRoomTtl, string[] expectedUsers, out GameRoom room)
    {
        room = new GameRoom
        {
            Name = name,
            ApplicationId = applicationId,
            AppVersion = appVersion,
            LobbyName = lobbyName,
            LobbyType = lobbyType,
            MaxPlayers = maxPlayers,
            IsOpen = isOpen,
            IsVisible = isVisible,
            CleanupCacheOnLeave = cleanupCacheOnLeave,
            PlayerTtl = playerTtl,
            EmptyRoomTtl = emptyRoomTtl,
            ExpectedUsers = expectedUsers.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray(),
            EmptySinceUtc = DateTime.UtcNow
        };
        foreach (var pair in state.Where(x => x.Key is string))
        {
            room.Properties[pair.Key] = pair.Value;
        }
        if (state.TryGetValue((byte)250, out var lobbyProperties)) room.PropertiesListedInLobby = lobbyProperties as string[] ?? Array.Empty<string>();
        return _rooms.TryAdd((applicationId, appVersion, name), room);
    }

    /// <summary>
    /// Looks for an open, visible room in the same lobby that has a seat for the user and the
    /// users expected with them, whose max players equals a nonzero requested value, and whose
    /// custom properties pass the lobby filter, read as the UDP server reads it (mode C0, levels
    /// C1, max state C2, sandbox C3). The fullest such room is chosen, so rooms fill up before new
    /// ones are used.
    /// </summary>
    public GameRoom? FindRandom(string applicationId, string appVersion, string userId, string lobbyName, byte lobbyType, string? sqlFilter, byte maxPlayers, string[] expectedUsers)
    {
        var spec = string.IsNullOrWhiteSpace(sqlFilter) ? null : PhotonUdpHandshakeServer.ParseMatchFilter(sqlFilter);
        GameRoom? best = null;
        var bestCount = -1;
        foreach (var room in _rooms.Values)
        {
            if (room.ApplicationId != applicationId || room.AppVersion != appVersion) continue;
            lock (room.SyncRoot)
            {
                if (!string.Equals(room.LobbyName, lobbyName, StringComparison.Ordinal) || room.LobbyType != lobbyType) continue;
                if (!room.IsOpen || !room.IsVisible) continue;
                if (maxPlayers != 0 && room.MaxPlayers != maxPlayers) continue;
                if (!HasCapacity(room, userId, expectedUsers)) continue;
                if (spec is not null && !PhotonUdpHandshakeServer.RoomMatchesSpec(room.Properties, room.Ranked is not null, spec)) continue;
                if (room.OccupiedPlayerCount > bestCount)
                {
                    best = room;
                    bestCount = room.OccupiedPlayerCount;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Called under the room lock. A room without active players is empty from the first time
    /// it is seen so; it is removed once EmptyRoomTtl milliseconds have passed since then and no
    /// inactive seat is left to rejoin. With EmptyRoomTtl 0 an empty room goes on the first call.
    /// </summary>
    public void RemoveIfExpired(GameRoom room)
    {
        if (room.ActivePlayerCount > 0)
        {
            room.EmptySinceUtc = null;
            return;
        }
        room.EmptySinceUtc ??= DateTime.UtcNow;
        if (room.OccupiedPlayerCount > 0) return;
        if (DateTime.UtcNow - room.EmptySinceUtc.Value < TimeSpan.FromMilliseconds(Math.Max(0, room.EmptyRoomTtl))) return;
        _rooms.TryRemove(new KeyValuePair<(string, string, string), GameRoom>((room.ApplicationId, room.AppVersion, room.Name), room));
    }

    /// <summary>
    /// Seats of other users count whether active or inactive, and so do the users the room
    /// expects and those expected with the joining user, unless already seated. MaxPlayers 0 means
    /// no limit. Example: max 4, two players seated, one other user expected: the joiner takes the
    /// last seat, but a joiner bringing one more expected user does not fit.
    /// </summary>
    public static bool HasCapacity(GameRoom room, string userId, string[] expectedUsers)
    {
        lock (room.SyncRoot)
        {
            if (room.MaxPlayers == 0) return true;
            var seated = room.Players.Values.Select(p => p.UserId).ToHashSet(StringComparer.Ordinal);
            var occupied = room.Players.Values.Count(p => !string.Equals(p.UserId, userId, StringComparison.Ordinal));
            var reserved = room.ExpectedUsers.Concat(expectedUsers)
                .Where(id => !string.IsNullOrWhiteSpace(id) && id != userId && !seated.Contains(id))
                .Distinct(StringComparer.Ordinal)
                .Count();
            return occupied + reserved + 1 <= room.MaxPlayers;
        }
    }
}
