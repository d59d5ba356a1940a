using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>The picker bar's dimensions pill: app name, live dims, trailing hint.</summary>
public sealed record PickerPill(IReadOnlyList<PickerPill.Part> Parts) {
    public enum Style { Name, Size, Hint }
    public sealed record Part(string Text, Style Style);

    public string String => string.Concat(Parts.Select(p => p.Text));

    /// <summary>
    /// Equality compares the parts in order, text and style together, so two pills with the same
    /// text but different styling are unequal.
    /// </summary>
    public bool Equals(PickerPill? other)
        => other != null && Parts.SequenceEqual(other.Parts);

    /// <summary>
    /// Hashing only the concatenated text stays consistent with Equals, since equal parts always
    /// give equal text; differently styled pills just share a hash.
    /// </summary>
    public override int GetHashCode() => String.GetHashCode(StringComparison.Ordinal);

    /// <summary>
    /// "App  WxH" while grabbing; "app · Viewport  WxH" once a viewport is found; a scrolling
    /// viewport names the scrolling capture kind with its dimensions.
    /// </summary>
    public static PickerPill Make(string app, int width, int height,
                                  ViewportHint viewport,
                                  PickerPurpose? purpose = null,
                                  ShadowHint? shadow = null) {
        purpose ??= new PickerPurpose.Window();
        shadow ??= new ShadowHint.NotOffered();
        // An empty app name shows as "Window", so the pill never starts with a bare separator.
        var name = app.Length == 0 ? "Window" : app;
        var size = new Part($"{width} × {height}", Style.Size);

        // Scrolling capture takes a video or stitched stills; the pill names which one.
        var kind = purpose == new PickerPurpose.Scrolling(true) ? "Scroll video" : "Scrolling capture";
        // Arms are tried in order, so NeedsAccess with a Window purpose skips its arm and lands on
        // the final catch-all message.
        return viewport switch {
            ViewportHint.Scrolls(var sw, var sh) => new(new[] { new Part($"{name} · {kind}  ", Style.Name), new Part($"{sw} × {sh}", Style.Size) }),
            ViewportHint.Problem(var t) => new(new[] { new Part($"{name}  ", Style.Name), new Part(t, Style.Hint) }),
            ViewportHint.Chrome => new(new[] { new Part($"{name}  ", Style.Name), new Part("Clap’s Chrome extension captures this page", Style.Hint) }),
            // Accessibility not granted is a pill state, not a start failure; windows fall
            // through to the viewport message.
            ViewportHint.NeedsAccess when purpose is not PickerPurpose.Window =>
                new(new[] { new Part("Scrolling capture needs Accessibility access", Style.Name) }),
            ViewportHint.Off => new(new[] { new Part($"{name}  ", Style.Name), size, new Part(shadow.Text, Style.Hint) }),
            ViewportHint.Searching => new(new[] { new Part($"{name}  ", Style.Name), size }),
            ViewportHint.Found(var w, var h) => new(new[] { new Part($"{name} · Viewport  ", Style.Name), new Part($"{w} × {h}", Style.Size) }),
            ViewportHint.None => new(new[] { new Part($"{name}  ", Style.Name), size, new Part("   No viewport here", Style.Hint) }),
            _ => new(new[] { new Part("Viewport needs Accessibility access", Style.Name) }),
        };
    }
}
