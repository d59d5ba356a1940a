using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Media;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Memory;

namespace Clap.Overlay.Scratch;

/// <summary>What a clipboard read found: each part is optional.</summary>
public sealed record ScratchClipboardContents(string? ItemsJson, IReadOnlyList<string> Files, byte[]? Picture, string? Text, IReadOnlyList<string> Urls);

/*
 * The pad's clipboard: it publishes its own items and spans as JSON alongside the picture as PNG and
 * CF_DIBV5, and reads items, files, pictures, text and URLs back.
 * 
 * <para>Opening retries a few times: the clipboard is often held by other software.</para>
 */
public static class ScratchClipboard
{
    /*
     * The pad's own items format (JSON), registered by name.
     */
    public const string ItemsFormat = "net.quavitix.clap.scratch.items";

    /*
     * The video marks spans format (JSON), registered by name.
     */
    public const string SpansFormat = "net.quavitix.clap.video.marks.spans";

    /// Publishes the pad's own JSON items alongside the picture.
    public static bool WriteItems(string itemsJson, byte[] png, BgraImage image, string? spansJson = null)
        => Write(itemsJson, png, image, privately: false, spansJson);

    /// <summary>What's on the marks clipboard: the spans JSON, or null when there's nothing.</summary>
    public static string? ReadSpans()
    {
        // The format check comes first, so a missing format never opens the clipboard.
        if (!PInvoke.IsClipboardFormatAvailable(ScratchFormats.Spans) || !Open()) { return null; }
        try
        {
            var bytes = new OpenClipboard().Get(ScratchFormats.Spans);
            // The NUL terminator written with the JSON is trimmed off.
            return bytes is null ? null : System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        }
        finally { PInvoke.CloseClipboard(); }
    }

    /// <summary>
    /// Publishes the picture on its own, with no JSON item list to attach.
    /// </summary>
    public static bool WritePicture(byte[] png, BgraImage image) => Write(null, png, image, privately: false);

