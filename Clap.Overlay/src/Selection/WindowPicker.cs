using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Clap.Core;
using Clap.Platform;
using Clap.Platform.Input;
using Windows.Win32;

namespace Clap.Overlay.Selection;

/// <summary>
/// The window-under-cursor picker for Window capture and, with a viewport picker,
/// for picking a scrolling area inside a window.
/// </summary>
public sealed class WindowPicker
{
    /// <summary>The running picker, or null between selections. At most one.</summary>
    public static WindowPicker? Current { get; private set; }

    public bool IsLive => _hook is not null;

    /// <summary>One panel per monitor — diagnostics, and the tests find every bar here.</summary>
    public IReadOnlyList<PickerPanel> Panels => _panels;

    static readonly Stopwatch Uptime = Stopwatch.StartNew();

    /// <summary>
    /// How long a window whose scrolling area is not ready yet is left to settle
    /// before asking again.
    /// </summary>
    const double SettleSeconds = 0.4;

    [DllImport("user32.dll")]
    static extern bool MessageBeep(uint type);

    /// <summary>
    /// Begins the picker: one panel per monitor, over each one's bounds ∩
    /// <see cref="SelectionOptions.LimitTo"/>.
    /// </summary>
    public static WindowPicker Begin(
        PickerOptions picker, Action<WindowChoice?> completion, SelectionOptions options)
    {
        // Starting a new picker ends any running one with a null result first, keeping at most one
        // Current.
        Current?.Finish(null);
        var w = new WindowPicker(picker, completion, options);
        Current = w;
        w.Show();
        return w;
    }

    /// <summary>Ends the running picker with nothing chosen, from outside the picker.</summary>
    public static void Cancel() => Current?.Finish(null);

    readonly PickerOptions _picker;
    readonly Action<WindowChoice?> _completion;
    readonly SelectionOptions _options;
    readonly PickerPurpose _purpose;
    readonly ShadowChoice _shadow;
    readonly List<PickerPanel> _panels = [];
    IReadOnlyList<WindowChoice> _windows = [];
    WindowChoice? _hovered;
    CGPoint _mouse;
    InputHook? _hook;
    Timer? _modifierTimer;
    (bool Ctrl, bool Alt)? _testModifiers;
    bool _viewportMode;
    bool _altHeld;

    // Per window: its app name, whether it is chrome, the scrolling areas found,
    // whether it has none, its main area and where that was asked, and when a
    // lookup that was not ready may be asked again.
    readonly Dictionary<nint, string> _names = [];
    readonly Dictionary<nint, bool> _isChrome = [];
    readonly HashSet<uint> _altDown = [];
    readonly Dictionary<nint, List<FoundViewport>> _found = [];
    readonly HashSet<nint> _noViewport = [];
    readonly Dictionary<nint, FoundViewport> _mainArea = [];
    readonly Dictionary<nint, CGPoint> _mainAreaSpot = [];
    readonly Dictionary<nint, double> _notBefore = [];

    bool _asking;
    (CGPoint At, WindowChoice Window)? _waiting;
    bool _clickWaiting;
    FoundViewport? _shown;

    WindowPicker(PickerOptions picker, Action<WindowChoice?> completion, SelectionOptions options)
    {
        _picker = picker;
        _completion = completion;
        _options = options;
        _purpose = picker.Purpose;
        // Shadow choices apply only to Window capture; other purposes always get NotOffered.
        _shadow = _purpose is PickerPurpose.Window ? picker.Shadow : new ShadowChoice.NotOffered();
    }

