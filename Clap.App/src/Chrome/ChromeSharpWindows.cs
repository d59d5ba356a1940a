using Clap.Core;
using static Clap.Core.SharpCrop;
using Clap.Media;
using Clap.Overlay.Selection;
using Clap.Platform;
using Clap.Platform.Chrome;

namespace Clap.App.Chrome;

/// <summary>
/// Turns chrome sharpness on for the screenshot shortcuts, which know a window (the capture
/// ring's) or the screen you pressed the keys over, and hands the process-isolated chrome
/// hosts the window's picture. A whole-screen shot gets no picture: it takes the window
/// that fills the screen (<see cref="ForScreen"/>)
/// </summary>
public static class ChromeSharpWindows
{
    /// <summary>Where the picture for a pick starts; <c>null</c> when the chrome trick stays out of the way</summary>
    public static ChromeSharp.Plan? ForRegion(CGRect region, ScreenshotSharpness? sharpness = null)
    {
        var level = sharpness ?? Services.Settings.ScreenshotSharpness;
        // When the level doesn't redraw, nothing about the window is looked up at all.
        if (!level.Redraws()) return null;
        try
        {
            // The region belongs to the window under its middle
            var mid = new CGPoint(region.MidX, region.MidY);
            // Our own windows, such as the capture ring, are skipped. Otherwise the first listed
            // window containing the midpoint could be ours, not the one being shot.
            var hit = WindowList.OnScreen().FirstOrDefault(c =>
                c.Pid != Environment.ProcessId && c.Frame.Contains(mid));
            return hit == null ? null : For(hit.Hwnd, hit.Frame, region, level);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Warn("chrome", $"sharp screenshot: couldn't tell which window the region is over ({e.Message})");
            return null;
        }
    }

    /// <summary>Where the picture for a window pick starts; <c>null</c> when the chrome trick stays out of the way</summary>
    public static ChromeSharp.Plan? ForWindow(PickedWindow window, ScreenshotSharpness? sharpness = null)
    {
        var level = sharpness ?? Services.Settings.ScreenshotSharpness;
        if (!level.Redraws()) return null;
        try { return For(window.Hwnd, window.Frame, window.Viewport, level); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Warn("chrome", $"sharp screenshot: couldn't look at the window ({e.Message})");
            return null;
        }
    }

    /// <summary>Where the picture for "the window that fills the screen" starts, for <c>ClapScreen</c>; <c>null</c> when the chrome trick stays out of the way</summary>
    public static ChromeSharp.Plan? ForScreen(MonitorInfo monitor, ScreenshotSharpness? sharpness = null)
    {
        var level = sharpness ?? Services.Settings.ScreenshotSharpness;
        if (!level.Redraws()) return null;
        try
        {
            var hit = WindowList.OnScreen().FirstOrDefault(c =>
                c.Pid != Environment.ProcessId && c.Frame.Intersects(monitor.Bounds));
            // The first foreign window that merely touches the monitor isn't enough. Unless it
            // fills the monitor's bounds, there's no plan.
            if (hit == null || !ChromeSharp.Fills(hit.Frame, monitor.Bounds)) return null;
            var hwnd = hit.Hwnd;
            // Slots stay null for a window that isn't a chrome window, and the plan is still
            // built.
            int? slots = ChromeWindows.IsChromeWindow(hit.Hwnd, out var s) ? s : null;
            // No region: the crop is the whole window
            return ChromeSharp.PlanFor(hwnd, slots, hit.Frame,
                ChromeWindows.Bounds(hit.Hwnd), ChromeWindows.Scale(hit.Hwnd), null, level, fillsScreen: true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Warn("chrome", $"sharp screenshot: couldn't tell which window fills the screen ({e.Message})");
            return null;
        }
    }

    /// <summary>
    /// Region and window picks share this path with dock off. Only the whole-screen plan docks.
    /// </summary>
    private static ChromeSharp.Plan? For(nint hwnd, CGRect frame, CGRect? selection, ScreenshotSharpness sharpness)
        => ChromeSharp.PlanFor(hwnd, ChromeWindows.IsChromeWindow(hwnd, out var s) ? s : null, frame,
             ChromeWindows.Bounds(hwnd), ChromeWindows.Scale(hwnd), selection, sharpness, false);

    /// <summary>The window's picture is captured first, then the decision runs on the pool: <c>Make</c> blocks on the hosts' answers.
    /// It's async because awaiting the capture needs the main thread's pump, which a blocking wait wouldn't give up</summary>
    public static async Task<ChromeSharp.Outcome?> MakeAsync(ChromeSharp.Plan plan)
    {
        var transport = SecurePipeTransport.Shared;
        var prefix = ChromeCommandSocket.Prefix(null);
        // The picture is only taken for a selection, and only when a host is there to receive it
        Picture? picture = null;
        // No selection, or no host pipe for the plan's process, means no capture. The pixels would
        // have no receiver.
        if (plan.Selection.HasValue
            && ChromeCommandSocket.Pipes(transport, prefix, plan.Pid).Count > 0)
        {
            try
            {
                // The window's own pixels
                var raw = await ScreenCapture.GrabAsync(ScreenCapture.ForWindow(plan.Hwnd));
                // Straight alpha for the picture
                var image = WindowShot.Unpremultiplied(raw);
                // If the grab or conversion throws, picture stays null and Make is handed a source
                // that yields null.
                picture = new Picture(image.Width, image.Height, image.Pixels, image.Stride);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            { Log.Warn("chrome", $"sharp screenshot: the window's picture: {e.Message}"); }
        }
        // Make waits for the hosts, so it runs off the UI thread
        return await Task.Run(() => ChromeSharp.Make(plan, transport, prefix, () => picture,
            message => Log.Info("chrome", message)));
    }

    /// <summary>The core image as a media image of the same size and pixels</summary>
    public static Clap.Media.BgraImage Image(Clap.Core.Imaging.BgraImage image) => new(image.Width, image.Height, image.Pixels, 0);
}
