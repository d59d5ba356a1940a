using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace Clap.Media.Playback;

// Cut-and-mix audio input: decodes one sound stream of any file Media Foundation reads, handed out
// as 48 kHz stereo floats.
public sealed partial class AudioTrackReader : Clap.Core.IPcmReader
{
    /// <summary>
    /// Media Foundation's index for every stream at once. It is unchecked because 0xFFFFFFFE
    /// doesn't fit in an int.
    /// </summary>
    private const int AllStreams = unchecked((int)0xFFFFFFFE);

    /// <summary>
    /// The index for the media source itself, used to read presentation attributes such as the
    /// duration.
    /// </summary>
    private const int MediaSource = unchecked((int)0xFFFFFFFF);

    // What an export takes in and what the mixer gives out.
    private const int Rate = 48000;

    private readonly IMFSourceReader _reader;
    private readonly int _stream;
    private readonly int _channels;
    private readonly int _rate;
    private readonly long _from;
    private readonly long _to;
    private bool _ended;

    public double Duration { get; }

    private long _next = -1;

    public AudioTrackReader(string path, int track, double from = 0, double to = double.PositiveInfinity)
    {
        MFStartup(false).CheckError();
        _reader = MFCreateSourceReaderFromURL(path, null);
        // Every stream is deselected first, so only the chosen track is decoded.
        _reader.SetStreamSelection(AllStreams, false);
        var audio = SoundStreams(_reader, path);
        // track counts sound streams only, and an index outside them throws.
        _stream = track >= 0 && track < audio.Count ? audio[track] : -1;
        if (_stream < 0)
        {
            // The constructor throws, so nothing else can dispose the reader.
            _reader.Dispose();
            throw new InvalidDataException($"no sound track {track}");
        }
        _reader.SetStreamSelection(_stream, true);
        // Floats out, 48 kHz stereo when Media Foundation converts to it; otherwise the stream's
        // own channels and rate, converted in ToStereo48k.
        _channels = 2; _rate = Rate;
        // 48 kHz stereo is tried first, so ToStereo48k usually passes buffers straight through.
        if (!TrySetOutput(2, Rate))
        {
            using var native = _reader.GetNativeMediaType(_stream, 0);
            int ch = (int)native.GetUInt32(MF_MT_AUDIO_NUM_CHANNELS);
            int rate = (int)native.GetUInt32(MF_MT_AUDIO_SAMPLES_PER_SECOND);
            if (!TrySetOutput(ch, rate))
                throw new InvalidDataException("the sound can't be decoded to floats");
            _channels = ch; _rate = rate;
        }
        try
        {
            var d = _reader.GetPresentationAttribute(MediaSource, MF_PD_DURATION);
            // The duration is in 100 ns units: 600_000_000 is 60 s. When it can't be read,
            // Duration stays 0.
            Duration = Convert.ToInt64(d.Value) / 10_000_000.0;
        }
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or InvalidCastException or FormatException) { }
        // The range handed out, in 48 kHz frames.
        _from = (long)Math.Round(Math.Max(0, from) * Rate);
        // A to before from gives an empty range, and infinity gives no upper bound.
        _to = double.IsPositiveInfinity(to) ? long.MaxValue : (long)Math.Round(Math.Max(from, to) * Rate);
        if (from > 0) Seek(from);
    }

    private bool TrySetOutput(int channels, int rate)
    {
        try
        {
            using var output = MFCreateMediaType();
            output.Set(MF_MT_MAJOR_TYPE, MFMediaType_Audio);
            output.Set(MF_MT_SUBTYPE, MFAudioFormat_Float);
            output.Set(MF_MT_AUDIO_NUM_CHANNELS, (uint)channels);
            output.Set(MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)rate);
            output.Set(MF_MT_AUDIO_BITS_PER_SAMPLE, 32u);
            // 4 bytes per float sample: stereo at 48 kHz is 8 bytes a frame and 384_000 a second.
            output.Set(MF_MT_AUDIO_BLOCK_ALIGNMENT, (uint)(4 * channels));
            output.Set(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, (uint)(4 * channels * rate));
            // Throws when the decoder can't produce this format, and the catch turns that into
            // false.
            _reader.SetCurrentMediaType(_stream, output);
            return true;
        }
        catch (SharpGen.Runtime.SharpGenException) { return false; }
    }

    // How many audio streams a file has.
    public static int Count(string path)
    {
        try
        {
            MFStartup(false).CheckError();
            using var reader = MFCreateSourceReaderFromURL(path, null);
            return SoundStreams(reader, path).Count;
        }
        // A file Media Foundation can't open has no sound to offer.
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException)
        {
            return 0;
        }
    }

    // The indices of the file's sound streams, as Media Foundation numbers them. When the file's own
    // track list (read as MP4) is the reverse of Media Foundation's order, the list is reversed so a
    // track number means the same track in both.
    private static List<int> SoundStreams(IMFSourceReader reader, string path)
    {
        var kinds = new List<bool>();
        // At most 64 streams are probed. The error past the last stream ends the loop.
        for (int i = 0; i < 64; i++)
        {
            IMFMediaType type;
            try { type = reader.GetNativeMediaType(i, 0); }
            catch (SharpGen.Runtime.SharpGenException) { break; }
            using (type) kinds.Add(type.GetGUID(MF_MT_MAJOR_TYPE) == MFMediaType_Audio);
        }
        var ours = Enumerable.Range(0, kinds.Count).Where(i => kinds[i]).ToList();
        List<bool>? mp4 = null;
        // "soun" is the MP4 handler of a sound track. If the file can't be read as MP4, Media
        // Foundation's order stands.
        try { mp4 = Clap.Core.Mp4.Mp4File.ReadTracks(path).Select(t => t.Handler == "soun").ToList(); }
        catch (Exception e) when (e is Clap.Core.Mp4.Mp4Exception or IOException or UnauthorizedAccessException or ArgumentException or IndexOutOfRangeException) { }
        // Reversing only matters with two or more sound streams. With kinds F,T,T and MP4 T,T,F,
        // [1, 2] becomes [2, 1], so track 0 is stream 2.
        if (mp4 != null && mp4.Count == kinds.Count && !mp4.SequenceEqual(kinds) && mp4.Reverse<bool>().SequenceEqual(kinds))
            ours.Reverse();
        return ours;
    }

    // Next run of audio starting at the returned frame (2 interleaved floats each, 48 kHz),
    // or nothing at the end. Only what falls inside the reader's range comes out.
    public unsafe (int Frame, float[] Data)? Next()
    {
        while (!_ended)
        {
            var sample = _reader.ReadSample(_stream, 0, out _, out var flags, out long timestamp);
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                sample?.Dispose();
                _ended = true;
                return null;
            }
            // A null sample without the end flag carries no audio, so the next one is read.
            if (sample == null) continue;
            float[] raw;
            using (sample)
            using (var buffer = sample.ConvertToContiguousBuffer())
            {
                // length is in bytes, 4 per float. The data is copied out because the pointer is
                // only valid until Unlock.
                buffer.Lock(out nint ptr, out _, out int length);
                try
                {
                    raw = new float[length / 4];
                    new ReadOnlySpan<float>((void*)ptr, raw.Length).CopyTo(raw);
                }
                finally { buffer.Unlock(); }
            }
            var data = ToStereo48k(raw);
            if (data.Length == 0) continue;
            // Each run follows on from the previous one, so rounding leaves no gaps or overlaps.
            // The timestamp is used on the first run, or when it strays by more than 960 frames
            // (20 ms); 10_000_000 ticks is frame 48_000. Frames are positions in the file, not
            // relative to the range start.
            long frame = _next < 0 || Math.Abs(timestamp / 1e7 * Rate - _next) > 960
                ? (long)Math.Round(timestamp / 1e7 * Rate)
                : _next;
            _next = frame + data.Length / 2;
            // Cut-and-mix sources: only what falls inside the range comes out.
            if (_next <= _from) continue;
            if (frame >= _to) { _ended = true; return null; }
            // With _from 72_000 and a 1_920-frame run at 71_040, 960 frames are skipped and the
            // run is returned from 72_000.
            int skip = (int)Math.Max(0, _from - frame);
            int keep = (int)Math.Min(data.Length / 2 - skip, _to - frame - skip);
            if (skip > 0 || keep < data.Length / 2)
                data = data.AsSpan(skip * 2, Math.Max(0, keep) * 2).ToArray();
            if (data.Length != 0) return ((int)(frame + skip), data);
        }
        return null;
    }

    // To the export's format: the first two channels kept (mono sent to both) and the rate matched
    // to 48 kHz by linear interpolation.
    private float[] ToStereo48k(float[] raw)
    {
        if (_channels == 2 && _rate == Rate) return raw;
        // Math.Max keeps a zero channel count from dividing by zero. A trailing partial frame is
        // dropped.
        int n = raw.Length / Math.Max(1, _channels);
        var stereo = new float[n * 2];
        for (int i = 0; i < n; i++)
        {
            float l, r;
            if (_channels == 1) l = r = raw[i];
            else { l = raw[i * _channels + 0]; r = raw[i * _channels + 1]; }
            stereo[2 * i] = l; stereo[2 * i + 1] = r;
        }
        if (_rate == Rate) return stereo;
        // long keeps n * 48000 from overflowing: 441 frames at 44.1 kHz give 480. The count is
        // truncated, so a run can come out a fraction of a frame short.
        int outN = (int)((long)n * Rate / _rate);
        var resampled = new float[outN * 2];
        for (int o = 0; o < outN; o++)
        {
            double t = o * (double)_rate / Rate;
            int f = (int)t;
            // Clamped so the last outputs don't read past this buffer. No interpolation crosses
            // into the next buffer.
            int g = Math.Min(f + 1, n - 1);
            float a = (float)(t - f);
            resampled[2 * o] = stereo[2 * f] * (1 - a) + stereo[2 * g] * a;
            resampled[2 * o + 1] = stereo[2 * f + 1] * (1 - a) + stereo[2 * g + 1] * a;
        }
        return resampled;
    }

    // Moves the reader a little before the time, since a seek can land just after it; the range
    // check in Next drops what comes before the start.
    private void Seek(double seconds)
    {
        _reader.SetCurrentPosition((long)(Math.Max(0, seconds - 0.1) * 1e7));
        _next = -1;
    }

    public void Dispose() => _reader.Dispose();

    private static readonly System.Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly System.Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly System.Guid MF_MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    private static readonly System.Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    private static readonly System.Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    private static readonly System.Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    private static readonly System.Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    private static readonly System.Guid MF_PD_DURATION = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    private static readonly System.Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00AA00389B71");
    private static readonly System.Guid MFAudioFormat_Float = new("00000003-0000-0010-8000-00AA00389B71");
}
