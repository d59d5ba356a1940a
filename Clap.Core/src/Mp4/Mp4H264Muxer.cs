/*
 * Builds an MP4 file that holds a single H.264 video track. Append writes each encoded sample to a
 * scratch file next to the output and records the sample's size, duration and sync flag in three
 * parallel lists. Finish turns those lists into the sample tables and works out the chunk offsets
 * once the ftyp and moov sizes are known. It then writes ftyp, moov and an mdat header, and copies
 * the scratch bytes in after them. Calls must come as one or more Appends followed by a single
 * Finish; Cancel or Dispose before Finish deletes both files.
 */
namespace Clap.Core.Mp4;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Writes an H.264 track into a clean MP4: ftyp + moov + one mdat.</summary>
/// <remarks>
/// <para>Samples are spooled to a scratch file as they're appended. At <see cref="Finish"/> the real
/// layout is known, so the final file is assembled in one pass: ftyp, moov (user data at the end), then
/// the mdat header (64-bit when the payload needs it), then the sample bytes copied straight across.</para>
/// <para>Video only, one track; the movie uses a 600-unit timescale.</para>
/// </remarks>
public sealed class Mp4H264Muxer : IDisposable
{
    /// <summary>Movie timescale — units per second.</summary>
    public const uint MovieTimescale = 600;

    /// <summary>Default media timescale that sample durations are expressed in.</summary>
    public const uint DefaultTimescale = 60_000;

    /// <summary>Number of samples grouped into each chunk of the mdat.</summary>
    public const int SamplesPerChunk = 30;

    private readonly string _path;
    /// <summary>
    /// The scratch path is the output path plus a suffix, opened with FileMode.Create, so a
    /// leftover scratch file from an earlier run is overwritten.
    /// </summary>
    private readonly string _samplesPath;
    private readonly int _width, _height;
    private readonly byte[] _avcC;
    private readonly uint _timescale;
    /// <summary>
    /// Non-null only while samples can still be appended; Append, Finish and Dispose all test it,
    /// and Finish and Cancel set it to null.
    /// </summary>
    private FileStream? _samples;
    /// <summary>
    /// Running total of sample bytes, which becomes the mdat payload size.
    /// </summary>
    private long _payload;
    /// <summary>
    /// Set only when Finish completes, so a later Cancel keeps the finished output.
    /// </summary>
    private bool _done;
    /// <summary>
    /// Entry i of each list describes the i-th appended sample.
    /// </summary>
    private readonly List<int> _sizes = new();
    private readonly List<long> _durations = new();
    private readonly List<bool> _sync = new();

    public Mp4H264Muxer(string path, int width, int height, byte[] avcC, uint timescale = DefaultTimescale)
    {
        // Rejects a configuration shorter than 7 bytes or one whose first byte isn't 1.
        if (avcC.Length < 7 || avcC[0] != 1) throw new Mp4Exception("The H.264 configuration (avcC) isn't valid.");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        _path = path; _samplesPath = path + ".samples";
        _width = width; _height = height; _avcC = avcC; _timescale = timescale;
        // Opened read-write because Finish rewinds this same stream and reads it back.
        _samples = new FileStream(_samplesPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16);
    }

    public int SampleCount => _sizes.Count;
    public long MediaDuration { get; private set; }

    public void Append(ReadOnlySpan<byte> sample, long duration, bool sync)
    {
        if (_samples is null) throw new InvalidOperationException("the muxer has finished");
        // Each duration is later cast to a 32-bit stts delta, so this range check keeps that cast
        // exact.
        if (duration is < 0 or > uint.MaxValue) throw new ArgumentOutOfRangeException(nameof(duration));
        _samples.Write(sample);
        _sizes.Add(sample.Length); _durations.Add(duration); _sync.Add(sync);
        _payload += sample.Length; MediaDuration += duration;
    }

