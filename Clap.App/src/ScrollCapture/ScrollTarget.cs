using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Clap.Core;
using Clap.Overlay.Selection;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;

namespace Clap.App.ScrollCapture;

// A scroller in another app, found and moved through UI Automation's ScrollPattern.
public sealed class ScrollTarget : IScrollArea
{
    private readonly IUIAutomationElement _element;
    private readonly IUIAutomationScrollPattern _pattern;

    // Limits on the walk through the app window's tree - not the whole desktop - when
    // nothing near the grab point scrolls.
    private const int WindowElements = 800;
    private const int WindowDepth = 20;
    private static readonly TimeSpan WindowTime = TimeSpan.FromSeconds(0.6);
    private static IUIAutomation2? _client;
    private static IUIAutomationTreeWalker? _walker;

    public CGRect Rect { get; }
    public CGRect Window { get; }
    public nint Hwnd { get; }
    public int Pid { get; }
    public double Scale { get; }
    public string ControlType { get; }
    public string Framework { get; }
    public IViewportFinder? Finder { get; init; }

    /// <summary>
    /// Offsets read from Chrome scrollers can trail the view just after a scroll.
    /// </summary>
    public bool OffsetsLag => Framework is "Chrome";
    public string Subject => ControlType is "Document" && Framework is "Chrome" ? "page" : "";

    public CGRect RectInWindow => new(
        Rect.MinX - Window.MinX,
        Rect.MinY - Window.MinY,
        Rect.Width,
        Rect.Height);

    public double ViewHeight => Rect.Height / Scale;

    private ScrollTarget(IUIAutomationElement element, IUIAutomationScrollPattern pattern,
        CGRect rect, WindowChoice window, string controlType, string framework)
    {
        _element = element;
        _pattern = pattern;
        Rect = rect; Window = window.Frame; Hwnd = window.Hwnd; Pid = window.Pid;
        // A scale of zero or below is taken as 1, so ViewHeight never divides by zero.
        Scale = window.Scale > 0 ? window.Scale : 1;
        ControlType = controlType; Framework = framework;
    }

    public static ViewportScroll Check(object element, CGRect rect, WindowChoice window,
        IViewportFinder? finder = null, Action? woke = null)
    {
        // The overlay never takes a scroller from its own process.
        if (window.Pid == Environment.ProcessId) return Problem(ScrollTargetProblem.ClapsOwn);
        // The overlay never takes a scroller from its own process.
        if (element is not IUIAutomationElement e) return Problem(ScrollTargetProblem.NoScrollArea);
        try
        {
            // From the grab's own element first, then from the whole window's tree.
            var found = Scroller(e, rect) ?? InWindow(window.Hwnd, rect, woke);
            if (found is not (var scroller, var pattern))
                return Problem(ScrollTargetProblem.NoScrollArea);

            // A negative or NaN percent means the scroller has no usable vertical position, so the
            // target is refused rather than kept.
            if (ReadValue(() => pattern.CurrentVerticalScrollPercent) is not { } percent || percent < 0 || double.IsNaN(percent))
                return Problem(ScrollTargetProblem.CantScroll);

            // The element's frame, or the grab where it can't be read, kept inside the
            // window's client area and frame; the grab stands where nothing is left.
            return new ViewportScroll.Ready(new ScrollTarget(scroller, pattern,
                (Bounds(scroller) ?? rect).Integral
                .Intersection(ClientArea(window.Hwnd) ?? window.Frame)
                .Intersection(window.Frame) is { IsNull: false, IsEmpty: false } frame ? frame : rect,
                window,
                ControlTypeName(ReadValue(() => scroller.CurrentControlType)),
                Read(() => scroller.CurrentFrameworkId.ToString()) ?? ""){ Finder = finder });
        }
        catch (Exception exception) when (Unanswered(exception))
        {
            Log.Warn("scroll", $"scroll target: {exception.Message}");
            return Problem(ScrollTargetProblem.NoScrollArea);
        }
    }

    private static ViewportScroll.Problem Problem(ScrollTargetProblem problem) => new(problem.Message());

    // The window's client area on screen; null where it can't be read, and the
    // window's frame stands then.
    private static CGRect? ClientArea(nint hwnd)
    {
        var h = new HWND(hwnd);
        var origin = new Point(0, 0);
        return PInvoke.GetClientRect(h, out var area) && area.right > area.left && area.bottom > area.top
            && PInvoke.ClientToScreen(h, ref origin)
            ? new CGRect(origin.X, origin.Y, area.right - area.left, area.bottom - area.top)
            : null;
    }

