/*
 * Checks the room rules without a network: GameRoom objects are filled directly through Seat, or
 * made through RoomManager.TryCreate by Create, and then capacity, random matching, creation,
 * expiry, actor id allocation and SwissServer.EnsureMaster are called on them. Seats go straight
 * into room.Players, keyed by actor id and with a null connection, so no test here opens a socket.
 */
using SwissRealtimeServer.Core;

namespace SwissRealtimeServer.Tests.Tcp;

/// <summary>The room rules the TCP jobs rest on: RoomManager, actor ids and the master.</summary>
public class RoomRuleTests
{
    /// <summary>
    /// Writes the seat under the given actor id and replaces any seat already there. Connection is
    /// left null, so this only suits rules that never touch the connection.
    /// </summary>
    private static RoomPlayer Seat(GameRoom room, int actorId, string userId, bool inactive = false)
        => room.Players[actorId] = new RoomPlayer { ActorId = actorId, UserId = userId, NickName = userId, Connection = null!, IsInactive = inactive };

    /// <summary>
    /// Always creates under app "app" and version "1" and passes true for the three flags. It
    /// asserts success, so a duplicate name fails here and not at a later step.
    /// </summary>
    private static GameRoom Create(RoomManager rooms, string name, byte maxPlayers = 4, string lobby = "", Dictionary<object, object>? state = null, string[]? expected = null, int emptyTtl = 0)
    {
        Assert.True(rooms.TryCreate(name, "app", "1", lobby, 0, state ?? new(), maxPlayers, true, true, true, 0, emptyTtl, expected ?? [], out var room));
        return room;
    }

    /// <summary>
    /// The rows trace the count. Max 0 puts no limit on five seats. With max 4, a, b, the
    /// reservation c and the joiner make 4 and fit, but d from the joiner's list makes 5. An
    /// inactive seat still counts: a, b, !c, d and the joiner are 5. An inactive seat of the
    /// joiner's own is reused, so 2 fits in 2. Names already seated or listed twice count once: a,
    /// b and the joiner make 3.
    /// </summary>
    [Theory]
    // max, seated users ("!" = inactive), users the room expects, users expected with the joiner, fits
    [InlineData(0, "a,b,c,d,e", "", "", true)]
    [InlineData(4, "a,b", "c", "", true)]
    [InlineData(4, "a,b", "c", "d", false)]
    [InlineData(4, "a,b,!c", "", "d", false)]
    [InlineData(2, "a,!joiner", "", "", true)]
    [InlineData(3, "a,b", "a,b,joiner", "b", true)]
    [InlineData(2, "a,b", "", "", false)]
    public void HasCapacityCountsSeatsAndReservations(int max, string seated, string roomExpected, string joinerExpected, bool fits)
    {
        // RemoveEmptyEntries turns an empty column into an empty list and not a list holding one
        // empty name.
        var room = new GameRoom { Name = "r", MaxPlayers = (byte)max, ExpectedUsers = roomExpected.Split(',', StringSplitOptions.RemoveEmptyEntries) };
        var id = 1;
        // A leading '!' marks the seat inactive, and actor ids count up from 1 in the order
        // listed.
        foreach (var user in seated.Split(',')) Seat(room, id++, user.TrimStart('!'), user.StartsWith('!'));
        Assert.Equal(fits, RoomManager.HasCapacity(room, "joiner", joinerExpected.Split(',', StringSplitOptions.RemoveEmptyEntries)));
    }

