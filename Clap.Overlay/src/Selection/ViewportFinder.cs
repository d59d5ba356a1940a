using System.Runtime.InteropServices;
using System.Diagnostics;
using Clap.Core;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;
using Windows.Win32.UI.WindowsAndMessaging;
using Clap.Platform;

namespace Clap.Overlay.Selection;

/// <summary>
/// Finds the viewport under a point in a window with UI Automation, asking
/// Chromium windows to build their accessibility tree first.
/// <see cref="ViewportSearch"/> has the rules.
/// </summary>
public sealed class ViewportFinder : IViewportFinder
{
    public Func<object, CGRect, ViewportScroll?>? CheckScroll { get; init; }

    /// The longest a single automation request may take.
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(0.15);
    public static readonly TimeSpan BuildingTime = TimeSpan.FromSeconds(3);
    private static readonly Stopwatch Uptime = Stopwatch.StartNew();

    private Automation? _automation;

    public ViewportLookup Find(CGPoint point, WindowChoice window)
    {
        // The automation client is made on the first lookup and reused after.
        var a = _automation ??= new Automation();
        var top = new HWND(window.Hwnd);
        var area = ContentArea(top, window.Frame);
        // True only the first time this window is seen and it has Chromium windows to ask.
        var showing = Expose(window.Hwnd);
        var root = a.Window(top);
        if (root is null) return Nothing(window.Hwnd);
        // A freshly exposed tree is asked a few more times, a little apart,
        // before the main area is taken instead: the first requests can read nothing.
        for (var tried = 0; ; tried++)
        {
            if (ViewportSearch.OnTheWay(root, point, area) is { } found)
                return Found(found.Element, found.Frame);
            // At most five searches, 60 ms apart, and only just after exposing; otherwise one
            // search.
            if (!showing || tried >= 4) break;
            Thread.Sleep(60);
        }
        // Only when nothing lies under the pointer is the largest area taken.
        if (ViewportSearch.MainArea(root, area) is not { } main)
            return Nothing(window.Hwnd);
        return Found(main.Element, main.Frame);
    }

    /// The found frame, with the scroll check for an automation element when
    /// one is set.
    private ViewportLookup.Found Found(IViewportElement element, CGRect rect)
    {
        // The scroll check is only run for automation elements, since it is given the raw
        // automation element.
        return new(rect, CheckScroll is { } check && element is Automation.Element node ? check(node.Uia, rect) : null);
    }

    /// A window's client area in screen coordinates, clipped to its frame;
    /// the frame when there is none.
    private static CGRect ContentArea(HWND hwnd, CGRect frame)
    {
        // An empty or unreadable client rectangle falls back to the whole frame.
        if (!PInvoke.GetClientRect(hwnd, out var c) || c.right <= c.left || c.bottom <= c.top)
            return frame;
        var p = new System.Drawing.Point(0, 0);
        // Client coordinates start at the origin, so converting that point gives the client area's
        // top-left on screen.
        if (!PInvoke.ClientToScreen(hwnd, ref p)) return frame;
        var area = new CGRect(p.X, p.Y, c.right - c.left, c.bottom - c.top).Intersection(frame);
        return area is { IsNull: false, IsEmpty: false } ? area : frame;
    }

    /// A Chromium content area answers nothing while its tree is being
    /// built. The selection asks again while the build has not been given up on.
    private ViewportLookup Nothing(nint hwnd)
        => IsRecent(hwnd) ? new ViewportLookup.NotYet() : new ViewportLookup.None();

    /// Forgets every window, so each one is asked again the next time it is
    /// looked at.
    public void RestoreApps()
    {
        // Both sets are cleared under one lock so seen and asked-at stay in step.
        lock (_lock) { _seen.Clear(); _askedAt.Clear(); }
    }

    private bool IsRecent(nint hwnd)
    {
        lock (_lock)
            return _askedAt.TryGetValue(hwnd, out var at) && Uptime.Elapsed.TotalSeconds - at < BuildingTime.TotalSeconds;
    }

    /// Asks the Chromium windows of a window to build their accessibility
    /// tree, by requesting their IAccessible. Once for each window.
    private bool Expose(nint hwnd)
    {
        // A window is added before asking, so a second lookup never asks again even if this one
        // finds nothing.
        lock (_lock) { if (!_seen.Add(hwnd)) return false; }
        var ids = ChromiumWindows(new HWND(hwnd));
        // A window with no Chromium windows gets no time stamp, so its empty answers give None at
        // once.
        if (ids.Count == 0) return false;
        foreach (var id in ids)
        {
            // Only the request matters; the returned object is released straight away.
            if (AccessibleObjectFromWindow(id, ObjidClient, IAccessibleId, out var accessible) >= 0 && accessible != 0)
                Marshal.Release(accessible);
        }
        // Stamped after the requests, so the three seconds count from when they were made.
        lock (_lock) _askedAt[hwnd] = Uptime.Elapsed.TotalSeconds;
        Log.Info("selection", $"viewport: asked {ids.Count} Chromium window(s) to build their tree");
        return true;
    }

