/*
 * Builds per-team figures for a ranked match by pairing the snapshot's players with their stored
 * ranked stats: average rating, players still in, and average performance with its spread. Both
 * fields must be set before any method is called.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Channels;
using MongoDB.Bson;
using MongoDB.Driver;
using SwissRealtimeServer.Core;

namespace SwissRealtimeServer.Core
{
    sealed partial class MongoRankedStore
    {
        private sealed class TeamRatingContext
        {
            public UdpRankedMatchSnapshot snapshot;
            public IReadOnlyDictionary<string, RankedStats> stats;

            internal double AverageTeamMmr(byte matchTeam)
            {
                // Only players whose id has a stats entry count toward the rating average.
                int[] mmrs = snapshot.Players.Where(x => x.MatchTeam == matchTeam && stats.ContainsKey(x.PlayerId)).Select(x => stats[x.PlayerId].Mmr).ToArray();
                // A team with no rated players falls back to 500.
                return mmrs.Length != 0 ? mmrs.Average() : 500d;
            }

            internal int ActivePlayerCount(byte matchTeam)
            {
                return snapshot.Players.Count(x => x.MatchTeam == matchTeam && !x.Kicked && !x.Abandoned);
            }

            internal double AveragePerformance(byte matchTeam)
            {
                // Players with a blank id are skipped; a team with no scored players averages 0.
                double[] scores = snapshot.Players.Where(x => x.MatchTeam == matchTeam && !string.IsNullOrWhiteSpace(x.PlayerId)).Select(ComputeMatchPerformance).ToArray();
                return scores.Length != 0 ? scores.Average() : 0d;
            }

            internal double PerformanceSpread(byte matchTeam)
            {
                double avg = AveragePerformance(matchTeam);
                double[] scores = snapshot.Players.Where(x => x.MatchTeam == matchTeam && !string.IsNullOrWhiteSpace(x.PlayerId)).Select(ComputeMatchPerformance).ToArray();
                // Spread is twice the mean absolute deviation: scores 10 and 20 give average 15,
                // deviations 5 and 5, so spread 10.
                double spread = scores.Length == 0 ? 4d : scores.Select(x => Math.Abs(x - avg)).DefaultIfEmpty(0d).Average() * 2d;
                // Floored at 4, so scores 10 and 11 give 1, which becomes 4.
                return Math.Max(4d, spread);
            }
        }
    }
}
