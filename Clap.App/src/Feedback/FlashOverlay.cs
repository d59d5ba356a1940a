// The full-screen white overlay a flash shows on one monitor: a click-through window shown by alpha,
// hidden after each blink and closed a while later. The blink samples every frame through the shared
// FrameClock.

using Clap.Core;
using Clap.Overlay;
using Clap.Overlay.Cards;
using Clap.Platform;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Clap.App.Feedback;

public sealed class FlashOverlay : AnimatedOverlay
{
    // The blink: ease out to Peak over the first RiseFraction of Duration (60 ms), fade back to
    // nothing over the rest (440 ms), then hide.
    public const double Duration = 0.5;
    public const double Peak = 0.10;
    public const double RiseFraction = 0.12;

    // How long a hidden overlay stays alive after a blink before it closes.
    public const double KeepFor = 10.0;

    private IDisposable? _release;

    // Current alpha; Value(t) clamps outside its animation bounds.
    public double Opacity => Alpha.Value(FrameClock.Now);

    /// <summary>
    /// Size is in points, pixels divided by scale. For example, a 3840x2160 panel at scale 1.5
    /// gives 2560x1440.
    /// </summary>
    internal FlashOverlay(MonitorInfo m) : base(m.Bounds.Origin, new CGSize(m.Bounds.Width / m.Scale, m.Bounds.Height / m.Scale), m.Scale,
        OverlayStyle.ClickThrough, "Clap flash")
    {
        Alpha.Set(0);
    }

    public void Blink()
    {
        // Cancel the pending close from an earlier blink, so a reused overlay is not closed
        // mid-blink. CancelScheduled drops that blink's pending fade and hide steps.
        _release?.Dispose();
        CancelScheduled();
        Alpha.Set(0);
        ShowFront();
        Schedule(0, () =>
        {
            var t = FrameClock.Now;
            Alpha.Animate(Peak, Duration * RiseFraction, Curve.EaseOut, t, from: 0);
            // The fade starts when the rise ends, 0.5 * 0.12 = 0.06 s in, and runs the remaining
            // 0.44 s from Peak to 0.
            Schedule(Duration * RiseFraction, () =>
                Alpha.Animate(0, Duration - Duration * RiseFraction, Curve.Default, FrameClock.Now, from: Peak));
            // Alpha is zeroed before Hide so a later ShowFront does not reveal a leftover frame.
            // The overlay closes KeepFor seconds after hiding unless another Blink cancels it
            // first.
            Schedule(Duration, () => { Alpha.Set(0); Hide(); _release = UiDelay.After(KeepFor, Close); });
        });
    }

    // White at the current alpha over the whole client.
    protected override void Draw(ID2D1DeviceContext dc)
    {
        // Clamped so an overshooting curve cannot produce an invalid colour.
        var a = (float)Math.Clamp(Alpha.Value(Now), 0, 1);
        if (a <= 0) return;   // nothing to draw
        using var b = dc.CreateSolidColorBrush(new Color4(1, 1, 1, a));
        dc.FillRectangle(new Rect(0, 0, (float)SizeInPoints.Width, (float)SizeInPoints.Height), b);
    }

}
