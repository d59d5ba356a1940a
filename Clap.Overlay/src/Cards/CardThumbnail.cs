namespace Clap.Overlay.Cards;

using System;
using System.Collections.Generic;
using System.IO;
using Clap.Media;
using Vortice.Mathematics;
using Vortice.WIC;

/// <summary>
/// A capture's pixels, resampled to the card's size and aspect before a card holds them.
/// </summary>
public static class CardThumbnail
{
    /// <summary>
    /// How to fit a <paramref name="width"/>x<paramref name="height"/> px source into a <paramref name="boxWidth"/>x
    /// <paramref name="boxHeight"/> box: the factor to scale it by (never above 1) and how many of its rows to keep. A source
    /// more than twice as tall as the box's aspect is scaled to the box's width and only its top rows that fill the box are kept;
    /// any other is scaled to cover the box and keeps all its rows.
    /// </summary>
    public static (double Scale, int Height) Plan(int width, int height, int boxWidth, int boxHeight)
    {
        // Clipped when the source's height-to-width ratio is more than twice the box's, e.g. a
        // 1000x5000 source in a 300x200 box: 5.0 > 1.33.
        var clipped = (double)height / width > 2.0 * boxHeight / boxWidth;
        // Cover scale: the larger ratio, so both sides reach at least the box.
        var factor = Math.Max((double)boxWidth / width, (double)boxHeight / height);
        // Capped at 1, so a source is never enlarged.
        var scale = Math.Min(1.0, clipped ? (double)boxWidth / width : factor);
        if (!clipped) return (scale, height);
        // Rows of the drawn width that fill the box's aspect. Example: 1000x5000 into 300x200
        // gives scale 0.3, drawn 200, kept 667 rows.
        var drawn = (int)Math.Ceiling(Math.Max(1, (int)Math.Round(width * scale)) * (double)boxHeight / boxWidth);
        return (scale, Math.Min(height, (int)Math.Ceiling(drawn / scale)));
    }

    /// <summary>The card's size in pixels at a display scale: the box a thumbnail is resampled to.</summary>
    public static (int Width, int Height) CardPixels(double scale) =>
        ((int)Math.Ceiling(CardLayout.Size.Width * scale), (int)Math.Ceiling(CardLayout.Size.Height * scale));

    /// <summary>Resamples a capture already in memory to the card's box.</summary>
    public static unsafe BgraImage FromImage(BgraImage source, int boxWidth, int boxHeight)
    {
        var factory = FactoryLazy.Value;
        IWICBitmap bitmap;
        // The pixel buffer is pinned only while WIC builds its bitmap, which does not keep the
        // pointer.
        fixed (byte* pixels = source.Pixels)
            bitmap = factory.CreateBitmapFromMemory((uint)source.Width, (uint)source.Height,
                PixelFormat.Format32bppBGRA, (uint)source.Stride, (uint)source.Pixels.Length, pixels);
        using (bitmap)
            return FromBitmap(bitmap, source.Width, source.Height, boxWidth, boxHeight);
    }

    /// <summary>Decodes an image file, converted to sRGB, and resamples it to the card's box.</summary>
    public static BgraImage FromFile(string path, int boxWidth, int boxHeight)
    {
        using var decoder = FactoryLazy.Value.CreateDecoderFromFileName(path, FileAccess.Read, DecodeOptions.CacheOnDemand);
        using var frame = decoder.GetFrame(0);
        // Objects created during the colour conversion, disposed in reverse order after the image
        // is copied.
        var colour = new List<IDisposable>();
        try
        {
            var source = Media.PictureColour.Srgb(FactoryLazy.Value, frame, colour);
            using var convert = FactoryLazy.Value.CreateFormatConverter();
            convert.Initialize(source.Pixels, PixelFormat.Format32bppBGRA, BitmapDitherType.None, null, 0, BitmapPaletteType.Custom);
            var size = frame.Size;
            var image = FromBitmap(convert, size.Width, size.Height, boxWidth, boxHeight);
            // Finish runs after resampling, while the objects in colour are still alive.
            source.Finish(image);
            return image;
        }
        finally { for (var i = colour.Count - 1; i >= 0; i--) colour[i].Dispose(); }
    }

    /// <summary>
    /// Clips the source to the rows <see cref="Plan"/> keeps and scales them with the Fant filter; a source that needs no scaling
    /// is copied as it is.
    /// </summary>
    private static BgraImage FromBitmap(IWICBitmapSource source, int width, int height, int boxWidth, int boxHeight)
    {
        var plan = Plan(width, height, boxWidth, boxHeight);
        IWICBitmapSource input = source; IWICBitmapClipper? rows = null;
        // Clipped first, so only the kept rows are scaled.
        if (plan.Height < height)
        {
            rows = FactoryLazy.Value.CreateBitmapClipper();
            rows.Initialize(source, new RectI(0, 0, width, plan.Height));
            input = rows;
        }
        var drawnWidth = Math.Max(1, (int)Math.Round(width * plan.Scale));
        var drawnHeight = Math.Max(1, (int)Math.Round(plan.Height * plan.Scale));
        try
        {
            // At scale 1 with no clipping the pixels are copied as they are, skipping the scaler.
            if (drawnWidth == width && drawnHeight == plan.Height) return Copy(input, drawnWidth, drawnHeight);
            using var scaler = FactoryLazy.Value.CreateBitmapScaler();
            scaler.Initialize(input, (uint)drawnWidth, (uint)drawnHeight, BitmapInterpolationMode.Fant);
            return Copy(scaler, drawnWidth, drawnHeight);
        }
        finally { rows?.Dispose(); }
    }

    private static BgraImage Copy(IWICBitmapSource source, int w, int h)
    {
        var image = new BgraImage(w, h);
        source.CopyPixels((uint)image.Stride, image.Pixels);
        return image;
    }

    // One factory shared by every card.
    private static readonly System.Lazy<IWICImagingFactory> FactoryLazy = new(() => new IWICImagingFactory());
}
