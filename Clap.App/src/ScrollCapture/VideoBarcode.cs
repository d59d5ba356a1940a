namespace Clap.App.ScrollCapture;

/// <summary>
/// The observation channel of the deterministic target content: each row-band carries the low 12 bits of
/// its own index as a monochrome barcode of 6 px cells: the 12 value cells, then an even parity cell, then a
/// final cell that is always set.
/// </summary>
internal static class VideoBarcode
{
    /// <summary>Document px per cell.</summary>
    public const double CellWidth = 6;

    /// <summary>Low 12 bits of <paramref name="index"/> + even parity + a set end cell (`true` = lighter) as the 14 cells.</summary>
    public static bool[] CellsFor(int index)
    {
        // Cell k holds bit k of the index, least significant first; negative indices contribute
        // their two's-complement low bits.
        var bits = Enumerable.Range(0, 12).Select(b => (index >> b & 1) == 1).ToList();
        // The parity cell is set when the 12 value cells hold an odd count, so the 13 cells
        // together always have an even count of set cells.
        bits.Add(bits.Count(x => x) % 2 == 1);
        bits.Add(true); // end cell is always '1'
        return bits.ToArray();
    }
}
