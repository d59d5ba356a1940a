using Clap.App.Frame;
using Clap.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;

namespace Clap.App.Editor;

public partial class EditorCanvas
{
    private void Draw(CanvasDrawingSession ds)
    {
        var view = ViewMapping;
        var m = Model;
        var r = m.FitRect;
        var zoom = m.Scale;
        var shown = m.Shown;
        // Image pixels map to the view in y-up space: the x offset puts Shown.MinX at
        // FitRect.MinX. For example, with zoom 2, r.MinX 50 and shown.MinX 10, the offset is 30.
        var picture = new Mapping(zoom, r.MinX - shown.MinX * zoom, ActualHeight - (r.MinY - shown.MinY * zoom));
        var pixelOnScreen = m.PixelOnScreen;
        var device = _canvas.Device;
        var translucentEdges = m.HasTransparentEdges;
        if (translucentEdges)
        {
            // The mask depends on the mapping, so each pan or zoom rebuilds it.
            if (_alphaMask is null || _alphaMaskMapping != picture)
            {
                _alphaMask?.Dispose();
                _alphaMask = _source.Drawn(device, picture);
                _alphaMaskMapping = picture;
            }
        }
        // The marks' drawing context at the picture's mapping and zoom.
        var context = new MarkContext
        {
            M = picture,
            DisplayScale = zoom,
            ShadowScale = zoom,
            Redactions = _redactions,
            PixelScale = m.PixelScale,
            ImageSize = m.ImageSize,
            AlphaMask = translucentEdges ? _alphaMask : null,
        };
        var framed = m.Framed;
        void DrawContent(CanvasDrawingSession cds)
        {
            // Unframed, a backdrop shows through the picture's transparent areas.
            if (!framed) { cds.FillRectangle(view.R(r), Ink.C(AnnotationCanvasModel.TransparentBackdrop)); }
            // At 2 or more screen pixels per image pixel, NearestNeighbor keeps the pixels crisp
            // for the grid; below that, a cubic filter smooths the image.
            using (cds.CreateLayer(1, view.R(r))) { _source.Draw(cds, device, picture, pixelOnScreen >= 2 ? CanvasImageInterpolation.NearestNeighbor : CanvasImageInterpolation.HighQualityCubic); }
            // The pixel grid lies over the picture.
            DrawPixelGrid(cds, r, pixelOnScreen);
        }
        if (framed && m.ShowsShowcase)
        {
            // Showcase: background and shadow first, then the content clipped to the frame.
            FrameDrawing.DrawShowcase(ds, _backgrounds, m.FrameSettings, m.DocRect, r, zoom, zoom, view);
            // The content is clipped to the frame's shape, for example its rounded corners.
            using var clip = FrameDrawing.ScreenClip(ds, m.FrameSettings, r, zoom, view);
            using (ds.CreateLayer(1, clip)) { DrawContent(ds); }
        }
        else if (framed)
        {
            // The frame draws around the content.
            FrameDrawing.Draw(ds, _backgrounds, m.FrameSettings, r, zoom, zoom, view, shapeShadow: !translucentEdges, content: DrawContent);
        }
        else
        {
            DrawContent(ds);
            // A faint one-device-pixel outline so the image's edge shows against the background.
            var px = 1 / RasterScale;
            // The rectangle is grown by half a pixel on each side, so the stroke sits just outside
            // the image.
            ds.DrawRectangle(view.R(r.InsetBy(-px / 2, -px / 2)), Ink.Gray(1, 0.14), (float)px);
        }
    }

