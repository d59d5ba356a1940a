/*
 * Shows a notice as a dark rounded pill holding a title and an optional detail line. The text is
 * measured into a pill size, and the window adds Pad on every side for the shadow. Present moves
 * the window into the monitor corner. It fades alpha from 0 to 1 and, unless motion is reduced,
 * slides in from the right. Draw paints the shadow, fill, stroke and text inside one layer whose
 * opacity is that alpha.
 */
using System;
using Clap.Core;
using Clap.Overlay.Cards;
using Clap.Platform;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using static Clap.Overlay.Draw;
using static Clap.Overlay.OverlayGraphics;

namespace Clap.Overlay.Notices;

public sealed class NoticeWindow : AnimatedOverlay
{
    public const double ShadowRadius = 16.0;
    public const double ShadowOpacity = 0.4;
    public const double ShadowOffset = 4.0;
    /// <summary>
    /// The padding is 25 + 4 = 29 points on each side, which leaves room for the shadow blur and
    /// its downward offset.
    /// </summary>
    static double Pad => Math.Ceiling(25.0) + ShadowOffset;

    readonly double _detailField;

    public string Title { get; }
    public string? Detail { get; }
    public CGSize PillSize { get; }
    public double DetailHeight { get; }

    static OverlayStyle NoticeStyle() => OverlayStyle.NoActivate | (CardStack.ExcludeFromCapture ? OverlayStyle.ExcludeFromCapture : 0);

    static Vortice.DirectWrite.IDWriteTextFormat TitleFormat => Format(13, Vortice.DirectWrite.FontWeight.SemiBold, "Segoe UI Variable Text");

    static Vortice.DirectWrite.IDWriteTextFormat DetailFormat => Format(11, Vortice.DirectWrite.FontWeight.Normal, "Segoe UI Variable Text");

    /// <summary>
    /// The title width drives the size. With a detail, DetailField returns a field width and height
    /// that set the pill size and are reused later when the detail is wrapped. With no detail, both
    /// are 0.
    /// </summary>
    static (CGSize size, double field, double height) PillFor(string title, string? detail)
    {
        double titleW = CardGraphics.LabelSize(title, TitleFormat).Width;
        if (detail is null)
            return (NoticeLayout.Size(titleW, null, ShadowRadius), 0, 0);
        (double field, double height) = NoticeLayout.DetailField(detail, DetailFormat, 384, titleW);
        return (NoticeLayout.Size(titleW, field, height), field, height);
    }

    static CGRect Measure(string title, string? detail)
    {
        var size = PillFor(title, detail).size;
        // The window is the pill plus Pad on each side. For example, a 200×40 pill gives a 258×98
        // window.
        return new CGRect(0, 0, size.Width + 2 * Pad, size.Height + 2 * Pad);
    }

    /// <summary>A notice sized for its text at the monitor's scale; <see cref="Present"/> puts it
    /// in the corner.</summary>
    internal NoticeWindow(string title, string? detail, MonitorInfo monitor)
        : this(title, detail, monitor, PillFor(title, detail)) { }

    /// <summary>
    /// The measured tuple is passed in so the fields can be set from it. The window starts at the
    /// work-area origin until Present moves it.
    /// </summary>
    private NoticeWindow(string title, string? detail, MonitorInfo monitor, (CGSize size, double field, double height) pill)
        : base(monitor.WorkArea.Origin, Measure(title, detail).Size, monitor.Scale, NoticeStyle(), "Clap notice")
    {
        Title = title;
        Detail = detail;
        PillSize = pill.size;
        _detailField = pill.field;
        DetailHeight = pill.height;
    }

    /// <summary>
    /// This is the pill's rectangle in screen pixels. At scale 1.5, it sits 43.5 px inside the
    /// window frame.
    /// </summary>
    public CGRect PillFrame => new CGRect(Frame.X + Pad * Scale, Frame.Y + Pad * Scale, PillSize.Width * Scale, PillSize.Height * Scale);

    internal void Present(MonitorInfo m)
    {
        // The work area is converted to points so that Corner uses the same units as PillSize. Pad
        // is subtracted because the window starts Pad outside the pill.
        var ml = new CGSize(m.WorkArea.Width / m.Scale, m.WorkArea.Height / m.Scale);
        var content = CardLayout.Corner(PillSize, ml);
        var frame = CardLayout.ToScreen(new CGPoint(content.X - Pad, content.Y - Pad), m.WorkArea, m.Scale);
        frame = new CGPoint(Math.Round(frame.X), Math.Round(frame.Y));

        bool reduced = Motion.Reduced;
        // Unless motion is reduced, the window starts 24 points to the right and X animates back
        // to the target. Alpha starts at 0 so the first paint is invisible.
        X.Set(reduced ? frame.X : frame.X + 24 * m.Scale);
        Y.Set(frame.Y);
        Alpha.Set(0);

        ShowFront();
        double now = FrameClock.Now;
        double seconds = reduced ? 0.15 : 0.28;
        Alpha.Animate(1, seconds, Curve.EaseOut, now);
        X.Animate(frame.X, seconds, Curve.EaseOut, now);
        Animate();
    }

