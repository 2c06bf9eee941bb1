/*
 * Immutable ranked stats for a player; Default gives 500 MMR with every count zero, and BanCode
 * defaults to -1 while other optional fields default to 0.
 */
namespace SwissRealtimeServer.Core;

internal sealed record RankedStats(
    int Mmr,
    int Rank,
    int PlayedMatches,
    int WonMatches,
    int CalibrationMatchCount,
    int CalibrationWonMatches,
    int BestRank = 0,
    int BanCode = -1,
    int BanDuration = 0,
    int BannedMatchNo = 0,
    int BanReason = 0,
    int BannedUntil = 0,
    int LastMatchStatus = 0,
    int LastMatchRunning = 0)
{
    public static RankedStats Default => new(500, 0, 0, 0, 0, 0);
}
