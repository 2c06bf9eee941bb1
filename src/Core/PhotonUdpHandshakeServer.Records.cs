/*
 * Declares three private immutable value records nested in the partial server class that bundle
 * match statistics, a post-match reward and a reliable-send outcome.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using SwissRealtimeServer.Core;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Being a record struct, two instances compare equal when all five counts match.
    /// </summary>
    private readonly record struct ActorMatchStats(int Kills, int Headshots, int Deaths, int Assists, int Score);

    /// <summary>
    /// A default instance leaves Kind null.
    /// </summary>
    private readonly record struct PostMatchBonus(int Gold, int ItemDefinitionId, string Kind);

    /// <summary>
    /// PacketCount is stored separately rather than derived from Packets.Length.
    /// </summary>
    private readonly record struct ReliableSendResult(int StartSequence, int PacketCount, byte[][] Packets);
}