    void Show()
    {
        _windows = _picker.Windows();
        foreach (var m in _options.Monitors())
        {
            // A monitor entirely outside LimitTo yields a null or empty intersection and gets no
            // panel.
            var r = _options.LimitTo is { } limit ? m.Bounds.Intersection(limit) : m.Bounds;
            if (!r.IsNull && !r.IsEmpty)
                _panels.Add(new PickerPanel(this, m, r.Integral, _options.LiveInput, _options.Post));
        }

        if (_options.LiveInput)
        {
            // Escape cancels, and a capture's screenshot shadow needs the alt key
            // without it reaching the app under the picker. No pointer rule: clicks
            // come from the panel (its focus request is what raises it).
            var swallow = new HashSet<uint> { 0x1BU }; // Escape
            // Alt is swallowed only when the screenshot shadow is offered, since only then does
            // Alt mean something to the picker.
            if (_shadow is ShadowChoice.Screenshot) swallow.UnionWith(Keys.AltKeys);
            try
            {
                _hook = InputHook.Start(
                    new InputRules { Mouse = false, SwallowKeys = swallow },
                    _options.Post,
                    null,
                    HandleKey);
                _hook.Lost += why =>
                {
                    Log.Warn("selection", $"window picker: input hooks lost ({why})");
                    Finish(null);
                };
            }
            catch (Exception e) when (e is InvalidOperationException or TimeoutException)
            {
                // No keyboard hook: Escape is the panel's to handle.
                Log.Error("selection", "window picker: no keyboard hook", e);
            }

            // A timer, not key events: a modifier can move while its key is not
            // ours to see. Ticks race Stop, hence the ends-once guard.
            _modifierTimer = new Timer(
                _ => _options.Post(() =>
                {
                    // The timer callback runs off the UI thread and is posted; a tick that lands
                    // after Finish must not touch a picker that is no longer current.
                    if (ReferenceEquals(Current, this)) Modifiers(ReadModifiers());
                }),
                null,
                TimeSpan.FromMilliseconds(50),
                TimeSpan.FromMilliseconds(50));
        }
        foreach (var p in _panels) p.Show();

        var (ctrl, alt) = ReadModifiers();
        // Non-Window purposes always start in viewport mode; Window capture starts in it only if
        // Ctrl is already held.
        _viewportMode = _purpose is not PickerPurpose.Window || ctrl;
        _altHeld = alt;

        // Start from where the cursor is now.
        PInvoke.GetCursorPos(out var pt);
        Update(new CGPoint(pt.X, pt.Y));
        Log.Info("selection",
            $"window picker: {_windows.Count} window(s) on {_panels.Count} monitor(s)" +
            (IsLive ? "" : " (test input)"));
    }

    /// <summary>Whether Ctrl and Alt are held now — queried, not tracked, so key-up
    /// changes never need canceling.</summary>
    (bool Ctrl, bool Alt) ReadModifiers()
    {
        if (_testModifiers is { } t) return t;
        if (!_options.LiveInput) return (false, false);
        // Alt counts as held if the hook saw it go down, since swallowed Alt keys may not show in
        // the queried state.
        return (Keys.IsDown(0x11U), _altDown.Count > 0 || Keys.IsDown(0x12U)); // Ctrl, Alt
    }

    /// <summary>Forces modifier state, for tests with no key hook.</summary>
    public void SetModifiersForTesting(bool ctrl, bool alt)
    {
        _testModifiers = (ctrl, alt);
        Modifiers((ctrl, alt));
    }

    public void HandleKey(KeyInput e)
    {
        if (!ReferenceEquals(Current, this)) return;
        if (e.Vk == 0x1BU) { if (e.Down) Finish(null); return; }
        if (Keys.AltKeys.Contains(e.Vk))
        {
            if (e.Down) _altDown.Add(e.Vk); else _altDown.Remove(e.Vk);
            Modifiers(ReadModifiers());
        }
    }

    internal void Modifiers((bool Ctrl, bool Alt) flags)
    {
        // Only Window captures react to modifiers; other purposes are always in viewport mode.
        if (_purpose is not PickerPurpose.Window) return;
        // Nothing changed, so skip the refresh; the 50 ms timer calls this constantly.
        if (flags.Ctrl == _viewportMode && flags.Alt == _altHeld) return;
        _altHeld = flags.Alt;
        if (flags.Ctrl != _viewportMode)
        {
            _viewportMode = flags.Ctrl;
            // Entering viewport mode forgets windows marked as having no area, so holding Ctrl
            // again retries them.
            if (flags.Ctrl) _noViewport.Clear();
        }
        Refresh();
    }

