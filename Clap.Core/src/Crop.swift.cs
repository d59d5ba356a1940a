/*
 * Turns crop aspect presets into text and width-to-height ratios, and computes the crop rectangle
 * while a grip is dragged, a new box is drawn or an aspect is fitted. Dragged picks one of three
 * paths: Move shifts the box, an aspect with a corner grip grows from the fixed opposite corner
 * through Corner, and an aspect with an edge grip keeps the box centred on the other axis. Without
 * an aspect, only the dragged edges move. Each result passes through Snapped, which rounds to the
 * grid of bounds and keeps the box inside at a minimum size. Kept applies the same snapping to a
 * stored crop against the picture size.
 */
using System;
using System.Collections.Generic;

namespace Clap.Core;

/// What each aspect means. Original depends on the picture, free has no ratio.
public static class CropAspects
{
    /// <summary>
    /// The aspects are listed in the order given here.
    /// </summary>
    public static readonly IReadOnlyList<CropAspect> AllCases = [CropAspect.Free, CropAspect.Original, CropAspect.Square, CropAspect.Classic, CropAspect.Wide, CropAspect.Vertical];

    public static string RawValue(this CropAspect a)
    {
        string text;
        switch (a)
        {
        case CropAspect.Free:
            text = "free";
            break;
        case CropAspect.Original:
            text = "original";
            break;
        case CropAspect.Square:
            text = "1:1";
            break;
        case CropAspect.Classic:
            text = "4:3";
            break;
        case CropAspect.Wide:
            text = "16:9";
            break;
        // Vertical and any value not matched above get "9:16".
        default:
            text = "9:16";
            break;
        }
        return text;
    }

    /// <summary>
    /// Free and Original get words; the other aspects show their ratio text, so Square shows "1:1".
    /// </summary>
    public static string Label(this CropAspect a) => a == CropAspect.Free ? "Free" : a == CropAspect.Original ? "Original" : a.RawValue();

    public static double? Ratio(this CropAspect a, CGSize picture)
    {
        double? result;
        switch (a)
        {
        case CropAspect.Free:
            result = null;
            break;
        case CropAspect.Original:
            // The height is floored at 1 to avoid dividing by zero: 1920x1080 gives about 1.778,
            // and a 100x0 picture gives 100.
            result = picture.Width / Math.Max(picture.Height, 1);
            break;
        case CropAspect.Square:
            result = 1;
            break;
        case CropAspect.Classic:
            result = 1.3333333333333333;
            break;
        case CropAspect.Wide:
            result = 1.7777777777777777;
            break;
        default:
            result = 0.5625;
            break;
        }
        return result;
    }
}

/// Crop math. CGRect, CGSize and CGPoint are y-up.
public static class CropBox
{
    /// One drag position of the crop box.
    public readonly record struct Grip(int X, int Y)
    {
        /// Dragging the middle moves the box.
        public static readonly Grip Move = new Grip(0, 0);

        public bool IsCorner
        {
            // Edge handles have one zero component, and Move (0,0) is not a corner.
            get => X != 0 && Y != 0;
        }

        /// The handles that resize.
        public static readonly IReadOnlyList<Grip> All = [new(-1, -1), new(1, -1), new(-1, 1), new(1, 1), new(-1, 0), new(1, 0), new(0, -1), new(0, 1)];
    }

    /// Where a grip sits on a rect. Move is the middle.
    public static CGPoint Point(CropBox.Grip grip, CGRect box) =>
        new CGPoint(grip.X < 0 ? box.MinX : grip.X > 0 ? box.MaxX : box.MidX,
                    grip.Y < 0 ? box.MinY : grip.Y > 0 ? box.MaxY : box.MidY);

