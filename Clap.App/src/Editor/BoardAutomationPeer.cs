using System.Runtime.CompilerServices;
using Clap.Overlay.Scratch;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Clap.App.Editor;

/// <summary>
/// Automation peer of <see cref="BoardPanel"/>: each visible, labelled control of the editor's
/// dock and style bar appears as a named child, rebuilt on every query.
/// </summary>
internal sealed partial class BoardAutomationPeer : FrameworkElementAutomationPeer
{
    private BoardPanel _panel;
    private EditorBoard _board;
    private readonly System.Collections.Generic.Dictionary<PadView, BoardControlPeer> _peers = new();

    /// <summary>The sited panel.</summary>
    internal BoardPanel Panel => _panel;

    /// <summary>The hosted board the children mirror.</summary>
    internal EditorBoard Board => _board;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
    protected override string GetClassNameCore() => nameof(BoardPanel);
    protected override string GetNameCore() => "Tools";
    protected override string GetAutomationIdCore() => "editor.board";

    // Every control of the dock and the style bar, one peer per pad kept across queries; pads that
    // are gone lose their peer.
    protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore()
    {
        var live = new System.Collections.Generic.List<(PadView Pad, string Bar)>();
        if (!Board.Chrome.Overlay.Hidden)   // tools hidden: no controls
        {
            Collect(Board.Chrome.Dock, "dock", live);
            if (!Board.Chrome.StyleBar.Hidden) Collect(Board.Chrome.StyleBar, "style", live);
        }

        var keep = live.Select(v => v.Pad).ToHashSet();
        // Peers of pads no longer collected are dropped so the map does not keep removed pads
        // alive.
        foreach (var stale in _peers.Keys.Where(v => !keep.Contains(v)).ToList()) _peers.Remove(stale);
        var result = new System.Collections.Generic.List<AutomationPeer>();
        foreach (var (pad, bar) in live)
        {
            // Reusing the existing peer keeps its identity stable across queries for accessibility
            // clients.
            if (!_peers.TryGetValue(pad, out var peer)) _peers[pad] = peer = new BoardControlPeer(this, pad, bar);
            result.Add(peer);
        }

        return result;
    }

    /// <summary>Controls are the visible button/radio pads with a non-empty label; every other
    /// visible pad is searched for them, hidden pads are skipped.</summary>
    private static void Collect(PadView root, string bar, System.Collections.Generic.List<(PadView, string)> into)
    {
        foreach (var child in root.Children)
        {
            if (child.Hidden) continue;
            // A labelled button or radio is taken as a leaf and its children are not searched.
            // Unlabelled pads are searched recursively.
            if (child.Role is "button" or "radio" && child.Label.Length > 0) into.Add((child, bar));
            else Collect(child, bar, into);
        }
    }

    /// <summary>This peer's own bounding rectangle.</summary>
    internal Rect OwnBounds() => GetBoundingRectangleCore();

    /// <summary>"editor.&lt;bar&gt;.&lt;slug&gt;", slug = the lowercased label with runs of
    /// non-alphanumerics collapsed to single hyphens, trimmed.</summary>
    internal static string Id(string bar, string label)
    {
        // Non-ASCII letters also become hyphens. For example, "Line  Width!" in bar "style" gives
        // "editor.style.line-width".
        var slug = new string(label.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
        while (slug.Contains("--", StringComparison.Ordinal)) slug = slug.Replace("--", "-", StringComparison.Ordinal);
        return "editor." + bar + "." + slug.Trim('-');
    }
}
