/*
 * Encodes an image to PNG one row at a time. The constructor writes the signature, IHDR and the
 * colour and metadata chunks. WriteRow converts each BGRA row to RGB or RGBA, chooses a filter and
 * feeds the row to a zlib stream, whose output IdatStream gathers into IDAT chunks of up to 256
 * KiB. Finish must come after exactly height rows: it closes the zlib stream, writes the last IDAT
 * and then IEND. Between calls only two row buffers and five candidate buffers are kept, so memory
 * grows with the width, not the height.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Clap.Core.Imaging;

/// <summary>
/// Streams rows of a large image to a PNG without ever holding the whole image in memory.
///
/// Each row gets whichever of the five PNG filters gives the smallest sum of absolute filtered values.
/// </summary>
public sealed class PngWriter : IDisposable
{
    private readonly Stream _out;
    private readonly int _width;
    private readonly int _height;
    private readonly bool _alpha;
    /// <summary>
    /// Bytes per output pixel: 4 for RGBA, 3 for RGB. Filtering also uses it as the distance back
    /// to the left neighbour.
    /// </summary>
    private readonly int _bpp;
    /// <summary>
    /// Unfiltered output row length; for example, width 100 without alpha gives 300.
    /// </summary>
    private readonly int _rowBytes;

    /// <summary>
    /// The previous row's unfiltered bytes. It starts all zero, so the first row's Up, Average and
    /// Paeth filters see the zero row above that PNG assumes.
    /// </summary>
    private byte[] _prev;
    private byte[] _raw;
    /// <summary>
    /// One buffer per filter type. Each holds the filter-type byte followed by the filtered row, so
    /// the chosen one is written unchanged.
    /// </summary>
    private readonly byte[][] _candidates;

    private readonly IdatStream _idat;
    private readonly ZLibStream _zlib;

    private int _rows;
    private bool _finished;

    public PngWriter(Stream output, int width, int height, PngWriteOptions? options = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        PngWriteOptions opts = options ?? new PngWriteOptions();
        _out = output;
        _width = width;
        _height = height;
        _alpha = opts.HasAlpha;
        _bpp = _alpha ? 4 : 3;
        _rowBytes = width * _bpp;
        _prev = new byte[_rowBytes];
        _raw = new byte[_rowBytes];
        _candidates = [new byte[_rowBytes + 1], new byte[_rowBytes + 1], new byte[_rowBytes + 1], new byte[_rowBytes + 1], new byte[_rowBytes + 1]];

        _out.Write(Png.Signature);
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(header[4..], (uint)height);
        header[8] = 8;                       // bit depth
        header[9] = (byte)(_alpha ? 6 : 2);  // RGBA or RGB
        // Compression, filter and interlace methods are all 0: deflate, adaptive filtering, no
        // interlacing.
        header[10] = 0;
        header[11] = 0;
        header[12] = 0;
        WriteChunk(_out, "IHDR", header);

        // An ICC profile is embedded only for a non-sRGB colour space that has profile bytes;
        // every other case is tagged sRGB.
        if (opts.Color is { IsSrgb: false, Icc: { } icc } color)
        {
            byte[] name = Encoding.Latin1.GetBytes(Keyword(color.Description));
            byte[] compressed = Deflate(icc);
            // iCCP body: the keyword, a zero separator, a zero compression-method byte, then the
            // zlib profile. Both zero bytes come from the new array.
            byte[] body = new byte[name.Length + 2 + compressed.Length];
            name.CopyTo(body, 0);
            compressed.CopyTo(body, name.Length + 2);
            WriteChunk(_out, "iCCP", body);
        }
        else
        {
            // Rendering intent 0, perceptual.
            WriteChunk(_out, "sRGB", [0]);
            // gAMA and cHRM carry the values PNG pairs with sRGB, for decoders that ignore sRGB;
            // each is stored as an integer times 100000.
            Span<byte> gamma = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(gamma, 45455);
            WriteChunk(_out, "gAMA", gamma);
            Span<byte> chromaticities = stackalloc byte[32];
            uint[] points = [31270, 32900, 64000, 33000, 30000, 60000, 15000, 6000];
            for (int i = 0; i < points.Length; i++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(chromaticities[(i * 4)..], points[i]);
            }
            WriteChunk(_out, "cHRM", chromaticities);
        }

        // Physical size is written only for a positive scale. Example: 72 dots per inch per scale
        // at scale 2 gives 144 dpi, and 144 / 0.0254 is about 5669 pixels per metre on both axes.
        if (opts.Scale is double scale && scale > 0)
        {
            uint perMetre = (uint)CGMath.Rounded(opts.DotsPerInchPerScale * scale / 0.0254);
            Span<byte> phys = stackalloc byte[9];
            BinaryPrimitives.WriteUInt32BigEndian(phys, perMetre);
            BinaryPrimitives.WriteUInt32BigEndian(phys[4..], perMetre);
            phys[8] = 1;  // unit: metre
            WriteChunk(_out, "pHYs", phys);
        }

        if (opts.Software is { } software)
        {
            WriteText(_out, "Software", software);
        }
        if (opts.Description is { } description)
        {
            WriteText(_out, "Description", description);
        }

        // These streams are created after every header chunk, so all pixel data follows the
        // headers in the file.
        _idat = new IdatStream(_out);
        _zlib = new ZLibStream(_idat, opts.Compression, leaveOpen: true);
    }

    public int RowsWritten => _rows;

    /// <summary><paramref name="bgra"/> is one row, <c>width * 4</c> bytes, B G R A.</summary>
    public void WriteRow(ReadOnlySpan<byte> bgra)
    {
        if (_finished)
        {
            throw new InvalidOperationException("PNG already finished");
        }
        // Rows past the height are refused here, and Finish refuses fewer, so exactly height rows
        // reach the file.
        if (_rows >= _height)
        {
            throw new InvalidOperationException("more rows than the PNG's height");
        }
        // Longer spans are accepted; only the first width * 4 bytes are read.
        if (bgra.Length < _width * 4)
        {
            throw new ArgumentException("row too short", nameof(bgra));
        }

        // Reorders BGRA to PNG's RGB(A): source bytes 2, 1 and 0 become R, G and B. Without alpha
        // the A byte is dropped and the destination moves 3 bytes per pixel.
        byte[] raw = _raw;
        if (_alpha)
        {
            for (int x = 0, s = 0, d = 0; x < _width; x++, s += 4, d += 4)
            {
                raw[d] = bgra[s + 2];
                raw[d + 1] = bgra[s + 1];
                raw[d + 2] = bgra[s];
                raw[d + 3] = bgra[s + 3];
            }
        }
        else
        {
            for (int x = 0, s = 0, d = 0; x < _width; x++, s += 4, d += 3)
            {
                raw[d] = bgra[s + 2];
                raw[d + 1] = bgra[s + 1];
                raw[d + 2] = bgra[s];
            }
        }

        // Filter fills all five candidates from raw and prev and returns the index of the one to
        // write.
        int best = Filter(raw, _prev);
        // The chosen candidate already starts with its filter-type byte, so all rowBytes + 1 bytes
        // go to zlib. The swap that follows makes this row _prev without copying and reuses the
        // old buffer for the next row.
        _zlib.Write(_candidates[best]);
        (_prev, _raw) = (raw, _prev);
        _rows++;
    }

    /// <summary><paramref name="bgra"/>  is <paramref name="count"/> rows, tightly packed at <c>width * 4</c> bytes.</summary>
    public void WriteRows(ReadOnlySpan<byte> bgra, int count)
    {
        // Rows are cut at consecutive width * 4 offsets. If bgra holds fewer than count rows,
        // Slice throws.
        int stride = _width * 4;
        for (int i = 0; i < count; i++)
        {
            WriteRow(bgra.Slice(i * stride, stride));
        }
    }

    public void Finish()
    {
        // A second Finish does nothing.
        if (_finished)
        {
            return;
        }
        // With too few rows this throws and the writer stays unfinished.
        if (_rows != _height)
        {
            throw new PngException($"Only {_rows} of {_height} rows were written.");
        }
        _zlib.Dispose();  // writes the Adler trailer
        // The zlib trailer is written into the IDAT buffer when the zlib stream closes, so this
        // flush must come after it. It writes the last partial IDAT before IEND.
        _idat.Flush();
        WriteChunk(_out, "IEND", []);
        _out.Flush();
        _finished = true;
    }

    public void Dispose()
    {
        // Without Finish this only closes the zlib stream. Nothing writes the IDAT buffer or IEND
        // here, and the caller's output stream is never disposed.
        if (!_finished)
        {
            _zlib.Dispose();
        }
    }

    /// <summary>
    /// Computes all five PNG filters (None, Sub, Up, Average, Paeth) in one pass and scores each by
    /// the sum of its bytes read as signed values.
    /// </summary>
    private int Filter(byte[] raw, byte[] prev)
    {
        int bpp = _bpp;
        int n = _rowBytes;
        byte[] a = _candidates[0], b = _candidates[1], c = _candidates[2], p = _candidates[3], q = _candidates[4];
        a[0] = 0; b[0] = 1; c[0] = 2; p[0] = 3; q[0] = 4;
        long sa = 0, sb = 0, sc = 0, sp = 0, sq = 0;
        for (int i = 0; i < n; i++)
        {
            byte x = raw[i];
            // Bytes of the first pixel have no left or upper-left neighbour, and PNG counts those
            // as 0.
            int left = i < bpp ? 0 : raw[i - bpp];
            int up = prev[i];
            int upleft = i < bpp ? 0 : prev[i - bpp];
            // The byte cast wraps subtraction modulo 256, as PNG filters require, and Average
            // takes floor((left + up) / 2) through the shift.
            byte fa = x, fb = (byte)(x - left), fc = (byte)(x - up), fp = (byte)(x - ((left + up) >> 1)), fq = (byte)(x - Png.Paeth(left, up, upleft));
            a[i + 1] = fa; b[i + 1] = fb; c[i + 1] = fc; p[i + 1] = fp; q[i + 1] = fq;
            // Reading the byte as sbyte makes 255 count as -1, so small changes in either
            // direction score low; 0xFE scores 2, not 254.
            sa += Math.Abs((int)(sbyte)fa);
            sb += Math.Abs((int)(sbyte)fb);
            sc += Math.Abs((int)(sbyte)fc);
            sp += Math.Abs((int)(sbyte)fp);
            sq += Math.Abs((int)(sbyte)fq);
        }
        // Strict < keeps the first minimum, so ties go to the earlier filter.
        int best = 0;
        long bestValue = sa;
        if (sb < bestValue)
        {
            best = 1;
            bestValue = sb;
        }

        if (sc < bestValue)
        {
            best = 2;
            bestValue = sc;
        }

        if (sp < bestValue)
        {
            best = 3;
            bestValue = sp;
        }

        if (sq < bestValue)
        {
            best = 4;
            bestValue = sq;
        }

        return best;
    }

    /// <summary>A PNG keyword: printable Latin-1 only, trimmed, 1 to 79 characters.</summary>
    private static string Keyword(string s)
    {
        // Keeps printable ASCII and Latin-1 161 to 255, then trims. Control characters, 160 and
        // anything above Latin-1 are dropped, and a description left empty falls back to "ICC
        // profile".
        string keyword = new string(s.Where(ch => ch is (>= ' ' and <= '~') or (>= (char)161 and <= (char)255)).ToArray()).Trim();
        if (keyword.Length == 0)
        {
            keyword = "ICC profile";
        }
        return keyword.Length <= 79 ? keyword : keyword[..79];
    }

    /// <summary>A <c>tEXt</c> chunk when the text fits Latin-1, otherwise an uncompressed <c>iTXt</c> chunk in UTF-8.</summary>
    private static void WriteText(Stream s, string keyword, string text)
    {
        // If every character is at most 255, each maps to one Latin-1 byte and tEXt is used. One
        // higher character, such as a CJK letter, sends the whole text to iTXt.
        if (text.All(ch => ch <= 255))
        {
            byte[] key = Encoding.Latin1.GetBytes(keyword);
            byte[] value = Encoding.Latin1.GetBytes(text);
            // tEXt body: the keyword, one zero separator from the new array, then the text.
            byte[] body = new byte[key.Length + 1 + value.Length];
            key.CopyTo(body, 0);
            value.CopyTo(body, key.Length + 1);
            WriteChunk(s, "tEXt", body);
            return;
        }

        byte[] iKey = Encoding.Latin1.GetBytes(keyword);
        byte[] iValue = Encoding.UTF8.GetBytes(text);
        // iTXt body: the keyword and its null, a compression flag of 0, a compression method of 0,
        // an empty language tag with its null and an empty translated keyword with its null. These
        // are five zero bytes left in the new array, followed by the UTF-8 text.
        byte[] iBody = new byte[iKey.Length + 5 + iValue.Length];
        iKey.CopyTo(iBody, 0);
        iValue.CopyTo(iBody, iKey.Length + 5);
        WriteChunk(s, "iTXt", iBody);
    }

    /// <summary>
    /// The inner using closes the zlib stream before ToArray, so its final block and trailer are in
    /// the buffer.
    /// </summary>
    private static byte[] Deflate(ReadOnlySpan<byte> data)
    {
        using MemoryStream buffer = new();
        using (ZLibStream zlib = new(buffer, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(data);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Chunk layout: the big-endian body length, four ASCII type bytes, the body, then a CRC over
    /// the type and body but not the length.
    /// </summary>
    internal static void WriteChunk(Stream s, string type, ReadOnlySpan<byte> body)
    {
        Span<byte> header = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)body.Length);
        Encoding.ASCII.GetBytes(type.AsSpan(), header[4..]);
        s.Write(header);
        s.Write(body);
        // The CRC starts at all ones, carries its running value from the type bytes over the body,
        // and is inverted at the end.
        uint crc = Crc32.Update(uint.MaxValue, header[4..]);
        crc = Crc32.Update(crc, body) ^ uint.MaxValue;
        Span<byte> trailer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(trailer, crc);
        s.Write(trailer);
    }

    /// <summary>
    /// A write-only stream that gathers compressed bytes and writes each full 256 KiB (1 &lt;&lt;
    /// 18) buffer as one IDAT chunk; Flush writes whatever remains.
    /// </summary>
    private sealed class IdatStream(Stream output) : Stream
    {
        private Stream _out = output;
        private readonly byte[] _buffer = new byte[1 << 18];
        private int _used;

        public override void Write(byte[] buffer, int offset, int count)
            => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> data)
        {
            // Large writes are split across buffer fills. For example, 300 KiB into an empty
            // buffer writes one 256 KiB IDAT and keeps 44 KiB.
            while (data.Length > 0)
            {
                int take = Math.Min(data.Length, _buffer.Length - _used);
                data[..take].CopyTo(_buffer.AsSpan(_used));
                _used += take;
                data = data[take..];
                if (_used == _buffer.Length)
                {
                    Emit();
                }
            }
        }

        private void Emit()
        {
            // An empty buffer writes no chunk, so Flush never writes a zero-length IDAT.
            if (_used == 0)
            {
                return;
            }
            WriteChunk(_out, "IDAT", _buffer.AsSpan(0, _used));
            _used = 0;
        }

        public override void Flush() => Emit();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Length, position, reading and seeking throw; only sequential writes work.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
