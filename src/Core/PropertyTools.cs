/*
 * Provides helpers for conditional property updates on object-keyed maps: one checks the expected
 * values, and the other applies a patch and returns what it applied.
 */
namespace SwissRealtimeServer.Core;

static class PropertyTools
{
    public static bool MatchesExpected(Dictionary<object,object> current, Dictionary<object,object> expected)
    {
        foreach (var kvp in expected)
        {
            // A missing key leaves value null, so an expected null matches an absent key.
            current.TryGetValue(kvp.Key, out var value);
            if (!Equals(value, kvp.Value)) return false;
        }
        return true;
    }

    public static Dictionary<object,object> ApplyPatch(Dictionary<object,object> current, Dictionary<object,object> patch)
    {
        var applied = new Dictionary<object,object>();
        foreach (var kvp in patch)
        {
            // A null value deletes the key, but the returned map still records it as null.
            if (kvp.Value == null) current.Remove(kvp.Key); else current[kvp.Key] = kvp.Value;
            applied[kvp.Key] = kvp.Value;
        }
        return applied;
    }
}
