using System.Buffers.Binary;
using System.Text;

namespace Clap.Platform.Tests;

public class ClipboardBlobTests
{
    [Fact]
    public void DibV5IsABitfieldsHeaderWithRowsBottomUp()
    {
        // Two rows of one pixel each, with 4 bytes of padding per row.
        byte[] pixels = [1, 2, 3, 4, 0, 0, 0, 0, 5, 6, 7, 8, 0, 0, 0, 0];
        var dib = ClipboardService.DibV5(pixels, 1, 2, 8);

        Assert.Equal(124 + 8, dib.Length);
        Assert.Equal(124u, BinaryPrimitives.ReadUInt32LittleEndian(dib));
        Assert.Equal(2, BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(8)));   // positive: bottom-up
        Assert.Equal(32, BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14)));
        Assert.Equal(3u, BinaryPrimitives.ReadUInt32LittleEndian(dib.AsSpan(16))); // BI_BITFIELDS
        Assert.Equal(0xFF000000u, BinaryPrimitives.ReadUInt32LittleEndian(dib.AsSpan(52)));
        Assert.Equal(new byte[] { 5, 6, 7, 8, 1, 2, 3, 4 }, dib[124..]);
    }

    [Fact]
    public void DropFilesListsWidePathsEndedByAnEmptyOne()
    {
        var block = ClipboardService.DropFiles([@"C:\a.png", @"C:\b c.png"]);

        Assert.Equal(20u, BinaryPrimitives.ReadUInt32LittleEndian(block));
        Assert.Equal(1u, BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(16)));
        Assert.Equal("C:\\a.png\0C:\\b c.png\0\0", Encoding.Unicode.GetString(block, 20, block.Length - 20));
    }
}
