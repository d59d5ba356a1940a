using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>One slider row of the frame panel: its key, label, range, whether it holds whole values,
/// how it reads and writes the settings, and how its value is shown.</summary>
public sealed record FrameSlider(string Id, string Name, double Min, double Max, bool Whole,
    Func<FrameSettings, double> Get, Func<FrameSettings, double, FrameSettings> Set, Func<double, string> Format);

/// <summary>
/// The frame panel's sizes, colours and slider rows.
/// </summary>
public static class FramePanelLayout
{
    public const double Width = 248, Margin = 12, CornerRadius = 14, Padding = 16;
    public const double ControlHeight = 28, RowGap = 12, SectionGap = 12;
    public const double HeaderHeight = 14, HeaderGap = 10, LabelHeight = 16;
    public const double SliderHeight = 18, ControlRadius = 7;
    public const double SliderRowHeight = 36;
    public const int SwatchColumns = 6;
    public const double SwatchGap = 6;
    public const double SwatchInset = 3;
    public const double SwatchRadius = 7;
    public const double SwatchRingRadius = 9;
    /// <summary>
    /// Six equal columns fill the panel's inner width after five gaps: (248 - 32 - 30) / 6 = 31
    /// points per swatch.
    /// </summary>
    public static double SwatchSide => (Width - 2 * Padding - (SwatchColumns - 1) * SwatchGap) / SwatchColumns;
    public static readonly SrgbColor Surface = new(30 / 255.0, 30 / 255.0, 30 / 255.0, 1);
    public const double LabelAlpha = 0.62, ValueAlpha = 0.42, HeaderAlpha = 0.36, TitleAlpha = 0.92;
    public const double BorderAlpha = 0.10, OffAlpha = 0.40;

    /// <summary>Which option rows the selected showcase shows: background, shadow, arrows.</summary>
    public static (bool Background, bool Shadow, bool Arrows) ShowcaseOptions(FrameSettings s) => (
        s.Showcase != FrameSettings.ShowcaseKind.None,
        s.Showcase is FrameSettings.ShowcaseKind.Iphone or FrameSettings.ShowcaseKind.Android,
        s.Showcase == FrameSettings.ShowcaseKind.Browser);

    public static double OptionsHeight(FrameSettings s)
    {
        var (bg, shadow, arrows) = ShowcaseOptions(s);
        // Each visible option row takes a control plus a row gap, so a phone showcase with
        // both of its rows adds 2 × 40 = 80.
        return ((bg ? 1 : 0) + (shadow ? 1 : 0) + (arrows ? 1 : 0)) * (ControlHeight + RowGap);
    }

    /// <summary>The showcase field's text, trimmed and capped at 120 characters.</summary>
    public static string Address(string typed) => typed.Trim().Length <= 120 ? typed.Trim() : typed.Trim()[..120];

    /// <summary>
    /// Truncates toward zero rather than rounding, so a radius of 47.9 shows as "47" and -0.5 shows
    /// as "0".
    /// </summary>
    static string Int(double v) => ((int)v).ToString(CultureInfo.InvariantCulture);

    /// <summary>Whole controls round the value they hold.</summary>
    public static double Value(FrameSlider slider, double v) => slider.Whole ? CGMath.Rounded(v) : v;

    /// <summary>
    /// Padding alone is whole, so its value is rounded on set and its label rounds too; the other
    /// labels truncate through Int.
    /// </summary>
    public static readonly IReadOnlyList<FrameSlider> Sliders =
    [
        new("padding", "Padding", 0, 200, true, s => s.Padding, (s, v) => s with { Padding = v },
            v => ((int)CGMath.Rounded(v)).ToString(CultureInfo.InvariantCulture)),
        new("radius", "Corner radius", 0, 48, false, s => s.Radius, (s, v) => s with { Radius = v }, Int),
        new("shadowOpacity", "Opacity", 0, 1, false, s => s.ShadowOpacity, (s, v) => s with { ShadowOpacity = v },
            v => ((int)CGMath.Rounded(v * 100)).ToString(CultureInfo.InvariantCulture) + "%"),
        new("shadowBlur", "Blur", 0, 100, false, s => s.ShadowBlur, (s, v) => s with { ShadowBlur = v }, Int),
        new("shadowSpread", "Spread", -20, 60, false, s => s.ShadowSpread, (s, v) => s with { ShadowSpread = v }, Int),
        new("shadowDistance", "Length", 0, 80, false, s => s.ShadowDistance, (s, v) => s with { ShadowDistance = v }, Int),
        new("shadowAngle", "Direction", 0, 360, false, s => s.ShadowAngle, (s, v) => s with { ShadowAngle = v }, v => Int(v) + "°"),
    ];
}

