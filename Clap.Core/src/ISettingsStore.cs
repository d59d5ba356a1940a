/*
 * Gets and sets nullable JSON node values under string keys.
 */
using System.Text.Json.Nodes;

namespace Clap.Core;

public interface ISettingsStore
{
    JsonNode? Get(string key);

    void Set(string key, JsonNode? value);
}
