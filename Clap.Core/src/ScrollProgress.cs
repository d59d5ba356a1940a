using System.Globalization;
using System.Text.Json.Nodes;

namespace Clap.Core;

/// One scroll capture's live state, carried between processes as a JSON `userInfo` object. `PhaseKind.Starting`, `Capturing` and `Saving` count as running; `Starting` is the placeholder phase sent before the capture has resolved its host and subject.
public readonly record struct ScrollProgress
{
	public string Id { get; init; }
	public PhaseKind Phase { get; init; }
	public CaptureKind Kind { get; init; }
	public double Fraction { get; init; }
	public double Elapsed { get; init; }
	public double Total { get; init; }
	public string? Message { get; init; }
	public CGRect? Window { get; init; }
	public int Host { get; init; }
	public int Browser { get; init; }
	public string Subject { get; init; }

	public ScrollProgress(
		string id,
		PhaseKind phase,
		CaptureKind kind = CaptureKind.Screenshot,
		double fraction = 0,
		double elapsed = 0,
		double total = 0,
		string? message = null,
		CGRect? window = null,
		int host = 0,
		int browser = 0,
		string subject = "page")
	{
		Id = id;
		Phase = phase;
		Kind = kind;
		Fraction = fraction;
		Elapsed = elapsed;
		Total = total;
		Message = message;
		Window = window;
		Host = host;
		Browser = browser;
		Subject = subject;
	}

	/// <summary>
	/// Only these three phases count as running; Done, Cancelled and Failed are terminal.
	/// </summary>
	public bool IsRunning => Phase is PhaseKind.Starting or PhaseKind.Capturing or PhaseKind.Saving;

	/// <summary>
	/// Any phase without its own case, including an out-of-range enum value, is written as
	/// "failed".
	/// </summary>
	public static string RawValue(PhaseKind p) => p switch
	{
		PhaseKind.Starting => "starting",
		PhaseKind.Capturing => "capturing",
		PhaseKind.Saving => "saving",
		PhaseKind.Done => "done",
		PhaseKind.Cancelled => "cancelled",
		_ => "failed",
	};

	public static string RawValue(CaptureKind k) => k == CaptureKind.Video ? "video" : "screenshot";

	/// <summary>
	/// Returns null for any unknown string, so FromUserInfo rejects the whole object rather than
	/// guessing a phase.
	/// </summary>
	static PhaseKind? ParsePhase(string s) => s switch
	{
		"starting" => PhaseKind.Starting,
		"capturing" => PhaseKind.Capturing,
		"saving" => PhaseKind.Saving,
		"done" => PhaseKind.Done,
		"cancelled" => PhaseKind.Cancelled,
		"failed" => PhaseKind.Failed,
		_ => null,
	};

	public JsonObject UserInfo
	{
		get
		{
			var o = new JsonObject
			{
				["id"] = Id,
				["phase"] = RawValue(Phase),
				["kind"] = RawValue(Kind),
				["fraction"] = Fraction,
				["elapsed"] = Elapsed,
				["total"] = Total,
				["host"] = Host,
				["browser"] = Browser,
				["subject"] = Subject,
			};
			if (Message is { } m) o["message"] = m;
			// Written as [minX, minY, width, height]; FromUserInfo reads the same order back.
			if (Window is { } w) o["window"] = new JsonArray(w.MinX, w.MinY, w.Width, w.Height);
			return o;
		}
	}

	/// <summary>
	/// Returns null only when id or phase is missing or unrecognised; every other field falls back
	/// to its constructor default, e.g. a missing subject becomes "page" and any kind other than
	/// "video" becomes Screenshot.
	/// </summary>
	public static ScrollProgress? FromUserInfo(JsonObject userInfo)
	{
		var id = JsonBridging.String(userInfo["id"]);
		var phaseRaw = JsonBridging.String(userInfo["phase"]);
		if (id is null || phaseRaw is null || ParsePhase(phaseRaw) is not { } phase) return null;
		var p = new ScrollProgress(id, phase)
		{
			Kind = JsonBridging.String(userInfo["kind"]) == "video" ? CaptureKind.Video : CaptureKind.Screenshot,
			Fraction = JsonBridging.Number(userInfo["fraction"]) ?? 0,
			Elapsed = JsonBridging.Number(userInfo["elapsed"]) ?? 0,
			Total = JsonBridging.Number(userInfo["total"]) ?? 0,
			Message = JsonBridging.String(userInfo["message"]),
			Host = JsonBridging.Int32(userInfo["host"]) ?? 0,
			Browser = JsonBridging.Int32(userInfo["browser"]) ?? 0,
			Subject = JsonBridging.String(userInfo["subject"]) ?? "page",
		};
		// `window` is `[minX, minY, w, h]`. Anything that isn't exactly four finite numbers is dropped here, so a producer that mangles the value gets its bad item skipped, not a crashed client.
		if (userInfo["window"] is JsonArray { Count: 4 } w && w.All(n => n is not null && JsonBridging.Number(n) is { } x && double.IsFinite(x)))
			p = p with
			{
				Window = new CGRect(JsonBridging.Number(w[0])!.Value, JsonBridging.Number(w[1])!.Value, JsonBridging.Number(w[2])!.Value, JsonBridging.Number(w[3])!.Value),
			};
		return p;
	}

	/// The panel's frame for a given screenshot size: centred horizontally on the capture window, `inset` below the window's top edge, with the vertical position measured down from the top of the primary screen (of height `primaryHeight`).
	public static CGRect PanelFrame(CGSize size, CGRect window, double primaryHeight, double inset = 28)
	{
		// Converts the window's bottom-up MaxY into a distance from the top of the primary screen,
		// e.g. height 1080 and MaxY 900 give top 180, so the panel sits at 208 with the default
		// inset.
		var top = primaryHeight - window.MaxY;
		return new CGRect(CGMath.Rounded(window.MidX - size.Width / 2), CGMath.Rounded(top + inset), size.Width, size.Height);
	}

	public enum CaptureKind
	{
		Screenshot,
		Video,
	}

	public enum PhaseKind
	{
		Starting,
		Capturing,
		Saving,
		Done,
		Cancelled,
		Failed,
	}
}

