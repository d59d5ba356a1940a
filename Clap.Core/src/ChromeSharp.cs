using System.Globalization;
using Clap.Core.Imaging;

namespace Clap.Core;

/// <summary>
/// A sharp screenshot of a Chrome window, redrawn by the Clap extension at a higher scale.
/// </summary>
/// <remarks>
/// <para>
/// The extension's answer is a path to an ordinary PNG. The file is
/// deleted before this class returns, so callers only decide what to do
/// with the pixels.
/// </para>
/// <para>
/// A failure becomes a fallback, never an error: the ordinary capture
/// already holds usable pixels.
/// </para>
/// </remarks>
public static class ChromeSharp
{
    /// <summary>What to tell the user when there is no extension to ask.</summary>
    public const string SwitchedOffFix = "Chrome may have switched it off: chrome://extensions → Clap → turn it on";

    /// <summary>
    /// What the sharp screenshot reports while Chrome has no Clap extension to ask.
    /// </summary>
    public static readonly ChromeSharp.Outcome NotConnected = new ChromeSharp.Outcome.Fallback("Clap for Chrome isn’t connected", SwitchedOffFix);

    /// <summary>
    /// The sharp screenshot for a capture, or <c>null</c> when the tiered path stays.
    /// </summary>
    /// <remarks>
    /// Null when the sharpness does not ask for a redraw, or when Chrome's
    /// process or the window's bounds are unknown.
    /// </remarks>
    public static ChromeSharp.Plan? PlanFor(nint hwnd, int? chromePid, CGRect frame, CGRect? bounds, double scale, CGRect? selection, ScreenshotSharpness sharpness, bool fillsScreen = false)
    {
        if (sharpness.Redraws() && chromePid is { } pid && bounds is { } bounds_)
        {
            return new ChromeSharp.Plan(hwnd, pid, frame, bounds_, scale > 0 ? scale : 1, selection, sharpness, fillsScreen);
        }

        return null;
    }

    /// <summary>Whether the window covers its display: Chrome full screen, which has no title bar at all.</summary>
    /// <remarks>Within one unit on each edge and side.</remarks>
    public static bool Fills(CGRect window, CGRect screen)
    {
        return System.Math.Abs(window.MinX - screen.MinX) <= 1
            && System.Math.Abs(window.MinY - screen.MinY) <= 1
            && System.Math.Abs(window.Width - screen.Width) <= 1
            && System.Math.Abs(window.Height - screen.Height) <= 1;
    }

    /// <summary>
    /// The sharp image for a plan, however that fails.
    /// </summary>
    /// <remarks>
    /// Chrome's pipes are asked in turn until one answers with anything
    /// other than "not-here".
    /// </remarks>
    public static ChromeSharp.Outcome Make(ChromeSharp.Plan plan, IPipeTransport transport, string prefix, System.Func<SharpCrop.Picture?> windowPicture, System.Action<string>? log = null)
    {
        var stopwatch = System.DateTime.UtcNow;
        var pipes = ChromeCommandSocket.Pipes(transport, prefix, plan.Pid);
        if (pipes.Count == 0)
        {
            return ChromeSharp.NotConnected;
        }

        SharpCrop.Picture? visible = null;
        if (plan.Selection != null)
        {
            // The cropping picture comes from the same window the capture
            // shows, taken before Chrome is asked to redraw.
            visible = windowPicture();
            if (visible == null)
            {
                return new ChromeSharp.Outcome.Fallback("Clap couldn’t see the Chrome window", null);
            }
        }

        var request = new ChromeStatic.Request(plan.ChromeWindow, (int)plan.Sharpness);
        ChromeStatic.Answer? answer = null;
        foreach (var socket in pipes)
        {
            var raw = ChromeCommandSocket.Send(transport, request.Line, socket, 27);
            var reply = ChromeStatic.Answer.Parse(raw);
            if (reply is { Ok: true } or { Code: not "not-here" })
            {
                answer = reply;
                break;
            }

            answer ??= reply;
        }

        if (answer == null)
        {
            return ChromeSharp.NotConnected;
        }

        string? path = null;
        if (answer.Ok)
        {
            path = answer.Path;
        }

        if (path == null)
        {
            return ChromeSharp.Why(answer);
        }

        byte[] data;
        try
        {
            data = System.IO.File.ReadAllBytes(path);
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return new ChromeSharp.Outcome.Fallback("Chrome’s redrawn page couldn’t be read", null);
        }
        finally
        {
            // Best effort: a file that cannot be removed is only logged.
            try
            {
                System.IO.File.Delete(path);
            }
            catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
            {
                log?.Invoke("sharp screenshot: the frame stayed (" + e.Message + ")");
            }
        }

        var outcome = ChromeSharp.Finish(plan, data, answer, visible, log);
        if (outcome is ChromeSharp.Outcome.Sharp sharp)
        {
            log?.Invoke($"sharp screenshot {sharp.Scale}× (asked {(int)plan.Sharpness}×): {sharp.Image.Width}×{sharp.Image.Height} in " + (System.DateTime.UtcNow - stopwatch).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " s");
        }

        return outcome;
    }

