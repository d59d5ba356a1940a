using System.Buffers.Binary;
using Clap.Core;
using INT = int;
using Clap.Media;

namespace Clap.Overlay.Scratch;

/*
 * The page's picture codec: decoding goes through WIC, DIBs are read directly where they can be.
 */
public static class PictureDecoder
{
    public static BgraImage? Decode(string path, INT maxPixels)
    {
        using var p = Wic.Open(path);
        return p is null ? null : Fit(p, maxPixels);
    }

    /*
     * A clipboard blob or a dragged picture. DIBs are read in sRGB first, with WIC as the fallback;
     * everything else goes to WIC.
     */
    public static BgraImage? Decode(byte[] data, INT maxPixels)
    {
        if (ClipboardBlobs.LooksLikeDib(data))
        {
            // FromDibInSrgb is given -1 for the pixel offset; a DIB read either way is then
            // shrunk, not refitted through WIC.
            return (ClipboardBlobs.FromDibInSrgb(data, -1) ?? DecodeDibWithWic(data)) is { } img ? Shrink(img, maxPixels) : null;
        }
        using var p = Wic.Open(data);
        return p is null ? null : Fit(p, maxPixels);
    }

    private static BgraImage? Fit(Wic.Picture picture, INT maxPixels)
    {
        try
        {
            var (sw, sh) = picture.StoredSize;
            // Scale factor bounded by the longer side and never above 1; e.g. 4000×3000 with
            // maxPixels 1000 gives k = 0.25, so 1000×750. A maxPixels of 0 or less acts as 1.
            double k = Math.Min(1, Math.Max(maxPixels, 1) / (double)Math.Max(sw, sh));
            return Wic.Decode(picture.Frame, Wic.Orientation(picture), Scaled(sw, k), Scaled(sh, k));
        }
        catch (Exception e) when (Wic.IsUnreadable(e)) { return null; }
    }

    /*
     * Fits a decoded image under the page's bound; an image already inside it is returned as it is.
     */
    internal static BgraImage? Shrink(BgraImage image, INT maxPixels)
    {
        double k = Math.Min(1, Math.Max(maxPixels, 1) / (double)Math.Max(image.Width, image.Height));
        // Returns the same instance, not a copy, when no shrink is needed.
        if (k >= 1) { return image; }
        using var wrap = Wic.Factory.CreateBitmapFromMemory((uint)image.Width,
                                                            (uint)image.Height,
                                                            Vortice.WIC.PixelFormat.Format32bppBGRA,
                                                            image.Pixels,
                                                            (uint)image.Stride);
        // Orientation 1 because the pixels are already decoded upright.
        return Wic.Decode(wrap, 1, Scaled(image.Width, k), Scaled(image.Height, k));
    }

    private static BgraImage? DecodeDibWithWic(byte[] dib)
    {
        // WIC can't open a bare DIB, so it's wrapped in a BMP file header first.
        using var p = Wic.Open(ClipboardBlobs.BmpFile(dib));
        if (p is null) { return null; }
        try
        {
            var (w, h) = p.StoredSize;
            // Decoded at full size and orientation 1; Shrink applies the bound afterwards.
            return Wic.Decode(p.Frame, 1, w, h);
        }
        catch (Exception e) when (Wic.IsUnreadable(e)) { return null; }
    }

    /*
     * Decodes straight to a size that fills the given box, keeping the picture's aspect and orientation,
     * never scaling up. Null when the picture can't be decoded.
     */
    public static BgraImage? Fill(string path, INT width, INT height)
    {
        using var p = Wic.Open(path);
        if (p is null) { return null; }
        try
        {
            int o = Wic.Orientation(p);
            var (w, h) = p.StoredSize;
            // The box is compared with the upright size; a rotating orientation swaps the stored
            // sides.
            var (uw, uh) = Wic.SwapsSides(o) ? (h, w) : (w, h);
            // Takes the larger ratio so both sides cover the box, capped at 1; e.g. 4000×2000 into
            // 400×400 gives k = 0.2, so 800×400.
            double k = Math.Min(1d, Math.Max(Math.Max(width, 1) / (double)uw, Math.Max(height, 1) / (double)uh));
            int nw = Scaled(uw, k), nh = Scaled(uh, k);
            // Decode takes the stored size, so for a rotating orientation the upright sides are
            // swapped back.
            return Wic.SwapsSides(o) ? Wic.Decode(p.Frame, o, nh, nw) : Wic.Decode(p.Frame, o, nw, nh);
        }
        catch (Exception e) when (Wic.IsUnreadable(e)) { return null; }
    }

