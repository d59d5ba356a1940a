namespace Clap.Core.Mp4;

using System.Buffers.Binary;

using System.Text;



/// <summary>

/// Where one of a movie's media data chunks starts, how long it plays, and whether it can be decoded

/// on its own, as read from the track's sample tables.

/// </summary>

public readonly record struct Mp4Sample(

    long Offset, int Size, long DecodeTime, long Duration, int CompositionOffset, bool IsSync) {

    /// <summary>When it should appear on screen.</summary>

    public long PresentationTime => DecodeTime + CompositionOffset;

}



/// <summary>

/// A track: one video, audio, subtitle or other stream in the movie.

/// </summary>

public sealed class Mp4Track {

    public int TrackId { get; init; }

    public string Handler { get; init; } = "";

    public uint Timescale { get; init; }

    public ulong Duration { get; init; }

    /// <summary>The four-character code of the track's media, such as avc1, mp4a or tx3g.</summary>

    public string Codec { get; init; } = "";

    /// <summary>The frame size, for a video track.</summary>

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>The H.264 configuration, for an avc1 track.</summary>

    public byte[]? AvcC { get; init; }

    /// <summary>The samples, in decode order.</summary>

    public IReadOnlyList<Mp4Sample> Samples { get; init; } = [];

    /// <summary>True when not every sample can be decoded on its own (a sync table exists).</summary>

    public bool HasSyncTable { get; init; }

    /// <summary>True when the chunk offsets are 64 bits wide.</summary>

    public bool Uses64BitOffsets { get; init; }

    /// <summary>
    /// For example, a Duration of 90000 at a Timescale of 600 is 150 seconds. A zero timescale
    /// gives 0 rather than a division by zero.
    /// </summary>
    public double Seconds => Timescale == 0 ? 0 : (double)Duration / Timescale;

}



/// <summary>

/// Reads and rewrites the structure of an MP4 file: its top-level boxes, the movie header, and its

/// tracks as tables of samples.

/// </summary>

public static class Mp4File {

    /// <summary>The file's top-level boxes with where each one is, in order.</summary>

    public static List<Mp4TopBox> ReadTopLevel(string path) {

        using var s = File.OpenRead(path);

        return ReadTopLevel(s);

    }



    /// <summary>Top-level boxes from a movie file's own bytes.</summary>

    public static List<Mp4TopBox> ReadTopLevel(Stream s) {

        var tops = new List<Mp4TopBox>();

        long end = s.Length;

        long at = 0;

        Span<byte> h = stackalloc byte[16];

        // Fewer than 8 bytes left at the end can't hold a box header and are ignored.
        while (end - at >= 8) {

            s.Position = at;

            s.ReadExactly(h[..8]);

            long size = BinaryPrimitives.ReadUInt32BigEndian(h);

            string type = Encoding.Latin1.GetString(h.Slice(4, 4));

            int size1 = 8;

            // A size of 1 means a 64-bit size follows the type, making the header 16 bytes.
            if (size == 1) {

                if (end - at < 16) throw new Mp4Exception($"The {type} box is cut short.");

                s.ReadExactly(h.Slice(8, 8));

                size = (long)BinaryPrimitives.ReadUInt64BigEndian(h.Slice(8));

                size1 = 16;

            }

            else if (size == 0) {

                size = end - at; // until the end of the file

            }

            // A size smaller than its header would stop the loop from moving forward. This also
            // catches a 64-bit size that became negative when cast.
            if (size < size1 || size > end - at) throw new Mp4Exception($"The {type} box's size is wrong.");

            tops.Add(new Mp4TopBox(type, at, size, size1));

            at += size;

        }

        return tops;

    }



    /// <summary>The movie header; throws when the file has none.</summary>

