using System.Globalization;
using System.Numerics;
using Clap.Core;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using static Clap.Overlay.OverlayGraphics;

namespace Clap.Overlay.Chrome;

/// <summary>
/// The pill every capture shows while it works: a spinning ring, a
/// one-line status (<c>Capturing page</c>, <c>Recording window</c>,
/// <c>Saving…</c>, <c>Saved</c>), a live percentage or clock where there is one,
/// and to the right a small cancel <c>✕</c> and a <c>Stop</c> control.
/// </summary>
public sealed partial class ScrollHudView
{
    /// <summary>The drawn height of the pill.</summary>
    public const double Height = 44.0;

    /// <summary>What the pill is showing.</summary>
    public HudState State { get; private set; } = new HudState.Starting();

    /// <summary>The selection's name — Window, Area or Page — in lower case, used while the engine has nothing of its own to say.</summary>
    public string Subject { get; set; } = "page";

    /// <summary>
    /// Stopping hides the Stop control and the number but keeps the cancel ✕, so a stop in progress
    /// can still be cancelled.
    /// </summary>
    public bool IsStopping { get; set; }
    /// <summary>
    /// Cancelling removes both controls and the number; the title then reads "Cancelling…" while
    /// the state is still running.
    /// </summary>
    public bool IsCancelling { get; set; }

    /// <summary>Where the Stop control is, window coordinates.</summary>
    public CGRect StopRect { get; private set; }
    /// <summary>Where the cancel ✕ is, window coordinates.</summary>
    public CGRect CancelRect { get; private set; }
    /// <summary>
    /// Compared for equality with StopRect and CancelRect, so it only highlights a control when it
    /// holds that control's exact rectangle from the last render.
    /// </summary>
    public CGRect? Hover { get; set; }

    static readonly Color4 Green = Draw.Rgba(48, 209, 88, 1), Orange = Draw.Rgba(255, 159, 10, 1), Red = Draw.Rgba(255, 69, 58, 1);

    static IDWriteTextFormat TitleFont => Draw.Format(13, FontWeight.SemiBold, "Segoe UI Variable Text");
    static IDWriteTextFormat NumberFont => Draw.Format(13, FontWeight.Regular, "Segoe UI Variable Text");
    static IDWriteTextFormat ButtonFont => Draw.Format(12, FontWeight.SemiBold, "Segoe UI Variable Text");
    static IDWriteTextFormat DetailFont => Draw.Format(11, FontWeight.Regular, "Segoe UI Variable Text");

    /// <summary>
    /// Sets what the pill shows. A fresh start resets the shown progress, so
    /// the animation of one capture never carries over into the next.
    /// </summary>
    public void SetState(HudState state)
    {
        State = state;
        if (state is HudState.Starting)
            _shown = 0;
    }

    // ── Words ──────────────────────────────────────────────────────────

    public string Title
    {
        get
        {
            // Cancelling is checked before stopping, so when both flags are set the title says
            // "Cancelling…".
            if (IsCancelling && Running) return "Cancelling…";
            if (IsStopping && Running) return "Stopping…";
            return State switch
            {
                HudState.Starting => Subject.Length == 0 ? "Getting ready…" : "Getting the " + Subject + " ready…",
                HudState.Capturing => Subject.Length == 0 ? "Capturing" : "Capturing " + Subject,
                HudState.Recording => Subject.Length == 0 ? "Recording" : "Recording " + Subject,
                HudState.Saving => "Saving…",
                HudState.Done => "Saved",
                HudState.Cancelled => "Capture cancelled",
                _ => "Capture stopped",
            };
        }
    }

    /// <summary>A failure's own words, second line.</summary>
    public string? Detail => State is HudState.Failed f ? f.Message : null;

