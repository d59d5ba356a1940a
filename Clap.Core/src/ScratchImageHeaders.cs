/*
 * Reads an image's width and height, plus an orientation value for JPEG and TIFF, straight from
 * its header bytes without decoding pixels. Probe tries one format parser after another. Each
 * parser checks its signature bytes and then either returns null or reads the sizes at fixed
 * offsets. The JPEG parser walks marker segments and takes orientation from an Exif block, using
 * the same IFD reader as the TIFF parser. Slices that run past the data throw
 * ArgumentOutOfRangeException, and Probe turns that into null.
 */
using System.Buffers.Binary;

namespace Clap.Core;

/// <summary>
/// Platform image probe: bounded header parsing per format family (never a
/// full decode) and JPEG EXIF orientation. `UprightPng` has no rasterizer
/// here and always returns null.
/// </summary>
public sealed class ScratchImageHeaders : IScratchImageCodec {
    public static readonly ScratchImageHeaders Shared = new();

    public ScratchImageHeaders() { }

    public (byte[] Data, int Width, int Height)? UprightPng(byte[] data, ScratchImageInfo info)
        => null;

    /// <summary>
    /// Read dimensions without decoding pixels.
    /// </summary>
    public ScratchImageInfo? Probe(ReadOnlySpan<byte> d) {
        // the helpers throw on a truncated in-header slice; treat that as no match.
        try {
            // The first parser that returns non-null wins. TIFF is tried last because it has the
            // loosest signature check.
            return Png(d) ?? Jpeg(d) ?? Gif(d) ?? Bmp(d) ?? WebP(d) ?? Tiff(d);
        } catch (ArgumentOutOfRangeException) { return null; }
    }

    private static ScratchImageInfo? Png(ReadOnlySpan<byte> d) {
        ReadOnlySpan<byte> sig = [137, 80, 78, 71, 13, 10, 26, 10];
        // 24 bytes covers the 8-byte signature, the chunk length, the chunk type and the
        // big-endian width and height of IHDR.
        if (d.Length < 24 || !d[..8].SequenceEqual(sig) || !d[12..16].SequenceEqual("IHDR"u8)) return null;
        return new("png", (int)BinaryPrimitives.ReadUInt32BigEndian(d[16..20]), (int)BinaryPrimitives.ReadUInt32BigEndian(d[20..24]));
    }

    private static ScratchImageInfo? Gif(ReadOnlySpan<byte> d) {
        // The logical screen width and height follow the 6-byte signature as little-endian 16-bit
        // values.
        if (d.Length < 10 || (!d[..6].SequenceEqual("GIF87a"u8) && !d[..6].SequenceEqual("GIF89a"u8))) return null;
        return new("gif", BinaryPrimitives.ReadUInt16LittleEndian(d[6..8]), BinaryPrimitives.ReadUInt16LittleEndian(d[8..10]));
    }

    private static ScratchImageInfo? Bmp(ReadOnlySpan<byte> d) {
        if (d.Length < 26 || d[0] != 'B' || d[1] != 'M') return null;
        // A negative BMP height marks rows stored top-down, so the absolute value is taken as the
        // size.
        int w = BinaryPrimitives.ReadInt32LittleEndian(d[18..22]), h = BinaryPrimitives.ReadInt32LittleEndian(d[22..26]);
        return new("bmp", Math.Abs(w), Math.Abs(h));
    }

    private static ScratchImageInfo? WebP(ReadOnlySpan<byte> d) {
        if (d.Length < 30 || !d[..4].SequenceEqual("RIFF"u8) || !d[8..12].SequenceEqual("WEBP"u8)) return null;
        var chunk = d[12..16];
        // The top two bits hold a scale factor, so they are masked off. For example, raw 0x4280
        // gives 0x0280, which is 640.
        if (chunk.SequenceEqual("VP8 "u8))        // 14-bit dims + 2-bit scale
            return new("webp",
                BinaryPrimitives.ReadUInt16LittleEndian(d[26..28]) & 0x3FFF,
                BinaryPrimitives.ReadUInt16LittleEndian(d[28..30]) & 0x3FFF);
        if (chunk.SequenceEqual("VP8L"u8)) {              // 14-bit dims minus one
            // Byte 20 is the lossless signature byte, so the packed sizes start at 21. A width of
            // 640 is stored as 639 in the low 14 bits.
            uint bits = BinaryPrimitives.ReadUInt32LittleEndian(d[21..25]);
            return new("webp", (int)(bits & 0x3FFF) + 1, (int)((bits >> 14) & 0x3FFF) + 1);
        }
        if (chunk.SequenceEqual("VP8X"u8)) {              // 24-bit minus one
            // The canvas width minus one and height minus one are stored as 24-bit little-endian
            // values.
            int w = d[24] | (d[25] << 8) | (d[26] << 16), h = d[27] | (d[28] << 8) | (d[29] << 16);
            return new("webp", w + 1, h + 1);
        }
        return null;
    }

