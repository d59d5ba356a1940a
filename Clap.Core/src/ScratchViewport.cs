using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// The scroll and the zoom of a document's canvas, stored apart from the items.
/// </summary>
/// <remarks>
/// A value type, like the style: a snapshot of this, and the copy that made it, can never
/// disagree by sharing a buffer.
/// </remarks>
[JsonConverter(typeof(ScratchViewportJsonConverter))]
public record struct ScratchViewport(CGPoint Center, double Zoom = 1) : IEquatable<ScratchViewport>
{
    /// <summary>
    /// A fresh viewport: the origin at a zoom of 1.
    /// </summary>
    public ScratchViewport()
      : this(CGPoint.Zero, 1)
    {
    }

    /// <summary>
    /// The lowest and the highest zoom.
    /// </summary>
    public static readonly (double, double) Zooms = (0.1, 8);
}

/// <summary>
/// The <c>{ "center": [x, y], "zoom": z }</c> form.
/// </summary>
public sealed class ScratchViewportJsonConverter : JsonConverter<ScratchViewport>
{
    /// <summary>
    /// Both keys are required; the zoom is taken as written, without clamping to Zooms.
    /// </summary>
    public static ScratchViewport FromJson(JsonElement e)
    {
        ScratchJson.RequireObject(e);

        return new ScratchViewport(
          ScratchJson.Point(ScratchJson.Required(e, "center")),
          ScratchJson.Double(ScratchJson.Required(e, "zoom")));
    }

    public static void WriteTo(Utf8JsonWriter w, ScratchViewport v)
    {
        w.WriteStartObject();
        w.WritePropertyName("center");
        // The centre is written through WritePoint, and it is not rounded to hundredths like item
        // coordinates.
        ScratchJson.WritePoint(w, v.Center);
        w.WriteNumber("zoom", v.Zoom);
        w.WriteEndObject();
    }

    public override ScratchViewport Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, ScratchViewport value, JsonSerializerOptions options)
      => WriteTo(writer, value);
}
