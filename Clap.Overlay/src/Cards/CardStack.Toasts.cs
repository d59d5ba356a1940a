namespace Clap.Overlay.Cards;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clap.Core;

/// <summary>
/// The toast stack. It owns the cards, allocates their slots, keeps the Clear-all pill and the shared shadow window in step
/// with them, hides and restores it, and decides when to start a share. Cards hold only what they need to draw.
/// </summary>
public static class CardStack
{
    /// <summary>Opens a card in the editor.</summary>
    public static Action<Card>? EditFile { get; set; }

    /// <summary>Shares a card, reporting progress; the result tells whether the share succeeded.</summary>
    public static Func<Card, bool, Action<double>?, System.Threading.Tasks.Task<bool>>? ShareFile { get; set; }

    /// <summary>Whether a shared link already exists for a file.</summary>
    public static Func<string, bool>? HasLink { get; set; }

    /// <summary>Window style for the stack's windows: excluded from screen capture whenever the privacy preference says so.</summary>
    internal static OverlayStyle Style => OverlayStyle.NoActivate |
        (ExcludeFromCapture ? OverlayStyle.ExcludeFromCapture : OverlayStyle.None);

    /// <summary>
    /// Newest first: index 0 is the newest card and the last index the oldest, matching slot
    /// numbers.
    /// </summary>
    public static IReadOnlyList<Card> Cards => Toasts;
    public static ClearAllPill? ClearAllPanel => _clearPanel;
    public static CardShadows? Shadows => _shadows;
    public static bool IsHidden => _hidden;

    private const uint WmDisplayChange = 0x007E;
    private const uint WmSettingChange = 0x001A;
    private const uint SpiSetWorkArea = 0x002F;
    private const uint WmDpiChanged = 0x02E0;

    private static readonly List<Card> Toasts = new();
    /// <summary>
    /// Every card window still open, including ones removed from Toasts that are still fading or
    /// dismissing; Toasts holds only the cards that own a slot.
    /// </summary>
    private static readonly HashSet<Card> Live = new();
    /// <summary>
    /// Items shown while the stack is hidden wait here and are shown in arrival order when it
    /// returns.
    /// </summary>
    private static readonly List<CardItem> Pending = new();

    private static ClearAllPill? _clearPanel;
    private static CardShadows? _shadows;
    private static bool _hidden;
    private static string? _stackDevice;
    private static Platform.MessageWindow? _watch;

    public static Action<string> OpenFile { get; set; } = path => Platform.ShellOps.Open(path);   // in the default app
    public static Action<string> RevealFile { get; set; } = path => Platform.ShellOps.Reveal(path); // select it in Explorer
    public static Func<string, bool> TrashFile { get; set; } = path => Platform.ShellOps.Recycle(path) || !File.Exists(path);
    public static Action<string> CopyFile { get; set; } = _ => { };                       // the file (or the edited copy) to the clipboard
    public static Func<bool> AutoShare { get; set; } = () => false;                      // whether a saved capture is uploaded at once

    /// <summary>Starts listening for display, DPI and work-area changes, each of which refits the stack to its monitor.</summary>
    public static void Start()
    {
        // Idempotent: a second Start would add a second listener and refit twice per change.
        if (_watch != null) return;
        _watch = new Platform.MessageWindow("Clap cards");
        _watch.AddHandler((uint msg, global::Windows.Win32.Foundation.WPARAM w, global::Windows.Win32.Foundation.LPARAM l, out global::Windows.Win32.Foundation.LRESULT r) =>
        {
            // Returning false leaves the message to other handlers, so r is never used as a
            // result.
            r = default;
            // A work-area change arrives as WM_SETTINGCHANGE with SPI_SETWORKAREA in wParam; other
            // setting changes are ignored.
            if (msg == WmDpiChanged
                || (msg == WmSettingChange && (uint)w.Value == SpiSetWorkArea)
                || msg == WmDisplayChange)
                FitToScreen();
            return false;
        });
    }