    /// Box after dragging grip from start by (dx,dy). The result stays inside bounds
    /// and at least minSide wide.
    public static CGRect Dragged(CGRect start, CropBox.Grip grip, double dx, double dy, CGRect bounds, double? aspect = null, double minSide = 1)
    {
        // minSide is capped by the bounds so the minimum box can still fit: minSide 50 in bounds
        // 30 high gives 30.
        double min = Math.Min(Math.Min(minSide, bounds.Width), bounds.Height);
        // Each axis is clamped on its own, so the size is kept and only the position changes.
        if (grip == CropBox.Grip.Move)
        {
            CGRect moved = start.OffsetBy(dx, dy);
            CGRect shifted = moved;
            CGPoint origin = shifted.Origin;
            shifted.Origin = new CGPoint(CGMath.Clamp(moved.MinX, bounds.MinX, bounds.MaxX - moved.Width), origin.Y);
            moved = shifted;
            shifted = moved;
            origin = shifted.Origin;
            shifted.Origin = new CGPoint(origin.X, CGMath.Clamp(moved.MinY, bounds.MinY, bounds.MaxY - moved.Height));
            moved = shifted;
            return Snapped(moved, bounds, min);
        }
        if (aspect is double raw && raw > 0)
        {
            if (grip.IsCorner)
            {
                // The corner opposite the grip stays fixed while the box grows from it.
                CGPoint center = CropBox.Point(new CropBox.Grip(-grip.X, -grip.Y), start);
                double width = grip.X * dx;
                double height = grip.Y * dy;
                // Multiplying by the grip sign makes outward drags positive. The axis that moved
                // further, after scaling by the aspect, drives the width: with raw 2, dx 10 and dy
                // 3, 10 >= 6, so width is start.Width + 10 * grip.X.
                double draggedWidth = Math.Abs(dx) >= Math.Abs(dy) * raw ? start.Width + width : (start.Height + height) * raw;
                return Corner(center, grip.X, grip.Y, Math.Max(0, draggedWidth), bounds, raw, min);
            }
            CGRect r;
            if (grip.X != 0)
            {
                // mx is the fixed opposite edge and roomx is the space left toward the dragged
                // side.
                double mx = grip.X > 0 ? start.MinX : start.MaxX;
                double roomx = grip.X > 0 ? bounds.MaxX - mx : mx - bounds.MinX;
                double wx = start.Width + grip.X * dx;
                // The width is at least min and at least min * raw, at most the room and at most
                // bounds.Height * raw, so the derived height fits the bounds.
                wx = Math.Min(Math.Min(Math.Max(wx, Math.Max(min, min * raw)), roomx), bounds.Height * raw);
                double hx = wx / raw;
                // The box stays centred on the start's vertical middle, so it can stick out above
                // or below until the shift that follows.
                r = new CGRect(grip.X > 0 ? mx : mx - wx, start.MidY - hx / 2, wx, hx);
            }
            else
            {
                double my = grip.Y > 0 ? start.MinY : start.MaxY;
                double roomy = grip.Y > 0 ? bounds.MaxY - my : my - bounds.MinY;
                double hy = start.Height + grip.Y * dy;
                // This mirrors the horizontal case, with the height limited so the width hy * raw
                // fits the bounds.
                hy = Math.Min(Math.Min(Math.Max(hy, Math.Max(min, min / raw)), roomy), bounds.Width / raw);
                double wy = hy * raw;
                r = new CGRect(start.MidX - wy / 2, grip.Y > 0 ? my : my - hy, wy, hy);
            }
            // An aspect box centred on the other axis can cross the bounds, so it is slid back in
            // along both axes.
            CGRect shifted = r;
            CGPoint origin = r.Origin;
            shifted.Origin = new CGPoint(CGMath.Clamp(r.MinX, bounds.MinX, bounds.MaxX - r.Width), origin.Y);
            r = shifted;
            shifted = r;
            origin = r.Origin;
            shifted.Origin = new CGPoint(origin.X, CGMath.Clamp(r.MinY, bounds.MinY, bounds.MaxY - r.Height));
            r = shifted;
            return CropBox.Snapped(r, bounds, min);
        }
        // Each dragged edge is clamped to the bounds and kept at least min from the opposite edge.
        // Dragging past that edge stops there and does not flip the box.
        double left = start.MinX;
        double right = start.MaxX;
        double bottom = start.MinY;
        double top = start.MaxY;
        if (grip.X < 0)
        {
            left = Math.Min(Math.Max(left + dx, bounds.MinX), right - min);
        }
        if (grip.X > 0)
        {
            right = Math.Max(Math.Min(right + dx, bounds.MaxX), left + min);
        }
        if (grip.Y < 0)
        {
            bottom = Math.Min(Math.Max(bottom + dy, bounds.MinY), top - min);
        }
        if (grip.Y > 0)
        {
            top = Math.Max(Math.Min(top + dy, bounds.MaxY), bottom + min);
        }
        return CropBox.Snapped(new CGRect(left, bottom, right - left, top - bottom), bounds, min);
    }

    /// The box from the first point to the drop while it is drawn.
    public static CGRect Drawn(CGPoint anchor, CGPoint point, CGRect bounds, double? aspect = null, double minSide = 1)
    {
        double min = Math.Min(Math.Min(minSide, bounds.Width), bounds.Height);
        // Both points are clamped into the bounds first, so a drag outside the picture stops at
        // its edge.
        CGPoint from = new CGPoint(CGMath.Clamp(anchor.X, bounds.MinX, bounds.MaxX), CGMath.Clamp(anchor.Y, bounds.MinY, bounds.MaxY));
        CGPoint to = new CGPoint(CGMath.Clamp(point.X, bounds.MinX, bounds.MaxX), CGMath.Clamp(point.Y, bounds.MinY, bounds.MaxY));
        // The signs record which way the drag went from the anchor, and the box grows from the
        // anchor in that direction.
        int sy, sx = to.X >= from.X ? 1 : -1;
        sy = to.Y >= from.Y ? 1 : -1;
        double dx = Math.Abs(to.X - from.X);
        double dy = Math.Abs(to.Y - from.Y);
        // With an aspect, a width of max(dx, dy * raw) makes the box reach the pointer on both
        // axes before Corner trims it to fit.
        return aspect is double raw && raw > 0 ? Corner(from, sx, sy, Math.Max(dx, dy * raw), bounds, raw, min) : CropBox.Snapped(new CGRect(sx > 0 ? from.X : from.X - dx, sy > 0 ? from.Y : from.Y - dy, dx, dy), bounds, min);
    }

