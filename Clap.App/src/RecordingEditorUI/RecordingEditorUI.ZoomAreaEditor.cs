using Clap.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

#nullable enable
namespace Clap.App.RecordingEditorUI;

/// <summary>
/// Pan/zoom area over the picture: a scrimmed window, four corner handles, a scale caption in
/// the corner, and a click-to-place probe. Geometry is source-picture points, so every handler
/// converts to view coordinates before drawing.
/// </summary>
sealed class ZoomAreaEditor {
    /// <summary>Corner handle size.</summary>
    public const double Handle = 10.0;

    /// <summary>Current area in source points; null when there is none.</summary>
    public CGRect? Area { get; set; }

    /// <summary>The whole picture in source coordinates.</summary>
    public CGRect PictureRect { get; set; } = new CGRect(0.0, 0.0, 1.0, 1.0);

    /// <summary>View-from-source transform.</summary>
    public CGAffineTransform ToView { get; set; } = CGAffineTransform.Identity;

    public double PictureRadius { get; set; }
    public (double, double) Scales { get; set; } = ZoomSegment.Scales;
    public string Caption { get; set; } = "";

    /// <summary>Called with the area's new centre and, for resizes and zooms, its new scale.</summary>
    public System.Action<CGPoint, double?, bool>? OnChange { get; set; }
    public System.Action? OnEnd { get; set; }

    /// <summary>Magnification of the current area; 2 when there is none.</summary>
    double CurrentScale => Area is { } area ? PictureRect.Width / Math.Max(area.Width, 1.0) : 2.0;

    CGPoint Centre => Area is { } area ? new CGPoint(area.MidX, area.MidY) : new CGPoint(PictureRect.MidX,
        PictureRect.MidY);

    /// <summary>The area rectangle in view coordinates.</summary>
    public CGRect? ViewRect => Area is { } area ? area.Applying(ToView).Standardized : null;

    /// <summary>The picture rectangle in view coordinates.</summary>
    public CGRect PictureView => PictureRect.Applying(ToView).Standardized;

    /// <summary>The picture rectangle as a WinRT rect.</summary>
    public Windows.Foundation.Rect Picture => new(PictureView.X, PictureView.Y, PictureView.Width, PictureView.Height);

    /// <summary>
    /// The inverse is recomputed on each call, so it always follows the current ToView.
    /// </summary>
    CGPoint ToSource(Windows.Foundation.Point p) => new CGPoint(p.X, p.Y).Applying(ToView.Inverted());

