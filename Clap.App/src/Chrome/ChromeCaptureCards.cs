using System.Globalization;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Media;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Vortice.MediaFoundation;

namespace Clap.App.Chrome;

/// <summary>The Windows preview for Chrome captures: PNG sizing, the first video frame,
/// and the length.</summary>
internal static class ChromeCaptureCards
{
    /// <summary>Past this many pixels the card shows the top slice only, and the clipboard
    /// still gets the whole PNG.</summary>
    public const long HugePixels = 25_000_000;

    /// <summary>The PNG's pixel size from its IHDR chunk, without decoding; null when the
    /// header isn't where it should be.</summary>
    public static (int Width, int Height)? PngSize(ReadOnlySpan<byte> png)
    {
        // The IHDR chunk type sits at bytes 12–15, after the 8-byte signature and the 4-byte
        // length; width and height fill bytes 16–23.
        if (png.Length < 24 || png[12] != (byte)'I' || png[13] != (byte)'H'
            || png[14] != (byte)'D' || png[15] != (byte)'R')
        {
            return null;
        }
        // PNG stores both sizes big-endian; 00 00 05 00 reads as 1280.
        static int Be(ReadOnlySpan<byte> b) => (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        return (Be(png[16..20]), Be(png[20..24]));
    }

    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_PD_DURATION = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    private static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid RGB32 = new("00000016-0000-0010-8000-00AA00389B71");

    /// <summary>MediaFactory.MFStartup refcounts: paired with nothing so the factory stays
    /// up for later decodes in this process.</summary>
    private static readonly Lazy<bool> MfStarted = new(() =>
    {
        // A failed startup throws on first use. Lazy caches that exception, so every later
        // FirstFrame call rethrows it.
        MediaFactory.MFStartup(false).CheckError();
        return true;
    });

    /// <summary>The recording's first frame as BGRx, its pixel size and its duration in
    /// seconds; no frame when none could be read.</summary>
    public static (BgraImage? First, int Width, int Height, double Seconds) FirstFrame(string path)
    {
        _ = MfStarted.Value;
        using var attributes = MediaFactory.MFCreateAttributes(1);
        // Video processing lets the reader convert to RGB32 when the stream is encoded otherwise.
        attributes.Set(MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1U);
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
        // Only the first video stream is read; audio samples would only slow the loop.
        reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
        reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);
        using (var type = MediaFactory.MFCreateMediaType())
        {
            type.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
            type.Set(MF_MT_SUBTYPE, RGB32);
            reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, type);
        }

        double seconds = 0;
        try
        {
            /// <summary>100 ns units; VT_UI8.</summary>
            var duration = reader.GetPresentationAttribute(SourceReaderIndex.MediaSource, MF_PD_DURATION);
            // Duration is in 100 ns units: 1 234 567 890 becomes 123.456789 s.
            seconds = Convert.ToInt64(duration.Value, CultureInfo.InvariantCulture) / 1e7;
        }
        catch (Exception exception) when (exception is SharpGenException or InvalidCastException or FormatException)
        { /* unknown duration: the length stays zero */ }

        /// <summary>The size the reader actually decodes at.</summary>
        using var currentType = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
        var size = currentType.GetUInt64(MF_MT_FRAME_SIZE);
        // MF_MT_FRAME_SIZE packs width in the high 32 bits and height in the low ones.
        int w = (int)(size >> 32);
        int h = (int)(size & 0xFFFFFFFF);
        // At most ten reads: null samples are skipped, and end of stream ends the search early.
        for (int guard = 0; guard < 10; guard++)
        {
            using var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream, SourceReaderControlFlag.None, out _, out var flags, out _);
            if ((flags & SourceReaderFlag.EndOfStream) != 0) { break; }
            if (sample is null) { continue; }
            /// <summary>Contiguous BGRx down from the top.</summary>
            using var buffer = sample.ConvertToContiguousBuffer();
            buffer.Lock(out var data, out _, out int length);
            try
            {
                int stride = w * 4;
                // The frame is taken as tightly packed rows of w × 4 bytes; a shorter buffer
                // yields no image, only the size.
                if (length < stride * h)
                {
                    return (null, w, h, seconds);
                }
                /// <summary>RGB32 leaves alpha undefined, so the image is made opaque.</summary>
                var image = new BgraImage(w, h);
                Marshal.Copy(data, image.Pixels, 0, stride * h);
                image.MakeOpaque();
                return (image, w, h, seconds);
            }
            finally
            {
                // Unlock runs even when the copy or the size check leaves early.
                buffer.Unlock();
            }
        }
        return (null, w, h, seconds);
    }

    /// <summary>Below an hour minutes and seconds; at a full hour or more hours, minutes
    /// and seconds.</summary>
    public static string Length(double seconds)
    {
        // Negative values clamp to zero. 3725 s gives "1:02:05"; 65 s gives "1:05".
        int total = (int)CGMath.Rounded(Math.Max(0d, seconds));
        if (total < 3600)
        {
            return $"{total / 60}:{total % 60:00}";
        }
        return $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}";
    }
}
