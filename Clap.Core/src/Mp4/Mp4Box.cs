using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Clap.Core.Mp4;

/// A box whose declared size doesn't fit the bytes it came in.
public sealed class Mp4Exception : Exception
{
    public Mp4Exception(string message) : base(message) { }
}

/// One box of the container: a four-character type, and either raw bytes or the boxes nested inside it.
///
/// A box is data: a header, then either opaque bytes or more boxes. A few well-known types carry fields of their own before their children — a sample entry's leading bytes, a `meta` box's version word — and those are kept in <see cref="Payload"/> unread.
public sealed class Mp4Box
{
    public string Type { get; set; }

    /// The bytes the box holds itself: the payload of a leaf box, or the leading fields of a container.
    public byte[] Payload { get; set; }

    /// The boxes nested inside, in file order; null for a leaf box. An empty list is a container with none.
    public List<Mp4Box> Children { get; set; }

    /// Where the box's first byte sat in the span it was parsed from; -1 for one built in code. Set by <see cref="Parse"/>.
    public long Offset { get; internal set; } = -1;

    /// A box's type is four characters, and an absent payload is an empty one, never null.
    public Mp4Box(string type, byte[] payload = null, List<Mp4Box> children = null)
    {
        // The type is written as exactly four Latin-1 bytes in the header, so any other length
        // would corrupt the layout.
        if (type.Length != 4) throw new System.ArgumentException("an MP4 box type is four characters", nameof(type));
        Type = type;
        Payload = payload ?? System.Array.Empty<byte>();
        Children = children;
    }

    public static Mp4Box Leaf(string type, byte[] payload) => new(type, payload, null);
    public static Mp4Box Container(string type, params Mp4Box[] children) => new(type, null, [.. children]);

    /// A container with payload of its own — a sample entry with its reserved bytes, or `meta` with its version word.
    public static Mp4Box Container(string type, byte[] fields, params Mp4Box[] children) => new(type, fields, [.. children]);

    public bool IsContainer { get => Children != null; }

    /// The first child of this type, null if there is none.
    public Mp4Box Child(string type) => Children?.FirstOrDefault(c => c.Type == type);

    /// The box at `path` below this one, by child type at each step.
    public Mp4Box Find(params string[] path)
    {
        Mp4Box box = this;
        foreach (var t in path)
        {
            box = box.Child(t);
            if (box == null) return null;
        }
        return box;
    }

    /// This box and every box below it, depth-first in file order.
    public IEnumerable<Mp4Box> Descendants()
    {
        yield return this;
        if (Children == null) yield break;
        foreach (var child in Children)
            foreach (var d in child.Descendants()) yield return d;
    }

    /// What serialising this box occupies.
    public long Size { get => ContentSize + 8 > uint.MaxValue ? ContentSize + 16 : ContentSize + 8; }

    private long ContentSize { get => Payload.Length + (Children?.Sum(c => c.Size) ?? 0); }

    /// Writes the box, header and all. Sizes are computed, never stored, so an edited tree cannot serialise to a lie.
    public void WriteTo(Stream s)
    {
        var content = ContentSize;
        Span<byte> header = stackalloc byte[16];
        // This test must match the one in Size, or a parent's computed size would disagree with
        // the bytes its child writes.
        if (content + 8 > uint.MaxValue)
        {
            BinaryPrimitives.WriteUInt32BigEndian(header, 1);
            Encoding.Latin1.GetBytes(Type.AsSpan(), header.Slice(4, 4));
            BinaryPrimitives.WriteUInt64BigEndian(header[8..], (ulong)(content + 16));
            s.Write(header);
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(content + 8));
            Encoding.Latin1.GetBytes(Type.AsSpan(), header.Slice(4, 4));
            s.Write(header[..8]);
        }
        s.Write(Payload);
        if (Children != null) foreach (var child in Children) child.WriteTo(s);
    }

    public byte[] ToArray()
    {
        using var ms = new MemoryStream();
        WriteTo(ms);
        return ms.ToArray();
    }

    public override string ToString() => $"{Type} ({Size} bytes" + (Children == null ? "" : $", {Children.Count} boxes") + ")";

    /// The boxes in <paramref name="data"/>, each with its children read when it is a known container. A trailing run of fewer than eight bytes is left unread rather than thrown on.
    public static List<Mp4Box> Parse(ReadOnlySpan<byte> data, string parent = null, long baseOffset = 0)
    {
        var boxes = new List<Mp4Box>();
        var at = 0;
        while (data.Length - at >= 8)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data[at..]);
            var type = Encoding.Latin1.GetString(data.Slice(at + 4, 4));
            var headerSize = 8;

            // A size of 1 means the real size is the 64-bit field after the type, so the header
            // grows to 16 bytes.
            if (size == 1)
            {
                if (data.Length - at < 16) throw new Mp4Exception($"The {type} box is cut short.");
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data[(at + 8)..]);
                headerSize = 16;
            }
            else if (size == 0) size = data.Length - at;   // extends to the end of the file

            // A declared size under the header length would never advance the loop; one past the
            // data would read out of range.
            if (size < headerSize || size > data.Length - at)
                throw new Mp4Exception($"The {type} box's size is wrong.");

            // The int casts depend on the span's length, which is int-bounded, and the check above
            // holds size to it.
            var content = data.Slice(at + headerSize, (int)size - headerSize);
            var box = Read(type, content, parent);
            box.Offset = baseOffset + at;
            // Children were read from the payload after the container's own fields, so shift them to this span.
            foreach (var d in box.Descendants().Skip(1)) d.Offset += box.Offset + headerSize + box.Payload.Length;
            boxes.Add(box);
            at += (int)size;
        }   // a tail shorter than a header ends the boxes
        return boxes;
    }

    private static Mp4Box Read(string type, ReadOnlySpan<byte> content, string parent)
    {
        var prefix = ContainerPrefix(type, parent, content);
        // A prefix longer than the content falls back to an opaque leaf instead of throwing.
        if (prefix is not { } p || p > content.Length) return new(type, content.ToArray());
        // Children are parsed with this type as their parent, so items inside `ilst` become
        // containers themselves.
        return new(type, content.Slice(0, p).ToArray(), Parse(content[p..], type));
    }

    /// Where a box's children begin within its payload, null if the box's bytes are opaque.
    private static int? ContainerPrefix(string type, string parent, ReadOnlySpan<byte> content) => parent == "ilst" ? 0 : type switch
    {
        // containers whose payload is children all the way down
        "moov" or "trak" or "mdia" or "minf" or "stbl" or "udta" or "edts" or "dinf" or "mvex" or "tref"
            or "sinf" or "schi" or "ilst" or "moof" or "traf" or "mfra" => 0,
        // `meta` carries one version word before its children — unless its first child's `hdlr` type sits right at the start
        "meta" => content.Length >= 8 && Encoding.Latin1.GetString(content.Slice(4, 4)) == "hdlr" ? 0 : 4,
        // sample tables: version and flags, an entry count — further boxes follow inside as boxes
        "stsd" or "dref" => 8,
        // protected entries are the originals with variant FourCCs, so the same prefixes
        "avc1" or "avc3" or "hvc1" or "hev1" or "encv" => 78,
        "mp4a" or "enca" => 28,
        _ => null,
    };
}
