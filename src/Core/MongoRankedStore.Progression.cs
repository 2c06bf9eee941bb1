using MongoDB.Bson;
using MongoDB.Driver;

namespace SwissRealtimeServer.Core;

internal sealed partial class MongoRankedStore
{
    /// <summary>
    /// Adds a casual match's currency reward (101 silver, 102 gold) to the player's balance in
    /// player_inventory, once per match, player and currency. A repeat returns Applied false with
    /// the amount first added and the current balance. With the store disabled, a blank id or a
    /// non-positive amount nothing is added and Amount is 0.
    /// </summary>
    public async Task<CasualCurrencyRewardResult> ApplyCasualCurrencyRewardAsync(string matchId, string playerId, int currencyId, double amount)
    {
        if (_inventory is null || _progressionMarkers is null || string.IsNullOrWhiteSpace(matchId) || string.IsNullOrWhiteSpace(playerId) || !(amount > 0d))
            return new CasualCurrencyRewardResult(false, 0d, 0d, 0d);

        var field = "currencies." + currencyId;
        var marker = await TryInsertProgressionMarkerAsync(matchId, playerId, "currency:" + currencyId, new BsonDocument { ["currencyId"] = currencyId, ["amount"] = amount });
        if (marker is not null)
        {
            // Already applied: the balance is read as it stands.
            var inventory = await _inventory.Find(Builders<BsonDocument>.Filter.Eq("playerId", playerId)).FirstOrDefaultAsync();
            var balance = ReadCurrency(inventory, currencyId);
            return new CasualCurrencyRewardResult(false, marker.GetValue("amount", 0d).ToDouble(), balance, balance);
        }

        var updated = await _inventory.FindOneAndUpdateAsync(
            Builders<BsonDocument>.Filter.Eq("playerId", playerId),
            Builders<BsonDocument>.Update.Inc(field, amount).Set("updatedAt", DateTime.UtcNow),
            new FindOneAndUpdateOptions<BsonDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After });
        var newValue = ReadCurrency(updated, currencyId);
        return new CasualCurrencyRewardResult(true, amount, newValue - amount, newValue);
    }

    /// <summary>
    /// Adds the XP of a casual match once per room and player, then recomputes the level.
    /// </summary>
    public Task ApplyCasualProgressionAsync(string roomName, string playerId, int kills, int deaths, int assists, int score, int xp) =>
        AddMatchXpAsync(roomName, playerId, "casual-xp", xp, new BsonDocument
        {
            ["kills"] = kills,
            ["deaths"] = deaths,
            ["assists"] = assists,
            ["score"] = score
        });

    /// <summary>
    /// Adds the XP of a finished ranked match once per match and player, with the same XP that
    /// ResultToBson stores as xpReward, then recomputes the level.
    /// </summary>
    private Task ApplyGeneralProgressionAsync(string matchId, string playerId, RankedPlayerResult result, UdpRankedPlayerSnapshot? player) =>
        AddMatchXpAsync(matchId, playerId, "ranked-xp", ResultToBson(playerId, result, player)["xpReward"].ToInt32(),
            new BsonDocument { ["won"] = result.Won, ["lastMatchStatus"] = result.LastMatchStatus });

    /// <summary>
    /// XP is kept in the general stats document as stats.xp_reworked, the value
    /// RecalculateGeneralLevelAsync reads.
    /// </summary>
    private async Task AddMatchXpAsync(string matchId, string playerId, string kind, int xp, BsonDocument details)
    {
        if (_generalStats is null || _progressionMarkers is null || string.IsNullOrWhiteSpace(matchId) || string.IsNullOrWhiteSpace(playerId) || xp <= 0)
            return;

        details["xp"] = xp;
        if (await TryInsertProgressionMarkerAsync(matchId, playerId, kind, details) is not null)
            return;

        await _generalStats.UpdateOneAsync(
            Builders<BsonDocument>.Filter.Eq("playerId", playerId),
            Builders<BsonDocument>.Update.Inc("stats.xp_reworked", xp),
            new UpdateOptions { IsUpsert = true });
        await RecalculateGeneralLevelAsync(playerId);
    }

    /// <summary>
    /// The marker goes in before the change it guards, under the unique _id
    /// "matchId:playerId:kind". Returns null when this call inserted it, or the marker already
    /// stored, which means the change was applied before.
    /// </summary>
    private async Task<BsonDocument?> TryInsertProgressionMarkerAsync(string matchId, string playerId, string kind, BsonDocument details)
    {
        var id = matchId + ":" + playerId + ":" + kind;
        var marker = new BsonDocument
        {
            ["_id"] = id,
            ["matchId"] = matchId,
            ["playerId"] = playerId,
            ["kind"] = kind,
            ["createdAt"] = DateTime.UtcNow
        }.AddRange(details);
        try
        {
            await _progressionMarkers!.InsertOneAsync(marker);
            return null;
        }
        catch (MongoWriteException ex) when (ex.WriteError?.Category == ServerErrorCategory.DuplicateKey)
        {
            return await _progressionMarkers!.Find(Builders<BsonDocument>.Filter.Eq("_id", id)).FirstOrDefaultAsync() ?? marker;
        }
    }

    private static double ReadCurrency(BsonDocument? inventory, int currencyId) =>
        inventory?.GetValue("currencies", new BsonDocument()) is BsonDocument currencies
        && currencies.TryGetValue(currencyId.ToString(), out var value) && value.IsNumeric
            ? value.ToDouble()
            : 0d;
}
