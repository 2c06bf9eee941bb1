/*
 * Turns a live game room into a match snapshot and passes it to MarkUdpRunningAsync, which records
 * that match as running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{
    public async Task UpsertUdpRunningMatchAsync(GameRoom room)
    {
        // Mode is detected from the C0 room property, which may convert to null, together with the
        // room name.
        RankedModeKind mode = RankedModeRules.Detect(Convert.ToString(room.Properties.GetValueOrDefault("C0")), room.Name);
        UdpRankedPlayerSnapshot[] players = room.Players.Values.Select(p => new UdpRankedPlayerSnapshot
        {
            PlayerId = p.UserId,
            ActorNumber = p.ActorId,
            MatchTeam = GetByte(p.Properties, "match_team", byte.MaxValue),
            CurrentTeam = GetByte(p.Properties, "team", 0),
            IsInactive = p.IsInactive
        }).ToArray();
        await MarkUdpRunningAsync(new UdpRankedMatchSnapshot
        {
            MatchId = room.Name,
            RoomId = room.Name,
            Mode = mode,
            Map = Convert.ToString(room.Properties.GetValueOrDefault("C1")) ?? string.Empty,
            Region = Convert.ToString(room.Properties.GetValueOrDefault("region")) ?? string.Empty,
            StartedUtc = room.Ranked?.StartedUtc ?? DateTime.UtcNow,
            FinishedUtc = DateTime.UtcNow,
            Players = players
        });
    }
}
