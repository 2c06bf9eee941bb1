/*
 * Defines the in-memory state types a UDP game server works with: an authenticated identity,
 * per-room state, cached events and operation responses, inbound datagrams, fragment reassembly
 * buffers and money transaction results. The room state covers players, reservations, ranked flags
 * and an event cache. Nearly all of these types are plain data holders with no behaviour beyond
 * their constructors, so any rule about how they change is kept by the code that uses them.
 * Mutable types such as the room and the fragment assembly expose public fields and collections
 * directly and do no locking of their own.
 */
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed record UdpAuthIdentity(string UserId, string ApplicationId, string AppVersion);

/// <summary>
/// Keeps, for each of three kill statistics, a last-seen raw value beside an accumulated total; the
/// fields are public and unsynchronised.
/// </summary>
internal sealed class BattlePassCounter
{
    public int LastRawKills;
    public int LastRawRoundKills;
    public int LastRawHeadshots;
    public int AccumKills;
    public int AccumRoundKills;
    public int AccumHeadshots;
}

internal sealed class UdpGameRoom
{
    public string Name { get; }
    public string ApplicationId { get; }
    public string AppVersion { get; }
    public string LobbyName { get; }
    public byte LobbyType { get; }
    public byte MaxPlayers { get; }
    /// <summary>
    /// A dedicated object created per room, usable as a lock target, since the room's own
    /// collections and fields are not thread-safe by themselves.
    /// </summary>
    public object SyncRoot { get; } = new();
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;
    public bool IsOpen = true;
    public bool IsVisible = true;
    public bool CleanupCacheOnLeave = true;
    public int PlayerTtl = 25000;
    /// <summary>
    /// Keyed with ordinal comparison, as are the other string-keyed collections in this room, so
    /// user identifiers match case-sensitively and independent of culture.
    /// </summary>
    public Dictionary<string, DateTime> Reservations { get; } = new(StringComparer.Ordinal);
    public HashSet<string> ExpectedUsers { get; } = new(StringComparer.Ordinal);
    public HashSet<string> RankedAllowedUsers { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, byte> RankedMatchTeams { get; } = new(StringComparer.Ordinal);
    public string RankedRosterHash { get; set; } = string.Empty;
    public string RankedHandoffStatus { get; set; } = string.Empty;
    public Dictionary<int, PhotonUdpPeerSession> Players { get; } = [];
    public Dictionary<string, BattlePassCounter> BattlePassCounters { get; } = new(StringComparer.Ordinal);
    public int PlayerCount;
    public int LastActorId;
    public int MasterClientId;
    public int RankedPreferredMasterActor;
    public bool IsRanked;
    public UdpRankedRuntime? RankedRuntime;
    public bool LifecycleStarted;
    public bool RankedGateInProgress;
    public bool RankedEndGateCompleted;
    public bool RankedTeamSwapGateInProgress;
    public bool RankedCancellationCompleted;
    public DateTime? RankedMissingSinceUtc;
    public DateTime? EmptySinceUtc;
    public bool IsDeleting;
    public int EmptyRoomTtl;
    /// <summary>
    /// Starts at DateTime.MinValue, so any interval measured from it is very large until it is
    /// first assigned.
    /// </summary>
    public DateTime LastRankedWatchdogLogUtc = DateTime.MinValue;
    public List<UdpCachedEvent> EventCache { get; } = [];
    public int EventCacheSliceIndex;
    public DateTime? CasualBombPlantedObservedUtc;
    public int CasualBombPlantedRound;
    public Dictionary<int, int> ViewOwners { get; } = [];
    public System.Collections.Hashtable CustomProperties { get; } = new System.Collections.Hashtable();

    public UdpGameRoom(string name, string app, string version, string lobby, byte lobbyType, byte maxPlayers)
    {
        Name = name;
        ApplicationId = app;
        AppVersion = version;
        LobbyName = lobby;
        LobbyType = lobbyType;
        MaxPlayers = maxPlayers;
    }
}

/// <summary>
/// Required members must be set in the object initializer; when omitted, OwnerActorId defaults to
/// null and SliceIndex and ApproxBytes default to zero.
/// </summary>
internal sealed class UdpCachedEvent
{
    public required byte EventCode { get; init; }
    public required int SenderActorId { get; init; }
    public required byte ChannelId { get; init; }
    public required Dictionary<byte, object> Parameters { get; init; }
    public int? OwnerActorId { get; init; }
    public int SliceIndex { get; init; }
    public int ApproxBytes { get; init; }
}

/// <summary>
/// Record equality compares the datagram array by reference, not by content; the same holds for the
/// arrays and dictionaries in the other records here.
/// </summary>
internal readonly record struct UdpInboundDatagram(IPEndPoint Remote, byte[] Datagram);

internal readonly record struct RankedRoomTombstone(string Reason, DateTime ExpiresUtc);

internal sealed class PhotonFragmentAssembly
{
    public int FragmentCount { get; }
    public int TotalLength { get; }
    public byte[] Buffer { get; }
    public bool[] Received { get; }
    public int[] Offsets { get; }
    public int[] Lengths { get; }
    public int ReceivedCount { get; set; }
    public int ReceivedBytes { get; set; }
    public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Allocates the full payload buffer up front plus one slot per fragment in each tracking
    /// array; a negative count or length throws, and zero gives empty arrays.
    /// </summary>
    public PhotonFragmentAssembly(int fragmentCount, int totalLength)
    {
        FragmentCount = fragmentCount;
        TotalLength = totalLength;
        Buffer = new byte[totalLength];
        Received = new bool[fragmentCount];
        Offsets = new int[fragmentCount];
        Lengths = new int[fragmentCount];
    }
}

internal readonly record struct UdpMoneyTransactionResult(
    byte EventCode,
    int TransactionId,
    int RequestedAmount,
    int AcknowledgedAmount,
    bool Success,
    int MoneyBefore,
    int MoneyAfter,
    DateTime CreatedUtc);

/// <summary>
/// Packets holds one byte array per packet, so a single response can be stored as several packets.
/// </summary>
internal sealed record CachedOperationResponse(int ResponseSequence, byte[][] Packets, DateTime CreatedUtc);

internal sealed record DeferredBootstrapEvent(byte ChannelId, byte EventCode, Dictionary<byte, object> Parameters, bool Reliable);