    /// <summary>
    /// The rows show that string matching is case-sensitive and that IN matches any listed value.
    /// Numeric comparison works on the byte stored in C2. C3 = 1 matches only when the room has a
    /// RankedRoomState, although the stored C3 is 2.
    /// </summary>
    [Theory]
    [InlineData("C0 = 'Defuse'", false, true)]
    [InlineData("C0 = 'defuse'", false, false)]
    [InlineData("C0 = 'Defuse' AND C1 IN ('Zone9', 'Rust')", false, true)]
    [InlineData("C1 IN ('Zone9')", false, false)]
    [InlineData("C2 <= 1", false, true)]
    [InlineData("C2 <= 0", false, false)]
    [InlineData("C3 = 2", false, true)]
    [InlineData("C3 = 1", false, false)]
    [InlineData("C3 = 1", true, true)]
    public void FindRandomAppliesTheLobbyFilterAsTheUdpServerReadsIt(string filter, bool ranked, bool matches)
    {
        var rooms = new RoomManager();
        // C2 is stored as a byte and C3 as an int, so the numeric rows cover both types.
        var room = Create(rooms, "r", state: new() { ["C0"] = "Defuse", ["C1"] = "Rust", ["C2"] = (byte)1, ["C3"] = 2 });
        if (ranked) room.Ranked = new RankedRoomState();
        Assert.Equal(matches, rooms.FindRandom("app", "1", "joiner", "", 0, filter, 0, []) is not null);
    }

    [Fact]
    public void FindRandomPicksTheFullestOpenVisibleRoomOfTheLobbyAndSize()
    {
        // "one" holds 1 seat and "two" holds 2, one of them inactive. closed, hidden and full each
        // hold 3 but are ruled out by IsOpen, IsVisible or a MaxPlayers of 3, and "elsewhere" sits
        // in another lobby.
        var rooms = new RoomManager();
        Seat(Create(rooms, "one", lobby: "lob"), 1, "a");
        var two = Create(rooms, "two", lobby: "lob");
        Seat(two, 1, "b"); Seat(two, 2, "c", inactive: true);
        foreach (var (name, setup) in new (string, Action<GameRoom>)[] { ("closed", r => r.IsOpen = false), ("hidden", r => r.IsVisible = false), ("full", r => r.MaxPlayers = 3) })
        {
            var other = Create(rooms, name, lobby: "lob");
            for (var i = 1; i <= 3; i++) Seat(other, i, name + i);
            setup(other);
        }
        Create(rooms, "elsewhere", lobby: "other");

        // two wins with 2 seats against 1, so its inactive seat counts toward fullness.
        Assert.Equal("two", rooms.FindRandom("app", "1", "joiner", "lob", 0, null, 0, [])?.Name);
        var one = rooms.Rooms.Single(r => r.Name == "one");
        Seat(one, 2, "d"); Seat(one, 3, "e");
        // At 3 seats, one becomes the fullest eligible room.
        Assert.Equal("one", rooms.FindRandom("app", "1", "joiner", "lob", 0, null, 0, [])?.Name);
        one.Players.Remove(3); one.Players.Remove(2);
        // With 4 in the seventh position and the expected user x, two's 2 seats plus the joiner
        // plus x make 4 and fit. With x and y, two would need 5, and one, at 1 + 1 + 2 = 4, is
        // picked.
        Assert.Equal("two", rooms.FindRandom("app", "1", "joiner", "lob", 0, null, 4, ["x"])?.Name);
        Assert.Equal("one", rooms.FindRandom("app", "1", "joiner", "lob", 0, null, 4, ["x", "y"])?.Name);
        // No room was made with 5 in that position, so nothing matches.
        Assert.Null(rooms.FindRandom("app", "1", "joiner", "lob", 0, null, 5, []));
        Assert.Null(rooms.FindRandom("app", "2", "joiner", "lob", 0, null, 0, []));
        // The fifth argument must equal the 0 the rooms were created with.
        Assert.Null(rooms.FindRandom("app", "1", "joiner", "lob", 1, null, 0, []));
    }

