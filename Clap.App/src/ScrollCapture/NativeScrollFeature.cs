using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Clap.App.Capture;
using Clap.Core;
using Clap.Media.ScrollCapture;
using Clap.Overlay.Chrome;
using Clap.Overlay.Selection;
using Clap.Platform;
using Clap.Platform.Chrome;
using Clap.Scroll;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.App.ScrollCapture;

/// <summary>
/// The scrolling capture wired into the app: the picking, the live session, the
/// settings, and the HUD's window. The cores have no notion of a user story
/// beyond moving pixels; this is where a choice becomes a running session, a
/// session becomes a file, and the file becomes a clipboard.
/// </summary>
public static class NativeScrollFeature
{
    public static void Setup()
    {
        Coordinator.StartScrolling = Pick;
        Coordinator.ScrollingBusy = () => NativeScrollSession.IsActive;
        Coordinator.CancelScrolling = () => NativeScrollSession.Current?.Cancel();
        var chrome = ScrollHud.Shared.WindowFrame;
        // Windows of this process are framed by their own window and not passed on to the previous
        // resolver. The previous delegate is captured, so any other host still goes through it.
        ScrollHud.Shared.WindowFrame = p => p.Host == Environment.ProcessId
            ? p.Window : chrome(p);
        // Choosing another region ends a picking for a scroll area to scroll:
        // it was never confirmed, so it was never started. The live session is
        // the protected case; region-to-region moves are handled in Coordinator.
        var region = Coordinator.BeginRegion;
        if (region != null)
            Coordinator.BeginRegion = (kind, chosen) =>
            {
                // Only a picking still open in the picker is cancelled. Once it is confirmed,
                // `_picking` is cleared and the region change goes through untouched.
                if (_picking != null && WindowPicker.Current != null)
                    WindowPicker.Cancel();
                region(kind, chosen);
            };
        RegisterTestCommands();
    }

    // Mirrors the shutter pick for the two kinds the picker serves. The
    // shutter is not open here: there is no upright-window-on-a-screen
    // composition to superimpose, and the right way to present a live session
    // (a frame following the target, a HUD riding it) is the next change.
    static CaptureKind? _picking;
    static int _generation;

    public static void Pick(CaptureKind kind)
    {
        // The picked kind drives two things: what we hand to StartIn (a
        // capturable window for an image, any window for video), and what the
        // window-derived progress frame calls itself when it cannot obtain a
        // scroll area. The shutter's two overlays are exactly the two pickable
        // kinds, so its answer is authoritative here too.
        var video = kind == CaptureKind.ScrollingVideo;
        var hold = Services.OwnUI.Hide();
        // Picking again while a pick is open cancels it first. Asking for the same kind again acts
        // as a toggle: the hide is released and no new picker opens.
        if (_picking is { } pending && WindowPicker.Current != null)
        {
            WindowPicker.Cancel();
            if (pending == kind) { hold.Release(); return; }
        }
        // Each pick takes a new generation, so the callback of a cancelled earlier pick cannot
        // clear `_picking` for the pick that replaced it.
        var generation = ++_generation;
        _picking = kind;
        Coordinator.SelectionBegan(kind);
        WindowPicker.Begin(new PickerOptions
        {
            Purpose = new PickerPurpose.Scrolling(video),
            Viewports = new ScrollViewports(),
            Pill = SelectionFeature.Pill,
            IsChrome = choice =>
            {
                return ChromeWindows.IsChromeWindow(choice.Hwnd, out _);
            },
            // Named where the shutter speaks: a toast says what went wrong and
            // how to make it work, and the scrolling HUD's progress frame
            // wears the same sentence when it falls back to the window.
            NoScrollAreaMessage = ScrollTargetProblem.NoScrollArea.Message(),
        }, choice =>
        {
            // The hold is released and the external selection ended on every outcome, including a
            // null choice or one with no scroll area, before any session or browser capture
            // starts.
            if (_generation == generation) _picking = null;
            Coordinator.ExternalSelectionEnded(kind);
            hold.Release();
            switch (choice?.Scroll)
            {
                case ViewportScroll.Ready { Target: ScrollTarget target }:
                    NativeScrollSession.Start(target, video
                        ? NativeScrollSession.Kind.Video
                        : NativeScrollSession.Kind.Screenshot);
                    break;
                case ViewportScroll.Chrome:
                    Chrome.ChromeCapture.StartIn(choice.Hwnd, kind);
                    break;
                default:
                    break;
            }
        }, SelectionFeature.Options);
    }