    /// <summary>The number in the middle; gone while the task is being stopped or cancelled.</summary>
    public string? Percent
    {
        get
        {
            if (IsStopping || IsCancelling) return null;
            return State switch
            {
                HudState.Capturing c => $"{(int)CGMath.Rounded(c.Fraction * 100)}%",
                // A recording speaks time ("0:07 / 0:30", or "0:03" without a known total).
                HudState.Recording r => r.Total > 0 ? Clock(r.Elapsed) + " / " + Clock(r.Total) : Clock(r.Elapsed),
                _ => null,
            };
        }
    }

    /// <summary><c>m:ss</c>, culture-independent.</summary>
    public static string Clock(double s)
    {
        // Rounds to whole seconds and clamps negatives to zero, so 59.6 shows as "1:00" and -2 as
        // "0:00".
        int t = (int)CGMath.Rounded(Math.Max(0, s));
        return string.Create(CultureInfo.InvariantCulture, $"{t / 60}:{t % 60:00}");
    }

    // The percentage slot is reserved at its widest, so the pill never resizes while the
    // number changes and the Stop control never chases it.
    string PercentSlot => State is HudState.Recording ? "0:00 / 0:00" : "100%";

    /// <summary>
    /// Only capturing and recording carry a fraction; in every other state Tick leaves the shown
    /// progress where it is.
    /// </summary>
    double? Fraction => State switch
    {
        HudState.Capturing c => c.Fraction,
        HudState.Recording r => r.Fraction,
        _ => null,
    };

    public bool Running => State is HudState.Starting or HudState.Capturing or HudState.Recording or HudState.Saving;
    /// <summary>
    /// Saving is running but not interruptible, so the controls disappear while the result is
    /// written.
    /// </summary>
    public bool Interruptible => !IsCancelling && State is HudState.Starting or HudState.Capturing or HudState.Recording;

    // ── Layout ─────────────────────────────────────────────────────────

    bool ShowsStop => Interruptible && !IsStopping;

    /// <summary>
    /// The 10 000 limit measures the text as a single unwrapped line; the ceiling keeps layout on
    /// whole points.
    /// </summary>
    static double Width(string s, IDWriteTextFormat f) => Math.Ceiling(Draw.Measure(s, f, 10_000).Width);

    /// <summary>
    /// 14 points of padding on each side of the label, matching the text offset used when drawing
    /// it.
    /// </summary>
    double StopWidth => 14 + Width("Stop", ButtonFont) + 14;

    public CGSize FittingSize
    {
        get
        {
            // Height doubles as the left inset: the 44-point square holding the ring comes before
            // the title.
            double w = Height + Width(Title, TitleFont);
            if (Percent != null) w += 8 + Math.Max(Width(Percent, NumberFont), Width(PercentSlot, NumberFont));
            // A 28-point cancel circle with 8 points of right margin and room on its left; this
            // has to match CancelRect in Render or the ✕ overlaps the text.
            if (Interruptible) w += 28 + 14;                // the cancel ✕
            if (ShowsStop) w += StopWidth + 6;
            // A failure line can widen the pill, but only up to 360 points of text; longer
            // messages are trimmed with an ellipsis in Render.
            if (Detail is { } d) w = Math.Max(w, Height + Math.Min(Width(d, DetailFont), 360.0));
            // 16 points of trailing margin; a detail line grows the pill from 44 to 54 points
            // tall.
            return new CGSize(Math.Ceiling(w + 16), Detail == null ? Height : 54);
        }
    }

    double _shown, _spin;

    public void Tick()
    {
        // Eases 18% of the remaining gap each tick: from 0 toward 0.5 it shows 0.09, then about
        // 0.164, never overshooting.
        if (Fraction is { } f) _shown += (f - _shown) * 0.18;
        // 6 degrees per tick gives one full turn every 60 ticks.
        _spin = (_spin + 6) % 360;
    }

