using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>Raw-value enum codec: the raw value is the enum member name lowercased; decode is strict
/// (an unknown value is a JsonException), encode is the raw string.</summary>
public sealed class ScratchRawEnumConverter<T> : JsonConverter<T>
    where T : struct, Enum {
    /// <summary>
    /// Raw values are lowercased member names. Two members that differ only by case would collide,
    /// and ToDictionary would throw in the static initializer.
    /// </summary>
    private static readonly Dictionary<string, T> ByRaw = Enum.GetValues<T>()
        .ToDictionary(v => v.ToString().ToLowerInvariant(), v => v, StringComparer.Ordinal);
    private static readonly Dictionary<T, string> RawOf = ByRaw.ToDictionary(p => p.Value, p => p.Key);

    /// <summary>
    /// This throws KeyNotFoundException for a value that is not a named member, such as a cast
    /// integer.
    /// </summary>
    public static string Raw(T value) => RawOf[value];

    public static bool TryParse(string raw, out T value) => ByRaw.TryGetValue(raw, out value);

    public static T Parse(JsonElement e) {
        string s = ScratchJson.String(e);
        if (!TryParse(s, out var v))
            throw new JsonException($"Cannot initialize {typeof(T).Name} from invalid String value {s}");
        return v;
    }

    public override T Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions? options) {
        using var doc = JsonDocument.ParseValue(ref reader);
        return Parse(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions? options)
        => writer.WriteStringValue(RawOf[value]);
}

/// <summary>The `.cap` scratchpad document codec. Encoding is deliberate and exact (not
/// reflection-driven) so the bytes are stable for any filesystem-saved document: items in array
/// order, styles as a sorted map, exact keys, the `[[x,y],[w,h]]` rect shape (`[point, size]`, NOT
/// anchor/size), points as `[x,y,p]` with `p` omitted at the 0.5 default and the hundredths quantize
/// rule, doubles via Number.</summary>
internal static class ScratchPadJsonWriter {
    /// <summary>
    /// These key lists are in ordinal order, the same order Encode writes keys in.
    /// </summary>
    internal static readonly string[] DocumentKeys = ["export", "items", "styles", "tool", "version", "viewport"];
    internal static readonly string[] ItemKeys = ["asset", "bend", "box", "crop", "endBinding", "fixedWidth", "group", "id", "kind", "locked", "pixels", "points", "pressure", "rotation", "startBinding", "style", "text"];
    internal static readonly string[] StyleKeys = ["align", "color", "dash", "endHead", "fill", "font", "fontSize", "opacity", "rounded", "shadow", "size", "startHead", "textLook"];
    internal static readonly string[] BindingKeys = ["anchor", "exact", "item"];
    internal static readonly string[] ViewportKeys = ["center", "zoom"];
    internal static readonly string[] ExportKeys = ["background", "scale"];

    private static readonly ScratchStyle Defaults = new();

