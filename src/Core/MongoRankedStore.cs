/*
 * Sets up the Mongo-backed ranked store. The constructor retries a ping until the server answers,
 * binds collections across up to three databases, creates indexes, loads ban durations and
 * per-mode rules from a game settings document, and runs two recovery passes synchronously. If any
 * of that throws, every collection field and the skin authority are reset to null, so Enabled
 * reports false while GetRules still answers from built-in defaults. The anti-cheat policy is read
 * lazily from server_config and cached under a lock for 2 to 300 seconds. Settings are parsed
 * field by field, and each missing or malformed value falls back to the defaults.
 */
using System.Text.Json;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{
    /// <summary>
    /// Guards _antiCheatPolicy and _antiCheatPolicyExpiresUtc together, so a refreshed policy and
    /// its new expiry are always published as a pair.
    /// </summary>
    private readonly object _antiCheatPolicyLock = new();
    /// <summary>
    /// Seeded with defaults for the three modes before any database work, so GetRules has real
    /// entries even when Mongo is off; LoadModeRules replaces entries.
    /// </summary>
    private readonly Dictionary<RankedModeKind, RankedModeRules> _rules = new();

    /// <summary>
    /// Nullable because the store can run without Mongo; all of these are assigned and cleared
    /// together in the constructor.
    /// </summary>
    private readonly IMongoCollection<BsonDocument>? _stats;
    private readonly IMongoCollection<BsonDocument>? _matches;
    private readonly IMongoCollection<BsonDocument>? _ledger;
    private readonly IMongoCollection<BsonDocument>? _game;
    private readonly IMongoCollection<BsonDocument>? _players;
    private readonly IMongoCollection<BsonDocument>? _avatars;
    private readonly IMongoCollection<BsonDocument>? _profilePlayers;
    private readonly IMongoCollection<BsonDocument>? _profileAvatars;
    private readonly IMongoCollection<BsonDocument>? _profileDefaultAvatars;
    private readonly IMongoCollection<BsonDocument>? _generalStats;
    private readonly IMongoCollection<BsonDocument>? _progressionMarkers;
    private readonly IMongoCollection<BsonDocument>? _progressionSettings;
    private readonly IMongoCollection<BsonDocument>? _inventory;
    private readonly IMongoCollection<BsonDocument>? _serverConfig;
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes; the value is new for each process.
    /// </summary>
    private readonly string _serverInstanceId = Guid.NewGuid().ToString("N");
    private readonly SkinOwnershipAuthority? _skinOwnership;

    /// <summary>
    /// Seconds; kept until LoadRulesFromGameSettings finds a non-empty list of positive integers.
    /// </summary>
    private int[] _banDurations = new[] { 900, 3600, 43200, 86400 };
    private SwissAntiCheatPolicy _antiCheatPolicy = SwissAntiCheatPolicy.Default;
    /// <summary>
    /// MinValue makes the first GetAntiCheatPolicy call always read the database.
    /// </summary>
    private DateTime _antiCheatPolicyExpiresUtc = DateTime.MinValue;

    public MongoRankedStore(MongoRankedOptions options)
    {
        _rules[RankedModeKind.Ranked5v5] = RankedModeRules.Defaults(RankedModeKind.Ranked5v5);
        _rules[RankedModeKind.Ranked2v2] = RankedModeRules.Defaults(RankedModeKind.Ranked2v2);
        _rules[RankedModeKind.RankedDuel] = RankedModeRules.Defaults(RankedModeKind.RankedDuel);

        // Returning here leaves every collection null and Enabled false, with only the default
        // rules and ban durations.
        if (!options.Enabled)
            return;

        if (string.IsNullOrWhiteSpace(options.ConnectionString))
            return;

        try
        {
            MongoClient? client = null;
            IMongoDatabase? readinessDatabase = null;
            Exception? lastError = null;
            // Each failed attempt also sleeps 1 s, so if Mongo never answers the constructor
            // blocks for at least 30 seconds before giving up.
            for (var attempt = 1; attempt <= 30; attempt++)
            {
                try
                {
                    var settings = MongoClientSettings.FromConnectionString(options.ConnectionString);
                    settings.ServerSelectionTimeout = TimeSpan.FromSeconds(2);
                    settings.ConnectTimeout = TimeSpan.FromSeconds(2);
                    settings.SocketTimeout = TimeSpan.FromSeconds(5);
                    client = new MongoClient(settings);
                    readinessDatabase = client.GetDatabase(options.Database);
                    // Constructing MongoClient does not connect, so without this ping the first
                    // attempt would always look successful.
                    readinessDatabase.RunCommand<BsonDocument>(new BsonDocument("ping", 1));
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // Clearing these makes the check after the loop fail when the last attempt
                    // threw.
                    client = null;
                    readinessDatabase = null;
                    Thread.Sleep(1000);
                }
            }

            // The outer catch turns this into a disabled store rather than a failed construction.
            if (client is null || readinessDatabase is null)
                throw new InvalidOperationException($"Mongo did not become ready after 30 attempts: {lastError?.Message}", lastError);

            var database = readinessDatabase;
            // With neither SettingsDatabase nor PlayerDatabase set, settings and players both
            // resolve to options.Database, so all three handles point at the same database.
            var settingsDatabase = client.GetDatabase(string.IsNullOrWhiteSpace(options.SettingsDatabase) ? options.Database : options.SettingsDatabase);
            var playerDatabase = client.GetDatabase(string.IsNullOrWhiteSpace(options.PlayerDatabase) ? settingsDatabase.DatabaseNamespace.DatabaseName : options.PlayerDatabase);

            _stats = database.GetCollection<BsonDocument>(options.ProfilesCollection);
            _matches = database.GetCollection<BsonDocument>(options.MatchesCollection);
            _ledger = database.GetCollection<BsonDocument>(options.LedgerCollection);
            _game = settingsDatabase.GetCollection<BsonDocument>(options.GameCollection);
            _players = playerDatabase.GetCollection<BsonDocument>(options.PlayerCollection);
            // Both _avatars and _profileAvatars use the name "avatars"; they are different
            // collections only when the player database resolves to a different database than the
            // main one.
            _avatars = playerDatabase.GetCollection<BsonDocument>("avatars");
            _profilePlayers = database.GetCollection<BsonDocument>("players");
            _profileAvatars = database.GetCollection<BsonDocument>("avatars");
            _profileDefaultAvatars = database.GetCollection<BsonDocument>("default_avatars");
            _generalStats = database.GetCollection<BsonDocument>("stats");
            _progressionMarkers = database.GetCollection<BsonDocument>("match_progression");
            _progressionSettings = database.GetCollection<BsonDocument>("progression_settings");
            _inventory = database.GetCollection<BsonDocument>("player_inventory");
            _serverConfig = database.GetCollection<BsonDocument>("server_config");
            _skinOwnership = new SkinOwnershipAuthority(database);
            // Indexes, then rules, then the two recovery passes, all run synchronously; an
            // exception from any of them disables the store through the catch below.
            EnsureIndexes();
            LoadRulesFromGameSettings();
            RecoverInterruptedFinalizationsAsync().GetAwaiter().GetResult();
            RecoverOrphanedMatchesAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Only the collections and authority are reset; _rules and _banDurations keep whatever
            // LoadRulesFromGameSettings loaded before the failure.
            Console.WriteLine($"[RANKED-STORE] Mongo ranked store disabled: {ex.Message}");
            _stats = null;
            _matches = null;
            _ledger = null;
            _game = null;
            _players = null;
            _avatars = null;
            _profilePlayers = null;
            _profileAvatars = null;
            _profileDefaultAvatars = null;
            _generalStats = null;
            _progressionMarkers = null;
            _progressionSettings = null;
            _inventory = null;
            _serverConfig = null;
            _skinOwnership = null;
        }
    }

    /// <summary>
    /// A disabled store or a blank id gives a completed null result without calling the authority.
    /// </summary>
    public Task<SkinOwnershipSnapshot?> GetSkinOwnershipSnapshotAsync(string playerId, bool forceRefresh = false, CancellationToken token = default)
    {
        if (_skinOwnership is null || string.IsNullOrWhiteSpace(playerId))
            return Task.FromResult<SkinOwnershipSnapshot?>(null);

        return _skinOwnership.GetSnapshotAsync(playerId, forceRefresh, token);
    }

    public void InvalidateSkinOwnershipSnapshot(string playerId) => _skinOwnership?.Invalidate(playerId);

    /// <summary>
    /// Checking two collections is enough because the constructor sets and clears all of them
    /// together.
    /// </summary>
    public bool Enabled => _stats is not null && _matches is not null;

    /// <summary>
    /// The array is replaced wholesale, never edited in place, when settings are loaded.
    /// </summary>
    public IReadOnlyList<int> BanDurations => _banDurations;
    public string ServerInstanceId => _serverInstanceId;
    /// <summary>
    /// Re-reads the environment on every access, so a change is seen without rebuilding the store.
    /// </summary>
    public bool AllowUnreservedRankedRooms => ParseEnvBool("RANKED_ALLOW_UNRESERVED_ROOMS");

    public SwissAntiCheatPolicy GetAntiCheatPolicy()
    {
        lock (_antiCheatPolicyLock)
        {
            // Cache hit: the stored policy is returned with no database call.
            if (DateTime.UtcNow < _antiCheatPolicyExpiresUtc)
                return _antiCheatPolicy;

            // The last policy held is passed to FromMongo as its fallback.
            var fallback = _antiCheatPolicy;
            if (_serverConfig is not null)
            {
                try
                {
                    // A missing document or a failed read keeps the previous policy, and the
                    // expiry below still advances, so the next read is not tried until that expiry
                    // passes.
                    var doc = _serverConfig.Find(Builders<BsonDocument>.Filter.Eq("_id", "anti_cheat")).FirstOrDefault();
                    if (doc is not null)
                        _antiCheatPolicy = SwissAntiCheatPolicy.FromMongo(doc, fallback);
                }
                catch (Exception)
                {
                }
            }

            // CacheSeconds is clamped: 0 gives a 2 s cache, 600 gives 300 s.
            _antiCheatPolicyExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Clamp(_antiCheatPolicy.CacheSeconds, 2, 300));
            return _antiCheatPolicy;
        }
    }

    /// <summary>
    /// A mode missing from the dictionary gets a fresh default object on each call.
    /// </summary>
    public RankedModeRules GetRules(RankedModeKind mode) => _rules.TryGetValue(mode, out var rules) ? rules : RankedModeRules.Defaults(mode);

    private void EnsureIndexes()
    {
        // The ledger is outside this check, so its index calls below use null-conditional access.
        if (!Enabled)
            return;

        // Unique playerId means each player has at most one stats document; a second insert for
        // the same player fails.
        _stats!.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Ascending("playerId"),
            new CreateIndexOptions { Unique = true, Name = "ux_playerId" }));

        _matches!.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Ascending("matchId"),
            new CreateIndexOptions { Unique = true, Name = "ux_matchId" }));

        _matches.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Descending("startedAt"),
            new CreateIndexOptions { Name = "ix_startedAt" }));

        // Serves lookups by status and instance, ordered by most recent heartbeat first.
        _matches.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Ascending("status").Ascending("serverInstanceId").Descending("lastHeartbeatAt"),
            new CreateIndexOptions { Name = "ix_status_instance_heartbeat" }));

        _matches.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Ascending("players.playerId").Descending("finishedAt"),
            new CreateIndexOptions { Name = "ix_player_finished" }));

        _matches.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Ascending("roster.playerId").Descending("createdAt"),
            new CreateIndexOptions { Name = "ix_roster_created" }));

        _matches.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Ascending("status").Ascending("version"),
            new CreateIndexOptions { Name = "ix_status_version" }));

        // Unique key means a ledger entry can be inserted at most once for a given key; a repeat
        // insert fails.
        _ledger?.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Ascending("key"),
            new CreateIndexOptions { Unique = true, Name = "ux_key" }));

        _ledger?.Indexes.CreateOne(new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Ascending("matchId").Ascending("kind").Ascending("playerId"),
            new CreateIndexOptions { Name = "ix_match_kind_player" }));
    }

    private void LoadRulesFromGameSettings()
    {
        if (_game is null)
            return;

        try
        {
            // The first choice is the document matching this gameUid and minVersion "0.33.0";
            // failing that, a document with _id 330, then whatever document Find returns first.
            var filter = Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Eq("gameUid", "e0eb8b95-72b3-4821-9dce-31bbb632da7c"),
                Builders<BsonDocument>.Filter.Eq("minVersion", "0.33.0"));
            var settingsDoc = _game.Find(filter).FirstOrDefault();
            if (settingsDoc is null)
                settingsDoc = _game.Find(Builders<BsonDocument>.Filter.Eq("_id", 330)).FirstOrDefault()
                    ?? _game.Find(Builders<BsonDocument>.Filter.Empty).FirstOrDefault();

            // Without an androidSettings subdocument, all rules and ban durations stay at their
            // current values.
            if (settingsDoc?.TryGetValue("androidSettings", out var androidSettingsValue) != true
                || androidSettingsValue is not BsonDocument settings)
                return;

            if (settings.TryGetValue("ranked_client_matchmaking_config", out var rankedConfig) && rankedConfig.IsString)
            {
                // The config is JSON stored as a string; a parse error jumps to the catch and also
                // skips all three LoadModeRules calls below.
                using var json = JsonDocument.Parse(rankedConfig.AsString);
                var root = json.RootElement;
                if (root.TryGetProperty("BanDurations", out var durations) && durations.ValueKind == JsonValueKind.Array)
                {
                    // For example [900, "x", 0, 3600] yields [900, 3600]; a list with no positive
                    // integers leaves the previous durations.
                    var loaded = durations.EnumerateArray()
                        .Where(x => x.TryGetInt32(out _))
                        .Select(x => x.GetInt32())
                        .Where(x => x > 0)
                        .ToArray();
                    if (loaded.Length > 0)
                        _banDurations = loaded;
                }
            }

            // One catch covers all three calls, so bad JSON for 2v2 keeps the new 5v5 rules but
            // skips the duel rules.
            LoadModeRules(settings, RankedModeKind.Ranked5v5, "ranked_profile_settings_season-1");
            LoadModeRules(settings, RankedModeKind.Ranked2v2, "ranked_2v2_profile_settings_season-1");
            LoadModeRules(settings, RankedModeKind.RankedDuel, "ranked_duel_profile_settings_season-1");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Name, both prefixes and the seat layout always come from the defaults. Numeric values are
    /// clamped: a calibration of 0 becomes 1, and a floor of -50 becomes 0.
    /// </summary>
    private void LoadModeRules(BsonDocument settings, RankedModeKind mode, string propertyName)
    {
        if (!settings.TryGetValue(propertyName, out var value) || !value.IsString)
            return;

        var fallback = RankedModeRules.Defaults(mode);
        using var json = JsonDocument.Parse(value.AsString);
        // TryGetProperty throws when the root is not a JSON object, for example an array; that
        // exception reaches the caller's catch.
        var root = json.RootElement;

        // TryGetInt32 rejects non-integers, so a value of 3.5 falls back to the default.
        var calibration = TryGetInt(root, "CalibrationMatchesCount", fallback.CalibrationMatches);
        var floor = TryGetInt(root, "MmrLowerThreshold", fallback.MmrLowerThreshold);
        var requiredLevel = TryGetInt(root, "RequiredLevel", fallback.RequiredLevel);
        var delta = TryGetDouble(root, "LobbyMaxMmrDifference", fallback.LobbyMaxMmrDifference);
        // Non-integer entries are dropped; if none remain, the fallback distribution is used when
        // the rules are built.
        var distribution = root.TryGetProperty("RankDistribution", out var distributionElement)
                           && distributionElement.ValueKind == JsonValueKind.Array
            ? distributionElement.EnumerateArray().Where(x => x.TryGetInt32(out _)).Select(x => x.GetInt32()).ToArray()
            : fallback.RankDistribution;

        // A new object replaces the dictionary entry, so rules already handed out by GetRules are
        // not changed.
        _rules[mode] = new RankedModeRules
        {
            Mode = mode,
            Name = fallback.Name,
            StatPrefix = fallback.StatPrefix,
            CombatPrefix = fallback.CombatPrefix,
            MaxPlayers = fallback.MaxPlayers,
            StatOffset = fallback.StatOffset,
            CalibrationMatches = Math.Max(1, calibration),
            MmrLowerThreshold = Math.Max(0, floor),
            RequiredLevel = Math.Max(0, requiredLevel),
            LobbyMaxMmrDifference = Math.Max(0, delta),
            RankDistribution = distribution.Length > 0 ? distribution : fallback.RankDistribution
        };
    }

    /// <summary>
    /// Returns the fallback when the property is missing or is not a number that fits in an Int32.
    /// </summary>
    private static int TryGetInt(JsonElement root, string name, int fallback)
    {
        return root.TryGetProperty(name, out var value) && value.TryGetInt32(out var parsed) ? parsed : fallback;
    }

    private static double TryGetDouble(JsonElement root, string name, double fallback)
    {
        // Any JSON number is accepted, so 150 and 150.5 both parse; strings give the fallback.
        return root.TryGetProperty(name, out var value) && value.TryGetDouble(out var parsed) ? parsed : fallback;
    }

    private static string DescribeRules(RankedModeRules rules)
    {
        // Produces text such as "prefix=r5,calibration=10,floor=0,ranks=6", where ranks is the
        // length of the distribution, not its values.
        return $"prefix={rules.StatPrefix},calibration={rules.CalibrationMatches},floor={rules.MmrLowerThreshold},ranks={rules.RankDistribution.Length}";
    }

    private static bool ParseEnvBool(string name)
    {
        // An unset variable yields null, which matches none of the accepted spellings, so the
        // result is false.
        var value = Environment.GetEnvironmentVariable(name);
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
    }
}
