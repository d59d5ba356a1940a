namespace Clap.Media;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
///     Builds PNG chunks, inserts them into an encoded PNG, and reads the text chunks back.
/// </summary>
public static class PngChunks
{
    /// <summary>The CRC-32 table PNG chunks are checked against.</summary>
    private static readonly uint[] CrcTable = MakeTable();

    /// <summary>The eight-byte signature every PNG starts with.</summary>
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>The lookup table of table-driven CRC-32, for the reflected polynomial 0xEDB88320.</summary>
    private static uint[] MakeTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }

    /// <summary>The CRC-32 a chunk carries, over its type and payload.</summary>
    public static uint Crc(ReadOnlySpan<byte> data)
    {
        uint c = 0xFFFFFFFFu;
        foreach (byte b in data)
        {
            // Table-driven CRC-32 starts from all ones and inverts the result; "IEND" with no
            // payload gives 0xAE426082.
            c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        }

        return c ^ 0xFFFFFFFFu;
    }

    /// <summary>One chunk's bytes: length, the four-letter type, the payload, and that type-and-payload part's CRC.</summary>
    public static byte[] Chunk(string type, ReadOnlySpan<byte> data)
    {
        // The 12 extra bytes are the 4-byte length, 4-byte type and 4-byte CRC around the payload.
        byte[] chunk = new byte[data.Length + 12];
        BinaryPrimitives.WriteUInt32BigEndian(chunk, (uint)data.Length);
        // The type must be four ASCII characters to fill its four bytes.
        Encoding.ASCII.GetBytes(type, chunk.AsSpan(4, 4));
        data.CopyTo(chunk.AsSpan(8));
        // The CRC covers the type and payload but not the length field.
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), Crc(chunk.AsSpan(4, 4 + data.Length)));
        return chunk;
    }

    /// <summary>An <c>sRGB</c> chunk with the given rendering intent.</summary>
    public static byte[] Srgb(byte intent)
    {
        return Chunk("sRGB", new ReadOnlySpan<byte>(in intent));
    }

    /// <summary>A <c>tEXt</c> chunk: the keyword and the text in Latin-1, separated by a zero byte.</summary>
    public static byte[] Text(string keyword, string text)
    {
        const string type = "tEXt";

        // Latin-1 turns characters outside it into '?', and a zero byte inside the keyword would
        // end it early when read back.
        byte[] k = Encoding.Latin1.GetBytes(keyword), t = Encoding.Latin1.GetBytes(text);
        byte separator = 0;
        int at = 0;
        byte[] payload = new byte[k.Length + t.Length + 1];
        ReadOnlySpan<byte> keyword_span = k, separator_span = new(in separator), text_span = t;
        // Payload layout: keyword, one zero byte, then text, with no trailing terminator.
        keyword_span.CopyTo(new Span<byte>(payload).Slice(at, keyword_span.Length)); at += keyword_span.Length;
        separator_span.CopyTo(new Span<byte>(payload).Slice(at, 1)); at++;
        text_span.CopyTo(new Span<byte>(payload).Slice(at, text_span.Length)); at += text_span.Length;
        return Chunk(type, payload);
    }

    /// <summary>An uncompressed <c>iTXt</c> chunk with no language tag and no translated keyword; the text in UTF-8.</summary>
    public static byte[] InternationalText(string keyword, string text)
    {
        const string type = "iTXt";

        List<byte> data = [];
        data.AddRange(Encoding.Latin1.GetBytes(keyword));
        data.Add(0); // keyword terminator
        // The first zero is the keyword's end; the next two mark the chunk as uncompressed.
        data.Add(0); // uncompressed
        data.Add(0); // compression method (the only defined one)
        data.Add(0); // empty language tag
        data.Add(0); // empty translated keyword
        data.AddRange(Encoding.UTF8.GetBytes(text)); // literal data
        return Chunk(type, data.ToArray());
    }

    /// <summary>
    ///     Inserts <paramref name="chunks"/> right after the first chunk, the IHDR; an <c>sRGB</c> chunk already in the
    ///     file is dropped when one is inserted.
    /// </summary>
    public static byte[] InsertAfterHeader(byte[] png, IReadOnlyList<byte[]> chunks)
    {
        // Input shorter than eight bytes throws from AsSpan rather than giving
        // InvalidDataException.
        if (!png.AsSpan(0, 8).SequenceEqual(Signature))
        {
            throw new InvalidDataException("not a PNG");
        }

        // Chunk types are read from bytes 4 to 7 of each incoming chunk, so every chunk must be
        // built with its 8-byte header.
        var incoming = chunks.Select(c => Encoding.ASCII.GetString(c, 4, 4)).ToHashSet();
        using var output = new MemoryStream(png.Length + chunks.Sum(c => c.Length));
        output.Write(Signature);
        int at = 8;
        bool inserted = false;
        while (at + 12 <= png.Length)
        {
            Span<byte> span = png.AsSpan(at);
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(span);
            string ahead = Encoding.ASCII.GetString(png, at + 4, 4);
            // A length that runs past the end of the file throws here instead of stopping the
            // loop.
            Span<byte> chunk = png.AsSpan(at, 12 + length);
            // Only an existing sRGB chunk is dropped, and only when an sRGB chunk is being
            // inserted; every other chunk is copied, duplicates included.
            if (!incoming.Contains(ahead) || ahead != "sRGB")
            {
                output.Write(chunk);
            }

            // The new chunks go after the first chunk read, which PNG requires to be IHDR.
            if (inserted == false)
            {
                foreach (byte[] added in chunks)
                {
                    output.Write(added);
                }

                inserted = true;
            }

            at += 12 + length;
        }

        return output.ToArray();
    }

    /// <summary>The <c>tEXt</c> and uncompressed <c>iTXt</c> chunks of a PNG, keyword to text; later keywords win.</summary>
    public static Dictionary<string, string> ReadText(ReadOnlySpan<byte> png)
    {
        Dictionary<string, string> text = [];
        int at = 8;
        while (at + 12 <= png.Length)
        {
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.Slice(at));
            // A truncated chunk ends the scan, so text already read is still returned.
            if (at + 12 + length > png.Length)
            {
                break;
            }

            string type = Encoding.ASCII.GetString(png.Slice(at + 4, 4));
            ReadOnlySpan<byte> data = png.Slice(at + 8, length);
            if (type is "tEXt" or "iTXt")
            {
                int separator = data.IndexOf((byte)0);
                // A keyword must be non-empty: a separator at index 0 skips the chunk.
                if (separator > 0)
                {
                    string keyword = Encoding.Latin1.GetString(data[..separator]);
                    if (type == "tEXt")
                    {
                        text[keyword] = Encoding.Latin1.GetString(data[(separator + 1)..]);
                    }
                    else if (data.Length > separator + 2 && data[separator + 1] == 0)
                    {
                        ReadOnlySpan<byte> after = data[(separator + 3)..]; // past the compression flag and method
                        int languageEnd = after.IndexOf((byte)0);
                        if (languageEnd >= 0)
                        {
                            after = after[(languageEnd + 1)..];
                            int translatedEnd = after.IndexOf((byte)0);
                            if (translatedEnd >= 0)
                            {
                                text[keyword] = Encoding.UTF8.GetString(after[(translatedEnd + 1)..]);
                            }
                        }
                    }
                }
            }

            // Chunks after IEND are ignored.
            if (type == "IEND")
            {
                break;
            }

            at += 12 + length;
        }

        return text;
    }

    /// <summary>The chunk types in order of appearance.</summary>
    public static List<string> Types(ReadOnlySpan<byte> png)
    {
        List<string> types = [];
        int at = 8;
        // Unlike ReadText, this loop has no length check or IEND stop, so a chunk past the end
        // throws rather than ending the list.
        while (at + 12 <= png.Length)
        {
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.Slice(at));
            types.Add(Encoding.ASCII.GetString(png.Slice(at + 4, 4)));
            at += 12 + length;
        }

        return types;
    }
}
