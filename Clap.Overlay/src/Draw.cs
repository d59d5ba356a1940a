/*
 * Direct2D and DirectWrite drawing helpers that draw through shared OverlayGraphics objects:
 * DirectWrite creates text layouts and formats, and the factory makes geometries. Each drawing
 * call creates its own brush, layout or effect and disposes of it before returning. Text formats
 * are the exception: they are built once per key and kept in a locked dictionary. WithShadow
 * records its content into a command list and then draws it twice, first blurred as the shadow and
 * then as itself. Bitmap converts straight-alpha rows into premultiplied pixels so BitmapFill can
 * scale, crop and clip the result.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Clap.Core;
using Clap.Media;

namespace Clap.Overlay;

// Direct2D drawing helpers: geometry, colours, text formats. Text formats are cached
// by family, size, weight and alignment.
public static class Draw
{
    public const string UiFont = "Segoe UI Variable Text";
    public const string DisplayFont = "Segoe UI Variable Display";
    public const string MonoFont = "Cascadia Mono";
    public const string IconFont = "Segoe Fluent Icons";

    /// <summary>
    /// Entries are never removed, and the same instance goes to every caller, so a caller that
    /// disposed of a format would break it for everyone.
    /// </summary>
    static readonly Dictionary<(string family, float size, FontWeight weight, TextAlignment align), IDWriteTextFormat> Formats = new();

    public static IDWriteTextFormat Format(float size, FontWeight weight = FontWeight.Regular, string family = UiFont,
        TextAlignment align = TextAlignment.Leading)
    {
        // The lock covers both the lookup and the insert, so two threads asking for the same key
        // cannot both create a format.
        lock (Formats)
        {
            if (Formats.TryGetValue((family, size, weight, align), out var existing)) return existing;
            var f = OverlayGraphics.Write.CreateTextFormat(family, null, weight, FontStyle.Normal, FontStretch.Normal, size, "en-us");
            f.TextAlignment = align;
            f.ParagraphAlignment = ParagraphAlignment.Near;
            // NoWrap keeps every layout built from these formats on one line, so Measure reports
            // the width of a single line however long the text is.
            f.WordWrapping = WordWrapping.NoWrap;
            Formats[(family, size, weight, align)] = f;
            return f;
        }
    }

    /// <summary>
    /// Byte channels are scaled to the 0..1 range: 128 becomes about 0.502, while alpha is already
    /// a float.
    /// </summary>
    public static Color4 Rgba(byte r, byte g, byte b, float a = 1) => new(r / 255f, g / 255f, b / 255f, a);
    public static Color4 White(float a = 1) => new(1, 1, 1, a);
    public static Color4 Black(float a = 1) => new(0, 0, 0, a);

    public static Rect R(CGRect r) => new((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
    /// <summary>
    /// RoundedRectangle takes a System.Drawing rectangle, while FillRectangle and DrawRectangle
    /// take a Vortice Rect, so both conversions are needed.
    /// </summary>
    public static System.Drawing.RectangleF RF(CGRect r) => new((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);

    public static CGSize Measure(string text, IDWriteTextFormat format, float maxWidth = 10000)
    {
        // The 10000 limits make the layout effectively unbounded, and counting trailing whitespace
        // lets a trailing space add to the width.
        using var layout = OverlayGraphics.Write.CreateTextLayout(text, format, maxWidth, 10000);
        var m = layout.Metrics;
        return new CGSize(m.WidthIncludingTrailingWhitespace, m.Height);
    }

    public static void Text(ID2D1DeviceContext dc, string text, IDWriteTextFormat format,
        CGPoint at, Color4 colour, float width = 10000, float opacity = 1)
    {
        // Opacity is folded into the brush alpha, so opacity 0.5 on alpha 0.8 draws at 0.4.
        using var brush = dc.CreateSolidColorBrush(new Color4(colour.R, colour.G, colour.B, colour.A * opacity));
        using var layout = OverlayGraphics.Write.CreateTextLayout(text, format, width, 10000);
        dc.DrawTextLayout(new System.Numerics.Vector2((float)at.X, (float)at.Y), layout, brush, DrawTextOptions.EnableColorFont);
    }

    // Draws a Segoe Fluent Icons glyph centred at the point.
    public static void Icon(ID2D1DeviceContext dc, char glyph, float size, CGPoint centre, Color4 colour)
    {
        var format = Format(size, FontWeight.Regular, IconFont, TextAlignment.Center);
        using var brush = dc.CreateSolidColorBrush(colour);
        using var layout = OverlayGraphics.Write.CreateTextLayout(glyph.ToString(), format, size * 2, size * 2);
        layout.ParagraphAlignment = ParagraphAlignment.Center;
        var overhang = layout.OverhangMetrics;
        // Centre by the layout's own bounds rather than assuming the glyph fills its box.
        var ix = (-overhang.Left + size * 2 + overhang.Right) / 2;
        var iy = (-overhang.Top + size * 2 + overhang.Bottom) / 2;
        dc.DrawTextLayout(new System.Numerics.Vector2((float)centre.X - ix, (float)centre.Y - iy), layout, brush);
    }

    public static void Fill(ID2D1DeviceContext dc, CGRect r, double radius, Color4 colour)
    {
        using var brush = dc.CreateSolidColorBrush(colour);
        // A radius of zero or less falls back to a plain rectangle.
        if (radius <= 0) { var rect = R(r); dc.FillRectangle(rect, brush); return; }
        dc.FillRoundedRectangle(new RoundedRectangle(RF(r), (float)radius, (float)radius), brush);
    }

    public static void Stroke(ID2D1DeviceContext dc, CGRect r, double radius, Color4 colour, float width = 1)
    {
        using var brush = dc.CreateSolidColorBrush(colour);
        if (radius <= 0) { var rect = R(r); dc.DrawRectangle(rect, brush, width); return; }
        dc.DrawRoundedRectangle(new RoundedRectangle(RF(r), (float)radius, (float)radius), brush, width);
    }

    public static void Circle(ID2D1DeviceContext dc, CGPoint c, double radius, Color4 colour)
    {
        using var brush = dc.CreateSolidColorBrush(colour);
        dc.FillEllipse(new Ellipse(new System.Numerics.Vector2((float)c.X, (float)c.Y), (float)radius, (float)radius), brush);
    }

    // Runs content with its own shadow behind everything it draws.
    public static void WithShadow(ID2D1DeviceContext dc, CGSize size, double radius, float opacity, CGPoint offset,
        Action<ID2D1DeviceContext> content)
    {
        // Draw the content once, recording it; the shadow is that recording run through a blur.
        using var commands = dc.CreateCommandList();
        // The content must draw into the recording, so the target is swapped for the callback's
        // duration and restored before anything visible is drawn.
        var previous = dc.Target;
        dc.Target = commands;
        content(dc);
        dc.Target = previous;
        // A command list has to be closed before it can be used as an effect input or drawn.
        commands.Close();

        using var shadow = new Shadow(dc);
        // The blur's standard deviation is half the radius, so a radius of 16 gives 8.
        shadow.BlurStandardDeviation = (float)(radius / 2);
        shadow.Color = new System.Numerics.Vector4(0, 0, 0, opacity);
        shadow.SetInput(0, commands, true);
        using (var shadowOutput = shadow.Output)
            dc.DrawImage(shadowOutput, new System.Numerics.Vector2((float)offset.X, (float)offset.Y));
        dc.DrawImage(commands);
        previous?.Dispose();
    }

    // An image as a D2D bitmap. Premultiplied alpha is what the compositor composites and what
    // anti-aliasing and blurs need, so the source's straight rows are multiplied out here.
    public static unsafe ID2D1Bitmap1 Bitmap(ID2D1DeviceContext dc, BgraImage image, float dpi = 96)
    {
        // The buffer is tightly packed at Width*4 bytes per row, which matches the stride passed
        // to CreateBitmap.
        var pixels = new byte[image.Width * 4 * image.Height];
        for (var y = 0; y < image.Height; y++)
        {
            var src = image.Row(y);
            var dst = pixels.AsSpan(y * image.Width * 4, image.Width * 4);
            for (var i = 0; i < src.Length; i += 4)
            {
                var a = src[i + 3];
                // Opaque pixels are copied unchanged, because multiplying by 255/255 would not
                // alter them.
                if (a == 255) { dst[i] = src[i]; dst[i + 1] = src[i + 1]; dst[i + 2] = src[i + 2]; dst[i + 3] = 255; continue; }
                // Adding 127 rounds instead of truncating: blue 200 at alpha 128 gives 25727/255,
                // which is 100.
                dst[i + 0] = (byte)((src[i + 0] * a + 127) / 255);
                dst[i + 1] = (byte)((src[i + 1] * a + 127) / 255);
                dst[i + 2] = (byte)((src[i + 2] * a + 127) / 255);
                dst[i + 3] = a;
            }
        }
        var props = new BitmapProperties1(new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), dpi, dpi, BitmapOptions.None);
        fixed (byte* p = pixels)
            return dc.CreateBitmap(new SizeI(image.Width, image.Height), (nint)p, (uint)(image.Width * 4), props);
    }

    // Draws a bitmap cover-fitted into a rect (cropped to fill, keeping the aspect ratio),
    // optionally with its corners rounded.
    public static void BitmapFill(ID2D1DeviceContext dc, ID2D1Bitmap bitmap, CGRect dest, float opacity = 1, double radius = 0)
    {
        var px = bitmap.PixelSize;
        // The larger ratio makes the scaled bitmap cover both sides. A 400x400 bitmap in a 200x100
        // rect gives scale 0.5, a crop of 400x200 starting at y 100, with equal cuts at top and
        // bottom.
        var scale = Math.Max(dest.Width / px.Width, dest.Height / px.Height);
        var crop = new Rect((float)((px.Width - dest.Width / scale) / 2), (float)((px.Height - dest.Height / scale) / 2), (float)(dest.Width / scale), (float)(dest.Height / scale));
        if (radius > 0)
        {
            // DrawBitmap can't clip, so push a rounded mask layer around it.
            using var mask = OverlayGraphics.Factory.CreateRoundedRectangleGeometry(new RoundedRectangle(RF(dest), (float)radius, (float)radius));
            // A null size lets Direct2D size the layer itself, and the mask geometry clips the
            // content to the rounded rect.
            using var layer = dc.CreateLayer((Size?)null);
            dc.PushLayer(new LayerParameters1
            {
                ContentBounds = R(dest),
                GeometricMask = mask,
                MaskAntialiasMode = AntialiasMode.PerPrimitive,
                MaskTransform = Matrix3x2.Identity,
                Opacity = 1
            }, layer);
            // The opacity parameter is applied to the bitmap itself, which is why the layer's own
            // opacity stays at 1.
            dc.DrawBitmap(bitmap, R(dest), opacity, BitmapInterpolationMode.Linear, crop);
            dc.PopLayer();
            return;
        }
        dc.DrawBitmap(bitmap, R(dest), opacity, BitmapInterpolationMode.Linear, crop);
    }
}
