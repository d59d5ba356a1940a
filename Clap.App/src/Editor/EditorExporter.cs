using System.IO;
using Clap.App.Frame;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Scratch;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Vortice.Direct2D1;

namespace Clap.App.Editor;

/// The edited picture, flattened exactly as the board shows it and nothing it doesn't —
/// for every destination bar the shared surface. Rendered in record pixels so the Learn
/// card crops it faithfully; painting goes through the same marks and the same frame the
/// board and the snap backdrop use (<see cref="MarkRenderer"/>, <see cref="FrameDrawing"/>).
public static class EditorExporter
{
    /// <param name="Annotations">The editable strokes, drawn over the picture the way the
    /// board draws them. Publish passes none — the sheets there are tools, not part of
    /// the picture.</param>
    public sealed record Edit(
        ValueArray<Annotation> Annotations,
        FrameSettings Frame,
        bool TransparentEdges,
        // The source file is already a Clap frame, so the frame would be twice the ask:
        // snap draws it once (DocumentReading.SnapMemory) and any larger picture drops
        // an image that already carries one. The board's own export leaves it out too.
        bool SourceFramed = false,
        // The kept rect of a capture that carries its whole surface, in points over that
        // surface; kept = whole otherwise.
        CGRect? Crop = null)
    {
        public IReadOnlyList<ScratchItem> Items { get; init; } = [];
        public ScratchRedactions? Redactions { get; init; }
    }

    /// <param name="Image">The rasterised edit — the exact pixels in the file — for the
    /// lens to read and the board to land on opening it, with no second rasterisation.</param>
    /// <param name="Png">The same pixels, DPI'd and stamped, ready for any destination.</param>
    public sealed record Output(BgraImage Image, byte[] Png);

    /// Rasterise and encode: whole surface, frame included when on.
    public static Output Render(SourceImage source, Edit edit, BackgroundLibrary backgrounds)
    {
        var settings = edit.Frame;
        ExportLayout layout = ExportLayout.Make(
            source.Width, source.Height, source.Size, settings, edit.Crop);
        // Marks are zoom-stable vectors, so they take no part in tiling: the under- and
        // over-picture bakes of the whole canvas are rasterised once and every tile is
        // cropped out of that.
        CanvasDevice device = CanvasDevice.GetSharedDevice();
        using BoardMarks? marks = BoardMarks.Make(device, source, edit, layout);
        var pixels = new BgraImage(layout.Width, layout.Height);
        // A canvas past the device's texture limit cannot be one offscreen target, so
        // the render runs in tiles — the board's zoomed bitmap caps work like this.
        int tile = Math.Min(device.MaximumBitmapSizeInPixels, 4096);
        // Tiles run row by row, left to right; the last tile in each direction is clipped to what
        // is left (a 5000-wide canvas with a 4096 tile gives widths 4096 and 904), so every pixel
        // is written exactly once.
        for (int ty = 0; ty < layout.Height; ty += tile)
        for (int tx = 0; tx < layout.Width; tx += tile)
        {
            int tileW = Math.Min(tile, layout.Width - tx), tileH = Math.Min(tile, layout.Height - ty);
            using var target = new CanvasRenderTarget(device, tileW, tileH, 96,
                Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                CanvasAlphaMode.Premultiplied);
            using (CanvasDrawingSession ds = target.CreateDrawingSession())
            {
                // Transparent clear, so that any area the frame or picture leaves unpainted stays
                // see-through in the PNG.
                ds.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
                // Shifting by the tile's origin lets DrawAll paint in whole-canvas coordinates;
                // each tile keeps only its own window of the same drawing.
                ds.Transform = System.Numerics.Matrix3x2.CreateTranslation(-tx, -ty);
                DrawAll(ds, device, source, edit, layout, backgrounds, marks);
            }
            byte[] bytes = target.GetPixelBytes();   // premultiplied BGRA, rows tileW*4
            for (int row = 0; row < tileH; row++)
            {
                // The tile's rows land at its own offset in the shared image: row (ty + row),
                // starting tx * 4 bytes in, because the source bytes are tileW * 4 per row while
                // the destination stride spans the full width.
                Span<byte> dst = pixels.Pixels.AsSpan((ty + row) * pixels.Stride + tx * 4, tileW * 4);
                bytes.AsSpan(row * tileW * 4, tileW * 4).CopyTo(dst);
                // The render target is premultiplied but the BgraImage and the PNG hold straight
                // alpha, so each row is converted as it is copied.
                RedactionCache.Unpremultiply(dst);
            }
        }
        // The PNG is tagged like the frame it carries: Snappy (framed) is what lets a
        // later screenshot reveal the window without the user pausing.
        string? tag = ExportLayout.TagsFramed(settings, edit.SourceFramed) ? "Snappy (framed)" : null;
        // The PNG's DPI scale follows the source, with 96 as 1.0, so a 192-DPI capture is tagged
        // at 2x.
        byte[] png = ImageCodec.EncodePng(pixels, source.Dpi / 96.0,
            software: tag);
        return new Output(pixels, png);

        void DrawAll(CanvasDrawingSession ds, CanvasDevice device, SourceImage source,
            Edit edit, ExportLayout layout, BackgroundLibrary backgrounds, BoardMarks? marks)
        {
            FrameSettings settings = edit.Frame;
            double k = layout.PixelScale;
            CGRect whole = layout.ImageRect;
            CGRect kept = layout.Kept;
            var mapping = new Mapping(k, 0, layout.Height);
            // The picture mapping shifts by the crop's offset from the whole surface: with whole
            // at x 0 and kept at x 100, the picture moves 100 * k pixels left, so the kept rect
            // lands where the canvas expects it.
            var picture = new Mapping(k, (whole.MinX - kept.MinX) * k, layout.Height - (whole.MinY - kept.MinY) * k);
            // Alpha = the live catcher's coverage: the mask the capture carried, or one
            // derived once — either way the probe costs once, not once per edit frame.
            using CanvasCommandList? alphaMask = edit.TransparentEdges ? source.Drawn(device, picture) : null;
            var ctx = new MarkContext
            {
                M = picture, DisplayScale = 1, ShadowScale = k,
                Redactions = new RedactionCache(source), PixelScale = k, ImageSize = source.Size,
                AlphaMask = alphaMask
            };
            void body(CanvasDrawingSession cds)
            {
                // The layer clips the picture, marks and bakes to the kept rect, so nothing
                // cropped away leaks into the canvas.
                using (cds.CreateLayer(1, picture.R(kept)))
                {
                    source.Draw(cds, device, picture, CanvasImageInterpolation.NearestNeighbor);
                    MarkRenderer.DrawAll(cds, edit.Annotations, null, ctx);
                    marks?.Draw(cds, picture.R(kept), ctx);
                }
            }
            if (layout.Showcase)
            {
                // The gap was already paid into the canvas; the matte fills it edge to
                // edge and the card rides inside, with the board's rounded mask and
                // settings-sheet preview proportions (FrameDrawing.DrawShowcase).
                FrameDrawing.DrawShowcase(ds, backgrounds,
                    settings, layout.Whole, whole, unit: 1, shadowScale: k, mapping);
                using CanvasGeometry clip = FrameDrawing.ScreenClip(ds, settings, whole, 1, mapping)!;
                // In showcase the screen clip rounds the card; the body is drawn inside it and the
                // plain frame path is skipped.
                using (ds.CreateLayer(1, clip)) { body(ds); }
                return;
            }
            if (settings.Enabled)
            {
                // The board paints the frame from the scaled record (ExportScaled) —
                // deriving THIS frame's inset/radius from the settings stored with the
                // image, not the app's current ones.
                FrameSettings s = settings;
                // The frame is drawn with the layout's padding over a copy of the settings;
                // edit.Frame itself stays unchanged.
                s.Padding = layout.Padding;
                FrameDrawing.Draw(ds, backgrounds, s, whole, unit: 1, shadowScale: k, mapping,
                    shapeShadow: !edit.TransparentEdges, null, body);
            }
            else
                body(ds);
        }
    }

