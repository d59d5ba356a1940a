namespace Clap.Core;

/// <summary>A capture mode's link-name — what <c>clap://capture/&lt;name&gt;</c> reads, and what a tag or automation writes. Lower-case, one word per mode, independent of the enum's own name so a rename doesn't break a link somebody's saved.</summary>
public static class CaptureKindLinkNames
{
    /// <summary>The mode's link-name — <c>clap://capture/screen</c>, <c>…/region</c>, <c>…/window</c>, <c>…/scrolling</c>, <c>…/text</c>.</summary>
    public static string LinkName(this CaptureKind kind) => kind switch
    {
        CaptureKind.Screen => "screen",
        CaptureKind.Region => "region",
        CaptureKind.Window => "window",
        CaptureKind.ScrollingArea => "scrolling",
        CaptureKind.Text => "text",
        CaptureKind.RecordScreen => "record-screen",
        CaptureKind.RecordRegion => "record-region",
        CaptureKind.RecordWindow => "record-window",
        CaptureKind.ScrollingVideo => "record-scrolling",
        CaptureKind.RecentCaptures => "recent",
        _ => "scratch"
    };

    /// <summary>The mode a link-name names, null when it names none. Case-insensitive, so a link a person typed by hand — or one a browser lower-cased — reads the same as one Clap wrote.</summary>
    public static CaptureKind? FromLinkName(string linkName)
    {
        // Link names are all lower-case, so lowering the input makes the match case-insensitive.
        // Matching runs over AllCases, so a mode that falls into the "scratch" default is found
        // only if it is in that list.
        var lower = linkName.ToLowerInvariant();
        foreach (var kind in CaptureKindExtensions.AllCases)
            if (kind.LinkName() == lower) return kind;

        return null;
    }
}