    /// <summary>Shows one capture item as a new toast.</summary>
    public static Card? Show(CardItem item, Platform.MonitorInfo? monitor = null)
    {
        // While hidden nothing is created and null is returned, so callers must allow for a
        // missing card.
        if (_hidden) { Pending.Add(item); return null; }       // shown once the stack comes back
        var m = monitor ?? Platform.Monitors.UnderPointer();
        // Set before Create and eviction so capacity and slots are measured on this monitor.
        _stackDevice = m.DeviceName;                          // the stack lives here now, wherever the capture was taken
        var card = Create(item, m, SlotPixels(0, m));
        Toasts.Insert(0, card);
        // Eviction follows the insert, so the new card always keeps a slot and the oldest ones
        // leave.
        EvictBeyondCapacity();
        EnsureShadows(m);
        // Layout runs before Appear so the older cards already move down as the new one appears in
        // slot 0.
        Layout(true);
        card.Appear(SlotPixels(0, m));
        ShadowsChanged();
        Platform.Log.Info("cards", $"card shown ({Toasts.Count} now)");
        // A capture still being saved is not shared here.
        if (AutoShare() && !item.Saving) card.Share(true);
        return card;
    }

    private static Card Create(CardItem item, Platform.MonitorInfo m, CGPoint at)
    {
        // Example: for a 1.6 limit and a 300 px wide card, only an image wider than 480 px is
        // resampled.
        var (thumbWidth, thumbHeight) = CardThumbnail.CardPixels(m.Scale);
        // Only an image much larger than the card is rescaled, so a card never holds far more pixels than its slot.
        if (item.Image is { } image && (image.Width > thumbWidth * 1.6 || image.Height > thumbHeight * 1.6))
            item = item with { Image = CardThumbnail.FromImage(image, thumbWidth, thumbHeight) };
        var card = new Card(item, at, m.Scale);
        Live.Add(card);
        return card;
    }

    /// <summary>Swaps a card for an edited one in the same slot: the new toast fades in over the old one, which fades out.</summary>
    public static Card Replace(Card old, CardItem item)
    {
        // A card already dismissed or evicted is no longer in Toasts, so the edit opens as a fresh
        // toast.
        var index = Toasts.IndexOf(old);
        if (_hidden || index < 0)
        {
            // While hidden, the old card leaves its slot at once; Show then queues the edited item
            // in Pending.
            if (_hidden && index >= 0) { Toasts.RemoveAt(index); old.Close(); }
            return Show(item)!;
        }
        var m = StackMonitor();
        // The targets, not the current positions, so a card still sliding takes its final slot.
        var card = Create(item, m, new CGPoint(old.X.Target, old.Y.Target));
        Toasts[index] = card;
        card.Alpha.Set(0); card.ShowFront();
        var duration = Motion.Reduced ? 0 : 0.25;
        card.Alpha.Animate(1, duration, Curve.Default, FrameClock.Now);
        card.Animate();
        old.FadeOutAndClose(duration);         // fade the old out
        ShadowsChanged();
        // Unlike Show, there is no Saving check here.
        if (AutoShare()) card.Share(true);
        return card;
    }

    /// <summary>Clear-all pill action: dismisses every toast, newest first, one after another.</summary>
    public static void ClearAll()
    {
        // A snapshot, because each Dismiss removes its card from Toasts while the loop runs.
        var toasts = Toasts.ToList();
        for (var i = 0; i < toasts.Count; i++)
        {
            var t = toasts[i];
            // Example: with 3 cards, dismissals start at 0, 40 and 80 ms.
            if (i == 0) t.Dismiss(true);
            else UiDelay.After(i * 0.04, () => t.Dismiss(true));   // ~40 ms stagger
        }
    }

    internal static bool Contains(Card card) => Toasts.Contains(card);

    internal static void Remove(Card card) { Toasts.Remove(card); Layout(true); }

    internal static void Closed(Card card)
    {
        Live.Remove(card);
        // The shadows stay while the pill is still visible, since they are drawn for it too.
        if (Live.Count == 0 && _clearPanel?.IsVisible != true) _shadows?.Hide();
    }

    /// <summary>Hides the whole stack, or shows it again together with the captures that arrived while it was hidden.</summary>
    public static void SetHidden(bool hidden)
    {
        // Repeated calls with the same value do nothing, so Pending is never flushed twice.
        if (_hidden == hidden) return;
        _hidden = hidden;
        if (hidden)
        {
            foreach (var c in Live) c.Hide();
            _clearPanel?.Hide();
            _shadows?.Hide();
            return;
        }
        // Shadows come up first and the cards are then brought to the front oldest first, so the
        // newest ends on top.
        if (Live.Count > 0) _shadows?.ShowFront();
        foreach (var c in Toasts.AsEnumerable().Reverse())
        {
            c.ShowFront();
            c.Animate();                    // a slot a dismissal moved on while hidden catches up now
        }
        UpdateClearAll(false);
        ShadowsChanged();
        // Copied and cleared first, because Show would add back to Pending if the stack were
        // hidden again.
        var pending = Pending.ToList(); Pending.Clear();
        foreach (var item in pending) Show(item);
    }

