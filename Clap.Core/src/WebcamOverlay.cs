using System.Runtime.CompilerServices;

namespace Clap.Core;

public static class WebcamShapes
{
	/// The silhouette's frame aspect (width ÷ height); circle and rounded square are square.
	public static double Aspect(this WebcamShape s) => s switch
	{
		WebcamShape.Portrait => 3.0 / 4.0,
		WebcamShape.Landscape => 4.0 / 3.0,
		_ => 1.0,
	};

	/// The corner-radius share of the frame's shorter side.
	public static double CornerShare(this WebcamShape s) => s switch
	{
		WebcamShape.Circle => 0.50,
		WebcamShape.Squircle => 0.225,
		_ => 0.16,
	};

	/// The human name shown in the shape picker.
	public static string Label(this WebcamShape s) => s switch
	{
		WebcamShape.Circle => "Circle",
		WebcamShape.Squircle => "Rounded Square",
		WebcamShape.Portrait => "Portrait",
		_ => "Landscape",
	};

	/// The wire value — the case name, lowercased.
	public static string RawValue(this WebcamShape s) => s switch
	{
		WebcamShape.Circle => "circle",
		WebcamShape.Squircle => "squircle",
		WebcamShape.Portrait => "portrait",
		_ => "landscape",
	};

	/// <summary>
	/// Unknown or differently cased strings give null, so callers choose their own default.
	/// </summary>
	public static WebcamShape? FromRaw(string raw) => raw switch
	{
		"circle" => WebcamShape.Circle,
		"squircle" => WebcamShape.Squircle,
		"portrait" => WebcamShape.Portrait,
		"landscape" => WebcamShape.Landscape,
		_ => null,
	};

	/// The shapes one toggle cycles, in picker order.
	public static readonly IReadOnlyList<WebcamShape> AllCases =
		[WebcamShape.Circle, WebcamShape.Squircle, WebcamShape.Portrait, WebcamShape.Landscape];
}

public static class WebcamCorners
{
	/// <summary>
	/// Both helpers derive from the four cases alone; a new corner case must be added here too.
	/// </summary>
	internal static bool IsRight(this WebcamCorner c) => c is WebcamCorner.TopRight or WebcamCorner.BottomRight;

	internal static bool IsBottom(this WebcamCorner c) => c is WebcamCorner.BottomLeft or WebcamCorner.BottomRight;

	/// The wire value — the case name in lower camel case.
	public static string RawValue(this WebcamCorner c) => c switch
	{
		WebcamCorner.TopLeft => "topLeft",
		WebcamCorner.TopRight => "topRight",
		WebcamCorner.BottomLeft => "bottomLeft",
		_ => "bottomRight",
	};

	/// <summary>
	/// The strings match RawValue exactly; the lower camel case must not change, or saved keyframes
	/// stop decoding.
	/// </summary>
	public static WebcamCorner? FromRaw(string raw) => raw switch
	{
		"topLeft" => WebcamCorner.TopLeft,
		"topRight" => WebcamCorner.TopRight,
		"bottomLeft" => WebcamCorner.BottomLeft,
		"bottomRight" => WebcamCorner.BottomRight,
		_ => null,
	};

	/// <summary>
	/// Unlike the shapes, this order is not a clockwise walk: it lists the top row, then the bottom
	/// row.
	/// </summary>
	public static readonly IReadOnlyList<WebcamCorner> AllCases =
		[WebcamCorner.TopLeft, WebcamCorner.TopRight, WebcamCorner.BottomLeft, WebcamCorner.BottomRight];
}

/// One webcam keyframe: the time, the corner (or null between corners), the center as
/// 0–1 fractions of the frame, and the size.
[System.Text.Json.Serialization.JsonConverter(typeof(SwiftCodableConverter<WebcamKeyframe>))]
public record struct WebcamKeyframe(double T, WebcamCorner? Corner, CGPoint Center, double Size) : ISwiftCodable<WebcamKeyframe>
{
	public static WebcamKeyframe FromJson(System.Text.Json.Nodes.JsonNode? node)
	{
		var j = RecordingJson.Keyed(node, nameof(WebcamKeyframe));
		var t = RecordingJson.DecodeDouble(j, "t");
		// Only the time is required and checked; a NaN or infinite t would break keyframe
		// ordering.
		if (!double.IsFinite(t)) throw new System.Text.Json.JsonException("t: not a time");
		// An absent or unknown corner decodes to null, the same as a keyframe between corners.
		var corner = RecordingJson.TryString(j, "corner") is { } raw
			? WebcamCorners.FromRaw(raw) : null;
		// A stored center is clamped to the frame; a missing one defaults to the middle.
		var point = WebcamOverlay.TryPoint(j, "center") is { } c
			? new CGPoint(CGMath.Clamp(c.X, 0, 1), CGMath.Clamp(c.Y, 0, 1))
			: new CGPoint(0.5, 0.5);
		// A missing size defaults to 0.24, and any size is clamped into WebcamOverlay.Sizes.
		var size = CGMath.Clamp(RecordingJson.TryDouble(j, "size") ?? 0.24,
			WebcamOverlay.Sizes.Item1, WebcamOverlay.Sizes.Item2);
		return new WebcamKeyframe(t, corner, point, size);
	}

	public readonly System.Text.Json.Nodes.JsonNode ToJson()
	{
		var node = new System.Text.Json.Nodes.JsonObject { ["t"] = T };
		// A null corner is left out of the JSON, which FromJson reads back as null.
		if (Corner is { } c) node["corner"] = WebcamCorners.RawValue(c);
		node["center"] = new System.Text.Json.Nodes.JsonObject { ["x"] = Center.X, ["y"] = Center.Y };
		node["size"] = Size;
		return node;
	}
}