/// Small adapters from `System.Text.Json` node types to plain typed reads, so each `FromUserInfo` conversion keeps its per-field reads to one line.
///
/// `Number`: double / integer / decimal / bool-as-1-or-0 succeed, a number-kind value is read as a double; a string value that merely *looks* numeric does NOT.
internal static class JsonBridging
{
	public static string? String(JsonNode? v) => v is JsonValue { } jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.String ? jv.GetValue<string>() : null;

	public static double? Number(JsonNode? v)
	{
		if (v is not JsonValue jv) return null;
		switch (jv.GetValueKind())
		{
			case System.Text.Json.JsonValueKind.Number:
				// Tries the widest reads first; the final string parse covers values whose JSON
				// text is numeric but whose stored type none of the typed reads accept.
				if (jv.TryGetValue<double>(out var d)) return d;
				if (jv.TryGetValue<long>(out var l)) return l;
				if (jv.TryGetValue<int>(out var i)) return i;
				if (jv.TryGetValue<System.Text.Json.JsonElement>(out var elem) && elem.TryGetDouble(out var ed)) return ed;
				return double.TryParse(jv.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var pd) ? pd : null;
			// Booleans become 1 or 0 so numeric fields tolerate a true/false producer.
			case System.Text.Json.JsonValueKind.True: return 1;
			case System.Text.Json.JsonValueKind.False: return 0;
			default: return null;
		}
	}

	/// <summary>
	/// Truncates toward zero through long, so 2.9 becomes 2; a value outside the int range wraps
	/// instead of failing.
	/// </summary>
	public static int? Int32(JsonNode? v) => Number(v) is { } d ? (int)(long)d : null;

	public static long? Int64(JsonNode? v) =>
		v is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.Number && jv.TryGetValue<long>(out var l) ? l :
		Number(v) is { } d ? (long)d : null;

	/// Only a real JSON boolean, or a number equal to 1 / 0, maps to a value — a string never does.
	public static bool? Bool(JsonNode? v)
	{
		if (v is not JsonValue jv) return null;
		return jv.GetValueKind() switch
		{
			System.Text.Json.JsonValueKind.True => true,
			System.Text.Json.JsonValueKind.False => false,
			System.Text.Json.JsonValueKind.Number => Number(v) is 1 ? true : Number(v) is 0 ? false : null,
			_ => null,
		};
	}

	public static JsonObject? Object(JsonNode? v) => v as JsonObject;
}