    // The element under the grab if it scrolls, else one of its nearest three ancestors
    // no larger than a quarter again of the grab, else a descendant a few levels down
    // that covers most of the grab.
    private static (IUIAutomationElement, IUIAutomationScrollPattern)? Scroller(
        IUIAutomationElement e, CGRect rect)
    {
        if (Vertical(e) is { } p) return (e, p);

        var walker = Walker();
        var up = e;
        for (int i = 0; i < 3 && walker != null; i++)
        {
            up = Read(() => walker.GetParentElement(up));
            if (up == null) break;
            // The climb stops at the first ancestor with no readable frame or more than 1.25 times
            // the grab's area; for a 400×300 grab, anything over 150,000 square pixels ends it.
            if (Bounds(up) is not { } u || u.Width * u.Height > rect.Width * rect.Height * 1.25)
                break;
            if (Vertical(up) is { } q) return (up, q);
        }
        if (walker == null) return null;

        var queue = new Queue<(IUIAutomationElement node, int depth)>();
        queue.Enqueue((e, 0));
        int examined = 0;
        // At most 120 elements, down to four levels, are looked at before the whole-window walk
        // takes over.
        while (queue.Count > 0 && examined < 120)
        {
            var (node, depth) = queue.Dequeue();
            examined++;
            // The grab's own element was already tried above, so the search skips it; a descendant
            // must cover at least 0.8 of the grab's area.
            if (examined > 1 && Bounds(node) is { } b
                && b.Width * b.Height >= rect.Width * rect.Height * 0.8
                && Vertical(node) is { } r)
                return (node, r);
            if (depth < 4)
                for (var child = Read(() => walker.GetFirstChildElement(node));
                    child != null; child = Read(() => walker.GetNextSiblingElement(child)))
                    queue.Enqueue((child, depth + 1));
        }
        return null;
    }

    // Walks the app window's tree, within the limits above, for a scroller that covers
    // the grab. Web pages it passes that don't cover the grab are read once, which can
    // wake their content, and the caller is told so.
    private static (IUIAutomationElement, IUIAutomationScrollPattern)? InWindow(
        nint hwnd, CGRect rect, Action? woke)
    {
        if (Client() is not { } uia || Read(() => uia.ElementFromHandle(new HWND(hwnd))) is not { } root)
            return null;
        // The raw view is walked here, unlike the control view the near search uses, so elements
        // that view leaves out can still be reached.
        if (Read(() => uia.RawViewWalker) is not { } walker) return null;
        var given = Stopwatch.StartNew();
        var queue = new Queue<(IUIAutomationElement node, int depth)>();
        queue.Enqueue((root, 0));
        int examined = 0;
        int found = 0;
        while (queue.Count > 0 && examined < WindowElements && given.Elapsed < WindowTime)
        {
            var (node, depth) = queue.Dequeue();
            examined++;
            var frame = Bounds(node);
            // A Chrome document with no class name: the web page itself.
            bool document = ReadValue(() => node.CurrentControlType)
                is UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId
                && Read(() => node.CurrentFrameworkId.ToString()) == "Chrome"
                && Read(() => node.CurrentClassName.ToString()) is null or "";
            // The scroller must overlap the grab on four fifths of each area, so a small inner
            // scroller or a much larger outer one is passed over.
            if (frame is { } b && Covers(b, rect))
                if (Vertical(node) is { } p)
                    return (node, p);
            // Reading the name of a web page that doesn't cover the grab can wake its content; the
            // count makes the caller be told once, after the walk.
            if (document && (frame is not { } shown || !Covers(shown, rect)))
            {
                Read(() => node.CurrentName.ToString());
                found++;
            }
            // A web page's children are skipped when its frame can be read, and so is any subtree
            // whose frame misses the grab, keeping the walk within its element and time limits.
            if (depth < WindowDepth && (!document || frame == null)
                && (frame is not { } reach || reach.Intersects(rect)))
                for (var child = Read(() => walker.GetFirstChildElement(node));
                    child != null; child = Read(() => walker.GetNextSiblingElement(child)))
                    queue.Enqueue((child, depth + 1));
        }
        if (found > 0) woke?.Invoke();
        return null;
    }

