/*
 * Turns room and player state into the Hashtables sent as Photon actor and room properties, and
 * enforces team and money rules for UDP game rooms. Ranked rooms have a lifecycle: once enough
 * active players are present, StartRankedLifecycleIfReady closes the room, seeds the ranked flags
 * and broadcasts them in the background. Later, ResumeUdpRankedExternalGateIfReadyAsync hands
 * supported ranked states to the transition gate. Team requests go through
 * TryAuthorizeUdpTeamChange or TryResolveUdpAutoTeam, and their outcome is applied and
 * acknowledged by SendUdpTeamChangeResultAsync. Money events change the sender's "money" actor
 * property under the player's lock, and the purchase and refund results are cached per
 * transaction.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SwissRealtimeServer.Core
{
    internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
    {
        /// <summary>
        /// Builds one player's property table. NickName and UserId come first, and both fall back
        /// to actor-number forms when UserId is null, so actor 3 gets "Player3" and "user-3".
        /// Custom actor properties are then merged under the player's lock. They cannot override
        /// the reserved UserId or IsInactive keys, but they can override NickName. When
        /// compactForPhoton is set, the "pidev" and "avatar" string keys are left out.
        /// </summary>
        private Hashtable BuildActorProperties(PhotonUdpPeerSession player, bool compactForPhoton = false)
        {
            var properties = new Hashtable
            {
                [ActorProperties.NickName] = player.UserId ?? $"Player{player.ActorNumber}",
                [ActorProperties.UserId] = player.UserId ?? $"user-{player.ActorNumber}"
            };
            // IsInactive is only written when it is true, so active players carry no such key at
            // all.
            if (player.IsInactive)
            {
                properties[ActorProperties.IsInactive] = true;
            }

            lock (player.SyncRoot)
            {
                foreach (DictionaryEntry entry in player.CustomActorProperties)
                {
                    if (entry.Key is byte reservedKey
                        && (reservedKey == ActorProperties.UserId || reservedKey == ActorProperties.IsInactive))
                    {
                        continue;
                    }
                    if (compactForPhoton
                        && entry.Key is string stringKey
                        && (string.Equals(stringKey, "pidev", StringComparison.Ordinal)
                            || string.Equals(stringKey, "avatar", StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    // Each value goes through CloneWireValue before it is placed in the returned
                    // table, instead of being taken straight from the player's stored entry.
                    properties[entry.Key] = CloneWireValue(entry.Value);
                }
            }

            return properties;
        }

        /// <summary>
        /// Returns a table keyed by actor number, holding each player's properties and filled in
        /// ascending actor order. The room lock is held while each player's lock is taken, so the
        /// order is room first, then player.
        /// </summary>
        private Hashtable BuildAllActorProperties(UdpGameRoom room, bool compactForPhoton = false)
        {
            var result = new Hashtable();

            lock (room.SyncRoot)
            {
                foreach (var (actorNumber, player) in room.Players.OrderBy(static x => x.Key))
                {
                    result[actorNumber] = BuildActorProperties(player, compactForPhoton);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the room property table under the room lock. The well-known room keys are written
        /// first and the custom properties after them, so a custom entry with the same key replaces
        /// the built-in value.
        /// </summary>
        private Hashtable BuildGameProperties(UdpGameRoom room)
        {
            var properties = new Hashtable();

            lock (room.SyncRoot)
            {
                properties[RoomProperties.MaxPlayers] = room.MaxPlayers;
                properties[RoomProperties.IsOpen] = room.IsOpen;
                properties[RoomProperties.IsVisible] = room.IsVisible;
                // The active count is capped at 255 before the cast, so 300 active players would
                // be sent as 255 rather than wrapping to 44.
                properties[RoomProperties.PlayerCount] = (byte)Math.Min(byte.MaxValue, GetActivePlayerCount(room));
                properties[RoomProperties.MasterClientId] = room.MasterClientId;
                properties[RoomProperties.CleanupCacheOnLeave] = room.CleanupCacheOnLeave;
                properties[RoomProperties.PlayerTtl] = room.PlayerTtl;
                properties[RoomProperties.EmptyRoomTtl] = room.EmptyRoomTtl;

                // ExpectedUsers is only included when it is non-empty. Clients see no key at all,
                // rather than an empty array, when nobody is expected.
                if (room.ExpectedUsers.Count > 0)
                {
                    properties[RoomProperties.ExpectedUsers] = room.ExpectedUsers.ToArray();
                }

                foreach (DictionaryEntry entry in room.CustomProperties)
                {
                    properties[entry.Key] = CloneWireValue(entry.Value);
                }
            }

            return properties;
        }

        private Task SendRoomBootstrapAsync(PhotonUdpPeerSession joined, byte channelId, CancellationToken token)
        {
            return SendPhotonJoinTransactionPrefixAsync(joined, channelId, token);
        }

        /// <summary>
        /// Reads every value it needs in one snapshot under the room lock, then awaits the gate
        /// outside the lock. It returns without action when the room is being deleted or
        /// ranked_cancelled is set, when there are fewer active players than required, when there
        /// is no positive master actor, or when the state is not one of the three start, swap or
        /// end requests.
        /// </summary>
        private async Task ResumeUdpRankedExternalGateIfReadyAsync(UdpGameRoom room, byte channelId, CancellationToken token)
        {
            int state;
            int activePlayers;
            int requiredPlayers;
            int masterActorId;
            lock (room.SyncRoot)
            {
                if (room.IsDeleting || GetUdpRoomBool(room, "ranked_cancelled", false))
                {
                    return;
                }

                state = GetUdpRoomState(room);
                activePlayers = GetActivePlayerCount(room);
                requiredPlayers = GetRankedRequiredPlayers(room);
                masterActorId = room.MasterClientId;
            }

            if (activePlayers < requiredPlayers || masterActorId <= 0)
            {
                return;
            }

            bool supportedState = state == RankedStateRules.RankedGameStartRequest
                || state == RankedStateRules.TeamSwapStartRequest
                || state == RankedStateRules.RankedGameEndRequest;
            if (!supportedState)
            {
                return;
            }

            await RunRankedTransitionGateAsync(room, channelId, state, masterActorId, token);
        }

        /// <summary>
        /// Starts the ranked lifecycle at most once per room. The LifecycleStarted check and set
        /// happen together under the room lock, so concurrent callers cannot both pass. Player and
        /// empty-room TTLs are only ever raised to the configured ranked minimums, never lowered.
        /// The room is closed and hidden, and the ranked flags are reset. The caller does not wait
        /// for the broadcast, which runs in a background task.
        /// </summary>
        private void StartRankedLifecycleIfReady(UdpGameRoom room, byte channelId, CancellationToken serverToken)
        {
            var requiredPlayers = GetRankedRequiredPlayers(room);
            lock (room.SyncRoot)
            {
                var activePlayers = GetActivePlayerCount(room);
                if (room.LifecycleStarted || activePlayers < requiredPlayers)
                {
                    return;
                }

                room.LifecycleStarted = true;
                room.PlayerTtl = Math.Max(room.PlayerTtl, _server.RankedOptions.PlayerTtlMs);
                room.EmptyRoomTtl = Math.Max(room.EmptyRoomTtl, _server.RankedOptions.EmptyRoomTtlMs);
                room.IsOpen = false;
                room.IsVisible = false;
                room.CustomProperties["C6"] = 0;
                room.CustomProperties["ranked_approved"] = false;
                room.CustomProperties["ranked_cancelled"] = false;
                // An existing non-blank ranked_match_id is kept. Otherwise the id is freshly
                // generated when unreserved rooms are allowed, and is the room name when they are
                // not.
                if (!room.CustomProperties.Contains("ranked_match_id") || string.IsNullOrWhiteSpace(Convert.ToString(room.CustomProperties["ranked_match_id"])))
                {
                    room.CustomProperties["ranked_match_id"] = _server.RankedStore.AllowUnreservedRankedRooms
                        ? CreateFreshUnreservedRankedMatchId(room.Name, Convert.ToString(room.CustomProperties["C0"]))
                        : room.Name;
                }

                room.CustomProperties["ranked_finalized"] = false;
                // Marks that the roster has been ready, keeping the first ready time if one was
                // already recorded.
                if (room.RankedRuntime is not null)
                {
                    room.RankedRuntime.RosterEverReady = true;
                    room.RankedRuntime.RosterReadyUtc ??= DateTime.UtcNow;
                }
            }

            // The task is started with CancellationToken.None so it always runs, and serverToken
            // only cancels the broadcast itself.
            _ = Task.Run(async () =>
            {
                try
                {
                    string matchId;
                    lock (room.SyncRoot)
                    {
                        // The match id is read again under the lock, because it was set inside the
                        // earlier locked block and may since have changed.
                        matchId = Convert.ToString(room.CustomProperties["ranked_match_id"]) ?? room.Name;
                    }
                    var properties = new Hashtable
                    {
                        ["C6"] = 0,
                        ["ranked_approved"] = false,
                        ["ranked_cancelled"] = false,
                        ["ranked_match_id"] = matchId,
                        [RoomProperties.IsOpen] = false,
                        [RoomProperties.IsVisible] = false
                    };
                    await BroadcastUdpRoomPropertiesAsync(room, channelId, properties, serverToken);
                }
                catch (OperationCanceledException) when (serverToken.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                    // Any failure other than server shutdown clears LifecycleStarted, so a later
                    // call can try the start and the broadcast again.
                    lock (room.SyncRoot)
                    {
                        room.LifecycleStarted = false;
                    }
                }
            }, CancellationToken.None);
        }


        /// <summary>
        /// True only when the room's AppVersion starts with the shown prefix, compared
        /// case-insensitively.
        /// </summary>
        private static bool UsesRankedStateContract(UdpGameRoom room)
        {
            return room.AppVersion.StartsWith("0.16.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works out how many active players a ranked room needs before it starts, and always
        /// returns a value between 1 and the mode's capacity. A reserved allowed-user list takes
        /// precedence over everything else. Otherwise the configured per-mode default applies, and
        /// the first positive environment variable in the mode's list overrides it. Example: a 5v5
        /// room whose RequiredPlayers5v5 is 0, with no variable set and 4 expected users, requires
        /// 4.
        /// </summary>
        private int GetRankedRequiredPlayers(UdpGameRoom room)
        {
            var mode = room.RankedRuntime?.Mode
                ?? RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name);
            int capacity = GetRankedCapacity(mode);

            // When allowed users are reserved for a ranked room, use that exact roster
            // as the gate even when the client advertises more room slots.
            if (room.RankedAllowedUsers.Count > 0)
            {
                return Math.Clamp(room.RankedAllowedUsers.Count, 1, capacity);
            }

            int defaultRequired = mode == RankedModeKind.RankedDuel
                ? 2
                : mode == RankedModeKind.Ranked2v2
                    ? _server.RankedOptions.RequiredPlayers2v2
                    : _server.RankedOptions.RequiredPlayers5v5;

            var environmentNames = mode == RankedModeKind.RankedDuel
                ? new[] { "RANKED_DUEL_REQUIRED_PLAYERS", "UDP_RANKED_DUEL_REQUIRED_PLAYERS", "BOLT_RANKED_DUEL_REQUIRED_PLAYERS" }
                : mode == RankedModeKind.Ranked2v2
                    ? new[] { "RANKED_2V2_REQUIRED_PLAYERS", "UDP_RANKED_2V2_REQUIRED_PLAYERS", "BOLT_RANKED_2V2_REQUIRED_PLAYERS" }
                    : new[] { "RANKED_5V5_REQUIRED_PLAYERS", "UDP_RANKED_5V5_REQUIRED_PLAYERS", "BOLT_RANKED_5V5_REQUIRED_PLAYERS" };
            // Environment variables are read on every call, and the first one that parses to a
            // positive integer wins; later names are not checked.
            foreach (var environmentName in environmentNames)
            {
                if (int.TryParse(Environment.GetEnvironmentVariable(environmentName), out var configured) && configured > 0)
                {
                    defaultRequired = configured;
                    break;
                }
            }

            if (defaultRequired <= 0 && room.ExpectedUsers.Count > 0)
                defaultRequired = room.ExpectedUsers.Count;
            // This is the last fallback, used when both configuration and ExpectedUsers give no
            // positive count.
            if (defaultRequired <= 0)
                defaultRequired = mode == RankedModeKind.RankedDuel ? 2 : mode == RankedModeKind.Ranked2v2 ? 2 : 3;
            return Math.Clamp(defaultRequired, 1, capacity);
        }

        /// <summary>
        /// Gives the player cap for a mode. A duel is always 2, and the other modes use their
        /// configured value limited to the mode maximum of 4 or 10. Example: Capacity2v2 = 6 gives
        /// 4, and Capacity2v2 = 0 also gives 4.
        /// </summary>
        private int GetRankedCapacity(RankedModeKind mode)
        {
            int configured = mode == RankedModeKind.RankedDuel
                ? 2
                : mode == RankedModeKind.Ranked2v2
                    ? _server.RankedOptions.Capacity2v2
                    : _server.RankedOptions.Capacity5v5;
            int modeCap = mode == RankedModeKind.RankedDuel ? 2 : mode == RankedModeKind.Ranked2v2 ? 4 : 10;
            return Math.Clamp(configured <= 0 ? modeCap : configured, 1, modeCap);
        }

        /// <summary>
        /// Uses the mode recorded on the ranked runtime when there is one, and otherwise detects it
        /// from the room's "C0" property and its name.
        /// </summary>
        private int GetRankedCapacity(UdpGameRoom room)
        {
            return GetRankedCapacity(room.RankedRuntime?.Mode
                ?? RankedModeRules.Detect(Convert.ToString(room.CustomProperties["C0"]), room.Name));
        }

        /// <summary>
        /// Prepares a ranked player's actor properties; the player must have a user id. A missing
        /// or out-of-range match team is an error when the room has a roster hash. Without one, the
        /// player is placed on the smaller match team, with ties going to 0. Example: two players
        /// on 0 and one on 1 puts the new player on 1. The player's current team, participation
        /// flag, disconnect cause and, in early states, starting money are then written.
        /// </summary>
        private static void EnsureUdpRankedActorProperties(UdpGameRoom room, PhotonUdpPeerSession player)
        {
            if (string.IsNullOrWhiteSpace(player.UserId))
                throw new InvalidOperationException("ranked user id missing for room=" + room.Name);
            if (!room.RankedMatchTeams.TryGetValue(player.UserId, out var matchTeam) || matchTeam > 1)
            {
                if (!string.IsNullOrWhiteSpace(room.RankedRosterHash))
                    throw new InvalidOperationException("ranked match-team missing for room=" + room.Name + " player=" + player.UserId);
                int matchTeamZero = room.RankedMatchTeams.Values.Count(static x => x == 0);
                int matchTeamOne = room.RankedMatchTeams.Values.Count(static x => x == 1);
                matchTeam = (byte)(matchTeamZero > matchTeamOne ? 1 : 0);
                room.RankedMatchTeams[player.UserId] = matchTeam;
            }

            lock (player.SyncRoot)
            {
                player.CustomActorProperties["match_team"] = matchTeam;
                // Before the match-team scores are initialized, match team 0 maps to team 1 and
                // match team 1 maps to team 2. After that, the mapping is resolved from the room.
                byte currentTeam = room.RankedRuntime?.MatchTeamScoresInitialized == true
                    ? ResolveCurrentTeamForMatchTeamLocked(room, matchTeam)
                    : matchTeam == 0 ? (byte)1 : (byte)2;
                player.CustomActorProperties["team"] = currentTeam;
                player.CustomActorProperties["conf_particip"] = true;
                player.CustomActorProperties["disconnect_cause"] = (byte)0;
                int currentState = GetUdpRoomState(room);
                bool moneyInitializationState = currentState is 1 or 2
                    or RankedStateRules.WaitingPlayers or RankedStateRules.Warmup or RankedStateRules.WaitingWarmup
                    or RankedStateRules.Starting or RankedStateRules.RankedGameStartRequest;
                if (moneyInitializationState && !player.CustomActorProperties.Contains("money"))
                {
                    // Initialize the player's money from their team's cap only when the
                    // field is absent; never overwrite a value already set by the server.
                    var teamCap = currentTeam == 2
                        ? GetUdpRoomInt(room, "CtMaxMoney", MoneyHardMax)
                        : GetUdpRoomInt(room, "TrMaxMoney", MoneyHardMax);
                    // Here a non-positive team cap clamps to 0, whereas GetUdpMoneyCap replaces a
                    // non-positive cap with MoneyHardMax.
                    player.CustomActorProperties["money"] = Math.Clamp(teamCap, 0, MoneyHardMax);
                }
            }
        }

        /// <summary>
        /// Returns the fallback both when the key is absent and when its value cannot be converted
        /// to a byte, for example 300 or a non-numeric string.
        /// </summary>
        private static byte GetUdpActorByte(PhotonUdpPeerSession player, object key, byte fallback = 0)
        {
            lock (player.SyncRoot)
            {
                try { return player.CustomActorProperties.ContainsKey(key) ? Convert.ToByte(player.CustomActorProperties[key]) : fallback; }
                catch { return fallback; }
            }
        }

        /// <summary>
        /// Returns the fallback when the key is absent or its value does not convert to an int.
        /// </summary>
        private static int GetUdpRoomInt(UdpGameRoom room, object key, int fallback = 0)
        {
            try { return room.CustomProperties.ContainsKey(key) ? Convert.ToInt32(room.CustomProperties[key]) : fallback; }
            catch { return fallback; }
        }

        /// <summary>
        /// Counts only active players: team byte 1 is reported as TR and team byte 2 as CT, and any
        /// other team is ignored. The result looks like "TR=2,CT=3".
        /// </summary>
        private static string DescribeUdpTeams(UdpGameRoom room)
        {
            lock (room.SyncRoot)
            {
                var tr = room.Players.Values.Count(x => !x.IsInactive && GetUdpActorByte(x, "team", 0) == 1);
                var ct = room.Players.Values.Count(x => !x.IsInactive && GetUdpActorByte(x, "team", 0) == 2);
                return $"TR={tr},CT={ct}";
            }
        }

        /// <summary>
        /// Decides whether the sender may move to requestedTeam, and gives a reason string for
        /// logging or the reply. The sender's stored team takes precedence over the oldTeam
        /// argument, which is used only when no team is stored. Requests above 3 are rejected, and
        /// asking for the team the player is already on always succeeds. Ranked rooms allow only
        /// the team derived from the player's match team.
        /// </summary>
        private static bool TryAuthorizeUdpTeamChange(UdpGameRoom room, PhotonUdpPeerSession sender, byte oldTeam, byte requestedTeam, out string reason)
        {
            reason = "ok";
            if (requestedTeam > 3) { reason = "invalid-team"; return false; }
            lock (room.SyncRoot)
            {
                var senderOldTeam = GetUdpActorByte(sender, "team", oldTeam);
                if (requestedTeam == senderOldTeam) { reason = "idempotent"; return true; }
                if (room.IsRanked)
                {
                    var matchTeam = GetUdpActorByte(sender, "match_team", byte.MaxValue);
                    if (matchTeam > 1) { reason = "ranked-match-team-missing"; return false; }
                    var allowed = ResolveCurrentTeamForMatchTeamLocked(room, matchTeam);
                    if (requestedTeam != allowed) { reason = $"ranked-team-locked:{allowed}"; return false; }
                    reason = "ranked-authoritative";
                    return true;
                }

                // The counts include the sender when active, so the sender's old team is
                // subtracted below before the requested team is added.
                int tr = 0, ct = 0;
                foreach (var p in room.Players.Values)
                {
                    if (p.IsInactive) continue;
                    var t = GetUdpActorByte(p, "team", 0);
                    if (t == 1) tr++;
                    else if (t == 2) ct++;
                }
                // The default per-team capacity is half of MaxPlayers rounded up, so MaxPlayers 9
                // gives 5, before limiting to ActiveTeamHardCap. The room's TrTeamCount and
                // CtTeamCount override it.
                int defaultCapacity = Math.Clamp((room.MaxPlayers + 1) / 2, 1, ActiveTeamHardCap);
                int trCap = Math.Clamp(GetUdpRoomInt(room, "TrTeamCount", defaultCapacity), 1, ActiveTeamHardCap);
                int ctCap = Math.Clamp(GetUdpRoomInt(room, "CtTeamCount", defaultCapacity), 1, ActiveTeamHardCap);
                int nextTr = tr, nextCt = ct;
                if (senderOldTeam == 1) nextTr--; else if (senderOldTeam == 2) nextCt--;
                if (requestedTeam == 1) nextTr++; else if (requestedTeam == 2) nextCt++;
                nextTr = Math.Max(0, nextTr); nextCt = Math.Max(0, nextCt);
                if (nextTr > trCap) { reason = $"tr-full:{nextTr}/{trCap}"; return false; }
                if (nextCt > ctCap) { reason = $"ct-full:{nextCt}/{ctCap}"; return false; }
                // Once both sides have players, a move that would empty one of them is refused.
                // Example: TR=1 and CT=1, with the TR player asking for CT, gives 0 and 2 and is
                // rejected here.
                if (tr > 0 && ct > 0 && (nextTr == 0 || nextCt == 0)) { reason = $"keep-both-teams:TR={tr}->{nextTr},CT={ct}->{nextCt}"; return false; }
                // The teams may differ by at most one after the move. Example: TR=3, CT=2 with a
                // TR player moving gives 2 and 3 and is allowed, but TR=3, CT=3 gives 2 and 4 and
                // is refused.
                if (Math.Abs(nextTr - nextCt) > 1) { reason = $"balance:TR={tr}->{nextTr},CT={ct}->{nextCt}"; return false; }
                reason = $"balanced:TR={tr}->{nextTr},CT={ct}->{nextCt};cap={trCap}/{ctCap}";
                return true;
            }
        }

        /// <summary>
        /// Picks a team for an auto-assign request. Ranked rooms use the team resolved from the
        /// match team and then run the normal authorization. Other rooms try the side with fewer
        /// active players, not counting the sender, and then the other side. If neither is
        /// authorized, selectedTeam is the player's current team and the result is false.
        /// </summary>
        private static bool TryResolveUdpAutoTeam(UdpGameRoom room, PhotonUdpPeerSession sender, byte oldTeam, out byte selectedTeam, out string reason)
        {
            if (room.IsRanked)
            {
                var matchTeam = GetUdpActorByte(sender, "match_team", byte.MaxValue);
                if (matchTeam > 1) { selectedTeam = oldTeam; reason = "ranked-match-team-missing"; return false; }
                lock (room.SyncRoot)
                {
                    selectedTeam = ResolveCurrentTeamForMatchTeamLocked(room, matchTeam);
                }
                return TryAuthorizeUdpTeamChange(room, sender, oldTeam, selectedTeam, out reason);
            }

            int tr = 0, ct = 0;
            lock (room.SyncRoot)
            {
                foreach (var p in room.Players.Values)
                {
                    if (p.IsInactive || ReferenceEquals(p, sender)) continue;
                    var t = GetUdpActorByte(p, "team", 0);
                    if (t == 1) tr++;
                    else if (t == 2) ct++;
                }
            }
            // Ties go to team 2 first: with TR=2 and CT=2 the first choice is 2, and with TR=1 and
            // CT=2 it is 1.
            byte first = ct > tr ? (byte)1 : (byte)2;
            byte second = first == 1 ? (byte)2 : (byte)1;
            if (TryAuthorizeUdpTeamChange(room, sender, oldTeam, first, out reason))
            {
                selectedTeam = first;
                reason = $"auto:{reason}:TR={tr},CT={ct}";
                return true;
            }
            var firstReason = reason;
            if (TryAuthorizeUdpTeamChange(room, sender, oldTeam, second, out reason))
            {
                selectedTeam = second;
                reason = $"auto-fallback:{reason}:first={firstReason}:TR={tr},CT={ct}";
                return true;
            }
            selectedTeam = GetUdpActorByte(sender, "team", oldTeam);
            reason = $"auto-no-team:first={firstReason};second={reason};TR={tr},CT={ct}";
            return false;
        }

        /// <summary>
        /// Accepts exactly two non-null elements, given as either an object array or an IList, and
        /// reads them as transaction id and amount. A failed conversion returns false with both
        /// outputs zero. If the values parse but are out of range (negative, or an amount above
        /// MoneyHardMax), the result is false but the parsed numbers remain in the outputs.
        /// </summary>
        private static bool TryParseMoneyRequest(object? content, out int transactionId, out int amount)
        {
            transactionId = 0;
            amount = 0;
            try
            {
                if (content is object?[] values)
                {
                    if (values.Length != 2 || values[0] is null || values[1] is null) return false;
                    transactionId = Convert.ToInt32(values[0]);
                    amount = Convert.ToInt32(values[1]);
                }
                else if (content is System.Collections.IList list)
                {
                    if (list.Count != 2 || list[0] is null || list[1] is null) return false;
                    transactionId = Convert.ToInt32(list[0]);
                    amount = Convert.ToInt32(list[1]);
                }
                else return false;

                return transactionId >= 0 && amount >= 0 && amount <= MoneyHardMax;
            }
            catch
            {
                transactionId = 0;
                amount = 0;
                return false;
            }
        }

        /// <summary>
        /// Uses the CT cap for team 2 and the TR cap for team 1. Any other team gets the larger of
        /// the two caps. A non-positive cap becomes MoneyHardMax, and the result is always between
        /// 1 and MoneyHardMax.
        /// </summary>
        private static int GetUdpMoneyCap(UdpGameRoom room, PhotonUdpPeerSession player)
        {
            var team = GetUdpActorByte(player, "team", 0);
            var teamCap = team == 2
                ? GetUdpRoomInt(room, "CtMaxMoney", MoneyHardMax)
                : team == 1
                    ? GetUdpRoomInt(room, "TrMaxMoney", MoneyHardMax)
                    : Math.Max(GetUdpRoomInt(room, "TrMaxMoney", MoneyHardMax), GetUdpRoomInt(room, "CtMaxMoney", MoneyHardMax));
            return Math.Clamp(teamCap <= 0 ? MoneyHardMax : teamCap, 1, MoneyHardMax);
        }

        /// <summary>
        /// Applies one money event to the sender's "money" property under the sender's lock.
        /// Requests that fail to parse are dropped without any reply. If the property changed or
        /// was newly created, the new amount is broadcast. Purchase and refund events always get a
        /// private reliable result event carrying success, transaction id and acknowledged amount;
        /// other codes get no reply and are not cached.
        /// </summary>
        private async Task HandleUdpMoneyEventAsync(
            UdpGameRoom room,
            PhotonUdpPeerSession sender,
            byte code,
            object? content,
            byte channelId,
            CancellationToken token)
        {
            if (!TryParseMoneyRequest(content, out var transactionId, out var requestedAmount))
                return;

            // Event 30 (purchase) and event 31 (refund) are cached per transaction id,
            // so a replayed request gets the same result back.
            var key = ((long)code << 32) | (uint)transactionId;
            bool cachedReplay = false;
            bool shouldBroadcastMoney = false;
            UdpMoneyTransactionResult result;
            lock (sender.SyncRoot)
            {
                // A cached result is reused as it is, without re-checking the balance. The money
                // is not changed or broadcast again, and only the acknowledgement is sent again.
                if ((code == SpendMoneyEvent || code == AddMoneyEvent) && sender.MoneyTransactions.TryGetValue(key, out result))
                {
                    cachedReplay = true;
                }
                else
                {
                    int currentMoney;
                    // A missing or unreadable money value counts as 0, and a stored value outside
                    // the range is clamped into 0 to MoneyHardMax.
                    try { currentMoney = sender.CustomActorProperties.ContainsKey("money") ? Math.Clamp(Convert.ToInt32(sender.CustomActorProperties["money"]), 0, MoneyHardMax) : 0; }
                    catch { currentMoney = 0; }
                    var moneyCap = GetUdpMoneyCap(room, sender);
                    bool success = true;
                    int finalMoney = currentMoney;
                    int effectiveAmount = requestedAmount;

                    if (code == SpendMoneyEvent)
                    {
                        // Purchase: succeeds only when the current money covers it.
                        success = requestedAmount <= currentMoney;
                        // A failed purchase leaves finalMoney equal to currentMoney, and the
                        // result still records the requested amount as effective.
                        if (success) finalMoney = currentMoney - requestedAmount;
                    }
                    else if (code == AddMoneyEvent)
                    {
                        // Refund: capped at the team's money limit.
                        finalMoney = Math.Min(moneyCap, currentMoney + requestedAmount);
                        // Example: 800 current, 500 requested and a cap of 1000 gives 1000 final
                        // money, and 200 is acknowledged.
                        effectiveAmount = Math.Max(0, finalMoney - currentMoney);
                    }
                    else
                    {
                        // Other money events set an absolute amount clamped to the cap.
                        finalMoney = Math.Clamp(requestedAmount, 0, moneyCap);
                        effectiveAmount = finalMoney;
                    }

                    if (success && finalMoney != currentMoney)
                    {
                        sender.CustomActorProperties["money"] = finalMoney;
                        shouldBroadcastMoney = true;
                    }
                    else if (success && !sender.CustomActorProperties.ContainsKey("money"))
                    {
                        sender.CustomActorProperties["money"] = finalMoney;
                        shouldBroadcastMoney = true;
                    }

                    result = new UdpMoneyTransactionResult(
                        code,
                        transactionId,
                        requestedAmount,
                        effectiveAmount,
                        success,
                        currentMoney,
                        finalMoney,
                        DateTime.UtcNow);

                    if (code == SpendMoneyEvent || code == AddMoneyEvent)
                    {
                        sender.MoneyTransactions[key] = result;
                        // When the cache grows past its limit, the oldest entries by creation time
                        // are removed until exactly MoneyTransactionCacheLimit remain.
                        if (sender.MoneyTransactions.Count > MoneyTransactionCacheLimit)
                        {
                            foreach (var oldKey in sender.MoneyTransactions
                                .OrderBy(static x => x.Value.CreatedUtc)
                                .Take(sender.MoneyTransactions.Count - MoneyTransactionCacheLimit)
                                .Select(static x => x.Key)
                                .ToArray())
                                sender.MoneyTransactions.Remove(oldKey);
                        }
                    }
                }
            }

            if (!cachedReplay && shouldBroadcastMoney)
            {
                await BroadcastUdpActorPropertiesAsync(
                    room,
                    channelId,
                    sender.ActorNumber,
                    new Hashtable { ["money"] = result.MoneyAfter },
                    token);
            }

            if (code == SpendMoneyEvent || code == AddMoneyEvent)
            {
                var response = new object?[] { result.Success, result.TransactionId, result.AcknowledgedAmount };
                var resultEvent = new Dictionary<byte, object?>
                {
                    [ParameterCode.ActorNr] = sender.ActorNumber,
                    [ParameterCode.CustomEventContent] = response
                };
                await SendEventAsync(sender, channelId, code, resultEvent, reliable: true, token);
            }
        }

        /// <summary>
        /// Applies a team change only when it succeeded and actually changes the team. The player's
        /// team property is stored, the ranked participant's CurrentTeam is updated if present, and
        /// a PropertiesChanged event goes to every active player, including the sender. The sender
        /// always gets the response event. It carries success, the old team, the resulting team
        /// (the old one on failure) and the actor number.
        /// </summary>
        private async Task SendUdpTeamChangeResultAsync(UdpGameRoom room, PhotonUdpPeerSession sender, byte oldTeam, byte requestedTeam, bool success, byte responseEventCode, byte channelId, string reason, string source, CancellationToken token)
        {
            if (success && requestedTeam != oldTeam)
            {
                lock (sender.SyncRoot) { sender.CustomActorProperties["team"] = requestedTeam; }
                if (room.IsRanked && !string.IsNullOrWhiteSpace(sender.UserId))
                {
                    lock (room.SyncRoot)
                    {
                        if (room.RankedRuntime?.Participants.TryGetValue(sender.UserId!, out var participant) == true)
                            participant.CurrentTeam = requestedTeam;
                    }
                }
                var teamProperty = new Hashtable { ["team"] = requestedTeam };
                // Send the actor's new team to every active player in the room.
                var propertyEvent = new Dictionary<byte, object?>
                {
                    [ParameterCode.ActorNr] = sender.ActorNumber,
                    [ParameterCode.TargetActorNr] = sender.ActorNumber,
                    [ParameterCode.Properties] = teamProperty
                };
                PhotonUdpPeerSession[] propertyRecipients;
                lock (room.SyncRoot)
                {
                    // Recipients are copied under the room lock, so the awaited sends run without
                    // holding the lock.
                    propertyRecipients = room.Players.Values.Where(x => !x.IsInactive).ToArray();
                }
                foreach (var recipient in propertyRecipients)
                    await SendEventAsync(recipient, channelId, PhotonEventCode.PropertiesChanged, propertyEvent, reliable: true, token);
            }

            object?[] content = { success, oldTeam, success ? requestedTeam : oldTeam, sender.ActorNumber };
            var changeTeamEvent = new Dictionary<byte, object?>
            {
                [ParameterCode.ActorNr] = sender.ActorNumber,
                [ParameterCode.CustomEventContent] = content
            };

            // The ack remains private to the sender.
            PhotonUdpPeerSession[] responseRecipients = new[] { sender };
            foreach (var recipient in responseRecipients)
                await SendEventAsync(recipient, channelId, responseEventCode, changeTeamEvent, reliable: true, token);
        }
    }
}