    /// <summary>
    /// Turns Chrome's PNG and what Clap already has into the sharp image.
    /// </summary>
    /// <remarks>
    /// Decodes the PNG, checks the redrawn view against the window, and
    /// finds the selection in the new picture by locating the captured
    /// window picture in it.
    /// </remarks>
    public static ChromeSharp.Outcome Finish(ChromeSharp.Plan plan, byte[] data, ChromeStatic.Answer answer, SharpCrop.Picture? windowPicture, System.Action<string>? log = null)
    {
        BgraImage image;
        try
        {
            image = Png.Decode(data);
        }
        catch (System.Exception e) when (e is not System.OutOfMemoryException)
        {
            return new ChromeSharp.Outcome.Fallback("Chrome’s redrawn page couldn’t be read", null);
        }

        // Without the view's size the redrawn picture cannot be placed.
        var viewOrNull = answer.View;
        if (viewOrNull is not { } view)
        {
            return new ChromeSharp.Outcome.Fallback("Chrome’s redrawn page couldn’t be read", null);
        }

        var scaleOrNull = answer.Scale;
        var scale = scaleOrNull is { } s ? s : (int)plan.Sharpness;

        if (plan.FillsScreen && (System.Math.Abs(view.Width - plan.WindowSize.Width) > 1 || System.Math.Abs(view.Height - plan.WindowSize.Height) > 1))
        {
            // A full-screen window whose view no longer matches the framed
            // size: the ordinary capture stays.
            return new ChromeSharp.Outcome.Unchanged();
        }

        if (plan.SelectionInWindow is not { } inWindow)
        {
            // Nothing to crop: the sharpened picture goes back as it is.
            return new ChromeSharp.Outcome.Sharp(image, scale);
        }

        if (windowPicture is not { } source)
        {
            return new ChromeSharp.Outcome.Unchanged();
        }

        var found = SharpCrop.Locate(SharpCrop.Picture.Of(image), view, source, plan.WindowSize);
        log?.Invoke("sharp screenshot: the page found at " + (found is { } l0 ? $"{l0.View} (difference {(int)l0.Difference})" : "nowhere") + ", selection " + inWindow);
        if (found is not { } located)
        {
            return new ChromeSharp.Outcome.Fallback("The page changed before Chrome could redraw it", "Try again");
        }

        if (SharpCrop.Pixels(inWindow, located.View, image.Width, image.Height) is not { } r)
        {
            return new ChromeSharp.Outcome.Unchanged();
        }

        return new ChromeSharp.Outcome.Sharp(image.Cropped((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height), scale);
    }

    /// <summary>
    /// The note for a sharpened screenshot that came back below what was asked.
    /// </summary>
    public static string? LowerNote(int asked, int scale)
    {
        return scale < asked ? $"Saved at {scale}×: This page is too big for {asked}× in Chrome" : null;
    }

    private static ChromeSharp.Outcome Why(ChromeStatic.Answer a)
    {
        return a.Code switch
        {
            "not-here" or "gone" or null => ChromeSharp.NotConnected,
            "update-extension" => new ChromeSharp.Outcome.Fallback("Clap for Chrome needs an update", "Update it in chrome://extensions, then try again"),
            "busy" => new ChromeSharp.Outcome.Fallback("A capture is running in Chrome", null),
            // Chrome refused the redraw: the ordinary capture stays as it is.
            "redraw" when (a.Message ?? "").Contains("didn’t let Clap", System.StringComparison.Ordinal) => new ChromeSharp.Outcome.Unchanged(),
            _ => new ChromeSharp.Outcome.Fallback((a.Message ?? "Chrome couldn’t redraw the page").Trim('.'), null),
        };
    }


    /// <summary>
    /// What a sharp screenshot needs to know about the window, gathered by the
    /// caller before the capture starts.
    /// </summary>
    public sealed record Plan(nint Hwnd, int Pid, CGRect Window, CGRect Bounds, double Scale, CGRect? Selection, ScreenshotSharpness Sharpness, bool FillsScreen = false)
    {
        /// <summary>The window's bounds divided by the scale, as the extension is asked for them.</summary>
        public CGRect ChromeWindow => new(this.Bounds.MinX / this.Scale, this.Bounds.MinY / this.Scale, this.Bounds.Width / this.Scale, this.Bounds.Height / this.Scale);

        public CGSize WindowSize => new(this.Window.Width / this.Scale, this.Window.Height / this.Scale);

        /// <summary>The selection relative to the window, divided by the scale.</summary>
        public CGRect? SelectionInWindow
        {
            get
            {
                if (this.Selection is not { } region)
                {
                    return null;
                }
                return new CGRect((region.MinX - this.Window.MinX) / this.Scale, (region.MinY - this.Window.MinY) / this.Scale, region.Width / this.Scale, region.Height / this.Scale);
            }
        }
    }

    /// <summary>What a sharp screenshot attempt produced.</summary>
    public abstract record Outcome
    {
        /// <summary>
        /// The screenshot itself, and the scale it came back at.
        /// </summary>
        /// <remarks>
        /// The scale is what came back, which can be less than was asked for.
        /// </remarks>
        public sealed record Sharp(BgraImage Image, int Scale) : Outcome;

        /// <summary>
        /// The ordinary capture stays, with nothing to note.
        /// </summary>
        public sealed record Unchanged : Outcome;

        /// <summary>
        /// Why the ordinary capture stays, for the shortfall note where the
        /// user can still do something about it; the capture itself already
        /// holds the right pixels.
        /// </summary>
        public sealed record Fallback(string Why, string? Fix) : Outcome;
    }
}