    public static Mp4Box ReadMoov(string path) {

        using var s = File.OpenRead(path);

        var moov = ReadTopLevel(s).FirstOrDefault(b => b.Type == "moov");

        // When there is no moov, FirstOrDefault gives the default entry, whose Type is null.
        if (moov.Type == null) throw new Mp4Exception("The file has no movie header (moov).");

        return ReadBox(s, moov);

    }



    static Mp4Box ReadBox(Stream s, Mp4TopBox box) {

        // A box is read into one byte array, whose length can't exceed int.MaxValue.
        if (box.Size > int.MaxValue) throw new Mp4Exception($"The {box.Type} box is too large to read.");

        var b = new byte[box.Size];

        s.Position = box.Offset;

        s.ReadExactly(b);

        var list = Mp4Box.Parse(b, null, box.Offset);

        if (list.Count != 1) throw new Mp4Exception($"The {box.Type} box couldn't be read.");

        return list[0];

    }



    /// <summary>The movie's tracks, each with the table that says where its media is.</summary>

    public static List<Mp4Track> ReadTracks(string path) => ReadTracks(ReadMoov(path));



    /// <summary>The same, from a header that is already read, so it isn't read twice.</summary>

    public static List<Mp4Track> ReadTracks(Mp4Box moov) {

        var list = new List<Mp4Track>();

        foreach (var trak in moov.Children ?? []) {

            if (trak.Type != "trak") continue;

            // Version 1 of the header keeps 64-bit times, so the track id is read after them

            var tkhd = trak.Child("tkhd")?.Payload ?? [];

            int id = tkhd.Length >= 16

                ? (int)BinaryPrimitives.ReadUInt32BigEndian(tkhd.AsSpan(tkhd[0] == 1 ? 20 : 12))

                : 0;

            var mdhd = trak.Find("mdia", "mdhd")?.Payload ?? [];

            uint timescale = 0;

            ulong duration = 0;

            // Any version other than 0 is read as version 1, where the two times before the
            // timescale are 64-bit and the duration is too.
            if (mdhd.Length >= 24 && mdhd[0] == 0) {

                timescale = BinaryPrimitives.ReadUInt32BigEndian(mdhd.AsSpan(12));

                duration = BinaryPrimitives.ReadUInt32BigEndian(mdhd.AsSpan(16));

            } else if (mdhd.Length >= 32) {

                timescale = BinaryPrimitives.ReadUInt32BigEndian(mdhd.AsSpan(20));

                duration = BinaryPrimitives.ReadUInt64BigEndian(mdhd.AsSpan(24));

            }

            // The handler: vide, soun, subt, text, tmcd...

            var hdlr = trak.Find("mdia", "hdlr")?.Payload ?? [];

            // The handler type follows 4 bytes of version and flags and 4 pre-defined bytes.
            string handler = hdlr.Length >= 12 ? Encoding.Latin1.GetString(hdlr, 8, 4) : "";

            // The sample description holds the codec and, for video, the size

            var stbl = trak.Find("mdia", "minf", "stbl");

            // Only the first sample description is used.
            var sample = stbl?.Child("stsd")?.Children is { Count: > 0 } d ? d[0] : null;

            int width = 0, height = 0;

            var sp = sample?.Payload;

            // 78 bytes is the fixed part of a visual sample entry.
            if (sp != null && sp.Length >= 78 && handler == "vide") {

                // After the 8-byte header, the visual sample entry: 16 reserved bytes, then the size

                width = BinaryPrimitives.ReadUInt16BigEndian(sp.AsSpan(24));

                height = BinaryPrimitives.ReadUInt16BigEndian(sp.AsSpan(26));

            }

            var samples = stbl == null ? [] : ReadSamples(stbl);

            list.Add(new Mp4Track {

                TrackId = id,

                Handler = handler,

                Timescale = timescale,

                Duration = duration,

                Codec = sample?.Type ?? "",

                Width = width,

                Height = height,

                AvcC = sample?.Child("avcC")?.Payload,

                Samples = samples,

                HasSyncTable = stbl?.Child("stss") != null,

                Uses64BitOffsets = stbl?.Child("co64") != null

            });

        }

        return list;

    }



