/*
 * Sends newline-terminated, pipe-separated text commands over short-lived TCP connections to a
 * bridge endpoint whose host, port and optional leading secret come from environment variables,
 * and reads a one-line reply. Every sending path takes a slot from the shared SendSlots semaphore
 * before connecting and releases it in a finally block, so at most BridgeConcurrency connections
 * are open at once across all commands. Each send makes up to three attempts, each with its own
 * three-second budget, and swallows every exception. Fire-and-forget methods go through Queue,
 * awaitable ones through SendTrackedAsync, and the stat-track and sanction lookups parse a value
 * out of an OK| reply.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace SwissRealtimeServer.Core;

internal static class BoltPresenceBridge
{
    /// <summary>
    /// One parsed entry of a STATTRACK_RESOLVE reply; StatTrackResolveAsync only builds it with a
    /// positive definition id, a positive inventory id and a non-negative value.
    /// </summary>
    public readonly record struct StatTrackCandidate(
        int ItemDefinitionId,
        int InventoryItemId,
        int Value);

    /// <summary>
    /// Read once when the class is initialised, so changing the environment variable later does not
    /// resize the semaphore. It must stay above SendSlots, because static initialisers run in
    /// textual order.
    /// </summary>
    private static readonly int BridgeConcurrency = ReadBridgeConcurrency();

    /// <summary>
    /// Initial and maximum counts are equal, so each Release must pair with a completed WaitAsync;
    /// every sender does this in a finally block.
    /// </summary>
    private static readonly SemaphoreSlim SendSlots = new(BridgeConcurrency, BridgeConcurrency);

    /// <summary>
    /// Host, Port and Secret are properties, so the environment is read again on each connection
    /// attempt; only the concurrency limit is fixed at start-up.
    /// </summary>
    private static string Host =>
        Environment.GetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_HOST") ?? "127.0.0.1";

    /// <summary>
    /// Falls back to 2233 when the variable is missing, not an integer, zero or negative.
    /// </summary>
    private static int Port =>
        int.TryParse(Environment.GetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_PORT"), out var p) && p > 0 ? p : 2233;

    /// <summary>
    /// When empty, no secret field is written and the command name becomes the first pipe-separated
    /// field.
    /// </summary>
    private static string Secret =>
        Environment.GetEnvironmentVariable("BOLT_PRESENCE_BRIDGE_SECRET") ?? string.Empty;

    /// <summary>
    /// Parseable values are clamped into 2..128, so 1 becomes 2 and 500 becomes 128; a missing or
    /// unparseable value gives 16.
    /// </summary>
    private static int ReadBridgeConcurrency() =>
        int.TryParse(
            Environment.GetEnvironmentVariable("SWISS_BOLT_BRIDGE_MAX_CONCURRENCY"),
            out var configured)
            ? Math.Clamp(configured, 2, 128)
            : 16;

    /// <summary>
    /// Fire-and-forget: derives the mode label from the room id and a trimmed version string, then
    /// queues a SET line with room, region, app version, mode and version as encoded fields. The
    /// caller gets no result or error.
    /// </summary>
    public static void Set(
        string userId,
        string roomId,
        string region,
        string photonAppVersion,
        string? gameVersion = null)
    {
        var mode = DetectMode(roomId);
        var productGameVersion = NormalizeProductGameVersion(
            gameVersion,
            photonAppVersion);
        Queue("SET", userId, roomId, region, photonAppVersion, mode, productGameVersion);
    }

    /// <summary>
    /// Uses gameVersion unless it is null or whitespace, otherwise photonAppVersion, then trims it
    /// and cuts at the first '_', then 'F', then 'f'. For example '1.4.2_eu' becomes '1.4.2' and '
    /// 0.40F3 ' becomes '0.40'; an empty result returns the fixed default.
    /// </summary>
    private static string NormalizeProductGameVersion(
        string? gameVersion,
        string photonAppVersion)
    {
        var value = string.IsNullOrWhiteSpace(gameVersion)
            ? photonAppVersion ?? string.Empty
            : gameVersion;

        value = value.Trim();
        if (value.Length == 0) return "0.33.0";
        var underscore = value.IndexOf('_');
        // Each cut happens only when the separator is found after index 0, so '_x' is returned
        // unchanged rather than becoming empty.
        if (underscore > 0) value = value[..underscore];
        var uppercaseF = value.IndexOf('F');
        if (uppercaseF > 0) value = value[..uppercaseF];
        var lowercaseF = value.IndexOf('f');
        if (lowercaseF > 0) value = value[..lowercaseF];
        return value.Length == 0 ? "0.33.0" : value;
    }

    /// <summary>
    /// Queues a CLEAR line carrying only the user and room fields.
    /// </summary>
    public static void Clear(string userId, string roomId)
        => Queue("CLEAR", userId, roomId);

    /// <summary>
    /// A negative value is sent as 0, and all numbers use the invariant culture so their text does
    /// not depend on the thread's culture.
    /// </summary>
    public static void StatTrack(
        string userId,
        int itemDefinitionId,
        int inventoryItemId,
        int absoluteValue)
        => Queue(
            "STATTRACK",
            userId,
            itemDefinitionId.ToString(CultureInfo.InvariantCulture),
            inventoryItemId.ToString(CultureInfo.InvariantCulture),
            Math.Max(0, absoluteValue).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Returns the value from an OK|n reply, or null both for a MISS| reply and after three failed
    /// attempts.
    /// </summary>
    public static async Task<int?> StatTrackGetAsync(
        string userId,
        int itemDefinitionId,
        int inventoryItemId)
    {
        return await SendStatTrackValueCommandAsync(
            "STATTRACK_GET",
            userId,
            itemDefinitionId,
            inventoryItemId,
            null);
    }

    /// <summary>
    /// Same exchange as StatTrackGetAsync with the clamped value appended as a last field; the
    /// returned number is what the bridge reports, clamped at zero.
    /// </summary>
    public static async Task<int?> StatTrackSetAsync(
        string userId,
        int itemDefinitionId,
        int inventoryItemId,
        int absoluteValue)
    {
        return await SendStatTrackValueCommandAsync(
            "STATTRACK_SET",
            userId,
            itemDefinitionId,
            inventoryItemId,
            Math.Max(0, absoluteValue));
    }

    /// <summary>
    /// Asks the bridge which items match the selected definition ids and parses the reply into
    /// candidates. Every failure path ends in an empty array rather than an exception.
    /// </summary>
    public static async Task<StatTrackCandidate[]> StatTrackResolveAsync(
        string userId,
        IEnumerable<int> selectedDefinitionIds)
    {
        // The slot is held across all retries and delays, so one slow bridge call can occupy it
        // for three timeouts plus 300 ms of backoff.
        await SendSlots.WaitAsync();
        try
        {
            // Ids are filtered to positive values, deduplicated and sorted, so {7, 3, -1, 7}
            // becomes '3,7'. An empty or all-invalid selection sends an empty CSV field.
            string csv = string.Join(
                ",",
                selectedDefinitionIds
                    .Where(static x => x > 0)
                    .Distinct()
                    .OrderBy(static x => x));

            // Failed attempt n waits 100·n ms before the next one, so the delays are 100 then 200
            // ms, and the third failure falls straight through to the empty result.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using var client = new TcpClient { NoDelay = true };
                    // One token bounds connect, write, flush and the reply read together, so a
                    // slow connect leaves less time for the response.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await client.ConnectAsync(Host, Port, timeout.Token);
                    var parts = new List<string>();
                    if (!string.IsNullOrEmpty(Secret)) parts.Add(Secret);
                    parts.Add("STATTRACK_RESOLVE");
                    // User fields are Base64, whose alphabet has no '|' or newline, so the
                    // separators and terminating newline stay unambiguous. The secret and command
                    // name are written raw.
                    parts.Add(Enc(userId));
                    parts.Add(Enc(csv));
                    var line = string.Join("|", parts) + "\n";
                    var bytes = Encoding.UTF8.GetBytes(line);
                    var stream = client.GetStream();
                    await stream.WriteAsync(bytes, timeout.Token);
                    await stream.FlushAsync(timeout.Token);
                    // leaveOpen keeps the network stream usable when the reader is disposed; the
                    // client's own using statement closes the connection.
                    using var reader = new StreamReader(
                        stream,
                        Encoding.UTF8,
                        detectEncodingFromByteOrderMarks: false,
                        bufferSize: 2048,
                        leaveOpen: true);
                    string? ack = await reader.ReadLineAsync(timeout.Token);
                    // A bare OK means no matches; after this come an OK| payload, a MISS| reply,
                    // and anything else, which throws.
                    if (string.Equals(ack, "OK", StringComparison.Ordinal))
                        return Array.Empty<StatTrackCandidate>();
                    if (!string.IsNullOrWhiteSpace(ack)
                        && ack.StartsWith("OK|", StringComparison.Ordinal))
                    {
                        var result = new List<StatTrackCandidate>();
                        // The payload after 'OK|' holds ';'-separated 'definition,inventory,value'
                        // triples. Malformed triples, non-positive ids and negative values are
                        // skipped silently, so 'OK|12,345,7;0,1,2;9,9' yields only (12, 345, 7).
                        foreach (var token in ack[3..].Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            var f = token.Split(',');
                            if (f.Length == 3
                                && int.TryParse(
                                    f[0],
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture,
                                    out var definitionId)
                                && definitionId > 0
                                && int.TryParse(
                                    f[1],
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture,
                                    out var inventoryItemId)
                                && inventoryItemId > 0
                                && int.TryParse(
                                    f[2],
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture,
                                    out var value)
                                && value >= 0)
                            {
                                result.Add(new StatTrackCandidate(
                                    definitionId,
                                    inventoryItemId,
                                    value));
                            }
                        }
                        return result.ToArray();
                    }
                    if (!string.IsNullOrWhiteSpace(ack)
                        && ack.StartsWith("MISS|", StringComparison.Ordinal))
                    {
                        return Array.Empty<StatTrackCandidate>();
                    }
                    // A null (connection closed before a full line) or any other reply becomes an
                    // exception, so the catch below retries it.
                    throw new IOException($"bridge ACK invalid: '{(ack ?? "<null>")}'");
                }
                catch (Exception)
                {
                    // All exceptions, including timeouts and socket errors, stop here and never
                    // reach the caller.
                    if (attempt < 3) await Task.Delay(100 * attempt);
                }
            }
            return Array.Empty<StatTrackCandidate>();
        }
        finally
        {
            // Runs even if enumerating selectedDefinitionIds throws, because the wait completed
            // before the try began.
            _ = SendSlots.Release();
        }
    }

    /// <summary>
    /// Shared by the get and set calls: sends command, user, definition id, inventory id and the
    /// value when one is given. OK|n returns n clamped at zero, MISS| returns null, and anything
    /// else is retried.
    /// </summary>
    private static async Task<int?> SendStatTrackValueCommandAsync(
        string command,
        string userId,
        int itemDefinitionId,
        int inventoryItemId,
        int? absoluteValue)
    {
        await SendSlots.WaitAsync();
        try
        {
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using var client = new TcpClient { NoDelay = true };
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await client.ConnectAsync(Host, Port, timeout.Token);
                    var parts = new List<string>();
                    if (!string.IsNullOrEmpty(Secret)) parts.Add(Secret);
                    parts.Add(command);
                    parts.Add(Enc(userId));
                    parts.Add(Enc(itemDefinitionId.ToString(CultureInfo.InvariantCulture)));
                    parts.Add(Enc(inventoryItemId.ToString(CultureInfo.InvariantCulture)));
                    // A null value leaves the field out rather than sending it empty; that is the
                    // only wire difference between STATTRACK_GET and STATTRACK_SET.
                    if (absoluteValue.HasValue)
                        parts.Add(Enc(absoluteValue.Value.ToString(CultureInfo.InvariantCulture)));
                    var line = string.Join("|", parts) + "\n";
                    var bytes = Encoding.UTF8.GetBytes(line);
                    var stream = client.GetStream();
                    await stream.WriteAsync(bytes, timeout.Token);
                    await stream.FlushAsync(timeout.Token);
                    using var reader = new StreamReader(
                        stream,
                        Encoding.UTF8,
                        detectEncodingFromByteOrderMarks: false,
                        bufferSize: 1024,
                        leaveOpen: true);
                    string? ack = await reader.ReadLineAsync(timeout.Token);
                    // 'OK|-5' returns 0, while 'OK|abc' and a bare 'OK' fall through to the throw
                    // and are retried.
                    if (!string.IsNullOrWhiteSpace(ack)
                        && ack.StartsWith("OK|", StringComparison.Ordinal)
                        && int.TryParse(
                            ack.AsSpan(3),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var value))
                    {
                        return Math.Max(0, value);
                    }
                    if (!string.IsNullOrWhiteSpace(ack)
                        && ack.StartsWith("MISS|", StringComparison.Ordinal))
                    {
                        return null;
                    }
                    throw new IOException($"bridge ACK invalid: '{(ack ?? "<null>")}'");
                }
                catch (Exception)
                {
                    if (attempt < 3) await Task.Delay(100 * attempt);
                }
            }
            // Reached only after three failures, so the caller cannot tell this null from a MISS|
            // reply.
            return null;
        }
        finally
        {
            _ = SendSlots.Release();
        }
    }

    public static void XpSync(string userId)
        => Queue("XP_SYNC", userId);

    /// <summary>
    /// Sends the same line as XpSync but can be awaited; SendTrackedAsync drops the success flag.
    /// </summary>
    public static Task XpSyncAsync(string userId)
        => SendTrackedAsync("XP_SYNC", userId);

    /// <summary>
    /// Counts are clamped at zero, booleans are sent as lowercase 'true'/'false', and a null source
    /// becomes an empty field. BattlePassMatchAsync builds the identical line but can be awaited.
    /// </summary>
    public static void BattlePassMatch(
        string userId,
        string matchId,
        int kills,
        int headshots,
        bool completed,
        bool won,
        string source)
        => Queue(
            "BP_MATCH",
            userId,
            matchId,
            Math.Max(0, kills).ToString(CultureInfo.InvariantCulture),
            Math.Max(0, headshots).ToString(CultureInfo.InvariantCulture),
            completed ? "true" : "false",
            won ? "true" : "false",
            source ?? string.Empty);

    public static Task BattlePassMatchAsync(
        string userId,
        string matchId,
        int kills,
        int headshots,
        bool completed,
        bool won,
        string source)
        => SendTrackedAsync(
            "BP_MATCH",
            userId,
            matchId,
            Math.Max(0, kills).ToString(CultureInfo.InvariantCulture),
            Math.Max(0, headshots).ToString(CultureInfo.InvariantCulture),
            completed ? "true" : "false",
            won ? "true" : "false",
            source ?? string.Empty);

    /// <summary>
    /// The 'R' format gives round-trip text the bridge can parse back to the same double, for
    /// example 0.1 as '0.1' and 1e20 as '1E+20'.
    /// </summary>
    public static void Currency(
        string userId,
        int currencyId,
        double oldValue,
        double newValue)
        => Queue(
            "CURRENCY",
            userId,
            currencyId.ToString(CultureInfo.InvariantCulture),
            oldValue.ToString("R", CultureInfo.InvariantCulture),
            newValue.ToString("R", CultureInfo.InvariantCulture));

    public static Task CurrencyAsync(
        string userId,
        int currencyId,
        double oldValue,
        double newValue)
        => SendTrackedAsync(
            "CURRENCY",
            userId,
            currencyId.ToString(CultureInfo.InvariantCulture),
            oldValue.ToString("R", CultureInfo.InvariantCulture),
            newValue.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// A negative item id is sent as 0.
    /// </summary>
    public static Task PostMatchItemAsync(
        string userId,
        string matchId,
        int itemDefinitionId)
        => SendTrackedAsync(
            "POSTMATCH_ITEM",
            userId,
            matchId,
            Math.Max(0, itemDefinitionId).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Ban code is raised to at least 1 and until to at least 0, and a null reason or source gets a
    /// fixed default. Success only needs a reply starting with OK; SanctionConfirmedAsync is the
    /// variant that reads the number.
    /// </summary>
    public static Task SanctionAsync(
        string userId,
        int banCode,
        long until,
        string reason,
        string source)
        => SendTrackedAsync(
            "SANCTION",
            userId,
            Math.Max(1, banCode).ToString(CultureInfo.InvariantCulture),
            Math.Max(0, until).ToString(CultureInfo.InvariantCulture),
            reason ?? "Anti-cheat violation",
            source ?? "swiss-anticheat");

    /// <summary>
    /// True only when SendSanctionAsync returns a positive number: 'OK|3' and a bare 'OK' give
    /// true, while 'OK|0', a negative number or three failed attempts give false.
    /// </summary>
    public static async Task<bool> SanctionConfirmedAsync(
        string userId,
        int banCode,
        long until,
        string reason,
        string source)
    {
        return await SendSanctionAsync(userId, banCode, until, reason, source) > 0;
    }

    /// <summary>
    /// Builds the same SANCTION line as SanctionAsync but parses the reply. OK|n yields n clamped
    /// at zero and a bare OK yields 1; anything else, including 'OK|x' with non-numeric x, throws
    /// and is retried.
    /// </summary>
    private static async Task<int> SendSanctionAsync(
        string userId,
        int banCode,
        long until,
        string reason,
        string source)
    {
        await SendSlots.WaitAsync();
        try
        {
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using var client = new System.Net.Sockets.TcpClient { NoDelay = true };
                    using var timeout = new CancellationTokenSource(
                        TimeSpan.FromSeconds(3));
                    await client.ConnectAsync(Host, Port, timeout.Token);
                    var parts = new List<string>();
                    if (!string.IsNullOrEmpty(Secret)) parts.Add(Secret);
                    parts.Add("SANCTION");
                    parts.Add(Enc(userId));
                    parts.Add(Enc(Math.Max(1, banCode).ToString(
                        CultureInfo.InvariantCulture)));
                    parts.Add(Enc(Math.Max(0, until).ToString(
                        CultureInfo.InvariantCulture)));
                    parts.Add(Enc(reason ?? "Anti-cheat violation"));
                    parts.Add(Enc(source ?? "swiss-anticheat"));
                    var line = string.Join("|", parts) + "\n";
                    var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                    var stream = client.GetStream();
                    await stream.WriteAsync(bytes, timeout.Token);
                    await stream.FlushAsync(timeout.Token);
                    using var reader = new StreamReader(
                        stream,
                        Encoding.UTF8,
                        detectEncodingFromByteOrderMarks: false,
                        bufferSize: 1024,
                        leaveOpen: true);
                    string? ack = await reader.ReadLineAsync(timeout.Token);
                    if (!string.IsNullOrEmpty(ack)
                        && ack.StartsWith("OK|", StringComparison.Ordinal)
                        && int.TryParse(
                            ack.AsSpan(3),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var value))
                    {
                        return Math.Max(0, value);
                    }
                    if (string.Equals(ack, "OK", StringComparison.Ordinal)) return 1;
                    throw new IOException($"bridge ACK invalid: '{(ack ?? "<null>")}'");
                }
                catch (Exception)
                {
                    if (attempt < 3) await Task.Delay(100 * attempt);
                }
            }
            // 0 after three failures, the same value an 'OK|0' reply produces.
            return 0;
        }
        finally
        {
            _ = SendSlots.Release();
        }
    }

    /// <summary>
    /// The returned task is discarded, so Queue returns before connecting and any outcome,
    /// including false after all retries, is lost. The send still competes for SendSlots with
    /// awaited calls.
    /// </summary>
    private static void Queue(
        string command,
        string userId,
        params string[] values)
    {
        _ = SendAsync(command, userId, values);
    }

    /// <summary>
    /// Awaits the send but drops its bool result, so callers learn only that the attempts finished,
    /// not whether one succeeded.
    /// </summary>
    private static async Task SendTrackedAsync(
        string command,
        string userId,
        params string[] values)
    {
        await SendAsync(command, userId, values);
    }

    /// <summary>
    /// Invia la comando applicando un limite globale superiore alle connessioni simultanee.
    /// </summary>
    private static async Task<bool> SendAsync(
        string command,
        string userId,
        params string[] values)
    {
        await SendSlots.WaitAsync();
        try
        {
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using var client = new TcpClient { NoDelay = true };
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await client.ConnectAsync(Host, Port, timeout.Token);
                    var parts = new List<string>();
                    if (!string.IsNullOrEmpty(Secret)) parts.Add(Secret);
                    parts.Add(command);
                    parts.Add(Enc(userId));
                    // A null values array adds no extra fields. Each value is Base64-encoded, so
                    // an empty string becomes an empty field between pipes.
                    parts.AddRange((values ?? Array.Empty<string>()).Select(Enc));
                    var line = string.Join("|", parts) + "\n";
                    var bytes = Encoding.UTF8.GetBytes(line);
                    var stream = client.GetStream();
                    await stream.WriteAsync(bytes, timeout.Token);
                    await stream.FlushAsync(timeout.Token);
                    using var reader = new StreamReader(
                        stream,
                        Encoding.UTF8,
                        detectEncodingFromByteOrderMarks: false,
                        bufferSize: 1024,
                        leaveOpen: true);
                    string? acknowledgement = await reader.ReadLineAsync(timeout.Token);
                    // Any reply starting with OK counts as success, including 'OK|...' payloads;
                    // an empty line or null (connection closed) throws and is retried.
                    if (!string.IsNullOrEmpty(acknowledgement)
                        && acknowledgement.StartsWith("OK", StringComparison.Ordinal))
                    {
                        return true;
                    }

                    throw new IOException($"bridge ACK invalid: '{acknowledgement ?? "<null>"}'");
                }
                catch (Exception)
                {
                    if (attempt < 3) await Task.Delay(100 * attempt);
                }
            }
            return false;
        }
        finally
        {
            _ = SendSlots.Release();
        }
    }

    /// <summary>
    /// Null becomes an empty field. Base64 keeps pipes and newlines inside a value from ending the
    /// field or the line.
    /// </summary>
    private static string Enc(string value) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));

    /// <summary>
    /// Checks substrings of the lower-cased room id in a fixed order, and the first hit wins.
    /// 'Ranked2v2_Defuse' gives Ranked2v2, 'ranked_defuse' gives RankedDefuse, 'defuse_1' gives
    /// Defuse, and 'tdm_assault' gives Deathmatch because that check comes before Assault.
    /// </summary>
    private static string DetectMode(string room)
    {
        string r = (room ?? string.Empty).ToLowerInvariant();
        if (r.Contains("ranked2v2")) return "Ranked2v2";
        if (r.Contains("rankedduel") || r.Contains("ranked_duel")) return "RankedDuel";
        if (r.Contains("ranked") && r.Contains("defuse")) return "RankedDefuse";
        if (r.Contains("armsrace") || r.Contains("arm_race") || r.Contains("gun_game")) return "ArmsRace";
        if (r.Contains("deathmatch") || r.Contains("teamdeathmatch") || r.Contains("tdm")) return "Deathmatch";
        if (r.Contains("assault")) return "Assault";
        if (r.Contains("defuse")) return "Defuse";
        return "Unknown";
    }
}
