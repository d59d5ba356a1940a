using System.Buffers.Binary;
using Clap.Core;
using Clap.Core.Mp4;
using Clap.Media.Decoding;
using Clap.Platform;

namespace Clap.Media.Playback;

/// The real <see cref="IRecordingMedia"/>: container facts from the MP4 box
/// reader, and readability from the Media Foundation reader or FFmpeg.
public sealed class EditorMedia : IRecordingMedia
{
    public static readonly EditorMedia Shared = new();

    /// Containers the box reader does not speak; they are asked of the decoder instead.
    public static readonly IReadOnlySet<string> RefusedContainers =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".webm", ".mkv" };

    public (Guid Project, bool IsExport)? ReadLink(string path)
    {
        string? writer = Mp4Metadata.ReadSoftware(path);
        return writer is null ? null : ProjectLink.Parse(writer);
    }

    /// The facts an editor document needs about a video, without decoding a frame.
    public VideoInfo? ReadVideo(string path)
    {
        VideoFacts? f = Facts(path);
        if (f is null) return null;
        // WebM and Matroska carry no codec name for the document.
        bool refused = RefusedContainers.Contains(Path.GetExtension(path));
        // For refused containers the codec name is withheld even though one was probed.
        return new VideoInfo(f.NaturalSize, f.Duration, f.IsDecodable, refused ? null : f.CodecName, f.Transform, f.Frames);
    }

    /// <summary>
    /// A missing or unreadable file gives 0.
    /// </summary>
    public double Duration(string path) => Facts(path)?.Duration ?? 0;

    /// What can be told about a video: its size, duration, codec, transform, frame times, whether it
    /// decodes, its audio tracks and whether it is HDR. The MP4 box reader is asked first; a file it
    /// does not know is asked of the decoder.
    public static VideoFacts? Facts(string path)
    {
        if (!File.Exists(path)) return null;
        // WebM and Matroska never reach the box reader.
        if (RefusedContainers.Contains(Path.GetExtension(path))) return Refused(path);
        try
        {
            VideoFacts? f = Mp4Facts(path);
            if (f is not null) return f;
        }
        catch (Exception ex) when (ex is Mp4Exception or IOException or UnauthorizedAccessException or ArgumentException or IndexOutOfRangeException)
        {
            Log.Info("editor", $"{Path.GetFileName(path)}: not an MP4 the box reader knows ({ex.Message})");
        }
        // When the box reader returns null, for example when there is no video track or the
        // timescale is zero, or when it throws one of the listed errors, the decoder path is tried
        // next.
        return DecoderFacts(path);
    }

    /// A container the box reader does not speak at all, asked of the decoder: probed for its size and
    /// duration, whether ffmpeg or Media Foundation knows the codec.
    private static VideoFacts? Refused(string path)
    {
        string? code = null;
        double seconds = 0;
        // A 16:9 placeholder size is used when both readers fail. Even then, code stays null and
        // nothing is returned.
        Core.CGSize size = new(16, 9);
        try
        {
            using var reader = new VideoReader(path);
            string c = reader.Codec; double d = reader.Duration; size = new(reader.Width, reader.Height);
            // Values are assigned only after all reads succeed, so a throw midway leaves no
            // partial result.
            seconds = d; code = c;
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException or InvalidCastException)
        {
            if (FfmpegReader.IsAvailable) try
            {
                using var reader = new FfmpegReader(path);
                string c = reader.Codec; double d = reader.Duration; size = new(reader.Width, reader.Height);
                seconds = d; code = c;
            }
            catch (Exception inner) when (inner is InvalidDataException or NotSupportedException) { }
        }
        if (code is null) return null;
        // The duration is clamped to at least 1 ms so a zero probe still gives a positive length.
        // Decodable is reported as false here.
        return new VideoFacts(size, Math.Max(seconds, 0.001), code, CodecName(code), CGAffineTransform.Identity,
            null, false, 0, false);
    }

    /// A four-character video sample entry, as a person calls the codec.
    public static string CodecName(string code)
    {
        switch (code.Trim().ToUpperInvariant())
        {
            case "H264" or "X264" or "AVC1" or "AVC3": return "H.264";
            case "HVC1" or "HEV1" or "HEVC" or "H265": return "HEVC";
            case "VP80" or "VP08" or "VP8": return "VP8";
            case "VP90" or "VP09" or "VP9": return "VP9";
            case "AV01" or "AV1": return "AV1";
            case "APCN" or "APCH" or "AP4H" or "APCS" or "APCO" or "AP4X" or "PRORES": return "ProRes";
            // Codes that are not listed are passed to VideoCodecs.Name untrimmed.
            default: return VideoCodecs.Name(code);
        }
    }

    private static VideoFacts? Mp4Facts(string path)
    {
        Mp4Box moov = Mp4File.ReadMoov(path);
        List<Mp4Track> tracks = Mp4File.ReadTracks(moov);
        Mp4Track? video = tracks.FirstOrDefault(t => t.Handler == "vide");
        if (video is null || video.Timescale == 0) return null;
        // The trak box is found by the video track's position among the tracks, which relies on
        // ReadTracks listing them in the same order as the trak children. When none matches, tkhd
        // becomes empty and the transform falls back to identity.
        Mp4Box? trak = (moov.Children ?? []).Where(c => c.Type == "trak").ElementAtOrDefault(tracks.IndexOf(video));
        byte[] tkhd = trak?.Child("tkhd")?.Payload ?? [];
        CGAffineTransform transform = Matrix(tkhd);
        var (headerW, headerH) = TrackSize(tkhd);
        // Sample-entry dimensions are preferred. The tkhd width and height are used only when the
        // sample entry gives zero.
        var size = new CGSize(video.Width > 0 ? video.Width : headerW, video.Height > 0 ? video.Height : headerH);
        // mvhd — for the movie scale the edits are in, and for the movie's own duration.
        byte[] mvhd = moov.Child("mvhd")?.Payload ?? [];
        // The movie timescale follows the two dates: offset 20 for version 1 and 12 for version 0.
        // A header shorter than 20 bytes leaves the track's own timescale in its place.
        uint movieScale = mvhd.Length >= 20
            ? BinaryPrimitives.ReadUInt32BigEndian(mvhd.AsSpan(mvhd[0] == 1 ? 20 : 12)) : video.Timescale;
        // A zero scale would turn every edit time into a division by zero, so it falls back to the
        // track's scale.
        if (movieScale == 0) movieScale = video.Timescale;
        var span = Edits(trak, movieScale, video.Timescale);
        // Track duration = the latest end of any edit in movie time.
        double trackDuration = span.Count > 0 ? span.Max(e => e.Item2.End.Seconds) : video.Seconds;
        double duration = Math.Max(trackDuration, 0);
        IEnumerable<MediaTime> presents = video.Samples.Select(s => new MediaTime(s.PresentationTime, (int)video.Timescale));
        // The frame rate is the sample count over the track's seconds, for example 300 samples
        // over 10 s gives 30. With one sample or no length it falls back to 60.
        double fps = video.Samples.Count > 1 && video.Seconds > 0 ? video.Samples.Count / video.Seconds : 60;
        // Without an edit list, the whole media duration is mapped to itself starting at zero, so
        // frames still get times.
        FrameTimes frames = FrameTimes.FromSampleTable(presents, span.Count > 0 ? span :
            [(new MediaTimeRange(MediaTime.Zero, new((long)video.Duration, (int)video.Timescale)),
              new MediaTimeRange(MediaTime.Zero, new((long)video.Duration, (int)video.Timescale)))],
            fps, new MediaTimeRange(MediaTime.Zero, MediaTime.FromSeconds(duration, 600_000)));
        // The movie header's duration, when longer, wins over the track's.
        if (mvhd.Length >= 20)
        {
            // Version 1 mvhd has 64-bit creation and modification times, so the duration sits at
            // 24 as 64 bits; version 0 has it at 16 as 32 bits. Dividing by movieScale gives
            // seconds, for example 90000 ticks at 600 is 150 s.
            double ticks = mvhd[0] == 1 ? BinaryPrimitives.ReadUInt64BigEndian(mvhd.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(mvhd.AsSpan(16));
            if (movieScale > 0 && ticks > 0) duration = Math.Max(duration, ticks / movieScale);
        }
        string? reason;
        bool decodable = CanDecode(path, out reason);
        bool hdr = Transfer(trak) is not null;
        return new VideoFacts(size, duration, video.Codec, CodecName(video.Codec), transform, frames, decodable,
            tracks.Count(t => t.Handler == "soun"), hdr) { TrackDuration = trackDuration };
    }

    private static VideoFacts? DecoderFacts(string path)
    {
        // The decoder's source first, for a container the box reader does not know.
        try
        {
            using IVideoSource source = VideoSource.Open(path);
            FrameTimes? grid = source.NominalFrameRate > 0 && source.Duration > 0
                ? FrameTimes.Grid(source.NominalFrameRate, new(MediaTime.Zero, MediaTime.FromSeconds(source.Duration, 600_000))) : null;
            return new VideoFacts(new CGSize(source.Width, source.Height), source.Duration, source.Codec,
                CodecName(source.Codec), CGAffineTransform.Identity, grid, true, 1, false) { TrackDuration = source.Duration };
        }
        catch (NotSupportedException)
        {
            // The source refused it; a VideoReader can still open it to measure.
            try
            {
                using VideoReader reader = new(path);
                return new VideoFacts(new CGSize(reader.Width, reader.Height), reader.Duration, reader.Codec,
                    CodecName(reader.Codec), CGAffineTransform.Identity, null, false, 0, false);
            }
            catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException or InvalidCastException) { return null; }
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException or InvalidDataException)
        {
            Log.Info("editor", $"{Path.GetFileName(path)}: can't be read ({ex.Message})");
            return null;
        }
    }

    /// Whether a file is something the decoder can open at all: the Media Foundation reader first,
    /// then FFmpeg, which must produce a first frame.
    public static bool CanDecode(string path, out string? reason)
    {
        // When FFmpeg is unavailable, reason keeps whatever VideoReader set.
        if (VideoReader.CanDecode(path, out reason)) return true;
        // What the native side refuses, FFmpeg may still read.
        if (!FfmpegReader.IsAvailable) return false;
        try
        {
            using var frame = new FfmpegReader(path);
            using var probe = frame.ReadNext();
            // Opening is not enough for FFmpeg: a first frame must come out.
            return probe is not null;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            // The reason from VideoReader is replaced by FFmpeg's error message.
            reason = ex.Message;
            return false;
        }
    }

    /// The track header's matrix as an affine transform: its linear part and translation, each 16.16 fixed.
    public static CGAffineTransform Matrix(byte[] tkhd)
    {
        if (tkhd.Length < 4) return CGAffineTransform.Identity;
        // In version 1 the matrix starts at 52 and in version 0 at 40. The nine 32-bit entries
        // need 36 bytes, or identity is returned.
        int at = tkhd[0] == 1 ? 52 : 40;   // version, flags, then two dates / 64-bit dates and a timescale
        double M(int i) => BinaryPrimitives.ReadInt32BigEndian(tkhd.AsSpan(at + 4 * i)) / 65536.0;
        // Entries 0, 1, 3 and 4 form the linear part, and 6 and 7 are the translation. Entries 2,
        // 5 and 8 are the projective column and are left out.
        return tkhd.Length >= at + 36
            ? new(M(0), M(1), M(3), M(4), M(6), M(7))
            : CGAffineTransform.Identity;
    }

    /// The track's width and height — 16.16 fixed, at the end of tkhd.
    private static (double Width, double Height) TrackSize(byte[] tkhd)
    {
        // Width and height follow the matrix, at 88 for version 1 and 76 for version 0. Both are
        // 16.16 fixed, so 0x07800000 becomes 1920.
        int at = tkhd.Length != 0 && tkhd[0] == 1 ? 88 : 76;
        return tkhd.Length >= at + 8
            ? (BinaryPrimitives.ReadUInt32BigEndian(tkhd.AsSpan(at)) / 65536.0,
               BinaryPrimitives.ReadUInt32BigEndian(tkhd.AsSpan(at + 4)) / 65536.0)
            : (0, 0);
    }

    /// The track's edits from elst: (presented at its own scale, due in movie time) per entry, with the
    /// empty edits dropped. When there is no elst, the list is empty.
    private static List<(MediaTimeRange Due, MediaTimeRange At)> Edits(Mp4Box? trak, uint movieScale, uint mediaScale)
    {
        var result = new List<(MediaTimeRange Due, MediaTimeRange At)>();
        byte[]? elst = trak?.Find(["edts", "elst"])?.Payload;
        if (elst is null || elst.Length < 8) return result;
        bool v1 = elst[0] == 1;
        int count = (int)BinaryPrimitives.ReadUInt32BigEndian(elst.AsSpan(4));
        long due = 0;
        int at = 8;
        for (int i = 0; i < count; i++)
        {
            long length, media;
            if (v1)
            {
                // A truncated entry stops the loop rather than reading past the payload; a count
                // larger than the bytes is safe for the same reason.
                if (elst.Length < at + 20) break;
                length = (long)BinaryPrimitives.ReadUInt64BigEndian(elst.AsSpan(at));
                media = BinaryPrimitives.ReadInt64BigEndian(elst.AsSpan(at + 8));
                at += 20;
            }
            else
            {
                if (elst.Length < at + 12) break;
                length = BinaryPrimitives.ReadUInt32BigEndian(elst.AsSpan(at));
                media = BinaryPrimitives.ReadInt32BigEndian(elst.AsSpan(at + 4));
                at += 12;
            }
            // Every entry, empty ones too, advances the movie-time position, so later edits start
            // after any leading gap.
            var movieRange = new MediaTimeRange(new(due, (int)movieScale), new(length, (int)movieScale));
            due += length;
            // A media time of -1 marks an empty edit. It is skipped after due has already moved
            // on.
            if (media < 0) continue;                          // an empty edit: time passes, nothing is shown
            // The edit length is in movie ticks and is converted to the media scale so the range
            // matches the media start. For example, 600 ticks at 600 becomes 90000 at 90000.
            MediaTime end = new MediaTime(length, (int)movieScale).ConvertScale((int)mediaScale);
            result.Add((new MediaTimeRange(new(media, (int)mediaScale), end), movieRange));
        }
        return result;
    }

    /// The transfer function number of the track's nclx (or nclc) colour box — 16 PQ, 18 HLG — or none.
    private static int? Transfer(Mp4Box? trak)
    {
        // Only the first sample description's colr box is read.
        byte[]? colr = trak?.Find(["mdia", "minf", "stbl", "stsd"])?.Children?.FirstOrDefault()?.Children?.FirstOrDefault(c => c.Type == "colr")?.Payload;
        // The transfer characteristic sits at bytes 6–7, after the four-character type and the
        // primaries. Only 16 and 18 are reported, and any other value gives null.
        if (colr is { Length: >= 10 }
            && (System.Text.Encoding.Latin1.GetString(colr, 0, 4) is "nclx" or "nclc")
            && BinaryPrimitives.ReadUInt16BigEndian(colr.AsSpan(6)) is 16 or 18)
            return BinaryPrimitives.ReadUInt16BigEndian(colr.AsSpan(6));
        return null;
    }

    /// The HDR transfer function of a file's video track: an nclx box in the video description
    /// naming PQ or HLG, or none.
    public static int? HdrTransfer(string path)
    {
        try
        {
            Mp4Box moov = Mp4File.ReadMoov(path);
            List<Mp4Track> tracks = Mp4File.ReadTracks(moov);
            Mp4Track? video = tracks.FirstOrDefault(t => t.Handler == "vide");
            return video is null ? null : Transfer((moov.Children ?? []).Where(c => c.Type == "trak").ElementAtOrDefault(tracks.IndexOf(video)));
        }
        catch (Exception ex) when (ex is Mp4Exception or IOException or UnauthorizedAccessException or ArgumentException or IndexOutOfRangeException) { return null; }
    }
}
