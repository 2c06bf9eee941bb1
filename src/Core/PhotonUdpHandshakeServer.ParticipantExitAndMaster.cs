/*
 * Handles exit and control steps for a UDP game room: committing a ranked participant's abandon
 * penalty, re-resolving the master client and announcing a change, and setting a granted vote
 * pause as a room property. Each method reads and changes room state only under room.SyncRoot.
 * Each releases that lock before awaiting the ranked store or a broadcast. The PenaltyApplying and
 * PenaltyApplied flags keep a participant's penalty from being started twice.
 */
using System.Collections;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using MongoDB.Bson;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Returns the participant's ban seconds. A call made while a commit is in progress, or after
    /// one has finished, returns the current BanSeconds without calling the store again.
    /// </summary>
    private async Task<int> FinalizeRankedParticipantExitAsync(
        UdpGameRoom room,
        UdpRankedParticipantRuntime participant,
        bool kicked,
        string reason)
    {
        lock (room.SyncRoot)
        {
            if (participant.PenaltyApplied)
            {
                return participant.BanSeconds;
            }

            if (participant.PenaltyApplying)
            {
                return participant.BanSeconds;
            }

            participant.PenaltyApplying = true;
            participant.TerminalExit = true;
            participant.Kicked = participant.Kicked || kicked;
            // Abandoned is true only when the participant has never been flagged as kicked,
            // whether by this call or an earlier one.
            participant.Abandoned = !participant.Kicked;
            participant.AbandonPending = true;
            // ??= keeps the first pending time when exit is finalized more than once.
            participant.AbandonPendingUtc ??= DateTime.UtcNow;
            participant.ExitReason = reason;
            room.RankedRuntime?.AddEvent("PenaltyCommitStarted", participant.PlayerId, $"reason={reason};kicked={kicked}");
        }

        try
        {
            string matchIdForPenalty;
            lock (room.SyncRoot)
            {
                matchIdForPenalty = GetCanonicalRankedMatchIdLocked(room);
            }

            // Awaited outside the lock. When the room has no ranked runtime, the mode defaults to
            // Ranked5v5.
            int seconds = await _server.RankedStore.ApplyAbandonAsync(
                participant.PlayerId,
                room.RankedRuntime?.Mode ?? RankedModeKind.Ranked5v5,
                matchIdForPenalty,
                reason,
                kicked);

            lock (room.SyncRoot)
            {
                participant.BanSeconds = seconds;
                participant.PenaltyApplied = true;
                participant.PenaltyApplying = false;
                room.RankedRuntime?.AddEvent("PenaltyCommitted", participant.PlayerId, $"seconds={seconds};reason={reason};kicked={kicked}");
            }

            return seconds;
        }
        catch
        {
            // On failure, clearing PenaltyApplying while PenaltyApplied stays false lets a later
            // call retry the commit. The exception is then rethrown.
            lock (room.SyncRoot)
            {
                participant.PenaltyApplying = false;
            }

            throw;
        }
    }

    private async Task<int> ResolveFinalMasterWithTelemetryAsync(UdpGameRoom room, string phase, CancellationToken token)
    {
        int oldMasterId;
        int newMasterId;
        lock (room.SyncRoot)
        {
            oldMasterId = room.MasterClientId;
            UpdateRoomCountersAndMaster(room);
            newMasterId = room.MasterClientId;
            int activeCount = room.Players.Values.Count(x => !x.IsInactive);
            if (oldMasterId != newMasterId)
            {
                RecordUdpMasterTransitionLocked(room, oldMasterId, newMasterId, phase);
            }

            room.RankedRuntime?.AddEvent(
                "FinalMasterPreflight",
                "",
                $"phase={phase};old={oldMasterId};new={newMasterId};active={activeCount}");
        }

        // The switch is broadcast only when the master actually changed and the new id is nonzero.
        if (oldMasterId != newMasterId && newMasterId != 0)
        {
            await BroadcastMasterSwitchAsync(room, oldMasterId, newMasterId, token);
        }

        return newMasterId;
    }

    private async Task ExecutePendingVotePauseAsync(UdpGameRoom room, VoteRuntime vote, CancellationToken token)
    {
        string propertyKey;
        lock (room.SyncRoot)
        {
            // The vote's own key is used when it has one; otherwise the key is derived from the
            // vote's match team.
            propertyKey = string.IsNullOrWhiteSpace(vote.PausePropertyKey)
                ? GetUdpPausePropertyName(ResolveCurrentTeamForMatchTeamLocked(room, vote.MatchTeam))
                : vote.PausePropertyKey;

            // A nonzero value means the pause is already set, so nothing is broadcast again.
            if (GetUdpRoomInt(room, propertyKey, 0) != 0)
            {
                return;
            }

            room.RankedRuntime?.AddEvent("PauseGranted", vote.InitPlayer, $"matchTeam={vote.MatchTeam};key={propertyKey}");
        }

        await BroadcastUdpRoomPropertiesAsync(room, 0, new Hashtable { [propertyKey] = (byte)1 }, token);
    }
}