    /// <summary>The edit as a PNG, replacing the file (the edited frame replaces any other).
    /// Atomic (.md § "Writing files atomically"): encode to a hidden sibling temp, then
    /// Move(overwrite:true) — the original is never truncated, and the rename drops the
    /// sibling's `snappy-` prefix (the downstream-open signal, .md § "Atomic file
    /// writes"). The staging file is `.snappy-` + GUID (outside every in-flight
    /// predicate); a throw before the move deletes it. Takes the file path so the caller
    /// sees the committed name — every destination speaks about that exact file.</summary>
    public static Output Save(string file, SourceImage source, Edit edit, BackgroundLibrary backgrounds)
    {
        Output output = Render(source, edit, backgrounds);
        // The temp sits in the target's own directory, so the move is a rename on the same volume
        // rather than a copy.
        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)) ?? ".",
            $".snappy-{Guid.NewGuid():N}.png");
        try
        {
            File.WriteAllBytes(temp, output.Png);
            CaptureFiles.MarkHidden(temp);   // the exempt .snappy-* staging shape stays hidden
            // Overwrite replaces the target in one step; until then the old file is untouched.
            File.Move(temp, file, overwrite: true);
            // The rename put up the downstream-open signal; a hidden exported picture
            // (the sibling's look) would vanish from the folder the moment it appears.
            // A plain File.SetAttributes REPLACES the set — and the rename may have
            // kept the staging's Hidden (same volume) — so it clears explicitly:
            // visible to the folder, readable as ever.
            File.SetAttributes(file,
                File.GetAttributes(file) & ~FileAttributes.Hidden);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { File.Delete(temp); }
            catch (IOException) { }                        // .md: swallow I/O
            catch (UnauthorizedAccessException) { }        // .md: swallow access-denied
            throw;
        }
        return output;
    }

    /// <summary>Whether a saved editable picture carries the Snappy frame — read from its PNG tag (ExportLayout.TagsFramed).
    /// </summary>
    public static bool IsFramed(string file)
    {
        try
        {
            // Only an exact "Snappy (framed)" Software text counts; a missing chunk or any other
            // value reads as unframed.
            return PngChunks.ReadText(File.ReadAllBytes(file))
                       .TryGetValue("Software", out string? software)
                   && software == "Snappy (framed)";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable file or a bad path reports unframed rather than throwing.
            return false;
        }
    }
}

