using Clap.Core;
using Clap.Media;
using Microsoft.Graphics.Canvas;
using Windows.Graphics.DirectX;

namespace Clap.App.Editor;

// The editor's decoded source bitmap, converted once into the per-device GPU surfaces the Direct2D
// renderer draws from. Pixels and Dpi are the native decode: Pixels.Width and Pixels.Height are the
// image's pixel dimensions and Dpi is its stored dots-per-inch, from which Size, the picture's DIP
// size, is derived.
public sealed class SourceImage
{
    // The decoded source in BGRA byte order, so it uploads as one premultiplied GPU surface
    // (B8G8R8A8) without further per-frame conversion.
    public BgraImage Pixels { get; }

    public int Width => Pixels.Width;

    public int Height => Pixels.Height;

    // Dots-per-inch reported by the image itself, so layout, placement and sizing treat a high-DPI
    // screenshot's pixel dimensions as the scaled points they really are rather than as screen dots.
    public double Dpi { get; }

    // Image pixels per point: how many image pixels one DIP spans, so placement and cropping can work
    // in consistent DIPs whether the source came in at 1x or a device-backed multiple.
    public double PixelScale => Dpi > 96 ? Dpi / 96 : 1;

    // DIP size of the picture on the display.
    public CGSize Size => new(Width / PixelScale, Height / PixelScale);

    // The GPU surfaces of the source, built once per Direct2D device. A surface is capped by the
    // hardware upload limit, so an image larger than that in either axis is split into a grid of
    // tiles that together compose the whole source at full resolution.
    readonly Dictionary<CanvasDevice, List<Tile>> _tiles = [];
    readonly System.Threading.Lock _lock = new();

    public SourceImage(BgraImage pixels, double dpi)
    {
        Pixels = pixels;
        Dpi = Dots(dpi); // Pixels.Width/Height are its pixel dimensions.
    }

    // The dots-per-inch a decoded image's stored resolution maps to for placement and layout, shared
    // with every other consumer through ImageFiles.Dots.
    public static double Dots(double dpi) => ImageFiles.Dots(dpi);

    // Reads and decodes the image file at path together with its stored resolution.
    public static SourceImage Load(string path)
    {
        var (image, dpi) = ImageCodec.Decode(File.ReadAllBytes(path));
        return new SourceImage(image, dpi);
    }

    // Whether the corners of the placed frame rect are transparent in the source, judged on each
    // pixel's alpha by FrameGeometry.
    public bool CornersTransparent(CGRect rect) =>
        FrameGeometry.HasTransparentCorners((x, row) => Pixels.Pixels[row * Pixels.Stride + x * 4 + 3], Width, Height, rect);

    // The premultiplied-BGRA bytes of the w x h image pixel block at (x, y), for building a GPU
    // surface: each pixel's B/G/R are scaled by its own alpha (rounded), an opaque pixel is copied
    // as is, and alpha is kept.
    public byte[] Premultiplied(int x, int y, int w, int h)
    {
        var result = new byte[w * h * 4];
        for (var row = 0; row < h; row++)
        {
            // Rows are read one at a time through Stride, while the output is tightly packed at w
            // * 4 bytes per row, as CreateFromBytes expects.
            var src = Pixels.Pixels.AsSpan((y + row) * Pixels.Stride + x * 4, w * 4);
            var dst = result.AsSpan(row * w * 4, w * 4);
            for (var i = 0; i < src.Length; i += 4)
            {
                var alpha = src[i + 3];
                // An opaque pixel keeps its exact channels, skipping the multiply and divide that
                // would give the same result anyway.
                if (alpha == 255)
                {
                    dst[i] = src[i];
                    dst[i + 1] = src[i + 1];
                    dst[i + 2] = src[i + 2];
                    dst[i + 3] = 255;
                }
                else
                {
                    // Adding 127 before dividing by 255 rounds to nearest: a channel of 200 at
                    // alpha 128 gives (25600 + 127) / 255 = 100.
                    dst[i] = (byte)((src[i] * alpha + 127) / 255);
                    dst[i + 1] = (byte)((src[i + 1] * alpha + 127) / 255);
                    dst[i + 2] = (byte)((src[i + 2] * alpha + 127) / 255);
                    dst[i + 3] = alpha;
                }
            }
        }
        return result;
    }

