using System;
using System.Linq;
using Clap.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Input;
using Windows.Foundation;
using Windows.UI;

namespace Clap.App.RecordingEditorUI;

/// <summary>
/// The crop overlay on the frame: eight grips on the crop rectangle, a drawn dim outside it,
/// and a drag outside any grip draws a new crop. The crop lives in source pixels; the view
/// maps it to points through the picture's transform.
/// </summary>
internal sealed class CropAreaEditor
{
    public CGRect? Box { get; set; }                                             // the crop, in source pixels
    public CGAffineTransform ToView { get; set; } = CGAffineTransform.Identity;  // source pixels → view points
    public CGRect PictureRect { get; set; } = new CGRect(0, 0, 1, 1);           // the frame / crop rect, source px
    public double? Aspect { get; set; }                                          // width / height to hold; null = free
    public double MinSide { get; set; } = 32;                                    // the smallest crop side, source px
    public Action<CGRect> OnChange { get; set; }
    public Action? OnDone { get; set; }

    private CGPoint ToViewPoint(CGPoint p) => p.Applying(ToView);
    /// <summary>
    /// View points are mapped back through the inverted transform, so ToView must be invertible.
    /// </summary>
    private CGPoint ToSource(Point v) => new CGPoint(v.X, v.Y).Applying(ToView.Inverted());

    private static CGRect ViewRectOf(CGRect box, Func<CGPoint, CGPoint> toView)
    {
        var a = toView(new CGPoint(box.MinX, box.MinY));
        var b = toView(new CGPoint(box.MaxX, box.MaxY));
        // Min and Abs keep the rect's size positive even when the transform flips an axis.
        return new CGRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
    }

    /// <summary>Where the crop sits in the view — for positioning the crop's floating panel.</summary>
    public Rect? ViewBox => Box is { } box ? ToRect(ViewRectOf(box, ToViewPoint)) : (Rect?)null;

    private static Rect ToRect(CGRect r) => new(r.X, r.Y, r.Width, r.Height);
    public const double Reach = 10;        // how close to an edge grip, in points
    public const double CornerLength = 18; // the L-shaped corner marks, in points
    public const double EdgeLength = 24;   // the short edge marks, in points
    public const double Thickness = 4;     // their stroke

    public static string Caption(CGRect box) =>
        $"{(int)CGMath.Rounded(box.Width)} × {(int)CGMath.Rounded(box.Height)}";

