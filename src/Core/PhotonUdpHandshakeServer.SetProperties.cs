/*
 * Applies a client's request to change either one player's (actor's) properties or the room's
 * properties, then tells the other players about the accepted changes and starts any follow-up
 * work. Each accepted entry is written to stored state and copied into an announcements table.
 * That table alone becomes the PropertiesChanged event payload and drives later steps: stat-track
 * publishing, battle pass snapshots, ranked leave handling, votes and match-state transitions. The
 * actor path checks who may write, drops server-owned keys and turns kill-counter increases into
 * ranked money credit. The room path runs entirely under the room lock and limits master-only and
 * server-owned keys.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core
{
    internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
    {
        private async Task HandleSetPropertiesAsync(
            PhotonUdpPeerSession sender,
            PhotonOperationRequest request,
            byte channelId,
            CancellationToken token)
        {
            // A sender with no room, or whose room is no longer registered, is ignored silently
            // and gets no error reply.
            if (sender.RoomName == null || !_udpRooms.TryGetValue(sender.RoomName, out var room)) return;
            // A positive ActorNr selects the actor path. A missing, zero or negative value takes
            // the room-property path.
            int target = request.Parameters.TryGetValue(ParameterCode.ActorNr, out object? targetObject)
                ? Convert.ToInt32(targetObject) : 0;
            if (!request.Parameters.TryGetValue(ParameterCode.Properties, out object? properties) ||
                properties is not System.Collections.IDictionary rawProperties)
            {
                return;
            }
            // Tables over 2048 entries are rejected whole before the deeper per-value limit check
            // runs.
            if (rawProperties.Count > 2048) return;
            // The check starts at 0 and covers the whole table. If it fails, the entire request is
            // dropped, not just the offending entries.
            if (!ClientWireValueWithinLimits(rawProperties, 0)) return;
            // An ExpectedValues parameter that is missing or not a dictionary becomes null. Null
            // means the update is unconditional, and it also keeps the sender out of the broadcast
            // later on.
            var expected = request.Parameters.TryGetValue(ParameterCode.ExpectedValues, out object? expectedObject) ? expectedObject as System.Collections.IDictionary : null;
            // Only the actor path uses the filtered table. The room path still iterates
            // rawProperties directly.
            var raw = rawProperties;
            if (target > 0)
            {
                PhotonUdpPeerSession? targetPeer;
                // The lookup holds the room lock only briefly, because the filter call that
                // follows awaits and cannot run inside a lock.
                lock (room.SyncRoot) room.Players.TryGetValue(target, out targetPeer);
                if (targetPeer != null)
                {
                    raw = await FilterSkinBoundPropertiesAsync(room, sender, targetPeer, raw, token).ConfigureAwait(false);
                }
            }
            var announcements = new Hashtable();
            bool skip = false;
            PhotonUdpPeerSession? publishTarget = null;
            bool rankedLeavePending = false;
            int rankedMasterBefore = 0;
            int rankedMasterAfter = 0;
            // The target is looked up again because the target may have left while the filter was
            // awaited. If it has, the request is dropped.
            if (target > 0)
            {
                PhotonUdpPeerSession? targetPeer;
                lock (room.SyncRoot) room.Players.TryGetValue(target, out targetPeer);
                if (targetPeer == null) return;
                publishTarget = targetPeer;

                // Only the actor themselves or the room's current master may write actor
                // properties. Any other sender is dropped without a violation being recorded.
                bool payloadAuthorized = target == sender.ActorNumber || sender.ActorNumber == room.MasterClientId;
                bool senderOwnsPayload = target == sender.ActorNumber;
                bool senderIsMaster = sender.ActorNumber == room.MasterClientId;
                if (!payloadAuthorized) return;
                lock (targetPeer.SyncRoot)
                {
                    // Stored money and kill counters are read before any entry is applied, so the
                    // deltas below compare against the state before this request. Values that fail
                    // to convert count as 0.
                    int prevMoney = 0;
                    int storedKills = 0;
                    int storedRoundKills = 0;
                    bool ownOrMaster = senderOwnsPayload || senderIsMaster;
                    // Money credit requires a ranked room and a sender writing their own
                    // properties. A master writing another player's kills never produces money.
                    bool trustedKillMoney = ownOrMaster && room.IsRanked && senderOwnsPayload;
                    if (ownOrMaster)
                    {
                        if (trustedKillMoney)
                        {
                            try { if (targetPeer.CustomActorProperties.ContainsKey("money")) prevMoney = Convert.ToInt32(targetPeer.CustomActorProperties["money"]); } catch { prevMoney = 0; }
                        }
                        try { if (targetPeer.CustomActorProperties.ContainsKey("kills")) storedKills = Convert.ToInt32(targetPeer.CustomActorProperties["kills"]); } catch { storedKills = 0; }
                        try { if (targetPeer.CustomActorProperties.ContainsKey("round_kills")) storedRoundKills = Convert.ToInt32(targetPeer.CustomActorProperties["round_kills"]); } catch { storedRoundKills = 0; }
                    }
                    // This is a compare-and-set against the target's stored properties. On a
                    // mismatch nothing is applied, and the request ends before the broadcast.
                    skip = !MatchesExpected(targetPeer.CustomActorProperties, expected, out _);
                    if (!skip)
                    {
                        foreach (System.Collections.DictionaryEntry e in raw)
                        {
                            // Server-owned keys are skipped and recorded as a violation with
                            // weight 5. The other entries in the same request are still applied.
                            if (IsServerOwnedActorProperty(e.Key))
                            {
                                RegisterSecurityViolation(room, sender, "reserved-actor-property", 5);
                                continue;
                            }
                            if (e.Key is byte clientKey)
                            {
                                // A nickname must be a non-empty string of at most 64 characters.
                                // Any other value is dropped silently, and the stored name is
                                // kept.
                                if (clientKey == ActorProperties.NickName)
                                {
                                    if (e.Value is not string candidateName
                                        || candidateName.Length == 0
                                        || candidateName.Length > 64)
                                    {
                                        continue;
                                    }
                                }
                            }
                            if (e.Key is string s && string.Equals(s, "avatar", StringComparison.Ordinal))
                            {
                                // A valid avatar (1 byte to 2 MiB) is stored and announced as
                                // separate copies. An invalid value never clears the stored
                                // avatar; the stored one is announced again instead.
                                if (e.Value is byte[] rawAvatar && rawAvatar.Length > 0 &&
                                    rawAvatar.Length <= 2 * 1024 * 1024)
                                {
                                    targetPeer.CustomActorProperties["avatar"] = rawAvatar.ToArray();
                                    announcements["avatar"] = rawAvatar.ToArray();
                                }
                                else if (targetPeer.CustomActorProperties["avatar"] is byte[] stored && stored.Length > 0)
                                {
                                    announcements["avatar"] = stored.ToArray();
                                }
                                continue;
                            }
                            // A null value deletes the key but is still announced as null at the
                            // next step, so receivers also see it as removed.
                            if (e.Value == null) targetPeer.CustomActorProperties.Remove(e.Key);
                            else
                            {
                                // A publicly echoed IList<> or Hashtable is caller
                                // mutable unless we detach the broadcasted object.
                                targetPeer.CustomActorProperties[e.Key] = CloneWireValue(e.Value);
                            }
                            // The announced value is cloned separately from the stored one, so the
                            // broadcast table and the player's state never share a mutable object.
                            announcements[e.Key] = CloneWireValue(e.Value);
                        }
                        if (ownOrMaster)
                        {
                            // Kills and round_kills each go up once per kill. Increases that reach
                            // the server in separate requests are paired through the carried
                            // unmatched counters, so one kill is credited once. Example: stored
                            // kills=3, round_kills=1. A request with kills=4 only gives addKills=1
                            // and credits 1, and unmatched kills becomes 1. A later request with
                            // round_kills=2 pairs against that carried kill, so addRound becomes 0
                            // and nothing more is credited.
                            bool sentKillState = announcements.Contains("kills")
                                || announcements.Contains("round_kills");
                            if (sentKillState)
                            {
                                // A counter the client did not send keeps its stored value, so its
                                // delta is 0.
                                int authKills = storedKills;
                                int authRound = storedRoundKills;
                                if (announcements.Contains("kills"))
                                {
                                    try { authKills = Convert.ToInt32(announcements["kills"]); }
                                    catch { authKills = storedKills; }
                                }
                                if (announcements.Contains("round_kills"))
                                {
                                    try { authRound = Convert.ToInt32(announcements["round_kills"]); }
                                    catch { authRound = storedRoundKills; }
                                }
                                int deltaKills = authKills - storedKills;
                                int deltaRound = authRound - storedRoundKills;
                                // Counter reset is not a kill event (a round reset emits
                                // kills=0, round_kills=0) and must not erase carried credits.
                                if (deltaKills < 0 || deltaRound < 0)
                                {
                                    // A decrease in either counter clears both carried counters,
                                    // not just the one that went down.
                                    targetPeer.RankedKillMoneyUnmatchedKills = 0;
                                    targetPeer.RankedKillMoneyUnmatchedRoundKills = 0;
                                }
                                int addKills = Math.Max(0, deltaKills);
                                int addRound = Math.Max(0, deltaRound);
                                int pairedFromRound = Math.Min(addKills, targetPeer.RankedKillMoneyUnmatchedRoundKills);
                                addKills -= pairedFromRound;
                                targetPeer.RankedKillMoneyUnmatchedRoundKills -= pairedFromRound;
                                int pairedFromKills = Math.Min(addRound, targetPeer.RankedKillMoneyUnmatchedKills);
                                addRound -= pairedFromKills;
                                targetPeer.RankedKillMoneyUnmatchedKills -= pairedFromKills;
                                // Increases that appear in both counters count as one kill each.
                                // Whatever remains unpaired after that is still credited and is
                                // carried forward, capped at 16 per counter.
                                int killMoneyPairs = Math.Min(addKills, addRound);
                                int creditedKills = killMoneyPairs;
                                addKills -= killMoneyPairs;
                                addRound -= killMoneyPairs;
                                creditedKills += addKills + addRound;
                                targetPeer.RankedKillMoneyUnmatchedKills = Math.Clamp(
                                    targetPeer.RankedKillMoneyUnmatchedKills + addKills, 0, 16);
                                targetPeer.RankedKillMoneyUnmatchedRoundKills = Math.Clamp(
                                    targetPeer.RankedKillMoneyUnmatchedRoundKills + addRound, 0, 16);
                                // Only 1 to 5 credited kills per request earn money. Larger jumps,
                                // or no new kills, change nothing.
                                if (creditedKills > 0 && creditedKills <= 5)
                                {
                                    if (trustedKillMoney)
                                    {
                                        int serverMoney = prevMoney;
                                        bool clientSentMoney = false;
                                        if (announcements.Contains("money"))
                                        {
                                            try
                                            {
                                                serverMoney = Convert.ToInt32(announcements["money"]);
                                                clientSentMoney = true;
                                            }
                                            catch { serverMoney = prevMoney; clientSentMoney = false; }
                                        }
                                        // The server sets money only when the client sent none, or
                                        // sent a value not above the previous one. Example:
                                        // prev=800, 2 kills, no money sent gives 800+600=1400,
                                        // capped at MoneyHardMax. A client-raised amount stays as
                                        // it was applied.
                                        if (!clientSentMoney || serverMoney <= prevMoney)
                                        {
                                            int creditedMoney = Math.Clamp(
                                                prevMoney + 300 * creditedKills, 0,
                                                MoneyHardMax);
                                            targetPeer.CustomActorProperties["money"] = creditedMoney;
                                            announcements["money"] = creditedMoney;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The whole room path runs under the room lock, so master checks and property
                // writes see one consistent room state.
                lock (room.SyncRoot)
                {
                    bool senderIsMaster = sender.ActorNumber == room.MasterClientId;
                    skip = !MatchesExpectedRoom(room, expected, out _);
                    if (!skip)
                    {
                        foreach (System.Collections.DictionaryEntry e in rawProperties)
                        {
                            // Ranked room lifecycle is server-authoritative.
                            if (room.IsRanked && IsRankedServerOwnedRoomKey(e.Key)) continue;
                            // Master-owned keys from a non-master are dropped without a violation.
                            if (IsMasterOwnedRoomKey(e.Key) && !senderIsMaster) continue;

                            if (e.Key is byte roomByteKey)
                            {
                                // Only the current master may reassign master. Re-announcing the
                                // current master is accepted as a no-op echo. A new master must be
                                // a present, active player. Every other attempt is recorded as a
                                // violation with weight 5 and is not announced.
                                if (roomByteKey == RoomProperties.MasterClientId)
                                {
                                    int requestedMaster = -1;
                                    // A null or non-convertible value becomes -1, which fails both
                                    // checks below.
                                    try { requestedMaster = e.Value == null ? -1 : Convert.ToInt32(e.Value); } catch { }
                                    if (senderIsMaster && requestedMaster == room.MasterClientId)
                                    {
                                        announcements[e.Key] = room.MasterClientId;
                                        continue;
                                    }
                                    bool targetSelfAssignment = requestedMaster > 0 &&
                                        room.Players.TryGetValue(requestedMaster, out var requestedPeer) &&
                                        !requestedPeer.IsInactive;
                                    if (senderIsMaster && targetSelfAssignment)
                                    {
                                        int previousMaster = room.MasterClientId;
                                        room.MasterClientId = requestedMaster;
                                        RecordUdpMasterTransitionLocked(room, previousMaster, requestedMaster, "client-set-master");
                                        announcements[e.Key] = requestedMaster;
                                        // Any stored master_epoch value is announced alongside the
                                        // new master, so peers receive both in one event.
                                        if (room.CustomProperties.Contains("master_epoch"))
                                            announcements["master_epoch"] = CloneWireValue(room.CustomProperties["master_epoch"]);

                                        continue;
                                    }
                                    RegisterSecurityViolation(room, sender, "master-assignment", 5);
                                    continue;
                                }
                                // Open and visible flags from a non-master are dropped silently,
                                // before the server-property violation check below.
                                if ((roomByteKey == RoomProperties.IsOpen || roomByteKey == RoomProperties.IsVisible) && !senderIsMaster) continue;
                                // Cleanup, player TTL, empty-room TTL and expected-users are never
                                // client-settable. They are recorded as a violation with weight 3.
                                if (roomByteKey == RoomProperties.CleanupCacheOnLeave || roomByteKey == RoomProperties.PlayerTtl || roomByteKey == RoomProperties.EmptyRoomTtl || roomByteKey == RoomProperties.ExpectedUsers)
                                {
                                    RegisterSecurityViolation(room, sender, "server-room-property", 3);
                                    continue;
                                }
                                if (roomByteKey == RoomProperties.IsOpen)
                                {
                                    // These flags are stored on room fields rather than in
                                    // CustomProperties. A null value means false.
                                    room.IsOpen = e.Value != null && Convert.ToBoolean(e.Value);
                                    announcements[e.Key] = room.IsOpen;
                                    continue;
                                }
                                if (roomByteKey == RoomProperties.IsVisible)
                                {
                                    room.IsVisible = e.Value != null && Convert.ToBoolean(e.Value);
                                    announcements[e.Key] = room.IsVisible;
                                    continue;
                                }
                                // Max players and player count from clients are ignored without a
                                // violation.
                                if (roomByteKey == RoomProperties.MaxPlayers || roomByteKey == RoomProperties.PlayerCount) continue;
                            }

                            // The previous value is captured before overwriting so the C2
                            // transition check below can see the old state.
                            object? previous = room.CustomProperties.Contains(e.Key) ? room.CustomProperties[e.Key] : null;
                            object? value = e.Value;
                            if (value == null) room.CustomProperties.Remove(e.Key);
                            else room.CustomProperties[e.Key] = CloneWireValue(value);
                            announcements[e.Key] = CloneWireValue(value);

                            // In casual rooms, the time and round of a bomb plant are recorded
                            // only on the transition into BombPlanted. A repeated announcement of
                            // that state does not move the timestamp.
                            if (!room.IsRanked)
                            {
                                string? ck = e.Key as string;
                                if (ck != null && string.Equals(ck, "C2", StringComparison.Ordinal) && value != null)
                                {
                                    int oldC2State = 0;
                                    int newC2State = 0;
                                    try { if (previous != null) oldC2State = Convert.ToInt32(previous); } catch { }
                                    try { newC2State = Convert.ToInt32(value); } catch { }
                                    if (newC2State == RankedStateRules.BombPlanted && oldC2State != RankedStateRules.BombPlanted)
                                    {
                                        room.CasualBombPlantedObservedUtc = DateTime.UtcNow;
                                        room.CasualBombPlantedRound = GetUdpRoomInt(room, "Round", 0);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A failed expected-values comparison on either path ends here without a broadcast.
            if (skip) return;

            // If every entry was filtered out, no event is sent and no follow-up runs.
            if (announcements.Count == 0) return;

            if (target > 0 && room.IsRanked)
            {
                lock (room.SyncRoot)
                {
                    SynchronizeUdpRankedParticipantFromActorPropertiesLocked(room, target, announcements);
                    // A client-sent RankedAbandon=true is never broadcast as true. While the match
                    // is still open and the participant is neither exited, kicked nor penalized,
                    // it becomes a rejoinable leave. The player is marked inactive with cause
                    // RankedLeft, and the master is recomputed. Otherwise the flag is only reset
                    // to false.
                    if (announcements.Contains("RankedAbandon") && Convert.ToBoolean(announcements["RankedAbandon"]))
                    {
                        int state = GetUdpRoomState(room);
                        room.Players.TryGetValue(target, out var abandonPeer);
                        var participant = room.RankedRuntime?.Participants.Values.FirstOrDefault(p => p.ActorNumber == target);
                        // The master before the leave is captured to record the transition and to
                        // decide, after the broadcast, whether a master switch must be sent.
                        rankedMasterBefore = room.MasterClientId;
                        bool rankedClosed = state >= RankedStateRules.RankedGameEndRequest || GetUdpRoomBool(room, "ranked_cancelled", false);
                        if (!rankedClosed && abandonPeer != null && participant != null
                            && !participant.TerminalExit && !participant.Kicked && !participant.PenaltyApplied)
                        {
                            announcements["RankedAbandon"] = false;
                            announcements["disconnect_cause"] = (byte)BoltServerDisconnectCause.RankedLeft;
                            // The peer lock is taken inside the room lock here, so the lock order
                            // is room first, then peer.
                            lock (abandonPeer.SyncRoot)
                            {
                                abandonPeer.CustomActorProperties["RankedAbandon"] = false;
                                abandonPeer.CustomActorProperties["disconnect_cause"] = (byte)BoltServerDisconnectCause.RankedLeft;
                            }
                            MarkUdpRankedDisconnectedLocked(room, abandonPeer, "client-ranked-leave-pending");
                            abandonPeer.IsInactive = true;
                            abandonPeer.InactiveSinceUtc = DateTime.UtcNow;
                            participant.AbandonPending = false;
                            participant.AbandonPendingUtc = null;
                            participant.ExitReason = "client-ranked-leave-rejoinable";
                            UpdateRoomCountersAndMaster(room);
                            rankedMasterAfter = room.MasterClientId;
                            RecordUdpMasterTransitionLocked(room, rankedMasterBefore, rankedMasterAfter, "ranked-leave-pending");
                            // The leave and master-switch broadcasts are deferred to after the
                            // property broadcast, so they are not awaited inside the lock.
                            rankedLeavePending = true;
                        }
                        else
                        {
                            announcements["RankedAbandon"] = false;
                            if (abandonPeer != null)
                                lock (abandonPeer.SyncRoot) abandonPeer.CustomActorProperties["RankedAbandon"] = false;
                        }
                    }
                }
            }

            // A ranked final-statistics state is observed before the broadcast goes out.
            if (room.IsRanked && target == 0 && announcements.Contains("C2"))
            {
                int observedState = 0;
                try { observedState = Convert.ToInt32(announcements["C2"]); } catch { }
                if (observedState == RankedStateRules.FinalStatistics)
                {
                    lock (room.SyncRoot) ObserveNativeRankedFinalStatisticsEventLocked(room, announcements);
                }
            }

            // The event carries the sender, the target (0 for room properties) and only the
            // accepted changes.
            var broadcast = new Dictionary<byte, object?>
            {
                [ParameterCode.ActorNr] = sender.ActorNumber,
                [ParameterCode.TargetActorNr] = target,
                [ParameterCode.Properties] = announcements
            };

            PhotonUdpPeerSession[] recipients;
            lock (room.SyncRoot)
            {
                // The sender normally gets no echo. When expected values were given, the sender
                // also receives the event as confirmation. Inactive players never receive it.
                bool includeSender = expected != null && expected.Count > 0;
                // Recipients are copied under the lock so the awaited sends below run without
                // holding it.
                recipients = [.. room.Players.Values.Where(p =>
                    !p.IsInactive && (includeSender || p.ActorNumber != sender.ActorNumber))];
            }

            // Sends are awaited one recipient at a time in copied order. The same payload object
            // goes to all of them.
            foreach (var recipient in recipients)
                await SendEventAsync(
                    recipient,
                    channelId,
                    PhotonEventCode.PropertiesChanged,
                    broadcast,
                    token);

            // Stat-track counters are published only for a target with a user id, and only when
            // the sender is the owner or the current master.
            if (publishTarget != null && !string.IsNullOrWhiteSpace(publishTarget.UserId) && (target == sender.ActorNumber || sender.ActorNumber == room.MasterClientId))
            {
                foreach (System.Collections.DictionaryEntry e in announcements)
                {
                    if (!TryParseSkinBoundProperty(e.Key, out var boundProperty)
                        || boundProperty.Kind != SkinPropertyKind.StatTrack || e.Value == null) continue;
                    try
                    {
                        long count = Convert.ToInt64(e.Value, System.Globalization.CultureInfo.InvariantCulture);
                        // Counts outside 0 to int.MaxValue are skipped. A conversion or publish
                        // error skips only that entry.
                        if (count < 0 || count > int.MaxValue) continue;
                        BoltPresenceBridge.StatTrack(
                            publishTarget.UserId,
                            boundProperty.ItemDefinitionId,
                            boundProperty.InventoryItemId,
                            (int)count);
                    }
                    catch (Exception) { }
                }
            }

            if (target > 0)
            {
                // Keys are compared by their string form without regard to case, so a snapshot is
                // queued for either casing of kills or headshots.
                var announcedKeys = announcements.Keys.Cast<object>()
                    .Select(k => Convert.ToString(k) ?? string.Empty).Where(k => k.Length > 0).ToArray();
                bool hasBattlePassProperty = announcedKeys.Any(k => string.Equals(k, "kills", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(k, "headshots", StringComparison.OrdinalIgnoreCase));
                if (hasBattlePassProperty)
                {
                    PhotonUdpPeerSession? battlePassTarget;
                    lock (room.SyncRoot)
                        room.Players.TryGetValue(target, out battlePassTarget);

                    if (battlePassTarget != null)
                    {
                        // This queues an in-progress snapshot, marked not completed and not won.
                        QueueBattlePassSnapshot(room, battlePassTarget, completed: false, won: false, "actor-props");
                    }
                }
            }

            if (target > 0 && room.IsRanked)
            {
                if (rankedLeavePending)
                {
                    // The leave announcement names a new master only when the master actually
                    // changed. A separate master-switch event follows in that case.
                    await BroadcastLeaveAsync(room, target, true, token, Equals(rankedMasterBefore, rankedMasterAfter) ? null : rankedMasterAfter);
                    if (!Equals(rankedMasterBefore, rankedMasterAfter))
                        await BroadcastMasterSwitchAsync(room, rankedMasterBefore, rankedMasterAfter, token);
                }

                if (announcements.Contains("vote_request"))
                {
                    // A vote request from an actor is handled after its properties have been
                    // broadcast.
                    await HandleRankedVoteAsync(room, announcements["vote_request"], sender, channelId, token);
                }
            }

            if (target == 0 && !room.IsRanked && announcements.Contains("C2"))
            {
                int casualState = 0;
                try { casualState = Convert.ToInt32(announcements["C2"]); } catch { casualState = 0; }
                // Casual rooms schedule post-match recovery for C2 states from LevelUp through
                // NextLevelVoting. The XP event is scheduled only on LevelUp.
                if (casualState >= RankedStateRules.LevelUp && casualState <= RankedStateRules.NextLevelVoting)
                {
                    if (casualState == RankedStateRules.LevelUp)
                        ScheduleXpEvent(room, channelId);
                    SchedulePostMatchRecovery(room, channelId, casualState);
                }
            }

            if (target == 0 && room.IsRanked)
            {
                int state = 0;
                // Without a C2 entry the state stays 0. Only score sync and cancellation can apply
                // in that case.
                if (announcements.Contains("C2")) { try { state = Convert.ToInt32(announcements["C2"]); } catch { state = 0; } }
                lock (room.SyncRoot)
                {
                    if (announcements.Contains("C2")) ObserveUdpRankedStateLocked(room, state);

                    if (announcements.Contains("TrScore") || announcements.Contains("CtScore"))
                    {
                        // Score ownership is initialized before the sync reads team scores from
                        // the announcement.
                        EnsureScoreOwnershipInitializedLocked(room);
                        SynchronizeMatchTeamScoresFromPhysicalLocked(room, announcements);
                    }
                }

                bool cancelled = false;
                if (announcements.Contains("ranked_cancelled"))
                {
                    try { cancelled = Convert.ToBoolean(announcements["ranked_cancelled"]); } catch { }
                }
                // A cancel flag or the GameFailed state stops votes first and then cancels the
                // room. Returning here skips the transition gate.
                if (cancelled || state == RankedStateRules.GameFailed)
                {
                    string reason = state == RankedStateRules.GameFailed
                        ? "client-entered-GameFailed-208"
                        : "client-cancel-request";
                    await StopUdpVotesAsync(room, reason, token);
                    await CancelUdpRankedRoomAsync(room, reason, token);
                    return;
                }
                if (!announcements.Contains("C2")) return;

                // Votes stop on team-swap states, on the end request and on final statistics. This
                // happens before the transition gate runs.
                if ((state >= RankedStateRules.TeamSwapStartRequest && state <= RankedStateRules.TeamSwap) || state == RankedStateRules.RankedGameEndRequest || state == RankedStateRules.FinalStatistics)
                {
                    await StopUdpVotesAsync(room, $"state-{state}", token);
                }
                await RunRankedTransitionGateAsync(room, channelId, state, sender.ActorNumber, token);

                // States from FinalStatistics through WaitForNextGame schedule post-match
                // recovery. LevelUp also schedules the XP event.
                if (state >= RankedStateRules.FinalStatistics && state <= RankedStateRules.WaitForNextGame)
                {
                    if (state == RankedStateRules.LevelUp)
                        ScheduleXpEvent(room, channelId);
                    SchedulePostMatchRecovery(room, channelId, state);
                }
            }
        }
    }
}
