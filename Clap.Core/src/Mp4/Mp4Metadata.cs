namespace Clap.Core.Mp4;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Reading and writing container metadata — the software/encoder tag. Writing replaces any
/// <c>swre</c> box in <c>moov/udta</c> (adding <c>udta</c> if needed) and leaves everything else as it was.
/// Reading looks at <c>moov/udta</c> (<c>swre</c>, <c>©swr</c>, then <c>meta/ilst/©too</c>) and then at the
/// QuickTime <c>moov/meta</c> keys.</summary>
public static class Mp4Metadata
{
    /// <summary>MP4 metadata language — undetermined ("und").</summary>
    public const ushort LanguageUnd = 21956;

    public static Mp4Box SoftwareBox(string software)
    {
        var text = Encoding.UTF8.GetBytes(software);
        // The first four bytes stay zero for version and flags, the language sits at offset 4, and
        // the trailing zero byte is the NUL terminator.
        var p = new byte[6 + text.Length + 1];   // version, flags, language, text, NUL — no BOM
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), LanguageUnd);
        text.CopyTo(p, 6);
        return Mp4Box.Leaf("swre", p);
    }

    public static void SetSoftware(Mp4Box moov, string software)
    {
        if (moov.Type != "moov" || moov.Children is null) throw new ArgumentException("not a moov box", nameof(moov));
        var udta = moov.Child("udta") ?? Mp4Box.Container("udta");
        if (udta.Children is null) udta.Children = new List<Mp4Box>();
        // A newly created udta is only attached here, leaving an existing one where it already
        // was.
        if (!moov.Children.Contains(udta)) moov.Children.Add(udta);
        // Any existing swre box is dropped first, so repeated stamping never leaves duplicates.
        udta.Children!.RemoveAll(b => b.Type == "swre");
        udta.Children.Add(SoftwareBox(software));
    }

    /// <summary>Convenience: read, change, write back.</summary>
    public static void WriteSoftware(string path, string software, Func<bool>? cancelled = null)
        => Mp4File.RewriteMoov(path, m => SetSoftware(m, software), true, cancelled);

    public static string? ReadSoftware(string path)
    {
        try { return ReadSoftware(Mp4File.ReadMoov(path)); }
        catch (Exception ex) when (ex is Mp4Exception or IOException or UnauthorizedAccessException) { return null; }
    }

    public static string? ReadSoftware(Mp4Box moov)
    {
        // MP4 user data first, then QuickTime's ©swr atom, then iTunes-style metadata, then the
        // QuickTime MOV's own metadata box.
        var udta = moov.Child("udta");
        if (udta?.Child("swre") is { } swre && UserDataString(swre.Payload, iso: true) is { } fromSwre) return fromSwre;
        if (udta?.Child("\u00a9swr") is { } swr && UserDataString(swr.Payload, iso: false) is { } fromSwr) return fromSwr;
        if (udta?.Find("meta", "ilst", "\u00a9too", "data") is { } item && ItemString(item.Payload) is { } fromItem) return fromItem;
        if (moov.Child("meta") is { } meta && QuickTimeMetadata(meta, "com.apple.quicktime.software") is { } fromMeta) return fromMeta;
        return null;
    }

    /// <summary>User data text — ISO: version/flags and language, then UTF-8 up to a NUL, or UTF-16 after a
    /// BOM; QuickTime: a 16-bit length and a language code, then the text.</summary>
    private static string? UserDataString(byte[] p, bool iso)
    {
        // ISO user data starts with zero version and flags; otherwise the payload is read as
        // QuickTime's length-prefixed form.
        if (iso && p.Length >= 6 && p[0] == 0 && p[1] == 0 && p[2] == 0 && p[3] == 0)
        {
            var s = p.AsSpan(6);
            if (s.Length >= 2 && s[0] == 0xFE && s[1] == 0xFF)
                return Encoding.BigEndianUnicode.GetString(s[2..]).TrimEnd('\0');
            var nul = s.IndexOf((byte)0);
            return Encoding.UTF8.GetString(nul >= 0 ? s[..nul] : s);
        }
        if (p.Length >= 4)
        {
            var len = BinaryPrimitives.ReadUInt16BigEndian(p);
            // The stated length must fit after the 4-byte header, or the payload falls through to
            // the fallback.
            if (len <= p.Length - 4) return Encoding.UTF8.GetString(p, 4, len).TrimEnd('\0');
        }
        // An ISO payload that fits neither layout is decoded whole; a QuickTime payload with no
        // valid length yields null.
        return iso && p.Length > 0 ? Encoding.UTF8.GetString(p).TrimEnd('\0') : null;
    }

    /// <summary>An iTunes <c>data</c> box: type/locale, then text.</summary>
    private static string? ItemString(byte[] p)
    {
        if (p.Length < 8) return null;
        // The low 24 bits hold the well-known type; the top byte is ignored.
        var type = BinaryPrimitives.ReadUInt32BigEndian(p) & 0xFFFFFF;
        return type == 1 ? Encoding.UTF8.GetString(p, 8, p.Length - 8) : null;   // 1 = UTF-8
    }

    /// <summary>Finds <paramref name="key"/> in the <c>keys</c> box and returns the text of the <c>ilst</c>
    /// item whose type is that key's 1-based index.</summary>
    private static string? QuickTimeMetadata(Mp4Box meta, string key)
    {
        if (meta.Child("keys")?.Payload is not { Length: >= 8 } keys || meta.Child("ilst") is not { } ilst) return null;
        var count = (int)BinaryPrimitives.ReadUInt32BigEndian(keys.AsSpan(4));
        var o = 8;
        for (var index = 1; index <= count && o + 8 <= keys.Length; index++)
        {
            var size = (int)BinaryPrimitives.ReadUInt32BigEndian(keys.AsSpan(o));
            // A key entry smaller than its own header or running past the box makes the whole
            // table unreadable, so the lookup stops.
            if (size < 8 || o + size > keys.Length) return null;
            if (Encoding.UTF8.GetString(keys, o + 8, size - 8) == key)
            {
                // ilst items in a QuickTime meta box are named by the key's 1-based index as a
                // big-endian four-byte type, e.g. index 3 becomes bytes 00 00 00 03.
                var id = Encoding.Latin1.GetString([(byte)(index >> 24), (byte)(index >> 16), (byte)(index >> 8), (byte)index]);
                return ilst.Children?.FirstOrDefault(b => b.Type == id)?.Child("data") is { } data ? ItemString(data.Payload) : null;
            }
            o += size;
        }
        return null;
    }
}
