/*
 * Sizes the chrome a window or device mockup adds around a screenshot and fits it into an output
 * image. Top/Left/Bottom/Right are fixed amounts multiplied by a unit, while the Scale values are
 * fractions of the content size. ContentRect finds the largest content rect whose framed size fits
 * the padded output and centres it; OuterRect adds the insets back.
 */
namespace Clap.Core;

public record struct ShowcaseGeometry : IEquatable<ShowcaseGeometry>
{
    public const double WindowBar = 28;
    public const double BrowserBar = 40;
    public const double Bezel = 0.024;
    public const double Chin = 0.034;
    public const double Base = 0.032;
    public const double BaseOverhang = 0.06;
    public const double ImacBezel = 0.022;
    public const double ImacChin = 0.090;
    public const double ImacNeck = 0.110;
    public const double ImacFoot = 0.012;
    public const double IphoneBezel = 0.045;
    public const double AndroidBezel = 0.030;
    public const double IpadBezel = 0.050;
    public const double Buttons = 0.006;

    public double Top { get; set; }
    public double Left { get; set; }
    public double Bottom { get; set; }
    public double Right { get; set; }
    public double TopScale { get; set; }
    public double SideScale { get; set; }
    public double BottomScale { get; set; }
    public double AroundScale { get; set; }

    public ShowcaseGeometry(FrameSettings.ShowcaseKind showcase)
    {
        // Only the chosen kind's fields are set; the rest stay 0, and an unlisted kind adds no
        // chrome.
        switch (showcase)
        {
            case FrameSettings.ShowcaseKind.Window:
                Top = WindowBar;
                break;
            case FrameSettings.ShowcaseKind.Browser:
                Top = BrowserBar;
                break;
            case FrameSettings.ShowcaseKind.Macbook:
                TopScale = Bezel;
                SideScale = Bezel + BaseOverhang;
                BottomScale = Chin + Base;
                break;
            case FrameSettings.ShowcaseKind.Imac:
                TopScale = ImacBezel;
                SideScale = ImacBezel;
                BottomScale = ImacBezel + ImacChin + ImacNeck + ImacFoot;
                break;
            case FrameSettings.ShowcaseKind.Ipad:
                AroundScale = IpadBezel;
                break;
            case FrameSettings.ShowcaseKind.Iphone:
                AroundScale = IphoneBezel + Buttons;
                break;
            case FrameSettings.ShowcaseKind.Android:
                AroundScale = AndroidBezel + Buttons;
                break;
        }
    }

    /// <summary>
    /// For Macbook at width 1000 and unit 1, this gives a top of 24, sides of 84 and a bottom of
    /// 66.
    /// </summary>
    public readonly (double Top, double Left, double Bottom, double Right) Insets(CGSize size, double unit)
    {
        var shorter = size.Width;
        var around = AroundScale * Math.Min(size.Width, size.Height);
        return (Top * unit + shorter * TopScale + around,
                Left * unit + shorter * SideScale + around,
                Bottom * unit + shorter * BottomScale + around,
                Right * unit + shorter * SideScale + around);
    }

    public readonly CGRect ContentRect(CGSize output, CGSize source, double padding, double unit)
    {
        var available = new CGSize(Math.Max(1, output.Width - 2 * padding), Math.Max(1, output.Height - 2 * padding));
        var costs = (Left + Right) * unit;
        var costHeight = (Top + Bottom) * unit;
        var ratio = Math.Max(source.Height, 1) / Math.Max(source.Width, 1);
        // The around inset uses the smaller side, which is the width times min(1, ratio), so this
        // is both sides' around inset per unit of width.
        var around = 2 * AroundScale * Math.Min(1, ratio);
        // Each candidate is the content width at which the framed width or height exactly fills
        // the space; the smaller one makes both fit.
        var width = (available.Width - costs) / (1 + 2 * SideScale + around);
        var height = (available.Height - costHeight) / (ratio + TopScale + BottomScale + around);
        var scale = CGMath.Rounded(Math.Max(1, Math.Min(width, height)));
        var frameHeight = Math.Max(1, CGMath.Rounded(scale * ratio));
        var insets = Insets(new CGSize(scale, frameHeight), unit);
        var frame = new CGSize(scale + insets.Left + insets.Right, frameHeight + insets.Top + insets.Bottom);
        // The y value steps in by the bottom inset, so y grows upward as in OuterRect. Window,
        // unit 1, output 1000×800, padding 50, source 1600×900: width 900 beats about 1195, height
        // is about 506, and the frame lands at x 50, y about 133.
        var x = (output.Width - frame.Width) / 2 + insets.Left;
        var y = (output.Height - frame.Height) / 2 + insets.Bottom;
        return new CGRect(CGMath.Rounded(x), CGMath.Rounded(y), scale, frameHeight);
    }

    /// <summary>
    /// Reverses the placement step of ContentRect, with the bottom inset below MinY and the top
    /// inset above MaxY.
    /// </summary>
    public readonly CGRect OuterRect(CGRect content, double unit)
    {
        var insets = Insets(content.Size, unit);
        return new CGRect(content.MinX - insets.Left, content.MinY - insets.Bottom, content.Width + insets.Left + insets.Right, content.Height + insets.Top + insets.Bottom);
    }
}
