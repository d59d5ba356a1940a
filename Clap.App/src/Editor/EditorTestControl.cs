namespace Clap.App.Editor;

using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using Windows.Graphics; using Windows.System;
using Windows.Win32; using Windows.Win32.Foundation;
using Clap.App.Frame;
using Clap.Core;
using Clap.Overlay.Scratch;

static class EditorTestControl
{
    // The OEM plus and minus keys, which VirtualKey has no names for.
    private const VirtualKey OemPlus = (VirtualKey)187;
    private const VirtualKey OemMinus = (VirtualKey)189;

    public static void Register()
    {
        if (!TestControl.Enabled) { return; }
        EyedropperTestControl.Register();
        TestControl.Register("editor.open", a =>
        {
            string path = a["path"]!.GetValue<string>();
            RectInt32? placed = a["w"] == null ? null
                : new RectInt32(a["x"]!.GetValue<int>(), a["y"]!.GetValue<int>(),
                    a["w"]!.GetValue<int>(), a["h"]!.GetValue<int>());
            EditorFeature.Placement = placed;
            string mode = a["mode"]?.GetValue<string>() ?? "capture";
            EditorWindow? e = mode switch
            {
                // Either door can come back empty, and then so does the answer.
                "explorer" => EditorFeature.OpenFromExplorer(path),
                "import" => EditorFeature.OpenImage(path),
                _ => EditorFeature.Open(path),
            };
            return e == null ? null : State(e);
        });
        TestControl.Register("editor.state", a =>
        {
            var e = Find(a, required: false);
            return e == null ? null : State(e);
        });
        TestControl.Register("editor.redact", a => { Find(a).Redact(); return true; });
        TestControl.Register("editor.copyText", a => { Find(a).CopyText(); return true; });
        // Open the canvas context menu as if clicked: every item's title, and the
        // named one run.
        TestControl.Register("editor.menu", a =>
        {
            var menu = Find(a).Board.Canvas.ContextMenu(new CGPoint(a["x"]?.GetValue<double>() ?? 10, a["y"]?.GetValue<double>() ?? 60));
            bool ran = a["run"]?.GetValue<string>() is { } name && menu.Run(name);
            return new JsonObject
            {
                ["ran"] = ran,
                ["items"] = new JsonArray([.. menu.Items.Select(i => (JsonNode)i.Title)]),
            };
        });
        TestControl.Register("editor.list", _ => new JsonArray([.. EditorWindow.All.Select(e => (JsonNode)e.FilePath)]));
        TestControl.Register("editor.tool", a =>
        {
            var e = Find(a);
            string tool = a["tool"]!.GetValue<string>();
            // "crop" is a mode rather than a tool. It is toggled on only when it is off, so asking
            // twice keeps it open.
            if (tool == "crop") { if (!e.Model.IsCropping) { e.ToggleCrop(); } }
            else { e.SelectTool(ToolNamed(tool)); }
            return State(e);
        });
        // Choosing a swatch / size, as if clicked.
        TestControl.Register("editor.color", a =>
        {
            var e = Find(a);
            e.PickColor(a["index"]!.GetValue<int>());
            return State(e);
        });
        TestControl.Register("editor.size", a =>
        {
            var e = Find(a);
            e.PickSize(a["index"]!.GetValue<int>());
            return State(e);
        });

        // A pointer on the canvas, fed to the same gestures a mouse would make: a
        // press, a drag, a release or a move.
        TestControl.Register("editor.mouse", a =>
        {
            var e = Find(a);
            var m = e.Model;
            var p = ViewPoint(e, a);
            var keys = Keys(Mods(a));
            var dip = Dips(e, p);
            switch (a["kind"]!.GetValue<string>())
            {
                case "down": e.Canvas.PressAt(dip, keys, a["clicks"]?.GetValue<int>() ?? 1); break;
                case "drag": e.Canvas.MoveTo(dip, keys, pressed: true); break;
                case "up": e.Canvas.ReleaseAt(dip, keys); break;
                case "move": e.Canvas.MoveTo(dip, keys, pressed: false); break;
                // The middle button pans; the wheel zooms around the pointer.
                case "middleDown": m.MiddleDown(p); break;
                case "middleDrag": m.MiddleDragged(p); break;
                case "middleUp": m.MiddleUp(p); break;
                case "wheel": m.WheelZoom(a["notches"]?.GetValue<double>() ?? 1, p, precise: false); break;
                default: throw new ArgumentException("kind: down, drag, up, move, middleDown, middleDrag, middleUp or wheel");
            }
            return State(e);
        });

        // Where a fed point lands in device pixels of the window's monitor.
        TestControl.Register("editor.where", a =>
        {
            var e = Find(a); var (x, y, w, h) = e.WindowPixelsForTests(Dips(e, ViewPoint(e, a)));
            return new JsonArray((JsonNode)x, (JsonNode)y, (JsonNode)w, (JsonNode)h);
        });

        // A whole stroke as one drag: one press, a move per further point, one
        // release. Points are [x, y] pairs in the same spaces editor.mouse takes.
        TestControl.Register("editor.drag", a =>
        {
            var e = Find(a);
            // Reading Model throws before any input is fed if the window has no model.
            _ = e.Model;
            var raw = a["space"]?.GetValue<string>();
            var pts = a["points"]!.AsArray().Select(p => Dips(e, ViewPoint(e, p!.AsArray(), raw))).ToList();
            var mods = Keys(Mods(a));
            e.Canvas.PressAt(pts[0], mods, 1);
            // The first point is taken by the press, so moves start at the second. A one-point
            // stroke presses and releases at the same place.
            foreach (var q in pts.Skip(1)) { e.Canvas.MoveTo(q, mods, pressed: true); }
            // The release is at the last point, which is also the last move's point. An empty
            // points array throws here, at pts[0].
            e.Canvas.ReleaseAt(pts[^1], mods);
            return State(e);
        });

        // A key, by canvas key name or by its characters, fed straight at the
        // chosen editor window.
        TestControl.Register("editor.key", a =>
        {
            var e = Find(a);
            string name = a["key"]!.GetValue<string>();
            // Unknown names fall back to Other, and the name itself then stands for the typed
            // characters unless "chars" is given.
            var key = Enum.TryParse<CanvasKey>(name, ignoreCase: true, out var k) ? k : CanvasKey.Other;
            string? chars = a["chars"]?.GetValue<string>() ?? (key == CanvasKey.Other ? name : null);
            VirtualKey vk = key switch
            {
                CanvasKey.Escape => VirtualKey.Escape,
                CanvasKey.Delete => VirtualKey.Delete,
                CanvasKey.Left => VirtualKey.Left,
                CanvasKey.Right => VirtualKey.Right,
                CanvasKey.Up => VirtualKey.Up,
                CanvasKey.Down => VirtualKey.Down,
                CanvasKey.Return => VirtualKey.Enter,
                CanvasKey.Space => VirtualKey.Space,
                _ when chars is { Length: 1 } && char.IsAsciiLetterOrDigit(chars[0]) => (VirtualKey)char.ToUpperInvariant(chars[0]),
                _ when chars is "=" or "+" => OemPlus,
                _ when chars is "-" => OemMinus,
                _ => VirtualKey.None,
            };
            var mods = Mods(a);
            bool handled = e.PressKeyForTests(vk, mods.HasFlag(CanvasModifiers.Ctrl),
                mods.HasFlag(CanvasModifiers.Shift), mods.HasFlag(CanvasModifiers.Alt),
                a["repeat"]?.GetValue<bool>() ?? false);
            return new JsonObject { ["handled"] = handled, ["state"] = State(e) };
        });

        // A key by its VirtualKey name (or a single letter or digit) pressed on the
        // chosen editor; the answer says whether that window is still open.
        TestControl.Register("editor.windowKey", a =>
        {
            var e = Find(a);
            string name = a["key"]!.GetValue<string>();
            VirtualKey vk = name.Length == 1 && char.IsAsciiLetterOrDigit(name[0])
                ? (VirtualKey)char.ToUpperInvariant(name[0])
                : Enum.Parse<VirtualKey>(name, ignoreCase: true);
            var mods = Mods(a);
            bool handled = e.PressKeyForTests(vk,
                mods.HasFlag(CanvasModifiers.Ctrl), mods.HasFlag(CanvasModifiers.Shift),
                mods.HasFlag(CanvasModifiers.Alt), a["repeat"]?.GetValue<bool>() ?? false);
            return new JsonObject
            {
                ["handled"] = handled,
                ["open"] = EditorWindow.All.Contains(e),
                ["state"] = EditorWindow.All.Contains(e) ? State(e) : null,
            };
        });

        // Type into the text being edited: replaces its whole content, then
        // commits unless told not to.
        TestControl.Register("editor.type", a =>
        {
            var e = Find(a);
            var m = e.Board.Text;
            // Typing only goes to text already being edited. It never starts a new text mark.
            if (!m.IsEditing) { throw new InvalidOperationException("no text being typed"); }
            // Selecting all first makes the typing replace the whole text rather than insert at
            // the caret.
            m.SelectAll();
            e.TypeForTests(a["text"]!.GetValue<string>());
            if (a["commit"]?.GetValue<bool>() ?? true) { m.Commit(); }
            return State(e);
        });
        TestControl.Register("editor.undo", a => { var e = Find(a); e.Undo(); return State(e); });
        TestControl.Register("editor.redo", a => { var e = Find(a); e.Redo(); return State(e); });

        // The crop feature's model surface: open == Model.IsCropping.
        TestControl.Register("editor.crop", a =>
        {
            var e = Find(a);
            var m = e.Model;
            switch (a["action"]!.GetValue<string>())
            {
                case "toggle": e.ToggleCrop(); break;
                // Unlike "toggle", "begin" never closes a crop that is already open.
                case "begin": if (!m.IsCropping) { e.ToggleCrop(); } break;
                case "apply": m.ApplyCrop(); break;
                case "cancel": m.CancelCrop(); break;
                case "reset": m.ResetCropBox(); break;
                // First throws when no aspect has that raw value.
                case "aspect": m.SetCropAspect(CropAspects.AllCases.First(x => CropAspects.RawValue(x) == a["aspect"]!.GetValue<string>())); break;
                case "box":
                    var b = a["box"]!.AsArray().Select(n => n!.GetValue<double>()).ToArray();
                    // The JSON box is measured top-down; the crop box is bottom-up.
                    m.MoveCropBoxForTests(new CGRect(b[0], m.PixelHeight - b[1] - b[3], b[2], b[3]));
                    break;
                default: throw new ArgumentException("action: toggle, begin, apply, cancel, reset, aspect or box");
            }
            return State(e);
        });

        // The frame panel: "set" patches fields of the panel's settings as JSON and
        // the panel changes to the result; "continuing" (default false) marks the
        // change as continuing the previous one.
        TestControl.Register("editor.frame", a =>
        {
            var e = Find(a);
            // Patching starts from the panel's current settings, so fields left out of "set" keep
            // their values.
            var json = (JsonObject)e.Panel.Settings.ToJson();
            // Only the given keys are replaced. Values are deep-cloned because a JsonNode can have
            // only one parent, and the patch still owns them.
            if (a["set"] is JsonObject patch) { foreach (var (k, v) in patch) { json[k] = v?.DeepClone(); } }
            e.Panel.ChangeForTests(FrameSettings.FromJson(json), a["continuing"]?.GetValue<bool>() ?? false);
            return State(e);
        });
        // A custom image file used by the frame panel.
        TestControl.Register("editor.customImage", a =>
        {
            var e = Find(a);
            if (!e.Panel.UseImageForTests(a["path"]!.GetValue<string>()))
            { throw new InvalidOperationException("couldn't use that image"); }
            return State(e);
        });
        // The presets menu: drive it by the actions its items take, then read back
        // the composed menu, the checked item, the title and the stored presets.
        TestControl.Register("editor.presets", a =>
        {
            var e = Find(a);
            var m = e.Session.Presets;
            switch (a["action"]?.GetValue<string>())
            {
                case null: break;
                case "save": m.SavePreset(a["name"]!.GetValue<string>()); break;
                case "choose": Choose(m, a["name"]!.GetValue<string>()); break;
                // The update item's title quotes the preset name in curly quotes. Because matching
                // is by title, this exact spelling must match the menu.
                case "update": Choose(m, "Update “" + a["name"]!.GetValue<string>() + "”"); break;
                case "rename": FrameServices.Presets.Rename(Preset(a["name"]!.GetValue<string>()).Id, a["to"]!.GetValue<string>()); break;
                case "delete": FrameServices.Presets.Delete(Preset(a["name"]!.GetValue<string>()).Id); break;
                case "reload": FrameServices.Presets.Reload(); break;
                default: throw new ArgumentException("action: save, choose, update, rename, delete or reload");
            }
            var (items, idx, _) = m.Menu();
            return new JsonObject
            {
                ["title"] = m.DisplayTitle,
                ["menu"] = new JsonArray([.. items.Select(i => (JsonNode)(i.IsSeparator ? "—" : i.Title))]),
                ["checked"] = idx,
                ["presets"] = new JsonArray([.. FrameServices.Presets.All.Select(p => (JsonNode)p.Name)]),
                ["state"] = State(e),
            };
        });
        // Show or hide the editor's panel; called bare it changes nothing.
        TestControl.Register("editor.panel", a =>
        {
            var e = Find(a);
            // Toggling happens only when the wanted state differs, so asking for the current state
            // does nothing.
            if (a["visible"]?.GetValue<bool>() is { } want && want != e.PanelVisible)
            { e.TogglePanel(); }
            return State(e);
        });
        // The panel's vertical scroll offset.
        TestControl.Register("editor.panelScroll", a => { Find(a).Panel.ScrollForTests(a["offset"]?.GetValue<double>() ?? 0); return true; });

        // Open the panel's color picker, or release it with "open": false.
        TestControl.Register("editor.colorPicker", a =>
        {
            var e = Find(a);
            if (a["open"]?.GetValue<bool>() ?? true) { e.Panel.OpenColorPickerForTests(); }
            else { e.Panel.Release(); }
            return State(e);
        });
        TestControl.Register("editor.zoom", a =>
        {
            var e = Find(a);
            var m = e.Model;
            switch (a["action"]?.GetValue<string>() ?? "fit")
            {
                case "fit": m.ResetZoom(); break;
                // Without an "x", zooming centres on the middle of the view.
                case "by": m.ZoomBy(a["factor"]!.GetValue<double>(), a["x"] == null ? new CGPoint(m.Bounds.MidX, m.Bounds.MidY) : ViewPoint(e, a)); break;
                default: throw new ArgumentException("action: fit or by");
            }
            return State(e);
        });

        // The editor's own save, without any save dialog.
        TestControl.Register("editor.save", a =>
        {
            var e = Find(a);
            // SaveNow returning null is taken as a failed save.
            var o = e.SaveNow(a["close"]?.GetValue<bool>() ?? true)
                ?? throw new InvalidOperationException("the save failed");
            return new JsonObject { ["path"] = e.SavedPath, ["width"] = o.Image.Width, ["height"] = o.Image.Height, ["bytes"] = o.Png.Length };
        });
        // The save the panel's save button runs.
        TestControl.Register("editor.saveButton", a => { Find(a).Save(); return true; });

        // A pure export, no window: decode the source, draw the given marks, frame,
        // crop, and write the PNG where asked (or save as the editor does).
        TestControl.Register("editor.render", a =>
        {
            string source = a["source"]!.GetValue<string>();
            var img = SourceImage.Load(source);
            // A "frame" that is missing or not an object gives default settings.
            var frame = a["frame"] as JsonObject != null
                ? FrameSettings.FromJson(a["frame"]!)
                : new FrameSettings();
            var pad = a["frame"]?["padding"];
            // "padding" is applied after parsing, so it overrides whatever FromJson made of it.
            if (pad is not null) { frame.Padding = pad.GetValue<double>(); }
            var marks = a["marks"] is JsonArray arr ? ValueArray.ToValueArray(arr.Select(n => Mark(n!.AsObject(), img.PixelScale))) : ValueArray<Annotation>.Empty;
            CGRect? crop = a["crop"] is JsonArray c ? new CGRect(c[0]!.GetValue<double>(), c[1]!.GetValue<double>(), c[2]!.GetValue<double>(), c[3]!.GetValue<double>()) : null;
            var edit = new EditorExporter.Edit(marks, frame, a["transparentEdges"]?.GetValue<bool>() ?? false, a["sourceFramed"]?.GetValue<bool>() ?? false, crop);
            if (a["save"]?.GetValue<bool>() ?? false)
            {
                // The editor's own save of the source file.
                try
                {
                    var o = EditorExporter.Save(source, img, edit, FrameServices.Backgrounds);
                    return new JsonObject { ["width"] = o.Image.Width, ["height"] = o.Image.Height };
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return new JsonObject { ["error"] = ex.Message };
                }
            }
            var result = EditorExporter.Render(img, edit, FrameServices.Backgrounds);
            // A render without "save" needs "out". The PNG overwrites any file there.
            File.WriteAllBytes(a["out"]!.GetValue<string>(), result.Png);
            return new JsonObject { ["width"] = result.Image.Width, ["height"] = result.Image.Height };
        });

        // The image import steps, without opening an editor window.
        TestControl.Register("editor.importedCopy", a =>
        {
            try
            {
                return (JsonNode)ImageImport.ImportedCopy(
                    a["path"]!.GetValue<string>(), a["folder"]!.GetValue<string>());
            }
            catch (ImageImportException ex)
            {
                return new JsonObject { ["title"] = ex.Title, ["detail"] = ex.Detail };
            }
        });
        TestControl.Register("editor.placeImported", a =>
            (JsonNode)ImageImport.PlaceImported(
                a["copy"]!.GetValue<string>(), a["name"]!.GetValue<string>(),
                a["folder"]!.GetValue<string>()));
        // Close one editor (discarding, or as its close button would), or all of
        // them; true only if there was one to close.
        TestControl.Register("editor.close", a =>
        {
            // A missing window is not an error here, so closing twice answers false.
            if (Find(a, required: false) is not { } e) { return false; }
            if (a["discard"]?.GetValue<bool>() ?? true) { e.Discard(); } else { e.RequestClose(); }
            return true;
        });
        // The list is copied because discarding a window removes it from All while the loop runs.
        TestControl.Register("editor.closeAll", _ => { foreach (var e in EditorWindow.All.ToList()) { e.Discard(); } return true; });
    }

