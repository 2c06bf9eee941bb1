/*
 * Grants post-match XP, derives per-player match stats and reward rolls, gates knife-skin RPCs
 * against stored ownership, and delivers events to peers, including replay of a room's event
 * cache. Stats come from each player's custom actor properties and are folded into per-room
 * counters, which the XP, gem, case and silver calculations all read. SendEventAsync is the single
 * send path, and it enforces a per-session bootstrap barrier: while a cache replay is in progress,
 * ordinary events are cloned into a queue. FlushBootstrapBarrierAsync later drains that queue in
 * order, or drops the session if the queue overflowed. The clone and compare helpers deep-copy or
 * structurally compare the Photon wire values that are held in queues and caches.
 */
using System.Buffers;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    // ------------------------------------------------------------------
    // XP EVENT SCHEMA
    // ------------------------------------------------------------------
    private void ScheduleXpEvent(UdpGameRoom room, byte channelId)
    {
        // Fire-and-forget: the caller does not wait for the delay, the persistence or the sends,
        // and any exception that escapes the loop is swallowed by the outer catch.
        _ = Task.Run(async () =>
        {
            try
            {
                // After the wait, the room is checked again, because it may have been deleted or
                // left the LevelUp state during the delay; in that case nothing is sent.
                await Task.Delay(650);
                PhotonUdpPeerSession[] recipients;
                lock (room.SyncRoot)
                {
                    if (room.IsDeleting || GetUdpRoomState(room) != RankedStateRules.LevelUp)
                        return;
                    // The recipient list is copied to an array under the room lock, so the awaits
                    // below never run while holding that lock; inactive players are skipped.
                    recipients = room.Players.Values.Where(p => !p.IsInactive).ToArray();
                }
                foreach (PhotonUdpPeerSession recipient in recipients)
                {
                    // A failure for one recipient is logged and the others still get theirs; a
                    // player whose progression was not stored is not told XP was earned.
                    try
                    {
                        ActorMatchStats stats = ReadActorMatchStats(recipient);
                        IsUdpWinner(room, recipient);
                        int earnedXp = ComputeMatchXp(room, recipient);
                        // Progression is written here only for non-ranked rooms and only when the
                        // player has a user id; the XP event is sent to every recipient either
                        // way.
                        if (!room.IsRanked && !string.IsNullOrWhiteSpace(recipient.UserId))
                        {
                            await _server.RankedStore.ApplyCasualProgressionAsync(room.Name, recipient.UserId, stats.Kills, stats.Deaths, stats.Assists, stats.Score, earnedXp);
                        }
                        // The event content is a two-element array: the computed XP followed by a
                        // constant zero.
                        object[] customData = [earnedXp, 0];
                        Dictionary<byte, object> xpEvent = new() { [ParameterCode.ActorNr] = recipient.ActorNumber, [ParameterCode.CustomEventContent] = customData };
                        await SendEventAsync(recipient, channelId, PostMatchXpEvent, xpEvent, reliable: true, CancellationToken.None, bootstrapBypass: false);
                    }
                    catch (Exception ex)
                    {
                        _server.LogLine($"[XP] match xp for {recipient.UserId} in {room.Name} failed: {ex.GetType().Name}");
                    }
                }
            }
            catch (Exception) { }
        }, CancellationToken.None);
    }

    // ------------------------------------------------------------------
    // SERVER-AUTHORITATIVE MATCH STATS + PROGRESSION
    // ------------------------------------------------------------------
    private ActorMatchStats ReadActorMatchStats(PhotonUdpPeerSession player)
    {
        // Scans the table linearly and compares keys case-insensitively as strings, so "Kills" and
        // "kills" both match, and the first match wins. A missing key, a null value, or a value
        // that Convert.ToInt32 rejects all yield 0.
        static int ReadInt(Hashtable table, string key)
        {
            object? value = null;
            foreach (DictionaryEntry entry in table)
            {
                if (string.Equals(Convert.ToString(entry.Key), key, StringComparison.OrdinalIgnoreCase))
                {
                    value = entry.Value;
                    break;
                }
            }
            if (value == null) return 0;
            try { return Convert.ToInt32(value); }
            catch { return 0; }
        }

        string roomName;
        string userId;
        int rawKills;
        int rawRoundKills;
        int rawHeadshots;
        int deaths;
        int assists;
        int score;
        // All six properties are read under the session lock so they come from one consistent
        // moment; negative values are floored to 0.
        lock (player.SyncRoot)
        {
            roomName = player.RoomName ?? string.Empty;
            userId = player.UserId ?? string.Empty;
            rawKills = Math.Max(0, ReadInt(player.CustomActorProperties, "kills"));
            rawRoundKills = Math.Max(0, ReadInt(player.CustomActorProperties, "round_kills"));
            rawHeadshots = Math.Max(0, ReadInt(player.CustomActorProperties, "headshots"));
            deaths = Math.Max(0, ReadInt(player.CustomActorProperties, "deaths"));
            assists = Math.Max(0, ReadInt(player.CustomActorProperties, "assists"));
            score = Math.Max(0, ReadInt(player.CustomActorProperties, "score"));
        }

        // Accumulation happens only when the player's room is still registered. Otherwise the raw
        // property values are returned as they stand.
        if (!string.IsNullOrWhiteSpace(roomName)
            && !string.IsNullOrWhiteSpace(userId)
            && _udpRooms.TryGetValue(roomName, out UdpGameRoom? room)
            && room != null)
        {
            lock (room.SyncRoot)
            {
                // The counter is keyed by user id and lives on the room, so it outlives a peer's
                // session and carries over when that player reconnects.
                if (!room.BattlePassCounters.TryGetValue(userId, out BattlePassCounter? counter) || counter == null)
                {
                    counter = new BattlePassCounter();
                    room.BattlePassCounters[userId] = counter;
                }

                // Only the increase since the last read is added, which makes repeated calls
                // harmless: when raw kills stay at 7 and LastRawKills is 7, nothing is added. When
                // the raw value drops, for example from 7 to 2 after a reconnect reset, the whole
                // new value of 2 is added.
                if (rawKills >= counter.LastRawKills) counter.AccumKills += (rawKills - counter.LastRawKills);
                else counter.AccumKills += rawKills; // peer reconnected mid-match

                if (rawRoundKills >= counter.LastRawRoundKills) counter.AccumRoundKills += (rawRoundKills - counter.LastRawRoundKills);
                else counter.AccumRoundKills += rawRoundKills; // peer reconnected mid-round

                if (rawHeadshots >= counter.LastRawHeadshots) counter.AccumHeadshots += (rawHeadshots - counter.LastRawHeadshots);
                else counter.AccumHeadshots += rawHeadshots; // peer reconnected mid-match

                // The raw values are stored as the new baseline only after all three deltas are
                // taken, so each later call measures from this read.
                counter.LastRawKills = rawKills;
                counter.LastRawRoundKills = rawRoundKills;
                counter.LastRawHeadshots = rawHeadshots;

                // The larger of the match-kill and round-kill totals is used. For example,
                // AccumKills 5 and AccumRoundKills 8 report 8 kills.
                int accumulatedKills = Math.Max(counter.AccumKills, counter.AccumRoundKills);
                counter.AccumHeadshots = Math.Min(counter.AccumHeadshots, accumulatedKills);

                // Headshots were clamped to the kill total on the line above, and that clamp is
                // written back into the counter, so the stored value can never exceed kills.
                return new ActorMatchStats(Math.Max(0, accumulatedKills), Math.Max(0, counter.AccumHeadshots), deaths, assists, score);
            }
        }

        return new ActorMatchStats(rawKills, rawHeadshots, deaths, assists, score);
    }

    /// <summary>
    /// Reads the stats again; because of the delta baseline, this extra read adds nothing when the
    /// raw properties have not changed. Each input is clamped before the XP formula is applied.
    /// </summary>
    private int ComputeMatchXp(UdpGameRoom room, PhotonUdpPeerSession player)
    {
        ActorMatchStats stats = ReadActorMatchStats(player);
        bool didWin = IsUdpWinner(room, player);
        int kills = Math.Clamp(stats.Kills, 0, 500);
        int deaths = Math.Clamp(stats.Deaths, 0, 500);
        int assists = Math.Clamp(stats.Assists, 0, 500);
        int headshots = Math.Clamp(stats.Headshots, 0, kills);
        int score = Math.Clamp(stats.Score, 0, 100000);
        int baseXp = 120;
        int killXp = kills * 14;
        int assistXp = assists * 8;
        int headshotXp = headshots * 4;
        // Score adds one XP per 10 points, capped at 300; for example, a score of 1200 gives 120.
        int scoreXp = Math.Min(300, score / 10);
        // Bonus for kills minus deaths, at 3 XP each, never negative and capped at 120. Worked
        // example with 10 kills, 4 deaths, 3 assists, 5 headshots, a score of 1200 and a win: 120
        // + 140 + 24 + 20 + 120 + 18 + 180 = 622.
        int performanceXp = Math.Min(120, Math.Max(0, kills - deaths) * 3);
        int winXp = didWin ? 180 : 0;
        // The final total is clamped to the range 0 to 2500.
        return Math.Clamp(baseXp + killXp + assistXp + headshotXp + scoreXp + performanceXp + winXp, 0, 2500);
    }

    // ------------------------------------------------------------------
    // SERVER-AUTHORITATIVE POST-MATCH REWARD ROLLS
    // ------------------------------------------------------------------
    private static uint StableRewardHash(string text)
    {
        unchecked
        {
            // Starts from a fixed basis, then XORs each UTF-16 char into the hash and multiplies
            // by a fixed prime, wrapping on overflow inside unchecked. The same string therefore
            // always gives the same hash, in every process; a null string is hashed as empty.
            uint hash = 2166136261U;
            string source = text ?? string.Empty;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                hash ^= c;
                hash *= 16777619U;
            }
            return hash;
        }
    }

    private PostMatchBonus ComputePostMatchBonus(UdpGameRoom room, PhotonUdpPeerSession player)
    {
        ActorMatchStats stats = ReadActorMatchStats(player);
        bool didWin = IsUdpWinner(room, player);

        // The seed is derived only from the room, the user and the stats, so recomputing for
        // unchanged stats gives the same rolls. Different bit ranges of the seed drive the gem,
        // amount, chest and pool-index choices.
        uint seed = StableRewardHash($"{room.Name}|{player.UserId}|{stats.Kills}|{stats.Assists}|{stats.Headshots}|{stats.Score}");
        // Gem chance, from 12 to 40 percent. For example, 10 kills with a win gives 12 + 5 + 8 =
        // 25, so gems drop when seed % 100 is below 25.
        int gemChancePercent = Math.Clamp(12 + Math.Min(20, Math.Max(0, stats.Kills) / 2) + (didWin ? 8 : 0), 12, 40);
        int gems = 0;
        if (seed % 100U < (uint)gemChancePercent)
        {
            int performance = Math.Max(0, stats.Kills) / 2 + Math.Max(0, stats.Assists) / 2 + (didWin ? 10 : 0);
            // The amount is 5, plus the performance value, plus 0 to 10 taken from seed bits,
            // clamped to 5..50. For example, 10 kills, 3 assists and a win give 5 + (5 + 1 + 10) +
            // roll, which is 21 to 31 gems.
            gems = Math.Clamp(5 + performance + (int)((seed >> 8) % 11U), 5, 50);
        }

        int caseId = 0;
        string kind = "none";
        // The case chance is 2 to 4 percent; it rises with a win and with at least 25 kills.
        int loyaltyChestChance = Math.Clamp(2 + (didWin ? 1 : 0) + (stats.Kills >= 25 ? 1 : 0), 2, 4);
        // One roll from 0 to 99 decides between case, skin or nothing. The case band comes first
        // and the skin band directly follows it, so the two outcomes never overlap.
        uint chestRoll = (seed >> 16) % 100U;
        if (chestRoll < (uint)loyaltyChestChance)
        {
            caseId = PostMatchStandardCasePool[(int)((seed >> 3) % (uint)PostMatchStandardCasePool.Length)];
            kind = "case";
        }
        else
        {
            int lowTierSkinChance = Math.Clamp(16 + Math.Min(18, Math.Max(0, stats.Kills) / 2) + (didWin ? 6 : 0), 16, 40);
            // For example, 10 kills with a win gives a case chance of 3 and a skin chance of 16 +
            // 5 + 6 = 27. Rolls 0-2 give a case, 3-29 give a skin, and 30 or more give nothing;
            // the pool index comes from separate seed bits.
            if (chestRoll < (uint)(loyaltyChestChance + lowTierSkinChance))
            {
                caseId = PostMatchLowTierSkinPool[(int)((seed >> 5) % (uint)PostMatchLowTierSkinPool.Length)];
                kind = "skin";
            }
        }

        return new PostMatchBonus(gems, caseId, kind);
    }

    // Silver: base 50, plus kill, assist and win bonuses, capped at 200.
    private int ComputePostMatchSilver(UdpGameRoom room, PhotonUdpPeerSession player)
    {
        ActorMatchStats stats = ReadActorMatchStats(player);
        bool didWin = IsUdpWinner(room, player);
        int baseSilver = 50;
        // Each kill is worth 2 silver up to 100, and each assist 1 up to 30. For example, 30
        // kills, 40 assists and a win give 50 + 60 + 30 + 25 = 165.
        int kills = Math.Clamp(stats.Kills * 2, 0, 100);
        int assists = Math.Clamp(stats.Assists, 0, 30);
        int winBonus = didWin ? 25 : 0;
        return Math.Clamp(baseSilver + kills + assists + winBonus, 50, 200);
    }

    // ------------------------------------------------------------------
    // PROGRESSION + BATTLE PASS HOOK
    // ------------------------------------------------------------------
    private static bool IsUdpWinner(UdpGameRoom room, PhotonUdpPeerSession player)
    {
        // Reads a room property under the room lock; a missing, null or non-convertible value
        // counts as 0.
        static int ReadRoomInt(UdpGameRoom r, string key)
        {
            lock (r.SyncRoot)
            {
                if (!r.CustomProperties.ContainsKey(key) || r.CustomProperties[key] == null)
                    return 0;
                try { return Convert.ToInt32(r.CustomProperties[key]); }
                catch { return 0; }
            }
        }

        byte team = GetUdpActorByte(player, "team", 0);
        int trScore = ReadRoomInt(room, "TrScore");
        int ctScore = ReadRoomInt(room, "CtScore");

        // A tied score, or a team byte outside 1..2, never counts as a win.
        if (trScore == ctScore || team <= 0 || team >= 3) return false;
        // Team 1 wins when TrScore is higher, and team 2 wins when CtScore is higher.
        return team == 1 ? trScore > ctScore : ctScore > trScore;
    }

    private void QueueBattlePassSnapshot(UdpGameRoom room, PhotonUdpPeerSession player, bool completed, bool won, string source)
    {
        // Skipped without a user id or room name, since the battle-pass entry is keyed by both.
        if (string.IsNullOrWhiteSpace(player.UserId) || string.IsNullOrWhiteSpace(room.Name))
            return;

        var stats = ReadActorMatchStats(player);
        BoltPresenceBridge.BattlePassMatch(player.UserId, room.Name, stats.Kills, stats.Headshots, completed, won, source);
    }

    // ------------------------------------------------------------------
    // ANTI-ABUSE SERVER GATE
    // ------------------------------------------------------------------
    private static bool IsSpecialKnifeWeaponId(int weaponId)
    {
        return weaponId is 71 or 72 or 73 or 75 or 77 or 78 or 79 or 80 or 81 or 82 or 83 or 85 or 86 or 88;
    }

    /// <summary>
    /// Accepts only integral boxed types whose value fits in an int. A null, a float, a string, or
    /// an unsigned or long value beyond the int range returns false instead of being truncated.
    /// </summary>
    private static bool TryReadIntegralInt(object? value, out int result)
    {
        result = 0;
        try
        {
            switch (value!)
            {
                case byte v: result = v; return true;
                case sbyte v: result = v; return true;
                case short v: result = v; return true;
                case ushort v: result = v; return true;
                case int v: result = v; return true;
                case uint v when v <= int.MaxValue: result = (int)v; return true;
                case long v when v >= int.MinValue && v <= int.MaxValue: result = (int)v; return true;
                case ulong v when v <= int.MaxValue: result = (int)v; return true;
                default: return false;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads an RPC dictionary that may use byte or int keys: key 5 is read as the shortcut and key
    /// 4 as the argument list. The shortcut stays -1 when it is absent or unreadable, and only the
    /// presence of readable arguments decides the return value.
    /// </summary>
    private static bool TryGetPunRpcArgs(object? content, out int shortcut, out object?[] args)
    {
        shortcut = -1;
        args = Array.Empty<object?>();

        if (content is not System.Collections.IDictionary dict)
            return false;

        object? shortcutValue = null;
        if (dict.Contains((byte)5)) shortcutValue = dict[(byte)5];
        else if (dict.Contains(5)) shortcutValue = dict[5];
        if (shortcutValue != null && TryReadIntegralInt(shortcutValue, out int parsedShortcut))
            shortcut = parsedShortcut;

        object? argsValue = null;
        if (dict.Contains((byte)4)) argsValue = dict[(byte)4];
        else if (dict.Contains(4)) argsValue = dict[4];
        if (argsValue == null)
            return false;

        // An object array is returned as the same instance; any other IList is copied element by
        // element into a new object array.
        if (argsValue is object?[] objectArray)
        {
            args = objectArray;
            return true;
        }

        if (argsValue is System.Collections.IList list)
        {
            var copied = new object?[list.Count];
            for (int i = 0; i < list.Count; i++) copied[i] = list[i];
            args = copied;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parses a comma-separated environment variable. Blank, non-numeric and negative tokens are
    /// skipped, so an unset variable gives an empty set, and the default shortcut of -1 can never
    /// match an entry.
    /// </summary>
    private static HashSet<int> LoadKnifeOwnershipRpcShortcuts()
    {
        string raw = Environment.GetEnvironmentVariable("SWISS_KNIFE_OWNERSHIP_RPC_SHORTCUTS") ?? string.Empty;
        var result = new HashSet<int>();
        foreach (string token in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(token, out int shortcut) && shortcut >= 0)
                result.Add(shortcut);
        }
        return result;
    }

    /// <summary>
    /// Returns true to let the RPC through. It checks, in order: the policy switches, the event
    /// code and cache filter, the argument parsing, whether any argument is a special knife id, and
    /// whether the shortcut is configured. Only when all of these hold does it look up ownership.
    /// </summary>
    private async Task<bool> AllowKnifeOwnershipRpcAsync(UdpGameRoom room, PhotonUdpPeerSession sender, byte eventCode, byte cache, object? content, CancellationToken token)
    {
        SwissAntiCheatPolicy policy = SecurityPolicy;
        if (!policy.Enabled || !policy.MatchEnabled || !policy.SkinOwnershipGuardEnabled)
            return true;

        if (eventCode != 200 || cache is not (4 or 5))
            return true; // Not a skin change RPC.

        if (!TryGetPunRpcArgs(content, out int shortcut, out object?[] args) || args.Length == 0)
            return true;

        var claimedKnifeIds = new HashSet<int>();
        foreach (object? raw in args)
        {
            // Any integral argument that is a special knife id counts as a claim, whatever its
            // position in the argument list.
            if (TryReadIntegralInt(raw, out int value) && IsSpecialKnifeWeaponId(value))
                claimedKnifeIds.Add(value);
        }

        if (claimedKnifeIds.Count == 0)
            return true;

        // With an empty shortcut set, this check lets every RPC through.
        if (!KnifeOwnershipRpcShortcuts.Contains(shortcut))
            return true;

        string playerId = sender.UserId;
        // The first lookup passes false. A fresh lookup with true follows only when the first
        // result is missing, stale, or fails CandidateOwnsClaimedKnives.
        SkinOwnershipSnapshot? snapshot = await _server.RankedStore.GetSkinOwnershipSnapshotAsync(playerId, false, token).ConfigureAwait(false);
        if (snapshot == null || snapshot.IsStale || !CandidateOwnsClaimedKnives(snapshot, claimedKnifeIds))
        {
            SkinOwnershipSnapshot? fresh = await _server.RankedStore.GetSkinOwnershipSnapshotAsync(playerId, true, token).ConfigureAwait(false);
            if (fresh != null) snapshot = fresh;
        }

        // When no usable snapshot can be obtained, the RPC is allowed rather than blocked.
        if (snapshot == null || snapshot.IsStale) return true;

        foreach (int knifeWeaponId in claimedKnifeIds)
        {
            // An owned item must have a positive quantity, a matching weapon id, and IsCatalogSkin
            // that is not false; a null IsCatalogSkin passes. One unowned knife registers a
            // violation and rejects the whole RPC.
            bool ownsKnife = snapshot.Items.Values.Any(item =>
                item.Quantity > 0
                && item.IsCatalogSkin != false
                && item.WeaponId == knifeWeaponId);

            if (!ownsKnife)
            {
                RegisterSecurityViolation(room, sender, "knife-ownership-mismatch", policy.SkinOwnershipMismatchWeight, true);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decides whether a cache-removal filter selects a cached event. Null matches everything, and
    /// a non-Hashtable filter matches any cached content that is not a Hashtable. A Hashtable
    /// filter is a subset test: the filter {a:1} matches the cached {a:1, b:2}, but not {a:2} or
    /// {b:2}.
    /// </summary>
    private static bool PhotonCacheRemovalContentMatches(object? removalContent, object? cachedContent)
    {
        if (removalContent == null)
            return true;

        if (removalContent is not Hashtable removal)
            return cachedContent is not Hashtable;

        if (cachedContent is not Hashtable cachedTable)
            return false;

        foreach (DictionaryEntry entry in removal)
        {
            if (!cachedTable.ContainsKey(entry.Key))
                return false;

            // A null filter value matches only a null cached value; any other value is compared
            // with Equals, so arrays match only when they are the same instance.
            object? cachedValue = cachedTable[entry.Key];
            if (entry.Value == null)
            {
                if (cachedValue == null)
                    continue;
                return false;
            }

            if (!entry.Value.Equals(cachedValue))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Produces a short type label for log lines, never the content itself.
    /// </summary>
    private static string DescribeCacheRemovalContent(object? content)
    {
        if (content == null)
            return "null-wildcard";
        if (content is Hashtable table)
            return $"Hashtable[{table.Count}]";
        return content.GetType().Name;
    }

    /// <summary>
    /// Sends each cached event to the newly joined peer and returns the cache length. A frozen
    /// snapshot, when supplied, is replayed in place of the live cache.
    /// </summary>
    private async Task<int> ReplayRoomCacheAsync(UdpGameRoom room, PhotonUdpPeerSession joined, byte fallbackChannelId, CancellationToken token, UdpCachedEvent[]? frozenSnapshot = null)
    {
        UdpCachedEvent[] cached;
        if (frozenSnapshot != null)
        {
            cached = frozenSnapshot;
        }
        else
        {
            lock (room.SyncRoot)
            {
                // Copied under the lock so the awaits below never hold the room lock, and events
                // cached during the replay are not picked up.
                cached = room.EventCache.ToArray();
            }
        }

        int replayed = 0;
        foreach (UdpCachedEvent e in cached)
        {
            // Each event is cloned and its ActorNr set to the original sender, so the joiner sees
            // who raised it and the cached entry is never mutated.
            Dictionary<byte, object> parameters = CloneEventParameters(e.Parameters);
            parameters[ParameterCode.ActorNr] = e.SenderActorId;
            // Sent reliably with the bootstrap bypass, so replayed events go out directly while
            // ordinary traffic to this peer is being deferred. A stored channel of 255 is replaced
            // by the fallback channel.
            await SendEventAsync(joined, e.ChannelId == 255 ? fallbackChannelId : e.ChannelId, e.EventCode, parameters, token, true);
            replayed++;
            // Yield briefly every 64 replayed events.
            if ((replayed & 63) == 0)
                await Task.Delay(1, token).ConfigureAwait(false);
        }

        return cached.Length;
    }

    /// <summary>
    /// Normalizes an actor list held as an int, short or byte array, or as another enumerable, into
    /// an int array. Null items are skipped; a missing or null key, or a non-enumerable value,
    /// gives null.
    /// </summary>
    private static int[]? TryGetActorArray(Dictionary<byte, object> parameters, byte key)
    {
        if (!parameters.TryGetValue(key, out object? value) || value == null)
            return null;

        if (value is int[] ints)
            return ints;
        if (value is short[] shorts)
            return shorts.Select(x => (int)x).ToArray();
        if (value is byte[] bytes)
            return bytes.Select(x => (int)x).ToArray();
        if (value is IEnumerable enumerable)
        {
            var actors = new List<int>();
            foreach (object? item in enumerable)
            {
                if (item != null)
                    actors.Add(Convert.ToInt32(item));
            }
            return actors.ToArray();
        }

        return null;
    }

    /// <summary>
    /// Deep-copies event parameters so a queued or deferred copy is unaffected by later changes to
    /// the caller's dictionary.
    /// </summary>
    private static Dictionary<byte, object> CloneEventParameters(Dictionary<byte, object> source)
    {
        var clone = new Dictionary<byte, object>(source.Count);
        foreach ((byte key, object value) in source)
        {
            clone[key] = CloneWireValue(value)!;
        }
        return clone;
    }

    /// <summary>
    /// Strings and boxed value types are returned as they are. Known arrays and custom types are
    /// copied, any IDictionary is rebuilt as a Hashtable with cloned keys and values, and object
    /// arrays are cloned element by element. Any other reference type is shared with the source.
    /// </summary>
    private static object? CloneWireValue(object? value)
    {
        if (value == null || value is string || value.GetType().IsValueType)
            return value;

        if (value is PhotonCustomType customType)
            return new PhotonCustomType(customType.Code, customType.Data.ToArray());
        if (value is byte[] bytes)
            return bytes.ToArray();
        if (value is short[] shorts)
            return shorts.ToArray();
        if (value is int[] ints)
            return ints.ToArray();
        if (value is long[] longs)
            return longs.ToArray();
        if (value is float[] floats)
            return floats.ToArray();
        if (value is double[] doubles)
            return doubles.ToArray();
        if (value is bool[] bools)
            return bools.ToArray();
        if (value is string[] strings)
            return strings.ToArray();

        if (value is IDictionary dictionary)
        {
            var table = new Hashtable();
            foreach (DictionaryEntry entry in dictionary)
            {
                table[CloneWireValue(entry.Key)!] = CloneWireValue(entry.Value);
            }
            return table;
        }

        if (value is object?[] objects)
            return objects.Select(CloneWireValue).ToArray();

        return value;
    }

    /// <summary>
    /// Structural equality for wire values. Byte arrays are compared by content, and dictionaries
    /// by count plus a recursive match on each key's value. Everything else falls back to Equals,
    /// so other arrays compare by reference.
    /// </summary>
    private static bool WireValueMatches(object? left, object? right)
    {
        if (left == right)
            return true;
        if (left == null || right == null)
            return false;

        if (left is byte[] leftBytes && right is byte[] rightBytes)
            return leftBytes.AsSpan().SequenceEqual(rightBytes);

        if (left is IDictionary leftDictionary && right is IDictionary rightDictionary)
        {
            if (leftDictionary.Count != rightDictionary.Count)
                return false;
            foreach (DictionaryEntry entry in leftDictionary)
            {
                if (!rightDictionary.Contains(entry.Key) || !WireValueMatches(entry.Value, rightDictionary[entry.Key]))
                    return false;
            }
            return true;
        }

        return Equals(left, right);
    }

    /// <summary>
    /// Overload that always sends reliably.
    /// </summary>
    private Task SendEventAsync(PhotonUdpPeerSession recipient, byte channelId, byte eventCode, Dictionary<byte, object> parameters, CancellationToken token, bool bootstrapBypass = false)
    {
        return SendEventAsync(recipient, channelId, eventCode, parameters, true, token, bootstrapBypass);
    }

    private async Task SendEventAsync(PhotonUdpPeerSession recipient, byte channelId, byte eventCode, Dictionary<byte, object> parameters, bool reliable, CancellationToken token, bool bootstrapBypass = false)
    {
        // While a bootstrap replay is in progress, non-bypass events are cloned and queued instead
        // of sent, so they cannot reach the peer ahead of the replayed cache.
        if (!bootstrapBypass)
        {
            lock (recipient.SyncRoot)
            {
                if (recipient.BootstrapReplayInProgress)
                {
                    // The queue is capped at 8192. Past that, the event is dropped and the
                    // overflow flag is set; FlushBootstrapBarrierAsync then removes the session.
                    if (recipient.DeferredBootstrapEvents.Count >= 8192)
                    {
                        recipient.BootstrapBarrierOverflow = true;
                        return;
                    }
                    recipient.DeferredBootstrapEvents.Enqueue(new DeferredBootstrapEvent(channelId, eventCode, CloneEventParameters(parameters), reliable));
                    return;
                }
            }
        }

        byte[] eventData = PhotonProtocol16Codec.SerializeEventData(eventCode, parameters);
        // The serialized event data is prefixed with two fixed header bytes before being handed to
        // the reliable or unreliable sender.
        byte[] payload = new byte[2 + eventData.Length];
        payload[0] = 243;
        payload[1] = 4;
        Buffer.BlockCopy(eventData, 0, payload, 2, eventData.Length);

        IPEndPoint endpoint;
        lock (recipient.SyncRoot)
        {
            // The endpoint is copied under the session lock so the send uses one consistent value
            // even if the session's endpoint changes meanwhile.
            endpoint = CloneEndpoint(recipient.EndPoint);
        }

        if (reliable)
        {
            await SendReliablePayloadAsync(recipient, endpoint, channelId, payload, token, $"event={eventCode}");
        }
        else
        {
            // The gate serializes unreliable sends to this peer, so sequence numbers are taken and
            // packets are sent in the same order.
            await recipient.OutboundApplicationGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                byte[] packet;
                lock (recipient.SyncRoot)
                {
                    // Post-increment: the packet carries the current unreliable number, and the
                    // counter for this channel advances.
                    int unreliableSequence = recipient.NextOutgoingUnreliableSequenceByChannel[channelId]++;
                    // Carries the last reliable sequence already used on this channel; for
                    // example, when the next reliable sequence is 10, the packet carries 9.
                    int reliableSequence = recipient.NextOutgoingReliableSequenceByChannel[channelId] - 1;
                    packet = PhotonUdpProtocol.BuildUnreliablePayloadPacket(recipient.PeerId, recipient.Challenge, CurrentTickCount(), channelId, reliableSequence, unreliableSequence, payload);
                }
                await _udp.SendAsync(packet, endpoint, token).ConfigureAwait(false);
            }
            finally
            {
                recipient.OutboundApplicationGate.Release();
            }
        }
    }

    private async Task FlushBootstrapBarrierAsync(PhotonUdpPeerSession session, CancellationToken token)
    {
        // Loops until the queue is empty. Events queued while a batch is being sent land in the
        // next pass, and the in-progress flag is cleared only under the lock once nothing is
        // pending, so no event overtakes an earlier one.
        while (true)
        {
            DeferredBootstrapEvent[] pending;
            bool overflowed;
            lock (session.SyncRoot)
            {
                overflowed = session.BootstrapBarrierOverflow;
                // On overflow, the queue and all bootstrap state are reset under the lock, and the
                // session is removed after the lock is released.
                if (overflowed)
                {
                    session.DeferredBootstrapEvents.Clear();
                    session.BootstrapReplayInProgress = false;
                    session.BootstrapStartedUtc = null;
                    session.BootstrapBarrierOverflow = false;
                    session.BootstrapDroppedUnreliable = 0;
                    pending = Array.Empty<DeferredBootstrapEvent>();
                }
                else if (session.DeferredBootstrapEvents.Count == 0)
                {
                    session.BootstrapReplayInProgress = false;
                    session.BootstrapStartedUtc = null;
                    session.BootstrapDroppedUnreliable = 0;
                    pending = Array.Empty<DeferredBootstrapEvent>();
                }
                else
                {
                    pending = session.DeferredBootstrapEvents.ToArray();
                    session.DeferredBootstrapEvents.Clear();
                }
            }

            if (overflowed)
            {
                RemoveSession(CloneEndpoint(session.EndPoint), "bootstrap-barrier-overflow", session);
                return;
            }

            if (pending.Length == 0)
                return;

            // Deferred events are sent with the bypass set, so they go straight out instead of
            // being queued again.
            foreach (DeferredBootstrapEvent deferred in pending)
            {
                await SendEventAsync(session, deferred.ChannelId, deferred.EventCode, deferred.Parameters, deferred.Reliable, token, true).ConfigureAwait(false);
            }
        }
    }

    private Task<ReliableSendResult> SendReliablePayloadAsync(PhotonUdpPeerSession session, IPEndPoint endpoint, byte channelId, byte[] payload, CancellationToken token, string purpose)
    {
        return SendPhotonApplicationPayloadAsync(session, endpoint, channelId, payload, token, purpose);
    }

    /// <summary>
    /// Shallow copy: keys and values are shared with the source dictionary.
    /// </summary>
    private static Hashtable ToHashtable(IDictionary source)
    {
        var table = new Hashtable();
        foreach (DictionaryEntry entry in source)
        {
            table[entry.Key] = entry.Value;
        }
        return table;
    }

    private static void SetOperationError(PhotonUdpPeerSession session, short code, string message)
    {
        session.OperationReturnCode = code;
        session.OperationDebugMessage = message;
    }
}