    /// <summary>Writes the file. <paramref name="userData"/> goes inside <c>moov</c> as a <c>udta</c> box.</summary>
    public void Finish(IEnumerable<Mp4Box>? userData = null)
    {
        if (_samples is null) throw new InvalidOperationException("the muxer has finished");
        if (_sizes.Count == 0) throw new Mp4Exception("No samples were written.");
        _samples.Flush();

        var ftyp = Ftyp();
        var moov = Moov(userData?.ToList());
        // If the payload plus an 8-byte header exceeds 32 bits, a 16-byte header is used instead;
        // for example, a payload of 4,294,967,290 bytes needs the wide form.
        var wide = _payload + 8 > uint.MaxValue;
        var stco = moov.Descendants().First(b => b.Type is "stco" or "co64");
        // A chunk offset is its first sample's position from the start of the file: ftyp (28
        // bytes) + moov + the mdat header + the sizes of all earlier samples. With an 8-byte
        // header, chunk 0 starts at 36 + moov size.
        for (var pass = 0; pass < 2; pass++)   // fill the table; repeat once if the box changed size
        {
            var movie = ftyp.Size + moov.Size + (wide ? 16 : 8);
            // Ceiling division: 61 samples give 3 chunks.
            var offsets = new long[(_sizes.Count + SamplesPerChunk - 1) / SamplesPerChunk];
            long cumulative = movie;
            for (var i = 0; i < _sizes.Count; i++)
            {
                // Every 30th sample, counting from 0, starts a new chunk.
                if (i % SamplesPerChunk == 0) offsets[i / SamplesPerChunk] = cumulative;
                cumulative += _sizes[i];
            }
            if (!Mp4File.SetOffsets(stco, offsets)) break;
        }

        using (var output = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
        {
            ftyp.WriteTo(output); moov.WriteTo(output);
            Span<byte> header = stackalloc byte[16];
            // A size field of 1 means a 64-bit size follows, and that size counts the whole
            // 16-byte header.
            if (wide) { BinaryPrimitives.WriteUInt32BigEndian(header, 1); "mdat"u8.CopyTo(header[4..8]); BinaryPrimitives.WriteUInt64BigEndian(header[8..], (ulong)(_payload + 16)); output.Write(header); }
            else { BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(_payload + 8)); "mdat"u8.CopyTo(header[4..8]); output.Write(header[..8]); }
            // The samples are copied in Append order, which is the order the offsets were computed
            // in.
            _samples.Position = 0;
            _samples.CopyTo(output, 1 << 20);
        }
        // With the stream null and _done set, Dispose does nothing and Cancel leaves the output
        // file alone.
        _samples.Dispose(); _samples = null;
        File.Delete(_samplesPath);
        _done = true;
    }

    /// <summary>Abandons the file; what's already written is deleted, so none is left half-written.</summary>
    public void Cancel()
    {
        _samples?.Dispose(); _samples = null;
        TryDelete(_samplesPath);
        if (!_done) TryDelete(_path);
    }

    public void Dispose() { if (_samples is not null) Cancel(); }

