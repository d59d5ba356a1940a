using Clap.Core;
using Clap.Media;

namespace Clap.Overlay.Scratch;

/// <summary>
/// The Scratch redactions (<see cref="ScratchKind.Blur"/> /
/// <see cref="ScratchKind.Pixelate"/>) rendered as bitmaps — each one the
/// frozen screenshot's own pixels, blurred or blocked
/// (<see cref="Redaction"/>) within the box.
///
/// Pictures are cached by kind and pixel rectangle, and the cache is capped
/// on picture count.
/// </summary>
public sealed class ScratchRedactions
{
    private readonly Dictionary<(ScratchKind, int, int, int, int), BgraImage> _cache = new();
    private readonly List<(ScratchKind, int, int, int, int)> _order = new();
    private readonly Lock _gate = new();

    /// <summary>The frozen screenshot the pictures are cut from.</summary>
    public BgraImage Source { get; }

    /// <summary>Screenshot pixels per logical pixel.</summary>
    public double PixelScale { get; }

    /// <summary>The size of the logical desktop.</summary>
    public CGSize Size => new(Source.Width / PixelScale, Source.Height / PixelScale);

    /// <summary>
    /// Creates redactions over the frozen screenshot — <paramref name="pixelScale"/> is its pixels
    /// per logical pixel.
    /// </summary>
    public ScratchRedactions(BgraImage source, double pixelScale)
    {
        Source = source;
        // Floor the scale so the divisions in Size never divide by zero.
        PixelScale = Math.Max(pixelScale, 0.01);
    }

    /// <summary>
    /// The redacted picture for a redaction item, or <see langword="null"/>.
    /// </summary>
    public BgraImage? Picture(ScratchItem item)
    {
        if (!item.Kind.IsRedaction) return null;
        // Box Y runs upward from the bottom, so flip it to a top-left origin. On a 1000-high
        // desktop, a box with MaxY 900 and height 100 starts at Y 100.
        var tl = new CGRect(item.Box.MinX, Size.Height - item.Box.MaxY,
            item.Box.Width, item.Box.Height);
        var crop = Redaction.PixelRect(tl, PixelScale, Source.Width, Source.Height);
        if (crop is null) return null;
        // The key is the clamped pixel rectangle, so boxes that land on the same pixels share one
        // picture.
        var key = (item.Kind, (int)crop.Value.MinX, (int)crop.Value.MinY,
            (int)crop.Value.Width, (int)crop.Value.Height);
        lock (_gate) if (_cache.TryGetValue(key, out var hit)) return hit;

        // Rendering runs outside the lock so other callers are not held up. Two callers can
        // therefore build the same key at once, and the later one overwrites the first.
        byte[] pixels = item.Kind switch
        {
            // The pixellate block size comes from the logical box.
            ScratchKind.Pixelate => Redaction.Pixellate(Source.Pixels,
                Source.Width, Source.Height, Source.Stride,
                crop.Value, Redaction.PixellateScale(tl, PixelScale)),
            _ => Redaction.Blurred(Source.Pixels,
                Source.Width, Source.Height, Source.Stride,
                crop.Value, Redaction.BlurRadius(tl, PixelScale)),
        };
        var picture = new BgraImage((int)crop.Value.Width, (int)crop.Value.Height, pixels);
        lock (_gate)
        {
            _cache[key] = picture;
            _order.Add(key);
            // Eviction is by insertion order, not by use. A cache hit does not move its key, so
            // the oldest-built picture goes first once count passes 48.
            if (_order.Count > 48)
            {
                _cache.Remove(_order[0]);
                _order.RemoveAt(0);
            }
        }
        return picture;
    }
}
