/*
 * Holds the anti-cheat settings as an immutable record whose property initializers are the
 * built-in defaults, and Default exposes a record built from only those. FromMongo builds a new
 * record from a BSON document, reading each field from the document when it is present with a
 * usable type and otherwise from the fallback. A partial document therefore overrides only the
 * fields it names, and a field with the wrong type quietly keeps the fallback value instead of
 * throwing.
 */
using MongoDB.Bson;

namespace SwissRealtimeServer.Core;

/// <summary>
/// Read from server_config {_id:"anti_cheat"}; a field the document lacks keeps the fallback's value.
/// </summary>
internal sealed record SwissAntiCheatPolicy
{
    public static SwissAntiCheatPolicy Default { get; } = new();

    public bool Enabled { get; init; } = true;
    public bool MatchEnabled { get; init; } = true;
    /// <summary>
    /// This property has no initializer, so the guard is off (false) unless a document enables it.
    /// </summary>
    public bool SkinOwnershipGuardEnabled { get; init; }
    public int SkinOwnershipMismatchWeight { get; init; } = 100;
    public int ViolationBanScore { get; init; } = 100;
    public int StrongEvidenceBanHits { get; init; } = 1;
    public int ScoreWindowSeconds { get; init; } = 300;
    public int CacheSeconds { get; init; } = 30;
    public int BanCode { get; init; } = 1;
    public int BanSeconds { get; init; } = 86400;
    public int LiveBanKickDelayMs { get; init; } = 1500;

    public static SwissAntiCheatPolicy FromMongo(BsonDocument doc, SwissAntiCheatPolicy fallback)
    {
        return new SwissAntiCheatPolicy
        {
            Enabled = Bool("enabled", fallback.Enabled),
            MatchEnabled = Bool("matchEnabled", fallback.MatchEnabled),
            SkinOwnershipGuardEnabled = Bool("skinOwnershipGuardEnabled", fallback.SkinOwnershipGuardEnabled),
            SkinOwnershipMismatchWeight = Int("skinOwnershipMismatchWeight", fallback.SkinOwnershipMismatchWeight),
            ViolationBanScore = Int("violationBanScore", fallback.ViolationBanScore),
            StrongEvidenceBanHits = Int("strongEvidenceBanHits", fallback.StrongEvidenceBanHits),
            ScoreWindowSeconds = Int("scoreWindowSeconds", fallback.ScoreWindowSeconds),
            CacheSeconds = Int("cacheSeconds", fallback.CacheSeconds),
            BanCode = Int("banCode", fallback.BanCode),
            BanSeconds = Int("banSeconds", fallback.BanSeconds),
            LiveBanKickDelayMs = Int("liveBanKickDelayMs", fallback.LiveBanKickDelayMs)
        };

        // Numeric values are accepted as well as booleans and go through ToBoolean, where nonzero
        // means true; a string or any other type keeps the fallback.
        bool Bool(string name, bool value) => doc.TryGetValue(name, out var v) && (v.IsBoolean || v.IsNumeric) ? v.ToBoolean() : value;
        // Any numeric BSON type is accepted, so double and 64-bit values are narrowed by ToInt32.
        int Int(string name, int value) => doc.TryGetValue(name, out var v) && v.IsNumeric ? v.ToInt32() : value;
    }
}
