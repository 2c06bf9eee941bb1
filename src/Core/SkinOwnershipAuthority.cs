/*
 * Builds per-player snapshots of owned inventory items from MongoDB and caches them, so callers
 * can check whether a player holds a specific skin instance. GetSnapshotAsync returns an unexpired
 * cached snapshot directly. Otherwise it takes a per-player semaphore, checks the cache again and
 * calls LoadSnapshotAsync. That method reads the player's container from player_inventory, or from
 * inventory when that has none, and then DecorateFromCatalogAsync tags each item with skin status
 * and weapon id from inventory_items. If a load fails, the last cached snapshot is returned marked
 * stale, and OwnsExact on a snapshot does the actual check.
 */
#nullable enable

namespace SwissRealtimeServer.Core;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

/// <summary>
/// IsCatalogSkin and WeaponId stay null until catalog decoration finds a matching definition, and
/// IsCatalogSkin also stays null when that definition carries no type markers.
/// </summary>
internal sealed record SkinOwnedItem(
    int InventoryItemId,
    int ItemDefinitionId,
    int Quantity,
    bool? IsCatalogSkin,
    int? WeaponId);

internal sealed record SkinOwnershipSnapshot(
    string PlayerId,
    IReadOnlyDictionary<int, SkinOwnedItem> Items,
    DateTime LoadedUtc,
    bool IsStale)
{
    /// <summary>
    /// Succeeds only when both ids are positive, the inventory item exists with the same definition
    /// id and positive quantity, and the catalog has not marked it as non-skin. A null
    /// IsCatalogSkin passes, so item 5 with definition 100 and unknown skin status gives true for
    /// (100, 5) and false for (101, 5).
    /// </summary>
    public bool OwnsExact(int itemDefinitionId, int inventoryItemId, out SkinOwnedItem owned)
    {
        // Assigned on every path to satisfy the out contract. It is only meaningful when the
        // method returns true.
        owned = null!;
        if (itemDefinitionId <= 0 || inventoryItemId <= 0)
            return false;
        if (!Items.TryGetValue(inventoryItemId, out var candidate))
            return false;
        if (candidate.ItemDefinitionId != itemDefinitionId || candidate.Quantity <= 0)
            return false;
        if (candidate.IsCatalogSkin == false)
            return false;
        owned = candidate;
        return true;
    }
}

internal sealed class SkinOwnershipAuthority
{
    /// <summary>
    /// Used when the environment variable is missing or not an integer.
    /// </summary>
    private const int DefaultCacheSeconds = 8;
    private const int MaxCacheSeconds = 300;
    /// <summary>
    /// Caps both the item elements read from one container and the distinct definition ids sent to
    /// the catalog query.
    /// </summary>
    private const int MaxOwnedItemsPerPlayer = 8192;

    private readonly IMongoCollection<BsonDocument> _playerInventory;
    private readonly IMongoCollection<BsonDocument> _legacyPlayerInventory;
    private readonly IMongoCollection<BsonDocument> _itemDefinitions;
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds one semaphore per player id, created on the first refresh and reused for later ones.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _refreshLocks = new(StringComparer.Ordinal);

    public SkinOwnershipAuthority(IMongoDatabase database)
    {
        _playerInventory = database.GetCollection<BsonDocument>("player_inventory");
        _legacyPlayerInventory = database.GetCollection<BsonDocument>("inventory");
        _itemDefinitions = database.GetCollection<BsonDocument>("inventory_items");
    }

    private sealed record CacheEntry(SkinOwnershipSnapshot Snapshot, DateTime ExpiresUtc);

    /// <summary>
    /// Read from the environment on every access and clamped to 2..300. For example "1" gives 2,
    /// "600" gives 300 and "abc" gives 8.
    /// </summary>
    public int CacheSeconds
    {
        get
        {
            return int.TryParse(
                Environment.GetEnvironmentVariable("SWISS_SKIN_GUARD_CACHE_SECONDS"),
                out var parsed)
                ? Math.Clamp(parsed, 2, MaxCacheSeconds)
                : DefaultCacheSeconds;
        }
    }