    // -----------------------------------------------------------------

    private static EditorWindow? Find(JsonObject a, bool required = true)
    {
        // With no "file", the latest window is used.
        var e = a["file"] is { } f ? EditorFeature.EditorFor(f.GetValue<string>())
            : EditorWindow.Latest;
        if (e == null && required) { throw new InvalidOperationException("no editor open"); }
        return e;
    }

    /// <summary>A mark's short tool name: a box, a line or an arrow (by its
    /// heads), otherwise the kind's own name.</summary>
    private static string KindName(ScratchItem i) => i.Kind switch
    {
        ScratchKind.Rectangle => "box",
        ScratchKind.Line => i.Style.EndHead != ScratchHead.None || i.Style.StartHead != ScratchHead.None ? "arrow" : "line",
        var k => k.ToString().ToLowerInvariant(),
    };

    /// <summary>One annotation as JSON: tool by raw name, color by palette index
    /// or "#RRGGBB", points as [x, y] pairs; defaults like a fresh edit.</summary>
    private static Annotation Mark(JsonObject m, double pixelScale)
    {
        // An integer colour indexes the palette, and a string is read as hex with or without "#".
        // Anything else falls back to the first swatch. An index outside the palette throws.
        var color = m["color"] is JsonValue v
            ? (v.TryGetValue(out int i) ? EditorPalette.Colors[i]
                : v.TryGetValue(out string? h) ? SrgbColor.FromHex(Convert.ToUInt32(h!.TrimStart('#'), 16))
                : EditorPalette.Colors[0])
            : EditorPalette.Colors[0];
        var points = ValueArray.ToValueArray(m["points"]!.AsArray().Select(p => new CGPoint(p![0]!.GetValue<double>(), p[1]!.GetValue<double>())));
        var tool = AnnotationTools.FromRawName(m["tool"]!.GetValue<string>()) is {} found ? found : throw new ArgumentException("no such tool");
        return new Annotation(tool, color, points,
            m["lineWidth"]?.GetValue<double>() ?? 2, m["text"]?.GetValue<string>() ?? "", pixelScale);
    }

