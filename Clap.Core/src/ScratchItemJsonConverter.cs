/*
 * Converts one drawing item between its JSON object and a ScratchItem. FromJson makes the item
 * from its kind and id and then overwrites a field only when that field's key is present, so any
 * key that is left out keeps the value the item's constructor gave it. WriteTo works the other way
 * round. It always writes id, kind and style, it writes box for every kind that has one, and it
 * leaves out the other fields when they are empty, zero, false or null. Read and Write let the
 * serializer take the same path.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// Reads and writes one <see cref="ScratchItem" /> to and from its JSON.
/// </summary>
public sealed class ScratchItemJsonConverter : JsonConverter<ScratchItem>
{
    public static ScratchItem FromJson(JsonElement e)
    {
        ScratchJson.RequireObject(e);
        // Kind and id are the only keys read through Required instead of TryGetPresent, so these
        // two must be present for any item to be built. A bad value in an optional key throws out
        // of this method as well; unlike the style reader, nothing here falls back.
        var item = new ScratchItem(kind: ScratchRawEnumConverter<ScratchKind>.Parse(ScratchJson.Required(e, "kind")), id: ScratchJson.Uuid(ScratchJson.Required(e, "id")));

        if (ScratchJson.TryGetPresent(e, "points", out var points))
        {
            // A points key that holds anything but an array throws instead of being skipped. Only
            // a missing key leaves Points as the constructor set it.
            if (points.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException("Expected to decode an array.");
            }

            // The capacity is the array's length, and each element is either added or throws out
            // of the method. Count therefore always equals Capacity when it is reached, which the
            // MoveToImmutable call below needs, since it throws otherwise.
            var builder = ImmutableArray.CreateBuilder<ScratchPoint>(points.GetArrayLength());

            foreach (var p in points.EnumerateArray())
            {
                builder.Add(ScratchPointJsonConverter.FromJson(p));
            }

            item.Points = builder.MoveToImmutable();
        }

        if (ScratchJson.TryGetPresent(e, "box", out var box))
        {
            item.Box = ScratchJson.Rect(box);
        }

        if (ScratchJson.TryGetPresent(e, "rotation", out var rotation))
        {
            item.Rotation = ScratchJson.Double(rotation);
        }

        if (ScratchJson.TryGetPresent(e, "style", out var style))
        {
            item.Style = ScratchStyleJsonConverter.FromJson(style);
        }

        if (ScratchJson.TryGetPresent(e, "text", out var text))
        {
            item.Text = ScratchJson.String(text);
        }

        if (ScratchJson.TryGetPresent(e, "bend", out var bend))
        {
            item.Bend = ScratchJson.Double(bend);
        }

        if (ScratchJson.TryGetPresent(e, "startBinding", out var startBinding))
        {
            item.StartBinding = ScratchBindingJsonConverter.FromJson(startBinding);
        }

        if (ScratchJson.TryGetPresent(e, "endBinding", out var endBinding))
        {
            item.EndBinding = ScratchBindingJsonConverter.FromJson(endBinding);
        }

        if (ScratchJson.TryGetPresent(e, "pressure", out var pressure))
        {
            item.Pressure = ScratchJson.Bool(pressure);
        }

        if (ScratchJson.TryGetPresent(e, "asset", out var asset))
        {
            item.Asset = ScratchJson.String(asset);
        }

        if (ScratchJson.TryGetPresent(e, "pixels", out var pixels))
        {
            item.Pixels = ScratchJson.Size(pixels);
        }

        if (ScratchJson.TryGetPresent(e, "crop", out var crop))
        {
            item.Crop = ScratchJson.Rect(crop);
        }

        if (ScratchJson.TryGetPresent(e, "fixedWidth", out var fixedWidth))
        {
            item.FixedWidth = ScratchJson.Bool(fixedWidth);
        }

        if (ScratchJson.TryGetPresent(e, "group", out var group))
        {
            item.Group = ScratchJson.Uuid(group);
        }

        if (ScratchJson.TryGetPresent(e, "locked", out var locked))
        {
            item.Locked = ScratchJson.Bool(locked);
        }

        return item;
    }

    public static void WriteTo(Utf8JsonWriter w, ScratchItem item)
    {
        w.WriteStartObject();
        w.WritePropertyName("id");
        ScratchJson.WriteUuid(w, item.Id);
        w.WriteString("kind", ScratchRawEnumConverter<ScratchKind>.Raw(item.Kind));

        if (!item.Points.IsDefaultOrEmpty)
        {
            w.WritePropertyName("points");
            w.WriteStartArray();

            foreach (var point in item.Points)
            {
                ScratchPointJsonConverter.WriteTo(w, point);
            }

            w.WriteEndArray();
        }

        // The box is written for every kind whose HasBox holds, even a zero box, and never for the
        // other kinds, though FromJson accepts a box key on any kind. Each of its four numbers
        // goes through Hundredths first.
        if (item.Kind.HasBox)
        {
            var b = item.Box;
            w.WritePropertyName("box");
            ScratchJson.WriteRect(w, new CGRect(ScratchPoint.Hundredths(b.MinX), ScratchPoint.Hundredths(b.MinY), ScratchPoint.Hundredths(b.Width), ScratchPoint.Hundredths(b.Height)));
        }

        // A rotation of exactly 0 is left out, and bend is handled the same way further down. On
        // reading, a missing key keeps the constructor's value.
        if (item.Rotation != 0)
        {
            w.WriteNumber("rotation", item.Rotation);
        }

        // Style is always written. When every key matches a fresh style, the style writer emits an
        // empty object.
        w.WritePropertyName("style");
        ScratchStyleJsonConverter.WriteTo(w, item.Style);

        // Null text and empty text are both left out, so the two read back alike.
        if (!string.IsNullOrEmpty(item.Text))
        {
            w.WriteString("text", item.Text);
        }

        if (item.Bend != 0)
        {
            w.WriteNumber("bend", item.Bend);
        }

        if (item.StartBinding is { } startBinding)
        {
            w.WritePropertyName("startBinding");
            ScratchBindingJsonConverter.WriteTo(w, startBinding);
        }

        if (item.EndBinding is { } endBinding)
        {
            w.WritePropertyName("endBinding");
            ScratchBindingJsonConverter.WriteTo(w, endBinding);
        }

        // Pressure, fixedWidth and locked are written only when true, so false and absent read
        // back the same.
        if (item.Pressure)
        {
            w.WriteBoolean("pressure", true);
        }

        if (item.Asset is { } asset)
        {
            w.WriteString("asset", asset);
        }

        if (item.Pixels is { } pixels)
        {
            w.WritePropertyName("pixels");
            ScratchJson.WriteSize(w, pixels);
        }

        if (item.Crop is { } crop)
        {
            w.WritePropertyName("crop");
            // The crop goes to WriteRect just as stored; it does not pass through Hundredths as
            // the box does.
            ScratchJson.WriteRect(w, crop);
        }

        if (item.FixedWidth)
        {
            w.WriteBoolean("fixedWidth", true);
        }

        if (item.Group is { } group)
        {
            w.WritePropertyName("group");
            ScratchJson.WriteUuid(w, group);
        }

        if (item.Locked)
        {
            w.WriteBoolean("locked", true);
        }

        w.WriteEndObject();
    }

    public override ScratchItem Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The document is disposed on return. By then FromJson has copied every value out of the
        // element into the item.
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, ScratchItem value, JsonSerializerOptions options)
      => WriteTo(writer, value);
}