    /*
     * The pixel density a picture stores: 96 when it can't be read.
     */
    public static double DpiOf(byte[] data)
    {
        if (ClipboardBlobs.LooksLikeDib(data)) { return ClipboardBlobs.DibDpi(data); }
        using var p = Wic.Open(data);
        return p is null ? 96d : Wic.Dpi(p.Frame);
    }

    /*
     * The picture's size as shown, its orientation applied: from the header probe first, then the DIB header,
     * then WIC. Null when none of them can tell.
     */
    public static (int Width, int Height)? PixelSize(byte[] data)
    {
        if (ScratchImageHeaders.Shared.Probe(data) is { Width: > 0, Height: > 0 } info)
        {
            return Wic.SwapsSides(info.Orientation) ? (info.Height, info.Width) : (info.Width, info.Height);
        }
        if (ClipboardBlobs.LooksLikeDib(data))
        {
            // Width from the DIB header, and height as an absolute value since a negative height
            // marks a top-down DIB; no orientation applies here.
            return (BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)),
                    Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8))));
        }
        using var p = Wic.Open(data);
        if (p is null) { return null; }
        try
        {
            var (w, h) = p.StoredSize;
            return Wic.SwapsSides(Wic.Orientation(p)) ? (h, w) : (w, h);
        }
        catch (Exception e) when (Wic.IsUnreadable(e)) { return null; }
    }

    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

    /*
     * Any picture's bytes as PNG: PNG passes straight through, a DIB or BMP file is converted directly,
     * WIC decodes the rest. Null when nothing recognises the bytes.
     */
    public static byte[]? ToPng(byte[] anyPictureData)
    {
        // A PNG is returned as the same array, not copied.
        if (anyPictureData.Length >= 8 && anyPictureData.AsSpan(0, 8).SequenceEqual(PngSignature)) { return anyPictureData; }
        if (ClipboardBlobs.LooksLikeDib(anyPictureData)) { return ClipboardBlobs.DibToPng(anyPictureData); }
        // A BMP file: "BM" followed by a 14-byte file header and at least a 40-byte info header.
        if (anyPictureData is [0x42, 0x4D, ..] && anyPictureData.Length > 14 + 40) // a BITMAPFILEHEADER
        {
            var dib = anyPictureData.AsSpan(14);
            // The file's pixel offset counts from the file start; minus the 14-byte file header it
            // becomes an offset into the DIB.
            int vPix = BinaryPrimitives.ReadInt32LittleEndian(anyPictureData.AsSpan(10)) - 14;
            if (ClipboardBlobs.LooksLikeDib(dib) && vPix > 0
                && ClipboardBlobs.FromDibInSrgb(dib, vPix) is { } img)
            {
                // DPI is passed as a scale relative to 96.
                return ImageCodec.EncodePng(img, ClipboardBlobs.DibDpi(dib) / 96d);
            }
        }
        using var p = Wic.Open(anyPictureData);
        if (p is null) { return null; }
        try
        {
            var (w, h) = p.StoredSize;
            return ImageCodec.EncodePng(Wic.Decode(p.Frame, Wic.Orientation(p), w, h), Wic.Dpi(p.Frame) / 96d);
        }
        catch (Exception e) when (Wic.IsUnreadable(e)) { return null; }
    }

    /// <summary>
    /// Rounded and kept at least 1, so a tiny scale never yields a zero side.
    /// </summary>
    private static INT Scaled(INT side, double k) => Math.Max(1, (int)CGMath.Rounded(side * (double)k));
}