    public void Update(CGPoint mouse)
    {
        if (!ReferenceEquals(Current, this)) return;
        _mouse = mouse;
        // The first window in the list containing the point is hovered, so the list order decides
        // overlapping windows.
        _hovered = _windows.FirstOrDefault(w => w.Frame.Contains(mouse));
        if (_hovered is { } h && !_names.ContainsKey(h.Hwnd))
            _names[h.Hwnd] = WindowList.AppName(h.Hwnd, h.Pid);
        Refresh();
    }

    bool Chrome(WindowChoice w)
    {
        if (_isChrome.TryGetValue(w.Hwnd, out var c)) return c;
        var v = _picker.IsChrome(w);
        _isChrome[w.Hwnd] = v;
        return v;
    }

    static double Area(CGRect r) => (double)r.Width * r.Height;

    void Refresh()
    {
        ViewportHint hint = new ViewportHint.Off();
        FoundViewport? found = null;

        if (_viewportMode && _hovered is { } hovered)
        {
            if (_purpose is not PickerPurpose.Window && Chrome(hovered))
                hint = new ViewportHint.Chrome();
            else
            {
                if (_found.TryGetValue(hovered.Hwnd, out var list)
                    && list.Where(v => v.Rect.Contains(_mouse)).OrderBy(v => Area(v.Rect)).FirstOrDefault() is { } got)
                {
                    found = got;
                }
                else if (_noViewport.Contains(hovered.Hwnd))
                    hint = new ViewportHint.None();
                else if (_mainArea.TryGetValue(hovered.Hwnd, out var main)
                    && _mainAreaSpot.TryGetValue(hovered.Hwnd, out var spot)
                    && spot.DistanceTo(_mouse) < 24 * hovered.Scale)
                {
                    found = main;
                }
                else if (_notBefore.TryGetValue(hovered.Hwnd, out var retry)
                    && Uptime.Elapsed.TotalSeconds < retry)
                {
                    hint = new ViewportHint.Searching();
                }
                else
                {
                    Ask(_mouse, hovered);
                    // While the new lookup runs, keep showing the area already shown for this
                    // window, or its main area, so the highlight does not flicker off.
                    if (_shown is { Window: var w } shown && w == hovered.Hwnd) found = shown;
                    else if (_mainArea.TryGetValue(hovered.Hwnd, out var prev)) found = prev;
                    else hint = new ViewportHint.Searching();
                }
            }
        }

        if (found is { } f)
        {
            if (_hovered is not null)
            {
                var px = ((int)CGMath.Rounded(f.Rect.Width), (int)CGMath.Rounded(f.Rect.Height));
                hint = f.Scroll switch
                {
                    null => new ViewportHint.Found(px.Item1, px.Item2),
                    ViewportScroll.Ready => new ViewportHint.Scrolls(px.Item1, px.Item2),
                    ViewportScroll.Problem p => new ViewportHint.Problem(p.Message),
                    _ => new ViewportHint.Chrome(),
                };
            }
        }
        else if (hint is ViewportHint.None && _purpose is not PickerPurpose.Window)
            hint = new ViewportHint.Problem(_picker.NoScrollAreaMessage);
        _shown = found;

        var shadow = _shadow.Hint(_altHeld, _viewportMode);
        var pill = _hovered is { } w2
            ? _picker.Pill(
                _names.GetValueOrDefault(w2.Hwnd, ""),
                (int)CGMath.Rounded(w2.Frame.Width),
                (int)CGMath.Rounded(w2.Frame.Height),
                hint, _purpose, shadow)
            : null;
        foreach (var panel in _panels)
            panel.Show(_hovered, found?.Rect, pill);
    }

