using System.Linq;
using Clap.Core;
using Clap.Platform;
using Clap.Platform.Input;

namespace Clap.Overlay.Selection;

/// <summary>One completed selection, in screen coordinates, with the monitor the drag began on.</summary>
public sealed record RegionChoice(CGRect Rect, MonitorInfo Monitor);

/// <summary>A snapshot of the running selection: whether input hooks are live, the last
/// pointer position and each panel's state.</summary>
public sealed record RegionState(bool Live, CGPoint Pointer, IReadOnlyList<RegionPanelState> Panels);

/// <summary>
/// The region selector. Each monitor gets a panel; the first press on a panel begins the drag
/// and the release ends it, clamped to that monitor. Live input comes from a low-level hook
/// that swallows the mouse buttons and Escape.
///
/// Escape, a release without a drag, or losing the input hooks cancels.
/// </summary>
public sealed class RegionSelector
{
    private const uint EscapeKey = 27;

    /// <summary>The selector on screen, or null.</summary>
    public static RegionSelector? Current { get; private set; }

    private readonly System.Action<RegionChoice?> _completion;
    private readonly SelectionOptions _options;
    private Clap.Platform.Input.InputHook? _hook;
    private readonly List<RegionPanel> _panels = [];
    private RegionPanel? _active;     // the panel the button went down on
    private CGPoint _pointer;

    public bool IsLive => _hook != null;

    /// <summary>The panels, in the order they were created.</summary>
    public IReadOnlyList<RegionPanel> Panels => _panels;

    /// <summary>Starts a selection, ending any running one first.</summary>
    /// <remarks>The completion runs once with the choice, or with null on cancel or when the
    /// input hooks cannot be installed.</remarks>
    public static RegionSelector Begin(System.Action<RegionChoice?> completion,
        SelectionOptions options)
    {
        // A running selector is finished first, so its completion runs with null before the new
        // selector becomes Current.
        Current?.Finish(null);
        var selector = new RegionSelector(completion, options);
        Current = selector;
        selector.Show();
        return selector;
    }

    /// <summary>Cancels the selection in progress, if any.</summary>
    public static void Cancel() => Current?.Finish(null);

    private RegionSelector(System.Action<RegionChoice?> completion, SelectionOptions options)
    {
        _completion = completion;
        _options = options;
    }

    private void Show()
    {
        foreach (MonitorInfo monitor in _options.Monitors())
        {
            // With LimitTo set, a monitor whose part of the limit is null or empty gets no panel.
            var clipped = _options.LimitTo is { } limited ? monitor.Bounds.Intersection(limited)
                                                          : monitor.Bounds;
            if (clipped is { IsNull: false, IsEmpty: false })
                _panels.Add(new RegionPanel(monitor, clipped.Integral));
        }

        if (_options.LiveInput)
        {
            try
            {
                _hook = Clap.Platform.Input.InputHook.Start(
                    new Clap.Platform.Input.InputRules
                    {
                        SwallowLeft = true,
                        SwallowRight = true,
                        SwallowKeys = new HashSet<uint> { EscapeKey },
                    },
                    _options.Post, HandlePointer, HandleKey);
                // Losing the hook ends the selection as a cancel, because input would otherwise
                // stop reaching the panels.
                _hook.Lost += why =>
                {
                    Log.Warn("selection", $"region selection: input hooks lost ({why})");
                    Finish(null);
                };
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                Log.Error("selection", "region selection: no input hooks", ex);
                // Current is cleared before the completion runs, so a Begin called from that
                // completion starts cleanly.
                Current = null;
                foreach (RegionPanel panel in _panels) panel.Dispose();
                _panels.Clear();
                _completion(null);
                return;
            }
        }

        // Panels are shown only once the hook is installed, so a failed install never puts panels
        // on screen.
        foreach (RegionPanel panel in _panels) panel.Show();

        // Hover starts where the pointer already is
        Windows.Win32.PInvoke.GetCursorPos(out System.Drawing.Point p0);
        _pointer = new CGPoint(p0.X, p0.Y);
        Moved(_pointer);

        Log.Info("selection", $"region selection on {_panels.Count} monitor(s){(IsLive ? "" : " (test input)")}");
    }

    private void Finish(RegionChoice? choice)
    {
        // Makes Finish run once: Escape, a lost hook and a release may each arrive, and only the
        // first reaches the completion.
        if (Current != this) return;
        Current = null;
        // The hook ends before the panels are disposed, so no later event reaches a disposed
        // panel.
        _hook?.End();
        foreach (RegionPanel panel in _panels) { panel.Hide(); panel.Dispose(); }
        _panels.Clear();
        _completion(choice);
    }

    /// <summary>
    /// Where monitor frames overlap, the panel created first wins.
    /// </summary>
    private RegionPanel? PanelAt(CGPoint p) => _panels.FirstOrDefault(panel => panel.Frame.Contains(p));

    private void Moved(CGPoint p)
    {
        foreach (RegionPanel panel in _panels)
            panel.SetHover(panel.Frame.Contains(p) ? panel.ToLocal(p) : null);
    }

    private void Down(CGPoint p)
    {
        RegionPanel? panel = PanelAt(p);
        if (panel == null) return;
        _active = panel;
        panel.Begin(panel.ToLocal(p));
    }

    private void Dragged(CGPoint p)
    {
        var active = _active;
        // With no drag in progress, a move only updates the hover.
        if (active == null) { Moved(p); return; }
        // The drag rides outside a monitor - clamp at its edge; both corners may reach the
        // bounds' edge itself (the whole monitor is a legal selection)
        CGPoint local = active.ToLocal(p);
        local = new CGPoint(CGMath.Clamp(local.X, 0, active.Frame.Width),
                    CGMath.Clamp(local.Y, 0, active.Frame.Height));
        active.Drag(local);
    }

    private void Up()
    {
        var active = _active;
        // A release with no press on a panel, such as one outside every monitor, cancels.
        if (active == null) { Finish(null); return; }

        _active = null;
        CGRect? local = active.End();
        // A null result from the panel's End cancels; otherwise the local rectangle is moved back
        // to screen coordinates by the panel's origin.
        RegionChoice? result = local is { } loc
            ? new RegionChoice(loc.OffsetBy(active.Frame.X, active.Frame.Y), active.Monitor)
            : null;
        Finish(result);
    }

    // ------------------------------------------------------------------------- the hook's entry

    /// <summary>A pointer event for the running selector.</summary>
    public void HandlePointer(PointerInput e)
    {
        // Events still queued after Finish, or meant for a replaced selector, are dropped.
        if (Current != this) return;
        var p = new CGPoint(e.X, e.Y);
        switch (e.Action)
        {
            case PointerAction.Move:
                _pointer = p;
                if (_active == null) Moved(p); else Dragged(p);
                break;
            case PointerAction.Down:
                _pointer = p;
                Down(p);
                break;
            case PointerAction.Up:
                _pointer = p;
                Up();
                break;
            case PointerAction.Cancel:
                Finish(null);
                break;
        }
    }

    /// <summary>A key event for the running selector.</summary>
    public void HandleKey(KeyInput e)
    {
        if (Current != this) return;
        if (e.Down && e.Vk == EscapeKey) Finish(null);
    }

    /// <summary>A snapshot of the selection.</summary>
    public RegionState State()
    {
        bool live = IsLive;
        CGPoint pointer = _pointer;
        return new RegionState(live, pointer,
            [.._panels.Select(p => p.State())]);
    }
}
