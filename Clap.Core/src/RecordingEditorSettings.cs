/*
 * Reads and writes the recording-time pointer style, webcam style and frame settings as JSON in
 * the settings store, each under its own key. Every getter goes through one guarded reader, so a
 * missing key or an unreadable value gives a fresh default instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Clap.Core;

/// <summary>Stored JSON that doesn’t read means the default, never <c>null</c>.</summary>
public static class RecordingEditorSettings
{
    private static T Read<T>(Settings s, string key, Func<JsonNode, T> read, T fallback)
    {
        // An absent key returns the fallback without calling the parser.
        if (s.Store.Get(key) is not { } json) return fallback;
        // Only JSON, invalid-operation and format errors become the fallback; any other exception
        // still propagates.
        try { return read(json); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return fallback; }
    }

    /// <summary>The recording-time pointer style.</summary>
    public static PointerStyle RecordingPointer(this Settings s) =>
        Read(s, "recordingPointer", PointerStyle.FromJson, new PointerStyle());

    /// <summary>Saves only the recording-time pointer style.</summary>
    public static void SetRecordingPointer(this Settings s, PointerStyle style) =>
        s.Store.Set("recordingPointer", style.ToJson());

    /// <summary>The recording-time webcam style.</summary>
    public static WebcamStyle RecordingWebcam(this Settings s) =>
        Read(s, "recordingWebcamStyle", WebcamStyle.FromJson, new WebcamStyle());

    /// <summary>
    /// Writes under the same key that RecordingWebcam reads, replacing any stored style.
    /// </summary>
    public static void SetRecordingWebcam(this Settings s, WebcamStyle style) =>
        s.Store.Set("recordingWebcamStyle", style.ToJson());

    /// <summary>The saved frame settings.</summary>
    public static FrameSettings SavedFrame(this Settings s) =>
        Read(s, "frameSettings", FrameSettings.FromJson, new FrameSettings());

    public static void SetSavedFrame(this Settings s, FrameSettings frame) =>
        s.Store.Set("frameSettings", frame.ToJson());
}