    /// The box as wide as the drag, with the exact aspect, from the opposite corner, pulled in to stay inside.
    private static CGRect Corner(CGPoint anchor, int sx, int sy, double width, CGRect bounds, double aspect, double m)
    {
        // rx and ry are the room from the anchor toward the growth direction.
        double rx = sx > 0 ? bounds.MaxX - anchor.X : anchor.X - bounds.MinX;
        double ry = sy > 0 ? bounds.MaxY - anchor.Y : anchor.Y - bounds.MinY;
        // With aspect 2, rx 100, ry 30 and width 80, the result is min(80, 100, 60) = 60, which
        // gives h 30.
        double w = Math.Min(Math.Min(width, rx), ry * aspect);
        // The minimum is applied after the room limit, so it wins. Any overflow is then pushed
        // back inside by Snapped.
        w = Math.Max(w, Math.Max(m, m * aspect));
        double h = w / aspect;
        return CropBox.Snapped(new CGRect(sx > 0 ? anchor.X : anchor.X - w, sy > 0 ? anchor.Y : anchor.Y - h, w, h), bounds, m);
    }

    /// The biggest box with this aspect inside rect, centred on it.
    public static CGRect Fitted(double aspect, CGRect rect, CGRect bounds)
    {
        // This check also rejects NaN, because every comparison with NaN is false.
        if (!(aspect > 0))
        {
            return rect;
        }
        // Start at full width and shrink if the box gets too tall. A 100x100 rect gives 100x50 at
        // aspect 2, and 50x100 at aspect 0.5.
        double w = rect.Width;
        double h = w / aspect;
        if (h > rect.Height)
        {
            h = rect.Height;
            w = h * aspect;
        }
        return CropBox.Snapped(new CGRect(rect.MidX - w / 2, rect.MidY - h / 2, w, h), bounds, 1);
    }

    /// Lines up with the pixel grid of bounds, at least minSide wide and at most as wide as bounds.
    public static CGRect Snapped(CGRect rect, CGRect bounds, double minSide = 1)
    {
        CGRect grid = new CGRect(CGMath.Rounded(bounds.MinX), CGMath.Rounded(bounds.MinY), CGMath.Rounded(bounds.Width), CGMath.Rounded(bounds.Height));
        // Each edge is rounded on its own, so the snapped width is a difference of rounded edges,
        // not a rounded width.
        double left = CGMath.Rounded(rect.MinX);
        double right = CGMath.Rounded(rect.MaxX);
        double bottom = CGMath.Rounded(rect.MinY);
        double top = CGMath.Rounded(rect.MaxY);
        // The minimum is a whole number, at least 1 and no larger than the grid.
        double min = Math.Max(1, Math.Min(Math.Min(Math.Ceiling(minSide), grid.Width), grid.Height));
        // A box that is too small grows to the right and upward from its left and bottom edges:
        // left 10 and right 10 become 10 and 11.
        if (right - left < min)
        {
            right = left + min;
        }
        if (top - bottom < min)
        {
            top = bottom + min;
        }
        // The size is capped at the grid, and the origin is then slid so the box ends inside it.
        double width = Math.Min(right - left, grid.Width);
        double height = Math.Min(top - bottom, grid.Height);
        return new CGRect(Math.Min(Math.Max(left, grid.MinX), grid.MaxX - width), Math.Min(Math.Max(bottom, grid.MinY), grid.MaxY - height), width, height);
    }

    /// The stored crop, snapped into the picture. Null when it is not usable or it covers the whole picture.
    public static CGRect? Kept(CGRect? crop, CGSize size, double minSide = 1)
    {
        // Null input, non-finite values, empty sizes and pictures under one pixel all give null.
        if (!(crop is CGRect r && double.IsFinite(r.MinX) && double.IsFinite(r.MinY) && double.IsFinite(r.Width) && double.IsFinite(r.Height) && r.Width > 0 && r.Height > 0 && size.Width >= 1 && size.Height >= 1))
        {
            return null;
        }
        CGRect whole = new CGRect(CGPoint.Zero, size);
        // A crop that misses the picture entirely is snapped as given, which moves it inside.
        CGRect snapped = Snapped(r.Intersection(whole).IsNull ? r : r.Intersection(whole), whole, minSide);
        // A crop that snaps to the whole picture means no crop.
        return snapped == Snapped(whole, whole) ? null : snapped;
    }
}
