/*
 * Holds the JSON readers and writers for a colour, a stroke point, a binding and a style, all of
 * which appear inside an item's JSON. Colour, point and binding are strict: a value that can't be
 * read throws a JsonException. The style reads each key through Lenient, which turns an absent or
 * unreadable key into the value a fresh style has. When writing, the style leaves out each key
 * that equals a fresh style's value, so that default comes back on reading. Every class has a Read
 * method that parses a JsonDocument and hands its root to FromJson.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// Reads a <see cref="ScratchColor" /> from its JSON text (a hex string), and writes one back
/// as that text.
/// </summary>
public sealed class ScratchColorJsonConverter : JsonConverter<ScratchColor>
{
    public static ScratchColor FromJson(JsonElement e)
    {
        var hex = ScratchJson.String(e);

        // FromHex gives null for text it can't read, and that null becomes a JsonException. Inside
        // a style, Lenient catches that exception and keeps the fresh colour; anywhere else it
        // propagates.
        return ScratchColor.FromHex(hex) is { } color
          ? color
          : throw new JsonException($"not a colour: {hex}");
    }

    public override ScratchColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromJson(doc.RootElement);
    }

    /// <summary>
    /// Writes Hex, the same string form that FromJson reads back.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ScratchColor value, JsonSerializerOptions options)
      => writer.WriteStringValue(value.Hex);
}

/// <summary>
/// Reads a <see cref="ScratchPoint" /> as its JSON array --- x, y, then pressure if it is
/// there (an omitted pressure is 0.5).
/// </summary>
public sealed class ScratchPointJsonConverter : JsonConverter<ScratchPoint>
{
    public static ScratchPoint FromJson(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Expected to decode an array.");
        }

        var count = e.GetArrayLength();
        // An empty array and a one-element array both throw. Any element after the third is never
        // read.
        if (count < 2)
        {
            throw new JsonException("Unkeyed container is at end.");
        }

        var x = ScratchJson.Double(e[0]);
        var y = ScratchJson.Double(e[1]);
        // For example, [10, 20] reads as pressure 0.5 and [10, 20, 0.8] reads as pressure 0.8.
        var pressure = count == 2 ? 0.5 : ScratchJson.Double(e[2]);
        return new ScratchPoint(x, y, pressure);
    }

    // Coordinates are rounded to hundredths on the way out; a pressure of 0.5 is left out.
    public static void WriteTo(Utf8JsonWriter w, ScratchPoint value)
    {
        w.WriteStartArray();
        w.WriteNumberValue(ScratchPoint.Hundredths(value.X));
        w.WriteNumberValue(ScratchPoint.Hundredths(value.Y));
        // The check uses the unrounded pressure. A P of 0.501 is therefore written as a third
        // element, rounded, even though that rounded value may come out as 0.5.
        if (value.P != 0.5)
        {
            w.WriteNumberValue(ScratchPoint.Hundredths(value.P));
        }

        w.WriteEndArray();
    }

    public override ScratchPoint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, ScratchPoint value, JsonSerializerOptions options)
      => WriteTo(writer, value);
}

/// <summary>
/// Reads a <see cref="ScratchBinding" /> --- the item id, the anchor, and whether the
/// binding is exact, in that order --- and writes one back in the same order.
/// </summary>
public sealed class ScratchBindingJsonConverter : JsonConverter<ScratchBinding>
{
    public static ScratchBinding FromJson(JsonElement e)
    {
        ScratchJson.RequireObject(e);

        // All three keys go through Required, and none falls back. Since the item reader calls
        // this for startBinding and endBinding, a bad binding makes the whole item fail.
        return new(
          ScratchJson.Uuid(ScratchJson.Required(e, "item")),
          ScratchJson.Point(ScratchJson.Required(e, "anchor")),
          ScratchJson.Bool(ScratchJson.Required(e, "exact")));
    }

    public static void WriteTo(Utf8JsonWriter w, ScratchBinding value)
    {
        w.WriteStartObject();
        w.WritePropertyName("item");
        ScratchJson.WriteUuid(w, value.Item);
        w.WritePropertyName("anchor");
        ScratchJson.WritePoint(w, value.Anchor);
        w.WriteBoolean("exact", value.Exact);
        w.WriteEndObject();
    }

    public override ScratchBinding Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, ScratchBinding value, JsonSerializerOptions options)
      => WriteTo(writer, value);
}

/// <summary>
/// Reads a <see cref="ScratchStyle" />, leniently: an absent key or one that cannot be
/// decoded falls back to the same key of a fresh style (an absent font size stays unset).
/// </summary>
/// <remarks>
/// Lenient, unlike the rest of this model: one odd key does not cost a shape its whole look.
/// </remarks>
public sealed class ScratchStyleJsonConverter : JsonConverter<ScratchStyle>
{
    public static ScratchStyle FromJson(JsonElement e)
    {
        // Leniency is per key only. A style value that is not an object still fails here, and in
        // an item that failure reaches the item reader.
        ScratchJson.RequireObject(e);
        // The fresh style supplies every fallback. WriteTo compares against a fresh style too, so
        // keys it leaves out come back with equal values.
        var fresh = new ScratchStyle();

        return new()
        {
            Color = Lenient(e, "color", ScratchColorJsonConverter.FromJson, fresh.Color),
            Size = Lenient(e, "size", ScratchRawEnumConverter<ScratchSize>.Parse, fresh.Size),
            Fill = Lenient(e, "fill", ScratchRawEnumConverter<ScratchFill>.Parse, fresh.Fill),
            Dash = Lenient(e, "dash", ScratchRawEnumConverter<ScratchDash>.Parse, fresh.Dash),
            Opacity = Lenient(e, "opacity", ScratchJson.Double, fresh.Opacity),
            Rounded = Lenient(e, "rounded", ScratchJson.Bool, fresh.Rounded),
            FontSize = Lenient(e, "fontSize", x => (double?)ScratchJson.Double(x), null),
            Font = Lenient(e, "font", ScratchRawEnumConverter<ScratchFont>.Parse, fresh.Font),
            Align = Lenient(e, "align", ScratchRawEnumConverter<ScratchAlign>.Parse, fresh.Align),
            StartHead = Lenient(e, "startHead", ScratchRawEnumConverter<ScratchHead>.Parse, fresh.StartHead),
            EndHead = Lenient(e, "endHead", ScratchRawEnumConverter<ScratchHead>.Parse, fresh.EndHead),
            Shadow = Lenient(e, "shadow", ScratchJson.Bool, fresh.Shadow),
            TextLook = Lenient(e, "textLook", ScratchRawEnumConverter<ScratchTextLook>.Parse, fresh.TextLook),
        };
    }

    /// <summary>
    /// Returns the fallback when the key is absent, and returns the value read otherwise. read is
    /// one of the strict readers, such as the colour or raw-enum parsers, or ScratchJson.Double or
    /// Bool.
    /// </summary>
    private static T Lenient<T>(JsonElement obj, string key, Func<JsonElement, T> read, T fallback)
    {
        if (!ScratchJson.TryGetPresent(obj, key, out var value))
        {
            return fallback;
        }

        // Only a JsonException is turned into the fallback. Any other exception from read still
        // propagates.
        try
        {
            return read(value);
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    public static void WriteTo(Utf8JsonWriter w, ScratchStyle s)
    {
        w.WriteStartObject();

        // A new fresh style is made on each call. The comparisons below are exact, so an opacity
        // that differs from the fresh one by any amount is written.
        var fresh = new ScratchStyle();

        if (s.Color != fresh.Color)
        {
            w.WriteString("color", s.Color.Hex);
        }

        if (s.Size != fresh.Size)
        {
            w.WriteString("size", ScratchRawEnumConverter<ScratchSize>.Raw(s.Size));
        }

        if (s.Fill != fresh.Fill)
        {
            w.WriteString("fill", ScratchRawEnumConverter<ScratchFill>.Raw(s.Fill));
        }

        if (s.Dash != fresh.Dash)
        {
            w.WriteString("dash", ScratchRawEnumConverter<ScratchDash>.Raw(s.Dash));
        }

        if (s.Opacity != fresh.Opacity)
        {
            w.WriteNumber("opacity", s.Opacity);
        }

        if (s.Rounded != fresh.Rounded)
        {
            w.WriteBoolean("rounded", s.Rounded);
        }

        // FontSize is written whenever it is set, whatever its value, and null is left out. That
        // matches the reader, which turns an absent fontSize back into null.
        if (s.FontSize is { } size)
        {
            w.WriteNumber("fontSize", size);
        }

        if (s.Font != fresh.Font)
        {
            w.WriteString("font", ScratchRawEnumConverter<ScratchFont>.Raw(s.Font));
        }

        if (s.Align != fresh.Align)
        {
            w.WriteString("align", ScratchRawEnumConverter<ScratchAlign>.Raw(s.Align));
        }

        if (s.StartHead != fresh.StartHead)
        {
            w.WriteString("startHead", ScratchRawEnumConverter<ScratchHead>.Raw(s.StartHead));
        }

        if (s.EndHead != fresh.EndHead)
        {
            w.WriteString("endHead", ScratchRawEnumConverter<ScratchHead>.Raw(s.EndHead));
        }

        if (s.Shadow != fresh.Shadow)
        {
            w.WriteBoolean("shadow", s.Shadow);
        }

        if (s.TextLook != fresh.TextLook)
        {
            w.WriteString("textLook", ScratchRawEnumConverter<ScratchTextLook>.Raw(s.TextLook));
        }

        w.WriteEndObject();
    }

    /// <summary>
    /// FromJson builds the style from the element before the using disposes the parsed document.
    /// </summary>
    public override ScratchStyle Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, ScratchStyle value, JsonSerializerOptions options)
      => WriteTo(writer, value);
}
