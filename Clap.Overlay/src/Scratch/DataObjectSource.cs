using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Clap.Media;
using Clap.Media.Decoding;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Memory;
using GlobalAlloc = Windows.Win32.System.Memory.GLOBAL_ALLOC_FLAGS;
using NativeFormatEtc = System.Runtime.InteropServices.ComTypes.FORMATETC;
using NativeStgMedium = System.Runtime.InteropServices.ComTypes.STGMEDIUM;

namespace Clap.Overlay.Scratch;

// The OLE data object behind an IDataObject RCW, through its COM interface.
internal sealed class DataObjectSource : IFormatSource
{
    /// <summary>
    /// Caps every block and stream read at 512 MiB (512 &lt;&lt; 20 bytes); anything larger reads
    /// as nothing.
    /// </summary>
    private const long MaxBytes = 512L << 20;        // a block that size is not a picture anybody put on the item

    private static readonly HashSet<string> PictureExtensions = new(["png", "jpg", "jpeg", "jpe", "jfif", "gif", "webp", "heic", "heif", "avif", "bmp", "dib", "tif", "tiff", "ico", "jxr", "wdp", "jxl"], StringComparer.Ordinal);
    private IDataObject data;

    public DataObjectSource(IDataObject data) => this.data = data;

    public bool Has(uint format)
    {
        var f = Format(format, -1);
        try
        {
            // S_OK (0) alone means available; S_FALSE and errors both count as absent.
            return data.QueryGetData(ref f) == 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException) { return false; }
    }

    public byte[]? Get(uint format) => Get(format, -1);

    public byte[]? Get(uint format, int index)
    {
        var f = Format(format, index);
        NativeStgMedium m;
        try
        {
            // Without an index the format is asked for before it is fetched.
            if (index < 0 && data.QueryGetData(ref f) != 0) return null;
            data.GetData(ref f, out m);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException or NotImplementedException) { return null; }
        try
        {
            return m.tymed switch
            {
                TYMED.TYMED_HGLOBAL => Global(m.unionmember),
                TYMED.TYMED_ISTREAM => Stream(m.unionmember),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException or OverflowException) { return null; }
        finally { ReleaseStgMedium(ref m); }
    }

    // With fRelease the data object owns the block once SetData succeeds; on failure it is freed here.
    public unsafe bool Set(uint format, byte[] bytes)
    {
        // GlobalAlloc is given at least one byte, so an empty payload still makes a valid handle.
        var block = PInvoke.GlobalAlloc(GlobalAlloc.GMEM_MOVEABLE, (UIntPtr)Math.Max(bytes.Length, 1));
        if (block.IsNull) return false;
        unsafe
        {
            var p = PInvoke.GlobalLock(block);
            if (p == null) { PInvoke.GlobalFree(block); return false; }
            bytes.CopyTo(new Span<byte>(p, bytes.Length));
            PInvoke.GlobalUnlock(block);
        }
        var f = Format(format, -1);
        f.tymed = TYMED.TYMED_HGLOBAL;
        var m = new NativeStgMedium { tymed = TYMED.TYMED_HGLOBAL, unionmember = (nint)block.Value };
        // Passing true hands the block to the data object, so it must not be freed here after a
        // successful SetData.
        try { data.SetData(ref f, ref m, true); return true; }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException or NotImplementedException)
        {
            PInvoke.GlobalFree(block);
            return false;
        }
    }

