/*
 * Defines a point-in-time capture of a room and actor at join, a small mutable per-observation
 * counter, and a match filter specification.
 */
using System.Collections;

namespace SwissRealtimeServer.Core.Runtime;

/// <summary>
/// As a positional record, equality compares members, and its array and Hashtable members compare
/// by reference.
/// </summary>
internal sealed record PhotonJoinSnapshot(
    string RoomName,
    int ActorNumber,
    UdpJoinLifecycle Lifecycle,
    Hashtable GameProperties,
    Hashtable ResponseActorProperties,
    Hashtable SelfActorProperties,
    int[] AllActors,
    int[] ActiveActors,
    PhotonUdpPeerSession[] PeersToNotify,
    UdpCachedEvent[] CacheEvents,
    int MasterClientId,
    int RoomState,
    byte Team,
    DateTime CapturedUtc);

internal class UdpObservationState
{
    public int Count;
    public long LastSeenTicks;
    public int LastTail = -1;
}

internal sealed record MatchFilterSpec(string Mode, string[] Levels, int? MaxState, int? SandboxFilter, int? TargetMmr, int? TeamSize, int? SearchBucket);