    /// <summary>A tool by its raw name, with "box" for the rectangle.</summary>
    private static ScratchTool ToolNamed(string name) =>
            name == "box" ? ScratchTool.Rectangle
            : ScratchTools.FromRaw(name) is {} found ? found : throw new ArgumentException("no tool “" + name + "”");

    /// <summary>The feed's modifiers as key modifiers for the canvas.</summary>
    private static VirtualKeyModifiers Keys(CanvasModifiers m)
    {
        var keys = VirtualKeyModifiers.None;
        if (m.HasFlag(CanvasModifiers.Shift)) { keys |= VirtualKeyModifiers.Shift; }
        // The feed's "ctrl" becomes Control, and "alt" becomes Menu, the Alt key.
        if (m.HasFlag(CanvasModifiers.Ctrl)) { keys |= VirtualKeyModifiers.Control; }
        if (m.HasFlag(CanvasModifiers.Alt)) { keys |= VirtualKeyModifiers.Menu; }
        return keys;
    }

    /// <summary>The feed's "x" and "y" as a model view point, by its "space".</summary>
    private static CGPoint ViewPoint(EditorWindow e, JsonObject a) =>
        ViewPoint(e, new JsonArray(a["x"]!.GetValue<double>(), a["y"]!.GetValue<double>()), a["space"]?.GetValue<string>());