    /// <summary>
    /// SOF scan for dimensions + an APP1/Exif TIFF segment for orientation.
    /// File order, the last APP1 before the SOF wins.
    /// </summary>
    private static ScratchImageInfo? Jpeg(ReadOnlySpan<byte> d) {
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return null;
        // Orientation starts at 1, and the walk starts just past the two-byte start-of-image
        // marker.
        int orientation = 1, i = 2;
        while (i + 4 <= d.Length) {
            if (d[i] != 0xFF) return null;
            byte marker = d[i + 1];
            if (marker == 0xFF) { i += 1; continue; }                    // pad byte
            // RSTn, TEM and a repeated SOI have no length field, so only the two marker bytes are
            // skipped.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01 or 0xD8) { i += 2; continue; }
            if (marker is 0xD9 or 0xDA) return null;                     // EOI / scan: no size found
            // The length counts its own two bytes, so the body is length minus 2. A length below 2
            // makes Slice throw.
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(d[(i + 2)..(i + 4)]);
            var body = d.Slice(i + 4, length - 2);
            // Only Exif blocks met before the frame header count, and each later one replaces the
            // earlier value.
            if (marker == 0xE1 && body.Length > 6 && body[..6].SequenceEqual("Exif\0\0"u8))
                orientation = TiffOrientation(body[6..]) ?? orientation;
            // SOF0 to SOF15 carry frame sizes, but C4, C8 and CC are not frame headers. The body
            // holds precision, then height, then width.
            if (marker is >= 0xC0 and <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC) {
                ushort h = BinaryPrimitives.ReadUInt16BigEndian(body[1..3]);
                ushort w = BinaryPrimitives.ReadUInt16BigEndian(body[3..5]);
                return new("jpeg", w, h, orientation);
            }
            i += 2 + length;
        }
        return null;
    }

    /// <summary>
    /// TIFF: width, height and orientation from the first IFD.
    /// </summary>
    private static ScratchImageInfo? Tiff(ReadOnlySpan<byte> d) {
        if (d.Length < 8) return null;
        // Byte-order mark followed by the number 42 in that byte order.
        bool little = d[0] == 'I' && d[1] == 'I' && d[2] == 0x2A && d[3] == 0x00;
        bool big = d[0] == 'M' && d[1] == 'M' && d[2] == 0x00 && d[3] == 0x2A;
        if (!little && !big) return null;
        int? w = null, h = null, orientation = 1;
        foreach (var (tag, value) in IfdEntries(d, little)) switch (tag) {
            case 0x100: w = value; break;
            case 0x101: h = value; break;
            case 0x112: orientation = value; break;
        }
        // Both width and height tags are required. Without either one the result is null.
        return w is int ww && h is int hh ? new("tiff", ww, hh, orientation ?? 1) : null;
    }

    /// <summary>Orientation from a TIFF blob (a JPEG APP1/Exif payload).</summary>
    private static int? TiffOrientation(ReadOnlySpan<byte> tiff) {
        if (tiff.Length < 8) return null;
        // Any first byte other than 'I' is read as big-endian. No magic number is checked here.
        bool little = tiff[0] == 0x49;                                   // 'I' vs 'M'
        foreach (var (tag, value) in IfdEntries(tiff, little))
            if (tag == 0x112) return value;
        return null;
    }

    private static List<(int Tag, int Value)> IfdEntries(ReadOnlySpan<byte> t, bool little) {
        int U16(ReadOnlySpan<byte> s) => little ? BinaryPrimitives.ReadUInt16LittleEndian(s) : BinaryPrimitives.ReadUInt16BigEndian(s);
        int U32(ReadOnlySpan<byte> s) => little ? (int)BinaryPrimitives.ReadUInt32LittleEndian(s) : (int)BinaryPrimitives.ReadUInt32BigEndian(s);
        var entries = new List<(int, int)>();
        // The first IFD offset sits at bytes 4 to 7. An offset below 8 would point inside the
        // header.
        int ifd = U32(t[4..8]);
        if (ifd < 8 || ifd + 2 > t.Length) return entries;
        // An entry count comes first, followed by 12-byte entries holding tag, type, count and
        // value.
        for (int n = U16(t.Slice(ifd, 2)), k = 0; k < n; k++) {
            int o = ifd + 2 + k * 12;
            // A truncated table stops the loop and returns the entries read so far.
            if (o + 12 > t.Length) break;
            int tag = U16(t.Slice(o, 2)), type = U16(t.Slice(o + 2, 2));
            // Only SHORT (3) and LONG (4) values stored inline are kept. A LONG above int.MaxValue
            // casts to a negative number and is dropped.
            int value = type switch { 3 => U16(t.Slice(o + 8, 2)), 4 => U32(t.Slice(o + 8, 4)), _ => -1 };
            if (value >= 0) entries.Add((tag, value));
        }
        return entries;
    }
}