    private const int Attempts = 3;

    // Whether the frame and the viewport overlap on at least four fifths of each.
    private static bool Covers(CGRect frame, CGRect viewport)
    {
        var meet = frame.Intersection(viewport);
        // A null or empty overlap never covers, which also keeps the area tests off empty
        // rectangles.
        if (meet.IsNull || meet.IsEmpty) return false;
        double area = meet.Width * meet.Height;
        return area >= viewport.Width * viewport.Height * 0.8
            && area >= frame.Width * frame.Height * 0.8;
    }

    private static IUIAutomationScrollPattern? Vertical(IUIAutomationElement e) =>
        Read<object>(() => e.GetCurrentPattern(UIA_PATTERN_ID.UIA_ScrollPatternId)) is IUIAutomationScrollPattern p
        && ReadValue(() => (bool)p.CurrentVerticallyScrollable) == true
            ? p : null;

    // The element's frame, or null where it can't be read or is empty.
    private static CGRect? Bounds(IUIAutomationElement e) =>
        ReadValue(() => e.CurrentBoundingRectangle) is { } b
            && b.right > b.left && b.bottom > b.top
            ? new CGRect(b.left, b.top, b.right - b.left, b.bottom - b.top)
            : null;

    // One automation client for the process rather than one per grab.
    private static IUIAutomation2? Client()
    {
        // The client is created once and kept; a failed creation isn't stored, so the next call
        // tries again.
        if (_client != null) return _client;
        try
        {
            var uia = (IUIAutomation2)new CUIAutomation8();
            // A second at most for connecting and for each call.
            uia.ConnectionTimeout = 1000;
            uia.TransactionTimeout = 1000;
            _client = uia;
            return uia;
        }
        catch (Exception e) when (Unanswered(e)) { return null; }
    }

    private static IUIAutomationTreeWalker? Walker() =>
        _walker ??= Client() is { } uia ? Read(() => uia.ControlViewWalker) : null;

    private static string ControlTypeName(UIA_CONTROLTYPE_ID? id) => id switch
    {
        UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId => "Document",
        UIA_CONTROLTYPE_ID.UIA_PaneControlTypeId => "Pane",
        UIA_CONTROLTYPE_ID.UIA_ListControlTypeId => "List",
        UIA_CONTROLTYPE_ID.UIA_EditControlTypeId => "Edit",
        UIA_CONTROLTYPE_ID.UIA_GroupControlTypeId => "Group",
        UIA_CONTROLTYPE_ID.UIA_CustomControlTypeId => "Custom",
        UIA_CONTROLTYPE_ID.UIA_DataGridControlTypeId => "DataGrid",
        UIA_CONTROLTYPE_ID.UIA_TreeControlTypeId => "Tree",
        UIA_CONTROLTYPE_ID.UIA_TableControlTypeId => "Table",
        not null => ((int)id).ToString(CultureInfo.InvariantCulture),
        _ => "",
    };

    // The faults an automation read or call ends in when the app doesn't answer or
    // the element has gone.
    private static bool Unanswered(Exception e) =>
        e is COMException or InvalidCastException or InvalidComObjectException
            or UnauthorizedAccessException or ArgumentException or TimeoutException;

    private static T? Read<T>(Func<T> read) where T : class
    {
        for (int attempt = 0; ; attempt++)
        {
            try { return read(); }
            catch (Exception e) when (Unanswered(e))
            {
                // Each read is tried up to Attempts times, 15 ms apart; after the last fault null
                // stands for the value, so callers treat a fault like an unreadable property.
                if (attempt + 1 >= Attempts) return null;
                Thread.Sleep(15);
            }
        }
    }

    private static T? ReadValue<T>(Func<T> read) where T : struct
    {
        for (int attempt = 0; ; attempt++)
        {
            try { return read(); }
            catch (Exception e) when (Unanswered(e))
            {
                if (attempt + 1 >= Attempts) return null;
                Thread.Sleep(15);
            }
        }
    }

    // The scroller's own reading: where the view is, as a percent of its height,
    // and how much of it is showing.
    public double? Value =>
        ReadValue(() => _pattern.CurrentVerticalScrollPercent) is { } v
            ? ScrollPatternMaths.Value(v) : null;

