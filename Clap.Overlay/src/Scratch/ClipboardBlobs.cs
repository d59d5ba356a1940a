using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

using Clap.Media;
using Clap.Overlay.Cards;

namespace Clap.Overlay.Scratch;

/// <summary>A file the clipboard describes without a path, read from a
/// FILEDESCRIPTORW record. FILE_ATTRIBUTE_DIRECTORY is 0x10.</summary>
public readonly record struct VirtualFileInfo(string Name, long? Size, bool IsDirectory);

/// <summary>Parsing for the clipboard blob formats Scratch moves: DIBs,
/// file lists and virtual file groups.</summary>
public static class ClipboardBlobs
{
    // Compression codes (biCompression / bV5Compression) from wingdi.h.
    const uint BiRgb = 0;
    const uint BiBitfields = 3;
    const uint BiAlphaBitfields = 6;

    /// <summary>The classic shape: a BITMAPINFOHEADER (or any of the
    /// v4/v5 relatives) immediately followed by the bits.</summary>
    public static bool LooksLikeDib(ReadOnlySpan<byte> data)
    {
        if (data.Length < 40) return false;
        uint size = U32(data, 0);
        if (size is not (40 or 52 or 56 or 64 or 108 or 124)) return false;
        if (U16(data, 12) != 1) return false;
        uint bpp = U16(data, 14);
        if (bpp is not (1 or 4 or 8 or 16 or 24 or 32)) return false;
        // Top-down (negative height) is legal; zero in either direction
        // is the same nothing.
        return I32(data, 4) > 0 && I32(data, 8) != 0;
    }

    /// <summary>The bits of one BITMAPINFOHEADER inside <paramref name="dib"/>.</summary>
    public static BgraImage? FromDib(ReadOnlySpan<byte> dib) => FromDib(dib, -1);