    [Fact]
    public void TryCreateKeepsStringKeysAndTheLobbyListAndRefusesAnExistingName()
    {
        var rooms = new RoomManager();
        // Only string keys are kept in Properties. The array under byte 250 becomes
        // PropertiesListedInLobby, and the expected users lose the empty name and the duplicate.
        var room = Create(rooms, "r", state: new() { ["C0"] = "X", [(byte)250] = new[] { "C0" }, [(byte)255] = (byte)9 }, expected: ["e", "", "e"]);
        Assert.Equal(["C0"], room.Properties.Keys);
        Assert.Equal(["C0"], room.PropertiesListedInLobby);
        Assert.Equal(["e"], room.ExpectedUsers);
        Assert.False(rooms.TryCreate("r", "app", "1", "", 0, new(), 0, true, true, true, 0, 0, [], out _));
        // Names are unique only within an app and version, so "r" under version "2" is accepted.
        Assert.True(rooms.TryCreate("r", "app", "2", "", 0, new(), 0, true, true, true, 0, 0, [], out _));
    }

    [Fact]
    public void RemoveIfExpiredWaitsForEmptyRoomTtlAndTheLastInactiveSeat()
    {
        var rooms = new RoomManager();
        var room = Create(rooms, "r", emptyTtl: 60_000);
        Seat(room, 1, "a");
        // An active seat means the room is not empty, so no empty timestamp is set.
        rooms.RemoveIfExpired(room);
        Assert.Null(room.EmptySinceUtc);

        room.Players[1].IsInactive = true;
        room.EmptySinceUtc = DateTime.UtcNow.AddHours(-1);
        // Even an hour past the TTL, a room that still holds an inactive seat stays.
        rooms.RemoveIfExpired(room);
        Assert.True(rooms.TryGet("app", "1", "r", out _));

        room.Players.Clear();
        // 59 s is under the 60 000 ms TTL and the room stays. At 60 s it is removed, so the bound
        // is inclusive.
        room.EmptySinceUtc = DateTime.UtcNow.AddSeconds(-59);
        rooms.RemoveIfExpired(room);
        Assert.True(rooms.TryGet("app", "1", "r", out _));
        room.EmptySinceUtc = DateTime.UtcNow.AddSeconds(-60);
        rooms.RemoveIfExpired(room);
        Assert.False(rooms.TryGet("app", "1", "r", out _));

        // With a TTL of 0, an empty room goes on its first check.
        var instant = Create(rooms, "now");
        rooms.RemoveIfExpired(instant);
        Assert.Empty(rooms.Rooms);
    }

    [Fact]
    public void ActorIdsSkipSeatsInUseAndAreNeverReissued()
    {
        var room = new GameRoom { Name = "r" };
        // A counter keeps ids moving forward: 1 is issued, and with 2 and 3 seated (active or not)
        // the next is 4. After the seats are cleared the counter does not go back, so the next id
        // is 5.
        Assert.Equal(1, room.AllocateActorId());
        Seat(room, 2, "a"); Seat(room, 3, "b", inactive: true);
        Assert.Equal(4, room.AllocateActorId());
        room.Players.Clear();
        Assert.Equal(5, room.AllocateActorId());
    }

    [Fact]
    public void EnsureMasterKeepsAnActiveMasterElseTakesTheLowestActiveActor()
    {
        var room = new GameRoom { Name = "r" };
        // Actor 1 is inactive, so the lowest active actor is 2.
        Seat(room, 4, "a"); Seat(room, 2, "b"); Seat(room, 1, "c", inactive: true);
        SwissServer.EnsureMaster(room);
        Assert.Equal(2, room.MasterClientId);
        // A master set by hand is kept while it stays active.
        room.MasterClientId = 4;
        SwissServer.EnsureMaster(room);
        Assert.Equal(4, room.MasterClientId);
        room.Players[4].IsInactive = true;
        SwissServer.EnsureMaster(room);
        Assert.Equal(2, room.MasterClientId);
        room.Players.Remove(2);
        SwissServer.EnsureMaster(room);
        // With no active seat left, the master becomes 0.
        Assert.Equal(0, room.MasterClientId);
    }
}