    /// <summary>Handle positions in view coordinates, paired with their (±1, ±1) sign.</summary>
    List<(CGPoint view, CGPoint sign)> Corners {
        get {
            if (Area is not { } area) {
                return [];
            }

            // Corner order is TL, TR, BL, BR, each paired with the sign pointing away from the
            // area's centre.
            return new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) }
                .Select(s => (
                    new CGPoint(s.Item1 < 0 ? area.MinX : area.MaxX,
                        s.Item2 < 0 ? area.MinY : area.MaxY).Applying(ToView),
                    new CGPoint(s.Item1, s.Item2)))
                .ToList();
        }
    }

    public void Draw(CanvasDrawingSession ds) {
        if (ViewRect is not { } a) {
            return;
        }
        var picture = PictureView;
        // Dim the picture outside [a], radii matching.
        using (var hole = CanvasGeometry.CreateRoundedRectangle(ds, (float)picture.X, (float)picture.Y,
                   (float)picture.Width, (float)picture.Height, (float)PictureRadius, (float)PictureRadius))
        using (var rect = CanvasGeometry.CreateRoundedRectangle(ds, (float)a.X, (float)a.Y, (float)a.Width,
                   (float)a.Height, 4, 4))
        using (var outside = hole.CombineWith(rect, Matrix3x2.Identity, CanvasGeometryCombine.Exclude)) {
            // Only the picture outside the area is dimmed, at 50% black.
            ds.FillGeometry(outside, Windows.UI.Color.FromArgb(0x80, 0, 0, 0));
        }

        // A dark stroke half a pixel lower acts as a shadow under the white border drawn next.
        ds.DrawRoundedRectangle((float)a.X - 1, (float)a.Y - 1 + 0.5f, (float)a.Width + 2, (float)a.Height + 2, 5, 5,
            Windows.UI.Color.FromArgb(0x6E, 0, 0, 0), 3);
        ds.DrawRoundedRectangle((float)a.X - 1, (float)a.Y - 1, (float)a.Width + 2, (float)a.Height + 2, 5, 5,
            Microsoft.UI.Colors.White, 2);
        foreach (var (view, _) in Corners) {
            PreviewView.Knob(ds, new Vector2((float)view.X, (float)view.Y), (float)Handle);
        }

        // The scale caption rides the corner, solid enough to read over any picture, but only
        // while there is room for it.
        if (Caption.Length == 0) {
            return;
        }

        using var format = new CanvasTextFormat {
            FontSize = 11f,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontFamily = "Segoe UI Variable Text",
        };
        using var layout = new CanvasTextLayout(ds, Caption, format, 200f, 20f);
        var width = (float)layout.LayoutBounds.Width + 16;
        var badge = new Windows.Foundation.Rect(a.X + 8, a.Y + 8, width, 20);
        // The caption is skipped unless the badge fits with an 8-pixel margin inside the area.
        if (badge.Right >= a.MaxX - 8 || badge.Bottom >= a.MaxY - 8) {
            return;
        }

        ds.FillRoundedRectangle(badge, 10, 10, Windows.UI.Color.FromArgb(0x99, 0, 0, 0));
        // This centres the text vertically in the 20-pixel badge.
        ds.DrawTextLayout(layout, (float)badge.X + 8, (float)(badge.Y + (20 - layout.LayoutBounds.Height) / 2),
            Microsoft.UI.Colors.White);
    }

    public InputCursor CursorAt(Windows.Foundation.Point p) {
        foreach (var (view, sign) in Corners) {
            // Hover uses a 7-pixel square around each handle, while pressing accepts anything
            // within Handle pixels.
            if (Math.Abs(view.X - p.X) <= 7 && Math.Abs(view.Y - p.Y) <= 7) {
                // A positive sign product means the top-left or bottom-right corner, which resizes
                // along the NW–SE diagonal.
                return InputSystemCursor.Create(sign.X * sign.Y > 0
                    ? InputSystemCursorShape.SizeNorthwestSoutheast
                    : InputSystemCursorShape.SizeNortheastSouthwest);
            }
        }

        return ViewRect is { } a && a.Contains(new CGPoint(p.X, p.Y))
            ? InputSystemCursor.Create(InputSystemCursorShape.SizeAll)
            : InputSystemCursor.Create(InputSystemCursorShape.Cross);
    }

    public void Pressed(Windows.Foundation.Point p) {
        if (ViewRect is not { } a || Area is not { } area) {
            return;
        }

        // OnEnd here and in Released brackets each drag, so the state before the gesture is
        // reported first.
        OnEnd?.Invoke(); // every drag gesture starts with the pre-gesture snapshot
        var (view, sign) =
            Corners.FirstOrDefault(c => Math.Sqrt(Math.Pow(c.view.X - p.X, 2) + Math.Pow(c.view.Y - p.Y, 2)) <= Handle);
        // FirstOrDefault yields a default tuple when no handle is hit. Real signs are never zero,
        // so a non-default value means a corner was grabbed.
        if (view != default || sign != default) {
            // The anchor is the corner opposite the grabbed one, the fixed point of the resize.
            var anchor = new CGPoint(sign.X < 0 ? area.MaxX : area.MinX, sign.Y < 0 ? area.MaxY : area.MinY);
            _drag = new Drag.Corner(anchor, sign);
        }
        else if (a.Contains(new CGPoint(p.X, p.Y))) {
            _drag = new Drag.Move(ToSource(p), Centre);
        }
        else {
            // Probe: a click outside the window starts one where the mouse landed.
            var source = ToSource(p);
            OnChange?.Invoke(source, null, false);
            // After placing the probe, the rest of the drag moves it, with the press point as both
            // origin and centre.
            _drag = new Drag.Move(source, source);
        }
    }

    public void Dragged(Windows.Foundation.Point p) {
        var source = ToSource(p);
        switch (_drag) {
            // Without an OnChange handler no case matches, so the drag has no effect.
            case Drag.Move(var from, var centre) when OnChange is { } change:
                // The centre shifts by the cursor's travel since the press, measured in source
                // points.
                change(new CGPoint(centre.X + source.X - from.X, centre.Y + source.Y - from.Y), null, true);
                break;
            case Drag.Corner(var anchor, var sign): {
                // Keep the picture's aspect while dragging a corner.
                var aspect = PictureRect.Width / Math.Max(PictureRect.Height, 1.0);
                // The dragged corner sits a full area width from the anchor, so this length
                // becomes the new width. The vertical distance is multiplied by the aspect so
                // whichever axis reaches further wins. For example, with a 1920×1080 picture
                // (aspect 1.78), dx 400 and dy 300 give 533, and the scale becomes 1920/533 ≈ 3.6
                // before clamping.
                var half = Math.Max(Math.Abs(source.X - anchor.X), Math.Abs(source.Y - anchor.Y) * aspect);
                // Max with 1 keeps a cursor on the anchor from dividing by zero. The result is
                // clamped to Scales (min, max).
                var scale = Math.Min(Math.Max(PictureRect.Width / Math.Max(half, 1.0), Scales.Item1), Scales.Item2);
                var width = PictureRect.Width / scale;
                // The centre lies half the new width and height from the fixed anchor, on the side
                // the dragged corner points to, so the opposite corner stays put.
                OnChange?.Invoke(new CGPoint(anchor.X + sign.X * width / 2, anchor.Y + sign.Y * width / aspect / 2), scale,
                    true);
                break;
            }
        }
    }

    public void Released() {
        _drag = null;
        OnEnd?.Invoke();
    }

    /// <summary>Drag captured at press: a move from a point, or a corner resize about the opposite corner.</summary>
    abstract record Drag {
        public sealed record Move(CGPoint From, CGPoint Centre) : Drag;
        public sealed record Corner(CGPoint Anchor, CGPoint Sign) : Drag;
    }

    Drag? _drag;

    /// <summary>Wheel zooms about the area's centre, clamped to the scale range.</summary>
    public void Wheel(double notches) {
        if (Area is not { } _) {
            return;
        }

        // Each notch multiplies the scale by e^0.1 ≈ 1.105. From 2, one notch gives about 2.21,
        // and the result is clamped to Scales.
        var scale = Math.Min(Math.Max(CurrentScale * Math.Exp(notches * 0.1), Scales.Item1), Scales.Item2);
        // A wheel step counts as a complete gesture, so it is bracketed by OnEnd on both sides.
        OnEnd?.Invoke();
        OnChange?.Invoke(Centre, scale, true);
        OnEnd?.Invoke();
    }
}
