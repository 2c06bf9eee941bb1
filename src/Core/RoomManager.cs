using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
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
    /// custom properties pass the SQL-style filter. The fullest such room is chosen, so rooms fill
    /// up before new ones are used.
    /// </summary>
    public GameRoom? FindRandom(string applicationId, string appVersion, string userId, string lobbyName, byte lobbyType, string? sqlFilter, byte maxPlayers, string[] expectedUsers)
    {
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
                if (!string.IsNullOrWhiteSpace(sqlFilter) && !LobbyFilter.Matches(sqlFilter, room.Properties)) continue;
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

    /// <summary>
    /// The lobby's SQL-style filter over custom room properties, e.g. "C0 = 'RankedDefuse' AND
    /// (C1 &gt;= 5 OR C2 LIKE 'de_%')". Supports AND, OR, NOT, parentheses, =, ==, &lt;&gt;, !=,
    /// &lt;, &lt;=, &gt;, &gt;=, LIKE with % and _, IS [NOT] NULL, quoted strings, numbers and
    /// TRUE/FALSE. Values compare as numbers when both sides are numeric, otherwise as ordinal
    /// strings; a missing property is NULL and matches no comparison. A filter that does not
    /// parse matches no room.
    /// </summary>
    private sealed class LobbyFilter
    {
        private readonly List<string> _tokens;
        private readonly Dictionary<object, object> _properties;
        private int _position;

        private LobbyFilter(List<string> tokens, Dictionary<object, object> properties)
        {
            _tokens = tokens;
            _properties = properties;
        }

        public static bool Matches(string filter, Dictionary<object, object> properties)
        {
            try
            {
                var parser = new LobbyFilter(Tokenize(filter), properties);
                var result = parser.ParseOr();
                return parser._position == parser._tokens.Count && result;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c is '\'' or '"')
                {
                    // A quote is escaped by doubling it, as in SQL. The token keeps its opening quote.
                    var sb = new StringBuilder().Append('\'');
                    i++;
                    while (true)
                    {
                        if (i >= text.Length) throw new FormatException("unterminated string");
                        if (text[i] == c)
                        {
                            if (i + 1 < text.Length && text[i + 1] == c) { sb.Append(c); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(text[i++]);
                    }
                    tokens.Add(sb.ToString());
                    continue;
                }
                if ("()".Contains(c)) { tokens.Add(c.ToString()); i++; continue; }
                if ("=<>!".Contains(c))
                {
                    var op = i + 1 < text.Length && "=<>".Contains(text[i + 1]) ? text.Substring(i, 2) : c.ToString();
                    tokens.Add(op);
                    i += op.Length;
                    continue;
                }
                var start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && !"()=<>!'\"".Contains(text[i])) i++;
                tokens.Add(text[start..i]);
            }
            return tokens;
        }

        private string? Peek => _position < _tokens.Count ? _tokens[_position] : null;

        private bool Accept(string keyword)
        {
            if (!string.Equals(Peek, keyword, StringComparison.OrdinalIgnoreCase)) return false;
            _position++;
            return true;
        }

        private string Next() => _position < _tokens.Count ? _tokens[_position++] : throw new FormatException("unexpected end");

        private bool ParseOr()
        {
            var result = ParseAnd();
            while (Accept("OR")) result |= ParseAnd();
            return result;
        }

        private bool ParseAnd()
        {
            var result = ParseNot();
            while (Accept("AND")) result &= ParseNot();
            return result;
        }

        private bool ParseNot()
        {
            if (Accept("NOT")) return !ParseNot();
            if (Accept("("))
            {
                var inner = ParseOr();
                if (!Accept(")")) throw new FormatException("missing )");
                return inner;
            }
            return ParseComparison();
        }

        private bool ParseComparison()
        {
            var left = ParseOperand();
            if (Accept("IS"))
            {
                var negate = Accept("NOT");
                if (!Accept("NULL")) throw new FormatException("IS without NULL");
                return (left is null) != negate;
            }
            var notLike = Accept("NOT");
            if (Accept("LIKE"))
            {
                var pattern = ParseOperand();
                if (left is null || pattern is null) return false;
                return Like(Convert.ToString(left, CultureInfo.InvariantCulture) ?? string.Empty, Convert.ToString(pattern, CultureInfo.InvariantCulture) ?? string.Empty) != notLike;
            }
            if (notLike) throw new FormatException("NOT without LIKE");
            var op = Next();
            var right = ParseOperand();
            if (left is null || right is null) return false;
            var order = Compare(left, right);
            return op switch
            {
                "=" or "==" => order == 0,
                "<>" or "!=" => order != 0,
                "<" => order < 0,
                "<=" => order <= 0,
                ">" => order > 0,
                ">=" => order >= 0,
                _ => throw new FormatException("unknown operator " + op)
            };
        }

        private object? ParseOperand()
        {
            var token = Next();
            if (token.StartsWith('\'')) return token[1..];
            if (token is "(" or ")" or "=" or "==" or "<>" or "!=" or "<" or "<=" or ">" or ">=") throw new FormatException("operand expected");
            if (string.Equals(token, "NULL", StringComparison.OrdinalIgnoreCase)) return null;
            if (string.Equals(token, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(token, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
            return _properties.TryGetValue(token, out var value) ? value : null;
        }

        private static int Compare(object left, object right)
        {
            if (TryNumber(left, out var a) && TryNumber(right, out var b)) return a.CompareTo(b);
            return string.CompareOrdinal(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture));
        }

        private static bool TryNumber(object value, out double number)
        {
            number = 0;
            if (value is string) return false;
            try { number = Convert.ToDouble(value, CultureInfo.InvariantCulture); return true; } catch { return false; }
        }

        /// <summary>
        /// % matches any run of characters and _ exactly one; case is ignored as in SQL's LIKE.
        /// </summary>
        private static bool Like(string text, string pattern)
        {
            var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(text, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        }
    }
}