    /// The pixel grid shown at high zoom over the visible part of the picture, its lines one device pixel wide.
    private void DrawPixelGrid(CanvasDrawingSession ds, CGRect r, double p)
    {
        var a = CanvasViewport.PixelGridAlpha(p);
        // Zero alpha at lower zooms means no grid at all.
        if (a <= 0) { return; }
        // Only the visible part is gridded, so the number of lines stays bounded by the view.
        var v = r.Intersection(Model.Bounds);
        if (v.IsEmpty) { return; }
        var px = 1 / RasterScale;
        var (xs, ys) = CanvasViewport.PixelGridLines(r, v, p, px);
        // The alpha is scaled by 2.2 from the curve the viewport returns.
        var color = Ink.Gray(0.5, a * 2.2);
        var view = ViewMapping;
        foreach (var x in xs)
        {
            ds.FillRectangle(view.R(new CGRect(x, v.MinY, px, v.Height)), color);
        }
        foreach (var y in ys)
        {
            ds.FillRectangle(view.R(new CGRect(v.MinX, y, v.Width, px)), color);
        }
    }

    private void DrawCropLayer(CanvasDrawingSession ds)
    {
        if (Model.CropChrome is { } c) { DrawCrop(ds, c.Box, Model.FitRect, c.Thirds, c.Caption); }
    }

    /// The crop chrome: the picture dimmed outside the box, optional thirds lines, the box outline and handles with a soft shadow, and a caption pill.
    private void DrawCrop(CanvasDrawingSession ds, CGRect box, CGRect picture, bool thirds, string caption)
    {
        // The view's mapping here, since the crop chrome is session chrome over the picture rather than an image layer.
        var view = ViewMapping;
        // The picture rect minus the box: only the area outside the crop is dimmed.
        using (var hole = CanvasGeometry.CreateRectangle(ds, view.R(picture)).CombineWith(CanvasGeometry.CreateRectangle(ds, view.R(box)), System.Numerics.Matrix3x2.Identity, CanvasGeometryCombine.Exclude))
        {
            ds.FillGeometry(hole, Ink.C(SrgbColor.Black, 0.55));
        }
        // The lines, outline and handles are recorded once, so the same list can feed the shadow
        // and then draw sharp on top of it.
        using var ring = new CanvasCommandList(ds);
        using (var rs = ring.CreateDrawingSession())
        {
            if (thirds)
            {
                for (var i = 1; i <= 2; i++)
                {
                    var x = box.MinX + box.Width * i / 3;
                    var y = box.MinY + box.Height * i / 3;
                    rs.DrawLine(view.P(x, box.MinY), view.P(x, box.MaxY), Ink.Gray(1, 0.5), 0.75f);
                    rs.DrawLine(view.P(box.MinX, y), view.P(box.MaxX, y), Ink.Gray(1, 0.5), 0.75f);
                }
            }
            // Inset by half a pixel so the 1px stroke falls inside the box.
            rs.DrawRectangle(view.R(box.InsetBy(0.5, 0.5)), Ink.Gray(1, 0.9), 1);
            foreach (var bar in CropOverlay.Chrome(box)) { rs.FillRectangle(view.R(bar), Ink.Gray(1, 1)); }
        }
        using (var shadow = new Microsoft.Graphics.Canvas.Effects.ShadowEffect { Source = ring, BlurAmount = (float)FrameGeometry.Sigma(3), ShadowColor = Ink.C(SrgbColor.Black, 0.55) }) { ds.DrawImage(shadow); }
        ds.DrawImage(ring);
        if (string.IsNullOrEmpty(caption)) { return; }
        using var format = MarkFonts.Format(11, MarkFonts.Kind.Caption);
        using var layout = new CanvasTextLayout(ds, caption, format, 0, 0);
        var bounds = layout.LayoutBounds;
        var g = CropOverlay.CaptionPill(box, bounds.Width);
        ds.FillRoundedRectangle(view.R(g), (float)(g.Height / 2), (float)(g.Height / 2), Ink.C(SrgbColor.Black, 0.65));
        // Places the text baseline so the text sits centred in the pill, rounded to a whole pixel
        // so it stays sharp; it starts 8 in from the pill's left edge.
        ds.DrawTextLayout(layout, view.P(g.MinX + 8, CGMath.Rounded(g.MidY + bounds.Height / 2)), Ink.Gray(1, 1));
    }
}