    /// <summary>The monitor the stack belongs to, set by the latest toast; the one under the pointer when that monitor is gone.</summary>
    private static Platform.MonitorInfo StackMonitor()
    {
        var d = _stackDevice;
        // Matched by device name, since the stored device may have been unplugged.
        if (d != null && Platform.Monitors.All().FirstOrDefault(m => m.DeviceName == d) is { } monitor) return monitor;
        return Platform.Monitors.UnderPointer();
    }

    /// <summary>The monitor's work area in points.</summary>
    private static CGSize WorkPoints(Platform.MonitorInfo m) =>
        new(m.WorkArea.Width / m.Scale, m.WorkArea.Height / m.Scale);

    /// <summary>A point in the monitor's work area, as whole screen pixels.</summary>
    private static CGPoint Pixels(CGPoint points, Platform.MonitorInfo m)
    {
        var p = CardLayout.ToScreen(points, m.WorkArea, m.Scale);
        // Rounded to whole pixels so windows never land on fractional positions.
        return new(Math.Round(p.X), Math.Round(p.Y));
    }

    /// <summary>Pixel origin of a toast frame's top-left corner in slot <paramref name="index"/> on the monitor.
    /// Slot 0 is the newest.</summary>
    public static CGPoint SlotPixels(int index, Platform.MonitorInfo m) =>
        Pixels(CardLayout.Slot(index, WorkPoints(m)), m);

    /// <summary>Dismisses the oldest toasts that no longer fit on the stack's monitor.</summary>
    private static void EvictBeyondCapacity()
    {
        var capacity = CardLayout.Capacity(WorkPoints(StackMonitor()).Height);
        while (Toasts.Count > capacity) Toasts[^1].Dismiss(true);    // oldest leaves first
    }

    /// <summary>After a display change: forgets a monitor that is gone, rebuilds the shadow window and snaps every toast to its slot.</summary>
    private static void FitToScreen()
    {
        // A monitor that is gone is forgotten, so StackMonitor falls back to the one under the
        // pointer.
        if (_stackDevice is { } device && Platform.Monitors.All().All(m => m.DeviceName != device)) _stackDevice = null;
        if (Toasts.Count == 0) return;
        EvictBeyondCapacity();                // the layout may have just shrunk
        var m = StackMonitor();
        // Closed unconditionally, because its column depends on the work area as well as the
        // scale.
        _shadows?.Close(); _shadows = null;   // the column is sized for the old screen
        EnsureShadows(m);
        // Unanimated: after a display change the cards snap to their slots.
        Layout(false);
    }

    private static void Layout(bool animated)
    {
        var m = StackMonitor();
        for (var i = 0; i < Toasts.Count; i++)
        {
            var card = Toasts[i];
            // Compared with a tolerance, because scales are doubles.
            if (Math.Abs(card.LayoutScale - m.Scale) > 0.001) card.Resize(CardLayout.Size, m.Scale);   // the monitor's scale differs from the card's
            card.Move(SlotPixels(i, m), animated);
        }
        UpdateClearAll(animated);
        ShadowsChanged();
    }