    /// <summary>A fed point: in "view" space taken as it is (bottom-left
    /// origin), otherwise image pixels measured from the top, mapped to
    /// model view points.</summary>
    private static CGPoint ViewPoint(EditorWindow e, JsonArray xy, string? space)
    {
        var (x, y) = (xy[0]!.GetValue<double>(), xy[1]!.GetValue<double>());
        if (space is "view") { return new CGPoint(x, y); }
        // Image pixels are measured from the top; the model's pixel space is bottom-up, so y flips
        // against PixelHeight first. With PixelHeight 600, a fed y of 100 becomes 500 before
        // mapping to view points.
        return e.Model.PixelToView(new CGPoint(x, e.Model.PixelHeight - y));
    }

    /// <summary>Device dips on the canvas (origin top-left).</summary>
    private static Point Dips(EditorWindow e, CGPoint v)
        => new(v.X, e.Model.ViewSize.Height - v.Y);

    /// <summary>The feed's modifier words: shift, alt (option) and ctrl
    /// (command).</summary>
    private static CanvasModifiers Mods(JsonObject a)
    {
        var m = CanvasModifiers.None;
        if (a["mods"] is JsonArray names)
        {
            foreach (JsonNode? n in names)
            {
                m |= n!.GetValue<string>() switch
                {
                    "shift" => CanvasModifiers.Shift,
                    "alt" => CanvasModifiers.Alt,
                    "ctrl" => CanvasModifiers.Ctrl,
                    _ => CanvasModifiers.None,
                };
            }
        }
        return m;
    }

