using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    private async Task HandleNativeRequestAsync(PhotonUdpPeerSession sender, PhotonOperationRequest request, byte channelId, bool sendReliable, CancellationToken token)
    {
        if (sender.RoomName == null || !_udpRooms.TryGetValue(sender.RoomName, out var room))
        {
            // Ignore in-game gameplay chatter until the player is actually in
            // a room. Do not log every move/voice/state event: native combat
            // can generate hundreds per second and that alone can exhaust CPU.
            return;
        }

        var code = request.Parameters.TryGetValue(244, out var codeObj) ? Convert.ToByte(codeObj) : (byte)0;
        var receiverGroup = request.Parameters.TryGetValue(246, out var rgObj) ? Convert.ToByte(rgObj) : (byte)0;
        var interestGroup = request.Parameters.TryGetValue(240, out var groupObj) ? Convert.ToByte(groupObj) : (byte)0;
        var cacheOperation = request.Parameters.TryGetValue(247, out var cacheObj) ? Convert.ToByte(cacheObj) : (byte)0;
        var targetActors = TryGetActorArray(request.Parameters, 252);
        request.Parameters.TryGetValue(ParameterCode.CustomEventContent, out var content);

        if (!ClientWireValueWithinLimits(content) ||
            (targetActors is not null && targetActors.Length > 1024) ||
            IsBlockedClientManagementEvent(code))
            return;

        var relay = new Dictionary<byte, object?> { [ParameterCode.ActorNr] = sender.ActorNumber, [ParameterCode.CustomEventContent] = CloneWireValue(content) };
        if (interestGroup != 0)
            relay[240] = interestGroup;


        // Native money requests must be answered by the server. A zero result
        // makes Unity's UI thread wait forever and the buttons appear disabled.
        // Complete HP/armor purchase and regeneration UDP events here. A failure
        // also responds with Success=false; otherwise a native PopUp market item
        // leaves the purchase spinner visible for the full reliable resend cycle.
        if (code is SpendMoneyEvent or AddMoneyEvent or SetMoneyEvent)
        {
            await HandleUdpMoneyEventAsync(room, sender, code, content, channelId, token).ConfigureAwait(false);
            return;
        }

        if (code == 21)
        {
            byte receivedTeam = 0;
            var receivedValid = false;
            if (content is System.Collections.IDictionary updateTeam)
            {
                object? teamValue = null;
                if (updateTeam.Contains((byte)0))
                    teamValue = updateTeam[(byte)0];
                else if (updateTeam.Contains(0))
                    teamValue = updateTeam[0];
                if (teamValue is not null)
                {
                    try
                    {
                        receivedTeam = Convert.ToByte(teamValue);
                        receivedValid = true;
                    }
                    catch
                    {
                        receivedValid = false;
                    }
                }
            }
            var priorUpdateTeam = GetUdpActorByte(sender, "team", 0);
            var updateReason = receivedValid ? "pending" : "invalid-payload";

            if (receivedValid && receivedTeam == priorUpdateTeam)
            {
                // Native 1.9.x handleTeamChange(oldTeam, newTeam) asserts
                // oldTeam != newTeam. A same-team code-21 echo is therefore a
                // committed native settlement, not a team-menu change request.
                // Acknowledge it as Code 20/Result 1 without changing the side
                // count.
                var settled = new Dictionary<byte, object?>
                {
                    [ParameterCode.ActorNr] = sender.ActorNumber,
                    [ParameterCode.CustomEventContent] = new object?[] { true, priorUpdateTeam, priorUpdateTeam, 0 }
                };
                await SendEventAsync(sender, channelId, 20, settled, true, token).ConfigureAwait(false);
                return;
            }

            // Code 21 is the native UpdateTeam opcode. Authorize the requested
            // side and reply through the Code 20 SetValue acknowledgement.
            var ok = TryAuthorizeUdpTeamChange(room, sender, priorUpdateTeam, receivedTeam, out updateReason);
            await SendUdpTeamChangeResultAsync(room, sender, priorUpdateTeam, receivedTeam, ok, 20, channelId, updateReason, "manual-21", token).ConfigureAwait(false);
        }
        else if (code == 23)
        {
            var oldTeam = GetUdpActorByte(sender, "team", 0);
            byte team;
            bool ok;
            string reason;

            if (room.IsRanked)
            {
                // Code 23 is the native per-actor team-auto command. Native
                // uses it for ranked color preference when match teams are
                // already assigned. Echo/commit the actor's own current side.
                byte actorMatchTeam = 255;
                if (!string.IsNullOrWhiteSpace(sender.UserId))
                {
                    lock (room.SyncRoot)
                    {
                        if (room.RankedMatchTeams.TryGetValue(sender.UserId, out var storedMatchTeam))
                            actorMatchTeam = storedMatchTeam;
                    }
                }

                // Prefer the shared ranked map; fall back to the actor's own
                // match_team property only when the map has no entry.
                if (actorMatchTeam > 1)
                    actorMatchTeam = GetUdpActorByte(sender, "match_team", 255);

                if (actorMatchTeam <= 1)
                {
                // Use the same missing/extra-counterpart side function as
                // Code 22's retry path. Returning the raw actor-1 side made
                // a village 2v1 echo/commit a missing side-1 slot; native
                // requestStart then treated that committed team mismatch as
                // evidence for another menu/start retry.
                byte rankedTeam;
                lock (room.SyncRoot)
                {
                    rankedTeam = ResolveCurrentTeamForMatchTeamLocked(room, actorMatchTeam);
                }

                ok = rankedTeam is 1 or 2;
                team = rankedTeam;
                reason = ok ? $"ranked-native-auto:match_team={actorMatchTeam}" : "ranked-native-auto-invalid-side";
                }
                else
                {
                    ok = false;
                    team = oldTeam;
                    reason = "ranked-match-team-missing";
                }
            }
            else
            {
                ok = TryResolveUdpAutoTeam(room, sender, oldTeam, out team, out reason);
            }

            await SendUdpTeamChangeResultAsync(room, sender, oldTeam, team, ok, 24, channelId, reason, "auto-23", token).ConfigureAwait(false);
        }
        else if (code == PostMatchRewardRequestEvent)
        {
            if (!string.IsNullOrWhiteSpace(sender.UserId))
            {
                var actor = sender.ActorNumber;
                var roomName = room.Name;
                var stats = ReadActorMatchStats(sender);
                var kills = stats.Kills;
                var headshots = stats.Headshots;
                var won = IsUdpWinner(room, sender);
                await BoltPresenceBridge.BattlePassMatchAsync(sender.UserId, roomName, kills, headshots, true, won, "postmatch-66").ConfigureAwait(false);
            }

            // Native PostMatch.OnEvent(66) checks the currency increase itself
            // and immediately calls user.GetSilver(Silver - priorSilver). It
            // cannot wait for a later HashTable/SRTP refresh.
            float postMatchSilver = ComputePostMatchSilver(room, sender);
            var postMatchGoldAward = ComputePostMatchBonus(room, sender);
            float postMatchGold = postMatchGoldAward.Gold;
            var postMatchReward = postMatchGoldAward.ItemDefinitionId;
            var paramList = new List<float>();
            var paramKeys = new List<int>();
            var itemList = new List<int>();
            bool silverCredited = false, goldCredited = false;
            if (!string.IsNullOrWhiteSpace(sender.UserId))
            {
                try
                {
                    // Durable results are server-authoritative and return the
                    // actual amount added plus old/new totals. A casual match
                    // result is not a withdrawal and is clamped to zero.
                    var silver = await _server.RankedStore.ApplyCasualCurrencyRewardAsync(room.Name, sender.UserId, 101, postMatchSilver).ConfigureAwait(false);
                    postMatchSilver = (float)Math.Max(0d, silver.Amount);
                    silverCredited = true;
                    if (silver.Applied)
                        await BoltPresenceBridge.CurrencyAsync(sender.UserId, 101, silver.OldValue, silver.NewValue).ConfigureAwait(false);

                    if (postMatchGold > 0f)
                    {
                        var gold = await _server.RankedStore.ApplyCasualCurrencyRewardAsync(room.Name, sender.UserId, 102, postMatchGold).ConfigureAwait(false);
                        postMatchGold = (float)Math.Clamp(gold.Amount, 0d, 50d);
                        goldCredited = true;
                        if (gold.Applied)
                            await BoltPresenceBridge.CurrencyAsync(sender.UserId, 102, gold.OldValue, gold.NewValue).ConfigureAwait(false);
                    }

                    if (postMatchReward > 0)
                        await BoltPresenceBridge.PostMatchItemAsync(sender.UserId, room.Name, postMatchReward).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Persistence must not replace the in-game result screen. Currency already
                    // credited before the failure is still reported.
                    if (!silverCredited)
                        postMatchSilver = 0f;
                    if (!goldCredited)
                        postMatchGold = 0f;
                    postMatchReward = 0;
                }
            }

            if (postMatchSilver > 0f)
            {
                paramList.Add(postMatchSilver);
                paramKeys.Add(101);
            }
            if (postMatchGold > 0f)
            {
                paramList.Add(postMatchGold);
                paramKeys.Add(102);
            }
            if (postMatchReward > 0) itemList.Add(postMatchReward);

            // Native PostMatch.show reads id/params together and then assumes
            // params holds only currency amounts. Item definitions travel in
            // their own array.
            object[] rewards = new object[] { itemList.ToArray(), paramList.ToArray(), paramKeys.ToArray(), 0 };
            var rewardEvent = new Dictionary<byte, object?> { [ParameterCode.ActorNr] = sender.ActorNumber, [ParameterCode.CustomEventContent] = rewards };
            await SendEventAsync(sender, channelId, PostMatchRewardResponseEvent, rewardEvent, true, token).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(sender.UserId))
                await BoltPresenceBridge.XpSyncAsync(sender.UserId).ConfigureAwait(false);
        }
        else if (room.IsRanked && code is 100 or 101)
        {
            await HandleUdpVoteEventAsync(room, sender, code, content, channelId, token).ConfigureAwait(false);
        }
        else if (cacheOperation is 6 or 7 or (>= 10 and <= 13))
        {
            int responseSlice = -1;
            bool respondWithCacheSlice = false;
            lock (room.SyncRoot)
            {
                if (cacheOperation == 6)
                    room.EventCache.RemoveAll(cached => cached.SenderActorId == sender.ActorNumber && (code == 0 || cached.EventCode == code) &&
                        PhotonCacheRemovalContentMatches(content, cached.Parameters.GetValueOrDefault(ParameterCode.CustomEventContent)));
                else if (cacheOperation == 7)
                {
                    // Cache code 7 removes events of actors that are no longer
                    // in the room, not a broadcast clear.
                    var liveActors = room.Players.Keys.ToHashSet();
                    room.EventCache.RemoveAll(cached => cached.SenderActorId != 0 && !liveActors.Contains(cached.SenderActorId));
                }
                else
                {
                    var requestedSlice = request.Parameters.TryGetValue(205, out var sliceObj) && sliceObj is not null
                        ? Convert.ToInt32(sliceObj)
                        : room.EventCacheSliceIndex;
                    switch (cacheOperation)
                    {
                        case 10:
                            room.EventCacheSliceIndex++;
                            respondWithCacheSlice = true;
                            break;
                        case 11:
                            room.EventCacheSliceIndex = Math.Max(0, requestedSlice);
                            respondWithCacheSlice = true;
                            break;
                        case 12:
                            room.EventCache.RemoveAll(cached => cached.SliceIndex == requestedSlice);
                            break;
                        case 13:
                            room.EventCache.RemoveAll(cached => cached.SliceIndex == requestedSlice &&
                                (cached.SenderActorId == 0 || cached.OwnerActorId is null));
                            break;
                    }
                    responseSlice = room.EventCacheSliceIndex;
                }
            }

            // Slice changes are announced to every player in the room with
            // Code 250 carrying the current slice index.
            if (respondWithCacheSlice)
            {
                var cached = new Dictionary<byte, object?> { [ParameterCode.ActorNr] = sender.ActorNumber, [205] = responseSlice };
                PhotonUdpPeerSession[] recipients;
                lock (room.SyncRoot)
                    recipients = room.Players.Values.Where(p => p is not null).ToArray();
                foreach (var target in recipients)
                    await SendEventAsync(target, channelId, 250, cached, true, token).ConfigureAwait(false);
            }
        }
        else
        {
            PhotonUdpPeerSession[] recipients;
            lock (room.SyncRoot)
            {
                recipients = room.Players.Values
                    .Where(p => p is not null && HasUdpRelayBinding(p))
                    .Where(p => targetActors is { Length: > 0 }
                        ? targetActors.Contains(p.ActorNumber)
                        : receiverGroup switch { 2 => p.ActorNumber == room.MasterClientId, 1 => true, _ => p.ActorNumber != sender.ActorNumber })
                    .ToArray();

                // Cache codes 4 and 5 buffer untargeted, ungrouped events for
                // late joiners; code 5 stores them without a sender identity.
                if (cacheOperation is 4 or 5)
                {
                    if (!((targetActors is not null && targetActors.Length != 0) || receiverGroup == 2) && interestGroup == 0)
                    {
                        var senderCacheIdentity = cacheOperation == 5 ? 0 : sender.ActorNumber;
                        var senderCachedCount = room.EventCache.Count(cached => cached.SenderActorId == senderCacheIdentity);
                        var cachedRoomBytes = room.EventCache.Sum(cached => (long)cached.ApproxBytes);
                        var estimatedBytes = EstimateCachedEventBytes(relay);
                        if (senderCachedCount < 4096 &&
                            room.EventCache.Count < 16384 &&
                            cachedRoomBytes + estimatedBytes <= 16777216L)
                        {
                            room.EventCache.Add(new UdpCachedEvent
                            {
                                EventCode = code,
                                SenderActorId = senderCacheIdentity,
                                ChannelId = channelId,
                                Parameters = CloneEventParameters(relay),
                                OwnerActorId = cacheOperation != 5 ? sender.ActorNumber : null,
                                SliceIndex = room.EventCacheSliceIndex,
                                ApproxBytes = estimatedBytes
                            });
                        }
                    }
                }
            }

            foreach (var target in recipients)
            {
                await SendEventAsync(target, channelId, code, relay, sendReliable, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A peer takes relayed events only while it is an active actor and its transport key still
    /// maps to this session, so a replaced or removed transport is skipped.
    /// </summary>
    private bool HasUdpRelayBinding(PhotonUdpPeerSession session)
        => !session.IsInactive
            && session.ActorNumber > 0
            && _sessionsByTransport.TryGetValue(TransportKey(session.PeerId, session.Challenge), out var bound)
            && ReferenceEquals(bound, session);
}
