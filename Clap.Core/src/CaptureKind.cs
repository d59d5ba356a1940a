using System;
using System.Collections.Generic;

namespace Clap.Core;

public static class CaptureKindExtensions
{
    /// <summary>All members in declaration order.</summary>
    public static readonly IReadOnlyList<CaptureKind> AllCases = Enum.GetValues<CaptureKind>();

    /// <summary>The three that record video, where stop-and-share applies.</summary>
    public static bool IsRecording(this CaptureKind k) =>
        k is CaptureKind.RecordScreen or CaptureKind.RecordRegion or CaptureKind.RecordWindow;

    /// <summary>The two scrolling captures, where scroll-to-share applies.</summary>
    public static bool IsScrolling(this CaptureKind k) =>
        k is CaptureKind.ScrollingArea or CaptureKind.ScrollingVideo;

    /// <summary>Whether the workflow enters selection mode rather than capturing at once.</summary>
    public static bool Selects(this CaptureKind k) =>
        k is CaptureKind.Region or CaptureKind.Window or CaptureKind.RecordWindow || k.IsScrolling();

    /// <summary>The case’s raw value, as used for persisted values.</summary>
    public static string RawValue(this CaptureKind k) =>
        SwiftRawValue.Of(k);
}
