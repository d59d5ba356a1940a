using System.Runtime.CompilerServices;

namespace Clap.Core;

/// The half-body pop-out placement: the subject's position within their own video,
/// used to scale and place that video into a target rect.
[System.Text.Json.Serialization.JsonConverter(typeof(SwiftCodableConverter<WebcamPopOut>))]
public record struct WebcamPopOut : ISwiftCodable<WebcamPopOut>
{
	public const double DefaultRise = 0.15;

	/// The share of the video's height from the head's top down to its bottom edge.
	public double HeadTop { get; set; }

	/// The head's horizontal center as a 0–1 fraction of the width.
	public double HeadX { get; set; }

	/// How far, as a share of the rect's height, the video is lifted inside the rect.
	public double Rise { get; set; }

	/// A multiplier on the head-based scale.
	public double Zoom { get; set; }

	public WebcamPopOut(double headTop, double headX, double rise = DefaultRise, double zoom = 1.00)
	{
		// The 0.05 floor keeps HeadTop away from zero, which Placement divides by.
		HeadTop = CGMath.Clamp(headTop, 0.05, 1.0);
		HeadX = CGMath.Clamp(headX, 0.0, 1.0);
		Rise = CGMath.Clamp(rise, Rises.Min, Rises.Max);
		Zoom = CGMath.Clamp(zoom, Zooms.Min, Zooms.Max);
	}

	public static WebcamPopOut FromJson(System.Text.Json.Nodes.JsonNode? node)
	{
		var j = RecordingJson.Keyed(node, nameof(WebcamPopOut));
		// headTop and headX are required; rise and zoom fall back to their defaults when missing.
		return new(RecordingJson.DecodeDouble(j, "headTop"),
			RecordingJson.DecodeDouble(j, "headX"),
			RecordingJson.TryDouble(j, "rise") ?? DefaultRise,
			RecordingJson.TryDouble(j, "zoom") ?? 1.0);
	}

	public readonly System.Text.Json.Nodes.JsonNode ToJson() => new System.Text.Json.Nodes.JsonObject
	{ ["headTop"] = HeadTop, ["headX"] = HeadX, ["rise"] = Rise, ["zoom"] = Zoom };

	/// The video's placement in the target rect: its scale, and the video frame's origin.
	/// The scale is the largest of the width fit, the height fit and the head-based scale;
	/// the origin centers the head horizontally while keeping the rect covered.
	public readonly (double scale, CGPoint origin) Placement(CGSize frame, CGRect rect, bool mirrored)
	{
		// A zero, negative or NaN frame size gives scale 1 at the rect's origin rather than
		// dividing by it.
		if (!(frame.Width > 0) || !(frame.Height > 0)) return (1.0, rect.Origin);
		var scale = Math.Max(Math.Max(rect.Width / frame.Width, rect.Height / frame.Height),
			rect.Height * 1.15 / (HeadTop * frame.Height) * Zoom);
		// The head sits Rise × height below the rect's bottom edge; taking the minimum with MinY
		// keeps the top covered.
		var originY = Math.Min(rect.MaxY + Rise * rect.Height - HeadTop * frame.Height * scale, rect.MinY);
		// When mirrored, the head's x is read from the other edge.
		var headFromLeft = (mirrored ? 1.0 - HeadX : HeadX) * frame.Width * scale;
		var frameWidth = frame.Width * scale;
		// Clamping between MaxX − width and MinX keeps the video covering the rect horizontally.
		var originX = Math.Min(Math.Max(rect.MidX - headFromLeft, rect.MaxX - frameWidth), rect.MinX);
		// The maximum keeps the video's bottom at or below the rect's bottom.
		return (scale, new CGPoint(originX, Math.Max(originY, rect.MaxY - frame.Height * scale)));
	}

	/// Finds the head in a person mask: the first row holding a run of set pixels at least
	/// the stripe width, and the mean column of set pixels in a band below it.
	public static System.Nullable<WebcamPopOut> Find(System.ReadOnlySpan<byte> mask, int width, int height)
	{
		if (width <= 0 || height <= 0 || mask.Length < width * height) return null;
		// The run must be at least 3 pixels, or width / 200 on wide masks (6 at 1280), so specks
		// don't count as the head.
		var stripe = Math.Max(3, width / 200);
		int? topRow = null;
		for (var y = 0; y < height; y++)
		{
			var run = 0;
			for (var x = 0; x < width; x++)
			{
				if (mask[y * width + x] > 127) { run++; if (run >= stripe) break; }
				else run = 0;
			}
			if (run >= stripe) { topRow = y; break; }
		}
		if (topRow is not { } top) return null;
		// The band is one twelfth of the height, at least one row, and never runs past the last
		// row.
		var bandBottom = Math.Min(height, top + Math.Max(1, height / 12));
		var sum = 0L;
		var count = 0;
		for (var y = top; y < bandBottom; y++)
		{
			for (var x = 0; x < width; x++)
			{
				if (mask[y * width + x] > 127) { sum += x; count++; }
			}
		}
		if (count <= 0) return null;
		// The 0.5 moves from a pixel index to its center: a mean column of 639.5 in 1280 gives
		// 0.5.
		var headCenterX = (sum / (double)count + 0.5) / width;
		// Top row 270 of 1080 gives HeadTop (1080 − 270) / 1080 = 0.75.
		return new((double)(height - top) / height, headCenterX);
	}

	/// Combines several findings: the medians of head top and head x, with the first
	/// finding's rise and zoom.
	public static System.Nullable<WebcamPopOut> Combined(IReadOnlyList<WebcamPopOut> found)
	{
		if (found.Count == 0) return null;
		return new(Median(found.Select(f => f.HeadTop)),
			Median(found.Select(f => f.HeadX)),
			found[0].Rise,
			found[0].Zoom);
	}

	public static readonly (double Min, double Max) Rises = (0.0, 0.4);
	public static readonly (double Min, double Max) Zooms = (0.8, 1.6);

	internal static double Median(IEnumerable<double> values)
	{
		// With an even count the two middle values are averaged; Combined never calls this with no
		// values.
		var sorted = values.Order().ToArray();
		return sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
	}
}
