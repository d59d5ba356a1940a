/*
 * Holds a recording's pointer data (clicks, position samples, cursor images, key times and window
 * placements) and moves it to and from JSON with a version check. Build turns a live InputLog into
 * a track. It clips each event stream to the span from start to end and shifts times so the span
 * begins at 0. It then maps screen points into video space through the geometry and the window
 * frame in effect, and rounds times to 4 and coordinates to 2 decimal places. FromJson and ToJson
 * call the nested record structs' own FromJson and ToJson, and Encoded and Decode wrap them with
 * UTF-8 bytes. BuildScope carries the span, geometry, shifted frames and kept presses that Build's
 * helper lambdas share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>The pointer track of a recording.</summary>
[JsonConverter(typeof(SwiftCodableConverter<PointerTrack>))]
public sealed partial record PointerTrack : ISwiftCodable<PointerTrack>
{
    /// <summary>
    /// FromJson refuses any file whose version is greater than this and reads files with an equal
    /// or lower version.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Decoding sets this from the file, so a track read from an older file writes back its own
    /// version rather than CurrentVersion.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    public RecordingGeometry Geometry { get; init; }
    public double Duration { get; init; }
    public ValueArray<Click> Clicks { get; init; }
    public ValueArray<Sample> Samples { get; init; }
    public ValueArray<Cursor> Cursors { get; init; }
    public ValueArray<double> Keys { get; init; }
    public ValueArray<WindowFrame> WindowFrames { get; init; }

    public PointerTrack(
        RecordingGeometry geometry,
        double duration,
        ValueArray<Click> clicks = default,
        ValueArray<Sample> samples = default,
        ValueArray<Cursor> cursors = default,
        ValueArray<double> keys = default,
        ValueArray<WindowFrame> windowFrames = default)
    {
        Geometry = geometry;
        Duration = duration;
        Clicks = clicks;
        Samples = samples;
        Cursors = cursors;
        Keys = keys;
        WindowFrames = windowFrames;
    }

    /// <summary>Decodes a track. Throws <see cref="Failure"/> on a version newer
    /// than this build.</summary>
    public static PointerTrack FromJson(JsonNode node)
    {
        var o = RecordingJson.Keyed(node, nameof(PointerTrack));
        int version = RecordingJson.DecodeInt(o, "version");
        // A newer file throws Failure before any other field is read, so callers can tell it apart
        // from malformed JSON.
        if (version > CurrentVersion) throw new Failure(version);
        RecordingGeometry geometry;
        try
        {
            // Geometry goes through the source-generated serializer context, and a null result is
            // turned into a JsonException.
            geometry = RecordingJson.DecodeWith(
                o, "geometry", n => JsonSerializer.Deserialize(n, SwiftJsonContext.Default.RecordingGeometry))
                ?? throw new JsonException("geometry: null");
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or ArgumentException)
        {
            // Serializer errors of these three kinds are rethrown as JsonException with the
            // original as the inner exception, so geometry faults surface like other decoding
            // faults.
            throw new JsonException(e.Message, e);
        }
        double duration = RecordingJson.DecodeDouble(o, "duration");
        // Each array key is optional: when the key is absent, the property gets the default
        // ValueArray instead of failing.
        var clicks = RecordingJson.Present(o, "clicks") is { } c ? RecordingJson.DecodeArray(c, "clicks", Click.FromJson) : default;
        var samples = RecordingJson.Present(o, "samples") is { } s ? RecordingJson.DecodeArray(s, "samples", Sample.FromJson) : default;
        var cursors = RecordingJson.Present(o, "cursors") is { } cu ? RecordingJson.DecodeArray(cu, "cursors", Cursor.FromJson) : default;
        var keys = RecordingJson.Present(o, "keys") is { } k ? RecordingJson.DecodeArray(k, "keys", n => RecordingJson.AsDouble(n, "keys")) : default;
        var windowFrames = RecordingJson.Present(o, "windowFrames") is { } f ? RecordingJson.DecodeArray(f, "windowFrames", WindowFrame.FromJson) : default;
        // Version is set after construction because the constructor always starts from
        // CurrentVersion.
        return new PointerTrack(
            geometry,
            duration,
            clicks,
            samples,
            cursors,
            keys,
            windowFrames)
        {
            Version = version,
        };
    }

    /// <summary>
    /// Every array is written, even when it is empty or default, so the output always carries all
    /// eight keys.
    /// </summary>
    public JsonNode ToJson() => new JsonObject
    {
        ["version"] = Version,
        ["geometry"] = JsonSerializer.SerializeToNode(Geometry, SwiftJsonContext.Default.RecordingGeometry),
        ["duration"] = Duration,
        ["clicks"] = RecordingJson.ToArray(Clicks, k => k.ToJson()),
        ["samples"] = RecordingJson.ToArray(Samples, s => s.ToJson()),
        ["cursors"] = RecordingJson.ToArray(Cursors, k => k.ToJson()),
        ["keys"] = RecordingJson.ToArray(Keys, k => (JsonNode)JsonValue.Create(k)!),
        ["windowFrames"] = RecordingJson.ToArray(WindowFrames, f => f.ToJson()),
    };

    /// <summary>Clicks that landed inside the recording geometry; the rest are
    /// filtered at read time, never rewritten in the track.</summary>
    public ValueArray<Click> VisibleClicks =>
        Clicks.Where(c => Geometry.Contains(c.Point)).ToValueArray();

    /// <summary>
    /// Keys are written sorted, so equal tracks give the same bytes.
    /// </summary>
    public byte[] Encoded() => Encoding.UTF8.GetBytes(SwiftJson.Write(ToJson(), SwiftJsonFormatting.SortedKeys));

    /// <summary>
    /// Parses the bytes and hands the node to FromJson, so it throws the same exceptions, Failure
    /// included.
    /// </summary>
    public static PointerTrack Decode(ReadOnlySpan<byte> data) => FromJson(RecordingJson.Parse(data));

    /// <summary>One click as it lands in the file; the optional <see cref="Up"/>
    /// is omitted, not null.</summary>
    public record struct Click(
        double T, double X, double Y, int Button = 0, double? Up = null)
    {
        public readonly CGPoint Point => new(X, Y);

        internal static Click FromJson(JsonNode node)
        {
            var o = RecordingJson.Keyed(node, nameof(Click));
            return new Click(
                RecordingJson.DecodeDouble(o, "t"),
                RecordingJson.DecodeDouble(o, "x"),
                RecordingJson.DecodeDouble(o, "y"),
                RecordingJson.DecodeInt(o, "button"),
                RecordingJson.DoubleIfPresent(o, "up"));
        }

        internal readonly JsonNode ToJson()
        {
            var o = new JsonObject { ["t"] = T, ["x"] = X, ["y"] = Y, ["button"] = Button };
            // Up is written only when it has a value, so a null Up leaves the key out rather than
            // writing null.
            if (Up is { } up) o["up"] = up;
            return o;
        }
    }

    /// <summary>One pointer position, rounded to 2 dp.</summary>
    public record struct Sample(double T, double X, double Y, int Cursor = 0)
    {
        public readonly CGPoint Point => new(X, Y);

        internal static Sample FromJson(JsonNode node)
        {
            var o = RecordingJson.Keyed(node, nameof(Sample));
            return new Sample(
                RecordingJson.DecodeDouble(o, "t"),
                RecordingJson.DecodeDouble(o, "x"),
                RecordingJson.DecodeDouble(o, "y"),
                RecordingJson.DecodeInt(o, "cursor"));
        }

        internal readonly JsonNode ToJson() => new JsonObject
        {
            ["t"] = T,
            ["x"] = X,
            ["y"] = Y,
            ["cursor"] = Cursor,
        };
    }

    /// <summary>One cursor image the session used: <see cref="Id"/>,
    /// <see cref="File"/>, size, hotspot and scale.</summary>
    public record struct Cursor(
        int Id, string File, double Width, double Height, double HotX, double HotY, double Scale)
    {
        internal static Cursor FromJson(JsonNode node)
        {
            var o = RecordingJson.Keyed(node, nameof(Cursor));
            return new Cursor(
                RecordingJson.DecodeInt(o, "id"),
                RecordingJson.DecodeString(o, "file"),
                RecordingJson.DecodeDouble(o, "width"),
                RecordingJson.DecodeDouble(o, "height"),
                RecordingJson.DecodeDouble(o, "hotX"),
                RecordingJson.DecodeDouble(o, "hotY"),
                RecordingJson.DecodeDouble(o, "scale"));
        }

        internal readonly JsonNode ToJson() => new JsonObject
        {
            ["id"] = Id,
            ["file"] = File,
            ["width"] = Width,
            ["height"] = Height,
            ["hotX"] = HotX,
            ["hotY"] = HotY,
            ["scale"] = Scale,
        };
    }

    /// <summary>The window's placement from one moment on; <see cref="T"/> is 0 for
    /// the placement the session started at.</summary>
    public record struct WindowFrame(double T, CGRect Frame)
    {
        internal static WindowFrame FromJson(JsonNode node)
        {
            var o = RecordingJson.Keyed(node, nameof(WindowFrame));
            // The frame is read through AsRect and written through FromRect, so reading and
            // writing share one rectangle layout.
            return new WindowFrame(
                RecordingJson.DecodeDouble(o, "t"),
                RecordingJson.DecodeWith(o, "frame", n => RecordingJson.AsRect(n, "frame")));
        }

        internal readonly JsonNode ToJson() => new JsonObject
        {
            ["t"] = T,
            ["frame"] = RecordingJson.FromRect(Frame),
        };
    }

    /// <summary>Thrown by <see cref="FromJson"/> for a track newer than this build.</summary>
    public sealed partial class Failure : Exception
    {
        /// <summary>
        /// The newer version is kept on NewerVersion so a caller can report it apart from the
        /// message.
        /// </summary>
        public Failure(int newerVersion) : base($"The pointer track was saved by a newer Clap (version {newerVersion}).")
            => NewerVersion = newerVersion;
        public int NewerVersion { get; }
    }

    /// <summary>
    /// Build fills these fields before calling the helpers: frames must be set before ToVideo runs,
    /// and presses before HitsLastPress.
    /// </summary>
    private sealed class BuildScope
    {
        public double start, end;
        public RecordingGeometry geometry;
        public List<WindowFrame> frames;
        public List<InputLog.Press>? presses;
        public double duration;

        /// <summary>
        /// Makes a time an offset from start with four decimal places: with start 10 and t
        /// 12.345678, 2.345678 is scaled to 23456.78, rounded by CGMath.Rounded and divided back by
        /// 10000.
        /// </summary>
        public double Relative(double t) => Round4(t - start);
        /// <summary>
        /// IsBeforeStart includes start but IsInRange begins strictly after it, so a frame exactly
        /// at start becomes the entering placement and is not counted twice.
        /// </summary>
        public bool IsBeforeStart(WindowFrame f) => f.T <= start;
        public bool IsInRange(WindowFrame f) => f.T > start && f.T <= end;
        public WindowFrame Shift(WindowFrame f) => new(Relative(f.T), f.Frame);

        public CGPoint ToVideo(CGPoint p, double t)
        {
            // For any geometry other than a window, the point is mapped with no frame.
            if (geometry.Kind != RecordingGeometry.GeometryKind.Window)
                return geometry.VideoPoint(p, null);
            CGRect? current = null;
            // Scans backward for the latest frame whose shifted time is at or before t, so t must
            // already be relative, as the frames were shifted by Shift.
            for (int i = frames.Count - 1; i >= 0; i--)
            {
                if (frames[i].T <= t) { current = frames[i].Frame; break; }
            }
            // If every frame is later than t, the first frame is used; with no frames at all, null
            // is passed.
            current ??= frames.Count > 0 ? frames[0].Frame : null;
            return geometry.VideoPoint(p, current);
        }

        public bool IsPressInRange(InputLog.Press p) => p.T >= start && p.T <= end;
        /// <summary>
        /// Each menu bar is grown by one point on every side before the test, so a press on its
        /// edge still counts; the read assumes presses is set and not empty.
        /// </summary>
        public bool HitsLastPress(CGRect m) => m.InsetBy(-1, -1).Contains(presses![presses.Count - 1].Point);

        public Click ToClick(InputLog.Press p)
        {
            double t = Relative(p.T);
            var pt = ToVideo(p.Point, t);
            // The release time is also made relative and capped at the rounded duration: with
            // start 10, end 20 and up at 25, Up becomes 10 rather than 15.
            return new(t, Round2(pt.X), Round2(pt.Y), p.Button, p.Up is { } up ? Math.Min(Relative(up), Round4(duration)) : null);
        }

        /// <summary>
        /// Moves start strictly after start because Build separately adds the last move at or
        /// before start, stamped at start.
        /// </summary>
        public bool IsMoveInRange(InputLog.Move m) => m.T > start && m.T <= end;
        /// <summary>
        /// Presses and keys include both ends of the span.
        /// </summary>
        public bool IsKeyInRange(double k) => k >= start && k <= end;
    }

    /// <summary>Projects a live <see cref="InputLog"/> onto the span from
    /// <paramref name="start"/> to <paramref name="end"/>. Trailing clicks within
    /// <paramref name="stopWindow"/> of the end that landed on one of
    /// <paramref name="menuBars"/> are dropped.</summary>
    public static PointerTrack Build(
        InputLog log,
        RecordingGeometry geometry,
        double start,
        double end,
        IReadOnlyList<CGRect>? menuBars = null,
        double stopWindow = 2)
    {
        var scope = new BuildScope
        {
            start = start,
            end = end,
            geometry = geometry,
        };
        menuBars ??= Array.Empty<CGRect>();
        // An end before start gives a duration of zero rather than a negative one.
        scope.duration = Math.Max(0, scope.end - scope.start);
        scope.frames = new List<WindowFrame>();
        if (scope.geometry.Kind == RecordingGeometry.GeometryKind.Window)
        {
            // Sorting by time lets LastOrDefault find the latest placement at or before start.
            var frames = log.WindowFrames.OrderBy(f => f.T).ToList();
            // NaN marks that no frame precedes start; then no frame is placed at 0 and ToVideo
            // falls back to the earliest frame in range.
            var entering = frames.LastOrDefault(scope.IsBeforeStart, new WindowFrame(double.NaN, default));
            if (!double.IsNaN(entering.T)) scope.frames.Add(new(0, entering.Frame));
            scope.frames.AddRange(frames.Where(scope.IsInRange).Select(scope.Shift));
        }

        scope.presses = log.Presses.Where(scope.IsPressInRange).ToList();
        // Trailing presses are removed one at a time while the last one is within stopWindow of
        // end and on a menu bar. With end 60 and stopWindow 2, a press at 58.5 on a menu bar is
        // dropped, and the press before it is tested next. Count is checked first so HitsLastPress
        // never reads an empty list.
        while (scope.presses.Count > 0 && scope.end - scope.presses[scope.presses.Count - 1].T <= stopWindow &&
               menuBars.Any(scope.HitsLastPress))
            scope.presses.RemoveAt(scope.presses.Count - 1);

        var clicks = scope.presses.Select(scope.ToClick).ToValueArray();

        var moves = log.Moves.Where(scope.IsMoveInRange).ToList();
        // Scanning backward finds the latest logged move at or before start. It is inserted first
        // with its time set to start, so samples begin at relative time 0 with the pointer where
        // it was when the span opened.
        for (int i = log.Moves.Count - 1; i >= 0; i--)
        {
            if (log.Moves[i].T <= scope.start) { moves.Insert(0, new(scope.start, log.Moves[i].Point, log.Moves[i].Cursor)); break; }
        }

        var samples = new List<Sample>();
        foreach (var m in moves)
        {
            double t = scope.Relative(m.T);
            var p = scope.ToVideo(m.Point, t);
            var s = new Sample(t, Round2(p.X), Round2(p.Y), m.Cursor);
            // A sample whose rounded position and cursor equal the previous kept sample is
            // skipped, so a resting pointer, or one moving less than the rounding step, adds
            // nothing; for example, x of 10.001 and then 10.004 both round to 10.00.
            if (samples.Count > 0 && samples[^1].X == s.X && samples[^1].Y == s.Y && samples[^1].Cursor == s.Cursor) continue;
            samples.Add(s);
        }

        // Key times inside the span, both ends included, are made relative like the other events.
        var keys = log.Keys.Where(scope.IsKeyInRange).Select(scope.Relative).ToValueArray();

        // Cursor images are copied from the log whole, without filtering by span, and the duration
        // is stored with the same rounding used to cap click release times.
        return new PointerTrack(
            scope.geometry,
            Round4(scope.duration),
            clicks,
            samples.ToArray().ToValueArray(),
            log.Cursors.ToArray().ToValueArray(),
            keys,
            scope.frames.ToArray().ToValueArray());
    }

    /// <summary>
    /// Keeps four decimal places by scaling, rounding with CGMath.Rounded and scaling back; used
    /// for every stored time.
    /// </summary>
    private static double Round4(double v) => CGMath.Rounded(v * 10000) / 10000;
    /// <summary>
    /// The two-place version of Round4, used for video coordinates.
    /// </summary>
    private static double Round2(double v) => CGMath.Rounded(v * 100) / 100;
}