    /// <summary>A view rect in image pixels: x, y (from the top), width and
    /// height.</summary>
    private static JsonArray Pixels(AnnotationCanvasModel m, CGRect r)
    {
        double s = m.PixelScale;
        return new JsonArray
        {
            r.MinX * s, m.PixelHeight - r.MaxY * s,
            r.Width * s, r.Height * s,
        };
    }

    private static JsonArray Pixel(AnnotationCanvasModel m, CGPoint p) =>
        new() { p.X * m.PixelScale, m.PixelHeight - p.Y * m.PixelScale };

    /// <summary>The presets menu's item with this title, chosen as a click on it
    /// would.</summary>
    private static void Choose(PresetPicker picker, string title)
    {
        var (items, _, choose) = picker.Menu();
        // Matching is by exact title. When titles repeat, the first match is chosen.
        int i = items.ToList().FindIndex(item => item.Title == title);
        if (i < 0) { throw new ArgumentException("no “" + title + "” in the presets menu"); }
        choose(i);
    }

    /// <summary>A store preset by its stored name.</summary>
    private static LookPreset Preset(string name)
        => FrameServices.Presets.All.FirstOrDefault(p => p.Name == name) is { Name: not null } p
            ? p : throw new ArgumentException("no preset “" + name + "”");

    /// <summary>A color as hex.</summary>
    private static string Hex(SrgbColor c) => c.Hex;

