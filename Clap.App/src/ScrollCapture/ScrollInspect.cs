/*
 * Builds JSON diagnostics of a window's UI Automation tree for scroll capture, and can prod a
 * window into exposing that tree. Chain walks down from the window root toward a screen point,
 * then does a breadth-first pass that collects scroll-capable elements and text lines for deep
 * nodes. Every provider read goes through Read, so a failing property becomes null instead of
 * aborting the dump. Describe turns each element into one JSON entry. Wake's "listen" mode keeps
 * its automation object in a static field so that registration outlives the call.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;
using Windows.Win32.UI.WindowsAndMessaging;
using Clap.Core;

namespace Clap.App.ScrollCapture;

/// <summary>UIA 树状快照:点处祖先链与可滚动后代的诊断输出。</summary>
internal static class ScrollInspect
{
    /// <summary>枚举被截窗口在给定点处的 UIA 结构:
    ///   ① 点处控件的祖先链:从窗口根开始,每层取包含该点的(最后一个)子元素;
    ///   ② 窗口子树的广度优先枚举(最多 3000 个元素、深度 &lt; 18):
    ///      收集支持滚动模式的元素,并为较深层的文档节点记下一行文字说明。
    ///   输入: hwnd = 被截窗口句柄,point = 屏幕坐标。
    ///   输出: chain = [{depth,type,framework,class,name,provider,hwnd,rect?,vScrollable?,vPercent?,vViewSize?}] (祖先链,根在前)
    ///         scrollers = 枚举中可滚动元素的描述(同 chain 项的字段)
    ///         searched = 枚举到的元素总数(含根)
    ///         deep = 深层节点的文字说明
    /// </summary>
    public static JsonObject Chain(nint hwnd, CGPoint point, int maxDepth = 40)
    {
        // Each Chain call creates its own automation object. The cast to IUIAutomation2 is what
        // exposes the two timeout properties set below.
        var automation = (IUIAutomation2)new CUIAutomation8();
        // 限制跨进程 UIA 调用的等待上限,被截窗口无响应时不至于长时间挂起
        automation.ConnectionTimeout = 2000;
        automation.TransactionTimeout = 2000;
        // The raw view walker returns every element the providers expose, including ones the
        // control and content views would filter out.
        var walker = automation.RawViewWalker;
        var window = automation.ElementFromHandle(new HWND(hwnd));

        // ① 祖先链
        var chain = new JsonArray();
        var current = window;
        // The walk ends after maxDepth levels, or as soon as no child at the current level
        // contains the point, so the chain holds at most maxDepth entries.
        for (var depth = 0; depth < maxDepth && current is not null; depth++)
        {
            chain.Add(Describe(current, depth));
            IUIAutomationElement? next = null;
            IUIAutomationElement? child = Read(() => walker.GetFirstChildElement(current));
            while (child is not null)
            {
                // The hit test is half-open: a child spanning left 0 to right 100 matches X values
                // 0 through 99 but not 100. A child whose rectangle cannot be read never matches.
                RECT? r = Read(() => (RECT?)child.CurrentBoundingRectangle);
                if (r is { } rr && rr.left <= point.X && point.X < rr.right && rr.top <= point.Y && point.Y < rr.bottom)
                    next = child;
                // Later siblings overwrite next, so when several children overlap the point, the
                // last one in sibling order is followed.
                child = Read(() => walker.GetNextSiblingElement(child));
            }
            current = next;
        }

        // ② 窗口子树广度优先枚举
        var scrollers = new JsonArray();
        var deep = new JsonArray();
        var queue = new Queue<(IUIAutomationElement e, int d)>();
        queue.Enqueue((window, 0));
        int searched = 0;
        // searched counts dequeued elements, including the root. Once it reaches 3000, anything
        // still queued is neither counted nor examined.
        while (queue.Count > 0 && searched < 3000)
        {
            var (e, d) = queue.Dequeue();
            searched++;
            // A failed read yields null and a non-bool value fails the pattern match, so only an
            // explicit true adds the element.
            if (Read(() => e.GetCurrentPropertyValue(UIA_PROPERTY_ID.UIA_IsScrollPatternAvailablePropertyId)) is true)
            {
                scrollers.Add(Describe(e, d));
            }

            var controlType = Read(() => (int?)e.CurrentControlType);
            // At depths 11 and 12 only document elements qualify, and from depth 13 on every
            // element does. For example, a button at depth 12 is skipped, but the same button at
            // depth 13 is listed.
            if (d >= 11 && (controlType == (int)UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId || d >= 13))
            {
                deep.Add($"{d} {controlType} '{Read(() => e.CurrentClassName.ToString())}' {Read(() => e.CurrentFrameworkId.ToString())} rect={Describe(e, d)["rect"]?.ToJsonString()} scroll={Read(() => e.GetCurrentPropertyValue(UIA_PROPERTY_ID.UIA_IsScrollPatternAvailablePropertyId))} name='{Read(() => e.CurrentName.ToString())}'");
            }

            // Elements at depth 18 are still examined, but their children are never queued, so the
            // deepest depth recorded is 18.
            if (d < 18)
            {
                IUIAutomationElement? child = Read(() => walker.GetFirstChildElement(e));
                while (child is not null)
                {
                    queue.Enqueue((child, d + 1));
                    child = Read(() => walker.GetNextSiblingElement(child));
                }
            }
        }

        return new JsonObject
        {
            ["kind"] = "inspect",
            ["chain"] = chain,
            ["scrollers"] = scrollers,
            ["searched"] = searched,
            ["deep"] = deep,
        };
    }

    /// <summary>
    /// Asks a window to switch its accessibility tree on, the way a screen reader would, so
    /// Chromium and Electron windows expose their scrollers to UIA:
    ///   "msaa" = an IAccessible for its client area (AccessibleObjectFromWindow),
    ///   "getobject" = WM_GETOBJECT sent straight to it (2 s at most, not to a hung window),
    ///   "listen" = a focus listener registered for the rest of the run, so UIA clients count as listening.
    /// Output: kind, mode, hr (msaa, getobject), listening = UiaClientsAreListening() afterwards.
    /// </summary>
    public static unsafe JsonObject Wake(nint hwnd, string mode)
    {
        // OBJID_CLIENT is -4 as a signed 32-bit value, which is why it is passed through an
        // unchecked int cast as the lParam below.
        const uint OBJID_CLIENT = 0xFFFFFFFC, WM_GETOBJECT = 0x003D, SMTO_ABORTIFHUNG = 0x2;
        var result = new JsonObject { ["kind"] = "wake", ["mode"] = mode };
        switch (mode)
        {
            case "msaa":
                var iidAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
                result["hr"] = AccessibleObjectFromWindow(hwnd, OBJID_CLIENT, in iidAccessible, out var accessible);
                // The object itself is not used, so the reference it returned is released
                // immediately.
                if (accessible != 0) Marshal.Release(accessible);
                break;
            case "getobject":
                nuint answer = 0;
                // hr here records SendMessageTimeout's own return value, which is zero on failure
                // or timeout. The message result written to answer is discarded.
                result["hr"] = (long)SendMessageTimeout(hwnd, WM_GETOBJECT, 0, unchecked((int)OBJID_CLIENT), SMTO_ABORTIFHUNG, 2000, &answer);
                break;
            case "listen":
                // Registration happens at most once per process. Later "listen" calls only report
                // the listening state.
                if (_listening is null)
                {
                    var automation = (IUIAutomation2)new CUIAutomation8();
                    automation.AddFocusChangedEventHandler(null!, new Listener());
                    _listening = automation;
                }
                break;
            default:
                // An unknown mode throws before UiaClientsAreListening is queried. Every valid
                // mode reaches that query.
                throw new ArgumentException("unknown wake mode " + mode);
        }
        result["listening"] = UiaClientsAreListening();
        return result;
    }

    /// <summary>The automation object the "listen" wake registered on; kept so its listener stays registered.</summary>
    private static IUIAutomation2? _listening;

    // 读单个 UIA 属性;提供者抛出的常见 COM/转换异常一律视为缺值。
    private static T? Read<T>(Func<T?> read)
    {
        try
        {
            // Running the getter inside the try catches exceptions thrown by the cross-process
            // call itself. Exception types not in the filter still propagate.
            return read();
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException or UnauthorizedAccessException or InvalidComObjectException)
        {
            // For the nullable result types used here, default is null, which the JSON output
            // writes as null.
            return default;
        }
    }

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(
        nint hwnd, uint objectId,
        in Guid iid, out nint accessible);

    [DllImport("user32.dll")]
    private static unsafe extern nint SendMessageTimeout(
        nint hwnd, uint msg,
        nuint wParam, nint lParam,
        uint flags, uint timeout, nuint* result);

    [DllImport("uiautomationcore.dll")]
    private static extern bool UiaClientsAreListening();

    /// <summary>
    /// Each field is read independently, so any one of them can be null while the others are
    /// filled.
    /// </summary>
    private static JsonObject Describe(IUIAutomationElement e, int depth)
    {
        var obj = new JsonObject
        {
            ["depth"] = depth,
            ["type"] = Read(() => (int?)e.CurrentControlType),
            ["framework"] = Read(() => e.CurrentFrameworkId.ToString()),
            ["class"] = Read(() => e.CurrentClassName.ToString()),
        };
        var name = Read(() => e.CurrentName.ToString());
        // Names longer than 40 characters keep their first 40. For example, a 55-character name
        // loses its last 15, and null stays null.
        obj["name"] = name is { Length: > 40 } ? name[..40] : name;
        var provider = Read(() => e.GetCurrentPropertyValue(UIA_PROPERTY_ID.UIA_ProviderDescriptionPropertyId)?.ToString());
        // Provider descriptions are cut the same way, at 120 characters.
        obj["provider"] = provider is { Length: > 120 } ? provider[..120] : provider;
        obj["hwnd"] = Read(() => (long?)(nint)e.CurrentNativeWindowHandle);
        if (Read(() => (RECT?)e.CurrentBoundingRectangle) is { } r)
        {
            // The rectangle is stored as [left, top, width, height]. For example, a RECT of
            // 10,20,110,70 becomes [10,20,100,50].
            obj["rect"] = new JsonArray(r.left, r.top, r.right - r.left, r.bottom - r.top);
        }
        // The three scroll keys appear only when the pattern object is obtained and cast.
        // Otherwise they are absent rather than null.
        if (Read(() => (object?)e.GetCurrentPattern(UIA_PATTERN_ID.UIA_ScrollPatternId)) is IUIAutomationScrollPattern sp)
        {
            obj["vScrollable"] = Read(() => (bool?)sp.CurrentVerticallyScrollable);
            obj["vPercent"] = Read(() => (double?)sp.CurrentVerticalScrollPercent);
            obj["vViewSize"] = Read(() => (double?)sp.CurrentVerticalViewSize);
        }
        return obj;
    }

    private sealed class Listener : IUIAutomationFocusChangedEventHandler
    {
        /// <summary>
        /// The handler does nothing. Only its registration in Wake matters.
        /// </summary>
        public void HandleFocusChangedEvent(IUIAutomationElement sender) { }
    }
}
