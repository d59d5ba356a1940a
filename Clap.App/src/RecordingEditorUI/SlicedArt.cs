using Clap.Core;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Windows.Foundation;

namespace Clap.App.RecordingEditorUI;

/// <summary>Nine-slice rendering for drawn art: the picture is rasterised once at whole physical pixels,
/// and its corners, edges and body are cut from it and stretched independently, so the ends keep their
/// size and the body fits the block exactly. Single pictures are rasterised once and placed on whole
/// physical pixels. Both kinds are cached by key, so redrawing at the same size and scale reuses them.</summary>
sealed class SlicedArt : IDisposable
{
    ICanvasResourceCreator? _device;
    readonly Dictionary<string, Art> _arts = [];
    readonly Dictionary<string, (CanvasRenderTarget Bitmap, double Inset)> _pictures = [];

    public SlicedArt(ICanvasResourceCreator device) => _device = device;
    public int Count => _arts.Count + _pictures.Count;

    /// <summary>Draws one picture, rasterised once per key and scale with a margin around it, at the
    /// nearest whole physical pixel to the given origin.</summary>
    public void Place(CanvasDrawingSession ds, Point origin, Size size, string key, double margin, double scale, Action<CanvasDrawingSession> draw)
    {
        double k = scale > 0 ? scale : 1;
        // The margin is rounded up to whole physical pixels, so the picture's inset keeps it on
        // the pixel grid; at scale 1.5 a margin of 1 becomes 2/1.5.
        margin = Math.Ceiling(margin * k) / k;
        // The key carries the scale to three decimals, so the same picture at another display
        // scale is rasterised separately.
        string name = $"{key}|{k:0.###}";
        if (!_pictures.TryGetValue(name, out var art))
        {
            // Past the bound every cached bitmap, sliced art included, is disposed and the cache
            // starts over.
            if (_pictures.Count > 2_000) Dispose();   // a bound, not a policy: new sizes and scales add up as the window is dragged
            double w = Math.Ceiling((size.Width + 2 * margin) * k) / k, h = Math.Ceiling((size.Height + 2 * margin) * k) / k;
            // Each side is at least one physical pixel, so an empty size still makes a valid
            // target.
            var bitmap = new CanvasRenderTarget(_device, (float)Math.Max(w, 1 / k), (float)Math.Max(h, 1 / k), (float)(96 * k));
            using (var s = bitmap.CreateDrawingSession())
            {
                s.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
                s.Transform = Matrix3x2.CreateTranslation((float)margin, (float)margin);
                draw(s);
            }
            art = (bitmap, margin);
            _pictures[name] = art;
        }
        // The bitmap is drawn shifted back by its inset so the drawing's own origin lands on the
        // rounded pixel.
        double x = Math.Round((origin.X - art.Inset) * k) / k, y = Math.Round((origin.Y - art.Inset) * k) / k;
        ds.DrawImage(art.Bitmap, (float)x, (float)y);
    }

    public void Draw(CanvasDrawingSession ds, Rect r, string key, (double Left, double Top, double Right, double Bottom) caps,
        double margin, double scale, Action<CanvasDrawingSession, Rect> draw)
    {
        double k = scale > 0 ? scale : 1;

        // Every width is whole physical pixels, for the cache and for the cuts alike.
        double Px(double x) => Math.Max(0, Math.Round(x * k));

        // Positions snap to whole physical pixels too.
        double Snap(double by) => Math.Round(by * k) / k;

        // margin2 is in physical pixels and margin in device-independent units; the cache key and
        // the draw rectangle use the latter.
        double margin2 = Px(margin); margin = margin2 / k;
        // The cached bitmap is both caps plus one physical-pixel strip, which is the only part
        // stretched; caps of 4 and 6 at scale 2 give 8 + 2 + 12 = 22 pixels wide before margins.
        double left = margin2 + Px(caps.Left), lineX = Math.Max(1, Px(1)), right = margin2 + Px(caps.Right);
        double top = margin2 + Px(caps.Top), lineY = Math.Max(1, Px(1)), bottom = margin2 + Px(caps.Bottom);

        // Caps and margin are in the key, since they change where the cuts fall in the bitmap.
        string name = $"{key}|{k:0.###}|{caps.Left:0.##},{caps.Top:0.##},{caps.Right:0.##},{caps.Bottom:0.##}|{margin:0.##}";
        if (!_arts.TryGetValue(name, out var art))
        {
            if (_arts.Count > 600) Dispose();   // as with the pictures
            var bitmap = new CanvasRenderTarget(_device, (float)((left + lineX + right) / k), (float)((top + lineY + bottom) / k), (float)(96 * k));
            using (var ses = bitmap.CreateDrawingSession())
            {
                ses.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
                draw(ses, new Rect(margin, margin, (left + lineX + right) / k - 2 * margin, (top + lineY + bottom) / k - 2 * margin));
            }
            art = new Art(bitmap, left / k, (left + lineX) / k, top / k, (top + lineY) / k);
            _arts[name] = art;
        }

        // The cuts land where the block is drawn, extended by the margin on every side.
        double x0 = Snap(r.X) - margin, x1 = Snap(r.X + r.Width) + margin, y0 = Snap(r.Y) - margin, y1 = Snap(r.Y + r.Height) + margin;
        // The middle never gets a negative width; when the block is narrower than both caps, the
        // right cap overlaps the left.
        double mx1 = x0 + art.Left, mx2 = Math.Max(mx1, x1 - (art.Bitmap.Size.Width - art.Middle));
        double my1 = y0 + art.Top, my2 = Math.Max(my1, y1 - (art.Bitmap.Size.Height - art.Centre));
        double[] sx = [0, art.Left, art.Middle, art.Bitmap.Size.Width], sy = [0, art.Top, art.Centre, art.Bitmap.Size.Height];
        double[] dx = [x0, mx1, mx2, x1], dy = [y0, my1, my2, y1];
        for (int row = 0; row < 3; row++)
        for (int col = 0; col < 3; col++)
            if (dx[col + 1] - dx[col] > 0 && dy[row + 1] - dy[row] > 0)
                ds.DrawImage(art.Bitmap, new Rect(dx[col], dy[row], dx[col + 1] - dx[col], dy[row + 1] - dy[row]),
                    new Rect(sx[col], sy[row], sx[col + 1] - sx[col], sy[row + 1] - sy[row]), 1, CanvasImageInterpolation.NearestNeighbor);
    }

    public void Dispose()
    {
        foreach (var art in _arts.Values) art.Bitmap.Dispose();
        foreach (var art in _pictures.Values) art.Bitmap.Dispose();
        _arts.Clear();
        _pictures.Clear();
    }

    private sealed record Art(CanvasRenderTarget Bitmap, double Left, double Middle, double Top, double Centre);
}