    /// <summary>The dim, the two mask strokes, the crop rectangle, its grips and its size caption.</summary>
    public void Draw(CanvasDrawingSession ds)
    {
        if (Box is not { } box) return;
        var vbox = ViewRectOf(box, ToViewPoint);
        var picture = ViewRectOf(PictureRect, ToViewPoint);

        // dim everything outside the crop
        using (var full = CanvasGeometry.CreateRectangle(ds, (float)picture.X, (float)picture.Y, (float)picture.Width, (float)picture.Height))
        using (var hole = CanvasGeometry.CreateRectangle(ds, (float)vbox.X, (float)vbox.Y, (float)vbox.Width, (float)vbox.Height))
        using (var dim = full.CombineWith(hole, System.Numerics.Matrix3x2.Identity, CanvasGeometryCombine.Exclude))
            ds.FillGeometry(dim, Color.FromArgb(140, 0, 0, 0));

        // two strokes so the line reads over any picture
        var stroke = Color.FromArgb(90, 0, 0, 0);

        // while dragging, the rule-of-thirds: four lines over the crop
        if (_drag is { Moved: true })
        {
            var third = Color.FromArgb(128, 255, 255, 255);
            for (var step = 1; step <= 2; step++)
            {
                var x = (float)(vbox.X + vbox.Width * step / 3);
                var y = (float)(vbox.Y + vbox.Height * step / 3);
                ds.DrawLine(x, (float)vbox.Y, x, (float)vbox.MaxY, third, 0.75f);
                ds.DrawLine((float)vbox.X, y, (float)vbox.MaxX, y, third, 0.75f);
            }
        }
        // The dark line sits half a point below the white one, so one of them stays visible on
        // light or dark pictures.
        ds.DrawRectangle((float)vbox.X + 0.5f, (float)vbox.Y + 1, (float)vbox.Width - 1, (float)vbox.Height - 1, stroke, 1);
        ds.DrawRectangle((float)vbox.X + 0.5f, (float)vbox.Y + 0.5f, (float)vbox.Width - 1, (float)vbox.Height - 1, Color.FromArgb(230, 255, 255, 255), 1);

        const float w = (float)Thickness;
        // Corner marks shrink to half the crop's side so opposite marks never overlap on a small
        // crop.
        double corner = Math.Min(CornerLength, Math.Min(vbox.Width / 2, vbox.Height / 2));
        foreach (var (x0, y0, dx, dy) in new[] { (vbox.MinX, vbox.MinY, 1, 1), (vbox.MaxX, vbox.MinY, -1, 1), (vbox.MinX, vbox.MaxY, 1, -1), (vbox.MaxX, vbox.MaxY, -1, -1) })
        {
            ds.FillRectangle(dx > 0 ? (float)x0 : (float)x0 - (float)corner,
                             dy > 0 ? (float)y0 : (float)y0 - w, (float)corner, w, Colors.White);
            ds.FillRectangle(dx > 0 ? (float)x0 : (float)x0 - w,
                             dy > 0 ? (float)y0 : (float)y0 - (float)corner, w, (float)corner, Colors.White);
        }
        double edge = Math.Min(EdgeLength, Math.Min(vbox.Width / 3, vbox.Height / 3));
        // Edge marks shorter than 8 points are dropped rather than drawn as stubs.
        if (edge >= 8)
        {
            ds.FillRectangle((float)vbox.MidX - (float)edge / 2, (float)vbox.MinY, (float)edge, w, Colors.White);
            ds.FillRectangle((float)vbox.MidX - (float)edge / 2, (float)vbox.MaxY - w, (float)edge, w, Colors.White);
            ds.FillRectangle((float)vbox.MinX, (float)vbox.MidY - (float)edge / 2, w, (float)edge, Colors.White);
            ds.FillRectangle((float)vbox.MaxX - w, (float)vbox.MidY - (float)edge / 2, w, (float)edge, Colors.White);
        }

        // size caption — inside the crop's bottom edge, below the crop when there's no room
        using var format = new CanvasTextFormat { FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontFamily = "Segoe UI Variable Text" };
        using var layout = new CanvasTextLayout(ds, Caption(box), format, 300, 20);
        float pw = (float)layout.LayoutBounds.Width + 16;
        // The caption goes inside only when the crop leaves room for the pill above the grips, at
        // least 52 points tall and 16 points wider than the pill; otherwise it sits 8 points below
        // the crop.
        bool below = vbox.Height >= 44 + 2 * w && vbox.Width >= pw + 16;
        // Rounding the x keeps the pill's edges and text on whole points.
        var pill = new Rect(Math.Round(vbox.MidX - pw / 2), below ? vbox.MaxY - w - 8 - 20 : vbox.MaxY + 8, pw, 20);
        ds.FillRoundedRectangle(pill, 10, 10, Color.FromArgb(166, 0, 0, 0));
        ds.DrawTextLayout(layout, (float)pill.X + 8, (float)(pill.Y + (20 - layout.LayoutBounds.Height) / 2), Colors.White);
    }

    /// <summary>The grip under a view point, if any — corners first, then the rest. Null without a box.</summary>
    public CropBox.Grip? GripAt(Point v)
    {
        if (Box is not { } box) return null;
        var vbox = ViewRectOf(box, ToViewPoint);
        // the corners, by distance
        var corners = CropBox.Grip.All.Where(g => g.IsCorner)
            .Select(g => { var p = ToViewPoint(CropBox.Point(g, box)); return (g, Dist: Math.Sqrt((p.X - v.X) * (p.X - v.X) + (p.Y - v.Y) * (p.Y - v.Y))); })
            .OrderBy(c => c.Dist).ToList();
        // Corners are tested first with their own 12-point radius, so near a corner they win over
        // the two edges that meet there.
        if (corners.Count > 0 && corners[0].Dist <= 12) return corners[0].g;

        // the edges, by distance to their line, only along their own extent
        var edges = new System.Collections.Generic.List<(CropBox.Grip Grip, double Dist)>();
        foreach (var g in CropBox.Grip.All.Where(g => !g.IsCorner && g != CropBox.Grip.Move))
        {
            var p = ToViewPoint(CropBox.Point(g, box));
            // An edge grip counts only while the pointer lies within the crop's span along that
            // edge, so a point beyond a corner doesn't pick the edge.
            if (g.X != 0 && v.Y >= vbox.MinY && v.Y <= vbox.MaxY && Math.Abs(p.X - v.X) <= Reach) edges.Add((g, Math.Abs(p.X - v.X)));
            if (g.Y != 0 && v.X >= vbox.MinX && v.X <= vbox.MaxX && Math.Abs(p.Y - v.Y) <= Reach) edges.Add((g, Math.Abs(p.Y - v.Y)));
        }
        if (edges.Count > 0) return edges.OrderBy(e => e.Dist).First().Grip;
        // Inside the crop but on no grip means Move; outside means null, which starts a new drawn
        // crop.
        return vbox.Contains(new CGPoint(v.X, v.Y)) ? CropBox.Grip.Move : null;
    }