/// <summary>
/// Hit tests on the showcase paths: rects, rounded rects, ovals and paths with a hole.
/// </summary>
public static class ShowcasePaths
{
    /// <summary>
    /// Unknown path kinds never hit; a hole subtracts only where the outer path already contains
    /// the point.
    /// </summary>
    public static bool Contains(ShowcasePath path, CGPoint p) => path switch
    {
        ShowcasePath.Rect r => Inside(r.R, p),
        ShowcasePath.RoundedRect r => InRounded(r.R, r.Radius, p, true, true),
        ShowcasePath.RoundedTop r => InRounded(r.R, r.Radius, p, true, false),
        ShowcasePath.RoundedBottom r => InRounded(r.R, r.Radius, p, false, true),
        ShowcasePath.Oval o => InOval(o.R, p),
        ShowcasePath.WithHole h => Contains(h.Outer, p) && !Contains(h.Hole, p),
        _ => false,
    };
    /// <summary>
    /// Edges are inclusive, so a point on the boundary counts as inside.
    /// </summary>
    static bool Inside(CGRect r, CGPoint p) => p.X >= r.MinX && p.X <= r.MaxX && p.Y >= r.MinY && p.Y <= r.MaxY;
    static bool InOval(CGRect r, CGPoint p)
    {
        var a = r.Width / 2; var b = r.Height / 2;
        // A degenerate oval has no interior and never hits, which also avoids dividing by zero
        // below.
        if (a <= 0 || b <= 0) return false;
        var dx = (p.X - r.MidX) / a; var dy = (p.Y - r.MidY) / b;
        return dx * dx + dy * dy <= 1;
    }
    static bool InRounded(CGRect r, double radius, CGPoint p, bool top, bool bottom)
    {
        if (!Inside(r, p)) return false;
        // The radius is capped at half the shorter side, so a 48 radius on a 40 by 20 rect becomes
        // 10.
        var c = Math.Min(radius, Math.Min(r.Width / 2, r.Height / 2));
        // Square corners: the bounds test above already decided the hit.
        if (c <= 0) return true;
        // x is clamped into the straight span; if it did not move, the point lies beside a corner,
        // not in it.
        var x = p.X < r.MinX + c ? r.MinX + c : p.X > r.MaxX - c ? r.MaxX - c : p.X;
        double y;
        // Only the rounded ends are tested: the top end sits at MaxY and the bottom end at MinY,
        // and points outside a rounded end's corner band are inside.
        if (top && p.Y > r.MaxY - c) y = r.MaxY - c;
        else if (bottom && p.Y < r.MinY + c) y = r.MinY + c;
        else return true;
        // Within a corner square, the point must lie within c of the arc's centre.
        return x == p.X || Annotation.Hypot(p.X - x, p.Y - y) <= c;
    }
}

/// <summary>The frame's geometry: padding, corner radius, shadow, background gradient and image fill.</summary>
public static class FrameGeometry
{
    /// <summary>
    /// A blur radius maps to half its value as a Gaussian sigma, so a blur of 20 gives sigma 10.
    /// </summary>
    public const double CGBlurToSigma = 0.5;
    public static double CornerRadius(FrameSettings s, CGRect imageRect, double unit) =>
        Math.Min(s.Radius * unit, Math.Min(imageRect.Width, imageRect.Height) / 2);

    public static CGRect Document(FrameSettings s, CGRect imageRect, double unit) =>
        imageRect.InsetBy(-s.Padding * unit, -s.Padding * unit);

