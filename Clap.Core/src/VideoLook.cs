/*
 * Holds how a recording's video looks as a value type and turns it into a JSON object and back.
 * FromJson reads each field on its own and puts in a fallback for any that is missing, so a
 * partial object still loads. ToJson writes the shape as its raw string and leaves out the webcam
 * key when there is no webcam.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>How a recording's video looks: the pointer, its motion blur in <c>0 ... 1</c>,
/// the camera shape and the webcam style (<c>VideoLook</c>).</summary>
[JsonConverter(typeof(SwiftCodableConverter<VideoLook>))]
public record struct VideoLook : ISwiftCodable<VideoLook>
{
    public PointerStyle Pointer { get; set; }
    public double MotionBlur { get; set; }
    public VideoShape Shape { get; set; }
    public WebcamStyle? Webcam { get; set; }

    public VideoLook(PointerStyle pointer, double motionBlur, VideoShape shape,
        WebcamStyle? webcam = null)
    {
        Pointer = pointer;
        MotionBlur = motionBlur;
        Shape = shape;
        Webcam = webcam;
    }

    public static VideoLook FromJson(JsonNode? node)
    {
        JsonObject obj = RecordingJson.Keyed(node, "VideoLook");
        // A missing pointer or unknown shape string falls back to the type's default, a missing
        // blur to .5 and an absent webcam to null; a stored blur of 1.7 comes back as 1.
        return new(
            pointer: RecordingJson.TryValue(() => RecordingJson.Present(obj, "pointer") is { } v ?
                PointerStyle.FromJson(v) : (PointerStyle?)null) ?? default,
            motionBlur: CGMath.Clamp(RecordingJson.TryDouble(obj, "motionBlur") ?? .5, 0, 1),
            shape: RecordingJson.TryString(obj, "shape") is { } s
                && VideoShapes.FromRaw(s) is { } shape ? shape : default,
            webcam: RecordingJson.TryValue(() => RecordingJson.Present(obj, "webcam") is { } v ?
                WebcamStyle.FromJson(v) : (WebcamStyle?)null));
    }

    public readonly JsonNode ToJson()
    {
        JsonObject obj = new() { ["pointer"] = Pointer.ToJson(),
            ["motionBlur"] = MotionBlur, ["shape"] = VideoShapes.RawValue(Shape) };
        // With no webcam the key is left out rather than written as null, and FromJson reads its
        // absence back as null.
        if (Webcam is { } webcam)
            obj["webcam"] = webcam.ToJson();
        return obj;
    }

    /// <summary>Whether the two looks agree, a webcam style missing on either side
    /// counting as a match.</summary>
    public readonly bool Matches(VideoLook other) =>
        Pointer == other.Pointer && MotionBlur == other.MotionBlur && Shape == other.Shape
            && (Webcam is not { } a || other.Webcam is not { } b || a == b);
}
