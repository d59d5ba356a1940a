using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

public partial struct ScratchDocument
{
    public sealed partial class NewerVersionException
    {
        /// <summary>
        /// The number goes both into the message and into Version, so callers can show it or test
        /// against it.
        /// </summary>
        public NewerVersionException(int version)
            : base($"The scratch pad was saved by a newer Clap (document version {version}).")
            => Version = version;
    }
}

/// <summary>
/// Reads and writes a whole <see cref="ScratchDocument"/>. Every key is optional and a missing one
/// keeps the new document's default; a version newer than this build reads is refused with
/// <see cref="ScratchDocument.NewerVersionException"/>. Writing gives the canonical `.cap` bytes.
/// </summary>
public sealed class ScratchDocumentJsonConverter : JsonConverter<ScratchDocument>
{
    public static ScratchDocument FromJson(JsonElement e)
    {
        // A non-object root is rejected before any default is built.
        ScratchJson.RequireObject(e);
        var doc = new ScratchDocument();

        if (ScratchJson.TryGetPresent(e, "version", out var version))
        {
            doc.Version = ScratchJson.Int(version);
            // The check follows the assignment, so a version equal to or below CurrentVersion is
            // kept as read.
            if (doc.Version > ScratchDocument.CurrentVersion) throw new ScratchDocument.NewerVersionException(doc.Version);
        }

        if (ScratchJson.TryGetPresent(e, "items", out var items))
        {
            if (items.ValueKind != JsonValueKind.Array) throw new JsonException("Expected to decode an array.");
            // The builder's capacity is the exact array length, which MoveToImmutable requires. It
            // throws when capacity and count differ.
            var builder = ImmutableArray.CreateBuilder<ScratchItem>(items.GetArrayLength());
            foreach (var item in items.EnumerateArray()) builder.Add(ScratchItemJsonConverter.FromJson(item));
            doc.Items = builder.MoveToImmutable();
        }

        if (ScratchJson.TryGetPresent(e, "viewport", out var viewport))
            doc.Viewport = ScratchViewportJsonConverter.FromJson(viewport);

        if (ScratchJson.TryGetPresent(e, "tool", out var tool))
            doc.Tool = ScratchJson.String(tool);

        if (ScratchJson.TryGetPresent(e, "styles", out var styles))
        {
            ScratchJson.RequireObject(styles);
            var map = ImmutableDictionary.CreateBuilder<string, ScratchStyle>();
            // Assigning through the indexer means a repeated style name keeps its last value.
            foreach (var p in styles.EnumerateObject()) map[p.Name] = ScratchStyleJsonConverter.FromJson(p.Value);
            doc.Styles = map.ToImmutable();
        }

        if (ScratchJson.TryGetPresent(e, "export", out var export))
            doc.Export = ScratchExportOptionsJsonConverter.FromJson(export);

        return doc;
    }

    public override ScratchDocument Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes exactly one JSON value from the reader.
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, ScratchDocument value, JsonSerializerOptions options)
    {
        // Writing re-parses the canonical encoding, so serializer output carries the same content
        // as ScratchPadJsonWriter.Encode.
        using var doc = JsonDocument.Parse(ScratchPadJsonWriter.Encode(value));
        doc.RootElement.WriteTo(writer);
    }
}
