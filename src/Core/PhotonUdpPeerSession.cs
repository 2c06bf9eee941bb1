/*
 * Holds all per-peer state for one UDP session: handshake progress, authentication and room
 * membership, join and rejoin flags, security counters, and per-channel sequencing and reassembly
 * buffers. The class only stores values; apart from the constructor, it runs no logic, so callers
 * read and change these properties directly. SyncRoot and OutboundApplicationGate are provided for
 * callers to coordinate access, but nothing here takes them.
 */
using System.Collections;
using System.Net;
using System.Threading;
using SwissRealtimeServer.Core.Runtime;
using SwissRealtimeServer.Protocol;
namespace SwissRealtimeServer.Core;

/// <summary>
/// A reliable packet held in PendingReliable. Record equality compares Packet by array
/// reference, so two copies of the same bytes are not equal.
/// </summary>
internal sealed record PendingReliablePacket(
    byte ChannelId,
    int Sequence,
    byte[] Packet,
    DateTime FirstSentUtc,
    DateTime LastSentUtc,
    int Attempts,
    string Purpose);

/// <summary>
/// A reliable payload stored in IncomingReliableBuffers under an int key on its channel. As with
/// PendingReliablePacket, equality compares Payload by array reference.
/// </summary>
internal sealed record InboundReliablePayload(
    byte ChannelId,
    int StartSequence,
    int SequenceSpan,
    byte[] Payload);

/// <summary>
/// An unreliable payload stored in IncomingUnreliableBuffers under a ulong key on its channel.
/// Equality compares Payload by array reference.
/// </summary>
internal sealed record InboundUnreliablePayload(
    byte ChannelId,
    int ReliableReference,
    int UnreliableSequence,
    byte[] Payload);

