using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// How a `KeyCombo` is written to JSON: the key code and the modifier flags,
/// with the keycap as it was written (`"⌃⇧B"`) beside them. Reading takes the
/// numbers when there are any and falls back to the written form; an object
/// that holds neither is an error.
/// </summary>
public sealed class KeyComboJsonConverter : JsonConverter<KeyCombo>
{
    /// <inheritdoc />
    public override KeyCombo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The reader is advanced past the whole value here, so an error below never leaves it
        // partway through the object.
        using var doc = JsonDocument.ParseValue(ref reader);
        var json = doc.RootElement;
        if (json.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("a shortcut is an object");
        }
        // Both numbers must be whole 32-bit integers; if either is missing, fractional or out of
        // range, the written keycap is used instead.
        if (json.TryGetProperty("keyCode", out var code) && code.TryGetInt32(out var keyCode) &&
            json.TryGetProperty("modifiers", out var mods) && mods.TryGetInt32(out var modifiers))
        {
            return new KeyCombo(keyCode, (KeyModifiers)modifiers);
        }
        // A written form that does not parse is treated as absent, so the error below covers both
        // cases.
        if (json.TryGetProperty("written", out var written) && written.ValueKind == JsonValueKind.String &&
            KeyCombo.Parse(written.GetString()) is { } parsed)
        {
            return parsed;
        }
        throw new JsonException("a shortcut needs keyCode and modifiers");
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, KeyCombo value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("keyCode", value.KeyCode);
        writer.WriteNumber("modifiers", (int)value.Modifiers);
        // The written form is kept beside the numbers so a file can still be read when the numbers
        // are missing.
        writer.WriteString("written", value.Written);
        writer.WriteEndObject();
    }
}
