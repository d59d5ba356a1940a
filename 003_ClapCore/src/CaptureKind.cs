using System;
using System.Collections.Generic;

namespace Clap.Core;

/// <summary>What one capture records: a still or a clip, of a window or a region, or a scrolling image.</summary>
public enum CaptureKind
{
    /// <summary>
    /// RawValue persists these cases, so renaming one changes the stored values.
    /// </summary>
    Screenshot,
    Selection,
    Window,
    LongScreenshot,
    /// <summary>Record a region.</summary>
    Recording,
    RecordingWindow,
    RecordingWindowWhole,
    /// <summary>Scroll one window and stitch it into a single image.</summary>
    LongScreenshotWindow,
    LongScreenshotAim,
}

public static class CaptureKindExtensions
{
    /// <summary>All members in declaration order.</summary>
    public static readonly IReadOnlyList<CaptureKind> AllCases = Enum.GetValues<CaptureKind>();

    /// <summary>The three that record video, where stop-and-share applies.</summary>
    public static bool IsRecording(this CaptureKind k) =>
        k is CaptureKind.Recording or CaptureKind.RecordingWindow or CaptureKind.RecordingWindowWhole;

    /// <summary>The two scrolling-image captures, where scroll-to-share applies.</summary>
    public static bool IsScrolling(this CaptureKind k) =>
        k is CaptureKind.LongScreenshotWindow or CaptureKind.LongScreenshotAim;

    /// <summary>Whether the workflow enters selection mode rather than capturing at once.</summary>
    public static bool Selects(this CaptureKind k) =>
        k is CaptureKind.Selection or CaptureKind.Window or CaptureKind.LongScreenshot
        or CaptureKind.RecordingWindow or CaptureKind.RecordingWindowWhole || k.IsScrolling();

    /// <summary>The case’s raw value, as used for persisted values.</summary>
    public static string RawValue(this CaptureKind k) =>
        SwiftRawValue.Of(k);
}