/// <summary>
/// Sized arrays in this class have 256 entries, one for each possible byte channel id, so indexing
/// them by any byte value stays in range.
/// </summary>
sealed class PhotonUdpPeerSession
{
    public ushort PeerId { get; }
    public IPEndPoint EndPoint { get; set; }
    public int Challenge { get; set; }
    public PhotonUdpConnectData Connect { get; set; }
    public int VerifyReliableSequence { get; set; }
    public bool VerifyAcknowledged { get; set; }
    public int LastClientReliableSequence { get; set; }
    public int LastClientSentTime { get; set; }
    public byte[] LastVerifyPacket { get; set; }
    public DateTime LastVerifySentUtc { get; set; }
    public bool ApplicationInitialized { get; set; }
    public int InitResponseReliableSequence { get; set; }
    public bool InitResponseAcknowledged { get; set; }
    public byte[] InitRequestPayload { get; set; }
    public byte[] LastInitResponsePacket { get; set; }
    public DateTime LastInitResponseSentUtc { get; set; }
    public PhotonDiffieHellman DiffieHellman { get; set; }
    public byte[] ClientPublicKey { get; set; }
    public byte[] SharedKeyHash { get; set; }
    public bool EncryptionEstablished { get; set; }
    public int EncryptionResponseReliableSequence { get; set; }
    public bool EncryptionResponseAcknowledged { get; set; }
    public byte[] LastEncryptionResponsePayload { get; set; }
    public byte[] LastEncryptionResponsePacket { get; set; }
    public DateTime LastEncryptionResponseSentUtc { get; set; }
    public bool Authenticated { get; set; }
    public string AuthToken { get; set; }
    public string UserId { get; set; }
    public string ApplicationId { get; set; }
    public string AppVersion { get; set; }
    public string PendingRoomName { get; set; }
    public string ReservedRoomName { get; set; }
    public DateTime? ReservationExpiresUtc { get; set; }
    public string RoomName { get; set; }
    public int ActorNumber { get; set; }
    public bool IsInactive { get; set; }
    public DateTime? InactiveSinceUtc { get; set; }
    public string BootstrapRoomName { get; set; }
    public int BootstrapActorNumber { get; set; }
    public bool BootstrapCompleted { get; set; }
    public int JoinCacheSliceIndex { get; set; }
    public bool BootstrapReplayInProgress { get; set; }
    public PhotonJoinSnapshot PendingJoinSnapshot { get; set; }
    public DateTime? BootstrapStartedUtc { get; set; }
    public bool BootstrapBarrierOverflow { get; set; }
    public int BootstrapDroppedUnreliable { get; set; }
    public bool RejoinAwaitingClientReady { get; set; }
    public bool RejoinBarrierCompleting { get; set; }
    public DateTime? RejoinBarrierArmedUtc { get; set; }
    public byte RejoinBarrierChannel { get; set; }
    public bool CasualActiveJoinPending { get; set; }
    public string CasualActiveJoinSceneReadySignal { get; set; }
    public byte CasualActiveJoinPreassignedTeam { get; set; }
    public DateTime? CasualActiveJoinStartedUtc { get; set; }
    public bool CasualActiveJoinUiAckSent { get; set; }
    public bool CasualActiveJoinPeerTeamPublished { get; set; }
    public bool CasualActiveJoinReadyObserved { get; set; }
    public bool CasualActiveJoinTransitionSent { get; set; }
    public int CasualActiveJoinInitialState { get; set; }
    public bool ReliableBackpressureOverflow { get; set; }
    public bool RankedRejoinSnapshotPending { get; set; }
    public int RankedRejoinMasterRestoreFrom { get; set; }
    public int RankedRejoinMasterRestoreTo { get; set; }
    public short OperationReturnCode { get; set; }
    public string OperationDebugMessage { get; set; }
    public byte LastOperationCode { get; set; }
    public int LastHandledClientOperationSequence { get; set; }
    public int LastEncryptedOperationResponseReliableSequence { get; set; }
    public byte[] LastEncryptedOperationResponsePacket { get; set; }
    public bool InboundReliableWindowExceeded { get; set; }
    public UdpJoinLifecycle JoinLifecycle { get; set; }
    public int SecurityRaiseEvents { get; set; }
    public int SecurityPropertyWrites { get; set; }
    public int SecurityViolationScore { get; set; }
    public int SecurityStrongEvidenceHits { get; set; }
    public bool SecurityBanStarted { get; set; }
    /// <summary>
    /// All three security timestamps start at construction time, so the first window is measured
    /// from session creation.
    /// </summary>
    public DateTime SecurityWindowUtc { get; set; } = DateTime.UtcNow;
    public DateTime SecurityScoreWindowUtc { get; set; } = DateTime.UtcNow;
    public DateTime SecurityLastScoreUpdateUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Reason keys are compared ordinally, so keys that differ only in case are counted separately.
    /// </summary>
    public Dictionary<string, int> SecurityReasonHits { get; } = new(StringComparer.Ordinal);
    public string SecurityLastReason { get; set; } = string.Empty;
    public int RankedKillMoneyUnmatchedKills { get; set; }
    public int RankedKillMoneyUnmatchedRoundKills { get; set; }
    /// <summary>
    /// A fresh object per session that can serve as a lock; no lock is taken on it in this class.
    /// </summary>
    public object SyncRoot { get; } = new();
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Starts at 1 and is kept separately from the per-channel counters below.
    /// </summary>
    public int NextOutgoingReliableSequence { get; set; } = 1;
    public int[] NextOutgoingReliableSequenceByChannel { get; } = new int[256];
    public int[] NextOutgoingUnreliableSequenceByChannel { get; } = new int[256];
    /// <summary>
    /// int.MinValue marks a channel where no unreliable packet has arrived yet, so any real
    /// sequence is higher. The epoch array below uses the same sentinel.
    /// </summary>
    public int[] HighestIncomingUnreliableSequence { get; } = Enumerable.Repeat(int.MinValue, 256).ToArray();
    /// <summary>
    /// One 64-bit mask per channel, stored next to the highest sequence seen on that channel.
    /// </summary>
    public ulong[] IncomingUnreliableBitmap { get; } = new ulong[256];
    public bool[] IncomingUnreliableEpochInitialized { get; } = new bool[256];
    public int[] IncomingUnreliableReliableReference { get; } = new int[256];
    public int[] HighestIncomingUnreliableEpochSequence { get; } = Enumerable.Repeat(int.MinValue, 256).ToArray();
    public ulong[] IncomingUnreliableEpochBitmap { get; } = new ulong[256];
    /// <summary>
    /// Keyed by a long, with one PendingReliablePacket per key; replacing an entry needs a new
    /// record, since records are immutable.
    /// </summary>
    public Dictionary<long, PendingReliablePacket> PendingReliable { get; } = new();
    /// <summary>
    /// Created with an initial and maximum count of 1, so at most one caller holds it at a time.
    /// </summary>
    public SemaphoreSlim OutboundApplicationGate { get; } = new(1, 1);
    /// <summary>
    /// RtoMs starts at 750, which equals SrttMs plus four times RttVarMs (250 + 4 × 125).
    /// </summary>
    public double SrttMs { get; set; } = 250;
    public double RttVarMs { get; set; } = 125;
    public double RtoMs { get; set; } = 750;
    /// <summary>
    /// Starts empty. Nothing here adds the current Challenge to it.
    /// </summary>
    public HashSet<int> RetiredChallenges { get; } = new();
    /// <summary>
    /// Every channel expects incoming reliable sequence 1 first, the same starting value the
    /// constructor gives outgoing reliable counters.
    /// </summary>
    public int[] NextIncomingReliableSequenceByChannel { get; } = Enumerable.Range(0, 256).Select(_ => 1).ToArray();
    /// <summary>
    /// Select runs its lambda once per channel, so each of the 256 channels gets its own
    /// dictionary. A single shared instance would mix buffered payloads across channels.
    /// </summary>
    public Dictionary<int, InboundReliablePayload>[] IncomingReliableBuffers { get; } = Enumerable.Range(0, 256).Select(_ => new Dictionary<int, InboundReliablePayload>()).ToArray();
    /// <summary>
    /// Null means no gap time is recorded for that channel; every entry starts null.
    /// </summary>
    public DateTime?[] IncomingReliableGapSinceUtc { get; } = new DateTime?[256];
    public int[] LastDispatchedIncomingReliableSequenceByChannel { get; } = new int[256];
    /// <summary>
    /// As with the reliable buffers, each channel gets a separate dictionary, keyed here by ulong.
    /// </summary>
    public Dictionary<ulong, InboundUnreliablePayload>[] IncomingUnreliableBuffers { get; } = Enumerable.Range(0, 256).Select(_ => new Dictionary<ulong, InboundUnreliablePayload>()).ToArray();
    /// <summary>
    /// Assemblies are keyed by string with an ordinal comparer.
    /// </summary>
    public Dictionary<string, PhotonFragmentAssembly> FragmentAssemblies { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// The set gives fast membership checks, and the queue can keep insertion order. Nothing in
    /// this class keeps the two in step.
    /// </summary>
    public HashSet<long> SeenIncomingReliableNoResponse { get; } = new();
    public Queue<long> SeenIncomingReliableNoResponseOrder { get; } = new();
    public Queue<DeferredBootstrapEvent> DeferredBootstrapEvents { get; } = new();
    /// <summary>
    /// This is a non-generic Hashtable from System.Collections, so keys and values are untyped
    /// objects.
    /// </summary>
    public Hashtable CustomActorProperties { get; } = new();
    public Dictionary<long, UdpMoneyTransactionResult> MoneyTransactions { get; } = new();
    public Dictionary<long, CachedOperationResponse> OperationResponseCache { get; } = new();

    /// <summary>
    /// Stores the identity and handshake inputs, then resets the per-channel outgoing counters.
    /// Reliable counters start at 1. Unreliable counters start at 0, which matches the array
    /// default anyway.
    /// </summary>
    public PhotonUdpPeerSession(ushort peerId, IPEndPoint endPoint, int challenge, PhotonUdpConnectData connect)
    {
        PeerId = peerId;
        EndPoint = endPoint;
        Challenge = challenge;
        Connect = connect;
        // One loop covers both arrays because both have 256 entries.
        for (var i = 0; i < NextOutgoingReliableSequenceByChannel.Length; i++)
        {
            NextOutgoingReliableSequenceByChannel[i] = 1;
            NextOutgoingUnreliableSequenceByChannel[i] = 0;
        }
    }
}

/// <summary>
/// JoinLifecycle starts as None, the enum default, until it is assigned.
/// </summary>
internal enum UdpJoinLifecycle { None, FreshJoin, Reconnect, TransportReplace, CacheReplaying, Completed }
