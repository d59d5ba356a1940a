using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.System.Memory;

namespace Clap.Platform;

/// <summary>
/// Puts text, files and pictures on the Windows clipboard. A picture goes out as PNG (the
/// registered "PNG" format) and as CF_DIBV5 with alpha; files as CF_HDROP; text as
/// CF_UNICODETEXT. Opening retries for about half a second, since other programs often hold the
/// clipboard. Every call returns whether everything was put down.
/// </summary>
public static class ClipboardService
{
    private const uint CfUnicodeText = 13;
    private const uint CfHdrop = 15;
    private const uint CfDibV5 = 17;
    private const int BitmapV5HeaderSize = 124;

    public static bool SetText(string text, HWND owner = default) =>
        Set(owner, [(CfUnicodeText, Encoding.Unicode.GetBytes(text + "\0"))]);

    public static bool SetFiles(IReadOnlyList<string> paths) =>
        Set(default, [(CfHdrop, DropFiles(paths))]);

    /// <summary>
    /// The picture as PNG and, when its BGRA pixels are given, as a DIB; either part may be left
    /// out. A stride of 0 means rows packed at width × 4 bytes.
    /// </summary>
    public static bool SetImage(byte[]? png, byte[]? pixels, int width, int height, int stride = 0)
    {
        var formats = new List<(uint, byte[])>();
        if (png is not null) formats.Add((PInvoke.RegisterClipboardFormat("PNG"), png));
        if (pixels is not null) formats.Add((CfDibV5, DibV5(pixels, width, height, stride)));
        return formats.Count > 0 && Set(default, formats);
    }

    /// <summary>
    /// A CF_DIBV5 block: a BITMAPV5HEADER (32 bits per pixel, BI_BITFIELDS with the BGRA masks,
    /// sRGB) followed by the rows bottom-up, as DIBs store them.
    /// </summary>
    public static byte[] DibV5(byte[] pixels, int width, int height, int stride)
    {
        if (stride <= 0) stride = width * 4;
        int row = width * 4;
        var dib = new byte[BitmapV5HeaderSize + row * height];
        var h = dib.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(h[0..], BitmapV5HeaderSize);   // bV5Size
        BinaryPrimitives.WriteInt32LittleEndian(h[4..], width);                 // bV5Width
        BinaryPrimitives.WriteInt32LittleEndian(h[8..], height);                // bV5Height (bottom-up)
        BinaryPrimitives.WriteUInt16LittleEndian(h[12..], 1);                   // bV5Planes
        BinaryPrimitives.WriteUInt16LittleEndian(h[14..], 32);                  // bV5BitCount
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], 3);                   // bV5Compression = BI_BITFIELDS
        BinaryPrimitives.WriteUInt32LittleEndian(h[20..], (uint)(row * height)); // bV5SizeImage
        BinaryPrimitives.WriteUInt32LittleEndian(h[40..], 0x00FF0000);          // bV5RedMask
        BinaryPrimitives.WriteUInt32LittleEndian(h[44..], 0x0000FF00);          // bV5GreenMask
        BinaryPrimitives.WriteUInt32LittleEndian(h[48..], 0x000000FF);          // bV5BlueMask
        BinaryPrimitives.WriteUInt32LittleEndian(h[52..], 0xFF000000);          // bV5AlphaMask
        BinaryPrimitives.WriteUInt32LittleEndian(h[56..], 0x73524742);          // bV5CSType = LCS_sRGB
        BinaryPrimitives.WriteUInt32LittleEndian(h[108..], 4);                  // bV5Intent = LCS_GM_IMAGES
        for (int y = 0; y < height; y++)
            pixels.AsSpan(y * stride, row).CopyTo(h[(BitmapV5HeaderSize + (height - 1 - y) * row)..]);
        return dib;
    }

    /// <summary>
    /// A CF_HDROP block: a DROPFILES header (file list at offset 20, wide characters) and the
    /// paths, each NUL-terminated, with one more NUL at the end.
    /// </summary>
    private static byte[] DropFiles(IReadOnlyList<string> paths)
    {
        var list = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")) + "\0");
        var block = new byte[20 + list.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(block, 20);   // pFiles
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(16), 1); // fWide
        list.CopyTo(block, 20);
        return block;
    }

    private static bool Open(HWND owner)
    {
        for (int tries = 0; tries < 20; tries++)
        {
            if (PInvoke.OpenClipboard(owner)) return true;
            Thread.Sleep(25);
        }
        Log.Warn("clipboard", "couldn't open the clipboard");
        return false;
    }

    private static unsafe bool Set(HWND owner, List<(uint Format, byte[] Data)> formats)
    {
        if (!Open(owner)) return false;
        try
        {
            if (!PInvoke.EmptyClipboard()) return false;
            foreach (var (format, data) in formats)
            {
                var block = PInvoke.GlobalAlloc(GLOBAL_ALLOC_FLAGS.GMEM_MOVEABLE, (nuint)Math.Max(data.Length, 1));
                if (block.IsNull) return false;
                var p = PInvoke.GlobalLock(block);
                if (p == null) { PInvoke.GlobalFree(block); return false; }
                Marshal.Copy(data, 0, (nint)p, data.Length);
                PInvoke.GlobalUnlock(block);
                // Once SetClipboardData succeeds the block belongs to the system.
                if (PInvoke.SetClipboardData(format, (HANDLE)(nint)block).IsNull)
                {
                    PInvoke.GlobalFree(block);
                    Log.Warn("clipboard", $"format {format}: {Marshal.GetLastWin32Error()}");
                    return false;
                }
            }
            return true;
        }
        finally { PInvoke.CloseClipboard(); }
    }
}
