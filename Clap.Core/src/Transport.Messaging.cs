using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Clap.Core;

/// The browser wire format. A 4-byte LITTLE-endian payload length then one
/// UTF-8 JSON object, in each direction — Chrome may send more than one
/// message per stream, so the length is trusted instead of scanning for `}`.
public static class NativeMessaging
{
    /// <summary>
    /// 64 MB cap on a declared incoming length, checked before any body buffer is allocated.
    /// </summary>
    public const int MaxIncoming = 64 * 1024 * 1024;
    /// Chrome kills the host outright at 1 MB; refuse early rather than frame it.
    public const int MaxOutgoing = 1024 * 1024;

    public sealed class Failure : Exception
    {
        public FailureKind Kind { get; }
        public long Size { get; }
        /// <summary>
        /// The message holds only the kind and the size, never the payload.
        /// </summary>
        private Failure(FailureKind kind, long size) : base(kind == FailureKind.TooLarge ? $"tooLarge({size})" : "badJSON")
        { Kind = kind; Size = size; }

        // `Size` carries the rejected length so a caller can tell how big it was.
        public static Failure TooLarge(long n) => new(FailureKind.TooLarge, n);
        public static Failure BadJson() => new(FailureKind.BadJson, 0);
    }
    public enum FailureKind { TooLarge, BadJson }

    /// null at end of input.
    public static JsonObject? Read(Stream input)
    {
        var header = ReadExactly(input, 4);
        if (header is null) return null;
        // Unsigned, so a header with the top bit set reads as a large length and is caught by the
        // cap instead of turning negative.
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(header);

        if (length > MaxIncoming) throw Failure.TooLarge(length);

        var body = ReadExactly(input, (int)length);
        // A stream that ends partway through a body is treated as end of input, not as a failure.
        if (body is null) return null;
        return Parse(body);
    }

    public static byte[] Frame(JsonObject message)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(SwiftJson.Write(message, SwiftJsonFormatting.None));
        // A message over the limit is refused outright rather than split.
        if (body.Length >= MaxOutgoing) throw Failure.TooLarge(body.Length);

        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, checked((uint)body.Length));
        body.CopyTo(frame, 4);
        return frame;
    }

    /// Splits a byte stream. Chrome may concatenate several messages into one
    /// piece; a trailing incomplete message is left out.
    public static List<JsonObject> Split(ReadOnlySpan<byte> stream)
    {
        var messages = new List<JsonObject>();
        int i = 0;
        while (i + 4 <= stream.Length)
        {
            long length = BinaryPrimitives.ReadUInt32LittleEndian(stream[i..]);
            // Compared in long arithmetic, so a large declared length cannot overflow the sum and
            // slip past this check.
            if (i + 4 + length > stream.Length) break;
            // A complete frame that is not a JSON object makes Parse throw, and the whole call
            // fails with nothing returned.
            messages.Add(Parse(stream.Slice(i + 4, (int)length)));
            i += 4 + (int)length;
        }
        return messages;
    }

    private static JsonObject Parse(ReadOnlySpan<byte> body)
    {
        try
        {
            // Valid JSON that is not an object, such as an array or a number, also counts as
            // BadJson.
            return JsonNode.Parse(body) as JsonObject ?? throw Failure.BadJson();
        }
        catch (JsonException) { throw Failure.BadJson(); }
    }

    /// Reads `n` bytes or reports the stream ended. A short read is normal on
    /// pipes and must not be mistaken for end of input.
    private static byte[]? ReadExactly(Stream s, int n)
    {
        var buffer = new byte[n];
        int got = 0;
        while (got < n)
        {
            int read = s.Read(buffer, got, n - got);
            if (read <= 0) return null;
            got += read;
        }
        return buffer;
    }
}
