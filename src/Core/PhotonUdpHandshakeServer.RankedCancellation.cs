/*
 * Cancels a ranked UDP room at most once. Under the room's lock it marks the match terminal,
 * closes and hides the room, writes the cancellation into its custom properties, and works out
 * which allowed users are not active players. Outside the lock it may record abandonments for
 * those users, stores the cancellation, and broadcasts the cancelled state to any active players.
 * It then schedules the room's removal after a delay.
 */
using System.Collections;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    private async Task CancelUdpRankedRoomAsync(UdpGameRoom room, string reason, CancellationToken token)
    {
        string matchId;
        string[] missing;
        bool hasActivePlayers;
        bool alreadyFailed;
        RankedModeKind mode;

        lock (room.SyncRoot)
        {
            // The flag is checked and set inside the same lock, so only the first caller goes on
            // and later calls return at once.
            if (room.RankedCancellationCompleted)
            {
                return;
            }

            room.RankedCancellationCompleted = true;
            matchId = GetCanonicalRankedMatchIdLocked(room);
            MarkRankedRoomTerminal(matchId, reason);
            room.RankedMissingSinceUtc = null;
            room.IsOpen = false;
            room.IsVisible = false;
            room.IsDeleting = true;
            room.EmptyRoomTtl = 0;
            room.CustomProperties["ranked_approved"] = false;
            room.CustomProperties["ranked_cancelled"] = true;
            room.CustomProperties["ranked_cancel_reason"] = reason;
            // When the room is already in the failed state, its existing error message and route
            // are kept; this flag also decides whether the broadcast includes them.
            alreadyFailed = GetUdpRoomState(room) == RankedStateRules.GameFailed;
            if (!alreadyFailed)
            {
                room.CustomProperties["GameFailedErrorMsg"] = NotAllPlayersConnectedErrorJson;
                room.CustomProperties["RouteToGameStateId"] = (byte)RankedStateRules.GameFailed;
            }

            GetActivePlayerCount(room);
            hasActivePlayers = room.Players.Values.Any(p => !p.IsInactive);
            // Without ranked runtime data, the mode is detected from the "C0" property and the
            // room name.
            mode = room.RankedRuntime?.Mode
                ?? RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name);

            var activeIds = room.Players.Values
                .Where(p => !p.IsInactive && !string.IsNullOrWhiteSpace(p.UserId))
                .Select(p => p.UserId)
                .ToHashSet(StringComparer.Ordinal);
            // For allowed users {c, a, b} with only a active, missing is [b, c], sorted ordinally
            // so the stored list has a stable order.
            missing = room.RankedAllowedUsers
                .Where(x => !activeIds.Contains(x))
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToArray();

            room.RankedRuntime?.AddEvent("MatchCancelled", "", "reason=" + reason + ";missing=" + string.Join(",", missing));
        }

        // Abandonments are applied only when the option is enabled and the reason is the
        // initial-connect timeout.
        if (_server.RankedOptions.PenalizeFailedInitialConnect && reason == "initial-player-connect-timeout")
        {
            foreach (var playerId in missing)
            {
                try
                {
                    await _server.RankedStore.ApplyAbandonAsync(playerId, mode, matchId, reason, false);
                }
                catch
                {
                }
            }
        }

        // A store failure is logged and must not prevent the broadcast or the deletion.
        try
        {
            await _server.RankedStore.CancelUdpMatchAsync(matchId, mode, reason, missing);
        }
        catch (Exception ex)
        {
            _server.LogLine($"[RANKED] cancel of {matchId} not stored: {ex.GetType().Name}");
        }

        try
        {
            if (hasActivePlayers)
            {
                var properties = new Hashtable
                {
                    ["ranked_approved"] = false,
                    ["ranked_cancelled"] = true,
                    ["ranked_cancel_reason"] = reason,
                    [RoomProperties.IsOpen] = false,
                    [RoomProperties.IsVisible] = false,
                    [RoomProperties.EmptyRoomTtl] = 0,
                };
                if (!alreadyFailed)
                {
                    properties["GameFailedErrorMsg"] = NotAllPlayersConnectedErrorJson;
                    properties["RouteToGameStateId"] = (byte)RankedStateRules.GameFailed;
                }

                await BroadcastUdpRoomPropertiesAsync(room, 0, properties, token);
            }
        }
        finally
        {
            // The delay is kept between 1 and 30 seconds: 500 becomes 1000 and 60000 becomes
            // 30000. It runs in finally, so removal is scheduled even if the broadcast throws, and
            // it uses CancellationToken.None so the caller's token cannot stop it.
            var deleteDelay = Math.Clamp(_server.RankedOptions.CancelledRoomDeleteDelayMs, 1000, 30000);
            _ = Task.Run(async () =>
            {
                await Task.Delay(deleteDelay);
                TryRemoveUdpRoom(room.Name);
            }, CancellationToken.None);
        }
    }
}
