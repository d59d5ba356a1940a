using System;

namespace Clap.Core;

/// <summary>
/// The small pointer picture a recording carries in its own corner, with a
/// label of black and white cells that records the area under the pointer so
/// it can be read back from a captured frame.
/// </summary>
public static class PointerPatch
{
    /// <summary>The largest pointer area the patch can hold.</summary>
    public const int Side = 256;

    /// <summary>Height in pixels of the strip the label is written to.</summary>
    public const int LabelRows = 16;

    /// <summary>Size of the patch: the pointer area plus the label rows.</summary>
    public const int Width = 256, Height = 272;

    const int Cell = 8;
    /// <summary>
    /// 256 / 8 gives 32 cells per row, and 2 rows give 64 cells, one for each bit of the ulong.
    /// </summary>
    const int Columns = Width / Cell;
    const ulong Mark = 10;
    /// <summary>
    /// 4 + 14 + 14 + 9 + 9 + 8 = 58 bits, which fits in 64.
    /// </summary>
    const int MarkBits = 4, PositionBits = 14, SizeBits = 9, CheckBits = 8;

    /// <summary>Whether an area fits inside the patch.</summary>
    public static bool Fits(CGRect area) => area.Width <= Side && area.Height <= Side;

    /// <summary>Writes the area under the pointer, or none, into the corner of the patch.</summary>
    public static void WriteLabel(CGRect? area, Span<byte> pixels, int bytesPerRow)
    {
        ulong bits = Encoded(area);
        for (int row = 0; row < LabelRows / Cell; row++)
            for (int column = 0; column < Columns; column++)
            {
                // Bit n goes to cell n, filled row by row.
                byte color = (bits >> (row * Columns + column) & 1) == 1 ? (byte)255 : (byte)0;
                for (int y = 0; y < Cell; y++)
                {
                    var line = pixels.Slice((row * Cell + y) * bytesPerRow + column * Cell * 4);
                    // Every fourth byte is written as 255, which keeps the alpha channel opaque.
                    for (int x = 0; x < Columns; x++) line[x] = x % 4 == 3 ? (byte)255 : color;
                }
            }
    }

    /// <summary>Reads the area back out of a captured frame, or none if nothing valid was written.</summary>
    public static CGRect? ReadLabel(ReadOnlySpan<byte> pixels, int bytesPerRow)
    {
        // The green channel of the centre pixel of each cell is read.
        ulong bits = 0;
        for (int row = 0; row < LabelRows / Cell; row++)
            for (int column = 0; column < Columns; column++)
            {
                // The centre of each cell is sampled, so blur at cell edges does not flip a bit.
                int at = ((row * Cell + Cell / 2) * bytesPerRow) + ((column * Cell) + Cell / 2) * 4;
                if (pixels[at + 1] > 127) bits |= 1UL << (row * Columns + column);
            }
        return Decoded(bits);
    }

    internal static ulong Encoded(CGRect? area)
    {
        ulong bits = Mark;
        int at = MarkBits;
        // Each value is masked to its field width, so a value too wide wraps rather than spilling
        // into the next field.
        void Put(int v, int count) { bits |= ((ulong)v & ((1UL << count) - 1)) << at; at += count; }
        // With no area, an all-zero rectangle is written, and decoding rejects it because its size
        // is zero.
        var a = area ?? CGRect.Zero;
        Put((int)a.MinX, PositionBits);
        Put((int)a.MinY, PositionBits);
        Put((int)a.Width, SizeBits);
        Put((int)a.Height, SizeBits);
        Put(Check(bits), CheckBits);
        return bits;
    }

    internal static CGRect? Decoded(ulong bits)
    {
        if ((bits & 0b1111) != Mark) return null;
        int at = MarkBits;
        int Take(int count) { int v = (int)(bits >> at & ((1UL << count) - 1)); at += count; return v; }
        int x = Take(PositionBits), y = Take(PositionBits), width = Take(SizeBits), height = Take(SizeBits);
        // The checksum covers the mark and all four fields, exactly as they were when Encoded
        // computed it.
        ulong body = bits & ((1UL << at) - 1);
        if (Take(CheckBits) != Check(body) || width <= 0 || height <= 0 || width > Side || height > Side) return null;
        return new CGRect(x, y, width, height);
    }

    /// <summary>An eight bit checksum, so a damaged label does not decode to a wrong rectangle.</summary>
    static int Check(ulong bits)
    {
        ulong hash = 0x5A;
        // Zero bytes above the highest set byte do not change the hash.
        for (ulong rest = bits; rest != 0; rest >>= 8) hash = (hash * 31 + (rest & 0xFF)) & 0xFF;
        return (int)hash;
    }
}