    private static void UpdateClearAll(bool animated)
    {
        // Shown only for two or more toasts.
        var showPill = Toasts.Count > 1 && !_hidden;
        var now = FrameClock.Now;
        if (showPill)
        {
            var m = StackMonitor();
            var origin = Pixels(CardLayout.ClearAllOrigin(Toasts.Count, WorkPoints(m)), m);
            if (_clearPanel is { } sized && Math.Abs(sized.LayoutScale - m.Scale) > 0.001)
                sized.Resize(ClearAllPill.Size, m.Scale);   // moved onto a monitor scaled differently
            var panel = _clearPanel ??= new ClearAllPill(origin, m.Scale);
            var reduced = Motion.Reduced;
            // Skipped when the pill is already visible and fading in, so a running fade-in is not
            // restarted from zero.
            if (!panel.IsVisible || panel.Alpha.Target < 1)
            {
                // Reset to the start pose only when it is hidden or fully transparent; one fading
                // out turns back from where it is.
                if (!panel.IsVisible || panel.Alpha.Value(now) <= 0.001)
                {
                    // Appearing: start slightly below its place and transparent.
                    panel.PlaceAt(new CGPoint(origin.X, origin.Y + (reduced ? 0 : 6 * m.Scale)));
                    panel.Alpha.Set(0);
                }
                panel.ShowFront();
            }
            if (reduced) panel.PlaceAt(origin);   // no movement: set it where it belongs outright
            var duration = animated ? 0.3 : 0;
            panel.Alpha.Animate(1, duration, Curve.Default, now);
            if (!reduced)
            {
                panel.X.Animate(origin.X, duration, Curve.Default, now);
                panel.Y.Animate(origin.Y, duration, Curve.Default, now);
            }
            panel.Animate();
            return;
        }
        if (_clearPanel is { } panel2)
        {
            if (panel2.IsVisible)
            {
                panel2.Alpha.Animate(0, animated ? 0.18 : 0, Curve.Default, now);
                // Any pending hide is cancelled before a new one is scheduled, so two hides never
                // overlap.
                panel2.CancelScheduled();   // a re-show inside the fade-out's window can't be hidden by its stale completion
                panel2.Schedule(animated ? 0.18 : 0, () =>
                {
                    // The fade may have been reversed by then, so the pill is hidden only if it is
                    // still heading to zero.
                    if (panel2.Alpha.Target == 0) panel2.Hide();
                    // With no cards left and the pill gone, the shadows go too.
                    if (Live.Count == 0 && !panel2.IsVisible) _shadows?.Hide();
                    ShadowsChanged();
                });
            }
        }
    }

    private static void EnsureShadows(Platform.MonitorInfo m)
    {
        var column = CardShadows.Column(m.WorkArea, m.Scale);
        // A shadow window built for another monitor, work area or scale is replaced rather than
        // moved.
        if (_shadows is { } open && (open.Frame != column || Math.Abs(open.LayoutScale - m.Scale) > 0.001))
        {
            open.Close(); _shadows = null;
        }
        if (_shadows == null)
        {
            // Below every visible card: the cards are raised over it, oldest first, the newest last on top.
            _shadows = new CardShadows(column, m.Scale);
            if (!_hidden) _shadows.Show();
            foreach (var c in Toasts.AsEnumerable().Reverse()) if (c.IsVisible) c.Raise();
            _clearPanel?.Raise();
        }
        else if (!_shadows.IsVisible && !_hidden)
        {
            // Shown again behind the cards that are up by now.
            _shadows.Show();
            foreach (var c in Toasts.AsEnumerable().Reverse()) if (c.IsVisible) c.Raise();
            _clearPanel?.Raise();
        }
    }

    internal static void ShadowsChanged()
    {
        // Does nothing while hidden or after the window has closed.
        if (_shadows is not { IsClosed: false } s || _hidden) return;
        s.Redraw();
        s.Animate();
    }

    /// <summary>Whether any card or the Clear-all pill is still animating.</summary>
    internal static bool AnythingMoves(double now)
    {
        // Cards that are fading out still count, since their shadows are still drawn.
        if (Live.Any(c => c.X.IsAnimating(now) || c.Y.IsAnimating(now) || c.Alpha.IsAnimating(now)))
            return true;
        return _clearPanel is { } p && (p.X.IsAnimating(now) || p.Y.IsAnimating(now) || p.Alpha.IsAnimating(now));
    }

    /// <summary>Everything that can stand in front of the cards: every toast and, when it's up, the Clear-all pill.</summary>
    internal static IEnumerable<AnimatedOverlay> ShadowCasters()
    {
        foreach (var c in Live) yield return c;
        if (_clearPanel is { } p) yield return p;
    }

    /// <summary>
    /// Every window the stack owns, used to apply settings such as display affinity to all of them.
    /// </summary>
    public static IEnumerable<OverlayWindow> Windows()
    {
        foreach (var c in Live) yield return c;
        if (_clearPanel is { } p) yield return p;
        if (_shadows is { } s) yield return s;
    }

    /// <summary>Whether the stack's windows are excluded from screen capture (default on).</summary>
    public static bool ExcludeFromCapture { get; set; } = true;
    /// <summary>
    /// Later windows pick up the setting through Style; the ones already open are changed here.
    /// </summary>
    public static void SetExcludedFromCapture(bool excluded)
    {
        ExcludeFromCapture = excluded;
        foreach (var w in Windows())
            global::Windows.Win32.PInvoke.SetWindowDisplayAffinity(w.Handle, excluded
                ? global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_DISPLAY_AFFINITY.WDA_EXCLUDEFROMCAPTURE
                : global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_DISPLAY_AFFINITY.WDA_NONE);
    }
}
