namespace Clap.Overlay.Scratch;

using Clap.Core;
using Clap.Media;
using Clap.Platform;

/// <summary>Lazily decodes scratch stickers/backgrounds into <see cref="BgraImage"/>s on a background
/// task, posts completion to the single UI thread, and caches recently-decoded images. A decoded
/// image is cached at a size bucket (256/512/1024...) derived from the draw size and a size ceiling,
/// so a repeated request doesn't re-decode; the cache keeps the 48 most recently used images.</summary>
public sealed class ScratchImages
{
    private readonly System.Collections.Generic.Dictionary<string, BgraImage> _cache = new();
    private readonly System.Collections.Generic.List<string> _order = new();
    private readonly System.Collections.Generic.HashSet<string> _pending = new();
    /// <summary>
    /// Captured at construction, so the instance must be created on the UI thread for callbacks to
    /// land there.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _ui;
    public ScratchStore Store { get; }

    public ScratchImages(ScratchStore store) { Store = store; _ui = System.Threading.SynchronizationContext.Current; }

    /// <summary>Next power-of-two size bucket for a draw request, starting at 256 and clamped to
    /// <paramref name="full"/>. Nearby requests share a bucket so they don't re-decode.</summary>
    public static int Bucket(double needed, int full)
    {
        // The negated comparison also catches NaN, which would otherwise fail the loop test and
        // fall through to 256 anyway; zero and negatives take the same minimum.
        if (!(needed > 0.0)) return System.Math.Min(256, full);
        int size = 256;
        while (size < needed && size < full) size *= 2;
        // A full below 256 wins here, so tiny sources are never upscaled: needed 700 with full 600
        // gives 600, not 1024.
        return System.Math.Min(size, full);
    }

    private static string Key(string asset, int size) => $"{asset}@{size}";

    /// <summary>The decoded image at <paramref name="size"/> (a power-of-two bucket), decoded on a
    /// background task the first time. Returns null while not ready; <paramref name="ready"/> fires
    /// on the UI thread when it lands. Callers without a synchronization context decode synchronously.</summary>
    public BgraImage? Image(string asset, int size, System.Action<BgraImage> ready)
    {
        var key = Key(asset, size);
        if (_cache.TryGetValue(key, out var cached)) { Touch(key); return cached; }
        // A key already in flight returns null without starting a second decode; its ready
        // callback is not registered, so only the first caller is notified.
        if (!_pending.Add(key)) return null;
        var path = Store.AssetPath(asset);
        if (_ui is null)
        {
            // No UI thread: decode inline. The pending mark resets straight away so a later get
            // retries instead of wedging a failed decode.
            _pending.Remove(key);
            var inline = PictureDecoder.Decode(path, System.Math.Max(size, 16));
            if (inline is null) return null;
            _cache[key] = inline;
            Touch(key);
            return inline;
        }
        System.Threading.Tasks.Task.Run(() => PictureDecoder.Decode(path, System.Math.Max(size, 16)))
            .ContinueWith(t =>
            {
                // A faulted or cancelled decode counts as no image, clearing the pending mark so a
                // later request can retry.
                var img = t.IsCompletedSuccessfully ? t.Result : null;
                _ui.Post(_ =>
                {
                    // Cache, order list and pending set are touched only on the UI thread, so none
                    // of them needs a lock.
                    _pending.Remove(key);
                    if (img is null) return;
                    _cache[key] = img;
                    Touch(key);
                    ready(img);
                }, null);
            }, System.Threading.Tasks.TaskScheduler.Default);
        return null;
    }

    /// <summary>Synchronous decode: cache first, else decode.</summary>
    public BgraImage? ImageNow(string asset, int size)
        => _cache.TryGetValue(Key(asset, size), out var c) ? c : PictureDecoder.Decode(Store.AssetPath(asset), System.Math.Max(size, 16));

    /// <summary>The largest cached decode for an asset.</summary>
    public BgraImage? Best(string asset)
    {
        BgraImage? best = null;
        foreach (var (key, img) in _cache)
            if (key.StartsWith(asset + "@", System.StringComparison.Ordinal) && (best is null || img.Width > best.Width)) best = img;
        return best;
    }

    private void Touch(string k)
    {
        _order.Remove(k); _order.Add(k);
        // Eviction drops the least recently touched entry; removing from the list front is linear
        // but bounded by 48.
        while (_order.Count > 48) { _cache.Remove(_order[0]); _order.RemoveAt(0); }
    }
}
