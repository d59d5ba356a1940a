using System.Globalization;
using Clap.Core;
using Clap.App.Chrome;
using Clap.Media;
using Clap.Platform;
using Vortice.Mathematics;
using static Clap.Core.ChromeSharp;

namespace Clap.App;

/// <summary>Everything that happens when the screen is asked to keep still: pixels coming off the screen,
/// a PNG on disk, the bytes on the clipboard, a flash and a sound to go with it.
/// Wired with delegates so none of this reaches back up into the app host.</summary>
public static class CaptureService
{
    /// <summary>A short wait before every grab. Retiming this retimes every screenshot Clap takes.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(0.08);

    /// <summary>The folder every capture goes into, created on first use.</summary>
    public static string EnsureFolder() => AppPaths.Ensure(AppPaths.Captures);

    // Each is set by the UI layer and may be left unset, where there's nothing to flash, play or show.
    public static Action<CGRect?>? Flash { get; set; }
    public static Action? PlayShutter { get; set; }
    public static Action<CaptureResult>? ShowCard { get; set; }
    public static Action<string, string>? Notice { get; set; }

    /// <summary>Grabs a window's image and its scale, when the UI layer provides a way to; otherwise the
    /// window is grabbed straight through <see cref="ScreenCapture"/>.</summary>
    public static Func<PickedWindow, Task<(BgraImage Image, double Scale)>>? WindowShot { get; set; }

    /// <summary>Grabs one screen at its own pixels and hands it to <see cref="SaveAndPresentAsync"/>.</summary>
    public static async Task TakeScreenAsync(MonitorInfo monitor)
    {
        await Task.Delay(Settle);
        var sharp = ChromeSharpWindows.ForScreen(monitor);
        var grab = await ScreenCapture.GrabAsync(ScreenCapture.ForMonitor(monitor.Handle));
        await SaveAndPresentAsync(grab, monitor.Scale, monitor.Bounds, "screen", sharp: sharp);
    }

    /// <summary>
    /// Grabs the screen under the region's centre and crops in that screen's own pixels, so the
    /// rect is offset by the screen's origin first.
    /// </summary>
    public static async Task TakeRegionAsync(CGRect rect)
    {
        await Task.Delay(Settle);
        var sharp = ChromeSharpWindows.ForRegion(rect);
        // A region spanning two screens is taken from the one holding its midpoint only; the crop
        // is not clipped here.
        var monitor = Monitors.At((int)rect.MidX, (int)rect.MidY);
        var crop = new RectI((int)(rect.X - monitor.Bounds.X), (int)(rect.Y - monitor.Bounds.Y), (int)rect.Width, (int)rect.Height);
        var grab = await ScreenCapture.GrabAsync(ScreenCapture.ForMonitor(monitor.Handle), crop: crop);
        await SaveAndPresentAsync(grab, monitor.Scale, rect, "region", sharp: sharp);
    }

    public static async Task TakeWindowAsync(PickedWindow window)
    {
        await Task.Delay(Settle);
        var sharp = ChromeSharpWindows.ForWindow(window);
        BgraImage image;
        double scale;
        if (WindowShot is { } shot)
        {
            (image, scale) = await shot(window);
        }
        else
        {
            image = await ScreenCapture.GrabAsync(ScreenCapture.ForWindow(window.Hwnd));
            // Picked windows can carry alpha from the capture API; the fallback path flattens it
            // here, since the save below passes opaque: false and won't do it again.
            image.MakeOpaque();
            scale = Monitors.ForWindow(new Windows.Win32.Foundation.HWND(window.Hwnd)).Scale;
        }
        // opaque is false because the WindowShot delegate's image is kept as it comes,
        // transparency included.
        await SaveAndPresentAsync(image, scale, window.Frame, "window", opaque: false, sharp: sharp);
    }

