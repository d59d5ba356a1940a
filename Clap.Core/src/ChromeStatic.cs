using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Clap.Core.Imaging;

namespace Clap.Core;

/// Static capture through the serve
/// (<c>static &lt;json&gt; \n</c> → <c>ok {"path"} \n</c> |
/// <c>error {"code"} \n</c>). The serving app grabs the frame and writes the
/// PNG under its own temp; `path` is answered and the CLI copies it once into
/// the worktree.
public static class ChromeStatic
{
    public const string Command = "static";
    public const double Timeout = 25;

    /// Joins `frame` into one image, premultiplies against black, honours
    /// `source` (defaulting to the image's own color space), and writes an
    /// 8-bit sRGB PNG without alpha at `path`. `(width, height)` of the
    /// written image.
    public static (int width, int height) WriteSRGB(
        byte[] data, ColorSpace? source, int scale, string path
    ) => WriteSRGB(new Frame.Png(data), source, scale, path);
    public static (int width, int height) WriteSRGB(
        Frame frame, ColorSpace? source, int scale, string path
    )
    {
        BgraImage img;
        try { img = Join(frame); }
        catch (Exception e) when (e is not OutOfMemoryException) { throw Stitcher.Failure.BadImage(); }
        var w = img.Width;
        var h = img.Height;
        var bytes = img.Pixels;
        // Alpha is the fourth byte of each BGRA pixel, so the loop starts at index 3 and steps one
        // pixel at a time.
        for (var i = 3; i < bytes.Length; i += 4)
        {
            var a = bytes[i];
            // Opaque pixels are skipped because multiplying by 255/255 would leave them unchanged.
            if (a != 255)
            {
                // Premultiplies against black with rounding to nearest. For example, a channel of
                // 200 at alpha 128 gives (25600 + 127) / 255 = 100.
                bytes[i - 3] = (byte)((bytes[i - 3] * a + 127) / 255);
                bytes[i - 2] = (byte)((bytes[i - 2] * a + 127) / 255);
                bytes[i - 1] = (byte)((bytes[i - 1] * a + 127) / 255);
                bytes[i] = 255;
            }
        }
        // Converts the pixels in place over w * h pixels. When no converter is created, the bytes
        // are kept as they are and are still labelled sRGB.
        SrgbConverter.Create(source ?? img.ColorSpace)?.Convert(bytes, w * h);
        var srgb = new BgraImage(w, h, bytes) { HasAlpha = false, ColorSpace = ColorSpace.SRGB };
        var created = false;
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (directory is { Length: > 0 }) Directory.CreateDirectory(directory);
            // CreateNew refuses to overwrite an existing file, and the resulting IOException takes
            // the failure path.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            created = true;
            // The file is marked hidden before any bytes are written to it.
            CaptureFiles.MarkHidden(path);
            Png.Write(srgb, stream, new PngWriteOptions { HasAlpha = false, Color = null, Scale = scale });
        }
        catch (Exception e) when
            (e is IOException or UnauthorizedAccessException or PngException)
        {
            // A surface we can't write is not a screenshot.
            if (created) try { File.Delete(path); }
            catch (Exception ee) when (ee is IOException or UnauthorizedAccessException) { }
            throw Stitcher.Failure.Io("PNG");
        }
        return (w, h);
    }

    // MARK: - Frame
    /// The captured frame, as the serve sent it: one grabbed image, or
    /// viewport strips that are joined in document order.
    /// Parts carry their physical top; seams are as `ChromeMeasure`'s.
    public abstract record Frame
    {
        public sealed record Png(byte[] Data) : Frame;
        public sealed record Strips(
            IReadOnlyList<(int Top, byte[] Png)> Parts,
            int Width,
            int Height
        ) : Frame;
    }
    private static BgraImage Join(Frame frame)
    {
        if (frame is Frame.Png one) return Png.Decode(one.Data);
        var p = (Frame.Strips)frame;
        var w = p.Width;
        var h = p.Height;
        var at = 0;
        if (w <= 0 || h <= 0) throw new InvalidDataException("empty frame");
        // The checked multiply throws on a frame too large for one buffer instead of wrapping to a
        // short array.
        var pixels = new byte[checked(w * h * 4)];
        ColorSpace? space = null;
        // Strips are sorted by top, so the serve may send them in any order.
        foreach (var (top, png) in p.Parts.OrderBy(part => part.Top))
        {
            var strip = Png.Decode(png);
            // Each strip must start exactly where the previous one ended and must fit within the
            // frame. This rules out gaps, overlaps and writes past the buffer. For example,
            // heights 800, 800 and 400 at h = 2000 need tops 0, 800 and 1600.
            if (strip.Width != w || top != at || top + strip.Height > h)
                throw new InvalidDataException("strips don't make the frame");
            Buffer.BlockCopy(strip.Pixels, 0, pixels, top * w * 4, strip.Width * strip.Height * 4);
            at += strip.Height;
            // The first strip in top order sets the colour space for the whole frame.
            space ??= strip.ColorSpace;
        }
        // A short final total means the bottom of the frame was never filled.
        if (at != h) throw new InvalidDataException("strips don't make the frame");
        return new BgraImage(w, h, pixels) { ColorSpace = space ?? ColorSpace.SRGB };
    }

    // MARK: - Wire
    /// A layout-pixel rect — `x y w h` on the wire, like `ChromeMeasure`'s.
    public readonly record struct Rect(double X, double Y, double W, double H)
    {
        public Rect(CGRect r) : this(r.MinX, r.MinY, r.Width, r.Height) { }
        public CGRect AsCGRect => new(X, Y, W, H);
    }
    /// `window` is the Chrome window's rect on screen; `scale` is the frame's.
    public sealed record Request(Rect Window, int Scale)
    {
        public Request(CGRect window, int scale) : this(new Rect(window), scale) { }

        public string Line
        {
            get
            {
                var json = new JsonObject
                {
                    ["window"] = new JsonObject
                    {
                        ["x"] = Window.X,
                        ["y"] = Window.Y,
                        ["w"] = Window.W,
                        ["h"] = Window.H,
                    },
                    ["scale"] = Scale,
                };
                return $"{Command} {json.ToJsonString()}";
            }
        }
        /// `null` unless the line is a well-formed request.
        public static Request? Parse(string line)
        {
            // The command word must be followed by exactly one space, and the JSON starts right
            // after it.
            if (!line.StartsWith($"{Command} ", StringComparison.Ordinal)) return null;
            JsonNode? node;
            try { node = JsonNode.Parse(line[(Command.Length + 1)..]); }
            catch (JsonException) { return null; }
            if (node is not JsonObject json) return null;
            if (json["window"] is not JsonObject window) return null;
            if (
                JsonBridging.Number(window["x"]) is not { } x
                || JsonBridging.Number(window["y"]) is not { } y
                || JsonBridging.Number(window["w"]) is not { } w
                || JsonBridging.Number(window["h"]) is not { } h
                || JsonBridging.Number(json["scale"]) is not { } scale
            )
                return null;
            // A NaN or non-positive size is rejected here; `!(w > 0)` also
            // catches NaN.
            if ((scale != 3 && scale != 4) || !(w > 0 && h > 0)) return null;
            // The cast is exact because scale is known to be 3 or 4.
            return new Request(new Rect(x, y, w, h), (int)scale);
        }
    }
    /// `path` (a PNG under the serve's temp, in the frame's own color space)
    /// or `code`.
    public sealed record Answer
    {
        public string? Path { get; init; }
        public int? Width { get; init; }
        public int? Height { get; init; }
        public double? ViewWidth { get; init; }
        public double? ViewHeight { get; init; }
        public double? CssWidth { get; init; }
        public double? CssHeight { get; init; }
        public int? Scale { get; init; }
        public bool? Emulated { get; init; }
        public string? Code { get; init; }
        public string? Message { get; init; }

        /// Named constructor for a failure answer.
        public static Answer Failure(string code, string message) =>
            new() { Code = code, Message = message };
        public bool Ok => Path is not null;
        /// The frame's size in points.
        public CGSize? View =>
            ViewWidth is { } w && ViewHeight is { } h ? new CGSize(w, h) : null;
        public string Line
        {
            get
            {
                var o = new JsonObject();
                // Null values are left out of the object rather than written as JSON null, and
                // Parse reads both the same way.
                void putS(string key, string? value)
                {
                    if (value is not null) o[key] = value;
                }
                void put(string key, JsonNode? value)
                {
                    if (value is not null) o[key] = value;
                }
                putS("path", Path);
                put("width", Width);
                put("height", Height);
                put("viewWidth", ViewWidth);
                put("viewHeight", ViewHeight);
                put("cssWidth", CssWidth);
                put("cssHeight", CssHeight);
                put("scale", Scale);
                put("emulated", Emulated);
                putS("code", Code);
                putS("message", Message);
                // The verb comes from Ok, so a failure answer that carries a path is written as
                // "ok".
                return $"{(Ok ? "ok" : "error")} {o.ToJsonString()}";
            }
        }
        /// `null` unless the line is a well-formed reply.
        public static Answer? Parse(string? line)
        {
            if (line is null) return null;
            // The word before the first space is not checked. Whether the answer is Ok depends
            // only on whether path is present.
            var at = line.IndexOf(' ');
            if (at < 0) return null;
            JsonNode? node;
            try { node = JsonNode.Parse(line[(at + 1)..]); }
            catch (JsonException) { return null; }
            if (node is not JsonObject o) return null;
            // A reply whose typed fields carry a wrong-typed value is a
            // protocol break; JsonBridging would return null and mask it.
            string[] str = ["path", "code", "message"];
            string[] num = ["width", "height", "viewWidth", "viewHeight", "cssWidth", "cssHeight", "scale"];
            // A missing key or a JSON null counts as Null. An array or object counts as Object, so
            // it fails every typed check.
            JsonValueKind kindOf(string k) =>
                o[k] is JsonValue v ? v.GetValueKind()
                : o[k] is null ? JsonValueKind.Null : JsonValueKind.Object;
            // A null or absent field always fits, because every field is optional.
            bool fits(string k, params JsonValueKind[] kinds) =>
                kindOf(k) == JsonValueKind.Null || kinds.Contains(kindOf(k));
            bool all(IEnumerable<string> keys, JsonValueKind kind) =>
                keys.All(k => fits(k, kind));
            if (!all(str, JsonValueKind.String) || !all(num, JsonValueKind.Number)
                || !fits("emulated", JsonValueKind.True, JsonValueKind.False))
                return null;
            int? I(string key) =>
                JsonBridging.Number(o[key]) is { } d ? (int)d : null;
            return new Answer
            {
                Path = JsonBridging.String(o["path"]),
                Width = I("width"),
                Height = I("height"),
                ViewWidth = JsonBridging.Number(o["viewWidth"]),
                ViewHeight = JsonBridging.Number(o["viewHeight"]),
                CssWidth = JsonBridging.Number(o["cssWidth"]),
                CssHeight = JsonBridging.Number(o["cssHeight"]),
                Scale = I("scale"),
                Emulated = JsonBridging.Bool(o["emulated"]),
                Code = JsonBridging.String(o["code"]),
                Message = JsonBridging.String(o["message"]),
            };
        }
    }
}