    void Ask(CGPoint point, WindowChoice w)
    {
        // Only one lookup runs at a time; a hover during it replaces any earlier queued one, so
        // only the latest is asked about when the answer arrives.
        if (_asking) { _waiting = (point, w); return; }
        _asking = true;
        var finder = _picker.Viewports;
        Task.Run(() =>
        {
            ViewportLookup result;
            try { result = finder.Find(point, w); }
            catch (Exception e)
            {
                Log.Warn("selection", "viewport lookup: " + e.Message);
                result = new ViewportLookup.None();
            }
            _options.Post(() => Answered(result, point, w));
        });
    }

    /// <summary>
    /// A lookup's answer, back on the UI thread: no area, not ready yet, or an
    /// area found for this window. A queued hover is then asked about in turn, and
    /// a click that waited for the answer is carried out.
    /// </summary>
    void Answered(ViewportLookup result, CGPoint point, WindowChoice w)
    {
        // Cleared before the Current check so a stale answer cannot leave the flag stuck, though a
        // finished picker does nothing further.
        _asking = false;
        if (!ReferenceEquals(Current, this)) return;
        switch (result)
        {
            case ViewportLookup.None _:
                _noViewport.Add(w.Hwnd);
                break;
            case ViewportLookup.NotYet:
                // A not-ready window is left alone for SettleSeconds. The 420 ms delay is slightly
                // longer, so the refresh it posts finds the retry time passed and asks again.
                _notBefore[w.Hwnd] = Uptime.Elapsed.TotalSeconds + SettleSeconds;
                // Once more when the scroll machinery has had its time.
                Task.Delay(420).ContinueWith(_ => _options.Post(() =>
                {
                    if (ReferenceEquals(Current, this)) Refresh();
                }), TaskScheduler.Default);
                break;
            case ViewportLookup.Found f:
                var found = new FoundViewport(w.Hwnd, f.Rect, f.Scroll);
                if (!_found.TryGetValue(w.Hwnd, out var list)) _found[w.Hwnd] = list = [];
                list.Add(found);
                // An area that does not contain the point it was asked about is taken as the
                // window's main area, remembered with that point so later hovers near it reuse it
                // instead of asking again.
                if (!found.Rect.Contains(point))
                {
                    _mainArea[w.Hwnd] = found;
                    _mainAreaSpot[w.Hwnd] = point;
                }
                break;
        }
        if (_waiting is { } waiting)
        {
            _waiting = null;
            bool covered = _found.TryGetValue(waiting.Window.Hwnd, out var list)
                           && list.Any(f => f.Rect.Contains(waiting.At));
            bool beyond = _mainAreaSpot.TryGetValue(waiting.Window.Hwnd, out var spot)
                          && spot.DistanceTo(waiting.At) < 24 * waiting.Window.Scale;
            // Only re-ask for a queued hover still in viewport mode that no known area covers,
            // that is not near the spot the main area was found from, and whose window has not
            // already been found to have no area.
            if (_viewportMode && !covered && !beyond
                && !_noViewport.Contains(waiting.Window.Hwnd))
                Ask(waiting.At, waiting.Window);
        }
        Refresh();
        // A click that waited is carried out only once no further lookup was started by the queued
        // hover, so Select sees the final answer.
        if (_clickWaiting && !_asking)
        {
            _clickWaiting = false;
            Select();
        }
    }

    static void Beep() => MessageBeep(0xFFFFFFFF);