    public void Render(ID2D1DeviceContext dc, CGSize size)
    {
        var bounds = new CGRect(0, 0, size.Width, size.Height);
        // The radius is capped at 22, half of Height, so a two-line pill keeps a 22-point corner
        // rather than becoming a stadium.
        double radius = Math.Min(bounds.Height / 2, 22);
        // The half-point inset puts the 0.5-wide outline on pixel centres so it stays crisp.
        Draw.Fill(dc, bounds.InsetBy(0.5, 0.5), radius, new Color4(0.10f, 0.10f, 0.10f, 0.96f));
        Draw.Stroke(dc, bounds.InsetBy(0.5, 0.5), radius, Draw.White(0.15f), 0.5f);

        // The ring, then the words, then the number.
        double y = Detail == null ? bounds.MidY : Height / 2;
        DrawIcon(dc, new CGPoint(25, y));
        double x = Height;
        TextAt(dc, Title, TitleFont, Draw.White(1), x, y);
        x += Width(Title, TitleFont);
        if (Percent is { } p)
        {
            x += 8;
            TextAt(dc, p, NumberFont, Draw.White(0.55f), x, y);
        }
        if (Detail is { } d)
        {
            // The width keeps the second line clear of the left inset and right margin; NoWrap
            // plus character trimming keeps it to one line.
            using var second = Write.CreateTextLayout(d, DetailFont, (float)(bounds.Width - Height - 16), 16);
            second.WordWrapping = WordWrapping.NoWrap;
            using var ellipsis = Write.CreateEllipsisTrimmingSign(DetailFont);
            second.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, ellipsis);
            using var brush = dc.CreateSolidColorBrush(Draw.White(0.65f));
            dc.DrawTextLayout(new Vector2((float)Height, 30f), second, brush);
        }

        // Controls — to the right.
        StopRect = CGRect.Zero;
        CancelRect = CGRect.Zero;
        // Both rectangles are reset before this return, so a click on a control that is no longer
        // drawn hits nothing.
        if (!Interruptible) return;

        CancelRect = new CGRect(bounds.MaxX - 8 - 28, (bounds.Height - 28) / 2, 28, 28);
        Draw.Circle(dc, new CGPoint(CancelRect.MidX, CancelRect.MidY), 14, Draw.White(Hover == CancelRect ? 0.24f : 0.10f));
        using (var stroke = dc.CreateSolidColorBrush(Draw.White(0.8f)))
        using (var style = Factory.CreateStrokeStyle(new StrokeStyleProperties { StartCap = CapStyle.Round, EndCap = CapStyle.Round }))
        {
            var c = new Vector2((float)CancelRect.MidX, (float)CancelRect.MidY);
            dc.DrawLine(c + new Vector2(-4, -4), c + new Vector2(4, 4), stroke, 1.6f, style);
            dc.DrawLine(c + new Vector2(4, -4), c + new Vector2(-4, 4), stroke, 1.6f, style);
        }

