/*
 * Runs the game server's TCP accept loop and owns shared state: live connections, session tokens,
 * rooms, and the ranked and voting coordinators. RunAsync starts the listener and a one-second
 * maintenance loop, then the UDP handshake server on the same port and the sanction bridge that
 * feeds commands into it. It can also write a ready file, and it accepts clients, passing each
 * through per-address admission limits before running its ClientConnection on a separate task.
 * Each maintenance tick expires inactive players past the room TTL, fixes the master, ticks ranked
 * and voting, sends Leave events and drops tokens older than twelve hours. Room state is read and
 * changed under room.SyncRoot, and events are sent only after that lock is released.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SwissRealtimeServer.Protocol;
namespace SwissRealtimeServer.Core;
internal sealed class SwissServer
{
    private readonly TcpListener _listener;
    private readonly IPAddress _bindAddress;
    private readonly int _port;
    /// <summary>
    /// Keyed by a fresh Guid per connection; added on accept and removed in HandleClientAsync's
    /// finally.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ClientConnection> _connections = new();
    /// <summary>
    /// Ordinal comparison, so tokens match case-sensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionToken> _tokens = new(StringComparer.Ordinal);

    // Accepted-socket resource guards for the fallback TCP listener.
    // These bound memory usage from half-open clients without changing gameplay
    // behavior. Limits are environment-tunable for real WAN soak tests.
    private sealed class SwissTcpAdmissionWindow
    {
        /// <summary>
        /// Unix second at which the current fixed 10-second rate window began.
        /// </summary>
        public long StartSecond;
        /// <summary>
        /// Refreshed on every admission attempt and every leave; LeaveTcp's pruning uses it to find
        /// idle addresses.
        /// </summary>
        public long LastSeenSecond;
        /// <summary>
        /// Connections admitted in the current window; cleared when the window rolls over, never
        /// when a connection closes.
        /// </summary>
        public int NewCount;
        /// <summary>
        /// Connections from this address that are still open.
        /// </summary>
        public int Active;
    }

    /// <summary>
    /// One window per remote address string; its fields change only while its own object is locked.
    /// </summary>
    private readonly ConcurrentDictionary<string, SwissTcpAdmissionWindow> _tcpAdmission = new(StringComparer.Ordinal);
    /// <summary>
    /// Admitted connections across all addresses, read with Volatile and changed with Interlocked.
    /// </summary>
    private int _tcpActive;

    private static int EnvInt(string key, int fallback, int min, int max)
    {
        // An unset or non-numeric value returns the fallback unclamped; a parsed value is clamped,
        // so SWISS_TCP_MAX_ACTIVE=5 becomes 32.
        if (!int.TryParse(Environment.GetEnvironmentVariable(key), out var value)) return fallback;
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Limits are re-read from the environment on every call. Checks run in order: global cap,
    /// per-IP active count, then per-IP new connections in a 10-second window. Counters move only
    /// on success, so every true result needs exactly one LeaveTcp. With the default of 80, the
    /// 81st connection from one address inside a window is refused even if earlier ones have
    /// closed.
    /// </summary>
    private bool TryEnterTcp(string ip, out string reason)
    {
        reason = string.Empty;
        var maxActive = EnvInt("SWISS_TCP_MAX_ACTIVE", 512, 32, 10000);
        var maxPerIp = EnvInt("SWISS_TCP_MAX_ACTIVE_PER_IP", 24, 2, 512);
        var maxNewPerWindow = EnvInt("SWISS_TCP_MAX_NEW_PER_IP_10S", 80, 10, 5000);

        if (Volatile.Read(ref _tcpActive) >= maxActive)
        {
            reason = "global-cap";
            return false;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The first attempt from an address creates a window starting now; under contention
        // GetOrAdd may build more than one, but only one is stored and returned.
        var state = _tcpAdmission.GetOrAdd(ip, _ => new SwissTcpAdmissionWindow { StartSecond = now, LastSeenSecond = now });
        lock (state)
        {
            // The window is fixed, not sliding: with StartSecond 100, an attempt at second 110
            // starts a new window and clears NewCount.
            if (now - state.StartSecond >= 10)
            {
                state.StartSecond = now;
                state.NewCount = 0;
            }

            // Refreshed even when the attempt is refused below, so an address that keeps trying is
            // never pruned as idle.
            state.LastSeenSecond = now;
            if (state.Active >= maxPerIp)
            {
                reason = "per-ip-active";
                return false;
            }
            if (state.NewCount >= maxNewPerWindow)
            {
                reason = "per-ip-rate";
                return false;
            }

            state.Active++;
            state.NewCount++;
            Interlocked.Increment(ref _tcpActive);
        }
        return true;
    }

    private void LeaveTcp(string ip)
    {
        // Counters are lowered only while above zero, so an extra LeaveTcp cannot drive them
        // negative.
        if (_tcpAdmission.TryGetValue(ip, out var state))
        {
            lock (state)
            {
                if (state.Active > 0) state.Active--;
                state.LastSeenSecond = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }

        if (Volatile.Read(ref _tcpActive) > 0) Interlocked.Decrement(ref _tcpActive);

        // Pruning runs only once more than 4096 addresses are tracked, removing windows with no
        // open connection that were last seen over 300 seconds ago.
        if (_tcpAdmission.Count > 4096)
        {
            var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 300;
            foreach (var pair in _tcpAdmission)
            {
                var item = pair.Value;
                lock (item)
                {
                    // Checked under the window's lock so Active and LastSeenSecond are read
                    // together.
                    if (item.Active == 0 && item.LastSeenSecond < cutoff)
                        _tcpAdmission.TryRemove(pair.Key, out _);
                }
            }
        }
    }
    public RoomManager Rooms { get; } = new();
    public string AdvertisedAddress { get; }
    public RankedRuntimeOptions RankedOptions { get; }
    public RankedCoordinator Ranked { get; }
    public VotingCoordinator Voting { get; }
    public MongoRankedStore RankedStore { get; }

    /// <summary>
    /// Builds the ranked store and both coordinators, handing them this server; nothing listens
    /// until RunAsync.
    /// </summary>
    public SwissServer(IPAddress bindAddress, int port, string advertisedAddress, RankedRuntimeOptions rankedOptions, MongoRankedOptions mongoOptions)
    {
        _bindAddress = bindAddress;
        _port = port;
        _listener = new TcpListener(bindAddress, port);
        AdvertisedAddress = advertisedAddress;
        RankedOptions = rankedOptions;
        RankedStore = new MongoRankedStore(mongoOptions);
        Ranked = new RankedCoordinator(this, rankedOptions);
        Voting = new VotingCoordinator(this);
    }
    /// <summary>
    /// Read once per process; tracing counts as on for "1" or "true" in any letter case.
    /// </summary>
    private static readonly bool VerboseConnectionTrace =
        string.Equals(Environment.GetEnvironmentVariable("SWISS_TCP_CONNECTION_TRACE"), "1", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Environment.GetEnvironmentVariable("SWISS_TCP_CONNECTION_TRACE"), "true", StringComparison.OrdinalIgnoreCase);

    public async Task RunAsync(CancellationToken token)
    {
        // The listener and maintenance loop start before the UDP server and sanction bridge exist.
        _listener.Start();
        StartMaintenanceLoop(token);

        // The UDP server uses the same port number as TCP; await using disposes it and the bridge
        // when RunAsync returns, after their tasks are awaited below.
        await using var udpServer = new PhotonUdpHandshakeServer(this, _bindAddress, _port);
        var udpTask = Task.Run(() => udpServer.RunAsync(token), CancellationToken.None);
        await using var sanctionBridge = new SwissSanctionBridgeServer(udpServer);
        var sanctionTask = Task.Run(() => sanctionBridge.RunAsync(token), CancellationToken.None);
        var readyFile = Environment.GetEnvironmentVariable("SWISS_READY_FILE") ?? string.Empty;
        // Written once both background tasks have been launched; a missing directory is created
        // first, and TCP and UDP report the same port.
        if (!string.IsNullOrWhiteSpace(readyFile))
        {
            var directory = Path.GetDirectoryName(readyFile) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(readyFile, $"utc={DateTime.UtcNow:O} tcp={_port} udp={_port} advertised={AdvertisedAddress}");
        }

        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                // Any accept failure other than shutdown is dropped and the loop simply accepts
                // again.
                continue;
            }

            client.NoDelay = true;

            var remoteEndpoint = client.Client.RemoteEndPoint;
            // Clients whose endpoint isn't an IP endpoint all share the "unknown" admission
            // bucket.
            var remoteIp = (remoteEndpoint as IPEndPoint)?.Address.ToString() ?? "unknown";
            if (!TryEnterTcp(remoteIp, out _))
            {
                // Refused clients are closed with no reply, and the refusal reason is not used.
                try { client.Close(); } catch { }
                continue;
            }

            // TCP KeepAlive does not close a silent client immediately, but it prevents
            // abandoned sockets from lingering forever when the last application frame
            // has been received. The OS timing is inherited from machine-wide keepalive
            // settings so this remains passive and compatible with the native client.
            try
            {
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }
            catch (Exception)
            {
            }

            var connection = new ClientConnection(Guid.NewGuid(), client, this);
            if (!_connections.TryAdd(connection.Id, connection))
            {
                connection.Dispose();
                continue;
            }

            // Started with CancellationToken.None so the finally always runs and releases the slot
            // TryEnterTcp took.
            _ = Task.Run(async () =>
            {
                try
                {
                    await HandleClientAsync(connection, remoteEndpoint, token).ConfigureAwait(false);
                }
                finally
                {
                    // Releases the admission slot taken by TryEnterTcp once the connection
                    // handler finishes, whatever the outcome.
                    LeaveTcp(remoteIp);
                }
            }, CancellationToken.None);
        }

        // After the loop ends, the listener stops and both background tasks are awaited, with
        // their exceptions absorbed so disposal still happens.
        try { _listener.Stop(); } catch (Exception) { }
        try { await udpTask; } catch (OperationCanceledException) when (token.IsCancellationRequested) { } catch (Exception) { }
        try { await sanctionTask; } catch (OperationCanceledException) when (token.IsCancellationRequested) { } catch (Exception) { }
    }

    private void StartMaintenanceLoop(CancellationToken token)
    {
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                while (await timer.WaitForNextTickAsync(token))
                {
                    // ToArray snapshots the rooms so removals during the pass don't break
                    // enumeration; a failure in one room is absorbed and the others still run.
                    foreach (var room in Rooms.Rooms.ToArray())
                    {
                        try
                        {
                            await ProcessRoomMaintenanceAsync(room, token);
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested)
                        {
                            // Leaves only this pass; the next WaitForNextTickAsync throws on the
                            // cancelled token, which the outer catch absorbs.
                            break;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    CleanupExpiredTokens();
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception)
            {
            }
        }, CancellationToken.None);
    }

    private async Task ProcessRoomMaintenanceAsync(GameRoom room, CancellationToken token)
    {
        List<(int ActorId, List<ClientConnection> Recipients, int MasterActorId)> expiredActors = new();

        lock (room.SyncRoot)
        {
            // Copied to an array because the loop removes entries from the same Players
            // dictionary.
            var inactivePlayers = room.Players.Values.Where(p => p.IsInactive).ToArray();

            foreach (var player in inactivePlayers)
            {
                var age = DateTime.UtcNow - player.LastSeenUtc;
                // A TTL of zero or less expires an inactive player at once; with PlayerTtl 60000,
                // expiry comes once LastSeenUtc is a minute old.
                if (room.PlayerTtl <= 0 || age >= TimeSpan.FromMilliseconds(room.PlayerTtl))
                {
                    room.Players.Remove(player.ActorId);
                    // The departing actor's cached events are dropped.
                    room.EventCache.RemoveAll(e => e.OwnerActorId == player.ActorId);
                    EnsureMaster(room);
                    // Recipients and master are captured right after this removal, so each Leave
                    // event carries the master as it stood at that point.
                    expiredActors.Add((player.ActorId, room.Players.Values.Where(x => !x.IsInactive).Select(x => x.Connection).Distinct().ToList(), room.MasterClientId));
                }
            }

            // Also fixes rooms whose master went inactive but hasn't expired yet.
            EnsureMaster(room);
            Rooms.RemoveIfExpired(room);
        }

        // Ranked and voting ticks run outside the room lock, followed by the Leave broadcasts
        // captured above.
        await Ranked.TickAsync(room, token);
        await Voting.TickAsync(room, token);

        foreach (var expired in expiredActors)
        {
            // Keys 233 and 203 are used as raw numbers; 203 carries the master actor id captured
            // for that removal.
            await BroadcastEventAsync(expired.Recipients, new EventFrame(PhotonEventCode.Leave, expired.ActorId, new Dictionary<byte, object?>
            {
                [233] = false,
                [203] = expired.MasterActorId
            }), token);
        }
    }

    private async Task HandleClientAsync(ClientConnection connection, EndPoint remoteEndpoint, CancellationToken token)
    {
        // Shutdown, connection reset or abort, end of stream and every other exception end the
        // session quietly; the finally always runs.
        try
        {
            await connection.RunAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (IOException ex) when (ex.InnerException is SocketException se && (se.SocketErrorCode == SocketError.ConnectionReset || se.SocketErrorCode == SocketError.ConnectionAborted))
        {
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset || ex.SocketErrorCode == SocketError.ConnectionAborted)
        {
        }
        catch (EndOfStreamException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // Removed from the map before disconnect handling runs, and disposed last, with
            // failures in either step absorbed.
            _connections.TryRemove(connection.Id, out _);

            try
            {
                await connection.HandleDisconnectedAsync();
            }
            catch (Exception)
            {
            }

            try
            {
                connection.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }

    private static async Task BroadcastEventAsync(IEnumerable<ClientConnection> clients, EventFrame eventFrame, CancellationToken token)
    {
        // Sends one client at a time to distinct clients; a failed send is absorbed so the rest
        // still receive it, but cancellation of the token stops the whole broadcast.
        foreach (var client in clients.Distinct().ToArray())
        {
            try
            {
                await client.SendEventAsync(eventFrame, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
            }
        }
    }

    public async Task BroadcastRoomPropertiesAsync(GameRoom room, Dictionary<object, object?> changed, CancellationToken token)
    {
        List<ClientConnection> recipients;
        int masterActorId;
        // Recipients and master id are copied under the lock, and sending happens outside it.
        lock (room.SyncRoot)
        {
            recipients = room.Players.Values.Where(p => !p.IsInactive).Select(p => p.Connection).Distinct().ToList();
            masterActorId = room.MasterClientId;
        }

        // Target 0 here, against the actor's own id in BroadcastPlayerPropertiesAsync, tells room
        // changes from player changes; the event is attributed to the master.
        await BroadcastEventAsync(recipients, new EventFrame(PhotonEventCode.PropertiesChanged, masterActorId, new Dictionary<byte, object?>
        {
            [ParameterCode.TargetActorNr] = 0,
            [ParameterCode.Properties] = changed
        }), token);
    }

    public async Task BroadcastPlayerPropertiesAsync(GameRoom room, int actorId, Dictionary<object, object?> changed, CancellationToken token)
    {
        List<ClientConnection> recipients;
        lock (room.SyncRoot)
        {
            // Every active player receives it, including the one whose properties changed.
            recipients = room.Players.Values.Where(p => !p.IsInactive).Select(p => p.Connection).Distinct().ToList();
        }

        await BroadcastEventAsync(recipients, new EventFrame(PhotonEventCode.PropertiesChanged, actorId, new Dictionary<byte, object?>
        {
            [ParameterCode.TargetActorNr] = actorId,
            [ParameterCode.Properties] = changed
        }), token);
    }

    public string IssueToken(string userId, string applicationId, string appVersion)
    {
        // Two random Guids give 32 bytes, written as 64 uppercase hex characters; the issue time
        // is stored for the 12-hour validity check.
        var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
        _tokens[token] = new SessionToken(userId, applicationId, appVersion, DateTime.UtcNow);
        return token;
    }

    public bool TryResolveToken(string token, out SessionToken session)
    {
        // Exactly 12 hours old still counts as valid, matching the strict > test in
        // CleanupExpiredTokens.
        if (_tokens.TryGetValue(token, out session!) && DateTime.UtcNow - session.IssuedUtc <= TimeSpan.FromHours(12))
        {
            return true;
        }

        // Unknown or expired tokens fail, and an expired entry is removed here rather than waiting
        // for the maintenance loop.
        _tokens.TryRemove(token, out _);
        session = null!;
        return false;
    }

    private void CleanupExpiredTokens()
    {
        // Iterates a snapshot so entries can be removed during the loop.
        foreach (var pair in _tokens.ToArray())
        {
            if (DateTime.UtcNow - pair.Value.IssuedUtc > TimeSpan.FromHours(12))
            {
                _tokens.TryRemove(pair.Key, out _);
            }
        }
    }

    public static void EnsureMaster(GameRoom room)
    {
        // The current master is kept only if it is nonzero, still in the room and active.
        var hasActiveMaster = room.MasterClientId != 0
            && room.Players.TryGetValue(room.MasterClientId, out var currentMaster)
            && !currentMaster.IsInactive;

        if (hasActiveMaster)
        {
            return;
        }

        // Otherwise the lowest active actor id wins, or 0 when none is active: with master 1
        // inactive and actors 4 and 2 active, the master becomes 2.
        room.MasterClientId = room.Players.Values.Where(p => !p.IsInactive).Select(p => p.ActorId).DefaultIfEmpty(0).Min();
    }

    public int PlayersInRooms
    {
        get
        {
            var total = 0;
            foreach (var room in Rooms.Rooms)
            {
                // Each room is locked in turn, so the total is not one snapshot across all rooms.
                lock (room.SyncRoot)
                {
                    total += room.ActivePlayerCount;
                }
            }
            return total;
        }
    }

    public int RoomsCount => Rooms.Rooms.Count;

    /// <summary>
    /// Records a fresh ranked join in the store. The match id stands for the room id too, and the
    /// store writes its default game version.
    /// </summary>
    public async Task BeginRankedProbeSessionAsync(string playerId, RankedModeKind mode, string matchId, string region, string source)
    {
        await RankedStore.MarkUdpJoinedAsync(playerId, mode, matchId, matchId, region, string.Empty);
        LogLine($"[RANKED-JOIN] {source}: {playerId} joined {matchId} ({mode}, {region})");
    }

    public void LogLine(string line) => Console.WriteLine(line);

    private static string GetRoomName(GameRoom room)
    {
        try
        {
            // Falls back to "<unknown>" if reading Name throws.
            return room.Name;
        }
        catch
        {
            return "<unknown>";
        }
    }

    private static string GetTokenPrefix(string token)
    {
        if (string.IsNullOrEmpty(token)) return "<empty>";
        // At most the first 8 characters are returned.
        return token.Length <= 8 ? token : token[..8];
    }

    private static string FormatDictionary<TKey>(IDictionary<TKey, object?>? dictionary) where TKey : notnull
    {
        if (dictionary == null) return "<null>";
        if (dictionary.Count == 0) return "{}";
        // Values go through FormatValue; an exception while formatting becomes an inline error
        // marker instead of propagating.
        try { return "{ " + string.Join(", ", dictionary.Select(pair => $"{pair.Key}={FormatValue(pair.Value)}")) + " }"; }
        catch (Exception ex) { return "<format-error:" + ex.Message + ">"; }
    }

    private static string FormatValue(object? value)
    {
        if (value == null) return "null";
        // Checked before IEnumerable because a string is enumerable; text longer than 200
        // characters is cut and marked with "...".
        if (value is string s) return "\"" + (s.Length > 200 ? s[..200] + "..." : s) + "\"";
        if (value is byte[] bytes)
        {
            var max = Math.Min(bytes.Length, 32);
            // At most 32 bytes are printed in hex: a 40-byte array shows byte[40], 64 hex digits,
            // then "...".
            return $"byte[{bytes.Length}]:{Convert.ToHexString(bytes.AsSpan(0, max))}{(bytes.Length > max ? "..." : "")}";
        }
        if (value is IDictionary<object, object> dict) return FormatDictionary<object>(dict!);
        if (value is System.Collections.IDictionary nonGenericDict)
        {
            var raw = new List<string>();
            foreach (System.Collections.DictionaryEntry entry in nonGenericDict)
                raw.Add($"{entry.Key}={FormatValue(entry.Value)}");
            return "{ " + string.Join(", ", raw) + " }";
        }
        if (value is System.Collections.IEnumerable enumerable && value is not string)
        {
            var list = new List<string>();
            var count = 0;
            foreach (var item in enumerable)
            {
                // The first 20 items are formatted; on reaching a 21st, "..." is added and the
                // loop stops.
                if (count++ >= 20) { list.Add("..."); break; }
                list.Add(FormatValue(item));
            }
            return "[" + string.Join(", ", list) + "]";
        }
        // Anything else is printed with its type name, so the int 5 prints as 5<Int32>.
        return $"{value}<{value.GetType().Name}>";
    }
}

/// <summary>
/// Immutable session data; IssuedUtc drives both 12-hour expiry checks.
/// </summary>
internal sealed record SessionToken(string UserId, string ApplicationId, string AppVersion, DateTime IssuedUtc);