    /// <summary>

    /// The samples a track's table describes: sizes, times, chunk offsets and which samples start

    /// a decodable part.

    /// </summary>

    static List<Mp4Sample> ReadSamples(Mp4Box stbl) {

        var stsz = stbl.Child("stsz")?.Payload ?? [];

        if (stsz.Length < 12) return [];

        uint fixedSize = BinaryPrimitives.ReadUInt32BigEndian(stsz.AsSpan(4));

        // A nonzero fixed size means stsz has no per-sample entries, and the count at byte 8 is
        // the only source.
        int count = fixedSize != 0

            ? (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(stsz.AsSpan(8)), (uint)int.MaxValue)

            : Entries(stsz, 12, 4);

        var sizes = new int[count];

        for (int i = 0; i < count; i++)

            sizes[i] = (int)(fixedSize != 0 ? fixedSize : BinaryPrimitives.ReadUInt32BigEndian(stsz.AsSpan(12 + 4 * i)));



        // Decode times, durations and composition offsets

        var dts = new long[count];

        var dur = new long[count];

        var stts = stbl.Child("stts")?.Payload ?? [];

        if (stts.Length >= 8) {

            int n = Entries(stts, 8, 8);

            long t = 0;

            // Each stts entry is a run of samples with the same duration. For example,
            // (3,1000),(1,500) gives decode times 0, 1000, 2000 and 3000. Samples past the table
            // keep time and duration 0.
            for (int i = 0, j = 0; j < n && i < count; j++) {

                uint reps = BinaryPrimitives.ReadUInt32BigEndian(stts.AsSpan(8 + 8 * j));

                uint d1 = BinaryPrimitives.ReadUInt32BigEndian(stts.AsSpan(12 + 8 * j));

                for (uint k = 0; k < reps && i < count; k++, i++) {

                    dts[i] = t;

                    dur[i] = d1;

                    t += d1;

                }

            }

        }

        var cto = new int[count];

        var ctts = stbl.Child("ctts")?.Payload;

        if (ctts != null && ctts.Length >= 8) {

            int n = Entries(ctts, 8, 8);

            for (int i = 0, j = 0; j < n && i < count; j++) {

                uint reps = BinaryPrimitives.ReadUInt32BigEndian(ctts.AsSpan(8 + 8 * j));

                int off = BinaryPrimitives.ReadInt32BigEndian(ctts.AsSpan(12 + 8 * j));

                for (uint k = 0; k < reps && i < count; k++, i++) cto[i] = off;

            }

        }

        // Which samples start a decodable part; without a table, all of them

        var sync = new bool[count];

        var stss = stbl.Child("stss")?.Payload;

        if (stss != null && stss.Length >= 8) {

            int n = Entries(stss, 8, 4);

            for (int j = 0; j < n; j++) {

                // Sample numbers in stss start at 1. Numbers outside the track are skipped.
                int s = (int)BinaryPrimitives.ReadUInt32BigEndian(stss.AsSpan(8 + 4 * j)) - 1;

                if (s >= 0 && s < count) sync[s] = true;

            }

        } else {

            Array.Fill(sync, true);

        }

        // Where the samples are in the file; the chunk table says how many samples in each chunk

        var chunks = ChunkOffsets(stbl);

        var stsc = stbl.Child("stsc")?.Payload ?? [];

        var map = new List<(int First, int Per)>();

        if (stsc.Length >= 8) {

            int n = Entries(stsc, 8, 12);

            for (int i = 0; i < n; i++)

                map.Add(((int)BinaryPrimitives.ReadUInt32BigEndian(stsc.AsSpan(8 + 12 * i)),

                    (int)BinaryPrimitives.ReadUInt32BigEndian(stsc.AsSpan(12 + 12 * i))));

        }

        var offsets = new long[count];

        for (int chunk = 0, s = 0; chunk < chunks.Length && s < count; chunk++) {

            int per = 0;

            // Chunk numbers in stsc start at 1 and apply from that chunk on, so the last entry
            // with First at or below this chunk counts. For example, (1,4),(3,2) gives chunks 1
            // and 2 four samples each, and chunk 3 onward two.
            foreach (var m in map) if (m.First <= chunk + 1) per = m.Per;

            long o = chunks[chunk];

            // Samples in a chunk lie back to back. For example, a chunk at 5000 with sizes 100 and
            // 200 gives offsets 5000 and 5100.
            for (int k = 0; k < per && s < count; k++, s++) { offsets[s] = o; o += sizes[s]; }

        }

        var list = new List<Mp4Sample>(count);

        for (int i = 0; i < count; i++)

            list.Add(new Mp4Sample(offsets[i], sizes[i], dts[i], dur[i], cto[i], sync[i]));

        return list;

    }