        if (!ShowsStop) return;
        // Stop sits 6 points left of the cancel circle; the same 6 is added to FittingSize.
        StopRect = new CGRect(CancelRect.MinX - 6 - StopWidth, (bounds.Height - 28) / 2, StopWidth, 28);
        Draw.Fill(dc, StopRect, 14, Draw.White(Hover == StopRect ? 0.26f : 0.16f));
        TextAt(dc, "Stop", ButtonFont, Draw.White(1), StopRect.MinX + 14, StopRect.MidY);
    }

    static void TextAt(ID2D1DeviceContext dc, string s, IDWriteTextFormat f, Color4 colour, double x, double midY)
    {
        var m = Draw.Measure(s, f, 10_000);
        // Vertically centres on midY and rounds the top so text lands on whole pixels.
        Draw.Text(dc, s, f, new CGPoint(x, CGMath.Rounded(midY - m.Height / 2)), colour, 10_000);
    }

    /// <summary>An open arc around <paramref name="c"/>, clockwise from <paramref name="startDegrees"/>.</summary>
    static ID2D1PathGeometry Arc(CGPoint c, double r, double startDegrees, double sweepDegrees)
    {
        var p = Factory.CreatePathGeometry();
        using var sink = p.Open();
        // A full 360-degree sweep would end on its start point and draw nothing, so it is held
        // just short.
        sweepDegrees = Math.Min(sweepDegrees, 359.9);
        Vector2 Point(double deg) => new((float)(c.X + r * Math.Cos(deg * Math.PI / 180)), (float)(c.Y + r * Math.Sin(deg * Math.PI / 180)));
        sink.BeginFigure(Point(startDegrees), FigureBegin.Hollow);
        sink.AddArc(new ArcSegment
        {
            Point = Point(startDegrees + sweepDegrees), Size = new Size((float)r, (float)r),
            RotationAngle = 0, SweepDirection = SweepDirection.Clockwise,
            ArcSize = sweepDegrees > 180 ? ArcSize.Large : ArcSize.Small,
        });
        sink.EndFigure(FigureEnd.Open);
        sink.Close();
        return p;
    }

    /// <summary>The ring at the left: a faint track under the progress arc (red while a recording
    /// runs), a turning quarter arc while there is no fraction yet, and the outcome's badge once
    /// the capture has ended.</summary>
    void DrawIcon(ID2D1DeviceContext dc, CGPoint c)
    {
        if (State is HudState.Done or HudState.Cancelled or HudState.Failed) { DrawBadge(dc, c); return; }
        const double r = 8.5;
        using var track = dc.CreateSolidColorBrush(Draw.White(0.2f));
        using var ink = dc.CreateSolidColorBrush(State is HudState.Recording ? Red : Draw.White(0.9f));
        using var style = Factory.CreateStrokeStyle(new StrokeStyleProperties { StartCap = CapStyle.Round, EndCap = CapStyle.Round });
        dc.DrawEllipse(new Ellipse(new Vector2((float)c.X, (float)c.Y), (float)r, (float)r), track, 2);
        using var arc = Fraction is not null ? Arc(c, r, -90, 360 * Math.Clamp(_shown, 0, 1)) : Arc(c, r, _spin - 90, 90);
        dc.DrawGeometry(arc, ink, 2, style);
    }

    void DrawBadge(ID2D1DeviceContext dc, CGPoint c)
    {
        // Done is green and cancelled is grey; every other state, including failures, falls
        // through to orange with an exclamation mark.
        var colour = State is HudState.Done ? Green : State is HudState.Cancelled ? new Color4(0.45f, 0.45f, 0.45f, 1) : Orange;
        Draw.Circle(dc, c, 8.5, colour);
        using var stroke = dc.CreateSolidColorBrush(Draw.White(1));
        using var style = Factory.CreateStrokeStyle(new StrokeStyleProperties
        {
            StartCap = CapStyle.Round, EndCap = CapStyle.Round, LineJoin = LineJoin.Round,
        });
        var p = new Vector2((float)c.X, (float)c.Y);
        switch (State)
        {
            case HudState.Done:
                using (var g = Factory.CreatePathGeometry())
                {
                    using (var sink = g.Open())
                    {
                        sink.BeginFigure(p + new Vector2(-3.6f, 0.2f), FigureBegin.Hollow);
                        sink.AddLine(p + new Vector2(-1.1f, 2.8f));
                        sink.AddLine(p + new Vector2(3.8f, -2.6f));
                        sink.EndFigure(FigureEnd.Open);
                        sink.Close();
                    }
                    dc.DrawGeometry(g, stroke, 2, style);
                }
                break;
            case HudState.Cancelled:
                dc.DrawLine(p + new Vector2(-3, -3), p + new Vector2(3, 3), stroke, 2, style);
                dc.DrawLine(p + new Vector2(3, -3), p + new Vector2(-3, 3), stroke, 2, style);
                break;
            default:
                dc.DrawLine(p + new Vector2(0, -4.2f), p + new Vector2(0, 1.2f), stroke, 2, style);
                dc.FillEllipse(new Ellipse(p + new Vector2(0, 4), 1.2f, 1.2f), stroke);
                break;
        }
    }
}