    // The first virtual file the source announces (the Snipping Tool, Paint and other apps write these): only a file
    // whose name is a picture's or has no extension is read, and only contents that decode are kept.
    public byte[]? VirtualPicture()
    {
        if (Get(ScratchFormats.FileGroupDescriptorW) is not { } descriptor) return null;
        var files = ClipboardBlobs.ParseFileGroupDescriptor(descriptor);
        // Only the first descriptor entry is considered; directories and entries announcing more
        // than the cap are refused before any contents are fetched.
        if (files.Count == 0 || files[0].IsDirectory || files[0].Size > MaxBytes) return null;
        var extension = Path.GetExtension(files[0].Name).TrimStart('.').ToLowerInvariant();
        // A name with no extension is still read, because its contents decide through the probe.
        if (extension.Length > 0 && !PictureExtensions.Contains(extension)) return null;
        // FileContents is fetched with index 0 to match that first descriptor entry.
        return Get(ScratchFormats.FileContents, 0) is { Length: > 8 } contents && WicScratchImageCodec.Shared.Probe(contents) is not null ? contents : null;
    }

    // Content aspect, in global memory or a stream.
    private static NativeFormatEtc Format(uint format, int index) => new()
    {
        cfFormat = (short)format,
        dwAspect = DVASPECT.DVASPECT_CONTENT,
        lindex = index,
        tymed = TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM,
    };

    // A copy of the block, taken while it is locked; the caller releases the medium.
    // GlobalSize counts the block as allocated, a little more than the item put on it.
    private static unsafe byte[]? Global(nint handle)
    {
        if (handle == 0) return null;
        var block = new HGLOBAL((void*)handle);
        var size = (long)PInvoke.GlobalSize(block);
        // The copy can carry trailing slack past the real data, which the NUL cuts in Utf16 and
        // Utf8 trim off.
        if (size <= 0 || size > MaxBytes) return null;
        var p = PInvoke.GlobalLock(block);
        if (p == null) return null;
        try
        {
            return new ReadOnlySpan<byte>(p, (int)size).ToArray();
        }
        finally
        {
            PInvoke.GlobalUnlock(block);
        }
    }

    // A copy of the stream, read to the end of it from the start; the caller releases the medium.
    // A source that cannot seek is read from where it stands.
    private static byte[]? Stream(nint pointer)
    {
        if (pointer == 0) return null;
        var s = (System.Runtime.InteropServices.ComTypes.IStream)Marshal.GetObjectForIUnknown(pointer);
        try
        {
            try
            {
                // A stream that cannot seek throws here, and the error is swallowed so reading
                // carries on from its current position.
                s.Seek(0, 0, 0);
            }
            catch (COMException)
            { }
            using var ms = new MemoryStream();
            var buffer = new byte[256 << 10];
            var got = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                do
                {
                    // The read loop ends on a zero-byte read or once the total passes the cap; an
                    // over-cap stream returns null rather than a truncated copy.
                    s.Read(buffer, buffer.Length, got);
                    var n = Marshal.ReadInt32(got);
                    if (n <= 0) break;
                    ms.Write(buffer, 0, n);
                } while (ms.Length <= MaxBytes);
            }
            finally
            {
                Marshal.FreeHGlobal(got);
            }
            return ms.Length > MaxBytes ? null : ms.ToArray();
        }
        finally
        {
            // This drops only the wrapper's reference; the medium's own reference is released by
            // ReleaseStgMedium in Get.
            Marshal.ReleaseComObject(s);
        }
    }

    [DllImport("ole32.dll")]
    private static extern void ReleaseStgMedium(ref NativeStgMedium medium);
}

// The first frame and the duration of a video file.
public static class VideoFrames
{
    private static readonly Guid MF_PD_DURATION = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    /// <summary>
    /// MF_SOURCE_READER_MEDIASOURCE: asks the media source itself, not a stream.
    /// </summary>
    private const int MediaSource = -1;

