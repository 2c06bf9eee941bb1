/*
 * Holds settings for the MongoDB ranked store: an on/off flag, the connection string, and the
 * database and collection names for profiles, matches, ledger, game settings and players.
 */
namespace SwissRealtimeServer.Core;

internal sealed class MongoRankedOptions
{
    public bool Enabled { get; set; }
    public string ConnectionString { get; set; } = "mongodb://localhost:2077/";
    public string Database { get; set; } = "server";
    public string ProfilesCollection { get; set; } = "ranked_profiles";
    /// <summary>
    /// Settings and player data take their own database names, but both default to "server", the
    /// same as Database.
    /// </summary>
    public string SettingsDatabase { get; set; } = "server";
    public string PlayerDatabase { get; set; } = "server";
    public string MatchesCollection { get; set; } = "ranked_matches";
    public string LedgerCollection { get; set; } = "ranked_ledger";
    public string GameCollection { get; set; } = "game_settings";
    public string PlayerCollection { get; set; } = "players";
}
