/*
 * Computes the reflected, table-driven CRC-32 that PNG uses for its chunk checks.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;

namespace Clap.Core.Imaging;

/// <summary>CRC-32 as the PNG spec uses it for its chunk check.</summary>
internal static class Crc32
{
    private static readonly uint[] Table = Make();

    private static uint[] Make()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // Each entry is byte n run through eight steps of the reflected polynomial, which is
            // xored in whenever the low bit is set.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    /// <summary>
    /// No inversion here, so chained calls over pieces give the same value as one call over the
    /// whole.
    /// </summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        uint c = crc;
        foreach (var b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
        return c;
    }

    public static uint Compute(ReadOnlySpan<byte> data) => Update(0xFFFFFFFFu, data) ^ 0xFFFFFFFFu;
}
