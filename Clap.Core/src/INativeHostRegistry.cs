/*
 * Gets, sets and removes a manifest path stored under a key and a name.
 */
namespace Clap.Core;

public interface INativeHostRegistry
{
    string? Get(string key, string name);

    void Set(string key, string name, string manifestPath);

    void Remove(string key, string name);
}