    /// <summary>
    /// Only I/O and access errors are swallowed, so cleanup carries on past a file that can't be
    /// deleted.
    /// </summary>
    private static void TryDelete(string p) { try { File.Delete(p); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }

    // ---------------- boxes ----------------

    private static Mp4Box Ftyp()
    {
        // Major brand mp42, minor version 1, compatible brands isom, mp41 and mp42.
        var body = new byte[20];
        "mp42"u8.CopyTo(body);                                  // major brand
        // Minor version; the 12 bytes after it are three four-character compatible brands.
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4), 1);
        "isommp41mp42"u8.CopyTo(body.AsSpan(8));
        return Mp4Box.Leaf("ftyp", body);
    }

    /// <summary>
    /// Seconds since 1904-01-01 UTC, the MP4 time base, capped at the 32-bit maximum.
    /// </summary>
    private static uint Now1904() => (uint)Math.Min(uint.MaxValue, (DateTime.UtcNow - new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);

    // Unity transformation matrix (16.16 and 2.30 fixed point).
    private static readonly int[] Identity = { 0x00010000, 0, 0, 0, 0x00010000, 0, 0, 0, 0x40000000 };
    /// <summary>
    /// Rescales the media duration to the 600-unit movie timescale, rounding to nearest and
    /// saturating. For example, 120,000 units at 60,000 per second gives 1,200.
    /// </summary>
    private uint MovieDuration => (uint)Math.Min(0xFFFFFFFFul, ((ulong)MediaDuration * MovieTimescale + _timescale / 2) / _timescale);

    private Mp4Box Moov(List<Mp4Box>? userData)
    {
        var now = Now1904();
        var moov = Mp4Box.Container("moov", [Mvhd(now), Trak(now)]);
        // The user-data box goes last in moov and is added only when it has at least one child.
        if (userData is { Count: > 0 }) moov.Children!.Add(new Mp4Box("udta", null, userData));
        return moov;
    }

    private Mp4Box Mvhd(uint now)
    {
        var w = new Writer();
        // Version and flags, creation and modification times, timescale and duration.
        w.U32(0); w.U32(now); w.U32(now); w.U32(MovieTimescale); w.U32(MovieDuration);
        // Rate 1.0 in 16.16, volume 1.0 in 8.8, reserved bytes, the matrix, pre-defined zeros, and
        // next track ID 2.
        w.U32(0x00010000); w.U16(0x0100); w.Zero(10); foreach (var m in Identity) w.I32(m); w.Zero(24); w.U32(2);
        return Mp4Box.Leaf("mvhd", w.ToArray());
    }

    private Mp4Box Trak(uint now)
    {
        var tkhd = new Writer();
        // Version 0 with flags 3, then the times, track ID 1 and a reserved word.
        tkhd.U32(3); tkhd.U32(now); tkhd.U32(now); tkhd.U32(1); tkhd.U32(0);
        tkhd.U32(MovieDuration); tkhd.Zero(8); tkhd.U16(0); tkhd.U16(0); tkhd.U16(0); tkhd.U16(0);
        foreach (var m in Identity) tkhd.I32(m);
        // Width and height in 16.16 fixed point.
        tkhd.U32((uint)_width << 16); tkhd.U32((uint)_height << 16);

        // A single edit that spans the whole movie duration, starting at media time 0 at rate 1.0.
        var edit = new Writer(); edit.U32(0); edit.U32(1); edit.U32(MovieDuration); edit.U32(0); edit.U32(0x00010000);

        byte[] Mdhd()
        {
            var w = new Writer();
            w.U32(0); w.U32(now); w.U32(now); w.U32(_timescale);
            // Saturating, too: a long recording's duration can run past 32 bits.
            w.U32((uint)Math.Min(0xFFFFFFFFL, MediaDuration)); w.U16(Mp4Metadata.LanguageUnd); w.U16(0);
            return w.ToArray();
        }

        var hdlr = new Writer();
        // The handler name is written NUL-terminated.
        hdlr.U32(0); hdlr.U32(0); hdlr.Ascii("vide"); hdlr.Zero(12); hdlr.Ascii("Core Media Video"); hdlr.Zero(1);

        var vmhd = new Writer(); vmhd.U32(1); vmhd.Zero(8);
        var dref = new Writer(); dref.U32(0); dref.U32(1);
        var dinf = Mp4Box.Container("dinf", [Mp4Box.Container("dref", dref.ToArray(), [Mp4Box.Leaf("url ", [0, 0, 0, 1])])]);

        var stbl = Mp4Box.Container("stbl", [Stsd(), Stts()]);
        // The sync-sample table is written only when some sample isn't a sync sample; without it,
        // every sample counts as sync.
        if (_sync.Any(s => !s)) stbl.Children!.Add(Stss());
        stbl.Children!.Add(Stsc()); stbl.Children!.Add(Stsz());
        var chunks = (_sizes.Count + SamplesPerChunk - 1) / SamplesPerChunk;
        // The 8-byte header holds version/flags and a count of zero, followed by 4 zero bytes per
        // chunk for Finish to fill.
        stbl.Children!.Add(Mp4Box.Leaf("stco", new byte[8 + 4 * chunks]));   // re-filled at Finish

        var minf = Mp4Box.Container("minf", [Mp4Box.Leaf("vmhd", vmhd.ToArray()), dinf, stbl]);
        var mdia = Mp4Box.Container("mdia", [Mp4Box.Leaf("mdhd", Mdhd()), Mp4Box.Leaf("hdlr", hdlr.ToArray()), minf]);
        return Mp4Box.Container("trak", [Mp4Box.Leaf("tkhd", tkhd.ToArray()), Mp4Box.Container("edts", [Mp4Box.Leaf("elst", edit.ToArray())]), mdia]);
    }

    private Mp4Box Stsd()
    {
        var entry = new Writer();
        // Six reserved bytes, data reference index 1, then 16 bytes of pre-defined or reserved
        // fields.
        entry.Zero(6); entry.U16(1); entry.Zero(16);
        // Width and height are truncated to 16 bits here.
        entry.U16((ushort)_width); entry.U16((ushort)_height);
        entry.U32(0x00480000); entry.U32(0x00480000);          // 72 dpi
        entry.U32(0); entry.U16(1);                            // frame count
        // A 32-byte compressor name: a length byte, the text, then zero padding.
        const string Name = "H.264"; entry.Byte((byte)Name.Length); entry.Ascii(Name); entry.Zero(31 - Name.Length);
        // Depth 24 and a pre-defined value of -1.
        entry.U16(24); entry.U16(0xFFFF);

        var colr = new Writer();                               // BT.709 primaries, transfer and matrix; limited range
        colr.Ascii("nclx"); colr.U16(1); colr.U16(1); colr.U16(1); colr.Byte(0);
        // Pixel aspect ratio 1:1.
        var pasp = new Writer(); pasp.U32(1); pasp.U32(1);

        var avc1 = Mp4Box.Container("avc1", entry.ToArray(),
            [Mp4Box.Leaf("avcC", _avcC), Mp4Box.Leaf("colr", colr.ToArray()), Mp4Box.Leaf("pasp", pasp.ToArray())]);
        var w = new Writer(); w.U32(0); w.U32(1);
        return Mp4Box.Container("stsd", w.ToArray(), [avc1]);
    }

    private Mp4Box Stts()
    {
        var runs = new List<(uint count, uint delta)>();
        foreach (var d in _durations)
        {
            // Equal durations in a row merge into one run: 1000, 1000, 1001 becomes (2, 1000), (1,
            // 1001).
            if (runs.Count > 0 && runs[^1].delta == (uint)d) runs[^1] = (runs[^1].count + 1, (uint)d);
            else runs.Add((1, (uint)d));
        }
        var w = new Writer(); w.U32(0); w.U32((uint)runs.Count);
        foreach (var (count, delta) in runs) { w.U32(count); w.U32(delta); }
        return Mp4Box.Leaf("stts", w.ToArray());
    }

    private Mp4Box Stss()
    {
        var sync = new List<int>();
        for (var i = 0; i < _sync.Count; i++) if (_sync[i]) sync.Add(i + 1);   // sample numbers are 1-based
        var w = new Writer(); w.U32(0); w.U32((uint)sync.Count);
        foreach (var n in sync) w.U32((uint)n);
        return Mp4Box.Leaf("stss", w.ToArray());
    }

    private Mp4Box Stsc()
    {
        // Full chunks of 30, then a short one (or not — a multiple of 30 frames leaves none at all).
        var n = _sizes.Count;
        // An entry applies until the next entry's first chunk. For 65 samples this gives (chunk 1,
        // 30 samples) and (chunk 3, 5 samples), each with sample description 1.
        var full = n / SamplesPerChunk; var rest = n % SamplesPerChunk;
        var w = new Writer(); w.U32(0);
        var runs = new List<(uint first, uint samples)>();
        if (full > 0) runs.Add((1, SamplesPerChunk));
        if (rest > 0) runs.Add(((uint)(full + 1), (uint)rest));
        w.U32((uint)runs.Count);
        foreach (var (first, samples) in runs) { w.U32(first); w.U32(samples); w.U32(1); }
        return Mp4Box.Leaf("stsc", w.ToArray());
    }

    private Mp4Box Stsz()
    {
        // A default sample size of 0 means that a size for every sample follows.
        var w = new Writer(); w.U32(0); w.U32(0); w.U32((uint)_sizes.Count);
        foreach (var s in _sizes) w.U32((uint)s);
        return Mp4Box.Leaf("stsz", w.ToArray());
    }

    /// <summary>
    /// Accumulates big-endian fields in memory; Ascii writes its text without a terminator.
    /// </summary>
    private sealed class Writer
    {
        private readonly MemoryStream _s = new();
        public void Byte(byte v) => _s.WriteByte(v);
        public void U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); _s.Write(b); }
        public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); _s.Write(b); }
        public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); _s.Write(b); }
        public void Zero(int n) { for (var i = 0; i < n; i++) _s.WriteByte(0); }
        public void Ascii(string s) => _s.Write(System.Text.Encoding.ASCII.GetBytes(s));
        public byte[] ToArray() => _s.ToArray();
    }
}
