/*
 * Connects the selection overlays to the capture pipeline by assigning delegates on Coordinator
 * and CaptureService when Start runs, so those hooks stay unset until it is called. Region and
 * window choices flow from RegionSelector and WindowPicker back through callbacks the coordinator
 * supplies, with window picks converted into PickedWindow values that CaptureService.WindowShot
 * later turns into an image and scale. Text grabs hop to the UI queue, capture the region, run OCR
 * and hand the text to a delivery step that records it in TextGrab.Last. When TestControl is
 * enabled, Start also registers JSON commands that drive and inspect the active selector or picker
 * and set the two test fields that Options reads.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Selection;
using Clap.Platform;
using Windows.Win32.Foundation;

namespace Clap.App.Capture;

public static class SelectionFeature
{
    // test harness: a forced picker viewport and a live-input switch
    private static CGRect? _testLimit;
    /// <summary>
    /// Defaults to true so normal runs use live input; only the selection.test command changes it
    /// or _testLimit.
    /// </summary>
    private static bool _testLiveInput = true;

    /// <summary>
    /// Only the exact value "1" suppresses clipboard writes; the copy sound, notice and analytics
    /// in Deliver still run.
    /// </summary>
    private static bool NoClipboard =>
        System.Environment.GetEnvironmentVariable("CLAP_TEST_NO_CLIPBOARD") == "1";

    /// <summary>The shared selection UI options — panels dispatch to the UI
    /// thread.</summary>
    public static SelectionOptions Options => new()
    {
        Post = action => AppController.Shared.UI.TryEnqueue(() => action()),
        LiveInput = _testLiveInput,
        LimitTo = _testLimit,
    };

    /// <summary>Register the selection hooks with the capture coordinator.</summary>
    public static void Start()
    {
        // The first argument is ignored; a cancelled selection yields a null choice, which reaches
        // the coordinator as a null rect.
        Coordinator.BeginRegion = (_, chosen) =>
            RegionSelector.Begin(choice => chosen(choice?.Rect), Options);

        Coordinator.BeginWindowPick = (kind, picked) =>
        {
            // Window captures take their shadow from Settings.WindowShadow, and every other kind
            // uses the recording shadow choice. Viewports() builds a fresh finder for each pick.
            var options = new PickerOptions
            {
                Shadow = kind == CaptureKind.Window
                    ? new ShadowChoice.Screenshot(Services.Settings.WindowShadow)
                    : new ShadowChoice.Recording(),
                Viewports = Viewports(),
                Pill = Pill,
            };
            // A null choice means the pick was abandoned and is passed on as null; otherwise its
            // handle, frame, shadow flag and viewport are copied into a PickedWindow.
            WindowPicker.Begin(options, choice => picked(choice is null
                ? null
                : new PickedWindow(choice.Hwnd, choice.Frame, choice.NoShadow, choice.Viewport)), Options);
        };

        // Both UIs are cancelled regardless of which one was started.
        Coordinator.CancelSelectionUI = () =>
        {
            RegionSelector.Cancel();
            WindowPicker.Cancel();
        };

        // The grab is queued on the UI thread, and done runs in finally so the coordinator is
        // notified even when RunAsync throws, for example with the OutOfMemoryException it does
        // not catch.
        Coordinator.GrabText = (rect, done) => AppController.Shared.UI.TryEnqueue(async () =>
        {
            try { await TextGrab.RunAsync(rect); }
            finally { done(); }
        });

        // The picked window's shadow flag and viewport carry through to WindowShot; only the image
        // and scale go back to CaptureService.
        CaptureService.WindowShot = async w =>
        {
            var shot = await WindowShot.CaptureAsync(w.Hwnd,
                new WindowShotOptions { NoShadow = w.NoShadow, Viewport = w.Viewport });
            return (shot.Image, shot.Scale);
        };

        RegisterTestCommands();
    }

    // JSON projections for the test harness.

    private static JsonArray? Rect(CGRect? r) => r is null || r.Value.IsNull ? null :
        new JsonArray(r.Value.X, r.Value.Y, r.Value.Width, r.Value.Height);

    private static JsonArray? Point(CGPoint? p) => p is null ? null :
        new JsonArray(p.Value.X, p.Value.Y);

    /// <summary>
    /// Reads the [x, y, width, height] layout that Rect writes; the array needs at least four
    /// numeric elements.
    /// </summary>
    private static CGRect ReadRect(JsonNode n) => new(
        n[0]!.GetValue<double>(), n[1]!.GetValue<double>(),
        n[2]!.GetValue<double>(), n[3]!.GetValue<double>());

    /// <summary>
    /// Maps harness action names to pointer actions; "down" and "up" mean the left button, and any
    /// other name throws.
    /// </summary>
    private static Clap.Platform.Input.PointerAction ReadAction(string name) => name switch
    {
        "move" => Clap.Platform.Input.PointerAction.Move,
        "down" => Clap.Platform.Input.PointerAction.LeftDown,
        "up" => Clap.Platform.Input.PointerAction.LeftUp,
        "rightDown" => Clap.Platform.Input.PointerAction.RightDown,
        "rightUp" => Clap.Platform.Input.PointerAction.RightUp,
        _ => throw new ArgumentException("unknown pointer action " + name),
    };

    private static void RegisterTestCommands()
    {
        // Without test control no commands are registered, so _testLimit stays null and
        // _testLiveInput stays true.
        if (!TestControl.Enabled) return;

        TestControl.Register("selection.test", a =>
        {
            // A missing or non-array limit clears any earlier limit, and a missing liveInput
            // restores live input; both take effect the next time Options is read, which happens
            // when a region selection or window pick begins.
            _testLimit = a["limit"] is JsonArray lim ? ReadRect(lim) : (CGRect?)null;
            _testLiveInput = a["liveInput"]?.GetValue<bool>() ?? true;
            return true;
        });

        TestControl.Register("region.pointer", a =>
        {
            var sel = RegionSelector.Current ?? throw new InvalidOperationException("no region selection");
            // The reply reports whether the selector is still current, so false means this pointer
            // event ended the selection.
            sel.HandlePointer(new Clap.Platform.Input.PointerInput(
                ReadAction(a["action"]!.GetValue<string>()),
                a["x"]!.GetValue<double>(), a["y"]!.GetValue<double>(), 0, false));
            return RegionSelector.Current != null;
        });

        TestControl.Register("region.key", a =>
        {
            var sel = RegionSelector.Current ?? throw new InvalidOperationException("no region selection");
            // down defaults to true, so a command without it sends a key press.
            sel.HandleKey(new Clap.Platform.Input.KeyInput(a["vk"]!.GetValue<uint>(),
                a["down"]?.GetValue<bool>() ?? true, false));
            return RegionSelector.Current != null;
        });

        TestControl.Register("region.state", _ =>
        {
            var sel = RegionSelector.Current;
            // With no active selector this returns null rather than throwing, unlike the input
            // commands.
            if (sel == null) return null;
            var s = sel.State();
            return new JsonObject
            {
                ["live"] = s.Live,
                ["pointer"] = Point(s.Pointer),
                ["panels"] = new JsonArray(s.Panels.Select(p => (JsonNode)new JsonObject
                {
                    // Window handles are converted to long so they can be stored as JSON numbers.
                    ["hwnd"] = (long)p.Hwnd,
                    ["frame"] = Rect(p.Frame),
                    ["scale"] = p.Scale,
                    ["hover"] = Point(p.Hover),
                    ["selection"] = Rect(p.Selection),
                    ["label"] = p.Label,
                }).ToArray()),
            };
        });

        TestControl.Register("picker.pointer", a =>
        {
            var picker = WindowPicker.Current ?? throw new InvalidOperationException("no window picker");
            var p = new CGPoint(a["x"]!.GetValue<double>(), a["y"]!.GetValue<double>());
            switch (a["action"]!.GetValue<string>())
            {
                case "move": picker.Update(p); break;
                case "click": picker.Clicked(p); break;
                // Right click cancels through the static WindowPicker.Cancel rather than through
                // the picker instance.
                case "rightClick": WindowPicker.Cancel(); break;
                default: throw new ArgumentException("unknown picker action");
            }
            // False in the reply means the action closed the picker.
            return WindowPicker.Current != null;
        });

        TestControl.Register("picker.modifiers", a =>
        {
            var picker = WindowPicker.Current ?? throw new InvalidOperationException("no window picker");
            picker.SetModifiersForTesting(a["ctrl"]?.GetValue<bool>() ?? false,
                a["alt"]?.GetValue<bool>() ?? false);
            return true;
        });

        TestControl.Register("picker.key", a =>
        {
            var picker = WindowPicker.Current ?? throw new InvalidOperationException("no window picker");
            picker.HandleKey(new Clap.Platform.Input.KeyInput(a["vk"]!.GetValue<uint>(),
                a["down"]?.GetValue<bool>() ?? true, false));
            return WindowPicker.Current != null;
        });

        TestControl.Register("picker.state", _ =>
        {
            var picker = WindowPicker.Current;
            if (picker == null) return null;
            var s = picker.State();
            return new JsonObject
            {
                ["live"] = s.Live,
                ["mouse"] = Point(s.Mouse),
                ["hovered"] = s.Hovered is nint h ? (long)h : null,
                ["frame"] = Rect(s.Frame),
                ["app"] = s.App,
                ["viewport"] = Rect(s.Viewport),
                ["viewportMode"] = s.ViewportMode,
                ["noShadow"] = s.NoShadow,
                ["pill"] = s.Pill,
                ["overlays"] = new JsonArray(s.Overlays.Select(o => (JsonNode)(long)o).ToArray()),
            };
        });

        // Reports the most recent delivery, or null before any grab has delivered; failed grabs
        // leave it unchanged.
        TestControl.Register("text.last", _ => TextGrab.Last is { } d
            ? new JsonObject { ["copy"] = d.Copy, ["title"] = d.Title, ["detail"] = d.Detail }
            : null);

        // Reports the number of active input hooks.
        TestControl.Register("hooks.active", _ => Clap.Platform.Input.InputHook.ActiveCount);

        ViewportTargets.RegisterTestCommands();
    }

    /// <summary>The viewport finder factory; settable for tests.</summary>
    public static Func<IViewportFinder> Viewports { get; set; } = () => new ViewportFinder();

    /// <summary>The picker pill factory; settable for tests.</summary>
    public static Func<string, int, int, ViewportHint, PickerPurpose, ShadowHint, PickerPill> Pill { get; set; }
        = (app, w, h, viewport, purpose, shadow) => PickerPill.Make(app, w, h, viewport, purpose, shadow);

    /// <summary>The OCR grab — runs after the overlay closes.</summary>
    public static class TextGrab
    {
        /// <summary>
        /// Set by Deliver on every grab that reaches it, including ones whose delivery has nothing
        /// to copy.
        /// </summary>
        public static TextDelivery? Last { get; private set; }

        /// <summary>
        /// Recognition runs on the thread pool through Task.Run, keeping the UI queue that started
        /// this grab free during OCR.
        /// </summary>
        public static async System.Threading.Tasks.Task RunAsync(CGRect rect)
        {
            // Let repaints settle.
            await System.Threading.Tasks.Task.Delay(CaptureService.Settle);

            string text;
            BgraImage image;
            try
            {
                image = await RegionShot.CaptureAsync(rect);
                text = (await System.Threading.Tasks.Task
                    .Run(() => Ocr.RecognizeAsync(image))).Text;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure other than out-of-memory is logged and shown as a notice, and the
                // method returns before Deliver, so Last keeps its previous value.
                Log.Error("ocr", "couldn't read the screen", ex);
                CaptureService.Notice?.Invoke("Couldn’t read the screen", ex.Message);
                return;
            }

            Deliver(text);
        }

        private static void Deliver(string text)
        {
            // TextDelivery.For decides the copy text, title and detail; Last is stored before any
            // side effect runs.
            var delivery = TextDelivery.For(text);
            Last = delivery;

            // Only a delivery with text to copy touches the clipboard and plays the copied sound;
            // the notice and log run either way.
            if (delivery.Copy is { } copy)
            {
                // The clipboard is set with a default HWND as the owner window.
                if (!NoClipboard) ClipboardService.SetText(copy, default(HWND));
                Clap.App.Feedback.Feedback.PlayCopied();
            }
            CaptureService.Notice?.Invoke(delivery.Title, delivery.Detail);
            Log.Info("ocr", delivery.Title);

            // An analytics event is recorded only for grabs that produced something to copy.
            if (delivery.Copy is not null) AnalyticsFeature.Capture(AnalyticsEvents.Text());
        }
    }
}
