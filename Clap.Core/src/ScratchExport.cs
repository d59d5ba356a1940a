using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// How a document is exported: the picture's background and its scale.
/// </summary>
[JsonConverter(typeof(ScratchExportOptionsJsonConverter))]
public record struct ScratchExportOptions : IEquatable<ScratchExportOptions>
{
    public ScratchExportBackground Background { get; set; }

    /// <summary>
    /// The picture's scale, in pixels per point. The decoder clamps it into [1, 4].
    /// </summary>
    public double Scale { get; set; }

    public ScratchExportOptions()
    {
        Background = ScratchExportBackground.Shown;
        // The same 2 is the decoder's fallback scale, so defaults survive a round trip.
        Scale = 2;
    }
}

/// <summary>
/// The <c>{ "background": "...", "scale": n }</c> form. A background that is missing or not
/// one of the options falls back to shown. A scale that is missing or not a number falls back
/// to 2. Either way the scale is clamped into [1, 4].
/// </summary>
public sealed class ScratchExportOptionsJsonConverter : JsonConverter<ScratchExportOptions>
{
    public static ScratchExportOptions FromJson(JsonElement e)
    {
        ScratchJson.RequireObject(e);

        var options = new ScratchExportOptions();

        if (ScratchJson.TryGetPresent(e, "background", out var background))
        {
            // An unknown background is skipped here and keeps the Shown default from the
            // constructor.
            try { options.Background = ScratchRawEnumConverter<ScratchExportBackground>.Parse(background); }
            catch (JsonException) { }
        }

        var scale = 2.0;

        if (ScratchJson.TryGetPresent(e, "scale", out var s))
        {
            // A scale that is not a number keeps 2.0 rather than failing the whole document.
            try { scale = ScratchJson.Double(s); } catch (JsonException) { }
        }

        // The clamp applies to read and to default values alike: 0.5 becomes 1, and 9 becomes 4.
        options.Scale = CGMath.Clamp(scale, 1.0, 4.0);

        return options;
    }

    public static void WriteTo(Utf8JsonWriter w, ScratchExportOptions o)
    {
        w.WriteStartObject();
        w.WriteString("background", ScratchRawEnumConverter<ScratchExportBackground>.Raw(o.Background));
        // The scale is written as stored; only reading clamps it.
        w.WriteNumber("scale", o.Scale);
        w.WriteEndObject();
    }

    public override ScratchExportOptions Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, ScratchExportOptions value, JsonSerializerOptions options)
      => WriteTo(writer, value);
}
