/*
 * Guards the data that clients send to ranked rooms. It fills in final match statistics that a
 * client leaves out, decides which room and actor keys belong to the master client or the server,
 * and limits the size and nesting of client wire values. It also checks destroy, RPC, serialize,
 * instantiation and ownership payloads against the room's view-owner map. Violations add to a
 * per-session score inside a time window. Crossing the policy threshold marks the session banned
 * once and hands the ban to a background task, which notifies the sanction bridge, waits, then
 * removes the session. View-owner checks take room.SyncRoot themselves, and actor properties are
 * read under each player's SyncRoot.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SwissRealtimeServer.Protocol;

namespace SwissRealtimeServer.Core;

internal sealed partial class PhotonUdpHandshakeServer : IAsyncDisposable
{
    /// <summary>
    /// Completes the final-statistics entries in accepted and mirrors each one into
    /// room.CustomProperties, giving each table its own clone so an edit to one never reaches the
    /// other. "FinalWinTeam", "WinPlayers" and "MvpPlayer" are kept as the client sent them when
    /// present, while "FinalPlayers" is rebuilt whenever it is a dictionary.
    /// </summary>
    private void CompleteNativeRankedFinalStatisticsLocked(UdpGameRoom room, Hashtable accepted)
    {
        var runtime = room.RankedRuntime;
        // The runtime's pending team comes first; anything other than 1 or 2 means no winner is
        // known yet, so the room's "WinTeam" property is tried next.
        var winningTeam = runtime?.PendingWinningTeam ?? 0;
        if (winningTeam is not 1 and not 2)
        {
            try
            {
                if (room.CustomProperties.Contains("WinTeam") && room.CustomProperties["WinTeam"] is not null)
                {
                    // Convert.ToByte throws on non-numeric or out-of-range values such as 300, and
                    // the catch turns that into 0, which counts as a draw.
                    winningTeam = Convert.ToByte(room.CustomProperties["WinTeam"]);
                }
            }
            catch
            {
                winningTeam = 0;
            }
        }

        // Any team other than 1 or 2 is a draw, so a room with no runtime and no usable "WinTeam"
        // ends with team 0 and isDraw true.
        var isDraw = winningTeam is not 1 and not 2;
        var isGiveUp = runtime?.PendingGiveUp == true;

        if (!accepted.Contains("FinalWinTeam"))
        {
            var finalWinTeam = new Hashtable
            {
                ["team"] = winningTeam,
                ["isGiveUp"] = isGiveUp,
                ["isDraw"] = isDraw
            };
            room.CustomProperties["FinalWinTeam"] = CloneWireValue(finalWinTeam);
            accepted["FinalWinTeam"] = CloneWireValue(finalWinTeam);
        }

        if (accepted["FinalPlayers"] is IDictionary rawFinalPlayers)
        {
            var final = new Hashtable();
            foreach (DictionaryEntry item in rawFinalPlayers)
            {
                int actorNumber;
                try
                {
                    // Keys that don't convert to an int are copied through with a cloned value and
                    // get no server-side fields added.
                    actorNumber = Convert.ToInt32(item.Key);
                }
                catch
                {
                    final[item.Key] = CloneWireValue(item.Value);
                    continue;
                }

                // A value that is not a dictionary is dropped, leaving an empty table that the
                // server fields below may still fill.
                var values = new Hashtable();
                if (item.Value is IDictionary rawValues)
                {
                    foreach (DictionaryEntry pair in rawValues)
                    {
                        values[pair.Key] = CloneWireValue(pair.Value);
                    }
                }

                // When no player in the room has this actor number, the entry keeps only the
                // client's values.
                var player = room.Players.Values.FirstOrDefault(p => p.ActorNumber == actorNumber);
                if (player is not null)
                {
                    lock (player.SyncRoot)
                    {
                        // These ranked fields come from the actor's own properties and overwrite
                        // any client-sent value under the same key.
                        foreach (var key in new object[]
                        {
                            "rank_assigment_result_prop",
                            "ranked_player_result",
                            "result_rank",
                            "target_mmr",
                            "mmr",
                            "current_rank"
                        })
                        {
                            if (player.CustomActorProperties.ContainsKey(key))
                            {
                                values[key] = CloneWireValue(player.CustomActorProperties[key]);
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(player.UserId))
                        {
                            values[ActorProperties.UserId] = player.UserId;
                        }
                    }
                }

                // Keys are normalized to int, so a string key "3" and an int key 3 both land on 3
                // and the later one wins.
                final[actorNumber] = values;
            }

            room.CustomProperties["FinalPlayers"] = CloneWireValue(final);
            accepted["FinalPlayers"] = CloneWireValue(final);
        }

        // Participants with actor numbers of 0 or below, kicked or abandoned are left out; with no
        // runtime the list is empty.
        var participants = runtime?.Participants.Values
            .Where(p => p.ActorNumber > 0 && !p.Kicked && !p.Abandoned)
            .ToArray() ?? [];

        if (!accepted.Contains("WinPlayers"))
        {
            // Winners are distinct actor numbers in ascending order, for example participants 5, 2
            // and 5 on team 1 give [2, 5]; a draw always gives an empty array.
            var winners = isDraw
                ? []
                : participants
                    .Where(p => p.CurrentTeam == winningTeam)
                    .Select(p => p.ActorNumber)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToArray();
            if (winners.Length == 0 && !isDraw)
            {
                // Used when no runtime participant is on the winning team: it falls back to each
                // player's "team" actor byte, read with default 0.
                winners = room.Players.Values
                    .Where(p => p.ActorNumber > 0 && GetUdpActorByte(p, "team", 0) == winningTeam)
                    .Select(p => p.ActorNumber)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToArray();
            }

            room.CustomProperties["WinPlayers"] = winners;
            accepted["WinPlayers"] = winners;
        }

        if (!accepted.Contains("MvpPlayer"))
        {
            // Ranks by highest CachedMvp, then score, then kills, with the lowest actor number
            // breaking ties; for example two players with mvp 3 and scores 10 and 12 give the one
            // with 12. No participants yields 0.
            var mvp = participants
                .OrderByDescending(p => p.CachedMvp)
                .ThenByDescending(p => p.CachedScore)
                .ThenByDescending(p => p.CachedKills)
                .ThenBy(p => p.ActorNumber)
                .Select(p => p.ActorNumber)
                .FirstOrDefault();
            if (mvp <= 0)
            {
                // A result of 0 or below falls back to the same ranking over the players' actor
                // properties, and stays 0 when the room has no positive actor numbers.
                mvp = room.Players.Values
                    .Where(p => p.ActorNumber > 0)
                    .OrderByDescending(p => ReadActorIntForFinalStats(p, "mvp"))
                    .ThenByDescending(p => ReadActorIntForFinalStats(p, "score"))
                    .ThenByDescending(p => ReadActorIntForFinalStats(p, "kills"))
                    .ThenBy(p => p.ActorNumber)
                    .Select(p => p.ActorNumber)
                    .FirstOrDefault();
            }

            room.CustomProperties["MvpPlayer"] = mvp;
            accepted["MvpPlayer"] = mvp;
        }

        if (accepted["FinalPlayers"] is IDictionary acceptedFinal) _ = acceptedFinal.Count;
        if (accepted["WinPlayers"] is Array acceptedWinners) _ = acceptedWinners.Length;
    }

    /// <summary>
    /// Reads the final-statistics entries from both the accepted table and the room's stored
    /// properties, computing counts and type names; neither table is modified.
    /// </summary>
    private static void ObserveNativeRankedFinalStatisticsEventLocked(UdpGameRoom room, Hashtable accepted)
    {
        var finalPlayers = accepted.Contains("FinalPlayers") ? accepted["FinalPlayers"] : null;
        var finalWinTeam = accepted.Contains("FinalWinTeam") ? accepted["FinalWinTeam"] : null;
        var winPlayers = accepted.Contains("WinPlayers") ? accepted["WinPlayers"] : null;
        var mvpPlayer = accepted.Contains("MvpPlayer") ? accepted["MvpPlayer"] : null;
        if (accepted.Contains("Hash")) _ = accepted["Hash"];
        if (accepted.Contains("Time")) _ = accepted["Time"];

        if (finalPlayers is IDictionary acceptedFinal) _ = acceptedFinal.Count;
        if (finalWinTeam is IDictionary acceptedTeam) _ = acceptedTeam.Count;
        // Arrays and other collections report their size; any other value, or a missing one,
        // counts as 0.
        var winCount = winPlayers is Array arrayWinners ? arrayWinners.Length : winPlayers is System.Collections.ICollection collectionWinners ? collectionWinners.Count : 0;
        var finalPlayersType = finalPlayers?.GetType().Name;
        var teamType = finalWinTeam?.GetType().Name;
        var winType = winPlayers?.GetType().Name;
        var mvpType = mvpPlayer?.GetType().Name;
        var storedFinal = room.CustomProperties.Contains("FinalPlayers") ? room.CustomProperties["FinalPlayers"] : null;
        var storedTeam = room.CustomProperties.Contains("FinalWinTeam") ? room.CustomProperties["FinalWinTeam"] : null;
        var storedWin = room.CustomProperties.Contains("WinPlayers") ? room.CustomProperties["WinPlayers"] : null;
        if (room.CustomProperties.Contains("MvpPlayer")) _ = room.CustomProperties["MvpPlayer"];

        if (storedFinal is IDictionary storedFinalDict) _ = storedFinalDict.Count;
        if (storedTeam is IDictionary storedTeamDict) _ = storedTeamDict.Count;
        var storedWinCount = storedWin is Array storedWinArray ? storedWinArray.Length : storedWin is System.Collections.ICollection storedWinCollection ? storedWinCollection.Count : 0;
        _ = (finalPlayersType, teamType, winType, mvpType, storedWinCount);
    }

    /// <summary>
    /// Reads an actor property as an int under the player's lock. A missing, null or
    /// non-convertible value (for example "abc", or a number beyond int range) gives 0, so such
    /// players rank lowest in the MVP fallback.
    /// </summary>
    private static int ReadActorIntForFinalStats(PhotonUdpPeerSession player, object key)
    {
        lock (player.SyncRoot)
        {
            try
            {
                return player.CustomActorProperties.ContainsKey(key) && player.CustomActorProperties[key] is not null
                    ? Convert.ToInt32(player.CustomActorProperties[key])
                    : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Replaces each run of characters other than letters, digits and underscore with one
    /// underscore, trims edge underscores, lowercases the mode, and uses "ranked" for empty parts.
    /// For example, "Room #7!" and "Ranked 5v5" give "Room_7_ranked_5v5_unreserved_" followed by 32
    /// hex digits from a new GUID, so every call returns a different id.
    /// </summary>
    private static string CreateFreshUnreservedRankedMatchId(string? roomName, string? mode)
    {
        var safeRoom = Regex.Replace(roomName ?? "ranked", "[^A-Za-z0-9_]+", "_").Trim('_');
        var safeMode = Regex.Replace(mode ?? "ranked", "[^A-Za-z0-9_]+", "_").Trim('_').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(safeRoom)) safeRoom = "ranked";
        if (string.IsNullOrWhiteSpace(safeMode)) safeMode = "ranked";
        return $"{safeRoom}_{safeMode}_unreserved_{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Only the master-client byte key and the listed string names match; a key of any other type,
    /// for example an int, is never master-owned.
    /// </summary>
    private static bool IsMasterOwnedRoomKey(object key) =>
        key is byte b
            ? b == RoomProperties.MasterClientId
            : key as string is string s and
                (
                    "C2" or "Tr" or "Ct" or "Time" or "Timed" or "Score" or "Round" or "RouteToGameStateId" or "GameFailedErrorMsg" or
                    "ranked_approved" or "ranked_cancelled" or "ranked_finalized" or "ranked_persisted" or
                    "FinalPlayers" or "FinalWinTeam" or "WinPlayers" or "MvpPlayer" or "RoundTime" or "WinTeam" or
                    "CtScore" or "TrScore" or "RoundsCount" or "RoundNumber" or "round_count" or "vote_data_a" or "vote_data_b" or
                    "RoundStartTime"
                );

    /// <summary>
    /// Byte keys match only UserId and IsInactive; string and other keys are decided by
    /// IsProtectedRankedActorProperty.
    /// </summary>
    private static bool IsServerOwnedActorProperty(object key) =>
        key is byte b
            ? b is ActorProperties.UserId or ActorProperties.IsInactive
            : IsProtectedRankedActorProperty(key);

    private static bool IsRankedServerOwnedRoomKey(object key)
    {
        if (key is byte b)
        {
            // Covers the listed byte properties for player counts, TTLs, expected users and cache
            // cleanup.
            return b is RoomProperties.PlayerCount or RoomProperties.MaxPlayers or RoomProperties.PlayerTtl or RoomProperties.EmptyRoomTtl or RoomProperties.ExpectedUsers or RoomProperties.CleanupCacheOnLeave;
        }

        // Any non-string key other than those bytes gives false, because the pattern match needs a
        // string.
        return key as string is "ranked_approved" or "ranked_cancelled" or "ranked_finalized" or "ranked_persisted" or "ranked_match_id" or "ranked_roster_hash";
    }

    /// <summary>
    /// Primitives pass. Strings may have up to 65,536 chars, custom types and byte arrays up to 2
    /// MiB (a custom type with null Data fails), arrays and collections up to 4,096 items, and
    /// dictionaries up to 2,048 entries with string keys up to 1,024 chars. The top value is depth
    /// 0, and anything nested deeper than 16 fails. Other types, such as DateTime, are rejected.
    /// </summary>
    private bool ClientWireValueWithinLimits(object? value, int depth = 0)
    {
        if (depth > 16)
        {
            return false;
        }

        if (value is null or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal)
        {
            return true;
        }

        if (value is string s)
        {
            return s.Length <= 64 * 1024;
        }

        if (value is PhotonCustomType customType)
        {
            return customType.Data is not null && customType.Data.Length <= 2 * 1024 * 1024;
        }

        // Byte arrays are tested before Array so they are judged by total size instead of being
        // walked byte by byte.
        if (value is byte[] bytes)
        {
            return bytes.Length <= 2 * 1024 * 1024;
        }

        if (value is Array array)
        {
            if (array.Length > 4096) return false;
            foreach (var item in array)
            {
                if (!ClientWireValueWithinLimits(item, depth + 1)) return false;
            }
            return true;
        }

        // IDictionary is tested before ICollection because a Hashtable is both; walked as a plain
        // collection, its DictionaryEntry items would match no allowed type.
        if (value is IDictionary dictionary)
        {
            if (dictionary.Count > 2048) return false;
            foreach (DictionaryEntry entry in dictionary)
            {
                if (entry.Key is string key && key.Length > 1024) return false;
                // Keys are checked recursively too, so a container used as a key counts toward
                // depth and size.
                if (!ClientWireValueWithinLimits(entry.Key, depth + 1) || !ClientWireValueWithinLimits(entry.Value, depth + 1)) return false;
            }
            return true;
        }

        if (value is System.Collections.ICollection collection)
        {
            if (collection.Count > 4096) return false;
            foreach (var item in collection)
            {
                if (!ClientWireValueWithinLimits(item, depth + 1)) return false;
            }
            return true;
        }

        return false;
    }

    private bool ConsumeSecurityBudget(
        PhotonUdpPeerSession session,
        bool eventOperation)
    {
        return true;
    }

    /// <summary>
    /// Each access calls the ranked store again, so every property below reflects the policy
    /// current at that moment.
    /// </summary>
    private SwissAntiCheatPolicy SecurityPolicy => _server.RankedStore.GetAntiCheatPolicy();
    private int SecurityBanCode => SecurityPolicy.BanCode;

    /// <summary>
    /// Gives Unix seconds for the ban's end, or 0 when BanSeconds is 0 or below. The sum is capped
    /// at long.MaxValue so a huge BanSeconds cannot wrap negative.
    /// </summary>
    private long SecurityBanUntil
    {
        get
        {
            var seconds = SecurityPolicy.BanSeconds;
            if (seconds <= 0) return 0;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return now <= long.MaxValue - seconds
                ? now + seconds
                : long.MaxValue;
        }
    }

    /// <summary>
    /// Adds weight to the sender's score, treating a negative weight as 0, and counts
    /// strong-evidence and per-reason hits. A ban starts once the score reaches ViolationBanScore
    /// or the strong hits reach StrongEvidenceBanHits, raised to at least 1. With
    /// StrongEvidenceBanHits 0, one strong-evidence call bans at once. Nothing happens when the
    /// policy or match checks are off.
    /// </summary>
    private void RegisterSecurityViolation(
        UdpGameRoom room,
        PhotonUdpPeerSession sender,
        string reason,
        int weight,
        bool strongEvidence = false)
    {
        var policy = SecurityPolicy;
        if (!policy.Enabled || !policy.MatchEnabled) return;
        int score;
        lock (sender.SyncRoot)
        {
            // Checking and setting SecurityBanStarted under the same lock means concurrent
            // violations start at most one ban per session.
            if (sender.SecurityBanStarted) return;
            // The score, strong-evidence hits and reason hits start over once the window has passed.
            var now = DateTime.UtcNow;
            if ((now - sender.SecurityScoreWindowUtc).TotalSeconds > policy.ScoreWindowSeconds)
            {
                sender.SecurityScoreWindowUtc = now;
                sender.SecurityViolationScore = 0;
                sender.SecurityStrongEvidenceHits = 0;
                sender.SecurityReasonHits.Clear();
            }
            sender.SecurityLastScoreUpdateUtc = now;
            sender.SecurityViolationScore += Math.Max(0, weight);
            if (strongEvidence) sender.SecurityStrongEvidenceHits++;
            sender.SecurityReasonHits[reason] = sender.SecurityReasonHits.GetValueOrDefault(reason) + 1;
            sender.SecurityLastReason = reason;
            if (sender.SecurityViolationScore < policy.ViolationBanScore
                && sender.SecurityStrongEvidenceHits < Math.Max(1, policy.StrongEvidenceBanHits))
                return;
            sender.SecurityBanStarted = true;
            // The score is copied inside the lock so the task reports the value that crossed the
            // threshold.
            score = sender.SecurityViolationScore;
        }
        // Callers hold room or player locks, so the ban runs on its own.
        _ = Task.Run(() => EnforceSecurityBanAsync(room, sender, reason, score));
    }

    /// <summary>
    /// Marks every session whose UserId matches ordinally as banned, so further violations are
    /// ignored, then removes it. Iteration runs over a ToArray snapshot. Returns the number
    /// removed, or 0 for a blank id.
    /// </summary>
    internal async Task<int> EnforceExternalSanctionAsync(string userId, string reason, string source)
    {
        if (string.IsNullOrWhiteSpace(userId)) return 0;
        var removalReason = "anti-cheat:" + SanitizeSecurityReason(reason);
        var removed = 0;
        foreach (var session in _sessions.Values.Where(s => string.Equals(s.UserId, userId, StringComparison.Ordinal)).ToArray())
        {
            lock (session.SyncRoot) session.SecurityBanStarted = true;
            RemoveSession(CloneEndpoint(session.EndPoint), removalReason, session);
            removed++;
        }
        await Task.CompletedTask;
        return removed;
    }

    /// <summary>
    /// Turns CR and LF into spaces, trims, uses "account-sanction" for null or blank input, and
    /// cuts the result to 160 chars.
    /// </summary>
    private static string SanitizeSecurityReason(string? reason)
    {
        var cleaned = (reason ?? "account-sanction").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (cleaned.Length == 0) cleaned = "account-sanction";
        return cleaned.Length <= 160 ? cleaned : cleaned[..160];
    }

    private async Task EnforceSecurityBanAsync(
        UdpGameRoom room,
        PhotonUdpPeerSession sender,
        string reason,
        int score)
    {
        // Sender fields are captured before any await so the notice and removal use the values
        // from when the ban began.
        var userId = sender.UserId ?? string.Empty;
        var roomName = room.Name;
        var actorNumber = sender.ActorNumber;
        var endpoint = sender.EndPoint;
        var enforcementReason = "Anti-cheat: " + reason;
        var uiDelivered = false;
        try
        {
            // The sanction is only sent for a non-blank user id; any exception is swallowed and
            // counts as not delivered.
            if (!string.IsNullOrWhiteSpace(userId))
            {
                uiDelivered = await BoltPresenceBridge.SanctionConfirmedAsync(
                    userId,
                    SecurityBanCode,
                    SecurityBanUntil,
                    enforcementReason,
                    $"swiss-photon:{roomName}:{actorNumber}:{score}");
            }
        }
        catch (Exception)
        {
        }

        // An undelivered notice waits at least 2000 ms, and every delay is clamped to 250–5000 ms:
        // a policy of 500 gives 500 ms if delivered and 2000 ms if not, while 10000 gives 5000 ms
        // either way.
        var delay = uiDelivered
            ? SecurityPolicy.LiveBanKickDelayMs
            : Math.Max(2000, SecurityPolicy.LiveBanKickDelayMs);
        try { await Task.Delay(Math.Clamp(delay, 250, 5000)); } catch { }
        // Removal uses the endpoint captured at the start, not the session's current one.
        RemoveSession(endpoint, "anti-cheat:" + reason, null);
    }

    private static bool IsSkinBoundPropertyPrefix(string key)
        => key.StartsWith("pattern_", StringComparison.Ordinal)
           || key.StartsWith("stattrack_value_", StringComparison.Ordinal);

    /// <summary>
    /// Needs a "skins_&lt;slot&gt;" key with a slot of 0 or more and a value that converts to an
    /// int above 0. For example, "skins_2" with 15 gives slot 2 and definition 15, while "skins_-1"
    /// or a value of 0 fail. NumberStyles.Integer also lets "skins_+3" parse as slot 3.
    /// </summary>
    private static bool TryParseSelectedSkinProperty(object? rawKey, object? rawValue, out int slotId, out int definitionId)
    {
        slotId = 0;
        definitionId = 0;
        if (rawKey is not string key || !key.StartsWith("skins_", StringComparison.Ordinal)) return false;
        if (!int.TryParse(key.AsSpan("skins_".Length), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out slotId) || slotId < 0) return false;
        try
        {
            if (rawValue is null) return false;
            definitionId = Convert.ToInt32(rawValue, System.Globalization.CultureInfo.InvariantCulture);
            return definitionId > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Pattern keys must split into exactly four parts,
    /// "pattern_&lt;slot&gt;_&lt;skin&gt;_&lt;paint&gt;", with slot and skin above 0 and paint 0–3;
    /// "pattern_2_51_3" gives slot 2, skin 51, paint 3. Stattrack keys are
    /// "stattrack_value_&lt;slot&gt;_&lt;skin&gt;"; "stattrack_value_1_40" gives slot 1, skin 40.
    /// Empty keys and keys over 128 chars fail.
    /// </summary>
    private static bool TryParseSkinBoundProperty(
        object? rawKey,
        out SkinPropertyClaim claim)
    {
        claim = default;
        if (rawKey is not string key || key.Length == 0 || key.Length > 128) return false;
        if (key.StartsWith("pattern_", StringComparison.Ordinal))
        {
            var parts = key.Split('_');
            if (parts.Length != 4 ||
                !int.TryParse(parts[1], out var slot) || slot <= 0 ||
                !int.TryParse(parts[2], out var skinId) || skinId <= 0 ||
                !int.TryParse(parts[3], out var paint) || paint < 0 || paint > 3)
                return false;
            claim = new SkinPropertyClaim(SkinPropertyKind.Pattern, slot, skinId, paint, key);
            return true;
        }
        if (key.StartsWith("stattrack_value_", StringComparison.Ordinal))
        {
            var payload = key["stattrack_value_".Length..];
            var separator = payload.IndexOf('_');
            // Rejects an empty slot or skin and any third segment, such as
            // "stattrack_value_1_40_2".
            if (separator <= 0 || separator >= payload.Length - 1 ||
                payload.IndexOf('_', separator + 1) >= 0 ||
                !int.TryParse(payload.AsSpan(0, separator), out var slot) || slot <= 0 ||
                !int.TryParse(payload.AsSpan(separator + 1), out var skinId) || skinId <= 0)
                return false;
            claim = new SkinPropertyClaim(SkinPropertyKind.StatTrack, slot, skinId, null, key);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts null or any integer type whatever the claim; floats, strings and other values return
    /// false.
    /// </summary>
    private static bool IsValidSkinBoundPropertyValue(
        SkinPropertyClaim claim,
        object? value)
    {
        if (value is null) return true;

        try
        {
            return value is byte or sbyte or short or ushort or int or uint or long or ulong;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a clone of every entry in source, with every key kept.
    /// </summary>
    private Task<Hashtable> FilterSkinBoundPropertiesAsync(
        UdpGameRoom room,
        PhotonUdpPeerSession offender,
        PhotonUdpPeerSession owner,
        IDictionary source,
        CancellationToken token)
    {
        var accepted = new Hashtable();
        foreach (DictionaryEntry entry in source)
        {
            accepted[entry.Key] = CloneWireValue(entry.Value);
        }
        return Task.FromResult(accepted);
    }

    private static bool IsBlockedClientManagementEvent(byte code)
        => code is 203 or 208;

    /// <summary>
    /// Reads the view id from byte key 0 or int key 0. Allows the destroy only when the id is
    /// positive and either has no recorded owner or is owned by the sender. A non-dictionary, a
    /// missing id or a non-numeric id fails.
    /// </summary>
    private static bool IsValidDestroyForSender(UdpGameRoom room, PhotonUdpPeerSession sender, object content)
    {
        if (content is not IDictionary dictionary) return false;
        var rawViewId = dictionary.Contains((byte)0) ? dictionary[(byte)0]
            : dictionary.Contains(0) ? dictionary[0]
            : null;
        if (rawViewId is null) return false;
        try
        {
            var viewId = Convert.ToInt32(rawViewId);
            if (viewId <= 0) return false;
            lock (room.SyncRoot)
            {
                return !room.ViewOwners.TryGetValue(viewId, out var owner) || owner == sender.ActorNumber;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Requires 1–16 entries, a positive view id at byte key 0, an optional key 1 that fits Int16,
    /// and key 5 (convertible to byte) or key 3 (a 1–96 char string). An optional key 4 must be an
    /// object[] of at most 32 items. Only byte keys are read here.
    /// </summary>
    private static bool IsValidRpcPayload(object content)
    {
        if (content is not IDictionary dictionary || dictionary.Count is < 1 or > 16) return false;
        var rawViewId = dictionary.Contains((byte)0) ? dictionary[(byte)0] : null;
        if (rawViewId is null) return false;
        try { if (Convert.ToInt32(rawViewId) <= 0) return false; } catch { return false; }
        if (dictionary.Contains((byte)1))
        {
            try { Convert.ToInt16(dictionary[(byte)1]); }
            catch { return false; }
        }
        var hasKey = dictionary.Contains((byte)5);
        var hasName = dictionary.Contains((byte)3);
        if (!hasKey && !hasName) return false;
        if (hasKey)
        {
            try { Convert.ToByte(dictionary[(byte)5]); }
            catch { return false; }
        }
        if (hasName && (dictionary[(byte)3] is not string name || name.Length is 0 or > 96))
        {
            return false;
        }
        if (dictionary.Contains((byte)4) && (dictionary[(byte)4] is not object[] args || args.Length > 32))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Byte key 0 must convert to an int of any sign, and an optional key 1 must fit Int16. The
    /// remaining entries must be byte keys 10, 11 and so on without gaps, each an object[] of at
    /// most 64 items. For example, keys 0, 1, 10 and 11 give two views, while keys 0 and 12 fail
    /// because key 10 is missing. The 66-entry cap keeps the highest key at 73, within byte range.
    /// </summary>
    private static bool IsValidSerializePayload(object content)
    {
        if (content is not IDictionary dictionary || dictionary.Count is < 1 or > 2 + 64)
        {
            return false;
        }

        if (!dictionary.Contains((byte)0)) return false;
        try
        {
            Convert.ToInt32(dictionary[(byte)0]);
        }
        catch
        {
            return false;
        }
        var headerCount = 1;
        if (dictionary.Contains((byte)1))
        {
            try { Convert.ToInt16(dictionary[(byte)1]); }
            catch { return false; }
            headerCount = 2;
        }
        var viewCount = dictionary.Count - headerCount;
        if (viewCount is < 0 or > 64)
        {
            return false;
        }

        for (var view = 0; view < viewCount; view++)
        {
            var key = checked((byte)(10 + view));
            if (!dictionary.Contains(key) || dictionary[key] is not object[] payload || payload.Length > 64)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts one positive int, or any sequence other than a string or byte[] holding at most 32
    /// positive ids, returned deduplicated. A null, non-positive or non-convertible item, or a 33rd
    /// item, fails the whole read. A lone value of another numeric type, such as short, is not
    /// enumerable and fails.
    /// </summary>
    private static bool TryReadViewIds(object? value, out int[] ids)
    {
        ids = [];
        if (value is null) return false;
        try
        {
            if (value is int one)
            {
                ids = one > 0 ? [one] : [];
                return ids.Length == 1;
            }
            if (value is System.Collections.IEnumerable enumerable && value is not string && value is not byte[])
            {
                var list = new List<int>();
                foreach (var item in enumerable)
                {
                    if (item is null || list.Count >= 32) return false;
                    var id = Convert.ToInt32(item);
                    if (id <= 0) return false;
                    list.Add(id);
                }
                ids = [.. list.Distinct()];
                return ids.Length > 0;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Requires 1–20 entries and a non-blank prefab name of at most 192 chars under byte or int key
    /// 0. View ids from byte key 7 (one positive int) and byte key 4 (a list) are combined,
    /// deduplicated and capped at 32. An optional byte key 5 collection may hold at most 64 items.
    /// </summary>
    private static bool IsValidInstantiationPayload(UdpGameRoom room, PhotonUdpPeerSession sender, object content, out int[] viewIds, out bool provenOwnershipSpoof)
    {
        viewIds = [];
        provenOwnershipSpoof = false;
        if (content is not IDictionary dictionary || dictionary.Count is < 1 or > 20)
        {
            return false;
        }

        var prefab = dictionary.Contains((byte)0) ? dictionary[(byte)0]
            : dictionary.Contains(0) ? dictionary[0]
            : null;
        if (prefab is not string prefabName || string.IsNullOrWhiteSpace(prefabName) || prefabName.Length > 192)
        {
            return false;
        }

        var candidateViewIds = new List<int>();
        if (dictionary.Contains((byte)7))
        {
            try
            {
                var first = Convert.ToInt32(dictionary[(byte)7]);
                if (first <= 0) return false;
                candidateViewIds.Add(first);
            }
            catch
            {
                return false;
            }
        }
        if (dictionary.Contains((byte)4))
        {
            if (!TryReadViewIds(dictionary[(byte)4], out var all)) return false;
            candidateViewIds.AddRange(all);
        }
        viewIds = [.. candidateViewIds.Where(x => x > 0).Distinct().Take(32)];

        if (dictionary.Contains((byte)5)
            && dictionary[(byte)5] is System.Collections.ICollection data
            && data.Count > 64)
        {
            return false;
        }

        lock (room.SyncRoot)
        {
            // Any id already owned by another positive actor sets provenOwnershipSpoof and fails;
            // ids that are unowned or owned by the sender pass and are not recorded here.
            foreach (var viewId in viewIds)
            {
                if (room.ViewOwners.TryGetValue(viewId, out var owner)
                    && owner > 0 && owner != sender.ActorNumber)
                {
                    provenOwnershipSpoof = true;
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The content must be exactly [viewId, requestedOwner] with a positive view id.
    /// </summary>
    private static bool IsValidOwnershipPayload(
        UdpGameRoom room,
        PhotonUdpPeerSession sender,
        byte code,
        object content)
    {
        if (content is not int[] ownership || ownership.Length != 2)
        {
            return false;
        }

        var viewId = ownership[0];
        var requestedOwner = ownership[1];
        if (viewId <= 0)
        {
            return false;
        }

        lock (room.SyncRoot)
        {
            var hasOwner = room.ViewOwners.TryGetValue(viewId, out var currentOwner);
            // For code 209, an unowned view can be claimed only by the sender, for itself, while
            // it is in the room, and the claim is recorded. An owned view passes only when the
            // request names its current owner, who must still be in the room, so nothing changes.
            if (code == 209)
            {
                if (!hasOwner)
                {
                    if (requestedOwner != sender.ActorNumber || !room.Players.ContainsKey(sender.ActorNumber))
                    {
                        return false;
                    }
                    room.ViewOwners[viewId] = sender.ActorNumber;
                    return true;
                }
                return requestedOwner == currentOwner
                       && currentOwner > 0
                       && room.Players.ContainsKey(currentOwner);
            }
            // For code 210, ownership moves to any actor in the room, but only when the view is
            // unowned or owned by the sender; view 1001 owned by actor 2 is refused when actor 3
            // sends [1001, 3]. Any other code fails.
            if (code == 210)
            {
                if (requestedOwner <= 0 || !room.Players.ContainsKey(requestedOwner))
                {
                    return false;
                }
                if (hasOwner && currentOwner != sender.ActorNumber)
                {
                    return false;
                }
                room.ViewOwners[viewId] = requestedOwner;
                return true;
            }
        }

        return false;
    }
}
