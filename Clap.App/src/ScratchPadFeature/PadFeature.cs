/*
 * Connects the Scratch Pad and the captures drawer to the app's services at start-up, and saves
 * the pad when the process exits. It also registers test verbs, but only when test control is
 * enabled. Each verb reads a JsonObject of arguments, works on the current drawer or pad, and most
 * of them answer with a JSON snapshot built by DrawerState or PadState. Drawer-only and pad-only
 * verbs fail through Drawer() or Pad() with InvalidOperationException when nothing is open yet.
 * The scripted FakeHost and the app host both log requests into one shared Calls list, which
 * "drawer.calls" reads back.
 */
using System.Text.Json.Nodes;
using Clap.App.Flyout;
using Clap.App.Frame;
using Clap.Core;
using static Clap.Core.Cloud;
using Clap.Media;
using Clap.Overlay;
using Clap.Overlay.Cards;
using Clap.Overlay.Drawer;
using Clap.Overlay.Notices;
using Clap.Overlay.Scratch;
using Clap.Platform;
using Microsoft.UI.Dispatching;
using Windows.Win32;

namespace Clap.App.ScratchPadFeature;

/// <summary>Wires the Scratch Pad into the app: saved when the app quits, and
/// answering the test verbs.</summary>
public static class PadFeature
{
    /// <summary>
    /// Assigns the static hooks first and registers the test verbs last, so "drawer.fake" can later
    /// replace the AppDrawerHost installed here.
    /// </summary>
    public static void Start(AppController app)
    {
        ScratchStore.DefaultFolder = AppPaths.ScratchPad;

        CapturesDrawer.Host = new AppDrawerHost();
        // The captures folder is resolved through AppPaths.Ensure each time the pad asks for it,
        // not once at start.
        PadServices.CapturesFolder = () => AppPaths.Ensure(AppPaths.Captures);
        // Uses the same 2.2 duration argument that AppDrawerHost.Notice passes.
        PadServices.Notice = (title, detail) => Notice.Show(title, detail, 2.2);
        // Copies the properties into a Dictionary keyed by Key; ToDictionary throws
        // ArgumentException if a key repeats.
        PadServices.Analytics = (name, props) =>
            AnalyticsFeature.Capture(name, props.ToDictionary(p => p.Key, p => p.Value));
        EditorBoard.KeptIn = Services.Settings;
        // The pad's eyedropper samples through the overlay's; cancelling the
        // pick stops it.
        ColorPicker.Sampler = async cancel =>
        {
            // Disposing the registration when the lambda ends detaches Eyedropper.Cancel, so
            // cancelling the token after the pick has finished no longer touches the eyedropper.
            using var registration = cancel.Register(Eyedropper.Cancel);
            var picked = await Eyedropper.PickAsync();
            // A picked colour keeps its R, G, B and gets alpha 1; a null pick stays null.
            return picked is { } c ? new ScratchColor(c.R, c.G, c.B, 1) : (ScratchColor?)null;
        };
        // These delegates route the Coordinator's drawer and pad requests straight to the
        // CapturesDrawer and ScratchPad statics.
        Coordinator.ToggleDrawer = CapturesDrawer.Toggle;
        Coordinator.DismissDrawer = CapturesDrawer.Dismiss;
        Coordinator.ToggleScratchPad = ScratchPad.Toggle;
        app.CopyScratchPad = ScratchPad.CopyWithoutOpening;

        // Quit saves at once (§Scratch Pad) — no refusals, so nothing is lost waiting.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // If no pad was ever created, Instance is null and nothing is saved.
            try { ScratchPad.Instance?.SaveNow(); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // Only IOException and InvalidOperationException are logged here; any other
                // exception escapes the exit handler.
                Log.Warn("pad", "save on quit: " + ex.Message);
            }
        };
        // Does nothing unless TestControl.Enabled is true.
        RegisterTestCommands();
    }

    /// <summary>
    /// Shared by both hosts and read by "drawer.calls"; every access locks the list. Each entry is
    /// "what:path", e.g. Called("open", "a.png") adds "open:a.png".
    /// </summary>
    private static readonly List<string> Calls = [];
    private static void Called(string what, string file)
    { lock (Calls) Calls.Add(what + ":" + file); }

    /// <summary>A rect / point as the JSON arrays the harness compares.</summary>
    private static JsonArray Rect(CGRect r) => [r.X, r.Y, r.Width, r.Height];
    private static JsonArray Point(CGPoint p) => [p.X, p.Y];
    /// <summary>
    /// Turns the window handle into a plain number so it can travel in JSON.
    /// </summary>
    private static unsafe long Hwnd(OverlayWindow w) => (long)w.Handle.Value;

    // === Drawer ===================================================

    private static CapturesDrawer Drawer() =>
        CapturesDrawer.Current ?? throw new InvalidOperationException("no drawer open");
    /// <summary>
    /// Pad-only verbs call this, so they throw InvalidOperationException until a pad exists.
    /// PadState, by contrast, returns null in that case.
    /// </summary>
    private static ScratchPad Pad() =>
        ScratchPad.Instance ?? throw new InvalidOperationException("no pad yet");

    /// <summary>
    /// Returns the fallback when the key is absent or JSON null, e.g. D({}, "progress", 1) gives 1.
    /// </summary>
    private static double D(JsonObject a, string key, double fallback = 0) => a[key]?.GetValue<double>() ?? fallback;
    /// <summary>
    /// A missing or null flag counts as false.
    /// </summary>
    private static bool B(JsonObject a, string key) => a[key]?.GetValue<bool>() ?? false;

    /// <summary>Test-only control surface, registered only when test control is
    /// enabled: drives the drawer and pad headlessly.</summary>
    private static void RegisterTestCommands()
    {
        // With test control off, no verb is registered at all.
        if (!TestControl.Enabled) return;

        // === Drawer (manual gallery only) =================================

        TestControl.Register("drawer.toggle", _ => { CapturesDrawer.Toggle(); return DrawerState(); });
        TestControl.Register("drawer.open", a =>
        {
            // When "x" is given, "y" must be given too, and the monitor comes from that point;
            // otherwise the monitor under the pointer is used. "pad" decides toPad.
            CapturesDrawer.Open(
                a["x"] is { } x ? Monitors.At(x.GetValue<int>(), a["y"]!.GetValue<int>()) : Monitors.UnderPointer(),
                toPad: B(a, "pad"));
            return DrawerState();
        });
        // Closing is animated unless "animated" is false. The verb returns true even when no
        // drawer is open.
        TestControl.Register("drawer.close", a => { CapturesDrawer.Current?.Close(animated: a["animated"]?.GetValue<bool>() ?? true); return true; });
        TestControl.Register("drawer.state", _ => DrawerState());

        // Jumps straight to "progress", which defaults to 1. "drawer.animate" moves to the same
        // kind of target but glides there.
        TestControl.Register("drawer.set", a => { Drawer().Set(D(a, "progress", 1)); return DrawerState(); });

        /// <summary>Glides to a spot — the gesture's own round trip.</summary>
        TestControl.Register("drawer.animate", a =>
        {
            var target = D(a, "progress", 1);
            Drawer().Animate(target);
            return DrawerState();
        });

        /// <summary>Pulls the drawer by `dy`, or releases it with `velocity`
        /// when `end` is set.</summary>
        TestControl.Register("drawer.pull", a =>
        {
            var drawer = Drawer();
            // When "end" is true, only the release runs, with "velocity" defaulting to 0;
            // otherwise the drawer is pulled by "dy", which also defaults to 0.
            if (a["end"]?.GetValue<bool>() == true) drawer.Release(D(a, "velocity"));
            else drawer.PullBy(D(a, "dy"));
            return DrawerState();
        });

        /// <summary>Simulates a pointer event in the drawer's window — hover, the buttons,
        /// the scroll wheel — and returns the state.</summary>
        TestControl.Register("drawer.pointer", a =>
        {
            // "kind" is required. "clicks" defaults to 1, and "x", "y" and "wheel" default to 0.
            Drawer().Window.Simulate(a["kind"]!.GetValue<string>(),
                new CGPoint(D(a, "x"), D(a, "y")), a["clicks"]?.GetValue<int>() ?? 1, D(a, "wheel"));
            return DrawerState();
        });

        /// <summary>Presses / releases a real drawer tile's button.</summary>
        TestControl.Register("drawer.tile", a =>
        {
            var d = Drawer();
            var index = a["index"]?.GetValue<int>() ?? 0;
            // "part" is matched case-insensitively and defaults to Picture. "index" defaults to 0
            // and must fall inside Tiles, and that tile must be a DrawerTile for the cast to
            // succeed.
            var part = Enum.Parse<TilePart>(a["part"]?.GetValue<string>() ?? nameof(TilePart.Picture), true);
            d.Window.Perform((DrawerTile)d.Window.Tiles[index], part);
            return DrawerState();
        });

        /// <summary>Feeds the drawer's global mouse and keyboard hooks directly.</summary>
        TestControl.Register("drawer.globalClick", a =>
            (JsonNode)CapturesDrawer.HookButtonDown(a["x"].GetValue<int>(), a["y"].GetValue<int>()));
        // "vk" defaults to 0x1B and "ours" to false. The hook's result is returned as a JsonNode.
        TestControl.Register("drawer.globalKey", a =>
            (JsonNode)CapturesDrawer.HookKeyDown(a["vk"]?.GetValue<int>() ?? 0x1B, a["ours"]?.GetValue<bool>() ?? false));

        /// <summary>Swaps the app's host for a scripted one (see FakeHost) that
        /// reads recent files from `folder`.</summary>
        TestControl.Register("drawer.fake", a =>
        {
            // Without "folder", the fake host reads the captures path as-is, without going through
            // AppPaths.Ensure.
            CapturesDrawer.Host = new FakeHost(a["folder"]?.GetValue<string>() ?? AppPaths.Captures);
            return true;
        });

        /// <summary>What the scripted host was asked to do, in order.</summary>
        TestControl.Register("drawer.calls", _ =>
        { lock (Calls) return new JsonArray(Calls.Select(c => (JsonNode)c).ToArray()); });

        /// <summary>Forces the appearance dark or light: `dark` null returns to the
        /// system value. Returns what the drawer shows now.</summary>
        TestControl.Register("drawer.theme", a =>
        {
            // A null "dark" clears the override. IsDark is then read back, so the result and the
            // repaint reflect either the forced value or the system value.
            PadTheme.ForcedDark = a["dark"]?.GetValue<bool?>();
            var dark = PadTheme.IsDark;
            CapturesDrawer.Current?.Window.SetDark(dark);
            ScratchPad.Instance?.Match(dark);
            return dark;
        });

        // A fresh Timing object starts recording; assigning it again discards any earlier samples.
        TestControl.Register("frames.start", _ => { FrameLoop.Timing = new(); return true; });
        TestControl.Register("frames.stop", _ =>
        {
            var timing = FrameLoop.Timing;
            // Clearing Timing before summarising stops the recording. If "frames.start" never ran,
            // the verb returns null.
            FrameLoop.Timing = null;
            if (timing is null) return null;
            // "gaps" skips the first frame and so holds one entry fewer than "work". Seconds are
            // turned into milliseconds at 2 decimals, e.g. 0.0166667 s becomes 16.67.
            var (frames, mean, missed, max, mean_ms) = timing.Summary();
            return new JsonObject
            {
                ["frames"] = frames, ["periodMs"] = mean, ["missed"] = missed, ["maxWorkMs"] = max,
                ["meanWorkMs"] = mean_ms,
                ["gaps"] = new JsonArray(timing.Frames.Skip(1).Select(f => (JsonNode)Math.Round(f.PeriodSeconds * 1000, 2)).ToArray()),
                ["work"] = new JsonArray(timing.Frames.Select(f => (JsonNode)Math.Round(f.WorkMilliseconds, 2)).ToArray()),
            };
        });

        // === Pad ====================================================

        TestControl.Register("pad.toggle", a => { ScratchPad.Toggle(a["via"]?.GetValue<string>() ?? "test"); return PadState(); });
        TestControl.Register("pad.state", _ => PadState());
        TestControl.Register("pad.tool", a =>
        {
            var pad = Pad();
            // Without "tool" the verb only reports the current tool. An unknown raw name throws
            // ArgumentException.
            if (a["tool"]?.GetValue<string>() is { } raw)
                pad.Choose(ScratchTools.FromRaw(raw) ?? throw new ArgumentException("no tool " + raw));
            return pad.Tool.RawValue;
        });
        TestControl.Register("pad.pointer", a =>
        {
            var pad = Pad();
            // Coordinates are world when "wx" is present and view otherwise (see PadPoint).
            // "pressure" may be null.
            pad.Window.Simulate(a["kind"]!.GetValue<string>(), PadPoint(pad, a),
                B(a, "shift"), B(a, "ctrl"), B(a, "alt"), a["clicks"]?.GetValue<int>() ?? 1,
                a["pressure"]?.GetValue<double?>());
            return PadState();
        });
        /// <summary>Presses, moves through `points` and releases. Points are world, unless `view` is set, in which case they are view.</summary>
        TestControl.Register("pad.drag", a =>
        {
            var pad = Pad();
            var view = B(a, "view");
            // Each point is an [x, y] pair. World points are turned into view points unless "view"
            // is true.
            var points = a["points"]!.AsArray().Select(n => new CGPoint(n![0]!.GetValue<double>(), n[1]!.GetValue<double>()))
                .Select(p => view ? p : pad.Canvas.ToView(p)).ToList();
            bool shift = B(a, "shift"), ctrl = B(a, "ctrl"), alt = B(a, "alt");
            var pressure = a["pressure"]?.GetValue<double?>();
            // The first point presses, every later point moves, and the last point releases. A
            // single point therefore presses and releases on the same spot.
            pad.Window.Simulate("down", points[0], shift, ctrl, alt, 1, pressure);
            foreach (var p in points.Skip(1)) pad.Window.Simulate("move", p, shift, ctrl, alt, 1, pressure);
            // Fires the canvas's pending hold timer, if there is one, before the release, so a
            // long press is simulated without waiting.
            if (a["hold"]?.GetValue<bool>() == true) pad.Canvas.HoldTimer?.Fire();
            pad.Window.Simulate("up", points[^1], shift, ctrl, alt, 1, pressure);
            return PadState();
        });
        TestControl.Register("pad.key", a =>
        {
            var pad = Pad();
            // An explicit "vk" wins; otherwise the first character of "key" is mapped through
            // Vk.Letter.
            uint vk = a["vk"]?.GetValue<uint>() ?? Vk.Letter(a["key"]!.GetValue<string>()[0]);
            var key = new PadKey(vk, B(a, "shift"), B(a, "ctrl"), B(a, "alt"));
            pad.Window.Key(key);
            // The key is released by default. Sending "up": false leaves it down.
            if (a["up"]?.GetValue<bool>() ?? true) pad.Canvas.KeyUp(key);
            return PadState();
        });
        TestControl.Register("pad.type", a => { Pad().Window.Type(a["text"]!.GetValue<string>()); return PadState(); });
        /// <summary>Copies a rectangle (`area`, world) or the whole sheet (`imageOnly` → picture only). Returns what the pasteboard offers.</summary>
        TestControl.Register("pad.copy", a =>
        {
            var pad = Pad();
            // "area" is [x, y, width, height] in world units. The answer describes what the
            // pasteboard holds afterwards.
            if (a["area"] is JsonArray arr)
                pad.CopyPicture(new CGRect(arr[0]!.GetValue<double>(), arr[1]!.GetValue<double>(), arr[2]!.GetValue<double>(), arr[3]!.GetValue<double>()));
            else pad.CopyPicture(imageOnly: B(a, "imageOnly"));
            return Board();
        });
        /// <summary>What the app clipboard holds, decoded the same way a paste reads it.</summary>
        TestControl.Register("pad.clipboard", _ => Board());
        /// <summary>Puts flavours on the app clipboard, then pastes them. `png`/`text`/`file`/`url` each become that flavour.</summary>
        TestControl.Register("pad.paste", a =>
        {
            var pad = Pad();
            // Flavours are set only on the in-memory board; with any other board, its current
            // contents are pasted as they are.
            if (ScratchPasteboard.Board is MemoryBoard memory)
            {
                // Each flavour clears the board first, so only the last one given survives,
                // checked in the order png, text, file, url. For example, sending text and url
                // leaves just the url, also stored as its text.
                if (a["png"]?.GetValue<string>() is { } png) { memory.Clear(); memory.Png = File.ReadAllBytes(png); }
                if (a["text"]?.GetValue<string>() is { } text) { memory.Clear(); memory.Text = text; }
                if (a["file"]?.GetValue<string>() is { } file) { memory.Clear(); memory.Files.Add(file); }
                if (a["url"]?.GetValue<string>() is { } url) { memory.Clear(); memory.Text = url; memory.Urls.Add(url); }
            }
            // Without "wx" the paste lands at the canvas centre; with it, "wy" defaults to 0.
            pad.Paste(ScratchPasteboard.Board.Read(), a["wx"] is null ? pad.Canvas.Center : new(D(a, "wx"), D(a, "wy")), "paste");
            return PadState();
        });
        TestControl.Register("pad.save", _ => Pad().Save());
        /// <summary>Waits out the saver's quiet period and writes now.</summary>
        TestControl.Register("pad.saveNow", _ => { Pad().SaveNow(); return Pad().Store.File; });
        /// <summary>Opens a menu (`menu`: more/shape/zoom/opacity, else the canvas's own at x, y), or runs one of its items (`run`).</summary>
        TestControl.Register("pad.menu", a =>
        {
            var pad = Pad();
            // "menu" is required. Any name other than the four listed opens the canvas's context
            // menu at "x", "y".
            var menu = a["menu"]!.GetValue<string>() switch
            {
                "more" => pad.Chrome.MoreMenu(),
                "shape" => pad.Chrome.ShapeMenu(),
                "zoom" => pad.Chrome.ZoomMenu(),
                "opacity" => pad.Chrome.OpacityMenu(),
                _ => pad.Canvas.ContextMenu(new(D(a, "x"), D(a, "y")))
            };
            // "ran" is false when no "run" title is given; otherwise it is whatever menu.Run
            // reports for that title.
            var ran = a["run"]?.GetValue<string>() is { } title && menu.Run(title);
            return new JsonObject { ["ran"] = ran, ["items"] = MenuJson(menu) };
        });
        /// <summary>The colour editor: opens the picker from the style bar, presses its
        /// eyedropper or closes it. Reports the picker's state.</summary>
        TestControl.Register("pad.colorPicker", a =>
        {
            var pad = Pad();
            // Open, dropper and close are applied in that order within one call. Asking for the
            // dropper while no picker is open throws.
            if (B(a, "open")) pad.Chrome.ShowColorPicker();
            if (B(a, "dropper")) (ColorPicker.Current ?? throw new InvalidOperationException("no colour picker")).PressEyedropper();
            if (B(a, "close")) ColorPicker.Current?.Dismiss();
            var picker = ColorPicker.Current;
            return new JsonObject
            {
                ["open"] = picker is not null,
                ["sampling"] = picker?.IsSampling == true,
                ["hex"] = picker is null ? null : ColorPicker.Hex(picker.Color),
                ["style"] = pad.ShownStyle?.Color.Hex,
                ["padOpen"] = pad.IsOpen,
            };
        });
        TestControl.Register("pad.style", a =>
        {
            var pad = Pad();
            // An unparsable hex throws ArgumentException. "continuing" is passed straight to
            // SetColor.
            if (a["color"]?.GetValue<string>() is { } c)
                pad.SetColor(ScratchColor.FromHex(c) ?? throw new ArgumentException("bad colour"), B(a, "continuing"));
            // The size, fill and font names are parsed case-insensitively; fill and font each go
            // through their own Restyle call.
            if (a["size"]?.GetValue<string>() is { } size) pad.SetSize(Enum.Parse<ScratchSize>(size, true));
            if (a["fill"]?.GetValue<string>() is { } fill) pad.Restyle((ref ScratchStyle s) => s.Fill = Enum.Parse<ScratchFill>(fill, true));
            if (a["font"]?.GetValue<string>() is { } font) pad.Restyle((ref ScratchStyle s) => s.Font = Enum.Parse<ScratchFont>(font, true));
            return PadState();
        });
        TestControl.Register("pad.viewport", a =>
        {
            // The centre defaults to (0, 0) and the zoom to 1.
            Pad().Canvas.SetViewport(new(D(a, "x"), D(a, "y")), D(a, "zoom", 1));
            return PadState();
        });
        TestControl.Register("pad.export", a =>
        {
            var pad = Pad();
            if (a["background"]?.GetValue<string>() is { } b) pad.SetExportBackground(Enum.Parse<ScratchExportBackground>(b, true));
            // The scale is changed only when "scale" is present.
            if (a["scale"] is { } scale) pad.SetExportScale(scale.GetValue<double>());
            return PadState();
        });
        /// <summary>Renders the pad as a picture and writes its PNG to `path`. Returns its size.</summary>
        TestControl.Register("pad.snapshot", a =>
        {
            // The snapshot is taken once and encoded at the window's scale. The answer is [width,
            // height] of that image.
            var image = Pad().Window.Snapshot();
            var path = a["path"]!.GetValue<string>();
            File.WriteAllBytes(path, ImageCodec.EncodePng(image, Pad().Window.Scale));
            return new JsonArray { (JsonNode)image.Width, (JsonNode)image.Height };
        });
        TestControl.Register("pad.clear", _ =>
        {
            var pad = Pad();
            // Loads an empty item list, then reports the change to the pad through Changed.
            pad.Editor.Load([]);
            pad.Changed();
            return PadState();
        });
    }

    /// <summary>
    /// The presence of "wx" alone selects world coordinates; "wy" then defaults to 0.
    /// </summary>
    private static CGPoint PadPoint(ScratchPad p, JsonObject a) => a["wx"] is null
        ? new(D(a, "x"), D(a, "y")) // view coordinates
        : p.Canvas.ToView(new CGPoint(D(a, "wx"), D(a, "wy"))); // world coordinates

    /// <summary>
    /// Recurses into submenus, so nested menus come back as nested arrays; separators and plain
    /// items get null for "submenu".
    /// </summary>
    private static JsonArray MenuJson(PadMenu menu) => new(menu.Items.Select(i => (JsonNode)new JsonObject
    {
        ["title"] = i.Title, ["shortcut"] = i.Shortcut, ["enabled"] = i.Enabled, ["checked"] = i.Checked,
        ["separator"] = i.IsSeparator,
        ["submenu"] = i.Submenu is { } s ? MenuJson(s) : null,
    }).ToArray());

    /// <summary>
    /// Reads the board the same way a paste does. Size and DPI are decoded only when a picture is
    /// present, and "items" counts entries only when ItemsJson exists.
    /// </summary>
    private static JsonObject Board()
    {
        var contents = ScratchPasteboard.Board.Read();
        var size = contents.Picture is { } p ? PictureDecoder.PixelSize(p) : null;
        return new JsonObject
        {
            ["items"] = contents.ItemsJson is { } j ? ScratchPasteboard.Items(j)?.Count : null,
            ["png"] = contents.Picture?.Length,
            ["size"] = size is { } s ? new JsonArray { s.Width, s.Height } : null,
            ["dpi"] = contents.Picture is { } pic ? PictureDecoder.DpiOf(pic) : null,
            ["text"] = contents.Text,
            ["memory"] = ScratchPasteboard.Board is MemoryBoard,
        };
    }

    /// <summary>
    /// Returns null when no drawer is open.
    /// </summary>
    private static JsonObject? DrawerState()
    {
        var d = CapturesDrawer.Current;
        if (d is null) return null;
        var w = d.Window;
        // "now" is read once, so every tile's alpha, fade start and copied or shared flags are
        // measured against the same instant.
        var now = FrameClock.Now;
        return new JsonObject
        {
            ["hwnd"] = Hwnd(w),
            ["frame"] = Rect(w.Frame),
            ["scale"] = w.Scale,
            ["onScreen"] = w.IsOnScreen,
            ["active"] = w.IsActive,
            ["depth"] = d.Depth,
            ["progress"] = d.Progress,
            ["heading"] = d.Heading,
            ["room"] = d.Room,
            ["shown"] = w.Shown,
            ["bloomed"] = w.Bloomed,
            ["moving"] = w.Moving,
            ["following"] = d.IsFollowing,
            ["committed"] = d.Committed,
            ["shelfApart"] = d.ShelfApart,
            ["shelfShown"] = d.ShelfShown,
            ["shelfTarget"] = d.ShelfTarget,
            ["ignoresMouse"] = w.IgnoresMouseEvents,
            ["dark"] = w.Dark,
            ["scroll"] = w.ScrollOffset,
            ["scrollRoom"] = w.ScrollRoom,
            ["scrollHeading"] = w.Heading,
            ["files"] = new JsonArray(w.Files.Select(f => (JsonNode)f).ToArray()),
            ["empty"] = w.EmptyShown,
            ["tilesPending"] = w.TilesPending,
            ["pad"] = d.Pad is not null,
            ["watching"] = d.WatchesClicksElsewhere,
            ["grabber"] = Rect(w.Grabber.Frame),
            ["grabberAlpha"] = w.Grabber.Alpha,
            ["padControls"] = w.PadControls is { } pc ? Rect(pc.FrameIn(null)) : null,
            ["padControlsAlpha"] = w.PadControlsAlpha,
            ["tiles"] = new JsonArray(w.Tiles.Select(t => (JsonNode)new JsonObject
            {
                // "fadeStart" is relative to now and is negative once the fade has begun. "copied"
                // and "shared" stay true until their until-times pass.
                ["path"] = t.Path,
                ["frame"] = Rect(w.TileFrame(t)),
                ["alpha"] = t.Fade.Value(now),
                ["fadeStart"] = t.Fade.Start - now,
                ["hovered"] = t.Hovered,
                ["hoverPaused"] = t.HoverPaused,
                ["picture"] = t.Picture is not null,
                ["length"] = t.Length,
                ["canEdit"] = t.CanEdit,
                ["copied"] = now < t.CopiedUntil,
                ["sharing"] = t.Sharing,
                ["shareProgress"] = t.ShareProgress,
                ["shared"] = now < t.ShareCheckUntil,
            }).ToArray()),
        };
    }

    /// <summary>
    /// Returns null until a pad exists, so "pad.state" works before the first toggle.
    /// </summary>
    private static JsonObject? PadState()
    {
        var pad = ScratchPad.Instance;
        if (pad is null) return null;
        var canvas = pad.Canvas;
        return new JsonObject
        {
            ["hwnd"] = Hwnd(pad.Window),
            ["frame"] = Rect(pad.Window.Frame),
            ["scale"] = pad.Window.Scale,
            ["onScreen"] = pad.Window.IsOnScreen,
            ["active"] = pad.Window.IsActive,
            ["open"] = pad.IsOpen,
            ["shown"] = pad.Shown,
            ["holding"] = pad.Window.IsHolding,
            ["revealMiddle"] = pad.RevealEdge.Middle,
            ["revealFade"] = pad.RevealEdge.Film,
            ["tool"] = pad.Tool.RawValue,
            ["zoom"] = canvas.Zoom,
            ["center"] = Point(canvas.Center),
            ["topInset"] = canvas.TopInset,
            ["dark"] = canvas.Dark,
            ["background"] = canvas.Background.Hex,
            ["editing"] = pad.Text.EditingId?.ToString(),
            ["typed"] = pad.Text.IsEditing ? pad.Text.Text : null,
            ["canUndo"] = pad.Editor.CanUndo,
            ["canRedo"] = pad.Editor.CanRedo,
            ["selection"] = new JsonArray(pad.Editor.Selection.Select(id => (JsonNode)id.ToString()).ToArray()),
            ["styleBar"] = new JsonArray(pad.Chrome.StyleBarGroups.Select(g => (JsonNode)g.ToString()).ToArray()),
            ["toast"] = pad.Chrome.Toast.AlphaTarget > 0.5 ? pad.Chrome.Toast.Text : null,
            ["guides"] = canvas.Guides.Count,
            ["gesture"] = canvas.Gesture.GetType().Name,
            ["file"] = pad.Store.File,
            ["items"] = new JsonArray(pad.Editor.Items.Select(i => (JsonNode)new JsonObject
            {
                ["id"] = i.Id.ToString(), ["kind"] = i.Kind.ToString(), ["box"] = Rect(i.Box), ["bounds"] = Rect(i.Bounds),
                ["text"] = i.Text, ["points"] = i.Points.Length, ["rotation"] = i.Rotation, ["color"] = i.Style.Color.Hex,
                ["group"] = i.Group?.ToString(), ["asset"] = i.Asset, ["crop"] = i.Crop is { } k ? Rect(k) : null,
                ["pressure"] = i.Pressure,
            }).ToArray()),
            ["accessible"] = new JsonArray(canvas.AccessibleChildren().Select(s => (JsonNode)s).ToArray()),
        };
    }
    /// <summary>
    /// Production host that forwards drawer requests to the gallery, shell, clipboard, notices and
    /// cloud sharing.
    /// </summary>
    private sealed class AppDrawerHost : DrawerHost
    {
        // Lets the window about to be opened or revealed come to the front.
        // Best effort.
        private static void LetOthersComeForward() => PInvoke.AllowSetForegroundWindow(uint.MaxValue);

        /// <summary>
        /// Recent files come from the gallery view, limited to the given count.
        /// </summary>
        public override IReadOnlyList<string> RecentFiles(int limit) => GalleryView.RecentFiles(limit);
        // The gallery decides where a capture opens.
        public override void Open(string path)
        {
            // Passes uint.MaxValue, the Win32 ASFW_ANY value, before the gallery opens the
            // capture, so whichever process shows it may take the foreground.
            LetOthersComeForward();
            GalleryView.Edit(path, AppController.Shared.OpenCapture);
        }
        /// <summary>
        /// Editing takes the same path as opening.
        /// </summary>
        public override void Edit(string path) => Open(path);
        /// <summary>
        /// A file can be edited unless the gallery would send it to the default app.
        /// </summary>
        public override bool CanEdit(string path) => GalleryView.DestinationFor(path) != GalleryView.Destination.DefaultApp;
        public override void Copy(string path)
        {
            // Under test the clipboard is left alone and the request only recorded.
            if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_CLIPBOARD") == "1") { Called("copy", path); return; }
            // Outside that test setting, the capture is really copied.
            AppController.CopyCapture(path);
        }

        public override void Reveal(string path)
        {
            LetOthersComeForward();
            // Permission to come forward is granted before the shell reveals the file.
            ShellOps.Reveal(path);
        }
        /// <summary>
        /// Shows a notice with the same 2.2 duration argument as PadServices.Notice.
        /// </summary>
        public override void Notice(string title, string detail) => Clap.Overlay.Notices.Notice.Show(title, detail, 2.2);

        /// <summary>Shares through the cloud feature, reporting progress on the UI
        /// thread; true only when the outcome is a share.</summary>
        public override async Task<bool> Share(string path, Action<double> progress)
        {
            // The dispatcher is captured before the await. Progress runs directly when called on
            // the UI thread and is queued otherwise; the result of TryEnqueue is not checked.
            var ui = AppController.Shared.UI;
            var outcome = await CloudFeature.ShareAsync(path,
                p => { if (ui.HasThreadAccess) progress(p); else ui.TryEnqueue(() => progress(p)); });
            // Any outcome other than Outcome.Shared reports false.
            return outcome is Outcome.Shared;
        }
        /// <summary>A removed file takes any card on its path with it.</summary>
        public override void Removed(string path)
        {
            // Paths are compared with exact string equality. The matches are copied with ToList
            // first, so dismissing a card can't disturb the enumeration.
            foreach (var card in CardStack.Cards.Where(c => c.Item.File == path).ToList())
                card.Dismiss();
        }
    }

    /// <summary>A scripted host for tests: recent files come from a folder, and every
    /// request is recorded.</summary>
    private sealed class FakeHost(string folder) : DrawerHost
    {
        /// <summary>
        /// Lists recent files from the folder given when "drawer.fake" ran.
        /// </summary>
        public override IReadOnlyList<string> RecentFiles(int limit) => RecentFilesIn(folder, limit);
        /// <summary>
        /// These methods only record the request in Calls and perform no action.
        /// </summary>
        public override void Open(string path) => Called("open", path);
        public override void Edit(string path) => Called("edit", path);
        public override void Copy(string path) => Called("copy", path);
        public override void Reveal(string path) => Called("reveal", path);
        /// <summary>
        /// Recycling is recorded as "trash" and always reports success.
        /// </summary>
        public override bool Recycle(string path) { Called("trash", path); return true; }
        /// <summary>
        /// Only the title is recorded; the detail is dropped.
        /// </summary>
        public override void Notice(string title, string detail) => Called("notice", title);
        /// <summary>
        /// Recorded as "removed"; the fake host dismisses no cards.
        /// </summary>
        public override void Removed(string path) => Called("removed", path);

        /// <summary>Answers after a short delay, reporting progress in four steps.</summary>
        public override async Task<bool> Share(string path, Action<double> progress)
        {
            Called("share", path);
            // Reports 0.25, 0.5, 0.75 and 1 about 80 ms apart, roughly 320 ms in all. Progress is
            // called on whatever thread the continuation resumes on.
            for (var i = 1; i <= 4; i++) { await Task.Delay(80); progress(i / 4.0); }
            return true;
        }
    }
}