    /// <summary>
    /// Dropping the entry makes the next GetSnapshotAsync reload from the database. Blank ids are
    /// ignored.
    /// </summary>
    public void Invalidate(string? playerId)
    {
        if (!string.IsNullOrWhiteSpace(playerId))
            _cache.TryRemove(playerId, out _);
    }

    public async Task<SkinOwnershipSnapshot?> GetSnapshotAsync(
        string? playerId,
        bool forceRefresh,
        CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(playerId))
            return null;

        if (!forceRefresh
            && _cache.TryGetValue(playerId, out var cached)
            && cached.ExpiresUtc > DateTime.UtcNow)
        {
            return cached.Snapshot;
        }

        // Serializes loads per player, so concurrent cache misses for the same id wait here
        // instead of each querying MongoDB.
        var gate = _refreshLocks.GetOrAdd(playerId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed the entry while this one waited on the gate, so
            // the cache is checked again before loading.
            if (!forceRefresh
                && _cache.TryGetValue(playerId, out cached)
                && cached.ExpiresUtc > DateTime.UtcNow)
            {
                return cached.Snapshot;
            }

            var loaded = await LoadSnapshotAsync(playerId, token).ConfigureAwait(false);
            // Expiry counts from the end of the load, not from the request.
            _cache[playerId] = new CacheEntry(loaded, DateTime.UtcNow.AddSeconds(CacheSeconds));
            TrimCacheIfNeeded();
            return loaded;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Falls back to the last cached snapshot even if it has expired, flagged stale,
            // without writing it back. With no cached entry the caller gets null.
            if (_cache.TryGetValue(playerId, out cached))
                return cached.Snapshot with { IsStale = true };
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<SkinOwnershipSnapshot> LoadSnapshotAsync(string playerId, CancellationToken token)
    {
        var playerFilter = Builders<BsonDocument>.Filter.Eq("playerId", playerId);
        var container = await _playerInventory.Find(playerFilter).FirstOrDefaultAsync(token)
            .ConfigureAwait(false);
        // The legacy collection is consulted only when the primary one has no document for this
        // player.
        if (container is null)
            container = await _legacyPlayerInventory.Find(playerFilter).FirstOrDefaultAsync(token)
                .ConfigureAwait(false);

        var bindings = new Dictionary<int, SkinOwnedItem>();
        // A player with no container gets an empty, non-stale snapshot, and that snapshot is
        // cached like any other.
        if (container is null)
            return new SkinOwnershipSnapshot(playerId, bindings, DateTime.UtcNow, false);

        // A missing or non-document field yields an empty document, so the loop simply adds
        // nothing.
        var items = ReadDocument(container, "InventoryItems", "inventoryItems");
        foreach (var element in items.Elements.Take(MaxOwnedItemsPerPlayer))
        {
            // Element names are the inventory item ids and must parse as positive integers.
            if (!int.TryParse(element.Name, out var inventoryItemId)
                || inventoryItemId <= 0
                || !element.Value.IsBsonDocument)
            {
                continue;
            }

            var stored = element.Value.AsBsonDocument;
            var definitionId = ReadInt(stored, "itemDefinitionId", "ItemDefinitionId");
            // Quantity defaults to 1 when absent, while a missing definition id reads as 0 and the
            // item is skipped.
            var quantity = ReadIntOrDefault(stored, 1, "quantity", "Quantity");
            if (definitionId <= 0 || quantity <= 0)
                continue;

            bindings[inventoryItemId] = new SkinOwnedItem(
                inventoryItemId,
                definitionId,
                quantity,
                IsCatalogSkin: null,
                WeaponId: null);
        }

        if (bindings.Count > 0)
            await DecorateFromCatalogAsync(bindings, token).ConfigureAwait(false);

        return new SkinOwnershipSnapshot(playerId, bindings, DateTime.UtcNow, false);
    }

    private async Task DecorateFromCatalogAsync(
        Dictionary<int, SkinOwnedItem> bindings,
        CancellationToken token)
    {
        var keys = bindings.Values
            .Select(x => x.ItemDefinitionId)
            .Distinct()
            .Take(MaxOwnedItemsPerPlayer)
            .ToArray();
        if (keys.Length == 0)
            return;

        // Only definitions with gid 1 are matched. Items whose definition is not returned keep
        // null metadata.
        var filter = Builders<BsonDocument>.Filter.In("key", keys)
            & Builders<BsonDocument>.Filter.Eq("gid", 1);
        var definitions = await _itemDefinitions.Find(filter).ToListAsync(token)
            .ConfigureAwait(false);
        var metadata = new Dictionary<int, (bool? IsCatalogSkin, int? WeaponId)>();
        foreach (var definition in definitions)
        {
            var key = ReadInt(definition, "key", "Key");
            if (key <= 0)
                continue;

            var properties = ReadDocument(definition, "properties", "Properties");
            var definitionType = ReadString(definition, "definitionType", "DefinitionType");
            var runtimeClass = ReadString(definition, "runtimeClass", "RuntimeClass");
            var clientKind = ReadString(properties, "clientKind", "ClientKind");
            // Any one of the three markers is enough to count as a skin.
            var isSkin = definitionType.Equals("Skin", StringComparison.OrdinalIgnoreCase)
                || runtimeClass.Equals("SkinDefinition", StringComparison.OrdinalIgnoreCase)
                || clientKind.Equals("skin", StringComparison.OrdinalIgnoreCase);
            // An item is false only when at least one marker is present and none says skin. For
            // example definitionType "Weapon" gives false, while all markers empty gives null.
            var explicitlyNotSkin = (!string.IsNullOrWhiteSpace(definitionType)
                || !string.IsNullOrWhiteSpace(runtimeClass)
                || !string.IsNullOrWhiteSpace(clientKind))
                && !isSkin;
            var weaponId = ReadInt(properties, "weaponId", "WeaponId");
            metadata[key] = (
                isSkin ? true : explicitlyNotSkin ? false : null,
                weaponId > 0 ? weaponId : null);
        }

        // Keys are copied first because the loop writes new values into the same dictionary.
        foreach (var id in bindings.Keys.ToArray())
        {
            var current = bindings[id];
            if (metadata.TryGetValue(current.ItemDefinitionId, out var found))
            {
                bindings[id] = current with
                {
                    IsCatalogSkin = found.IsCatalogSkin,
                    WeaponId = found.WeaponId
                };
            }
        }
    }

    /// <summary>
    /// Runs only above 4096 entries and removes only expired ones, so the count can stay above that
    /// limit.
    /// </summary>
    private void TrimCacheIfNeeded()
    {
        if (_cache.Count <= 4096)
            return;
        var now = DateTime.UtcNow;
        foreach (var pair in _cache)
        {
            if (pair.Value.ExpiresUtc <= now)
                _cache.TryRemove(pair.Key, out _);
        }
    }

    /// <summary>
    /// The first name holding a document wins. The empty fallback lets callers read fields without
    /// null checks.
    /// </summary>
    private static BsonDocument ReadDocument(BsonDocument source, params string[] names)
    {
        foreach (var name in names)
        {
            if (source.TryGetValue(name, out var value) && value.IsBsonDocument)
                return value.AsBsonDocument;
        }
        return new BsonDocument();
    }

    private static int ReadInt(BsonDocument source, params string[] names)
    {
        return ReadIntOrDefault(source, 0, names);
    }

    /// <summary>
    /// Numbers are converted with ToInt32 and numeric strings are parsed. Nulls, non-numeric values
    /// and conversion exceptions move on to the next name, so {"quantity": "3"} gives 3 and a null
    /// quantity gives the fallback.
    /// </summary>
    private static int ReadIntOrDefault(BsonDocument source, int fallback, params string[] names)
    {
        foreach (var name in names)
        {
            if (!source.TryGetValue(name, out var value) || value.IsBsonNull)
                continue;
            try
            {
                if (value.IsNumeric)
                    return value.ToInt32();
                if (value.IsString && int.TryParse(value.AsString, out var parsed))
                    return parsed;
            }
            catch
            {
            }
        }
        return fallback;
    }

    /// <summary>
    /// Non-string values are ignored, and the empty-string result lets callers compare without null
    /// checks.
    /// </summary>
    private static string ReadString(BsonDocument source, params string[] names)
    {
        foreach (var name in names)
        {
            if (source.TryGetValue(name, out var value) && value.IsString)
                return value.AsString ?? string.Empty;
        }
        return string.Empty;
    }
}