    /// <summary>With <paramref name="bitsOffset"/> of zero or more, where the bits
    /// start relative to the header; -1 works it out from the header, its masks
    /// and its colour table.</summary>
    internal static BgraImage? FromDib(ReadOnlySpan<byte> dib, int bitsOffset)
    {
        if (!LooksLikeDib(dib)) return null;

        int size = (int)U32(dib, 0);
        int width = I32(dib, 4);
        int height = I32(dib, 8);
        bool topDown = height < 0;
        // Math.Abs throws on int.MinValue, so that height maps to zero and is refused below.
        int absHeight = height == int.MinValue ? 0 : Math.Abs(height);
        ushort bpp = U16(dib, 14);
        uint compression = U32(dib, 16);
        uint colorsUsed = U32(dib, 32);

        // The pixel cap keeps the width times height product inside the long arithmetic below and
        // bounds the allocation; 20000×20000 is exactly the limit. The colour count cap keeps
        // colorsUsed * 4 far below int range.
        if (absHeight == 0 || (long)width * absHeight > 400_000_000
            || colorsUsed > 4096) return null;

        // 1/4/8 bpp need a palette; those are left to the decoder.
        if (bpp is not (16 or 24 or 32)) return null;

        // The colour masks. Headers of 52 bytes and up already hold them; for a
        // plain BITMAPINFOHEADER with BI_BITFIELDS they follow it.
        int maskBytes = 0;
        uint redMask, greenMask, blueMask, alphaMask = 0;
        if (compression is BiBitfields or BiAlphaBitfields)
        {
            // RGB24 is BI_RGB; the masks describe 16/32 bpp layouts.
            if (bpp == 24) return null;

            if (size >= 52)
            {
                if (dib.Length < (size >= 56 ? 56 : 52)) return null;
                redMask = U32(dib, 40);
                greenMask = U32(dib, 44);
                blueMask = U32(dib, 48);
                alphaMask = size >= 56 ? U32(dib, 52) : 0;
            }
            else
            {
                maskBytes = compression == BiAlphaBitfields ? 16 : 12;
                if (dib.Length < 40 + maskBytes) return null;
                redMask = U32(dib, 40);
                greenMask = U32(dib, 44);
                blueMask = U32(dib, 48);
                alphaMask = compression == BiAlphaBitfields ? U32(dib, 52) : 0;
            }
        }
        else if (compression == BiRgb)
        {
            // The defaults: 5-5-5 at 16 bpp, 8-8-8 above, alpha only at 32 bpp.
            (redMask, greenMask, blueMask, alphaMask) = bpp switch
            {
                16 => (0x7C00u, 0x03E0u, 0x001Fu, 0u),
                24 => (0x00FF0000u, 0x0000FF00u, 0x000000FFu, 0u),
                _ => (0x00FF0000u, 0x0000FF00u, 0x000000FFu, 0xFF000000u),
            };
        }
        else
        {
            return null;   // an RLE or an embedded PNG/JPEG header
        }

        if (redMask == 0 && greenMask == 0 && blueMask == 0) return null;

        // Each scanline is padded out to a 4-byte boundary.
        int stride = (int)((width * (long)bpp + 31) / 32 * 4);
        long bitsLength = (long)stride * absHeight;
        // Where the bits start: after the header, the masks and the colour
        // table, unless the caller knows better.
        long position = bitsOffset >= 0 ? bitsOffset : size + maskBytes + colorsUsed * 4L;
        // Some writers put the three masks after a v4/v5 header as well; when
        // the block has exactly those 12 bytes to spare, the bits follow them.
        if (bitsOffset < 0 && size >= 108 && compression == BiBitfields
            && dib.Length - bitsLength == position + 12)
            position += 12;
        // Both ends are checked before the long values are cast to int for Slice, so the casts
        // cannot truncate.
        if (position < size || position + bitsLength > dib.Length) return null;

        var bits = dib.Slice((int)position, (int)bitsLength);
        var image = new BgraImage(width, absHeight);

        // Masks in BGRA order at 32 bpp allow a straight copy.
        bool bgra = redMask == 0x00FF0000 && greenMask == 0x0000FF00
            && blueMask == 0x000000FF && bpp == 32;
        // An alpha mask that is present but zero in every pixel means the writer never filled
        // alpha in; those pixels are treated as opaque rather than fully transparent.
        bool alphaUnset = alphaMask == 0 || AllAlphaZero(bits, width, absHeight, stride, bpp, alphaMask);

        for (int y = 0; y < absHeight; y++)
        {
            // Bottom-up unless the header says otherwise.
            var source = bits.Slice((topDown ? y : absHeight - 1 - y) * stride, stride);
            var target = image.Row(y);

            if (bpp == 24)
            {
                for (int x = 0; x < width; x++)
                {
                    target[x * 4] = source[x * 3];
                    target[x * 4 + 1] = source[x * 3 + 1];
                    target[x * 4 + 2] = source[x * 3 + 2];
                    target[x * 4 + 3] = 255;
                }
            }
            else if (bgra && (alphaMask == 0xFF000000 || alphaUnset))
            {
                source[..(width * 4)].CopyTo(target);
                // A BGRA buffer whose alpha byte was never written is opaque.
                if (alphaUnset)
                    for (int x = 3; x < target.Length; x += 4)
                        target[x] = 255;
            }
            else
            {
                for (int x = 0; x < width; x++)
                {
                    // At 16 bpp only the low two bytes are read, so a mask with bits above 0xFFFF
                    // yields zero for that channel.
                    uint pixel = bpp == 32 ? BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(x * 4, 4))
                        : BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(x * 2, 2));
                    target[x * 4] = Channel(pixel, blueMask);
                    target[x * 4 + 1] = Channel(pixel, greenMask);
                    target[x * 4 + 2] = Channel(pixel, redMask);
                    target[x * 4 + 3] = alphaUnset ? (byte)255 : Channel(pixel, alphaMask);
                }
            }
        }

        return image;
    }

    static bool AllAlphaZero(ReadOnlySpan<byte> bits, int width, int height, int stride,
        int bpp, uint alphaMask)
    {
        for (int y = 0; y < height; y++)
        {
            var row = bits.Slice(y * stride, stride);
            for (int x = 0; x < width; x++)
            {
                uint pixel = bpp == 32 ? BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(x * 4, 4))
                    : BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(x * 2, 2));
                if ((pixel & alphaMask) != 0) return false;
            }
        }

        return true;
    }

    /// <summary>One channel of a pixel, out of its mask, scaled to 0–255.</summary>
    static byte Channel(uint value, uint mask)
    {
        if (mask == 0) return 0;
        int shift = BitOperations.TrailingZeroCount(mask);
        int bits = BitOperations.PopCount(mask);
        uint field = (value & mask) >> shift;
        // Eight-bit fields are returned unscaled; other widths are stretched, so a 5 bit value of
        // 31 gives 31 * 255 / 31 = 255 and 16 gives round(131.6) = 132.
        if (bits == 8) return (byte)field;
        // A full 32 bit mask would overflow the shift, so uint.MaxValue stands in for 2^32 - 1.
        uint max = bits >= 32 ? uint.MaxValue : (1u << bits) - 1;
        return (byte)Math.Round(field * 255.0 / max);
    }

    /// <summary>A DIB header's embedded colour profile — a version 5 header
    /// with PROFILE_EMBEDDED, pointing past itself. The offsets are from the
    /// start of the header, so they clamp against the block it came in.</summary>
    public static byte[]? DibProfile(ReadOnlySpan<byte> dib)
    {
        const uint ProfileEmbedded = 0x4D424544; // 'MBED'
        if (!LooksLikeDib(dib) || U32(dib, 0) < 124 || U32(dib, 56) != ProfileEmbedded) return null;
        uint offset = U32(dib, 112), size = U32(dib, 116);
        // Past the header, and at least a profile header's 128 bytes.
        if (size < 128 || offset < 124
            || (long)offset + size > dib.Length) return null;
        return dib.Slice((int)offset, (int)size).ToArray();
    }

    /// <summary>FromDib, then the header's embedded colour profile, when it has
    /// one, applied to bring the pixels to sRGB.</summary>
    internal static BgraImage? FromDibInSrgb(ReadOnlySpan<byte> dib, int bitsOffset = -1)
    {
        var image = FromDib(dib, bitsOffset);
        if (image == null) return null;

        if (DibProfile(dib) is byte[] profile)
            PictureColour.ConvertFromProfile(Wic.Factory, image, profile);
        return image;
    }

    /// <summary>From the header's horizontal resolution, clamped — a writer can
    /// put anything there.</summary>
    public static double DibDpi(ReadOnlySpan<byte> dib) => LooksLikeDib(dib)
        ? Wic.SaneDpi(I32(dib, 24) * 0.0254) : 96;

    /// <summary>A BMP worth handing a decoder, around the DIB — the file
    /// header the format lacks, with bfOffBits where the bits are.</summary>
    public static byte[] BmpFile(ReadOnlySpan<byte> dib)
    {
        // Every field falls back to zero when the block is too short, so this never throws on
        // truncated input; the decoder is left to reject it.
        int size = dib.Length >= 4 ? (int)U32(dib, 0) : 0;
        int bpp = dib.Length >= 16 ? U16(dib, 14) : 0;
        uint compression = dib.Length >= 20 ? U32(dib, 16) : 0;
        int colorsUsed = dib.Length >= 36 ? (int)Math.Min(U32(dib, 32), 4096) : 0;

        // A plain 40 byte header with BI_BITFIELDS or BI_ALPHABITFIELDS is
        // followed by its masks; bfOffBits skips them and the colour table.
        int masks = size == 40 && compression == 3 ? 12
            : size == 40 && compression == 6 ? 16 : 0;
        // A zero colour count at 8 bpp or less means a full table, for example 1 << 8 = 256
        // entries, or 1024 bytes.
        int palette = colorsUsed != 0 ? colorsUsed
            : bpp is > 0 and <= 8 ? 1 << bpp : 0;

        var file = new byte[14 + dib.Length];
        file[0] = (byte)'B'; file[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
        // bfOffBits is clamped to the file length, so a header that claims too much still produces
        // a file whose offset points inside it.
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), Math.Min(14 + size + masks + palette * 4, file.Length));
        dib.CopyTo(file.AsSpan(14));
        return file;
    }

    /// <summary>The DIB as a PNG, at the header's resolution: our own read with
    /// any embedded profile applied, WIC's for the depths ours leaves out.</summary>
    public static byte[]? DibToPng(ReadOnlySpan<byte> dib)
    {
        if (!LooksLikeDib(dib)) return null;

        var bits = FromDibInSrgb(dib);
        if (bits == null)
        {
            // Palette depths and anything else ours refuses go through WIC
            // as a BMP file.
            using var picture = Wic.Open(BmpFile(dib));
            if (picture == null) return null;
            try
            {
                var (width, height) = picture.StoredSize;
                bits = Wic.Decode(picture.Frame, 1, width, height);
            }
            catch (Exception e) when (Wic.IsUnreadable(e))
            {
                return null;
            }
        }

        // The PNG scale is the header's dpi over 96, so a 144 dpi header gives 1.5.
        return ImageCodec.EncodePng(bits, DibDpi(dib) / 96);
    }

    // -- file lists -------------------------------------------------------------

    /// <summary>The CF_HDROP layout: a DROPFILES whose first DWORD is the offset
    /// to the list and whose fWide says unicode; the ANSI form is legal too.</summary>
    public static IReadOnlyList<string> ParseDropFiles(ReadOnlySpan<byte> data)
    {
        if (data.Length < 20) return [];

        int offset = (int)Math.Min(U32(data, 0), int.MaxValue);
        // The list must start past the 20 byte DROPFILES header and inside the block; otherwise
        // there are no names.
        if (offset < 20 || offset >= data.Length) return [];

        bool wide = U32(data, 16) != 0;
        var list = data[offset..];
        string text;
        if (wide)
        {
            // An odd trailing byte is no character.
            text = Encoding.Unicode.GetString(list[..(list.Length & ~1)]);
        }
        else
        {
            // Latin1 maps every byte to one character, so ANSI names outside that range come
            // through altered, but the NUL separators survive.
            text = Encoding.Latin1.GetString(list);
        }

        // NUL-terminated names, double-NUL ended.
        int terminator = text.IndexOf("\0\0", StringComparison.Ordinal);
        if (terminator >= 0) text = text[..terminator];

        // Without a double NUL the whole remainder is split, and RemoveEmptyEntries drops any
        // stray empty names.
        return text.Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>FILEGROUPDESCRIPTORW: a count, then that many 592 byte
    /// FILEDESCRIPTORW records. The name is a WCHAR[260] at offset 72 and the
    /// file's size a high and a low DWORD at 64 and 68 when FD_FILESIZE (0x40)
    /// declares it. No records decodes as [] rather than null.</summary>
    public static IReadOnlyList<VirtualFileInfo> ParseFileGroupDescriptor(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4) return [];

        uint count = U32(data, 0);
        var list = new List<VirtualFileInfo>();
        // The count is trusted only as far as whole 592 byte records fit, so a truncated or
        // oversized count stops at the last complete record.
        for (int i = 0; i < count && 4 + (long)(i + 1) * 592 <= data.Length; i++)
        {
            var record = data.Slice(4 + i * 592, 592);
            uint flags = U32(record, 0);
            uint attributes = U32(record, 36);
            // The high DWORD is shifted above the low, so a high word of 1 and a low word of 0
            // give 4294967296.
            long? size = (flags & 0x00000040) != 0
                ? (long)((ulong)U32(record, 64) << 32 | U32(record, 68))
                : null;

            string name = Encoding.Unicode.GetString(record.Slice(72, 260 * 2));
            int terminator = name.IndexOf('\0', StringComparison.Ordinal);
            // A name of 260 characters with no NUL keeps all 260.
            if (terminator >= 0) name = name[..terminator];

            // FD_ATTRIBUTES (0x4) says whether dwFileAttributes is filled in.
            list.Add(new VirtualFileInfo(name, size, (flags & 4) != 0 && (attributes & 0x10) != 0));
        }

        return list;
    }

    static uint U32(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(at, 4));
    static int I32(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadInt32LittleEndian(d.Slice(at, 4));
    static ushort U16(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(at, 2));
}