    /// <summary>The shadow's rect and corner radius, grown by the spread; null when the shadow is off or empty.</summary>
    public static (CGRect, double)? ShadowShape(FrameSettings s, CGRect imageRect, double unit)
    {
        // Written negated so a NaN opacity also turns the shadow off.
        if (!(s.ShadowOpacity > 0)) return null;
        var spread = s.ShadowSpread * unit;
        var rect = imageRect.InsetBy(-spread, -spread);
        // A negative spread can shrink the rect to nothing; NaN sizes are rejected too.
        if (!(rect.Width > 0) || !(rect.Height > 0)) return null;
        // The spread grows or shrinks the corner radius with the rect, never below 0.
        return (rect, Math.Max(0, CornerRadius(s, imageRect, unit) + spread));
    }

    public static CGSize ShadowOffset(FrameSettings s, double shadowUnit)
    {
        var offset = s.ShadowOffset;
        return new CGSize(offset.Width * shadowUnit, offset.Height * shadowUnit);
    }

    public static double ShadowSigma(FrameSettings s, double shadowUnit) => s.ShadowBlur * shadowUnit * CGBlurToSigma;

    public static double Sigma(double cgBlur) => cgBlur * CGBlurToSigma;

    /// <summary>The start and end points of a linear gradient at the given angle, spanning the rect.</summary>
    public static (CGPoint, CGPoint) GradientLine(CGRect rect, double angleDegrees)
    {
        var radians = angleDegrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        // Half the rect's extent along the gradient direction, so the line touches opposite
        // corners; at 0 degrees it is half the width.
        var half = (Math.Abs(rect.Width * cos) + Math.Abs(rect.Height * sin)) / 2;
        var mid = new CGPoint(rect.MidX, rect.MidY);
        return (new CGPoint(mid.X - cos * half, mid.Y - sin * half), new CGPoint(mid.X + cos * half, mid.Y + sin * half));
    }

    /// <summary>The image's rect scaled to cover the given rect, centred on it.</summary>
    public static CGRect AspectFill(CGSize image, CGRect rect)
    {
        // The larger ratio covers both sides, so one axis overflows and is cropped evenly about
        // the centre.
        var scale = Math.Max(rect.Width / image.Width, rect.Height / image.Height);
        var w = image.Width * scale;
        var h = image.Height * scale;
        return new CGRect(rect.MidX - w / 2, rect.MidY - h / 2, w, h);
    }

    /// <summary>True when any corner pixel of the rect is less than half opaque; rows are read bottom-up.</summary>
    public static bool HasTransparentCorners(Func<int, int, byte> alphaAt, int width, int height, CGRect rect)
    {
        // Under one pixel there is no corner pixel to sample; NaN sizes also return false.
        if (!(rect.Width >= 1) || !(rect.Height >= 1)) return false;
        foreach (var (cx, cy) in new[] { (rect.MinX, rect.MinY), (rect.MaxX - 1, rect.MinY), (rect.MinX, rect.MaxY - 1), (rect.MaxX - 1, rect.MaxY - 1) })
        {
            var x = (int)cx;
            // The rect's Y runs upward while rows are stored top-down, so Y is flipped; corners
            // outside the buffer are skipped.
            var y = height - (int)cy - 1;
            if (x >= 0 && x < width && y >= 0 && y < height && alphaAt(x, y) < 128) return true;
        }
        return false;
    }
}

/// <summary>
/// The frame settings round trip through the store: "frameSettings" as JSON, defaulting
/// when absent or malformed.
/// </summary>
public static class FrameSettingsSaved
{
    public static FrameSettings Frame(this Settings settings)
    {
        var node = settings.Store.Get("frameSettings");
        if (node is null) return new FrameSettings();
        try
        {
            // The store may hold the settings as a JSON string rather than an object, so a string
            // is parsed once more.
            if (node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var text))
                node = System.Text.Json.Nodes.JsonNode.Parse(text);
            return FrameSettings.FromJson(node);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return new(); }
    }

    public static void SetFrame(this Settings settings, FrameSettings frame) =>
        settings.Store.Set("frameSettings", frame.ToJson());

    /// <summary>"recordingPointer" as JSON, defaulting when absent or malformed.</summary>
    public static PointerStyle RecordingPointerOrDefault(this Settings settings)
    {
        try
        {
            var node = settings.Store.Get("recordingPointer");
            return node is null ? new PointerStyle() : PointerStyle.FromJson(node);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return new(); }
    }
}
