using Clap.Core;
using Clap.Media;
using Clap.Overlay.Drawer;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Clap.Overlay.Cards;

/// <summary>
/// What the cards, the drawer's tiles, the notices and the HUDs draw alike: pictures at the
/// display's scale, one-line labels, the round buttons' icons and soft shadows.
/// </summary>
public static class CardGraphics
{
    /// <summary>The icons of the round buttons, drawn from the system's icon font.</summary>
    public enum Icon
    {
        Folder,
        Close,
        Trash,
        Check,
        Upload,
        Share,
    }

    /// <summary>Segoe Fluent Icons code points.</summary>
    private static char Glyph(Icon icon) => icon switch
    {
        Icon.Folder => '\uE8B7',
        Icon.Close => '\uE711',
        Icon.Trash => '\uE74D',
        Icon.Check => '\uE73E',
        Icon.Upload => '\uE898',
        _ => '\uE72D',
    };

    /// <summary>Glyph size for the 24-point buttons.</summary>
    private const float IconSize = 12;

    /// <summary>
    /// An image as a bitmap whose size is in points at <paramref name="scale"/>: one image pixel
    /// is one display pixel.
    /// </summary>
    public static ID2D1Bitmap1 Bitmap(ID2D1DeviceContext dc, BgraImage image, double scale) =>
        Draw.Bitmap(dc, image, (float)(96 * scale));

    /// <summary>The size one unwrapped line of text takes.</summary>
    public static CGSize LabelSize(string text, IDWriteTextFormat format) => Draw.Measure(text, format);

    /// <summary>One line of text in <paramref name="width"/> points, cut with an ellipsis where it
    /// doesn't fit. The caller disposes it.</summary>
    public static IDWriteTextLayout Line(string text, IDWriteTextFormat format, double width)
    {
        var layout = OverlayGraphics.Write.CreateTextLayout(text, format, (float)Math.Max(1, width), 10000);
        layout.WordWrapping = WordWrapping.NoWrap;
        using var ellipsis = OverlayGraphics.Write.CreateEllipsisTrimmingSign(format);
        layout.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, ellipsis);
        return layout;
    }

    public static void DrawLayout(ID2D1DeviceContext dc, IDWriteTextLayout layout, CGPoint at, Color4 colour)
    {
        using var brush = dc.CreateSolidColorBrush(colour);
        dc.DrawTextLayout(new System.Numerics.Vector2((float)at.X, (float)at.Y), layout, brush, DrawTextOptions.EnableColorFont);
    }

    public static void DrawIcon(ID2D1DeviceContext dc, Icon icon, CGPoint centre, Color4 colour) =>
        Draw.Icon(dc, Glyph(icon), IconSize, centre, colour);

    /// <summary>A soft shadow under a rounded rect. The shadow is built from the rect in points,
    /// so the display scale only changes how finely it is drawn.</summary>
    public static void DrawShadow(ID2D1DeviceContext dc, CGRect rect, double radius, double blur, double opacity, CGPoint offset, double scale) =>
        Shapes.Shadow(dc, rect, radius, blur, opacity, offset);
}