    private static async Task SaveAndPresentAsync(BgraImage image, double scale, CGRect flash, string kind, bool opaque = true, Plan? sharp = null)
    {
        // Screen and region grabs go out opaque so the PNG and clipboard never show stray
        // transparent pixels.
        if (opaque) image.MakeOpaque();
        string? note = null, lowered = null;
        (string? Why, string? Fix)? advice = null;
        bool redrawn = false;
        if (sharp is not null)
        {
            Outcome redone;
            // A failed redraw must not lose the shot: any error except running out of memory falls
            // back to the plain grab.
            try { redone = await ChromeSharpWindows.MakeAsync(sharp); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log.Error("capture", "sharp screenshot failed", ex);
                redone = new Outcome.Unchanged();
            }
            switch (redone)
            {
                case Outcome.Sharp sharper:
                    // The redrawn image replaces the grab, and its scale replaces the screen's, so
                    // the PNG is tagged with the sharper density.
                    image = ChromeSharpWindows.Image(sharper.Image);
                    scale = sharper.Scale;
                    note = $"{sharper.Scale}×";
                    lowered = ChromeSharp.LowerNote((int)sharp.Sharpness, sharper.Scale);
                    redrawn = true;
                    break;
                // Keeps the plain grab and tells why, e.g. "Saved at 1.25×: " followed by the
                // reason.
                case Outcome.Fallback fallback:
                    advice = (fallback.Why, fallback.Fix);
                    note = "Saved at " + ScreenScale(scale);
                    break;
            }
        }

        (string File, byte[] Bytes) saved;
        try
        {
            // Encoding and disk work run off the calling thread; the tuple keeps the bytes so the
            // clipboard reuses them without encoding twice.
            saved = await Task.Run(() =>
            {
                var folder = EnsureFolder();
                var bytes = ImageCodec.EncodePng(image, scale, null, null, true);
                // Write to a hidden temporary file first, then move it into place, so a half-written
                // file never shows up among the captures.
                var temp = CaptureFiles.TemporaryPath(folder, "png");
                File.WriteAllBytes(temp, bytes);
                CaptureFiles.MarkHidden(temp);
                return (CaptureFiles.Place(temp, folder, "Snap", "png", date: null), bytes);
            });
        }
        catch (Exception ex)
        {
            Log.Error("capture", "couldn't save the screenshot", ex);
            Notice?.Invoke("Couldn’t take the screenshot", ex.Message);
            // Nothing is flashed, played or copied when saving fails; the notice is the only
            // feedback.
            return;
        }

        Log.Info("capture", $"{kind} screenshot saved ({image.Width}×{image.Height})");
        Present(saved.File, saved.Bytes, image, "Screenshot captured", null, flash, note);
        if (advice is { } shown) Clap.Overlay.Notices.Notice.Show(note + ": " + shown.Why, shown.Fix, 5);
        if (lowered is not null) Clap.Overlay.Notices.Notice.Show(lowered, null, 5);
        // Reports the redraw scale when it succeeded, 2 when a redraw was planned but didn't
        // happen, and null when none was planned.
        AnalyticsFeature.Capture(AnalyticsEvents.Screenshot(kind, sharp is null ? null : redrawn ? (int)scale : 2));
    }

    /// <summary>A scale written with at most two decimals, so the 125% Windows ships reads as "1.25×".</summary>
    private static string ScreenScale(double scale) => scale.ToString("0.##", CultureInfo.InvariantCulture) + "×";

    /// <summary>Shows the result: clipboard, flash, sound, card. Shared by screenshots and recordings.</summary>
    public static void Present(string? file, byte[]? png, BgraImage? image, string title, string? note,
        CGRect? flash, string? mark = null)
    {
        // Setting CLAP_TEST_NO_CLIPBOARD to "1" skips the clipboard, leaving flash, sound and card
        // as they are.
        if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_CLIPBOARD") != "1")
        {
            // Callers must pass an image; it is dereferenced here and below even when png is null.
            ClipboardService.SetImage(png, image!.Pixels, image.Width, image.Height, image.Stride);
        }
        Flash?.Invoke(flash);
        PlayShutter?.Invoke();
        ShowCard?.Invoke(new CaptureResult(file, image, title,
            $"{image!.Width} × {image.Height} px · {note ?? mark ?? "Saved"}", note, false, mark));
    }
}