    public double? ViewSize => ReadValue(() => _pattern.CurrentVerticalViewSize);

    // Set once a scroll call doesn't return in time; nothing more is sent to it then.
    public bool Stuck { get; private set; }

    // How long a scroll call into the app is waited on.
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(1);

    // Sends the position and reports whether it was taken. A scroller that doesn't
    // take a position outright is stepped there instead.
    public bool Set(double value)
    {
        if (Stuck) return false;
        var percent = ScrollPatternMaths.Percent(value);
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            try
            {
                // The call runs on a pool thread so an app that never answers can't hold this
                // thread past CallTimeout; once it times out the target is marked Stuck and every
                // later Set returns false at once.
                if (!Task.Run(() => _pattern.SetScrollPercent(-1, percent)).Wait(CallTimeout))
                {
                    Stuck = true;
                    Log.Warn("scroll", $"scroll target: the app didn't take a scroll position in {CallTimeout.TotalSeconds:0} s");
                    return false;
                }
                return true;
            }
            catch (AggregateException aggregated) when (aggregated.InnerException is COMException { HResult: unchecked((int)0x80131509) or unchecked((int)0x80004001) })
            {
                return Step(percent);
            }
            catch (AggregateException aggregated) when (aggregated.InnerException is { } fault && Unanswered(fault))
            {
                Thread.Sleep(15);
                continue;
            }
            catch (COMException e) when (e.HResult is unchecked((int)0x80131509) or unchecked((int)0x80004001))
            {
                return Step(percent);
            }
            catch (Exception e) when (Unanswered(e))
            {
                Thread.Sleep(15);
                continue;
            }
        }
        return false;
    }

    // Moves toward the position a page at a time while far from it, then a line at a
    // time, until it is there or the scroller stops moving.
    private bool Step(double percent)
    {
        // The 2000 steps bound the loop for a scroller whose percent keeps changing without ever
        // settling near the target.
        for (int steps = 0; steps < 2000; steps++)
        {
            if (ReadValue(() => _pattern.CurrentVerticalScrollPercent) is not { } now)
                return false;
            // Within a hundredth of a percent counts as arrived; at either end the near-end value
            // is accepted, because a scroller may never report exactly 0 or 100.
            if (System.Math.Abs(now - percent) < 0.01
                || (percent >= 100 && now >= 99.99)
                || (percent <= 0 && now <= 0.01))
                return true;  // at the place asked of - or as close to it as it can get
            var direction = now < percent;
            // More than ten percent away moves a page at a time, so a long distance takes few
            // calls; nearer, lines are used so the view doesn't overshoot by a page.
            var far = System.Math.Abs(now - percent) > 10;
            var amount = direction
                ? (far ? ScrollAmount.LargeIncrement : ScrollAmount.SmallIncrement)
                : (far ? ScrollAmount.LargeDecrement : ScrollAmount.SmallDecrement);
            try
            {
                _pattern.Scroll(ScrollAmount.NoAmount, amount);
            }
            catch (Exception e) when (Unanswered(e))
            {
                return false;
            }
            // A step that leaves the percent unchanged means the scroller is as near as it can
            // get, and that counts as success rather than looping on.
            if (ReadValue(() => _pattern.CurrentVerticalScrollPercent) is { } after
                && System.Math.Abs(after - now) < 1e-9)
                return true;  // nothing moved, however narrow the asking
        }
        return false;
    }

    // Where the view is and how tall the content is, read fresh each time.
    public double? Offset
    {
        get
        {
            if (ReadValue(() => _pattern.CurrentVerticalScrollPercent) is not { } percent
                || ViewSize is not { } size)
                return null;
            return ScrollPatternMaths.Offset(percent, ViewHeight, size);
        }
    }
    public double? ContentHeight
    {
        get
        {
            if (ViewSize is not { } size) return null;
            return ScrollPatternMaths.ContentHeight(ViewHeight, size);
        }
    }

    // Tells a window that is gone (or minimized) from one that is merely quiet.
    public bool WindowIsThere => PInvoke.IsWindow(new HWND(Hwnd))
        && !PInvoke.IsIconic(new HWND(Hwnd));

    public override string ToString() => $"{ControlType}{(Framework.Length > 0 ? " (" + Framework + ")" : "")} {Rect.Width}×{Rect.Height} px at ({Rect.X}, {Rect.Y})";
}
