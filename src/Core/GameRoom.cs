/*
 * Keeps the in-memory state of one realtime room: its players, room and player properties, cached
 * events, votes and ranked state. GameRoom owns RoomPlayer entries keyed by actor id, and inactive
 * players stay in that map. AllocateActorId hands out the ids for new entries. BuildGameProperties
 * and BuildActorProperties turn this state into the dictionaries sent to clients. SyncRoot is
 * exposed for callers to lock, since the methods here take no lock themselves.
 */
namespace SwissRealtimeServer.Core;

internal sealed class RoomPlayer
{
    public required int ActorId { get; init; }
    public required string UserId { get; init; }
    public required string NickName { get; set; }
    public required ClientConnection Connection { get; set; }
    public bool IsInactive { get; set; }
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Voice packet and byte counts for the rate window that starts at VoiceRateWindowUtc.
    /// </summary>
    public int VoicePacketsInWindow { get; set; }
    public int VoiceBytesInWindow { get; set; }
    public Dictionary<object, object> Properties { get; } = new();
    public HashSet<byte> InterestGroups { get; } = new();

    public DateTime VoiceRateWindowUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastVoiceLogUtc { get; set; } = DateTime.MinValue;
    public RankedStats RankedStats { get; set; } = RankedStats.Default;

    /// <summary>
    /// Starts at -1, so a request number of zero or above always differs from the initial value.
    /// </summary>
    public int LastVoteRequestNumber { get; set; } = -1;
    public DateTime LastVoteStartedUtc { get; set; } = DateTime.MinValue;
}

internal sealed class VoteRuntime
{
    public int VotingId { get; init; }
    public string InitPlayer { get; init; } = string.Empty;
    public string ElectedSubject { get; init; } = string.Empty;
    public byte MatchTeam { get; init; }
    public byte Type { get; init; }
    public DateTime StartedUtc { get; init; }
    public DateTime EndsUtc { get; init; }
    public DateTime? FinishedUtc { get; set; }

    /// <summary>
    /// MaxValue means no action time has been set yet.
    /// </summary>
    public DateTime EarliestActionUtc { get; set; } = DateTime.MaxValue;
    public DateTime EarliestDecisionUtc { get; init; }
    public double StartPhotonTime { get; init; }
    public float Duration { get; init; }
    public byte Result { get; set; }
    public bool ActionExecuted { get; set; }
    public int EligibleCount { get; set; }
    public int RequiredFor { get; set; }
    public string StockPropertyKey { get; init; } = string.Empty;
    public string PausePropertyKey { get; init; } = string.Empty;
    /// <summary>
    /// Ordinal comparison, so user ids that differ only in case count as separate voters.
    /// </summary>
    public HashSet<string> VotedFor { get; } = new(StringComparer.Ordinal);
    public HashSet<string> VotedAgainst { get; } = new(StringComparer.Ordinal);
}

internal sealed class CachedEvent
{
    public required byte EventCode { get; init; }
    public required int SenderActorId { get; init; }
    public required Dictionary<byte, object> Parameters { get; init; }
    /// <summary>
    /// Null when the cached event has no owning actor.
    /// </summary>
    public int? OwnerActorId { get; init; }
}

internal sealed class GameRoom
{
    /// <summary>
    /// Only ever increases, so ids freed by departed players are never handed out again.
    /// </summary>
    private int _nextActorId = 1;
    public required string Name { get; init; }
    public string ApplicationId { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    public string LobbyName { get; init; } = string.Empty;
    public byte LobbyType { get; init; }
    public bool IsOpen { get; set; } = true;
    public bool IsVisible { get; set; } = true;
    public byte MaxPlayers { get; set; }
    public int PlayerTtl { get; set; }
    public int EmptyRoomTtl { get; set; }
    public int MasterClientId { get; set; }
    public bool CleanupCacheOnLeave { get; set; } = true;
    public string[] ExpectedUsers { get; set; } = Array.Empty<string>();
    public string[] PropertiesListedInLobby { get; set; } = Array.Empty<string>();
    public DateTime? EmptySinceUtc { get; set; }
    public DateTime LastFreshActorJoinUtc { get; set; } = DateTime.MinValue;
    public Dictionary<object, object> Properties { get; } = new();
    public Dictionary<int, RoomPlayer> Players { get; } = new();
    public List<CachedEvent> EventCache { get; } = new();
    public object SyncRoot { get; } = new();
    public Dictionary<byte, VoteRuntime> Votes { get; } = new();
    public RankedRoomState? Ranked { get; set; }

    /// <summary>
    /// Excludes inactive players, whereas OccupiedPlayerCount includes them, so inactive players
    /// still take up seats.
    /// </summary>
    public int ActivePlayerCount => Players.Values.Count(x => !x.IsInactive);
    public int OccupiedPlayerCount => Players.Count;

    /// <summary>
    /// Skips ids still held by players. For example, with the counter at 3 and players 3 and 4
    /// present, it returns 5 and leaves the counter at 6.
    /// </summary>
    public int AllocateActorId()
    {
        while (Players.ContainsKey(_nextActorId))
        {
            _nextActorId++;
        }

        return _nextActorId++;
    }

    public Dictionary<object, object> BuildGameProperties()
    {
        // Starts from a copy of the custom properties, so the fixed keys below overwrite any
        // custom entries with the same key. The player count is clamped to 255 to fit a byte.
        Dictionary<object, object> props = new(Properties)
        {
            [RoomProperties.MaxPlayers] = MaxPlayers,
            [RoomProperties.IsOpen] = IsOpen,
            [RoomProperties.IsVisible] = IsVisible,
            [RoomProperties.CleanupCacheOnLeave] = CleanupCacheOnLeave,
            [(byte)250] = PropertiesListedInLobby,
            [RoomProperties.PlayerCount] = (byte)Math.Min(byte.MaxValue, OccupiedPlayerCount),
            [RoomProperties.MasterClientId] = MasterClientId,
            [RoomProperties.ExpectedUsers] = ExpectedUsers,
            [RoomProperties.PlayerTtl] = PlayerTtl,
            [RoomProperties.EmptyRoomTtl] = EmptyRoomTtl
        };

        // Update C6 only if it exists — free slots = MaxPlayers - occupied
        if (props.ContainsKey("C6"))
        {
            // Free slots never go negative. With MaxPlayers 4 and 6 occupied seats, the result is
            // 0 rather than -2.
            props["C6"] = Math.Max(0, MaxPlayers - OccupiedPlayerCount);
        }

        return props;
    }

    public Dictionary<object, object> BuildActorProperties()
    {
        Dictionary<object, object> actorProperties = new();

        foreach (RoomPlayer player in Players.Values)
        {
            // Copies the player's custom properties, then nickname, user id and inactive flag
            // overwrite any custom entries with those keys.
            Dictionary<object, object> actor = new(player.Properties)
            {
                [ActorProperties.NickName] = player.NickName,
                [ActorProperties.UserId] = player.UserId,
                [ActorProperties.IsInactive] = player.IsInactive
            };

            // Keyed by actor id, and inactive players are included.
            actorProperties[player.ActorId] = actor;
        }

        return actorProperties;
    }
}
