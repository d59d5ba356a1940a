using System;
using Clap.Core;

namespace Clap.Overlay.Recording;

/// Where the recording HUD's parts sit in window coordinates: the recording dot,
/// the timestamp, then pause and stop. A pure function of the sample width (the
/// widest timestamp) and the text height.
public sealed record HudLayout(double Width, CGRect Dot, CGRect Time, CGRect Pause, CGRect Stop)
{
    public const double Height = 44d;
    public const double Control = 28d;
    public const double Margin = 24d;
    public const double DotSide = 8d;
    public const double DotGap = 7d;
    public const double ButtonGap = 6d;

    /// The empty stretch either side of the button group, in points.
    public static double Pad => 32d / 4d;

    public static HudLayout For(double sampleWidth, double textHeight)
    {
        const double control = Control;
        var pad = Pad;
        const double font = 8d;
        const double dot = 7;

        // Rounded up, with 4 points of slack so the timestamp's width doesn't change from one
        // digit to the next.
        var time = Math.Ceiling(sampleWidth) + 4;
        // For a sample width of 50: 8+14−4+8+7+54+8+28+6+28+8 = 165 points.
        var width = pad + control / 2d - font / 2d + font + dot + time + pad
                    + control + 3 * 2 + control + pad;
        // The 8-point dot is centred on where a control's centre would sit, and vertically in the
        // strip.
        var record = new CGRect(pad + control / 2d - font / 2d, (Height - font) / 2d, font, font);
        var height = Math.Ceiling(textHeight);
        // The time is centred vertically and rounded so the text sits on whole coordinates.
        var time2 = new CGRect(record.MaxX + dot, CGMath.Rounded((Height - height) / 2), time, height);
        var stop = new CGRect(width - pad - control, pad, control, control);
        // Pause sits 6 points to the left of stop.
        var pause = new CGRect(stop.MinX - 3 * 2 - control, pad, control, control);
        return new HudLayout(width, record, time2, pause, stop);
    }
}