    protected override void Draw(ID2D1DeviceContext dc)
    {
        // Painting is skipped while the window is effectively transparent.
        float a = (float)Math.Clamp(Alpha.Value(Now), 0, 1);
        if (a <= 0.001) return;

        var c = Pad;
        var r = Pad;
        // The pill sits at (Pad, Pad) in window points, which matches PillFrame.
        var b = new CGRect(c, r, PillSize.Width, PillSize.Height);
        double corner = NoticeLayout.CornerRadius(PillSize.Height);
        var layer = dc.CreateLayer(default(Vortice.Mathematics.Size?));

        try
        {
            // The layer applies alpha once to the whole group, so the shadow, fill and stroke fade
            // together.
            dc.PushLayer(new LayerParameters1 { ContentBounds = new Rect(0f, 0f, (float)SizeInPoints.Width, (float)SizeInPoints.Height), MaskAntialiasMode = AntialiasMode.PerPrimitive, MaskTransform = System.Numerics.Matrix3x2.Identity, Opacity = a }, layer);

            CardGraphics.DrawShadow(dc, b, corner, ShadowRadius, ShadowOpacity, new CGPoint(0, ShadowOffset), Scale);
            Fill(dc, b, corner, new Color4(0.1f, 0.1f, 0.1f, 0.96f));
            // The 0.5-wide stroke is inset by half its width and the corner shrinks to match,
            // which keeps the hairline inside the pill edge.
            Stroke(dc, b.InsetBy(0.25, 0.25), corner - 0.25, White(0.15f), 0.5f);

            (CGRect titleBox, CGRect detailBox) = NoticeLayout.TextFrames(PillSize, Detail is not null, DetailHeight);
            DrawField(dc, Title, TitleFormat, titleBox.OffsetBy(Pad, Pad), White(1f), false);
            // A detail taller than 16 points is drawn wrapped. A shorter one is drawn as a single
            // truncated line.
            if (Detail is { } detail && DetailHeight > ShadowRadius)
                DrawWrapped(dc, detail, detailBox.OffsetBy(Pad, Pad), White(0.65f));
            else if (Detail is { } detailLine)
                DrawField(dc, detailLine, DetailFormat, detailBox.OffsetBy(Pad, Pad), White(0.65f), true);

            dc.PopLayer();
        }
        finally { layer?.Dispose(); }
    }

    private void DrawWrapped(ID2D1DeviceContext dc, string text, CGRect box, Vortice.Mathematics.Color4 colour)
    {
        // The text wraps at the same field width used to measure it, and it is clipped to its box.
        var layout = NoticeLayout.Wrapped(text, DetailFormat, _detailField);
        try
        {
            dc.PushAxisAlignedClip(R(box), Vortice.Direct2D1.AntialiasMode.Aliased);
            CardGraphics.DrawLayout(dc, layout, new CGPoint(box.X + 2, box.Y), colour);
            dc.PopAxisAlignedClip();
        }
        finally { layout?.Dispose(); }
    }

    private static void DrawField(ID2D1DeviceContext dc, string text, Vortice.DirectWrite.IDWriteTextFormat format, CGRect box, Vortice.Mathematics.Color4 colour, bool truncate)
    {
        var field = box.InsetBy(2, 0);
        // A truncated line is limited to the field width. Otherwise the layout is effectively
        // unbounded, and the clip trims any overflow.
        var layout = truncate
            ? CardGraphics.Line(text, format, field.Width)
            : Write.CreateTextLayout(text, format, 10000, 10000);
        try
        {
            float h = (float)layout.Metrics.Height;
            dc.PushAxisAlignedClip(R(box), Vortice.Direct2D1.AntialiasMode.Aliased);
            // The text is centred vertically. For example, in a 20-point box, a 16-point line
            // starts 2 points down.
            CardGraphics.DrawLayout(dc, layout, new CGPoint(field.X, box.Y + ((double)box.Height - h) / 2), colour);
            dc.PopAxisAlignedClip();
        }
        finally { layout?.Dispose(); }
    }
}
