/*
 * Looks up player avatar bytes and maintains per-player stats and level records in MongoDB. The
 * avatar lookup tries each configured pair of player and avatar collections in turn. It can return
 * bytes stored inline on the player document, or bytes found by the avatar id in that pair's
 * avatar collection or the default-avatar collection. The stats writers all pass the incoming id
 * through ResolveStatsPlayerIdAsync first, so upserts and clears land on one canonical stats
 * document. The remaining static helpers convert snapshots to BSON, compute match XP and read
 * integer actor properties, and RecalculateGeneralLevelAsync derives level fields from stored XP.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core
{
    internal sealed partial class MongoRankedStore
    {
        /// <summary>
        /// Returns null for a blank identity, for no match in any collection pair, and for any
        /// exception thrown during the lookup, so callers only ever see bytes or null.
        /// </summary>
        public async Task<byte[]> GetPlayerAvatarBytesAsync(string identity)
        {
            if (string.IsNullOrWhiteSpace(identity))
            {
                return null;
            }

            try
            {
                var trimmedIdentity = identity.Trim();
                // The trimmed identity may be stored under any of three id fields, so a player
                // matching any one of them is accepted.
                var playerIdFilters = new List<FilterDefinition<BsonDocument>>
                {
                    Builders<BsonDocument>.Filter.Eq("uid", trimmedIdentity),
                    Builders<BsonDocument>.Filter.Eq("playerId", trimmedIdentity),
                    Builders<BsonDocument>.Filter.Eq("gpid", trimmedIdentity)
                };

                // _id holds an ObjectId rather than a string, so it can only be matched after a
                // successful parse.
                if (ObjectId.TryParse(trimmedIdentity, out var parsedObjectId))
                {
                    playerIdFilters.Add(Builders<BsonDocument>.Filter.Eq("_id", parsedObjectId));
                }

                var playerFilter = Builders<BsonDocument>.Filter.Or(playerIdFilters);
                var collectionPairs = new List<(IMongoCollection<BsonDocument> PlayersCollection, IMongoCollection<BsonDocument> AvatarsCollection, string Source)>();
                // The pair tagged "main033" is added first, so its match wins over the legacy pair
                // whenever both have the player.
                if (_profilePlayers != null && _profileAvatars != null)
                {
                    collectionPairs.Add((_profilePlayers, _profileAvatars, "main033"));
                }

                // The reference check skips the legacy pair when _players is the same collection
                // instance as _profilePlayers, which avoids querying that collection twice.
                if (_players != null && _avatars != null && !ReferenceEquals(_players, _profilePlayers))
                {
                    collectionPairs.Add((_players, _avatars, "legacy-playerdb"));
                }

                foreach (var pair in collectionPairs)
                {
                    // The projection keeps only the id fields and the three avatar fields that the
                    // loop below reads.
                    var playerDoc = await pair.PlayersCollection
                        .Find(playerFilter)
                        .Project(
                            Builders<BsonDocument>.Projection
                                .Include("_id")
                                .Include("uid")
                                .Include("playerId")
                                .Include("gpid")
                                .Include("avatarId")
                                .Include("avatar")
                                .Include("avatar_id"))
                        .FirstOrDefaultAsync();

                    if (playerDoc == null)
                    {
                        continue;
                    }

                    var avatarId = string.Empty;
                    // Fields are tried in this fixed order. Binary or array values are read as
                    // inline image data and returned at once if non-empty. The first non-blank
                    // value of another type is taken as an avatar id and ends the search.
                    foreach (var fieldName in new[] { "avatarId", "avatar_id", "avatar" })
                    {
                        if (!playerDoc.TryGetValue(fieldName, out var raw) || raw.IsBsonNull)
                        {
                            continue;
                        }

                        if (raw.IsBsonBinaryData || raw.IsBsonArray)
                        {
                            var avatarBytes = ReadAvatarBinary(raw);
                            if (avatarBytes != null && avatarBytes.Length > 0)
                            {
                                return avatarBytes;
                            }

                            continue;
                        }

                        // Non-string values such as numbers or ObjectIds are turned into their
                        // text form, so an id stored as the number 12 is looked up as "12".
                        avatarId = (raw.IsString ? raw.AsString : raw.ToString() ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(avatarId))
                        {
                            break;
                        }
                    }

                    // A player with no usable avatar field falls through to the next collection
                    // pair rather than ending the search.
                    if (string.IsNullOrWhiteSpace(avatarId))
                    {
                        continue;
                    }

                    // Each alias returned by CandidateIdentities is matched against avatarId, id
                    // and key, plus _id when the alias parses as an ObjectId.
                    var aliases = CandidateIdentities(avatarId);
                    var avatarFilters = new List<FilterDefinition<BsonDocument>>();
                    foreach (var alias in aliases)
                    {
                        avatarFilters.Add(Builders<BsonDocument>.Filter.Eq("avatarId", alias));
                        avatarFilters.Add(Builders<BsonDocument>.Filter.Eq("id", alias));
                        avatarFilters.Add(Builders<BsonDocument>.Filter.Eq("key", alias));

                        if (ObjectId.TryParse(alias, out var avatarObjectId))
                        {
                            avatarFilters.Add(Builders<BsonDocument>.Filter.Eq("_id", avatarObjectId));
                        }
                    }

                    // An empty alias list skips the query, since an Or over zero filters would not
                    // be valid.
                    var avatarDoc = avatarFilters.Count == 0
                        ? null
                        : await pair.AvatarsCollection
                            .Find(Builders<BsonDocument>.Filter.Or(avatarFilters))
                            .FirstOrDefaultAsync();

                    var avatarBytesFromCollection = avatarDoc == null ? null : ReadAvatarBinary(avatarDoc);
                    if (avatarBytesFromCollection != null && avatarBytesFromCollection.Length > 0)
                    {
                        return avatarBytesFromCollection;
                    }

                    // The default-avatar lookup runs only after the pair's own avatar collection
                    // yields no bytes. Unlike that lookup, it never matches on _id.
                    if (_profileDefaultAvatars != null)
                    {
                        var defaultAvatarFilters = new List<FilterDefinition<BsonDocument>>();
                        foreach (var alias in aliases)
                        {
                            defaultAvatarFilters.Add(Builders<BsonDocument>.Filter.Eq("avatarId", alias));
                            defaultAvatarFilters.Add(Builders<BsonDocument>.Filter.Eq("id", alias));
                            defaultAvatarFilters.Add(Builders<BsonDocument>.Filter.Eq("key", alias));
                        }

                        if (defaultAvatarFilters.Count > 0)
                        {
                            var defaultAvatarDoc = await _profileDefaultAvatars
                                .Find(Builders<BsonDocument>.Filter.Or(defaultAvatarFilters))
                                .FirstOrDefaultAsync();
                            var avatarBytesFromDefault = defaultAvatarDoc == null ? null : ReadAvatarBinary(defaultAvatarDoc);
                            if (avatarBytesFromDefault != null && avatarBytesFromDefault.Length > 0)
                            {
                                return avatarBytesFromDefault;
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the id under which stats should be stored. An identity that already keys a stats
        /// document is kept as is. Otherwise a player whose uid matches yields its _id as a string.
        /// In every other case, including when the store is disabled, the identity is returned
        /// unchanged.
        /// </summary>
        private async Task<string> ResolveStatsPlayerIdAsync(string identity)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(identity))
            {
                return identity;
            }

            // Checking the stats collection first keeps existing documents keyed by uid in use, so
            // they are not split from a new document keyed by _id.
            var existingStats = await _stats
                .Find(Builders<BsonDocument>.Filter.Eq("playerId", identity))
                .Project(Builders<BsonDocument>.Projection.Include("playerId"))
                .FirstOrDefaultAsync();
            if (existingStats != null)
            {
                return identity;
            }

            if (_players != null)
            {
                var playerDoc = await _players
                    .Find(Builders<BsonDocument>.Filter.Eq("uid", identity))
                    .Project(
                        Builders<BsonDocument>.Projection
                            .Include("_id")
                            .Include("uid"))
                    .FirstOrDefaultAsync();
                if (playerDoc != null && playerDoc.TryGetValue("_id", out var rawId))
                {
                    // An ObjectId _id becomes its hex string. Other types use ToString, and a
                    // blank result falls back to the original identity.
                    var resolvedId = rawId.IsObjectId
                        ? rawId.AsObjectId.ToString()
                        : rawId.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(resolvedId))
                    {
                        return resolvedId;
                    }
                }
            }

            return identity;
        }

        /// <summary>
        /// Each key in values becomes a nested field under stats, so {"kills": 5} sets stats.kills
        /// to 5. The update is an upsert, so the first write for a player creates the document with
        /// playerId and schemaVersion 1.
        /// </summary>
        private async Task SetStatsAsync(string playerId, Dictionary<string, BsonValue> values)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(playerId))
            {
                return;
            }

            var canonicalPlayerId = await ResolveStatsPlayerIdAsync(playerId);
            var updateOperations = values
                .Select(pair => Builders<BsonDocument>.Update.Set("stats." + pair.Key, pair.Value))
                .ToList();
            // SetOnInsert leaves playerId and schemaVersion untouched on later updates, while
            // updatedAt is refreshed on every call.
            updateOperations.Add(Builders<BsonDocument>.Update.SetOnInsert("playerId", canonicalPlayerId));
            updateOperations.Add(Builders<BsonDocument>.Update.SetOnInsert("schemaVersion", 1));
            updateOperations.Add(Builders<BsonDocument>.Update.Set("updatedAt", DateTime.UtcNow));

            await _stats.UpdateOneAsync(
                Builders<BsonDocument>.Filter.Eq("playerId", canonicalPlayerId),
                Builders<BsonDocument>.Update.Combine(updateOperations),
                new UpdateOptions { IsUpsert = true });
        }

        /// <summary>
        /// Replaces the whole activeMatch subdocument, creating the stats document if none exists
        /// yet.
        /// </summary>
        private async Task SetActiveMatchAsync(string playerId, BsonDocument activeMatch)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(playerId))
            {
                return;
            }

            var canonicalPlayerId = await ResolveStatsPlayerIdAsync(playerId);
            await _stats.UpdateOneAsync(
                Builders<BsonDocument>.Filter.Eq("playerId", canonicalPlayerId),
                Builders<BsonDocument>.Update
                    .SetOnInsert("playerId", canonicalPlayerId)
                    .SetOnInsert("schemaVersion", 1)
                    .Set("activeMatch", activeMatch)
                    .Set("updatedAt", DateTime.UtcNow),
                new UpdateOptions { IsUpsert = true });
        }

        /// <summary>
        /// The filter also requires activeMatch.matchId to equal matchId, so clearing an older
        /// match leaves a newer active match in place. There is no upsert, so a missing document
        /// stays missing.
        /// </summary>
        private async Task ClearActiveMatchAsync(string playerId, string matchId)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(playerId))
            {
                return;
            }

            var canonicalPlayerId = await ResolveStatsPlayerIdAsync(playerId);
            await _stats.UpdateOneAsync(
                Builders<BsonDocument>.Filter.And(
                    Builders<BsonDocument>.Filter.Eq("playerId", canonicalPlayerId),
                    Builders<BsonDocument>.Filter.Eq("activeMatch.matchId", matchId)),
                Builders<BsonDocument>.Update
                    .Unset("activeMatch")
                    .Set("updatedAt", DateTime.UtcNow));
        }

        /// <summary>
        /// A few fields are stored under names that differ from the snapshot properties:
        /// ActorNumber becomes actorId, CurrentTeam becomes team and TotalDisconnectedSeconds
        /// becomes disconnectedSeconds.
        /// </summary>
        private static BsonDocument PlayerToBson(UdpRankedPlayerSnapshot player)
        {
            return new BsonDocument
            {
                ["playerId"] = player.PlayerId,
                ["actorId"] = player.ActorNumber,
                ["matchTeam"] = player.MatchTeam,
                ["team"] = player.CurrentTeam,
                ["inactive"] = player.IsInactive,
                ["kicked"] = player.Kicked,
                ["abandoned"] = player.Abandoned,
                ["disconnectCount"] = player.DisconnectCount,
                ["rejoinCount"] = player.RejoinCount,
                ["disconnectedSeconds"] = player.TotalDisconnectedSeconds,
                ["kills"] = player.Kills,
                ["deaths"] = player.Deaths,
                ["assists"] = player.Assists,
                ["score"] = player.Score,
                ["mvp"] = player.Mvp,
                ["damage"] = player.Damage
            };
        }

        /// <summary>
        /// For example, 10 kills, 4 deaths, 3 assists, 12 headshots, score 2500 and a win give 120
        /// + 140 + 24 + 40 + 250 + 18 + 180 = 772 XP.
        /// </summary>
        private static int ComputeMatchXp(int kills, int deaths, int assists, int headshots, int score, bool won)
        {
            kills = Math.Clamp(kills, 0, 500);
            deaths = Math.Clamp(deaths, 0, 500);
            assists = Math.Clamp(assists, 0, 500);
            // Headshots are capped at the already-clamped kill count, so headshot XP can never
            // exceed what the kills justify.
            headshots = Math.Clamp(headshots, 0, kills);
            score = Math.Clamp(score, 0, 100000);

            const int baseXp = 120;
            var killXp = kills * 14;
            var assistXp = assists * 8;
            var headshotXp = headshots * 4;
            // Score adds one XP per ten points, up to 300.
            var scoreXp = Math.Min(300, score / 10);
            // Only a positive kill-minus-death margin earns XP, at 3 per point, capped at 120.
            var improvementXp = Math.Min(120, Math.Max(0, kills - deaths) * 3);
            var winXp = won ? 180 : 0;
            // The final clamp bounds the total at 2500, although the clamped inputs already keep
            // it well below that.
            return Math.Clamp(baseXp + killXp + assistXp + headshotXp + scoreXp + improvementXp + winXp, 0, 2500);
        }

        /// <summary>
        /// Finds the first actor property whose key matches case-insensitively and returns its
        /// value as a non-negative int. A missing snapshot, a missing key or a failed conversion
        /// gives 0, and so does a negative value such as -3.
        /// </summary>
        private static int ReadSnapshotInt(UdpRankedPlayerSnapshot player, string key)
        {
            if (player?.ActorProperties == null || string.IsNullOrWhiteSpace(key))
            {
                return 0;
            }

            foreach (System.Collections.DictionaryEntry entry in player.ActorProperties)
            {
                var entryKey = Convert.ToString(entry.Key);
                if (!string.Equals(entryKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    return Math.Max(0, Convert.ToInt32(entry.Value));
                }
                catch
                {
                    return 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Does nothing when the general-stats collection is not configured. The update has no
        /// upsert, so a player without a general-stats document gets no level fields.
        /// </summary>
        private async Task RecalculateGeneralLevelAsync(string playerId)
        {
            if (_generalStats == null)
            {
                return;
            }

            var generalStats = await _generalStats
                .Find(Builders<BsonDocument>.Filter.Eq("playerId", playerId))
                .FirstOrDefaultAsync();
            var currentXp = 0;
            if (generalStats != null
                && generalStats.TryGetValue("stats", out var generalStatsValue)
                && generalStatsValue.IsBsonDocument)
            {
                // Total XP comes from stats.xp_reworked, defaulting to 0 when absent, with
                // negative values treated as 0.
                currentXp = Math.Max(0, generalStatsValue.AsBsonDocument.GetValue("xp_reworked", 0).ToInt32());
            }

            int level;
            int currentLevelXp;
            int nextLevelXp;

            // Below this XP total, the level is found by stepping up while the player has reached
            // the next level's threshold from ComputeXpNeededForLevel, stopping at 300 at most.
            if (currentXp < 4813795)
            {
                level = 1;
                while (level < 300 && currentXp >= ComputeXpNeededForLevel(level + 1))
                {
                    level += 1;
                }

                var levelThreshold = ComputeXpNeededForLevel(level);
                var nextThreshold = ComputeXpNeededForLevel(level + 1);
                // level_xp is the progress past the current level's threshold, and next_level_xp
                // is the width of that level's band.
                currentLevelXp = Math.Max(0, currentXp - levelThreshold);
                nextLevelXp = Math.Max(0, nextThreshold - levelThreshold);
            }
            else
            {
                // At or above the threshold, XP past it is split into fixed 35000 bands. For
                // example, 80000 extra XP gives crestIndex 2, level 303, level_xp 10000 and
                // next_level_xp 35000.
                var overflowXp = Math.Max(0, currentXp - 4813795);
                var overflowCap = 35000;
                var crestIndex = overflowXp / overflowCap;
                level = 301 + crestIndex;
                currentLevelXp = overflowXp % overflowCap;
                nextLevelXp = overflowCap;
            }

            // level and level_id receive the same value, and total_xp_earned mirrors the XP the
            // level was derived from.
            await _generalStats.UpdateOneAsync(
                Builders<BsonDocument>.Filter.Eq("playerId", playerId),
                Builders<BsonDocument>.Update
                    .Set("stats.level", level)
                    .Set("stats.level_id", level)
                    .Set("stats.level_xp", currentLevelXp)
                    .Set("stats.next_level_xp", nextLevelXp)
                    .Set("stats.total_xp_earned", currentXp));
        }
    }
}