/// The finished art beside what it covers: where highlighter pixels show around the
/// picture, the wash of one composite over the kept rect (fold a highlighter's translucency
/// once over its group — translucency is not laminar across several).
internal sealed class BoardMarks : IDisposable
{
    private readonly CanvasBitmap? _under, _over;
    private readonly List<CGRect> _spotlights;

    private BoardMarks(CanvasBitmap? under, CanvasBitmap? over, List<CGRect> spotlights)
    {
        _under = under;
        _over = over;
        _spotlights = spotlights;
    }

    public static BoardMarks? Make(CanvasDevice device, SourceImage source, EditorExporter.Edit edit,
        ExportLayout layout)
    {
        // With no scratch items there is nothing to bake, and Render skips the marks pass.
        if (edit.Items.Count == 0)
            return null;
        var size = source.Size;
        CGRect kept = layout.Kept;
        // The kept rect is flipped from bottom-up points to top-down: the y origin becomes height
        // minus the rect's top edge.
        var area = new CGRect(kept.MinX, size.Height - kept.MaxY, kept.Width, kept.Height);
        double scale = layout.PixelScale;
        // Without stored redactions, they are derived from the source pixels.
        var redactions = edit.Redactions ?? new ScratchRedactions(source.Pixels, source.PixelScale);

        CanvasBitmap? Bake(IReadOnlyList<ScratchItem> items)
        {
            if (items.Count == 0)
                return null;
            // Every bitmap made for a redaction is freed the instant its group is baked.
            var made = new List<ID2D1Bitmap1>();
            // The finally block frees the redaction bitmaps whether or not rendering or upload
            // throws.
            try
            {
                // The marks alone, on no backdrop, in the light look.
                BgraImage rendered = ScratchPictureRenderer.Render(items, area, scale, background: null, dark: false, fonts: ScratchPad.Fonts,
                    picture: ((Func<ScratchItem, ID2D1Bitmap?>)(item =>
                    {
                        if (!item.Kind.IsRedaction || redactions.Picture(item) is not { } bitmap)
                            return null;
                        ID2D1Bitmap1 marked = ScratchPictureRenderer.CreateBitmap(bitmap);
                        made.Add(marked);
                        return marked;
                    })));
                byte[] premultiplied = new byte[rendered.Width * rendered.Height * 4];
                for (int y = 0; y < rendered.Height; y++)
                    rendered.Row(y).CopyTo(premultiplied.AsSpan(y * rendered.Width * 4,
                        rendered.Width * 4));
                // The rendered rows are straight alpha; the Canvas bitmap is declared
                // premultiplied, so they are converted first.
                RedactionCache.Premultiply(premultiplied);
                return CanvasBitmap.CreateFromBytes(device, premultiplied, rendered.Width, rendered.Height,
                    Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 96,
                    CanvasAlphaMode.Premultiplied);
            }
            finally
            {
                foreach (ID2D1Bitmap1 item in made)
                    item.Dispose();
            }
        }

        // Ordering is done once, so both bakes and the spotlight list keep the same stacking.
        ScratchItem[] ordered = ScratchPicture.Ordered(edit.Items);
        // Redactions are baked under the spotlight dim and every other mark over it, so a
        // spotlight darkens redacted areas but never the drawn marks.
        CanvasBitmap? under = Bake(new List<ScratchItem>(ordered.Where(i => i.Kind.IsRedaction)));
        CanvasBitmap? over = Bake(new List<ScratchItem>(ordered.Where(
            i => !i.Kind.IsRedaction && i.Kind != ScratchKind.Spotlight)));
        CGRect Local(ScratchItem i) =>
            new(i.Box.MinX, size.Height - i.Box.MaxY, i.Box.Width, i.Box.Height);
        // Zero-size spotlights are dropped before drawing.
        var spotlights = ordered.Where(i =>
            i.Kind == ScratchKind.Spotlight && i.Box.Width > 0 && i.Box.Height > 0)
            .Select(Local).ToList();
        return new BoardMarks(under, over, spotlights);
    }

    public void Draw(CanvasDrawingSession ds, Windows.Foundation.Rect dest, MarkContext ctx)
    {
        // The layers are drawn in order: under, then the dim, then over. Changing that order
        // changes what the dim covers.
        if (_under is { } under)
            ds.DrawImage(under, dest, under.Bounds, 1, CanvasImageInterpolation.NearestNeighbor);
        if (_spotlights.Count > 0)
            MarkRenderer.DrawSpotlightDim(ds, _spotlights, ctx);
        if (_over is { } over)
            ds.DrawImage(over, dest, over.Bounds, 1, CanvasImageInterpolation.NearestNeighbor);
    }

    public void Dispose()
    {
        _under?.Dispose();
        _over?.Dispose();
    }
}
