using Clap.Core;
using Clap.Overlay;
using Clap.Overlay.Cards;
using Clap.Platform;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Clap.App.Feedback;

/// <summary>
/// Audible and visual acknowledgement for capture events.
/// </summary>
/// <remarks>
/// Every sound and flash first passes the user's gates (<see cref="PlaySound"/>, <see cref="FlashScreen"/>)
/// and is then recorded in <see cref="History"/>; <see cref="Suppressed"/> keeps the record but holds
/// back what would be heard or seen. Flash overlays are kept per monitor and recreated when that
/// monitor's bounds or scale change.
/// </remarks>
public static class Feedback
{
    // Linear playback volumes (0..1) per clip.
    public const double ShutterVolume = 0.35;

    public const double RecordVolume = 0.4;
    public const double CopiedVolume = 1.0;

    // Ticks are quiet, and a tick within TickSpacing seconds of the previous one is skipped, so a fast
    // drag or a held arrow clicks steadily rather than stacking.
    public const double TickVolume = 0.07;
    public const double TickSpacing = 0.035;

    /// <summary>
    /// True while feedback is still recorded in <see cref="History"/> but neither played nor shown.
    /// </summary>
    public static bool Suppressed { get; set; }

    // Every play/flash the user's gate allowed, including those held back by Suppressed.
    // Bounded so a long session cannot grow it.
    public static List<(string Kind, string Name, double At)> History { get; } = [];

    private static void Record(string kind, string name)
    {
        // Lock because ticks and flashes may record from different threads. Past 100 entries the
        // oldest is dropped, so History always holds the latest 100 at most.
        lock (History) { History.Add((kind, name, FrameClock.Now)); if (History.Count > 100) History.RemoveAt(0); }
    }

    // The user's preference gates, re-read at every call; a preview flash bypasses FlashScreen.
    public static Func<bool> PlaySound { get; set; } = () => true;
    public static Func<bool> FlashScreen { get; set; } = () => true;

    private static void Sound(string name, double volume, bool restart)
    {
        // A closed gate returns before Record, so History never shows feedback the user turned
        // off. Suppressed is checked only after recording.
        if (!PlaySound()) return;
        Record("sound", name);
        if (!Suppressed) SoundPlayer.Play(name, volume, restart);
    }

    public static void PlayShutter() => Sound("shutter", ShutterVolume, restart: true);

    public static void PlayRecordingStarted() => Sound("record-start", RecordVolume, restart: false);

    public static void PlayRecordingStopped() => Sound("record-stop", RecordVolume, restart: false);

    /// <summary>
    /// The plainly audible acknowledgement that the captured image is now on the clipboard.
    /// restart so a quick follow-up copy re-acknowledges rather than stacking; the ticks are the
    /// separate, interaction-only chatter.
    /// </summary>
    public static void PlayCopied() => Sound("tink", CopiedVolume, restart: true);

    private static DateTime _lastTick = DateTime.MinValue;

    /// <summary>
    /// One audible tick on a value step (a stepper, an arrow/wheel nudge). The gates are the
    /// "Sound" preference and the tick spacing, so scrubbing a row is a steady chatter.
    /// </summary>
    public static void MeasureTick()
    {
        if (!PlaySound()) return;
        var now = DateTime.UtcNow;
        // _lastTick moves only when a tick passes, so skipped ticks do not extend the window. With
        // ticks at 0, 20 and 40 ms, the 20 ms one is dropped and the 40 ms one plays. A gap of
        // exactly TickSpacing is still skipped. The MinValue start lets the first tick through.
        if ((now - _lastTick).TotalSeconds <= TickSpacing) return;
        _lastTick = now;
        Record("sound", "tick");
        if (!Suppressed) SoundPlayer.Tick("tick", TickVolume);
    }

    // Overlays per monitor keyed "<device>@<bounds>@<scale>", so the key moves whenever the panel's
    // bounds or scale do.
    private static readonly Dictionary<string, FlashOverlay> Overlays = [];

    // Every overlay currently kept, hidden or not.
    public static IReadOnlyCollection<FlashOverlay> FlashOverlays => Overlays.Values;

    /// <summary>
    /// Flash the monitor a capture came from (the one holding the centre of <paramref name="area"/>,
    /// or the one under the pointer). A preview passes preview:true so it flashes even when the
    /// flash preference is off; <see cref="Suppressed"/> only records the flash.
    /// </summary>
    public static void Flash(CGRect? area = null, bool preview = false)
    {
        if (!FlashScreen() && !preview) return;
        // The midpoint is truncated to whole pixels before the monitor lookup.
        var monitor = (area is { } b ? Monitors.At((int)b.MidX, (int)b.MidY) : Monitors.UnderPointer());
        // The monitor is resolved and recorded even when Suppressed, so History names the screen
        // that would have flashed.
        Record("flash", $"{monitor.Bounds}");
        if (Suppressed) return;
        var key = $"{monitor.DeviceName}@{monitor.Bounds}@{monitor.Scale}";
        // A closed overlay under the current key is replaced as well, because Blink on a closed
        // window would show nothing.
        if (!Overlays.TryGetValue(key, out var overlay) || overlay.IsClosed)
        {
            // The panel, its mode or its scale changed (or the overlay closed):
            // shed this screen's stale windows before standing up a fresh one.
            foreach (var stale in Overlays.Where(o => o.Key.StartsWith(monitor.DeviceName + "@", StringComparison.Ordinal)).ToList())
            {
                stale.Value.Close();
                Overlays.Remove(stale.Key);
            }
            overlay = new FlashOverlay(monitor);
            Overlays[key] = overlay;
        }
        overlay.Blink();
    }
}
