/*
 * Decodes PNG bytes into a BGRA image and pulls out the file's metadata. Both paths send chunks
 * through ReadChunks, which checks each chunk's CRC, requires IHDR to come first, and fills one
 * shared PngMetadata; when pixels are wanted it also gathers every IDAT body into a single stream.
 * DecodePixels then inflates that stream one row at a time: it reads the filter byte, Unfilter
 * reverses the filter against the previous row, and Expand turns the raw samples into BGRA using
 * the palette and tRNS bytes kept from the walk. ReadMetadata instead streams the file, skipping
 * IDAT bodies and passing each other chunk to ReadChunks on its own.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Clap.Core.Imaging;

/// <summary>
/// Reads and writes PNGs: non-interlaced images at 8 bits per sample (and 1, 2 or 4 for grey and indexed),
/// decoded to BGRA. Anything else — interlaced, 16-bit, damaged — is rejected with a clear note.
/// </summary>
public static partial class Png
{
    public static BgraImage Decode(ReadOnlySpan<byte> data) => Decode(data, out _);

    public static BgraImage Decode(ReadOnlySpan<byte> data, out PngMetadata metadata)
    {
        // The walk fills this instance, so the header fields are set before DecodePixels reads
        // them.
        metadata = new();
        // IDAT chunks may be split anywhere, so their bodies are joined here into one zlib stream
        // before any inflating.
        using var idat = new MemoryStream();
        byte[]? palette = null, trns = null;

        ReadChunks(data, metadata, idat, ref palette, ref trns, wantPixels: true);
        if (idat.Length == 0) throw new PngException("The PNG has no image data.");

        // ReadChunks leaves the position at the end of what it wrote, so it must go back to 0 or
        // the inflater would see nothing.
        idat.Position = 0;
        return DecodePixels(metadata, idat, palette, trns);
    }

    /// <summary>
    /// Reads the whole file into memory, unlike ReadMetadata, which streams it.
    /// </summary>
    public static BgraImage Decode(string path) => Decode(File.ReadAllBytes(path));

    /// <summary>Metadata only — sizes, resolution, colour, any embedded description — read a chunk at a
    /// time without the image data ever being in memory.</summary>
    public static PngMetadata ReadMetadata(string path)
    {
        using var stream = File.OpenRead(path);
        var sig = new byte[8];
        stream.ReadExactly(sig);
        if (!sig.AsSpan().SequenceEqual(Signature)) throw new PngException("Not a PNG.");

        var m = new PngMetadata();
        byte[]? palette = null, trns = null;
        var head = new byte[8];
        while (true)
        {
            // Read may return fewer than 8 bytes at the end of the file; running out before IEND
            // is the only way this loop ends without a result.
            if (stream.Read(head, 0, 8) < 8) throw new PngException("The PNG ends early.");
            uint size = BinaryPrimitives.ReadUInt32BigEndian(head);
            string type = Encoding.ASCII.GetString(head, 4, 4);
            // The chunk length becomes an array size below, so anything above int.MaxValue is
            // refused before allocating.
            if (size > int.MaxValue) throw new PngException("A PNG chunk is too large.");
            // Skips the IDAT data and its 4-byte CRC without reading them, which keeps pixel data
            // out of memory.
            if (type == "IDAT") { stream.Seek(size + 4, SeekOrigin.Current); continue; }
            var body = new byte[size + 4];                        // data + crc
            stream.ReadExactly(body);
            // Rebuilds the chunk as length, type, data and CRC so ReadChunks can check the CRC and
            // dispatch it exactly as it does in a whole file.
            var whole = new byte[size + 12];
            head.CopyTo(whole, 0);
            body.CopyTo(whole, 8);
            // signed is false because this buffer holds one chunk with no signature; since m.Width
            // stays 0 until IHDR arrives, a first chunk other than IHDR still throws.
            ReadChunks(whole, m, null, ref palette, ref trns, wantPixels: false, signed: false);
            if (type == "IEND") break;
        }
        return m;
    }

    // ------------------------------------------------------------------ the walk -----

    /// <param name="signed">False when the data is a single chunk without the file signature.</param>
    private static void ReadChunks(ReadOnlySpan<byte> data, PngMetadata m, MemoryStream? idat,
        ref byte[]? palette, ref byte[]? trns, bool wantPixels, bool signed = true)
    {
        int p = 0;
        if (signed)
        {
            if (data.Length < 8 || !data[..8].SequenceEqual(Signature)) throw new PngException("Not a PNG.");
            p = 8;
        }
        // continuing a walk already underway, the header's been read; standing alone, it hasn't been yet
        bool haveHeader = m.Width > 0;

        while (p < data.Length)
        {
            // Every chunk needs at least 12 bytes: a 4-byte length, a 4-byte type and a 4-byte CRC
            // around its data.
            if (data.Length - p < 12) throw new PngException("The PNG ends early.");
            uint size = BinaryPrimitives.ReadUInt32BigEndian(data[p..]);
            if (size > int.MaxValue || data.Length - p - 12 < size) throw new PngException("The PNG ends early.");
            string type = Encoding.ASCII.GetString(data.Slice(p + 4, 4));
            ReadOnlySpan<byte> body = data.Slice(p + 8, (int)size);
            uint crc = BinaryPrimitives.ReadUInt32BigEndian(data[(p + 8 + (int)size)..]);
            // The CRC covers the type and data but not the length, hence the span starting at p +
            // 4.
            if (Crc32.Compute(data.Slice(p + 4, (int)size + 4)) != crc)
                throw new PngException($"The PNG is damaged (bad {type} checksum).");
            // Moves past the chunk before the switch, so a case that breaks early still leaves the
            // walk at the next chunk.
            p += 12 + (int)size;

            if (!haveHeader && type != "IHDR") throw new PngException("The PNG doesn't start with its header.");
            switch (type)
            {
                case "IHDR": ReadHeader(body, m); haveHeader = true; break;
                case "PLTE": palette = body.ToArray(); break;
                // Besides storing the bytes, a tRNS chunk marks the image as having alpha,
                // whatever the colour type.
                case "tRNS": trns = body.ToArray(); m.HasAlpha = true; break;
                case "IDAT": if (wantPixels && idat != null) idat.Write(body); break;
                case "IEND": return;
                case "sRGB": if (body.Length >= 1) m.SrgbIntent = body[0]; break;
                // gAMA holds the gamma times 100000, so a stored 45455 becomes 0.45455.
                case "gAMA": if (body.Length >= 4) m.Gamma = BinaryPrimitives.ReadUInt32BigEndian(body) / 100000.0; break;
                case "cHRM":
                    if (body.Length >= 32)
                    {
                        var c = new double[8];
                        // The eight values are white point x, y, then red, green and blue x, y,
                        // each scaled by 100000 like gAMA.
                        for (int i = 0; i < 8; i++) c[i] = BinaryPrimitives.ReadUInt32BigEndian(body[(i * 4)..]) / 100000.0;
                        m.Chromaticities = c;
                    }
                    break;
                case "iCCP":
                {
                    int nul = body.IndexOf((byte)0);
                    // The byte after the name is the compression method, so the compressed profile
                    // starts at nul + 2.
                    if (nul <= 0 || nul + 2 > body.Length) break;   // empty name or no compression method
                    m.IccName = Encoding.Latin1.GetString(body[..nul]);
                    try { m.IccProfile = Inflate(body[(nul + 2)..]); }
                    catch (InvalidDataException) { m.IccProfile = null; }
                    break;
                }
                case "pHYs":
                    if (body.Length >= 9)
                    {
                        m.PixelsPerUnitX = BinaryPrimitives.ReadUInt32BigEndian(body);
                        m.PixelsPerUnitY = BinaryPrimitives.ReadUInt32BigEndian(body[4..]);
                        // A unit byte of 1 means pixels per metre; any other value leaves the
                        // ratio without a unit.
                        m.PhysicalUnitIsMetre = body[8] == 1;
                    }
                    break;
                case "tEXt":
                {
                    // keyword, then the text as-is
                    int nul = body.IndexOf((byte)0);
                    if (nul <= 0) break;                              // empty or never-ending keyword
                    // TryAdd keeps the first chunk for a keyword and ignores later ones with the
                    // same keyword.
                    m.Text.TryAdd(Encoding.Latin1.GetString(body[..nul]), Encoding.Latin1.GetString(body[(nul + 1)..]));
                    break;
                }
                case "zTXt":
                {
                    // keyword, then a compression byte and deflate
                    int nul = body.IndexOf((byte)0);
                    if (nul <= 0 || nul + 2 > body.Length) break;
                    try
                    {
                        m.Text.TryAdd(Encoding.Latin1.GetString(body[..nul]), Encoding.Latin1.GetString(Inflate(body[(nul + 2)..])));
                    }
                    catch (InvalidDataException) { } // one bad chunk doesn't take the metadata with it
                    break;
                }
                case "iTXt": ReadInternationalText(body, m); break;
                    // indexed-background, sbit, hist, time, ... nothing the viewer acts on
            }
        }
        // A whole-file walk that runs out of chunks without meeting IEND is only an error when
        // pixels are wanted.
        if (signed && wantPixels) throw new PngException("The PNG ends early (no IEND).");
    }

    private static void ReadInternationalText(ReadOnlySpan<byte> body, PngMetadata m)
    {
        // keyword NUL, compression flag, compression method, language NUL, translated keyword NUL, then UTF-8
        int nul = body.IndexOf((byte)0);
        // Needs the compression flag and method bytes after the keyword, so the language tag
        // starts at nul + 3.
        if (nul <= 0 || nul + 3 > body.Length) return;
        string keyword = Encoding.Latin1.GetString(body[..nul]);
        // Only a flag of exactly 1 means the text is zlib-compressed; any other value is read as
        // plain UTF-8.
        bool compressed = body[nul + 1] == 1;
        ReadOnlySpan<byte> rest = body[(nul + 3)..];
        int after = rest.IndexOf((byte)0);
        if (after < 0) return;
        rest = rest[(after + 1)..];
        after = rest.IndexOf((byte)0);
        if (after < 0) return;
        rest = rest[(after + 1)..];
        try
        {
            m.Text.TryAdd(keyword, Encoding.UTF8.GetString(compressed ? Inflate(rest) : rest));
        }
        catch (InvalidDataException) { }
    }

    private static void ReadHeader(ReadOnlySpan<byte> body, PngMetadata m)
    {
        if (body.Length < 13) throw new PngException("The PNG's header is damaged.");
        uint w = BinaryPrimitives.ReadUInt32BigEndian(body), h = BinaryPrimitives.ReadUInt32BigEndian(body[4..]);
        // Zero sizes are refused, and so is anything that won't fit the int fields.
        if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue)
            throw new PngException("The PNG's size is invalid.");
        m.Width = (int)w; m.Height = (int)h;
        m.BitDepth = body[8]; m.ColorType = body[9];
        if (body[10] != 0 || body[11] != 0) throw new PngException("The PNG uses an unknown compression or filter method.");
        if (body[12] != 0) throw new PngException("Interlaced PNGs aren't supported.");
        // Grey and indexed images allow 1, 2, 4 or 8 bits; RGB, grey-alpha and RGBA allow only 8.
        bool supported = (m.ColorType, m.BitDepth) switch
        {
            (0, 1 or 2 or 4 or 8) => true,
            (3, 1 or 2 or 4 or 8) => true,
            (2 or 4 or 6, 8) => true,
            _ => false,
        };
        if (!supported)
            throw new PngException(m.BitDepth == 16
                ? "16-bit PNGs aren't supported."
                : $"PNG colour type {m.ColorType} at {m.BitDepth} bits isn't supported.");
        if (m.ColorType is 4 or 6) m.HasAlpha = true;
    }

    // ------------------------------------------------------------------ pixels -------

    private static BgraImage DecodePixels(PngMetadata m, Stream idat, byte[]? palette, byte[]? trns)
    {
        int w = m.Width, h = m.Height;
        // The BGRA result needs four bytes per pixel in one array, so the pixel count is checked
        // against the largest array the runtime allows.
        if ((long)w * h * 4 > Array.MaxLength) throw new PngException("The PNG is too large to open.");

        int channels = m.ColorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        int bitsPerPixel = channels * m.BitDepth;
        // Rounds up to whole bytes, e.g. a 10-pixel 1-bit grey row needs (10 + 7) / 8 = 2 bytes.
        int rowBytes = (int)(((long)w * bitsPerPixel + 7) / 8);       // unfiltered bytes per row
        // With sub-byte depths bitsPerPixel / 8 is 0, so filters reach back one byte instead.
        int bpp = Math.Max(1, bitsPerPixel / 8);                      // the filter's notion of "a pixel back"

        if (m.ColorType == 3 && palette == null) throw new PngException("The PNG has no palette.");

        var image = new BgraImage(w, h, null) { HasAlpha = m.HasAlpha, ColorSpace = m.ColorSpace };
        // prev starts as zeros, which is how the first row's Up, Average and Paeth filters read
        // the row above.
        var prev = new byte[rowBytes];
        var cur = new byte[rowBytes];
        var filterByte = new byte[1];

        using var inflater = new ZLibStream(idat, CompressionMode.Decompress);

        try
        {
            for (int y = 0; y < h; y++)
            {
                // Each row is one filter byte followed by rowBytes of filtered data; a short read
                // means the stream ran out.
                if (inflater.ReadAtLeast(filterByte, 1, false) < 1 || inflater.ReadAtLeast(cur, rowBytes, false) < rowBytes)
                    throw new PngException("The PNG's image data ends early.");

                Unfilter(filterByte[0], cur, prev, bpp);
                Expand(m, cur, image.Row(y), palette, trns);
                (prev, cur) = (cur, prev);
            }
        }
        catch (InvalidDataException ex) { throw new PngException("The PNG's image data is damaged (" + ex.Message + ")."); }

        return image;
    }

    /// <summary>Reverses one row's filter (spec §9), pixel by pixel reaching <paramref name="bpp"/> back.</summary>
    private static void Unfilter(byte type, Span<byte> cur, ReadOnlySpan<byte> prev, int bpp)
    {
        int n = cur.Length;
        switch (type)
        {
            case 0: break;
            case 1:
                // Byte addition wraps modulo 256, which is the arithmetic the PNG filters are
                // defined in.
                for (int i = bpp; i < n; i++) cur[i] += cur[i - bpp];
                break;
            case 2:
                for (int i = 0; i < n; i++) cur[i] += prev[i];
                break;
            case 3:
                // The sum is formed in int before halving, so 200 + 100 gives 150 rather than a
                // wrapped value.
                for (int i = 0; i < n; i++) cur[i] += (byte)(((i >= bpp ? cur[i - bpp] : 0) + prev[i]) >> 1);
                break;
            case 4:
                for (int i = 0; i < n; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    cur[i] += Paeth(a, b, c);
                }
                break;
            default: throw new PngException($"The PNG uses an unknown row filter ({type}).");
        }
    }

    internal static byte Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Picks whichever neighbour is closest to a + b - c, preferring a, then b; for a=10, b=20,
        // c=15 the estimate is 15, pc is 0, so c wins.
        return (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
    }

    /// <summary>One unfiltered row into BGRA.</summary>
    private static void Expand(PngMetadata m, ReadOnlySpan<byte> raw, Span<byte> o, byte[]? palette, byte[]? trns)
    {
        int w = m.Width;
        switch (m.ColorType)
        {
            case 6:   // RGBA — the swizzle is the whole job
                for (int i = 0, s = 0, d = 0; i < w; i++, s += 4, d += 4)
                {
                    o[d] = raw[s + 2]; o[d + 1] = raw[s + 1]; o[d + 2] = raw[s]; o[d + 3] = raw[s + 3];
                }
                break;
            case 2:   // RGB, optionally the one colour named in tRNS
            {
                // With -1 as the key, no byte can match, so every pixel stays opaque when tRNS is
                // missing or short.
                int r0 = -1, g0 = -1, b0 = -1;
                if (trns != null && trns.Length >= 6)
                { r0 = BinaryPrimitives.ReadUInt16BigEndian(trns); g0 = BinaryPrimitives.ReadUInt16BigEndian(trns.AsSpan(2)); b0 = BinaryPrimitives.ReadUInt16BigEndian(trns.AsSpan(4)); }
                for (int i = 0, s = 0, d = 0; i < w; i++, s += 3, d += 4)
                {
                    byte r = raw[s], g = raw[s + 1], b = raw[s + 2];
                    // Only a pixel equal to the tRNS colour in all three channels becomes
                    // transparent; all others are fully opaque.
                    o[d] = b; o[d + 1] = g; o[d + 2] = r; o[d + 3] = (r == r0 && g == g0 && b == b0) ? (byte)0 : (byte)255;
                }
                break;
            }
            case 4:   // gray with alpha
                for (int i = 0, s = 0, d = 0; i < w; i++, s += 2, d += 4)
                {
                    byte g = raw[s];
                    o[d] = g; o[d + 1] = g; o[d + 2] = g; o[d + 3] = raw[s + 1];
                }
                break;
            case 0:   // gray, at this depth's own shade steps
            {
                int key = trns != null && trns.Length >= 2 ? BinaryPrimitives.ReadUInt16BigEndian(trns) : -1;
                int bits = m.BitDepth, max = (1 << bits) - 1;
                for (int i = 0; i < w; i++)
                {
                    int sample = Sample(raw, i, bits);
                    // Stretches the sample to 0..255, so at 2 bits, where max is 3, a sample of 2
                    // gives 2 * 255 / 3 = 170.
                    byte g = (byte)(sample * 255 / max);
                    int d = i * 4;
                    o[d] = o[d + 1] = o[d + 2] = g;
                    // The tRNS key is compared at the image's own depth, before scaling.
                    o[d + 3] = sample == key ? (byte)0 : (byte)255;
                }
                break;
            }
            default: // indexed
            {
                // The check in DecodePixels ensures a palette exists for colour type 3, so it
                // can't be null here.
                int bits = m.BitDepth, entries = palette!.Length / 3;
                for (int i = 0; i < w; i++)
                {
                    int slot = Sample(raw, i, bits);
                    int d = i * 4;
                    if (slot < entries) { o[d] = palette[slot * 3 + 2]; o[d + 1] = palette[slot * 3 + 1]; o[d + 2] = palette[slot * 3]; }
                    else o[d] = o[d + 1] = o[d + 2] = 0;
                    // tRNS lists alpha per palette entry and may be shorter than the palette;
                    // entries it doesn't reach stay opaque.
                    o[d + 3] = trns != null && slot < trns.Length ? trns[slot] : (byte)255;
                }
                break;
            }
        }
    }

    /// <summary>Sample x of a sub-byte row — depths 1, 2, 4 pack several to a byte, high bits first.</summary>
    private static int Sample(ReadOnlySpan<byte> raw, int x, int bits)
    {
        if (bits == 8) return raw[x];
        int per = 8 / bits;
        byte b = raw[x / per];
        // For 2-bit samples there are 4 per byte, so x = 5 reads byte 1 with shift 8 - 2 * 2 = 4,
        // giving bits 5 and 4.
        int shift = 8 - bits * (x % per + 1);
        return (b >> shift) & ((1 << bits) - 1);
    }

    /// <summary>The most a compressed text or colour-profile chunk may inflate to; past it the
    /// chunk counts as bad.</summary>
    private const int MaxInflatedChunk = 8_000_000;

    /// <summary>
    /// Inflates one zlib-wrapped chunk body; callers catch InvalidDataException to drop just that
    /// chunk.
    /// </summary>
    private static byte[] Inflate(ReadOnlySpan<byte> z)
    {
        using var src = new MemoryStream(z.ToArray());
        using var inflater = new ZLibStream(src, CompressionMode.Decompress);
        using var dest = new MemoryStream();
        var buffer = new byte[81920];
        for (int n; (n = inflater.Read(buffer)) > 0; dest.Write(buffer, 0, n))
            if (dest.Length + n > MaxInflatedChunk) throw new InvalidDataException("A PNG chunk inflates past its limit.");
        return dest.ToArray();
    }

    /// <summary>
    /// The eight bytes every input must begin with, compared by ReadChunks and ReadMetadata.
    /// </summary>
    internal static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
}
