using System.Text.Json;
using System.Text.Json.Nodes;

namespace Clap.Core;

/// <summary>
/// A settings store held in memory. Values are cloned on the way in and out,
/// under a lock, so callers never share a node with the store.
/// </summary>
public sealed class MemorySettingsStore : ISettingsStore
{
    private readonly Dictionary<string, JsonNode> values = new();
    private readonly Lock gate = new();

    public JsonNode? Get(string key)
    {
        using var _ = gate.EnterScope();
        // The stored node is cloned on the way out, so a caller editing the result cannot change
        // the store.
        return values.TryGetValue(key, out var value) ? value.DeepClone() : null;
    }

    public void Set(string key, JsonNode? value)
    {
        using var _ = gate.EnterScope();
        // Setting null removes the key, so a stored value is never null and Get returns null only
        // for an absent key.
        if (value is null) values.Remove(key);
        else values[key] = value.DeepClone();
    }

    public JsonObject ToJson()
    {
        using var _ = gate.EnterScope();
        // Each value is cloned because a JsonNode can have only one parent, and the stored nodes
        // must stay detached.
        return new JsonObject(values.Select(kv =>
            KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value.DeepClone())));
    }
}
