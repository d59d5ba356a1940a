using System.Text.Json;
using System.Text.Json.Nodes;
using Clap.Core;

namespace Clap.Platform;

/// <summary>
/// The settings as one JSON object in a file (settings.json in the app's folder), shared by the
/// app and the Chrome host. Every Set writes the file at once (to a temporary file, then moved
/// over it), and a change made by another process is read back in and announced through
/// <see cref="Changed"/>, once per key whose value differs. A missing or unreadable file reads as
/// no settings.
/// </summary>
public sealed class JsonFileSettingsStore : ISettingsStore, IDisposable
{
    private readonly string _path;
    private readonly Lock _gate = new();
    private readonly FileSystemWatcher? _watcher;
    private Dictionary<string, JsonNode> _values;

    /// <summary>A key changed outside this store (in the file, by another process).</summary>
    public event Action<string>? Changed;

    public JsonFileSettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(AppPaths.Local, "settings.json");
        _values = Load(_path);
        try
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(_path))!;
            Directory.CreateDirectory(folder);
            _watcher = new FileSystemWatcher(folder, Path.GetFileName(_path))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
            };
            _watcher.Changed += (_, _) => Reload();
            _watcher.Created += (_, _) => Reload();
            _watcher.Renamed += (_, _) => Reload();
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
        {
            Log.Warn("settings", $"not watching {_path}: {e.Message}");
        }
    }

    public JsonNode? Get(string key)
    {
        lock (_gate) return _values.TryGetValue(key, out var value) ? value.DeepClone() : null;
    }

    /// <summary>Stores a value (null removes the key) and writes the file.</summary>
    public void Set(string key, JsonNode? value)
    {
        lock (_gate)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = value.DeepClone();
            Write();
        }
    }

    /// <summary>Writes the settings as they are now.</summary>
    public void Save()
    {
        lock (_gate) Write();
    }

    public void Dispose() => _watcher?.Dispose();

    /// <summary>Called with the lock held.</summary>
    private void Write()
    {
        var json = new JsonObject(_values.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value.DeepClone())));
        // One temporary name per process, so the app and the host never write the same one.
        string temp = $"{_path}.{Environment.ProcessId}.tmp";
        try
        {
            if (Path.GetDirectoryName(_path) is { Length: > 0 } folder) Directory.CreateDirectory(folder);
            File.WriteAllText(temp, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("settings", $"couldn't write {_path}", e);
        }
    }

    private void Reload()
    {
        List<string> changed;
        lock (_gate)
        {
            // Read under the lock, so a reload never overtakes one of this store's own writes.
            var fresh = Load(_path);
            // Keys added, removed or given another value; our own writes read back unchanged.
            changed = fresh.Keys.Union(_values.Keys)
                .Where(k => !JsonNode.DeepEquals(fresh.GetValueOrDefault(k), _values.GetValueOrDefault(k)))
                .ToList();
            _values = fresh;
        }
        foreach (var key in changed) Changed?.Invoke(key);
    }

    private static Dictionary<string, JsonNode> Load(string path)
    {
        // The file may be mid-replace by another process; a few short retries ride that out.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (!File.Exists(path)) return new();
                // Shared for writing and deleting, so a reader never blocks the other process's replace.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var node = JsonNode.Parse(stream);
                if (node is not JsonObject obj) return new();
                return obj.Where(kv => kv.Value is not null)
                    .ToDictionary(kv => kv.Key, kv => kv.Value!.DeepClone());
            }
            catch (IOException) when (attempt < 3) { Thread.Sleep(20); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                Log.Warn("settings", $"couldn't read {path}: {e.Message}");
                return new();
            }
        }
    }
}