    /// <summary>The canonical `.cap` document (filesystem save path): keys sorted at every nesting
    /// level, items in array order, main styles map sorted by SwiftJson.FoundationKeyCompare.</summary>
    public static byte[] Encode(ScratchDocument doc) {
        // Keys are written by hand in sorted order. Reordering any Append changes the saved bytes.
        StringBuilder sb = new(64 + doc.Items.Length * 256);
        sb.Append("{\"export\":{\"background\":"); String(sb, ScratchRawEnumConverter<ScratchExportBackground>.Raw(doc.Export.Background));
        sb.Append(",\"scale\":"); Number(sb, doc.Export.Scale); sb.Append("},\"items\":[");
        for (int i = 0; i < doc.Items.Length; i++) {
            if (i > 0) sb.Append(',');
            Item(sb, doc.Items[i]);
        }
        sb.Append("],\"styles\":{");
        bool first = true;
        // Style names are ordered with the FoundationKeyCompare comparer rather than ordinal
        // order, so the map's order in the bytes follows that comparer.
        foreach (string key in doc.Styles.Keys.OrderBy(k => k, Comparer<string>.Create(SwiftJson.FoundationKeyCompare))) {
            if (!first) sb.Append(',');
            first = false;
            String(sb, key); sb.Append(':'); Style(sb, doc.Styles[key]);
        }
        sb.Append("},\"tool\":"); String(sb, doc.Tool); sb.Append(",\"version\":"); sb.Append(doc.Version.ToString(NumberFormatInfo.InvariantInfo));
        sb.Append(",\"viewport\":{\"center\":"); Pair(sb, doc.Viewport.Center.X, doc.Viewport.Center.Y);
        sb.Append(",\"zoom\":"); Number(sb, doc.Viewport.Zoom); sb.Append("}}");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static void Item(StringBuilder sb, ScratchItem item) {
        bool comma = false;
        // The first key opens the object with "{". Every later key adds a comma. Id, kind and
        // style are always written, so the object is never left unopened.
        void Key(string u) { sb.Append(comma ? ",\"" : "{\"").Append(u).Append("\":"); comma = true; }
        if (item.Asset is { } asset) { Key("asset"); String(sb, asset); }
        if (item.Bend != 0) { Key("bend"); Number(sb, item.Bend); }
        // Box values are quantized to hundredths before writing, while crop is written
        // unquantized.
        if (item.Kind.HasBox) { Key("box"); Rect(sb, ScratchPoint.Hundredths(item.Box.MinX), ScratchPoint.Hundredths(item.Box.MinY), ScratchPoint.Hundredths(item.Box.Width), ScratchPoint.Hundredths(item.Box.Height)); }
        if (item.Crop is { } crop) { Key("crop"); Rect(sb, crop.Origin.X, crop.Origin.Y, crop.Size.Width, crop.Size.Height); }
        if (item.EndBinding is { } endBinding) { Key("endBinding"); Binding(sb, endBinding); }
        if (item.FixedWidth) { Key("fixedWidth"); sb.Append("true"); }
        if (item.Group is { } group) { Key("group"); String(sb, ScratchJson.UuidString(group)); }
        Key("id"); String(sb, ScratchJson.UuidString(item.Id));
        Key("kind"); String(sb, ScratchRawEnumConverter<ScratchKind>.Raw(item.Kind));
        if (item.Locked) { Key("locked"); sb.Append("true"); }
        if (item.Pixels is { } pixels) { Key("pixels"); Pair(sb, pixels.Width, pixels.Height); }
        if (!item.Points.IsDefaultOrEmpty) {
            Key("points"); sb.Append('[');
            for (int i = 0; i < item.Points.Length; i++) {
                ScratchPoint p = item.Points[i];
                sb.Append(i > 0 ? ",[" : "[");
                Number(sb, ScratchPoint.Hundredths(p.X)); sb.Append(',');
                Number(sb, ScratchPoint.Hundredths(p.Y));
                // A pressure of exactly 0.5 is left out, so a point becomes [x,y]. The comparison
                // uses the raw value, so 0.504, which quantizes to 0.5, is still written as 0.5.
                if (p.P != 0.5) { sb.Append(','); Number(sb, ScratchPoint.Hundredths(p.P)); }
                sb.Append(']');
            }
            sb.Append(']');
        }
        if (item.Pressure) { Key("pressure"); sb.Append("true"); }
        if (item.Rotation != 0) { Key("rotation"); Number(sb, item.Rotation); }
        if (item.StartBinding is { } startBinding) { Key("startBinding"); Binding(sb, startBinding); }
        Key("style"); Style(sb, item.Style);
        // Null and empty text both omit the key.
        if (!string.IsNullOrEmpty(item.Text)) { Key("text"); String(sb, item.Text); }
        sb.Append('}');
    }

    /// <summary>All 13 keys, say-all-skip-defaults: a key absent from the JSON means a default.</summary>
    private static void Style(StringBuilder sb, ScratchStyle s) {
        bool comma = false;
        // A style with every field at its default is written as {}.
        void Key(string k) { if (comma) sb.Append(','); comma = true; sb.Append('"').Append(k).Append("\":"); }
        sb.Append('{');
        if (s.Align != Defaults.Align) { Key("align"); String(sb, ScratchRawEnumConverter<ScratchAlign>.Raw(s.Align)); }
        if (s.Color != Defaults.Color) { Key("color"); String(sb, s.Color.Hex); }
        if (s.Dash != Defaults.Dash) { Key("dash"); String(sb, ScratchRawEnumConverter<ScratchDash>.Raw(s.Dash)); }
        if (s.EndHead != Defaults.EndHead) { Key("endHead"); String(sb, ScratchRawEnumConverter<ScratchHead>.Raw(s.EndHead)); }
        if (s.Fill != Defaults.Fill) { Key("fill"); String(sb, ScratchRawEnumConverter<ScratchFill>.Raw(s.Fill)); }
        if (s.Font != Defaults.Font) { Key("font"); String(sb, ScratchRawEnumConverter<ScratchFont>.Raw(s.Font)); }
        // FontSize is nullable, so it is written whenever it is set, even if the value equals a
        // default.
        if (s.FontSize is { } fontSize) { Key("fontSize"); Number(sb, fontSize); }
        if (s.Opacity != Defaults.Opacity) { Key("opacity"); Number(sb, s.Opacity); }
        if (s.Rounded != Defaults.Rounded) { Key("rounded"); sb.Append(s.Rounded ? "true" : "false"); }
        if (s.Shadow != Defaults.Shadow) { Key("shadow"); sb.Append(s.Shadow ? "true" : "false"); }
        if (s.Size != Defaults.Size) { Key("size"); String(sb, ScratchRawEnumConverter<ScratchSize>.Raw(s.Size)); }
        if (s.StartHead != Defaults.StartHead) { Key("startHead"); String(sb, ScratchRawEnumConverter<ScratchHead>.Raw(s.StartHead)); }
        if (s.TextLook != Defaults.TextLook) { Key("textLook"); String(sb, ScratchRawEnumConverter<ScratchTextLook>.Raw(s.TextLook)); }
        sb.Append('}');
    }

    private static void Binding(StringBuilder sb, ScratchBinding b) {
        sb.Append("{\"anchor\":"); Pair(sb, b.Anchor.X, b.Anchor.Y);
        sb.Append(",\"exact\":").Append(b.Exact ? "true" : "false").Append(",\"item\":"); String(sb, ScratchJson.UuidString(b.Item));
        sb.Append('}');
    }

    /// <summary>`[x,y]` unkeyed pair.</summary>
    private static void Pair(StringBuilder sb, double a, double b) {
        sb.Append('[');
        Number(sb, a);
        sb.Append(',');
        Number(sb, b);
        sb.Append(']');
    }

    /// <summary>Apple writes CGRect as `[[x,y],[w,h]]`: origin then size, NEVER anchor/size. (A Swift
    /// CGRect synthesizes Codable as `{origin:...,size:...}`, but Apple's CGRect overrides it with this
    /// unkeyed shape, the same as CGPoint/CGSize.)</summary>
    private static void Rect(StringBuilder sb, double x, double y, double w, double h) {
        sb.Append('[');
        Pair(sb, x, y);
        sb.Append(',');
        Pair(sb, w, h);
        sb.Append(']');
    }

    /// <summary>One double in the cap writer's encoding: whole values under 1e15 as plain integers,
    /// other magnitudes in [1e-4, 1e15) via the round-trip formatter, everything else through
    /// SwiftJson.FormatDouble.</summary>
    internal static void Number(StringBuilder sb, double v) {
        if (!double.IsFinite(v))
            throw new ArgumentException($"Unable to encode Double.{(double.IsNaN(v) ? "nan" : "infinity")} directly in JSON.", nameof(v));
        double a = Math.Abs(v);
        // Whole values are printed as integers, for example 3.0 as "3". -0.0 is excluded so it
        // goes through the formatters and keeps its sign. The 1e15 bound keeps the long cast
        // exact.
        if (v == Math.Floor(v) && a < 1e15 && (v != 0 || !double.IsNegative(v))) {   // `-0.0` is not "whole" here
            sb.Append(((long)v).ToString(CultureInfo.InvariantCulture));
            return;
        }
        // |v| in [1e-4, 1e15): the round-trip formatter
        if (a >= 1e-4 && a < 1e15) { sb.Append(v.ToString("R", CultureInfo.InvariantCulture)); return; }
        sb.Append(SwiftJson.FormatDouble(v));
    }

    /// <summary>JSON string escaping into the builder (the writer's String path): escape `"`, `\`, `/`
    /// and control characters below 0x20, pass everything else through.</summary>
    internal static void String(StringBuilder sb, string s) {
        sb.Append('"');
        foreach (char c in s) {
            switch (c) {
                case '"': sb.Append("\\\""); continue;
                case '\\': sb.Append("\\\\"); continue;
                // The slash is escaped as \/ even though JSON does not require it. Dropping this
                // escape would change the saved bytes.
                case '/': sb.Append("\\/"); continue;
                case '\b': sb.Append("\\b"); continue;
                case '\f': sb.Append("\\f"); continue;
                case '\n': sb.Append("\\n"); continue;
                case '\r': sb.Append("\\r"); continue;
                case '\t': sb.Append("\\t"); continue;
            }
            if (c < 0x20) sb.Append("\\u00").Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        sb.Append('"');
    }
}
