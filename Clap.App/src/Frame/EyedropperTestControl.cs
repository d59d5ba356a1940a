using System.Text.Json.Nodes;
using Clap.Core;
using Clap.Overlay;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using static Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX;
using static Clap.Core.EyedropperLoupe;

namespace Clap.App.Frame;

/// <summary>Test commands for the eyedropper: start it, drive its pointer and keys, and report what is on
/// screen.</summary>
internal static class EyedropperTestControl
{
    public static void Register()
    {
        // With test control disabled no command is registered, so none of these hooks exists.
        if (!TestControl.Enabled) return;

        // Starting the tool, on its own or from the colour picker. Returns before the freeze exists.
        TestControl.Register("eyedropper.start", args =>
        {
            // A picker value other than true, including a missing one, starts the tool on its own.
            if ((bool?)args?["picker"] == true) (ColorPickerView.Current ?? throw new InvalidOperationException("no colour picker open")).SampleAsync();
            else Eyedropper.PickAsync();
            return true;
        });

        TestControl.Register("eyedropper.state", _ => State());

        // The pointer. Coordinates are POINTS in screen space, which is what the cursor is in.
        TestControl.Register("eyedropper.pointer", args =>
        {
            var tool = Eyedropper.Current ?? throw new InvalidOperationException("no eyedropper out");
            // A missing x or y keeps the current pointer value on that axis, so one coordinate can
            // be moved alone.
            var p = new CGPoint((double?)args?["x"] ?? tool.Pointer.X, (double?)args?["y"] ?? tool.Pointer.Y);
            switch (((string?)args?["kind"] ?? "move"))
            {
                case "move": tool.PointerMoved(p); break;
                // Button 0 is the primary button and 1 the secondary; only a secondary press can
                // be sent, never its release.
                case "down": tool.Pressed(0, p); break;
                case "up": tool.Released(0, p); break;
                case "rightDown": tool.Pressed(1, p); break;
                // A wheel event with no amount counts as a delta of 1; its coordinates are
                // ignored.
                case "wheel": tool.Wheel((double?)args?["wheel"] ?? 1); break;
                default: throw new ArgumentException("kind: move, down, up, rightDown or wheel");
            }
            return State();
        });

        TestControl.Register("eyedropper.key", args =>
        {
            (Eyedropper.Current ?? throw new InvalidOperationException("no eyedropper out")).Key((uint)args!["vk"]!.GetValue<uint>());
            return State();
        });

        TestControl.Register("eyedropper.cancel", _ => { Eyedropper.Cancel(); return State(); });

        // What the loupe shows, rendered to a PNG at the given path, with the area it covers on screen.
        TestControl.Register("eyedropper.loupeShot", args =>
        {
            var tool = Eyedropper.Current ?? throw new InvalidOperationException("no eyedropper out");
            var within = args!["within"]!.AsArray();
            var rect = new CGRect(within[0]!.GetValue<double>(), within[1]!.GetValue<double>(), within[2]!.GetValue<double>(), within[3]!.GetValue<double>());
            // The pixels the loupe shows must lie inside the given rectangle.
            if (tool.Loupe is not { } where || !where.Source.IsInside(rect))
                throw new InvalidOperationException("the loupe shows pixels outside the given rectangle");
            // When rendering gives nothing, the command returns null and no file is written.
            if (tool.RenderLoupe() is not var (image, area)) return null;
            string path = args["path"]!.GetValue<string>();
            // The file at the given path is overwritten if it exists.
            File.WriteAllBytes(path, Clap.Media.ImageCodec.EncodePng(image, 1, null, null, true));
            return new JsonObject { ["path"] = path, ["area"] = Rect(area), ["width"] = image.Width, ["height"] = image.Height };
        });
    }

    /// <summary>
    /// The rectangle is written as [x, y, width, height].
    /// </summary>
    private static JsonArray Rect(CGRect r) => new() { r.X, r.Y, r.Width, r.Height };

    private static unsafe JsonObject State()
    {
        var picker = ColorPickerView.Current;
        var last = Eyedropper.LastOutcome;
        var result = new JsonObject
        {
            ["out"] = Eyedropper.Current is not null,
            ["last"] = last is { } l ? new JsonObject { ["picked"] = l.Ours, ["hex"] = l.Colour?.Hex } : null,
            ["picker"] = picker is null ? null : new JsonObject { ["sampling"] = picker.Sampling, ["hex"] = picker.Shown.Hex },
            ["cursorCount"] = Eyedropper.CursorCount
        };
        // Nothing is out: all there is to report is that nothing is. There are no windows to ask about, and no
        // freeze and no loupe to value.
        if (Eyedropper.Current is not { } tool) return result;

        // The foreground window is read once, so every overlay is compared with the same handle.
        HWND front = PInvoke.GetForegroundWindow();
        result["pointer"] = new JsonArray { tool.Pointer.X, tool.Pointer.Y };
        result["level"] = tool.Level;
        // What is actually on the screen, straight from Win32: the question is not what the list believes but
        // whether every freeze is up, on top, and none of them stole the focus.
        result["overlays"] = new JsonArray(tool.Overlays.Select(o => (JsonNode)new JsonObject
        {
            ["hwnd"] = (long)o.Handle.Value,
            ["frame"] = Rect(o.Frame), ["monitor"] = Rect(o.Monitor.Bounds),
            ["scale"] = o.Scale,
            ["visible"] = o.IsVisible && PInvoke.IsWindowVisible(o.Handle),
            ["frozen"] = new JsonArray((JsonNode)o.FrozenWidth, o.FrozenHeight),
            ["topmost"] = (PInvoke.GetWindowLong(o.Handle, GWL_EXSTYLE) & (int)WINDOW_EX_STYLE.WS_EX_TOPMOST) != 0,
            ["activates"] = (PInvoke.GetWindowLong(o.Handle, GWL_EXSTYLE) & (int)WINDOW_EX_STYLE.WS_EX_NOACTIVATE) == 0,
            ["excluded"] = o.Style.HasFlag(OverlayStyle.ExcludeFromCapture),
            ["foreground"] = o.Handle == front,
            ["active"] = ReferenceEquals(tool.Active, o)
        }).ToArray());
        if (tool.Loupe is { } where)
        {
            // The hex comes from the pointer's pixel on whichever frozen monitor holds it, and is
            // null off every freeze.
            var colour = tool.ColourAt(PixelOf(tool.Pointer));
            result["loupe"] = new JsonObject
            {
                ["loupe"] = Rect(where.Loupe), ["centreCell"] = Rect(where.CentreCell), ["label"] = Rect(where.Label),
                ["labelAbove"] = where.LabelAbove,
                ["source"] = new JsonArray(where.Source.X, where.Source.Y, where.Source.Width, where.Source.Height),
                ["span"] = where.Span, ["cell"] = where.Cell, ["grid"] = where.ShowsGrid,
                ["hex"] = colour?.Hex
            };
        }
        return result;
    }
}