    /// <summary>

    /// How many entries of <paramref name="width"/> bytes a table holds from <paramref name="first"/> on:

    /// the count stored just before them, as far as the payload actually has them.

    /// </summary>

    static int Entries(byte[] p, int first, int width) {

        uint n = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(first - 4));

        // The stored count is capped at what the payload holds. For example, a count of 1000 with
        // 40 bytes after first and width 8 gives 5. The payload must be at least first bytes long.
        return (int)Math.Min(n, (uint)((p.Length - first) / width));

    }



    static long[] ChunkOffsets(Mp4Box stbl) {

        // When both tables exist, co64 wins.
        var co64 = stbl.Child("co64")?.Payload;

        if (co64 != null && co64.Length >= 8) {

            int n = Entries(co64, 8, 8);

            var offsets = new long[n];

            for (int i = 0; i < n; i++)

                offsets[i] = (long)BinaryPrimitives.ReadUInt64BigEndian(co64.AsSpan(8 + 8 * i));

            return offsets;

        }

        var stco = stbl.Child("stco")?.Payload;

        if (stco != null && stco.Length >= 8) {

            int n = Entries(stco, 8, 4);

            var offsets = new long[n];

            for (int i = 0; i < n; i++)

                offsets[i] = BinaryPrimitives.ReadUInt32BigEndian(stco.AsSpan(8 + 4 * i));

            return offsets;

        }

        return [];

    }



    /// <summary>
    /// Cancellation is checked once per 1 MiB block.
    /// </summary>
    const int CopyBlock = 1 << 20;



    /// <summary>

    /// Writes a copy of the file with its header at the front, so the movie opens and

    /// seeks at once. Only the offsets inside the header change; the media is copied as it is.

    /// </summary>

    public static void Faststart(string input, string output) => Rewrite(input, output, null, true);



    /// <summary>Same, but stops with an <see cref="OperationCanceledException"/> when <paramref name="cancelled"/> turns true.</summary>

    public static void Faststart(string input, string output, Func<bool> cancelled)

        => Rewrite(input, output, null, true, cancelled);



    /// <summary>True when the file keeps its header after the media - slow to open and to seek.</summary>

    public static bool MoovIsAfterMedia(string path) {

        var tops = ReadTopLevel(path);

        int moov = tops.FindIndex(b => b.Type == "moov");

        int mdat = tops.FindIndex(b => b.Type == "mdat");

        if (moov < 0 || mdat < 0) throw new Mp4Exception("The file has no index or no media.");

        // Only the first moov and the first mdat are compared.
        return moov > mdat;

    }



    /// <summary>

    /// Edits the header in place when it's the last thing in the file, then truncates the file

    /// there. Nothing in front of it moves.

    /// Returns false when the header isn't last - use <see cref="RewriteMoov(string, Action{Mp4Box}, bool, Func{bool})"/>.

    /// </summary>

    public static bool ReplaceTrailingMoov(string path, Action<Mp4Box> edit) {

        // No one else can open the file while it is truncated and rewritten.
        using var s = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var tops = ReadTopLevel(s);

        int moov = tops.FindIndex(b => b.Type == "moov");

        if (moov < 0) throw new Mp4Exception("The file has no movie header (moov).");

        // If anything followed the header, a longer header would overwrite it.
        if (moov != tops.Count - 1) return false;

        var box = ReadBox(s, tops[moov]);

        // The edit runs before anything is truncated, so an exception from it leaves the file as
        // it was.
        edit(box);

        // The header is last, so cutting the file at its start and writing it again handles a new
        // header of any length.
        s.SetLength(tops[moov].Offset);

        s.Position = tops[moov].Offset;

        box.WriteTo(s);

        return true;

    }



    /// <summary>

    /// Copies the file to another path with <paramref name="edit"/> applied to the movie header - the

    /// way to remove or change a stream - and, when <paramref name="moovFirst"/> is on, with the

    /// header moved in front of the media. The chunk offsets are redone to suit, and when something

    /// doesn't fit in 32 bits they are rewritten as 64-bit ones; copying file to file.

    /// </summary>

    public static void RewriteMoov(string input, string output, Action<Mp4Box> edit,

                                   bool moovFirst = false, Func<bool>? cancelled = null)

        => Rewrite(input, output, edit, moovFirst, cancelled);



    /// <summary>Same, rewriting the file's own path: a temporary copy and then a move over it.</summary>

    public static void RewriteMoov(string path, Action<Mp4Box> edit,

                                   bool moovFirst = false, Func<bool>? cancelled = null) {

        // The temporary file goes in the same directory so the move replaces the file on the same
        // volume. The random name keeps concurrent rewrites apart.
        var tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".",

                               ".snappy-" + Guid.NewGuid().ToString("D").ToUpperInvariant() + ".mp4");

        // If the rewrite fails or is cancelled, the move never happens, the original is untouched
        // and the copy is removed. A failed delete is ignored so the first exception is the one
        // that surfaces.
        try { Rewrite(path, tmp, edit, moovFirst, cancelled); File.Move(tmp, path, true); }

        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { } }

    }



    static void Rewrite(string input, string output, Action<Mp4Box>? edit,

                        bool moovFirst, Func<bool>? cancelled = null) {

        // FileMode.Create below would truncate the output while the input is still being read, so
        // the same file can't be both.
        if (string.Equals(Path.GetFullPath(input), Path.GetFullPath(output),

                          StringComparison.OrdinalIgnoreCase))

            throw new ArgumentException("rewrite into another file", nameof(output));

        using var src = File.OpenRead(input);

        var tops = ReadTopLevel(src);

        int moov = tops.FindIndex(b => b.Type == "moov");

        if (moov < 0) throw new Mp4Exception("The file has no movie header (moov).");

        var box = ReadBox(src, tops[moov]);

        edit?.Invoke(box);

        // The order the top-level boxes are written in

        var order = Enumerable.Range(0, tops.Count).ToList();

        if (moovFirst) {

            int mdat = tops.FindIndex(b => b.Type == "mdat");

            // Since mdat comes before moov here, removing moov doesn't shift mdat's index.
            // Inserting there puts the header just ahead of the first mdat.
            if (mdat >= 0 && mdat < moov) { order.Remove(moov); order.Insert(mdat, moov); }

        }

        // The chunk offsets, wherever they are (they differ for video, audio, subtitles...)

        var offBoxes = box.Descendants()

            .Where(b => b.Type is "stco" or "co64")

            .Select(b => (B: b, Offs: OffsetsOf(b))).ToList();

        // The two only work out together: the header can change size when an offset passes 4 GiB, and

        // moving it changes the distances. Iterate to a fixed point (three passes is plenty, and changes

        // nothing for a save that isn't near 4 GiB where the header then grows by 4 bytes).

        for (int pass = 0; pass < 3; pass++) {

            // This is read again on every pass, because the tables set in the previous pass may
            // have changed the header's length.
            long moovSize = box.Size;

            var delta = new long[tops.Count];

            long p = 0;

            // The shift of each top-level box is its new position minus its old one. For example,
            // ftyp at 0 (32 bytes), mdat at 32 (1000) and moov at 1032 (500), with moov put first,
            // give ftyp 0, moov -1000 and mdat +500.
            foreach (int i in order) { delta[i] = p - tops[i].Offset; p += (i == moov ? moovSize : tops[i].Size); }

            bool grew = false;

            foreach (var (b, offs) in offBoxes) {

                var fixedOffs = offs.Select(o => {

                    // Each offset is placed by the top-level box that held it in the source file
                    // and moves with that box. An offset that falls in no box is kept as it is.
                    // The offsets are read from the tables once, before the passes, so every pass
                    // starts from the original values and the shifts never add up twice.
                    int t = tops.FindIndex(b => o >= b.Offset && o < b.Offset + b.Size);

                    return t < 0 ? o : o + delta[t];

                }).ToArray();

                grew |= SetOffsets(b, fixedOffs);

            }

            // A table that became co64 stays co64, so each table can grow only once. The loop
            // settles when a pass widens nothing.
            if (!grew) break;

        }

        using var dst = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None);

        var buf = new byte[CopyBlock];

        foreach (int i in order) {

            // Only the header comes from the edited box. Every other box is copied byte for byte.
            if (i == moov) { box.WriteTo(dst); continue; }

            src.Position = tops[i].Offset;

            long left = tops[i].Size;

            while (left > 0) {

                // A file can be an hour long; copying it whole can't be the only way out

                if (cancelled != null && cancelled()) throw new OperationCanceledException();

                // Read can return fewer bytes than asked, so the loop runs until the box is fully
                // copied.
                int got = src.Read(buf, 0, (int)Math.Min(buf.Length, left));

                if (got <= 0) throw new Mp4Exception("The file ended early.");

                dst.Write(buf, 0, got);

                left -= got;

            }

        }

    }



    static long[] OffsetsOf(Mp4Box b) {

        var p = b.Payload;

        if (p.Length < 8) return [];

        int n = Entries(p, 8, b.Type == "co64" ? 8 : 4);

        var o = new long[n];

        for (int i = 0; i < n; i++)

            o[i] = b.Type == "co64"

                ? (long)BinaryPrimitives.ReadUInt64BigEndian(p.AsSpan(8 + 8 * i))

                : BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(8 + 4 * i));

        return o;

    }



    /// <summary>

    /// Sets a table of chunk offsets, as a 32-bit one when it fits (<c>stco</c>) and a 64-bit one

    /// when it doesn't (<c>co64</c>). Returns true when it grows - it then has to be re-laid out for

    /// the header's size to have changed.

    /// </summary>

    internal static bool SetOffsets(Mp4Box b, long[] offsets) {

        // An existing co64 table is kept 64-bit even when every offset would fit in 32. The header
        // therefore never shrinks between passes, and the layout can't swing back and forth.
        bool need64 = b.Type == "co64" || offsets.Any(o => o > uint.MaxValue);

        bool grew = need64 && b.Type == "stco";

        // The layout is 4 bytes of version and flags (left zero), a 4-byte count, then the
        // entries. For example, 10 offsets give 48 bytes as stco or 88 as co64.
        var p = new byte[8 + offsets.Length * (need64 ? 8 : 4)];

        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(4), (uint)offsets.Length);

        for (int i = 0; i < offsets.Length; i++) {

            if (need64) BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(8 + 8 * i), (ulong)offsets[i]);

            else BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(8 + 4 * i), (uint)offsets[i]);

        }

        b.Type = need64 ? "co64" : "stco";

        b.Payload = p;

        return grew;

    }

}
