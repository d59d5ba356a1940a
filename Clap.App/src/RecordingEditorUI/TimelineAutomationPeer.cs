using System.Runtime.InteropServices;
using Windows.Foundation;
using Microsoft.UI.Xaml.Automation;
using Clap.Core;
using static Clap.Core.RecordingTimeline;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;

namespace Clap.App.RecordingEditorUI;

/// <summary>The timeline's items for UI Automation: the view is a group with one child peer per
/// accessible element the timeline reports. Child peers are reused between requests and their elements
/// are re-read each time the children are asked for.</summary>
internal sealed class TimelineAutomationPeer : FrameworkElementAutomationPeer
{
    internal TimelineView View { get; }

    internal TimelineAutomationPeer(TimelineView view) : base(view) => View = view;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
    protected override string GetClassNameCore() => nameof(TimelineView);

	readonly List<TimelineElementPeer> _children = [];

	protected override IList<AutomationPeer> GetChildrenCore()
    {
        var elements = View.Timeline.AccessibilityChildren();
        while (_children.Count < elements.Count) _children.Add(new TimelineElementPeer(this));
        if (_children.Count > elements.Count) _children.RemoveRange(elements.Count, _children.Count - elements.Count);
        for (int i = 0; i < elements.Count; i++) _children[i].Element = elements[i];
        // A copy is returned, so later trimming of the list does not alter what was handed out.
        return [.._children];
    }

    /// <summary>The control's own bounds in screen coordinates.</summary>
    internal Rect OwnBounds() => GetBoundingRectangleCore();

    /// <summary>Machine identifier: the label's first word, lower-cased and hyphen-free, followed by its
    /// second word when there is one ("editor.timeline.mark.3").</summary>
    internal static string Id(string label)
    {
        // Only the text before the first comma counts; "Mark 3, 00:05" gives
        // editor.timeline.mark.3.
        string[] words = label.Split(',')[0].Split(' ');
        string kind = words[0].ToLowerInvariant().Replace("-", "");
        return words.Length > 1 ? $"editor.timeline.{kind}.{words[1]}" : $"editor.timeline.{kind}";
    }
}

/// <summary>One element of the timeline. As a button it provides the Invoke pattern; it is disabled while
/// the view is frozen, and its bounds are mapped from the timeline's coordinates onto the owner's.</summary>
internal sealed class TimelineElementPeer : AutomationPeer, IInvokeProvider
{
    readonly TimelineAutomationPeer _parent;

    public TimelineElementPeer(TimelineAutomationPeer parent) => _parent = parent;

    public AccessibleElement? Element { get; set; }
    bool IsButton => Element?.IsButton ?? false;

    protected override string GetNameCore() => Element?.Label ?? "";
    protected override string GetAutomationIdCore() => Element is { } e ? TimelineAutomationPeer.Id(e.Label) : "";

    protected override AutomationControlType GetAutomationControlTypeCore() => IsButton ? AutomationControlType.Button : AutomationControlType.Text;
    protected override string GetClassNameCore() => "TimelineElement";
    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;
    protected override bool IsEnabledCore() => !_parent.View.IsFrozen;
    protected override bool IsKeyboardFocusableCore() => false;
    protected override bool HasKeyboardFocusCore() => false;
    /// <summary>
    /// Offscreen is judged horizontally only, against the view's width; a peer with no element
    /// counts as offscreen.
    /// </summary>
    protected override bool IsOffscreenCore() => Element is not { } e || e.Frame.MaxX < 0 || e.Frame.MinX > _parent.View.ActualWidth;

    protected override Rect GetBoundingRectangleCore()
    {
        Rect own = _parent.OwnBounds();
        double w = _parent.View.ActualWidth, h = _parent.View.ActualHeight;
        // Without an element or a real size the owner's bounds stand in, avoiding a division by
        // zero.
        if (Element is not { } el || !(w > 0) || !(h > 0)) return own;
        // The timeline's units are scaled onto the owner's screen rectangle, which may differ from
        // ActualWidth and ActualHeight.
        double sx = own.Width / w, sy = own.Height / h;
        var f = el.Frame;
        double x0 = Math.Clamp(f.MinX, 0, w), x1 = Math.Clamp(f.MaxX, 0, w);
        // The timeline's y runs upward, so rows are flipped against the height before mapping.
        double y0 = Math.Clamp(h - f.MaxY, 0, h), y1 = Math.Clamp(h - f.MinY, 0, h);
        return new Rect(own.X + x0 * sx, own.Y + y0 * sy, (x1 - x0) * sx, (y1 - y0) * sy);
    }

    protected override object? GetPatternCore(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Invoke && IsButton ? this : base.GetPatternCore(patternInterface);

    protected override object? NavigateCore(AutomationNavigationDirection direction)
        => direction switch
        {
            AutomationNavigationDirection.Parent => _parent,
            _ => base.NavigateCore(direction),
        };

    public void Invoke()
    {
        // Invoking is refused while frozen, matching IsEnabledCore, and needs a Press action.
        if (_parent.View.IsFrozen || Element?.Press is not { } invoke) return;
        invoke();
        // The view is refreshed after the action so the change shows at once.
        _parent.View.Refresh();
    }
}
