/*
 * Turns JSON messages from a browser extension into three kinds of capture: single static page
 * images, scrolling screenshots stitched frame by frame, and scrolling video recordings. Handle is
 * the entry point; it dispatches on the message "type" and keys all state by the message "id"
 * across dictionaries for pending statics, stitching sessions, video writers, window shape,
 * capture kind and throttled progress. Large base64 payloads arrive split: part messages append
 * text to per-id buffers, and the following frame, strip or final message consumes them. Results
 * leave through the Send, Progress, Saved and Log delegates, and the host calls RequestStatic,
 * ExpireStatic and DiscardAll. A "hello" with an accepted protocol must come first, since only it
 * sets ExtensionProtocol, which RequestStatic needs.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Clap.Core.Imaging;

namespace Clap.Core;

public sealed class ChromeProtocol(string folder)
{
    /// <summary>
    /// Version is sent in every hello reply; ProtocolVersion and OldestProtocol bound the extension
    /// protocol numbers that hello accepts.
    /// </summary>
    public const string Version = "1";
    public const int ProtocolVersion = 3;
    public const int OldestProtocol = 1;
    /// <summary>
    /// Seconds within which Report drops a repeat of the same id and phase, unless the fraction has
    /// just reached 1.
    /// </summary>
    public const double ProgressInterval = 0.25;

    /// <summary>
    /// Both process ids are copied into every ScrollProgress that Report builds.
    /// </summary>
    public int HostPid { get; set; }
    public int BrowserPid { get; set; }

    /// <summary>
    /// Null until a hello with an accepted protocol number, and reset to null by a hello outside
    /// the range; RequestStatic answers at once while it is null or below 2.
    /// </summary>
    public int? ExtensionProtocol { get; private set; }

    /// <summary>
    /// The delegates default to doing nothing or returning neutral values, so the class runs before
    /// the host wires them.
    /// </summary>
    public Action<JsonObject> Send { get; set; } = _ => { };
    /// <summary>
    /// Receives the written file's path and its note, which is always null for videos.
    /// </summary>
    public Action<string, string?> Saved { get; set; } = (_, _) => { };
    public Action<string> Log { get; set; } = _ => { };
    /// <summary>
    /// Given the capture window, or null when none was sent; a null result means frames are treated
    /// as untagged sRGB.
    /// </summary>
    public Func<CGRect?, ColorSpace?> DisplaySpace { get; set; } = _ => null;
    public Action<ScrollProgress> Progress { get; set; } = _ => { };

    /// <summary>
    /// Sent in the hello reply and in every settings reply.
    /// </summary>
    public Func<JsonObject> Settings { get; set; } = () => new()
    {
        ["speed"] = "medium",
        ["quality"] = "1080p",
    };
    /// <summary>
    /// Receives a copy of the incoming settings object, or an empty object when the message has
    /// none.
    /// </summary>
    public Action<JsonObject> SetSettings { get; set; } = _ => { };

    /// <summary>
    /// Called with the hello's shortcut map only when every value in it is a string.
    /// </summary>
    public Action<Dictionary<string, string>> LearnedShortcuts { get; set; } = _ => { };

    /// <summary>
    /// Checked only for starting, begin and videoBegin; a false answer refuses that id for the rest
    /// of this object's life.
    /// </summary>
    public Func<bool> Allowed { get; set; } = () => true;

    public const string MaxHeightNote = "Cut at the 30,000 px limit";

    private readonly string _folder = folder;

    public const string StoppedNote = "Stopped early";

    public const string AllAccessMessage = "Scrolling capture is included with QUAVITIX All Access.";

    /// <summary>
    /// One stitcher per scrolling screenshot, created on begin and removed on end, abort, Fail or
    /// DiscardAll.
    /// </summary>
    private readonly Dictionary<string, Stitcher> _sessions = [];

    /// <summary>
    /// Ids whose session Fail tore down; framePart, frame and end for them are ignored until a new
    /// begin or an abort clears the mark.
    /// </summary>
    private readonly HashSet<string> _failed = [];

    /// <summary>
    /// Handle drops every later message carrying a refused id; nothing here ever removes one.
    /// </summary>
    private readonly HashSet<string> _refused = [];

    public Action Locked { get; set; } = () => { };

    /// <summary>
    /// Emitted holds the crop height set on begin; frame adds it to the scroll position when
    /// working out the progress fraction.
    /// </summary>
    private readonly Dictionary<string, (CGRect? Window, double Max, double Emitted)> _shape = [];

    /// <summary>
    /// The progress throttle reads time only through this, so it can be replaced.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Writer stays null until a chunk batch carries a decoder config; First and Last are chunk
    /// timestamps, whose span divided by 1,000,000 gives the seconds reported.
    /// </summary>
    private sealed class Video
    {
        public VideoWriter? Writer;
        public required string Url;
        public int Width, Height;
        public double Expected;
        public long? First;
        public long Last;
    }

    private readonly Dictionary<string, Video> _videos = [];

    /// <summary>
    /// Base64 text from framePart messages, consumed and cleared by the next frame message for the
    /// same id.
    /// </summary>
    private readonly Dictionary<string, StringBuilder> _frameParts = [];

    /// <summary>
    /// True while anything is tracked: a running progress phase, a stitching session, a recording
    /// or an unanswered static request.
    /// </summary>
    public bool IsBusy => _active.Count > 0 || _sessions.Count > 0 || _videos.Count > 0
        || _statics.Count > 0;

    /// <summary>
    /// Report adds an id while its phase is running and removes it once the phase is not.
    /// </summary>
    private readonly HashSet<string> _active = [];

    /// <summary>
    /// Kept only for running ids; Report uses it to throttle repeats.
    /// </summary>
    private readonly Dictionary<string, (ScrollProgress.PhaseKind Phase, double Fraction, DateTime At)>
        _lastReport = [];

    /// <summary>
    /// Each path that answers removes the entry before calling Done, so a request gets at most one
    /// answer.
    /// </summary>
    private readonly Dictionary<string, (CGRect Window, Action<ChromeStatic.Answer> Done)> _statics = [];

    /// <summary>
    /// Holds a whole static image's base64 text, or the leading text of a strip until its
    /// staticStrip message arrives.
    /// </summary>
    private readonly Dictionary<string, StringBuilder> _staticParts = [];

    /// <summary>
    /// A null byte array marks a strip whose base64 failed to decode; AnswerStatic then fails the
    /// whole request.
    /// </summary>
    private readonly Dictionary<string, List<(int Y, byte[]? Bytes)>> _staticStrips = [];

    public Func<string> StaticFile { get; set; } = () => CaptureFiles.TemporaryPath(Path.GetTempPath(), "png");

    /// <summary>
    /// Screenshot or video per id; Report forgets it once a phase is no longer running.
    /// </summary>
    private readonly Dictionary<string, ScrollProgress.CaptureKind> _kinds = [];

    public string RequestStatic(ChromeStatic.Request request, Action<ChromeStatic.Answer> done)
    {
        // The id is returned even when the request fails at once, and done has already run by
        // then.
        var id = Guid.NewGuid().ToString("D").ToUpperInvariant();
        if (ExtensionProtocol is not { } protocol)
        {
            done(ChromeStatic.Answer.Failure("gone",
                "Clap for Chrome isn’t connected."));
            return id;
        }
        // Extensions speaking protocol 1 cannot serve static captures.
        if (protocol < 2)
        {
            done(ChromeStatic.Answer.Failure("update-extension",
                "Clap for Chrome needs an update."));
            return id;
        }
        var window = request.Window;
        // Registered before sending, because staticPart, staticStrip and staticFrame messages are
        // accepted only for ids found here.
        _statics[id] = (window.AsCGRect, done);
        Send(new JsonObject
        {
            ["type"] = "captureStatic",
            ["id"] = id,
            ["scale"] = request.Scale,
            ["window"] = new JsonObject
            {
                ["x"] = window.X,
                ["y"] = window.Y,
                ["w"] = window.W,
                ["h"] = window.H,
            },
        });
        Log($"static {id}: {request.Scale}× of the window at "
            + $"{(int)window.X},{(int)window.Y} {(int)window.W}×{(int)window.H}");
        return id;
    }

    /// <summary>
    /// Called by the host when it stops waiting; buffered data is always dropped, and the timeout
    /// answer is given only if the request was still pending.
    /// </summary>
    public void ExpireStatic(string id)
    {
        _staticParts.Remove(id);
        _staticStrips.Remove(id);
        if (!_statics.Remove(id, out var state)) return;
        Log($"static {id}: no answer");
        state.Done(ChromeStatic.Answer.Failure("timeout",
            "Chrome didn’t redraw the page in time."));
    }

    private void AnswerStatic(string id, JsonObject m)
    {
        // A late or repeated answer for an id already answered or expired ends here.
        if (!_statics.Remove(id, out var state)) return;
        var (window, done) = state;
        // Both buffers are removed before any outcome, so nothing for this id outlives the answer.
        var parts = _staticParts.Remove(id, out var buffer) ? buffer.ToString() : "";
        var strips = _staticStrips.Remove(id, out var collected) ? collected : [];
        if (JsonBridging.String(m["type"]) == "staticError")
        {
            var code = JsonBridging.String(m["code"]) ?? "redraw";
            var message = JsonBridging.String(m["message"]) ?? "Chrome couldn’t redraw the page.";
            Log($"static {id}: {code} {message}");
            done(ChromeStatic.Answer.Failure(code, message));
            return;
        }
        var view = m["view"] as JsonObject;
        var css = m["css"] as JsonObject;
        // Scale defaults to 4 when the message leaves it out.
        var scale = JsonBridging.Int32(m["scale"]) ?? 4;
        ChromeStatic.Frame frame;
        // The strip count must equal the strips received; for example, "strips": 3 with two
        // staticStrip messages gives bad-image, as does any strip that failed to decode.
        if (JsonBridging.Int32(m["strips"]) is { } count)
        {
            if (count <= 0 || strips.Count != count || strips.Any(s => s.Bytes is null))
            {
                done(ChromeStatic.Answer.Failure("bad-image", Stitcher.Failure.BadImage().Message));
                return;
            }
            // Already in order: the page process serves a full-height frame from the top and only
            // asks for the next part after it holds the last one.
            if (Number(m["width"]) is not { } stripWidth || Number(m["height"]) is not { } stripHeight)
            {
                done(ChromeStatic.Answer.Failure("bad-image", Stitcher.Failure.BadImage().Message));
                return;
            }
            // Strip y offsets are kept in arrival order, and the message's width and height are
            // truncated to whole pixels.
            frame = new ChromeStatic.Frame.Strips(
                [.. strips.Select(s => (s.Y, s.Bytes!))],
                (int)stripWidth, (int)stripHeight);
        }
        else
        {
            // The final png text is appended to any staticPart text; Base64 rejects a total whose
            // length is not a multiple of 4.
            if (JsonBridging.String(m["png"]) is not { } png || Base64(parts + png) is not { } bytes)
            {
                done(ChromeStatic.Answer.Failure("bad-image", Stitcher.Failure.BadImage().Message));
                return;
            }
            frame = new ChromeStatic.Frame.Png(bytes);
        }
        var url = StaticFile();
        try
        {
            // Writes the frame to the file using the colour space of the request's window and the
            // scale, returning the pixel size written.
            var (width, height) = ChromeStatic.WriteSRGB(frame, DisplaySpace(window), scale, url);
            var emulated = JsonBridging.Bool(m["emulated"]) ?? false;
            Log($"static {id}: {width}×{height}{(emulated ? " (device mode)" : "")}");
            done(new ChromeStatic.Answer
            {
                Path = url,
                Width = width,
                Height = height,
                // The page's own coordinate space. The pixels above are `scale` times bigger, and a
                // caller working in page-relative coordinates needs to know which is which.
                ViewWidth = Number(view?["w"]),
                ViewHeight = Number(view?["h"]),
                CssWidth = Number(css?["w"]),
                CssHeight = Number(css?["h"]),
                Scale = scale,
                Emulated = emulated,
            });
        }
        catch (Stitcher.Failure failure)
        {
            // Removing the partial file is best effort, so an I/O error here never stops the
            // failure answer below.
            try { File.Delete(url); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // A failure with the default Kind is reported as bad-image and any other kind as
            // write-failed.
            done(ChromeStatic.Answer.Failure(
                failure.Kind == default ? "bad-image" : "write-failed", failure.Message));
        }
    }

    /// <summary>
    /// Called when the connection to the extension is lost.
    /// </summary>
    public void DiscardAll()
    {
        // Answer first: a caller waiting on these has a timer running and needs the answer, not a
        // dangling request that only ever times out.
        foreach (var pending in _statics.Values.ToList())
            pending.Done(ChromeStatic.Answer.Failure("gone", "Chrome closed the connection."));
        _statics.Clear();
        _staticParts.Clear();
        _staticStrips.Clear();
        // Reporting Failed takes each id out of _active; the copy is needed because Report changes
        // that set while it is being walked.
        foreach (var id in _active.ToList())
            Report(id, ScrollProgress.PhaseKind.Failed, message: "Chrome closed the connection.");
        _frameParts.Clear();
        foreach (var session in _sessions.Values) session.Discard();
        _sessions.Clear();
        // The orphan clean-up would delete these under a running writer; once the window has closed
        // nothing will ever finish them, so cancel here.
        foreach (var video in _videos.Values) video.Writer?.Cancel();
        _videos.Clear();
    }

    public void Handle(JsonObject m)
    {
        // A message with no type becomes the empty string, falls to the default case and is
        // logged.
        var type = JsonBridging.String(m["type"]) ?? "";
        var id = JsonBridging.String(m["id"]) ?? "";
        // An empty id never matches, since Refuse's check only applies when the id has text.
        if (id.Length > 0 && _refused.Contains(id)) return;
        // These three types start a capture, so the permission check gates exactly the points
        // where new work would begin.
        if ((type is "starting" or "begin" or "videoBegin") && !Allowed())
        {
            Refuse(id);
            return;
        }
        switch (type)
        {
            case "hello":
                if (m["shortcuts"] is JsonObject shortcuts
                    && shortcuts.All(kv => JsonBridging.String(kv.Value) is not null))
                    LearnedShortcuts(shortcuts.ToDictionary(kv => kv.Key, kv => JsonBridging.String(kv.Value)!));
                var reply = new JsonObject
                {
                    ["type"] = "hello",
                    ["version"] = Version,
                    ["protocol"] = ProtocolVersion,
                    ["settings"] = Settings(),
                };
                // An extension that sends no protocol number is treated as protocol 1.
                int extension = JsonBridging.Int32(m["protocol"]) ?? 1;
                // An extension outside the supported range is refused by name instead of failing
                // somewhere more confusing later.
                if (extension is > ProtocolVersion or < OldestProtocol)
                {
                    reply["error"] = extension > ProtocolVersion ? "update-snappy" : "update-extension";
                    Log($"extension speaks protocol {extension}, "
                        + $"this Snappy {OldestProtocol}–{ProtocolVersion}");
                    ExtensionProtocol = null;
                }
                else
                {
                    ExtensionProtocol = extension;
                    // The reply carries the extension's own number; an extension at 2 gets
                    // protocol 2 back, never the higher local one.
                    reply["protocol"] = extension;
                }
                Send(reply);
                break;

            case "getSettings":
                Send(new() { ["type"] = "settings", ["id"] = id, ["settings"] = Settings() });
                break;

            case "setSettings":
                // A JsonNode can belong to only one parent, so the incoming object is deep-cloned
                // before it is handed on.
                SetSettings(m["settings"] is JsonObject settings ? (JsonObject)settings.DeepClone() : new JsonObject());
                Send(new() { ["type"] = "settings", ["id"] = id, ["settings"] = Settings() });
                break;

            case "staticPart":
                // Parts for ids with no pending static request are dropped.
                if (!_statics.ContainsKey(id) || JsonBridging.String(m["png"]) is not { } piece) break;
                if (!_staticParts.TryGetValue(id, out var buffer))
                    _staticParts[id] = buffer = new StringBuilder();
                buffer.Append(piece);
                break;

            case "staticStrip":
                if (!_statics.ContainsKey(id) || JsonBridging.String(m["png"]) is not { } png || Number(m["y"]) is not { } y) break;
                // Any staticPart text received before this strip is its head; removing the buffer
                // makes the next strip start empty.
                var stripParts = _staticParts.Remove(id, out var stripBuffer) ? stripBuffer.ToString() : "";
                if (!_staticStrips.TryGetValue(id, out var strips))
                    _staticStrips[id] = strips = [];
                // The y offset is truncated to an int, and a failed decode is stored as null for
                // AnswerStatic to catch.
                strips.Add(((int)y, Base64(stripParts + png)));
                break;

            case "staticFrame":
            case "staticError":
                AnswerStatic(id, m);
                break;

            case "starting":
            {
                // The window uses left/top/width/height keys; max height defaults to 30000 and the
                // emitted height starts at 0.
                var window = Rect(m["window"], ("left", "top", "width", "height"));
                _shape[id] = (window, Number(m["maxHeight"]) ?? 30000, 0);
                // Any kind other than "video" is a screenshot.
                _kinds[id] = JsonBridging.String(m["kind"]) == "video" ? ScrollProgress.CaptureKind.Video : ScrollProgress.CaptureKind.Screenshot;
                Report(id, ScrollProgress.PhaseKind.Starting);
                break;
            }

            case "videoChunks" or "videoBegin" or "videoEnd":
                HandleVideo(type, id, m);
                break;

            case "begin":
            {
                // The crop needs x, y, w and h, and the viewport needs a width above zero;
                // anything else fails the capture as a bad request.
                var crop = Rect(m["crop"]);
                if (crop is not { } region || m["viewport"] is not JsonObject viewport
                    || Number(viewport["w"]) is not { } width || width <= 0)
                {
                    Fail(id, "Bad capture request.", "bad-request");
                    break;
                }

                // A second begin for a live id replaces its session, and clearing the failed mark
                // lets a retried id capture again.
                if (_sessions.TryGetValue(id, out var leftover)) leftover.Discard();
                _failed.Remove(id);
                // Safe filters the id so the rows file name stays inside the folder and at most 64
                // characters long.
                var url = Path.Combine(_folder, ".snappy-scroll-" + Safe(id) + ".rows");
                // The window the frames come from is the display they are on: tagging from the
                // browser's own bitmap reports whatever the browser drew, which on a wide-gamut
                // display will be a free guess however right it is to the pixel.
                var window = Rect(m["window"], ("left", "top", "width", "height"));
                var space = DisplaySpace(window);
                _sessions[id] = new Stitcher(region, width, url, space);
                // A missing window or max height falls back to what starting recorded, then null
                // or 30000; Emitted becomes the crop height.
                _shape[id] = (
                    window ?? (_shape.TryGetValue(id, out var known) ? known.Window : null),
                    Number(m["maxHeight"]) ?? (_shape.TryGetValue(id, out known) ? known.Max : 30000), region.Height);
                // Only used for the log line below.
                var profileName = space is { } family
                    ? family.Name ?? "the display's profile"
                    : "sRGB (untagged)";
                Log($"begin {id} crop {region} viewport width {F(width)} "
                    + $"frames in {profileName} {JsonBridging.String(m["url"]) ?? ""}");
                break;
            }

            case "framePart":
                // Parts are kept only while a session is live and not failed.
                if (_failed.Contains(id) || !_sessions.ContainsKey(id)
                    || JsonBridging.String(m["png"]) is not { } framePiece) break;
                if (!_frameParts.TryGetValue(id, out var frameBuffer))
                    _frameParts[id] = frameBuffer = new StringBuilder();
                frameBuffer.Append(framePiece);
                break;

            case "frame":
            {
                if (_failed.Contains(id)) break;
                if (!_sessions.TryGetValue(id, out var session))
                {
                    Fail(id, "Unknown capture.", "unknown-capture");
                    break;
                }
                // The buffered parts are consumed even when this frame turns out bad, so they
                // never leak into the next frame.
                var assembled = _frameParts.Remove(id, out var fb) ? fb.ToString() : "";
                BgraImage? image = null;
                if (Number(m["pos"]) is not null && JsonBridging.String(m["png"]) is { } frameTail
                    && Base64(assembled + frameTail) is { } frameBytes)
                {
                    try { image = Png.Decode(frameBytes); }
                    catch (PngException) { image = null; }
                }
                // A missing position or an undecodable PNG fails the whole capture and marks the
                // id failed.
                if (image is null || Number(m["pos"]) is null)
                {
                    Fail(id, Stitcher.Failure.BadImage().Message, "bad-image");
                    break;
                }
                try
                {
                    session.Add(image, Number(m["pos"])!.Value);
                }
                catch (Stitcher.Failure failure)
                {
                    Fail(id, failure.Message, "write-failed");
                    break;
                }
                // The ack is sent only after the stitcher accepted the frame, echoing the
                // message's index, or 0 when it has none.
                Send(new() { ["type"] = "ack", ["id"] = id, ["index"] = m["index"]?.DeepClone() ?? 0 });
                // For example, position 1200, crop height 800, page 8000 and max 30000 give (1200
                // + 800) / 8000 = 0.25; fractions above 1 are clamped.
                if (_shape.TryGetValue(id, out var s) && Number(m["scrollHeight"]) is { } pageHeight and > 0)
                    Report(id, ScrollProgress.PhaseKind.Capturing,
                        fraction: Math.Min(1, (Number(m["pos"])!.Value + s.Emitted)
                            / Math.Min(pageHeight, s.Max)));
                else
                    Report(id, ScrollProgress.PhaseKind.Capturing);
                break;
            }

            case "end":
            {
                if (_failed.Contains(id)) break;
                // The session is removed up front, and every branch below discards it.
                if (!_sessions.Remove(id, out var session))
                {
                    Fail(id, "Unknown capture.", "unknown-capture");
                    break;
                }
                var ended = JsonBridging.String(m["ended"]) ?? "end";
                // An end with no frames stitched is answered as cancelled.
                if (ended == "cancelled" || session.FrameCount == 0)
                {
                    session.Discard();
                    Send(new() { ["type"] = "done", ["id"] = id, ["ended"] = "cancelled" });
                    Report(id, ScrollProgress.PhaseKind.Cancelled);
                    _shape.Remove(id);
                    break;
                }
                Report(id, ScrollProgress.PhaseKind.Saving, fraction: 1);
                try
                {
                    var started = DateTime.UtcNow;
                    var canvas = session.Finish();
                    // A page note and the cut note are joined with " · "; with no note and
                    // "stopped", the note is just StoppedNote.
                    var cut = ended == "capped" ? MaxHeightNote : ended == "stopped" ? StoppedNote : null;
                    var notes = new[] { JsonBridging.String(m["note"]), cut }.Where(n => n is not null).ToList();
                    var note = notes.Count == 0 ? null : string.Join(" · ", notes);
                    // The PNG goes to a new timestamped name in the folder, separate from the rows
                    // file.
                    var url = Stitcher.WritePng(canvas, NewFile(_folder), session.Scale, note);
                    session.Discard();
                    Log($"saved {Path.GetFileName(url)} {session.Width}×{session.Height} "
                        + $"from {session.FrameCount} frames "
                        + $"in {(DateTime.UtcNow - started).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture)}s");
                    Send(new()
                    {
                        ["type"] = "done",
                        ["id"] = id,
                        ["path"] = url,
                        ["width"] = session.Width,
                        ["height"] = session.Height,
                        ["ended"] = ended,
                    });
                    Report(id, ScrollProgress.PhaseKind.Done, fraction: 1);
                    _shape.Remove(id);
                    // Saved runs last, after the extension has its done message and progress shows
                    // Done.
                    Saved(url, note);
                }
                catch (Stitcher.Failure failure)
                {
                    session.Discard();
                    Fail(id, failure.Message, "write-failed");
                }
                break;
            }

            case "abort":
                // Abort clears state for either capture kind and reports Failed with the
                // extension's reason; unlike Fail it sends no error back.
                _frameParts.Remove(id);
                if (_sessions.Remove(id, out var aborted)) aborted.Discard();
                if (_videos.Remove(id, out var video)) video.Writer?.Cancel();
                _failed.Remove(id);
                var reason = JsonBridging.String(m["reason"]) ?? "The capture failed.";
                Log("abort " + id + ": " + reason);
                Report(id, ScrollProgress.PhaseKind.Failed, message: reason);
                _shape.Remove(id);
                break;

            default:
                Log("unknown message " + type);
                break;
        }
    }

    /// <summary>
    /// The name comes from the prefix and the given date, or local time now when none is given.
    /// </summary>
    public static string NewFile(string folder, DateTime? date = null, string prefix = "Scroll", string ext = "png")
        => Path.Combine(folder, CaptureFiles.BaseName(prefix, date ?? DateTime.Now) + "." + ext);

    private void Refuse(string id)
    {
        // Handle ignores every later message with this id, and the extension gets an all-access
        // error.
        _refused.Add(id);
        Log("refused " + id + ": scrolling capture needs QUAVITIX All Access");
        Locked();
        Send(new()
        {
            ["type"] = "error",
            ["id"] = id,
            ["code"] = "all-access",
            ["message"] = AllAccessMessage,
        });
    }

    /// <summary>
    /// Only an id with a live session is marked failed, so that its stray frames are ignored
    /// afterwards.
    /// </summary>
    private void Fail(string id, string message, string code)
    {
        Log("error " + id + ": " + message);
        _frameParts.Remove(id);
        if (_sessions.Remove(id, out var session))
        {
            session.Discard();
            _failed.Add(id);
        }
        if (_videos.Remove(id, out var video)) video.Writer?.Cancel();
        Send(new() { ["type"] = "error", ["id"] = id, ["code"] = code, ["message"] = message });
        Report(id, ScrollProgress.PhaseKind.Failed, message: message);
        _shape.Remove(id);
    }

    /// <summary>
    /// Builds a ScrollProgress, updates the running set, throttles repeats, then hands it to
    /// Progress.
    /// </summary>
    private void Report(string id, ScrollProgress.PhaseKind phase, double fraction = 0,
                        double elapsed = 0, string? message = null)
    {
        // An id with no recorded kind gets the enum's zero value, and expected duration is 0
        // unless a recording exists.
        var progress = new ScrollProgress(id, phase,
            _kinds.TryGetValue(id, out var kind) ? kind : 0,
            fraction, elapsed,
            _videos.TryGetValue(id, out var video) ? video.Expected : 0, message,
            _shape.TryGetValue(id, out var s) ? s.Window : null,
            HostPid, BrowserPid, "page");
        if (progress.IsRunning) _active.Add(id);
        else
        {
            _active.Remove(id);
            _kinds.Remove(id);
        }
        var now = Now();
        // Same phase inside the interval is dropped; for example, Capturing 0.4 then 0.5 a tenth
        // of a second later drops 0.5, but a first 1.0 still passes.
        if (_lastReport.TryGetValue(id, out var last) && last.Phase == phase
            && (fraction < 1 || last.Fraction >= 1)
            && (now - last.At).TotalSeconds < ProgressInterval)
            return;
        // Finished phases forget the last report, so a reused id is never throttled by an old one.
        if (progress.IsRunning) _lastReport[id] = (phase, fraction, now);
        else _lastReport.Remove(id);
        Progress(progress);
    }

    private static double? Number(JsonNode? v) => JsonBridging.Number(v);

    /// <summary>An object with the given top-left/size keys, or null.</summary>
    private static CGRect? Rect(JsonNode? v, (string X, string Y, string W, string H)? keys = null)
    {
        // Keys default to x, y, w and h; window objects pass left, top, width and height instead.
        var (x, y, w, h) = keys ?? ("x", "y", "w", "h");
        return v is JsonObject o
            && Number(o[x]) is { } a && Number(o[y]) is { } b
            && Number(o[w]) is { } c && Number(o[h]) is { } d
            ? new CGRect(a, b, c, d) : null;
    }

    /// <summary>
    /// Keeps hyphens, letters, digits, marks and number categories, up to 64 kept scalars; for
    /// example, "ab/c.1" becomes "abc1", which strips path separators.
    /// </summary>
    private static string Safe(string id)
    {
        var kept = new StringBuilder();
        var n = 0;
        foreach (var scalar in id.EnumerateRunes())
        {
            if (n >= 64) break;
            var category = Rune.GetUnicodeCategory(scalar);
            var accept = scalar.Value == '-' || Rune.IsLetterOrDigit(scalar) ||
                category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                       or UnicodeCategory.EnclosingMark or UnicodeCategory.LetterNumber
                       or UnicodeCategory.OtherNumber;
            if (!accept) continue;
            kept.Append(scalar.ToString());
            n++;
        }
        return kept.ToString();
    }

    /// <summary>
    /// The length must be a multiple of 4; the buffer is three quarters of it and trimmed to the
    /// bytes written, so 8 characters with one pad give 6 bytes trimmed to 5.
    /// </summary>
    private static byte[]? Base64(string s)
    {
        if (s.Length % 4 != 0) return null;
        var bytes = new byte[s.Length / 4 * 3];
        return Convert.TryFromBase64String(s, bytes, out var written)
            ? bytes[..written]
            : null;
    }

    private static string F(double v) => SwiftJson.FormatDouble(v);

    private void HandleVideo(string type, string id, JsonObject m)
    {
        switch (type)
        {
            case "videoBegin":
                // Width and height are truncated to int first, so a width of 0.5 becomes 0 and
                // fails the request.
                if (Number(m["width"]) is not { } vw || Number(m["height"]) is not { } vh
                    || (int)vw <= 0 || (int)vh <= 0)
                {
                    Fail(id, "Bad recording request.", "bad-request");
                    break;
                }
                int width = (int)vw, height = (int)vh;
                // The window is recorded only when the message carries one.
                if (Rect(m["window"], ("left", "top", "width", "height")) is { } window)
                    _shape[id] = (window, 30000, 0);
                _kinds[id] = ScrollProgress.CaptureKind.Video;
                // The MP4 path is chosen now, but the file is opened only once a config arrives.
                _videos[id] = new Video
                {
                    Url = NewFile(_folder, prefix: "Scroll Video", ext: "mp4"),
                    Width = width,
                    Height = height,
                    Expected = Number(m["expectedDuration"]) ?? 0,
                };
                Log($"video begin {id} {width}×{height}, about "
                    + $"{(int)CGMath.Rounded(Number(m["expectedDuration"]) ?? 0)} s");
                Report(id, ScrollProgress.PhaseKind.Capturing);
                break;

            case "videoChunks":
            {
                if (!_videos.TryGetValue(id, out var video)) break;
                try
                {
                    // The writer is created from the first batch carrying an avcC config; batches
                    // arriving before that are dropped whole, because the break leaves the switch.
                    if (video.Writer is null
                        && m["config"] is JsonObject config
                        && JsonBridging.String(config["avcC"]) is { } avcCBase64
                        && Base64(avcCBase64) is { } avcC)
                        video.Writer = new VideoWriter(video.Url, video.Width, video.Height, avcC);
                    if (video.Writer is not { } writer) break;
                    foreach (var chunk in m["chunks"] as JsonArray ?? new JsonArray())
                    {
                        // A malformed chunk is skipped on its own without failing the recording.
                        if (chunk is not JsonObject pair || JsonBridging.Int64(pair["t"]) is not { } time
                            || JsonBridging.String(pair["data"]) is not { } dataBase64
                            || Base64(dataBase64) is not { } bytes) continue;
                        writer.Append(bytes, time, JsonBridging.Bool(pair["key"]) ?? false);
                        video.First ??= time;
                        video.Last = Math.Max(video.Last, time);
                    }
                    // For example, first 0 and last 2,500,000 give 2.5 s; with 10 s expected the
                    // fraction is 0.25.
                    var seconds = (video.Last - (video.First ?? video.Last)) / 1_000_000.0;
                    Report(id, ScrollProgress.PhaseKind.Capturing,
                           fraction: video.Expected > 0 ? Math.Min(1, seconds / video.Expected) : 0,
                           elapsed: seconds);
                }
                catch (VideoWriter.Failure failure)
                {
                    // The recording is cancelled and removed before Fail, so Fail finds no
                    // recording left to cancel.
                    video.Writer?.Cancel();
                    _videos.Remove(id);
                    Fail(id, failure.Message, "write-failed");
                }
                break;
            }

            case "videoEnd":
            {
                // An end for an unknown recording is still confirmed when it says cancelled, and
                // is an error otherwise.
                if (!_videos.Remove(id, out var video))
                {
                    if ((JsonBridging.String(m["ended"]) ?? "end") == "cancelled")
                    {
                        Send(new() { ["type"] = "videoDone", ["id"] = id, ["ended"] = "cancelled" });
                        Report(id, ScrollProgress.PhaseKind.Cancelled);
                    }
                    else Fail(id, "Unknown recording.", "unknown-capture");
                    break;
                }
                var ended = JsonBridging.String(m["ended"]) ?? "end";
                // A recording with no writer, or no frames written, is answered as cancelled and
                // its writer is cancelled.
                if (ended == "cancelled" || video.Writer is not { FrameCount: > 0 } writer)
                {
                    video.Writer?.Cancel();
                    Send(new() { ["type"] = "videoDone", ["id"] = id, ["ended"] = "cancelled" });
                    Report(id, ScrollProgress.PhaseKind.Cancelled);
                    _shape.Remove(id);
                    break;
                }
                Report(id, ScrollProgress.PhaseKind.Saving, fraction: 1);
                try
                {
                    var url = writer.Finish();
                    Log($"saved {Path.GetFileName(url)} {video.Width}×{video.Height}, "
                        + $"{writer.FrameCount} frames, {writer.Duration.ToString("0.0", CultureInfo.InvariantCulture)} s");
                    Send(new()
                    {
                        ["type"] = "videoDone",
                        ["id"] = id,
                        ["path"] = url,
                        ["width"] = video.Width,
                        ["height"] = video.Height,
                        ["duration"] = writer.Duration,
                        ["frames"] = writer.FrameCount,
                        ["ended"] = ended,
                    });
                    Report(id, ScrollProgress.PhaseKind.Done,
                           fraction: 1, elapsed: writer.Duration);
                    _shape.Remove(id);
                    // No note is passed for videos.
                    Saved(url, null);
                }
                catch (VideoWriter.Failure failure)
                {
                    // The recording was already removed above, so Fail only sends the error,
                    // reports Failed and forgets the window.
                    Fail(id, failure.Message, "write-failed");
                }
                break;
            }
        }
    }
}
