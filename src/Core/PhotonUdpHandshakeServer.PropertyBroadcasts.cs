/*
 * Applies room and actor property changes for a UDP game room and sends PropertiesChanged events
 * to its active players. It also holds ranked-match steps: a one-time warmup reset of combat
 * counters, a physical team swap tied to a swap cycle (with a delayed scheduled run), and
 * structural value comparison for expected-property checks. Room state is guarded by room.SyncRoot
 * and actor properties by session.SyncRoot, always taken in that order when nested. Each method
 * changes state and snapshots recipients inside the lock, then awaits the sends after releasing
 * it, because an await cannot sit inside a lock block.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Byte keys IsOpen and IsVisible go to the room's own fields. Every other key goes to
    /// CustomProperties, and a null value removes the key. The event then echoes every changed
    /// entry, nulls included, so clients also learn about removals.
    /// </summary>
    private async Task BroadcastUdpRoomPropertiesAsync(UdpGameRoom room, byte channelId, IDictionary changed, CancellationToken token)
    {
        PhotonUdpPeerSession[] recipients;
        lock (room.SyncRoot)
        {
            foreach (DictionaryEntry entry in changed)
            {
                if (entry.Key is byte b)
                {
                    if (b == RoomProperties.IsOpen)
                    {
                        room.IsOpen = Convert.ToBoolean(entry.Value);
                        continue;
                    }
                    if (b == RoomProperties.IsVisible)
                    {
                        room.IsVisible = Convert.ToBoolean(entry.Value);
                        continue;
                    }
                }
                if (entry.Value == null)
                    room.CustomProperties.Remove(entry.Key);
                else
                    room.CustomProperties[entry.Key] = CloneWireValue(entry.Value);
            }
            // Recipients are copied to an array inside the lock so that the send loop does not
            // enumerate Players while other threads change it. Inactive players get no event.
            recipients = room.Players.Values.Where(x => !x.IsInactive).ToArray();
        }

        // The event table is built from the caller's values, not from room state, so IsOpen sent
        // as int 1 is echoed as 1, not as the converted bool.
        Hashtable gameProperties = new();
        foreach (DictionaryEntry entry in changed)
            gameProperties[entry.Key] = CloneWireValue(entry.Value);

        Dictionary<byte, object?> eventParams = new()
        {
            [ParameterCode.ActorNr] = 0,
            [ParameterCode.TargetActorNr] = 0,
            [ParameterCode.Properties] = gameProperties
        };

        // Sends run one after another, and the same eventParams instance is shared by all of them.
        // An exception from one send ends the loop, so later recipients are skipped.
        foreach (PhotonUdpPeerSession recipient in recipients)
            await SendEventAsync(recipient, channelId, PhotonEventCode.PropertiesChanged, eventParams, true, token);
    }

    /// <summary>
    /// Works like the unconditional broadcast but first checks the state. The room-state check and
    /// the changes happen under one lock, so nothing else holding SyncRoot can change the state
    /// between them. It returns false with nothing changed or sent if the room is deleting or its
    /// state is not expectedState, and returns true after all sends.
    /// </summary>
    private async Task<bool> TryBroadcastUdpRoomPropertiesIfStateAsync(UdpGameRoom room, byte channelId, int expectedState, IDictionary changed, CancellationToken token)
    {
        PhotonUdpPeerSession[] recipients;
        Hashtable gameProperties = new();
        lock (room.SyncRoot)
        {
            if (room.IsDeleting || GetUdpRoomState(room) != expectedState)
                return false;

            foreach (DictionaryEntry entry in changed)
            {
                if (entry.Key is byte code && code == RoomProperties.IsOpen)
                {
                    room.IsOpen = Convert.ToBoolean(entry.Value);
                    // The converted bool is echoed here rather than the raw value, so a client
                    // sending 1 sees true in the event.
                    gameProperties[entry.Key] = room.IsOpen;
                    continue;
                }

                if (entry.Key is byte visibleCode && visibleCode == RoomProperties.IsVisible)
                {
                    room.IsVisible = Convert.ToBoolean(entry.Value);
                    gameProperties[entry.Key] = room.IsVisible;
                    continue;
                }

                if (entry.Value == null)
                    room.CustomProperties.Remove(entry.Key);
                else
                    room.CustomProperties[entry.Key] = CloneWireValue(entry.Value);

                // Null values are still echoed so that clients remove the key too.
                gameProperties[entry.Key] = CloneWireValue(entry.Value);
            }

            recipients = room.Players.Values.Where(x => !x.IsInactive).ToArray();
        }

        Dictionary<byte, object?> eventParams = new()
        {
            [ParameterCode.ActorNr] = 0,
            [ParameterCode.TargetActorNr] = 0,
            [ParameterCode.Properties] = gameProperties
        };
        foreach (PhotonUdpPeerSession recipient in recipients)
            await SendEventAsync(recipient, channelId, PhotonEventCode.PropertiesChanged, eventParams, true, token);

        return true;
    }

    /// <summary>
    /// Only broadcasts; it does not store anything on the session. Callers must already have
    /// written session.CustomActorProperties, as the reset and swap methods do. TargetActorNr
    /// carries the actor whose properties changed.
    /// </summary>
    private async Task BroadcastUdpActorPropertiesAsync(UdpGameRoom room, byte channelId, int actorNumber, IDictionary changed, CancellationToken token)
    {
        PhotonUdpPeerSession[] recipients;
        lock (room.SyncRoot)
            recipients = room.Players.Values.Where(x => !x.IsInactive).ToArray();

        Hashtable actorProperties = new();
        foreach (DictionaryEntry entry in changed)
            actorProperties[entry.Key] = CloneWireValue(entry.Value);

        Dictionary<byte, object?> eventParams = new()
        {
            [ParameterCode.ActorNr] = 0,
            [ParameterCode.TargetActorNr] = actorNumber,
            [ParameterCode.Properties] = actorProperties
        };

        foreach (PhotonUdpPeerSession recipient in recipients)
            await SendEventAsync(recipient, channelId, PhotonEventCode.PropertiesChanged, eventParams, true, token);
    }

    /// <summary>
    /// Runs at most once per RankedRuntime, guarded by LiveCombatStatsResetDone. For each player
    /// with a user id it records the current raw counters as baselines and zeroes the visible
    /// counters. Broadcasts happen after the room lock is released.
    /// </summary>
    private async Task ResetUdpRankedWarmupCombatStatsAsync(UdpGameRoom room, byte channelId, CancellationToken token)
    {
        var updates = new List<(int Actor, Hashtable Table)>();

        lock (room.SyncRoot)
        {
            // The ranked runtime is created on demand, with its mode detected from custom property
            // "C0" and the room name.
            room.RankedRuntime ??= new UdpRankedRuntime
            {
                Mode = RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name)
            };

            if (room.RankedRuntime.LiveCombatStatsResetDone)
                return;

            // The flag is set before the loop, so a concurrent or repeated call returns at once.
            room.RankedRuntime.LiveCombatStatsResetDone = true;

            foreach (PhotonUdpPeerSession session in room.Players.Values)
            {
                // Sessions without a user id get no baseline, no reset and no broadcast. Inactive
                // sessions are not filtered out here, so they are still reset.
                if (string.IsNullOrWhiteSpace(session.UserId))
                    continue;

                // A player with no participant entry yet is registered from its current session.
                if (!room.RankedRuntime.Participants.TryGetValue(session.UserId, out UdpRankedParticipantRuntime runtime) || runtime == null)
                    runtime = RegisterParticipantFromExistingSessionLocked(room, session);

                // Negative values are clamped to 0.
                int kills = Math.Max(0, GetUdpActorInt(session, "kills", 0));
                int roundKills = Math.Max(0, GetUdpActorInt(session, "round_kills", 0));
                int headshots = Math.Max(0, GetUdpActorInt(session, "headshots", 0));
                // "death" falls back to "deaths", and "damage" falls back to "total_damage". For
                // example, with "death" missing and "deaths" = 3, deaths is 3.
                int deaths = Math.Max(0, GetUdpActorInt(session, "death", GetUdpActorInt(session, "deaths", 0)));
                int assists = Math.Max(0, GetUdpActorInt(session, "assists", 0));
                int score = Math.Max(0, GetUdpActorInt(session, "score", 0));
                int mvp = Math.Max(0, GetUdpActorInt(session, "mvp", 0));
                int damage = Math.Max(0, GetUdpActorInt(session, "damage", GetUdpActorInt(session, "total_damage", 0)));

                // Baselines keep the raw totals from the moment of reset, and the cached per-match
                // values start again from 0.
                runtime.CombatBaselineCaptured = true;
                runtime.KillsBaseline = kills;
                runtime.DeathsBaseline = deaths;
                runtime.AssistsBaseline = assists;
                runtime.ScoreBaseline = score;
                runtime.MvpBaseline = mvp;
                runtime.DamageBaseline = damage;
                runtime.CachedKills = 0;
                runtime.CachedDeaths = 0;
                runtime.CachedAssists = 0;
                runtime.CachedScore = 0;
                runtime.CachedMvp = 0;
                runtime.CachedDamage = 0;

                // The battle-pass counter is replaced, not merged. Its last raw values are the
                // totals read before the reset.
                room.BattlePassCounters[session.UserId] = new BattlePassCounter
                {
                    LastRawKills = kills,
                    LastRawRoundKills = roundKills,
                    LastRawHeadshots = headshots,
                    AccumKills = 0,
                    AccumRoundKills = 0,
                    AccumHeadshots = 0
                };

                // Both spellings of the death and damage keys are zeroed, so either key reads 0
                // afterwards.
                Hashtable resetTable = new()
                {
                    ["kills"] = 0,
                    ["round_kills"] = 0,
                    ["headshots"] = 0,
                    ["death"] = 0,
                    ["deaths"] = 0,
                    ["assists"] = 0,
                    ["score"] = 0,
                    ["mvp"] = 0,
                    ["damage"] = 0,
                    ["total_damage"] = 0
                };

                // Nested inside the room lock: the order is room first, then session.
                lock (session.SyncRoot)
                {
                    foreach (DictionaryEntry entry in resetTable)
                        session.CustomActorProperties[entry.Key] = entry.Value;
                }

                updates.Add((session.ActorNumber, resetTable));
                room.RankedRuntime.AddEvent("WarmupCombatReset", session.UserId, $"actor={session.ActorNumber};baseline={kills}/{deaths}/{assists}/{score}");
            }
        }

        // Each actor's broadcast failure is swallowed so that the remaining actors still get their
        // updates.
        foreach ((int actor, Hashtable table) in updates)
        {
            try { await BroadcastUdpActorPropertiesAsync(room, channelId, actor, table, token); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Moves active players to the other side once per TeamSwapCycleId, recording completion in
    /// LastPhysicalTeamSwapCycleId. When that cycle is already done, the player loop runs over
    /// nothing, but the pending score remap below can still run.
    /// </summary>
    private async Task ApplyUdpRankedPhysicalTeamSwapAsync(UdpGameRoom room, byte channelId, CancellationToken token)
    {
        var changedActors = new List<(int Actor, byte OldTeam, byte NewTeam)>();
        bool scoreFallback = false;
        int fallbackTrScore = 0;
        int fallbackCtScore = 0;
        bool fallbackSwapped = false;
        int cycle;

        lock (room.SyncRoot)
        {
            room.RankedRuntime ??= new UdpRankedRuntime
            {
                Mode = RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name)
            };

            cycle = room.RankedRuntime.TeamSwapCycleId;
            bool physicalAlreadyDone = room.RankedRuntime.LastPhysicalTeamSwapCycleId == cycle;
            foreach (KeyValuePair<int, PhotonUdpPeerSession> kv in physicalAlreadyDone ? Enumerable.Empty<KeyValuePair<int, PhotonUdpPeerSession>>() : room.Players)
            {
                PhotonUdpPeerSession session = kv.Value;
                if (session.IsInactive)
                    continue;

                // The defaults are team 0 and match_team 255. A stored entry in RankedMatchTeams
                // overrides the actor property.
                byte current = GetUdpActorByte(session, "team", 0);
                byte matchTeam = GetUdpActorByte(session, "match_team", 255);
                if (!string.IsNullOrWhiteSpace(session.UserId) && room.RankedMatchTeams.TryGetValue(session.UserId, out byte storedMatchTeam))
                    matchTeam = storedMatchTeam;

                // A match team of 0 or 1 is resolved through the room's current side mapping. Any
                // other value just flips sides: current 1 gives 2, current 2 gives 1, anything
                // else gives 0.
                byte desired = matchTeam <= 1
                    ? ResolveCurrentTeamForMatchTeamLocked(room, matchTeam)
                    : current == 1 ? (byte)2
                    : current == 2 ? (byte)1
                    : (byte)0;

                // Only actors now on team 1 or 2 who end up on the other of those two are changed.
                // For example, current 0 or desired equal to current is skipped.
                if (!(current == 1 || current == 2) || !(desired == 1 || desired == 2) || desired == current)
                    continue;

                lock (session.SyncRoot)
                    session.CustomActorProperties["team"] = desired;
                if (!string.IsNullOrWhiteSpace(session.UserId) && room.RankedRuntime.Participants.TryGetValue(session.UserId, out UdpRankedParticipantRuntime runtime))
                {
                    runtime.MatchTeam = matchTeam;
                    runtime.CurrentTeam = desired;
                }
                changedActors.Add((kv.Key, current, desired));
            }

            // The cycle is marked done and logged even when no actor changed, in which case the
            // actors list in the log is empty.
            if (!physicalAlreadyDone)
            {
                room.RankedRuntime.LastPhysicalTeamSwapCycleId = cycle;
                room.RankedRuntime.AddEvent("PhysicalTeamSwapApplied", "", $"cycle={cycle};actors={string.Join(",", changedActors.Select(x => $"{x.Actor}:{x.OldTeam}->{x.NewTeam}"))}");
            }

            // When a score remap is pending for this same cycle, the TR and CT scores are taken
            // from the stable match-team scores through the current side mapping. For example,
            // CurrentTrMatchTeam=1, team0=5 and team1=7 give TR 7 and CT 5.
            if (room.RankedRuntime.ScoreSideSwapPending && room.RankedRuntime.ScoreSideSwapPendingCycle == cycle)
            {
                fallbackTrScore = room.RankedRuntime.CurrentTrMatchTeam == 0 ? room.RankedRuntime.MatchTeam0Score : room.RankedRuntime.MatchTeam1Score;
                fallbackCtScore = room.RankedRuntime.CurrentCtMatchTeam == 0 ? room.RankedRuntime.MatchTeam0Score : room.RankedRuntime.MatchTeam1Score;
                fallbackSwapped = room.RankedRuntime.SidesSwapped;
                scoreFallback = true;
            }
        }

        // For each moved actor, the new team is broadcast to everyone, then event code 24 goes
        // only to that actor with content [true, old, new, actor].
        foreach ((int actor, byte oldTeam, byte newTeam) in changedActors)
        {
            await BroadcastUdpActorPropertiesAsync(room, channelId, actor, new Hashtable { ["team"] = newTeam }, token);

            Dictionary<byte, object?> swapEvent = new()
            {
                [ParameterCode.ActorNr] = actor,
                [ParameterCode.CustomEventContent] = new object[] { true, oldTeam, newTeam, actor }
            };
            // The player is looked up again because they may have left or gone inactive during the
            // earlier awaits.
            PhotonUdpPeerSession? recipient;
            lock (room.SyncRoot)
                room.Players.TryGetValue(actor, out recipient);
            if (recipient != null && !recipient.IsInactive)
                await SendEventAsync(recipient, channelId, 24, swapEvent, true, token);
        }

        if (scoreFallback)
        {
            // These scores go through the room broadcast, so they are also stored in
            // CustomProperties.
            await BroadcastUdpRoomPropertiesAsync(room, channelId, new Hashtable
            {
                ["TrScore"] = fallbackTrScore,
                ["CtScore"] = fallbackCtScore,
                ["swapped_team"] = fallbackSwapped
            }, token);

            lock (room.SyncRoot)
            {
                // The pending flag is cleared only if no new cycle has begun while the broadcast
                // was awaited.
                if (room.RankedRuntime != null && room.RankedRuntime.ScoreSideSwapPendingCycle == cycle)
                {
                    room.RankedRuntime.ScoreSideSwapPending = false;
                    room.RankedRuntime.PendingScoreRemapUtc = null;
                    room.RankedRuntime.AddEvent("PhysicalScoreRemapFallback", "", $"cycle={cycle};tr={fallbackTrScore};ct={fallbackCtScore};stable={room.RankedRuntime.MatchTeam0Score}:{room.RankedRuntime.MatchTeam1Score}");
                }
            }
        }
    }

    /// <summary>
    /// Captures the current cycle, then runs the physical swap in the background after 350 ms. It
    /// runs only if the room still exists, the cycle has not moved on, the swap route has been
    /// sent, and the state is still one of the three team-swap states. Without a ranked runtime
    /// nothing is scheduled. The run uses no cancellation and ignores all exceptions.
    /// </summary>
    private void ScheduleUdpRankedPost112SwapCompletion(UdpGameRoom room, byte channelId)
    {
        int cycle;
        lock (room.SyncRoot)
        {
            if (room.RankedRuntime == null)
                return;
            cycle = room.RankedRuntime.TeamSwapCycleId;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(350);
                bool due;
                lock (room.SyncRoot)
                {
                    int state = GetUdpRoomState(room);
                    due = !room.IsDeleting &&
                          room.RankedRuntime != null &&
                          room.RankedRuntime.TeamSwapCycleId == cycle &&
                          room.RankedRuntime.TeamSwapRouteSent &&
                          (state == RankedStateRules.TeamSwapStartRequest || state == RankedStateRules.TeamSwap || state == RankedStateRules.TeamSwapEnd);
                }
                if (!due)
                    return;

                await ApplyUdpRankedPhysicalTeamSwapAsync(room, channelId, CancellationToken.None);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Structural equality for wire values. Dictionaries match when they have equal counts and
    /// every key of right is in left with an equal value. Arrays are compared element by element,
    /// so int[]{1} equals long[]{1}. Values of the same type use Equals. Mixed integer types are
    /// compared as decimal, so byte 3 equals int 3. Any other mix, such as float and double or bool
    /// and int, is unequal.
    /// </summary>
    private static bool PhotonValueEquals(object? left, object? right)
    {
        if (ReferenceEquals(left, right))
            return true;
        if (left == null || right == null)
            return false;

        if (left is IDictionary leftDict && right is IDictionary rightDict)
        {
            if (leftDict.Count != rightDict.Count)
                return false;
            foreach (DictionaryEntry entry in rightDict)
            {
                if (!leftDict.Contains(entry.Key) || !PhotonValueEquals(leftDict[entry.Key], entry.Value))
                    return false;
            }
            return true;
        }

        if (left is Array leftArray && right is Array rightArray)
        {
            if (leftArray.Length != rightArray.Length)
                return false;
            for (int i = 0; i < leftArray.Length; i++)
            {
                if (!PhotonValueEquals(leftArray.GetValue(i), rightArray.GetValue(i)))
                    return false;
            }
            return true;
        }

        if (left.GetType() == right.GetType())
            return left.Equals(right);

        try
        {
            if ((left is byte || left is sbyte || left is short || left is ushort || left is int || left is uint || left is long || left is ulong) &&
                (right is byte || right is sbyte || right is short || right is ushort || right is int || right is uint || right is long || right is ulong))
            {
                return Convert.ToDecimal(left) == Convert.ToDecimal(right);
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// A null or empty expected set always matches. Extra keys in actual are ignored, and the first
    /// mismatching key in expected's enumeration order is reported.
    /// </summary>
    private static bool MatchesExpected(IDictionary actual, IDictionary? expected, out object? mismatchKey)
    {
        mismatchKey = null;
        if (expected == null || expected.Count == 0)
            return true;
        foreach (DictionaryEntry entry in expected)
        {
            if (!actual.Contains(entry.Key) || !PhotonValueEquals(actual[entry.Key], entry.Value))
            {
                mismatchKey = entry.Key;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Well-known byte keys are read from the room's own fields rather than CustomProperties.
    /// PlayerCount uses the active count, and ExpectedUsers is compared as an array element by
    /// element. Because IsOpen is a bool field, an expected value of int 1 does not match true.
    /// </summary>
    private static bool MatchesExpectedRoom(UdpGameRoom room, IDictionary? expected, out object? mismatchKey)
    {
        mismatchKey = null;
        if (expected == null || expected.Count == 0)
            return true;
        foreach (DictionaryEntry entry in expected)
        {
            object? actualValue;
            bool actualContains;
            if (entry.Key is byte b)
            {
                switch (b)
                {
                    case RoomProperties.MasterClientId:
                        actualValue = room.MasterClientId;
                        actualContains = true;
                        break;
                    case RoomProperties.PlayerCount:
                        actualValue = GetActivePlayerCount(room);
                        actualContains = true;
                        break;
                    case RoomProperties.MaxPlayers:
                        actualValue = room.MaxPlayers;
                        actualContains = true;
                        break;
                    case RoomProperties.IsOpen:
                        actualValue = room.IsOpen;
                        actualContains = true;
                        break;
                    case RoomProperties.IsVisible:
                        actualValue = room.IsVisible;
                        actualContains = true;
                        break;
                    case RoomProperties.CleanupCacheOnLeave:
                        actualValue = room.CleanupCacheOnLeave;
                        actualContains = true;
                        break;
                    case RoomProperties.PlayerTtl:
                        actualValue = room.PlayerTtl;
                        actualContains = true;
                        break;
                    case RoomProperties.EmptyRoomTtl:
                        actualValue = room.EmptyRoomTtl;
                        actualContains = true;
                        break;
                    case RoomProperties.ExpectedUsers:
                        actualValue = room.ExpectedUsers.ToArray();
                        actualContains = true;
                        break;
                    // Byte keys not listed above are looked up in CustomProperties, the same as
                    // keys of any other type.
                    default:
                        actualContains = room.CustomProperties.Contains(entry.Key);
                        actualValue = actualContains ? room.CustomProperties[entry.Key] : null;
                        break;
                }
            }
            else
            {
                actualContains = room.CustomProperties.Contains(entry.Key);
                actualValue = actualContains ? room.CustomProperties[entry.Key] : null;
            }
            if (!actualContains || !PhotonValueEquals(actualValue, entry.Value))
            {
                mismatchKey = entry.Key;
                return false;
            }
        }
        return true;
    }
}
