/*
 * Gives the scratch pad a WIC-based picture codec. Probe tries the cheap header check first and
 * opens WIC only when that fails, reading size, extension and orientation from metadata without
 * decoding pixels. UprightPng reopens the bytes, decodes with the orientation applied, and encodes
 * a PNG. Both return null for unreadable input and dispose the picture when they finish.
 */
using System;
using System.ComponentModel;
using Clap.Core;
using Clap.Media;
using Clap.Platform;
using Vortice.WIC;

namespace Clap.Overlay.Scratch;

/// <summary>The scratch pad's picture codec for the editor: probes what the
/// header check doesn't know with WIC, and turns a picture upright as PNG.</summary>
public sealed class WicScratchImageCodec : IScratchImageCodec
{
    public static readonly WicScratchImageCodec Shared = new();

    public ScratchImageInfo? Probe(ReadOnlySpan<byte> data)
    {
        if (ScratchImageHeaders.Shared.Probe(data) is { } header) return header;
        if (data.Length < 8) return null;
        using Wic.Picture? picture = Wic.Open(data.ToArray());
        if (picture == null) return null;
        try
        {
            (int width, int height) = picture.StoredSize;
            if (width <= 0 || height <= 0) return null;
            // Extension gets the raw bytes so that HEIF can be told apart from AVIF by the ftyp
            // brand at bytes 8–11.
            return new ScratchImageInfo(Wic.Extension(picture.Container, data), width, height, Wic.Orientation(picture));
        }
        catch (Exception ex) when (Wic.IsUnreadable(ex)) { return null; }
    }

    public (byte[] Data, int Width, int Height)? UprightPng(byte[] data, ScratchImageInfo info)
    {
        using Wic.Picture? picture = Wic.Open(data);
        if (picture == null) return null;
        try
        {
            // An orientation of 1–8 in info is trusted as given; any other value, such as 0, is
            // read again from the picture's metadata.
            int direction = info.Orientation is >= 1 and <= 8 ? info.Orientation : Wic.Orientation(picture);
            (int storedWidth, int storedHeight) = picture.StoredSize;
            BgraImage image = Wic.Decode(picture.Frame, direction, storedWidth, storedHeight);
            // The picture's own DPI becomes the PNG's scale.
            byte[] png = ImageCodec.EncodePng(image, Wic.Dpi(picture.Frame) / 96, null, null, true);
            return (png, image.Width, image.Height);
        }
        catch (Exception ex) when (Wic.IsUnreadable(ex))
        {
            Log.Warn("scratch", $"couldn't turn a picture upright: {ex.Message}");
            return null;
        }
    }
}