    /// <summary>The cursor for a view point. Mid-drag it follows the dragged grip.</summary>
    public InputCursor CursorAt(Point v)
    {
        var grip = _drag is { } d ? d.Grip : GripAt(v);
        if (grip is not { } g) return InputSystemCursor.Create(InputSystemCursorShape.Cross);
        // Move shows a hand while hovering and the four-way arrow while dragging.
        if (g == CropBox.Grip.Move) return InputSystemCursor.Create(_drag == null ? InputSystemCursorShape.Hand : InputSystemCursorShape.SizeAll);
        // Equal X and Y signs mean top-left or bottom-right, which resize along the
        // northwest–southeast diagonal.
        if (g.IsCorner) return InputSystemCursor.Create(g.X == g.Y ? InputSystemCursorShape.SizeNorthwestSoutheast : InputSystemCursorShape.SizeNortheastSouthwest);
        return InputSystemCursor.Create(g.X != 0 ? InputSystemCursorShape.SizeWestEast : InputSystemCursorShape.SizeNorthSouth);
    }

    // MARK: - Dragging

    private (CropBox.Grip? Grip, CGRect StartBox, CGPoint Start, bool Moved)? _drag;
    /// <summary>
    /// This keeps the last shift state from Dragged.
    /// </summary>
    private bool _shift;

    /// <summary>The pointer went down: the grip it picked, the box, the start — nothing yet.</summary>
    public void Pressed(Point v)
    {
        if (Box is not { } box) return;
        // A null grip is kept on purpose; it means this drag draws a new crop.
        _drag = (GripAt(v), box, ToSource(v), false);
    }

    /// <summary>Each movement: a picked grip moves its edges, an unpicked pointer draws a new crop only after it leaves its slop circle.</summary>
    public void Dragged(Point v, bool shift)
    {
        if (_drag is not { } d) return;
        _shift = shift;
        var s = ToSource(v);
        CGRect next;
        if (d.Grip is { } grip)
        {
            // A fixed Aspect always wins. Shift alone locks the start box's own ratio, e.g. 1920 ×
            // 1080 holds 1.777…; the Max with 1 keeps a zero-height box from dividing by zero.
            double? ratio = Aspect ?? (shift && grip != CropBox.Grip.Move ? d.StartBox.Width / Math.Max(d.StartBox.Height, 1) : null);
            // Deltas are taken from the press point and applied to the start box, not the previous
            // frame, so rounding and clamping never add up over a drag.
            next = CropBox.Dragged(d.StartBox, grip, s.X - d.Start.X, s.Y - d.Start.Y, PictureRect,
                                   grip == CropBox.Grip.Move ? null : ratio, MinSide);
        }
        else
        {
            var vStart = ToViewPoint(d.Start);
            // Without a grip, nothing changes until the pointer is more than 3 points from the
            // press, so a tap never replaces the crop. Once Moved is set the check is skipped, so
            // coming back inside the circle keeps drawing.
            if (!d.Moved && Math.Sqrt((v.X - vStart.X) * (v.X - vStart.X) + (v.Y - vStart.Y) * (v.Y - vStart.Y)) <= 3) return;
            // Shift with no fixed Aspect draws a square. The last argument is a minimum side of 1,
            // so a small draw is allowed here and judged on release.
            next = CropBox.Drawn(d.Start, s, PictureRect, Aspect ?? (shift ? 1 : null), 1);
        }
        _drag = d with { Moved = true };
        Box = next;
        OnChange?.Invoke(next);
    }

    /// <summary>The pointer came up: keep or discard the drawn crop, resolve a tap.</summary>
    public void Released()
    {
        if (_drag is not { } d) return;
        _drag = null;
        // Only a drawn crop is checked here; grip drags pass MinSide to CropBox.Dragged. A drawn
        // crop narrower or shorter than MinSide, including a tap that never passed the slop,
        // restores the box from the press.
        if (d.Grip == null && Box is { } box && (box.Width < MinSide || box.Height < MinSide))
        {
            Box = d.StartBox; // a tap, or a drag too small to hold
            OnChange?.Invoke(d.StartBox);
        }
    }
}