    // The tile surfaces for device, created once from the source's own pixels and kept for that device's
    // life (released when the device is lost). Read and written under _lock.
    public IReadOnlyList<Tile> Tiles(CanvasDevice device)
    {
        using var guard = _lock.EnterScope();
        if (_tiles.TryGetValue(device, out var cached))
        {
            return cached;
        }
        // Tiles are at most 8192 pixels on a side even when the device allows more; a 20000 x 5000
        // source becomes a 3 x 1 grid of 8192, 8192 and 3616 wide tiles.
        var max = Math.Min(device.MaximumBitmapSizeInPixels, 8192);
        var tiles = new List<Tile>();
        for (var y = 0; y < Height; y += max)
        {
            for (var x = 0; x < Width; x += max)
            {
                var w = Math.Min(max, Width - x);
                var h = Math.Min(max, Height - y);
                tiles.Add(new Tile(CanvasBitmap.CreateFromBytes(device, Premultiplied(x, y, w, h), w, h, DirectXPixelFormat.B8G8R8A8UIntNormalized, 96,
                    CanvasAlphaMode.Premultiplied), x, y, w, h));
            }
        }
        // The cache entry is stored before the handler is attached, so a later loss finds an entry
        // to remove and the next call rebuilds the tiles.
        _tiles[device] = tiles;
        // The handler takes the lock again, so the cache stays consistent when loss is raised
        // while another thread is inside Tiles.
        var weak = new WeakReference<SourceImage>(this);
        device.DeviceLost += (_, _) =>
        {
            if (!weak.TryGetTarget(out var self))
            {
                return;
            }
            using (self._lock.EnterScope())
            {
                self._tiles.Remove(device);
            }
        };
        return tiles;
    }

    // A tile's image-pixel rect in the mapping's bottom-left-origin DIP space: its top-left-y block
    // is flipped against the source's full height.
    public CGRect TileRect(Tile t)
    {
        var scale = PixelScale;
        // Flips the tile's top-left-origin y into bottom-left-origin DIPs: with Height 1000, a
        // tile at Y 0 and H 400 lands at y 600, or 300 at 2x scale.
        return new CGRect(t.X / scale, (Height - t.Y - t.H) / scale, t.W / scale, t.H / scale);
    }

    // The source under the mapping m: every tile is drawn at its own DIP rect, so Direct2D maps each
    // tile's source pixels to that rect with the caller's interpolation (Linear on the live path,
    // NearestNeighbor in the Drawn snapshot).
    public void Draw(CanvasDrawingSession ds, CanvasDevice device, Mapping m,
        CanvasImageInterpolation interpolation = CanvasImageInterpolation.Linear)
    {
        foreach (var tile in Tiles(device))
        {
            // Bounds is the whole tile bitmap, so each tile is stretched over exactly its own
            // mapped rect and neighbouring tiles meet edge to edge.
            ds.DrawImage(tile.Bitmap, m.R(TileRect(tile)), tile.Bitmap.Bounds, 1, interpolation);
        }
    }

    // The whole source drawn under the mapping m into its own command list, for drawing offscreen
    // rather than straight to the session.
    public CanvasCommandList Drawn(CanvasDevice device, Mapping m)
    {
        var commandList = new CanvasCommandList(device);
        using (var target = commandList.CreateDrawingSession())
        {
            // Nearest-neighbour keeps the snapshot's pixels unblended at the tile seams and under
            // scaling.
            Draw(target, device, m, CanvasImageInterpolation.NearestNeighbor);
        }
        return commandList;
    }

    // One upload-limited tile of a possibly oversized source: the region at (X, Y) with the size
    // (W, H) in top-left image-pixel coordinates, which TileRect re-anchors into bottom-left-origin
    // mapping coordinates when drawn under a mapping.
    public sealed record Tile(CanvasBitmap Bitmap, int X, int Y, int W, int H);
}