    private static List<nint> ChromiumWindows(HWND top)
    {
        var found = new List<nint>();
        // The top window can be a Chromium widget itself; its render children are collected too.
        if (ClassName(top).StartsWith("Chrome_WidgetWin_", StringComparison.Ordinal)) found.Add(top);
        unsafe
        {
            PInvoke.EnumChildWindows(top, (h, _) =>
            {
                if (ClassName(h) == "Chrome_RenderWidgetHostHWND") found.Add(h);
                return true;
            }, default);
        }
        return found;
    }

    private static unsafe string ClassName(HWND h)
    {
        const int max = 256;
        var name = stackalloc char[max];
        var n = PInvoke.GetClassName(h, name, max);
        // GetClassName returns zero on failure, giving an empty name that matches nothing.
        return new string(name, 0, Math.Max(0, n));
    }

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(nint hwnd, uint objectId, in Guid iid, out nint accessible);
    private const uint ObjidClient = unchecked((uint)-4);
    private static readonly Guid IAccessibleId = new("618736E0-3C3D-11CF-810C-00AA00389B71");

    private readonly object _lock = new();
    /// The windows exposed so far.
    private readonly HashSet<nint> _seen = new();
    /// When they were exposed, in seconds of uptime.
    private readonly Dictionary<nint, double> _askedAt = new();

    /// The UI Automation client, with a cache request for the properties the
    /// search reads.
    private sealed class Automation
    {
        public Automation()
        {
            _uia = (IUIAutomation2)new CUIAutomation8();
            // Both timeouts are 150 ms, so an unresponsive window cannot hold a lookup long.
            _uia.ConnectionTimeout = _uia.TransactionTimeout = (uint)ReadTimeout.TotalMilliseconds;
            _cache = _uia.CreateCacheRequest();
            // Only these properties are read, and only from the cache, so reading a node makes no
            // further cross-process calls.
            foreach (var id in (UIA_PROPERTY_ID[])[UIA_PROPERTY_ID.UIA_BoundingRectanglePropertyId, UIA_PROPERTY_ID.UIA_ControlTypePropertyId, UIA_PROPERTY_ID.UIA_IsOffscreenPropertyId, UIA_PROPERTY_ID.UIA_IsScrollPatternAvailablePropertyId, UIA_PROPERTY_ID.UIA_ScrollVerticallyScrollablePropertyId])
                _cache.AddProperty(id);
            _all = _uia.CreateTrueCondition();
        }

        public sealed class Element(Automation owner, IUIAutomationElement element) : IViewportElement
        {
            public IUIAutomationElement Uia => element;
            private bool _read;
            private ViewportNode? _node;

            public ViewportNode? Node
            {
                get
                {
                    // A node is read once; a failed or offscreen read stays null for this element.
                    if (_read) return _node;
                    _read = true;
                    try
                    {
                        if (element.CachedIsOffscreen) return null;
                        var r = element.CachedBoundingRectangle;
                        // Elements with no area are skipped as though offscreen.
                        if (r.right <= r.left || r.bottom <= r.top) return null;
                        _node = new ViewportNode(Role(), new CGRect(r.left, r.top, r.right - r.left, r.bottom - r.top));
                    }
                    catch (Exception e) when (Unanswered(e)) { }
                    return _node;
                }
            }

            private ViewportRole Role()
            {
                // Scrollable only when vertical scrolling is possible; horizontal scrolling alone
                // falls to the control type.
                if (element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_IsScrollPatternAvailablePropertyId) is true
                    && element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_ScrollVerticallyScrollablePropertyId) is true)
                    return ViewportRole.ScrollArea;
                return element.CachedControlType switch
                {
                    UIA_CONTROLTYPE_ID.UIA_EditControlTypeId or UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId => ViewportRole.WebArea,
                    UIA_CONTROLTYPE_ID.UIA_CustomControlTypeId or UIA_CONTROLTYPE_ID.UIA_GroupControlTypeId or UIA_CONTROLTYPE_ID.UIA_PaneControlTypeId => ViewportRole.Group,
                    _ => ViewportRole.Other,
                };
            }

            public IReadOnlyList<IViewportElement> Children()
            {
                try
                {
                    // Children come with the same cache, so their nodes need no further requests.
                    var found = element.FindAllBuildCache(TreeScope.TreeScope_Children, owner._all, owner._cache);
                    if (found is null) return Array.Empty<IViewportElement>();
                    var count = found.Length;
                    var children = new IViewportElement[count];
                    for (var i = 0; i < count; i++)
                        children[i] = new Element(owner, found.GetElement(i));
                    return children;
                }
                catch (Exception e) when (Unanswered(e))
                {
                    return Array.Empty<IViewportElement>();
                }
            }
        }

        private readonly IUIAutomation2 _uia;
        private readonly IUIAutomationCacheRequest _cache;
        private readonly IUIAutomationCondition _all;

        public IViewportElement? Window(HWND hwnd)
        {
            try { return new Element(this, _uia.ElementFromHandleBuildCache(hwnd, _cache)); }
            catch (Exception e) when (Unanswered(e))
            {
                Log.Warn("selection", $"viewport: no automation element for the window ({e.Message})");
                return null;
            }
        }

        /// <summary>
        /// These exceptions mean the element or window did not answer; any other still propagates.
        /// </summary>
        private static bool Unanswered(Exception e) => e is COMException or InvalidCastException or InvalidComObjectException or UnauthorizedAccessException or ArgumentException;
    }
}