    public static BgraImage? First(string path, int maxPixels = 2400)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var source = VideoSource.Open(path);
            using var frame = source.ReadNext();
            if (frame is null) return null;
            var image = frame.ReadBack(source.Width, source.Height);
            // Alpha is forced opaque before shrinking, so transparent pixels from the frame
            // read-back do not leak into the picture.
            image.MakeOpaque();
            // The rotation is applied after the shrink, so fewer pixels get turned.
            return Rotated(PictureDecoder.Shrink(image, maxPixels), TrackRotation(path));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Warn("scratch", $"no first frame for {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    public static double? Duration(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            Vortice.MediaFoundation.MediaFactory.MFStartup(false).CheckError();
            using var reader = Vortice.MediaFoundation.MediaFactory.MFCreateSourceReaderFromURL(path, null);
            var variant = reader.GetPresentationAttribute(MediaSource, MF_PD_DURATION);     // 100 ns units
            // Duration arrives in 100 ns units; 12 s is 120_000_000, which divides to 12.0.
            var hns = Convert.ToInt64(variant.Value, System.Globalization.CultureInfo.InvariantCulture);
            var seconds = hns / 10_000_000.0;
            if (seconds > 0) return seconds;
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or COMException or InvalidCastException or FormatException or OverflowException)
        { /* the reader could not open or read it; ffmpeg below asks again */ }
        // A zero or failed Media Foundation duration falls through to ffmpeg when it is available.
        if (!FfmpegReader.IsAvailable) return null;
        try
        {
            using var reader = new FfmpegReader(path);
            return reader.Duration > 0 ? reader.Duration : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }    // an HTML or a zero-length file is not a video
    }

    // The rotation in the video track's header matrix, snapped to quarter turns.
    internal static int TrackRotation(string path)
    {
        try
        {
            foreach (var trak in Clap.Core.Mp4.Mp4File.ReadMoov(path).Children ?? [])
            {
                if (trak.Type != "trak") continue;
                var handler = trak.Find("mdia", "hdlr")?.Payload ?? [];
                if (handler.Length < 12 || System.Text.Encoding.Latin1.GetString(handler, 8, 4) != "vide") continue;
                var hdr = trak.Child("tkhd")?.Payload ?? [];
                // Version 1 tkhd carries 64-bit times, so its matrix starts at 52 rather than 40;
                // the matrix is 36 bytes long.
                var matrix = hdr.Length > 0 && hdr[0] == 1 ? 52 : 40;
                if (hdr.Length < matrix + 36) return 0;
                var a = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(hdr.AsSpan(matrix));
                var b = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(hdr.AsSpan(matrix + 4));
                // atan2(b, a) gives the angle, which is rounded to quarter turns and folded into 0
                // to 359; b = 1, a = 0 gives 90.
                return ((int)Clap.Core.CGMath.Rounded(Math.Atan2(b, a) * 180 / Math.PI / 90) * 90 % 360 + 360) % 360;
            }
        }
        catch (Exception ex) when (ex is Clap.Core.Mp4.Mp4Exception or IOException
            or UnauthorizedAccessException or InvalidDataException or ArgumentException or IndexOutOfRangeException or OverflowException)
        { }
        // Files that are not MP4 or cannot be parsed, and those with no video track, come out as
        // 0, meaning unrotated.
        return 0;
    }

    // The upright picture: a quarter turn swaps the widths, a half turn keeps them.
    internal static BgraImage Rotated(BgraImage image, int degrees)
    {
        // Any angle other than the three quarter turns returns the same image object, not a copy.
        if (degrees is not (90 or 180 or 270)) return image;
        int w = image.Width, h = image.Height;
        var (w2, h2) = degrees == 180 ? (w, h) : (h, w);
        var out_ = new BgraImage(w2, h2);
        for (var y = 0; y < h; y++)
        {
            var row = image.Row(y);
            for (var x = 0; x < w; x++)
            {
                // For 90, a source pixel (x, y) lands at column h-1-y, row x; for 270 it lands at
                // column y, row w-1-x.
                var (dx, dy) = degrees switch { 90 => (h - 1 - y, x), 180 => (w - 1 - x, h - 1 - y), _ => (y, w - 1 - x) };
                row.Slice(x * 4, 4).CopyTo(out_.Row(dy).Slice(dx * 4, 4));
            }
        }
        return out_;
    }
}