    internal static bool Write(string? itemsJson, byte[] png, BgraImage image, bool privately, string? spansJson = null)
    {
        var formats = new List<(uint fmt, byte[] data)>();
        if (privately)
        {
            // The registered formats clipboard managers follow: keep this one out of monitoring, history and the cloud clipboard.
            formats.Add((PInvoke.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"), new byte[1]));
            // Zero as a 4-byte value says "no" to history and to cloud upload.
            formats.Add((PInvoke.RegisterClipboardFormat("CanIncludeInClipboardHistory"), BitConverter.GetBytes(0)));
            formats.Add((PInvoke.RegisterClipboardFormat("CanUploadToCloudClipboard"), BitConverter.GetBytes(0)));
        }
        // Items and the spans go out as UTF-8, NUL-terminated.
        if (itemsJson is not null)
        {
            formats.Add((ScratchFormats.Items, [.. System.Text.Encoding.UTF8.GetBytes(itemsJson), 0]));
        }
        if (spansJson is not null)
        {
            formats.Add((ScratchFormats.Spans, [.. System.Text.Encoding.UTF8.GetBytes(spansJson), 0]));
        }
        // PNG always goes out; the DIB below is optional.
        formats.Add((ScratchFormats.Png, png));
        // The bitmap as CF_DIBV5 too, up to the classic size bound.
        const int classicCeiling = 5000;
        // Compared in long so width × height can't overflow int; above 25,000,000 pixels only the
        // PNG is put down.
        if ((long)image.Width * image.Height <= (long)classicCeiling * classicCeiling)
        {
            // 17 is the standard CF_DIBV5 format id.
            formats.Add((17 /*CF_DIBV5*/, Clap.Platform.ClipboardService.DibV5(image.Pixels, image.Width, image.Height, image.Stride)));
        }
        return Set(formats);
    }

    /// <summary>What the clipboard holds, read in the pad's formats.</summary>
    public static ScratchClipboardContents Read()
    {
        // If the clipboard can't be opened, an empty result comes back rather than an error.
        if (!Open()) { return new(null, [], null, null, []); }
        string? itemsJson, text;
        IReadOnlyList<string> files, urls;
        (uint, byte[])? raw;
        try
        {
            var src = new OpenClipboard();
            // The picture's bytes are only taken here; they're decoded once the clipboard is closed again.
            itemsJson = ScratchFormats.ItemsJson(src);
            files = ScratchFormats.Files(src);
            raw = ScratchFormats.RawPicture(src);
            text = ScratchFormats.Text(src);
            urls = ScratchFormats.Urls(src, text);
        }
        finally { PInvoke.CloseClipboard(); }
        // Decoded only after CloseClipboard, so the clipboard isn't held open during a slow
        // decode.
        return new(itemsJson, files, ScratchFormats.PictureFrom(raw), text, urls);
    }

    /*
     * Whether Paste has anything to take: a format check only, without reading the data.
     */
    public static bool CanPaste() => ScratchFormats.CanPaste(new OpenClipboard());

    private static bool Open()
    {
        // Up to 20 tries 25 ms apart, about half a second, blocking the calling thread.
        for (int tries = 0; tries < 20; tries++)
        {
            if (PInvoke.OpenClipboard(HWND.Null)) { return true; }
            Thread.Sleep(25);
        }
        Log.Warn("scratch", "couldn't open the clipboard");
        return false;
    }

    /// <summary>Opens and empties the clipboard and puts a set of formats down; false when any step fails.</summary>
    private static unsafe bool Set(List<(uint fmt, byte[] data)> items)
    {
        if (!Open()) { return false; }
        try
        {
            // Emptying is needed to take ownership before setting data; if it fails, nothing is
            // written.
            if (!PInvoke.EmptyClipboard()) { return false; }
            foreach (var (fmt, data) in items)
            {
                // At least one byte, since a zero-size allocation isn't usable; GMEM_MOVEABLE is
                // what the clipboard requires.
                var h = PInvoke.GlobalAlloc(GLOBAL_ALLOC_FLAGS.GMEM_MOVEABLE, (nuint)Math.Max(data.Length, 1));
                if (h.IsNull) { return false; }
                var p = PInvoke.GlobalLock(h);
                if ((nint)p == 0) { PInvoke.GlobalFree(h); return false; }
                Marshal.Copy(data, 0, (nint)p, data.Length);
                PInvoke.GlobalUnlock(h);
                // After a successful SetClipboardData the system owns the handle, so it's freed
                // only on failure. An earlier failure leaves the formats already set in place and
                // returns false.
                if (PInvoke.SetClipboardData(fmt, (HANDLE)h.Value).IsNull) { PInvoke.GlobalFree(h); return false; }
            }
            return true;
        }
        finally { PInvoke.CloseClipboard(); }
    }

    /// <summary>Reads formats off the open clipboard.</summary>
    private sealed class OpenClipboard : IFormatSource
    {
        public bool Has(uint format) => PInvoke.IsClipboardFormatAvailable(format);

        public unsafe byte[]? Get(uint format)
        {
            if (!PInvoke.IsClipboardFormatAvailable(format)) { return null; }
            var handle = PInvoke.GetClipboardData(format);
            if (handle.IsNull) { return null; }
            var g = (HGLOBAL)handle.Value;
            long size = (long)PInvoke.GlobalSize(g);
            // Empty blocks and anything over int.MaxValue are treated as absent; GlobalSize may
            // exceed the data written, which explains the NUL trimming.
            if (size is <= 0 or > int.MaxValue) { return null; }
            var p = PInvoke.GlobalLock(g);
            if ((nint)p == 0) { return null; }
            try { return new ReadOnlySpan<byte>(p, (int)size).ToArray(); }
            finally { PInvoke.GlobalUnlock(g); }
        }
    }
}