    public void Select()
    {
        if (!ReferenceEquals(Current, this)) return;
        if (_hovered is not { } hovered)
        {
            // A window capture ends with nothing; a Full Screen one stays put —
            // but says the selection is not there.
            if (_purpose is PickerPurpose.Window) Finish(null);
            else Beep();
            return;
        }
        var c = hovered with { App = _names.GetValueOrDefault(hovered.Hwnd, "") };
        // Outside viewport mode the window itself is chosen, with the shadow dropped unless the
        // Alt state keeps it.
        if (!_viewportMode) { Finish(c with { NoShadow = !_shadow.KeepsShadow(_altHeld) }); return; }
        if (_purpose is not PickerPurpose.Window && Chrome(c)) { Finish(c with { Scroll = new ViewportScroll.Chrome() }); return; }
        if (_shown is { } shown && shown.Window == c.Hwnd)
        {
            // For non-Window purposes only an area that scrolls is accepted; anything else beeps
            // and stays open.
            if (_purpose is not PickerPurpose.Window && shown.Scroll is not ViewportScroll.Ready)
            {
                // Already told why on the pill; wants neither a cut nor an endless wait.
                Beep();
                return;
            }
            Finish(c with { Viewport = shown.Rect, Scroll = shown.Scroll });
            return;
        }
        // A lookup is still running for this hover, so the click is held until its answer arrives
        // or 600 ms pass.
        if (_asking)
        {
            // A click can outpace the lookup its hover asked for; the panel raised
            // itself for this click and finishes off the same.
            _clickWaiting = true;
            // If the answer is slow, a Window capture takes the hovered window as it is.
            Task.Delay(600).ContinueWith(_ => _options.Post(() =>
            {
                if (!_clickWaiting || !ReferenceEquals(Current, this)) return;
                _clickWaiting = false;
                // After the timeout only a Window capture finishes, with the plain hovered window;
                // other purposes keep waiting for a click.
                if (_purpose is PickerPurpose.Window)
                {
                    if (_hovered is { } h)
                        Finish(h with { App = _names.GetValueOrDefault(h.Hwnd, "") });
                }
            }), TaskScheduler.Default);
            return;
        }
        // A capture with no scrolling area offers none, as the hover hint says —
        // an empty region and a failing aim are made audible, not silent.
        if (_purpose is not PickerPurpose.Window) { Beep(); return; }
        Finish(c);
    }

    /// <summary>The panel's click: force the modifiers seen at press, then select.</summary>
    public void Clicked(CGPoint at)
    {
        if (!ReferenceEquals(Current, this)) return;
        // Modifiers and position are re-read at the click so the choice matches the state at
        // press, not the last timer tick.
        Modifiers(ReadModifiers());
        Update(at);
        Select();
    }

    void Finish(WindowChoice? result)
    {
        // Finish runs at most once: the first call clears Current and later calls return here.
        if (!ReferenceEquals(Current, this)) return;
        Current = null;
        _modifierTimer?.Dispose();
        _modifierTimer = null;
        _hook?.End();
        foreach (var p in _panels) p.Close(_options.Post);
        _panels.Clear();
        // Unless a scrolling capture follows, the apps the lookups touched are restored.
        if (result?.Scroll is not ViewportScroll.Ready)
        {
            var f = _picker.Viewports;
            // Restoring runs off the UI thread, and its failures are logged rather than thrown
            // into the completion.
            Task.Run(() =>
            {
                try { f.RestoreApps(); }
                catch (Exception e)
                {
                    Log.Warn("selection", "viewport restore: " + e.Message);
                }
            });
        }
        // The completion is called last, after Current is cleared, so it may begin another picker.
        _completion(result);
    }

    /// <summary>What the picture shows, as the test harness reads it.</summary>
    public PickerState State()
    {
        bool live = IsLive;
        var mouse = _mouse;
        var hovered = _hovered?.Hwnd;
        var frame = _hovered?.Frame;
        var hoveredApp = _hovered is { } h ? _names.GetValueOrDefault(h.Hwnd, "") : null;
        var viewport = _shown?.Rect;
        bool vm = _viewportMode;
        bool noShadow = !_shadow.KeepsShadow(_altHeld);
        var pill = _panels.FirstOrDefault()?.PillText;
        // Panels has been cleared after Finish, so this list is empty then.
        IReadOnlyList<nint> panels = [.. _panels.Select(p => (nint)p.Handle)];
        return new PickerState(
            live, mouse, hovered, frame, hoveredApp, viewport, vm, noShadow, pill, panels);
    }

    sealed record FoundViewport(nint Window, CGRect Rect, ViewportScroll? Scroll);
}