    /// <summary>
    /// Test-only commands. Reads run on background threads into a result
    /// register, because the two reads that matter (scroller lookup, control
    /// Find) are synchronous COM that can hang on the app being inspected.
    /// </summary>
    static readonly ConcurrentDictionary<int, JsonObject?> Results = new();
    static readonly ConcurrentDictionary<int, ScrollTarget> Targets = new();
    static int _next;

    static JsonArray Rect(Clap.Core.CGRect r) =>
        new JsonArray { r.X, r.Y, r.Width, r.Height };

    static WindowChoice Window(JsonObject a)
    {
        var hwnd = new IntPtr(a["hwnd"]!.GetValue<long>());
        var facts = WindowList.Facts(new HWND(hwnd)) ?? throw new ArgumentException("no such window");
        return new WindowChoice(hwnd, facts.Frame, facts.Pid, facts.Scale)
        {
            App = WindowList.AppName(hwnd, facts.Pid),
        };
    }

    static int Background(Func<JsonObject> work)
    {
        var id = Interlocked.Increment(ref _next);
        // The slot is written as null before the work starts, so "scroll.result" can tell an
        // unfinished job (null) from an unknown id (missing).
        Results[id] = null;
        _ = Task.Run(() =>
        {
            var t = Stopwatch.StartNew();
            JsonObject r;
            try { r = work(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { r = new JsonObject { ["kind"] = "error", ["error"] = e.ToString() }; }
            // The elapsed time is stamped on error results too.
            r["ms"] = t.Elapsed.TotalMilliseconds;
            Results[id] = r;
        });
        return id;
    }

    static JsonObject Describe(ScrollTarget t) => new()
    {
        ["rect"] = Rect(t.Rect),
        ["window"] = Rect(t.Window),
        ["scale"] = t.Scale,
        ["controlType"] = t.ControlType,
        ["framework"] = t.Framework,
        ["subject"] = t.Subject,
        ["value"] = t.Value,
        ["offset"] = t.Offset,
        ["contentHeight"] = t.ContentHeight,
        ["viewSize"] = t.ViewSize,
    };

    internal static JsonObject Found(Clap.Core.CGRect rect, ScrollTarget t)
    {
        var id = Interlocked.Increment(ref _next);
        Targets[id] = t;
        var r = Describe(t);
        r["kind"] = "found";
        r["viewport"] = Rect(rect);
        r["target"] = id;
        return r;
    }

    static void RegisterTestCommands()
    {
        if (!TestControl.Enabled) return;
        ScrollTargets.RegisterTestCommands();
        TestControl.Register("scroll.pick", a =>
        {
            Pick(a["video"]?.GetValue<bool>() == true ? CaptureKind.ScrollingVideo : CaptureKind.ScrollingArea);
            return true;
        });

        TestControl.Register("scroll.lookup", a =>
        {
            var window = Window(a);
            var point = new Clap.Core.CGPoint(a["x"]!.GetValue<double>(), a["y"]!.GetValue<double>());
            return Background(() =>
            {
                // The production work, verbatim: the picker's lookup, then
                // what the picker does with what it gets.
                var lookup = new ScrollViewports().Find(point, window);
                return lookup switch
                {
                    ViewportLookup.Found { Scroll: ViewportScroll.Ready { Target: ScrollTarget t } } f => Found(f.Rect, t),
                    ViewportLookup.Found { Scroll: ViewportScroll.Problem p } f => new JsonObject
                        { ["kind"] = "found", ["rect"] = Rect(f.Rect), ["problem"] = p.Message },
                    ViewportLookup.Found f => new JsonObject { ["kind"] = "found", ["rect"] = Rect(f.Rect) },
                    ViewportLookup.NotYet => new JsonObject { ["kind"] = "notYet" },
                    _ => new JsonObject { ["kind"] = "none" },
                };
            });
        });
        TestControl.Register("scroll.inspect", a =>
        {
            var hwnd = new IntPtr(a["hwnd"]!.GetValue<long>());
            var point = new Clap.Core.CGPoint(a["x"]!.GetValue<double>(), a["y"]!.GetValue<double>());
            return Background(() => ScrollInspect.Chain(hwnd, point));
        });
        TestControl.Register("scroll.wake", a =>
        {
            var hwnd = new IntPtr(a["hwnd"]!.GetValue<long>());
            var mode = a["mode"]!.GetValue<string>();
            return Background(() => ScrollInspect.Wake(hwnd, mode));
        });
        TestControl.Register("scroll.result", a =>
            Results.TryGetValue(a["id"]!.GetValue<int>(), out var r) ? r?.DeepClone() : null);

        TestControl.Register("scroll.read", a =>
        {
            // An unknown target id throws KeyNotFoundException from the dictionary indexer, on the
            // calling thread.
            var t = Targets[a["target"]!.GetValue<int>()];
            return Background(() =>
            {
                return Describe(t);
            });
        });
        TestControl.Register("scroll.set", a =>
        {
            var t = Targets[a["target"]!.GetValue<int>()];
            var v = a["value"]!.GetValue<double>();
            // Off the queue: a refusing provider may never return from the set.
            return Background(() => new JsonObject { ["ok"] = t.Set(v) });
        });

        // The session, driven without its UI.
        TestControl.Register("scroll.start", a =>
        {
            var t = Targets[a["target"]!.GetValue<int>()];
            var output = a["output"]?.GetValue<string>();
            var kind = a["video"]?.GetValue<bool>() == true
                ? NativeScrollSession.Kind.Video : NativeScrollSession.Kind.Screenshot;
            NativeScrollSession.Options? opts = null;
            // Options are built only when output or restore is given. Restore then defaults to
            // true, and Done is a no-op so the driven session hands nothing further on.
            if (output != null || a["restore"] != null)
                opts = new NativeScrollSession.Options
                {
                    Output = output,
                    Restore = a["restore"]?.GetValue<bool>() ?? true,
                    Done = (_, _) => { },
                };
            NativeScrollSession.Start(t, kind, opts);
            return true;
        });
        TestControl.Register("scroll.session", _ =>
        {
            var s = NativeScrollSession.Current;
            return s == null
                ? new JsonObject { ["active"] = false }
                : new JsonObject
                {
                    ["active"] = true, ["steps"] = s.Steps,
                    ["stopping"] = s.IsStopping, ["cancelling"] = s.IsCancelling,
                };
        });
        TestControl.Register("scroll.stop", _ =>
        {
            NativeScrollSession.Current?.Stop();
            // The result reports whether a session is still current straight after the request,
            // not whether the stop succeeded.
            return NativeScrollSession.Current != null;
        });
        TestControl.Register("scroll.cancel", _ =>
        {
            NativeScrollSession.Current?.Cancel();
            return NativeScrollSession.Current != null;
        });
        TestControl.Register("scroll.busy", _ => Coordinator.ScrollingBusy?.Invoke() ?? false);
        TestControl.Register("scroll.last", _ =>
        {
            var o = NativeScrollSession.Last;
            return o == null ? null : new JsonObject
            {
                ["file"] = o.File, ["note"] = o.Note, ["failure"] = o.Failure,
                ["cancelled"] = o.Cancelled, ["seconds"] = o.Seconds,
                ["steps"] = o.Steps, ["trust"] = o.Trust,
                ["imageHeight"] = o.ImageHeight,
                ["peakWorkingSet"] = o.PeakWorkingSet,
                ["framesWritten"] = o.FramesWritten,
                ["framesDropped"] = o.FramesDropped,
            };
        });
        TestControl.Register("scroll.clearLast", _ => { NativeScrollSession.ClearLast(); return true; });

        TestControl.Register("scroll.settings", a =>
        {
            if (a["speed"]?.GetValue<string>() is { } speed)
                Services.Settings.ScrollVideoSpeed = SwiftRawValue.Parse<ScrollVideoSpeed>(speed)
                    ?? throw new ArgumentException(speed);
            if (a["quality"]?.GetValue<string>() is { } quality)
                Services.Settings.VideoQuality = SwiftRawValue.Parse<VideoQuality>(quality)
                    ?? throw new ArgumentException(quality);
            return new JsonObject
            {
                ["speed"] = SwiftRawValue.Of(Services.Settings.ScrollVideoSpeed),
                ["quality"] = SwiftRawValue.Of(Services.Settings.VideoQuality),
            };
        });

        TestControl.Register("scroll.hudCapturable", a =>
        {
            var on = a["on"]?.GetValue<bool>() ?? true;
            var hwnds = new JsonArray();
            // The title must match exactly and in full. Titles longer than the 128-character
            // buffer come back truncated and cannot match.
            foreach (var h in OwnWindows("Clap scrolling capture"))
            {
                // WDA_NONE makes the HUD visible to capture again, and exclude-from-capture hides
                // it. The list of affected handles is returned.
                PInvoke.SetWindowDisplayAffinity(h, on
                    ? WINDOW_DISPLAY_AFFINITY.WDA_NONE
                    : WINDOW_DISPLAY_AFFINITY.WDA_EXCLUDEFROMCAPTURE);
                hwnds.Add((long)(nint)h);
            }
            return hwnds;
        });
        TestControl.Register("scroll.probe", a =>
        {
            var t = Targets[a["target"]!.GetValue<int>()];
            var early = a["steps"]?.GetValue<int>() ?? 4;
            var quiet = a["quiet"]?.GetValue<double>() ?? 0.15;
            return Background(() => Probe(t, early, quiet).GetAwaiter().GetResult());
        });
    }

    static List<HWND> OwnWindows(string title)
    {
        var found = new List<HWND>();
        var pid = (uint)Environment.ProcessId;
        unsafe
        {
            PInvoke.EnumWindows((h, _) =>
            {
                uint p = 0;
                PInvoke.GetWindowThreadProcessId(h, &p);
                // Windows of other processes are skipped without reading their text. Returning
                // true keeps the enumeration going.
                if (p != pid) return true;
                Span<char> buf = stackalloc char[128];
                int len;
                fixed (char* b = buf) len = PInvoke.GetWindowText(h, (PWSTR)b, 128);
                // A negative or zero length yields an empty title rather than a slice error.
                if (new string(buf[..Math.Max(0, len)]) == title) found.Add(h);
                return true;
            }, IntPtr.Zero);
        }
        return found;
    }

    /// <summary>
    /// What this part can see of itself: open a stream, take one, scroll a
    /// step, ask how many changes that took. Diagnostics only; never part of a
    /// capture, never on by default.
    /// </summary>
    static async Task<JsonObject> Probe(ScrollTarget t, int steps, double quiet)
    {
        Log.Info("scroll", $"probe: {t}");
        var fs = new FrameSource(t.Hwnd, t.RectInWindow);
        await fs.StartAsync().ConfigureAwait(false);
        Log.Info("scroll", $"probe: streaming ({fs.Motion.Count} frame(s))");
        try
        {
            var original = t.Value;
            Log.Info("scroll", $"probe: value {original}");
            // The motion count is taken before the set, so the wait below sees only changes that
            // came after it.
            var before = fs.MotionCount;
            t.Set(0);
            Log.Info("scroll", "probe: set 0");
            // A target that reports stuck after the first set returns an empty step list rather
            // than waiting for motion that will not come.
            if (t.Stuck)
            {
                var dead = Describe(t);
                dead["kind"] = "probe"; dead["steps"] = new JsonArray();
                dead["exact"] = "–"; dead["stuck"] = true;
                return dead;
            }
            await fs.WaitForMotionAsync(before, 0.6).ConfigureAwait(false);
            // A missing settled frame at the top ends the probe with an error. Later in the loop a
            // missing frame only stops stepping, and the steps so far are still reported.
            var frame = await fs.SettledFrameAsync(quiet, 2).ConfigureAwait(false) ?? throw new InvalidOperationException("no picture");
            Log.Info("scroll", $"probe: at the top ({fs.Motion.Count} frame(s))");

            // The stitch's own geometry, read the same way the session reads it.
            var content = t.ContentHeight;
            Log.Info("scroll", $"probe: content {content}");
            var viewH = t.ViewHeight;
            var tiles = new TileLayout(frame.Width, t.Scale);
            var stepResults = new JsonArray();
            var exact = 0;
            var toggle = t.Value ?? 0;
            var step = viewH * 0.4;
            // Fraction of the scroll range one step covers: 40% of the view over the scrollable
            // span. For content 5000 and view 1000, a step of 400 over a span of 4000 gives 0.1
            // per step. Content no taller than the view falls back to 0.05, and an unknown height
            // to 0.03.
            var scale = content is { } c ? (c > viewH ? step / (c - viewH) : 0.05) : 0.03;
            for (var i = 0; i < steps; i++)
            {
                var was = t.Offset;
                before = fs.MotionCount;
                var asked = FrameSource.Now;
                // Clamped at 1, so once the end is reached further steps ask for the same value
                // and the settled frame compares against an unmoved picture.
                toggle = Math.Min(1, toggle + scale);
                var setStart = FrameSource.Now;
                t.Set(toggle);
                // Time spent inside the set call itself, in milliseconds, kept apart from how long
                // the picture takes to start moving and to settle.
                var setMs = (FrameSource.Now - setStart) * 1000;
                var moved = await fs.WaitForMotionAsync(before, 1).ConfigureAwait(false);
                var starts = fs.Motion.At;
                var f = await fs.SettledFrameAsync(quiet, 2).ConfigureAwait(false);
                if (f == null) break;
                var rests = fs.Motion.At;
                var changes = fs.MotionCount - before;
                var now = t.Offset;
                // The app's own offset change converted to pixels, used as the registrar's hint
                // and as the answer to check. Null when either offset is unreadable, and then the
                // step can never count as exact.
                var app = was != null && now != null ? (int?)(int)CGMath.Rounded((now.Value - was.Value) * t.Scale) : null;
                var registration = Registrar.Register(new FrameFeatures(frame, tiles), new FrameFeatures(f, tiles),
                    new RegistrationOptions(app, null));
                // A step counts as exact only when the registrar reports a shift within one pixel
                // of what the app says it scrolled.
                if (app is { } expected && registration.Outcome == RegistrationOutcome.Matched
                    && Math.Abs(expected - registration.Offset) <= 1)
                    exact++;
                Log.Info("scroll", $"probe: step {i}: {Clap.Scroll.Registration.RawValue(registration.Outcome)} {registration.Offset} (app {app})");
                stepResults.Add(new JsonObject
                {
                    ["setMs"] = setMs,
                    ["moved"] = moved,
                    ["startsMs"] = moved ? (double?)((starts - asked) * 1000) : null,
                    ["restsMs"] = moved ? (double?)((rests - asked) * 1000) : null,
                    ["changes"] = changes,
                    ["app"] = app,
                    ["pixels"] = registration.Outcome == RegistrationOutcome.Matched ? (int?)registration.Offset : null,
                    ["outcome"] = Clap.Scroll.Registration.RawValue(registration.Outcome),
                });
                // Each step is registered against the frame settled after the previous step, not
                // against the top.
                frame = f;
            }
            // The original position is restored only when it could be read. The stream is stopped
            // in the finally block on every path, including errors and the stuck return.
            if (original is { } restore) t.Set(restore);
            var r = Describe(t);
            r["kind"] = "probe"; r["steps"] = stepResults;
            r["exact"] = string.Create(CultureInfo.InvariantCulture, $"{exact}/{stepResults.Count}");
            return r;
        }
        finally { fs.Stop(); }
    }
}