    public static JsonObject State(EditorWindow e)
    {
        var windowRect = new RECT();
        // The window rect is in screen pixels. The canvas origin below is in the content's own
        // units.
        PInvoke.GetWindowRect(new HWND(e.Hwnd), out windowRect);
        double rasterScale = e.Content?.XamlRoot?.RasterizationScale ?? 1.0;
        // Before the canvas has a XamlRoot it cannot be transformed, so the origin reads as zero.
        var origin = e.CanvasElement.XamlRoot is null ? new Point(0, 0) : e.CanvasElement.TransformToVisual(null).TransformPoint(new Point(0, 0));
        var m = e.Model;
        var board = e.Board;
        double ps = m.PixelScale;
        // Unlike Pixels, this only scales and does not flip, so annotation boxes keep the model's
        // bottom-up y.
        JsonArray Rect(CGRect r) => new() { r.MinX * ps, r.MinY * ps, r.Width * ps, r.Height * ps };
        // The style the next new mark gets, and which swatch it is (-1: none).
        var shown = board.ShownStyle;
        // Matching is by colour alone, so a custom colour that equals a swatch still reports that
        // swatch's index.
        int idx = shown is { } s ? EditorBoard.EditorPalette.ToList().FindIndex(p => p.Item2 == s.Color) : -1;
        var annotations = new JsonArray();
        foreach (var item in board.Editor.Items)
        {
            annotations.Add(new JsonObject
            {
                // The short tool name, so a line and an arrow (one kind) tell apart.
                ["tool"] = KindName(item),
                ["kind"] = item.Kind.ToString().ToLowerInvariant(),
                ["id"] = item.Id.ToString(),
                ["color"] = item.Style.Color.Hex,
                ["size"] = item.Style.Size.Index,
                ["lineWidth"] = item.StrokeWidth,
                ["text"] = item.Text,
                ["textLook"] = item.Style.TextLook.ToString().ToLowerInvariant(),
                ["points"] = item.Kind.IsTwoPoint ? new JsonArray([.. new[] { item.LineStart, item.LineEnd }.Select(p => (JsonNode?)new JsonArray(p.X * ps, p.Y * ps))]) : null,
                ["box"] = Rect(item.Kind.HasBox ? item.Box : item.Bounds),
                ["pixelLength"] = item.Kind == ScratchKind.Measure
                    ? ScratchPicture.MeasuredPixels(item, ps)
                    : null,
            });
        }
        return new JsonObject
        {
            ["hwnd"] = e.Hwnd.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["file"] = e.FilePath,
            ["title"] = e.Title,
            ["documentTitle"] = e.DocumentTitle,
            ["window"] = new JsonArray((JsonNode)windowRect.left, windowRect.top, (JsonNode)(windowRect.right - windowRect.left), (JsonNode)(windowRect.bottom - windowRect.top)),
            ["rasterScale"] = rasterScale,
            ["canvasOrigin"] = new JsonArray((JsonNode)origin.X, (JsonNode)origin.Y),
            ["viewSize"] = new JsonArray((JsonNode)m.ViewSize.Width, (JsonNode)m.ViewSize.Height),
            ["imageRect"] = new JsonArray((JsonNode)m.FitRect.MinX, (JsonNode)m.FitRect.MinY, (JsonNode)m.FitRect.Width, (JsonNode)m.FitRect.Height),
            ["pixelSize"] = new JsonArray((JsonNode)m.PixelWidth, (JsonNode)m.PixelHeight),
            ["pixelScale"] = m.PixelScale,
            ["tool"] = m.IsCropping ? "crop" : board.Tool.RawValue,
            ["color"] = shown is { } style ? style.Color.Hex : null,
            ["colorIndex"] = idx,
            ["sizeIndex"] = shown is { } sz ? sz.Size.Index : null,
            ["textLook"] = shown is { } look ? look.TextLook.ToString().ToLowerInvariant() : null,   // the look the next new text gets
            ["zoom"] = m.Zoom,
            ["scale"] = m.Scale,
            ["zoomText"] = $"{(int)CGMath.Rounded(m.Scale * 100)}%",
            ["annotations"] = annotations,
            ["selected"] = board.Editor.Selected.Count == 1 ? board.Editor.Items.ToList().FindIndex(i => i.Id == board.Editor.Selected[0].Id) : null,
            ["selection"] = new JsonArray([.. board.Editor.Selected.Select(i => (JsonNode)i.Id.ToString())]),
            ["undoDepth"] = board.Editor.UndoDepth,
            ["redoDepth"] = board.Editor.RedoDepth,
            ["canUndo"] = board.CanUndoNow,
            ["canRedo"] = board.CanRedoNow,
            ["hasMarks"] = e.Board.HasMarks,
            ["typing"] = board.Text.IsEditing,
            ["typed"] = board.Text.IsEditing ? board.Text.Text : null,
            // What the dock shows, in order, and the style bar's groups in order.
            ["dock"] = new JsonArray([.. ((PadView)board.Chrome.Dock).Children.Select(v => (JsonNode?)v.Label).Where(l => l != null)]),
            ["styleBar"] = new JsonArray([.. board.Chrome.StyleBarGroups.Select(g => (JsonNode)g.ToString())]),
            ["cropping"] = m.IsCropping,
            ["cropAspect"] = CropAspects.RawValue(m.CropAspect),
            ["crop"] = m.Crop is { } cr ? Pixels(m, cr) : null,
            ["cropBox"] = m.CropDraft is { } bx ? Pixels(m, bx) : null,
            ["keptPixelSize"] = new JsonArray((JsonNode)m.KeptPixelSize.Width, (JsonNode)m.KeptPixelSize.Height),
            ["frame"] = m.FrameSettings.ToJson(),
            ["panelFrame"] = e.Panel.Settings.ToJson(),
            ["framed"] = m.Framed,
            ["sourceFramed"] = e.Session.SourceFramed,
            ["panelVisible"] = e.PanelVisible,
            ["presetTitle"] = e.Session.Presets.DisplayTitle,
            ["saving"] = e.IsSaving,
            ["savedPath"] = e.SavedPath,
            ["cursor"] = m.Cursor.ToString(),
            // The automation id of the focused element under this window's content.
            ["focused"] = e.Content?.XamlRoot is { } fx && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(fx)
                is FrameworkElement fe ? Microsoft.UI.Xaml.Automation.AutomationProperties.GetAutomationId(fe) : null,
        };
    }
}
