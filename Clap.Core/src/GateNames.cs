namespace Clap.Core;

/// What a gated feature is called, and which feature a capture needs.
public static class GateNames
{
    /// <summary>
    /// Any feature not named here, including a value added later, is shown as Clap Studio.
    /// </summary>
    public static string DisplayName(this LicenceFeature feature) => feature switch
    {
        LicenceFeature.Recording => "Screen recording",
        LicenceFeature.VideoEditor => "The video editor",
        LicenceFeature.ScrollingCapture => "Scrolling capture",
        LicenceFeature.Ocr => "Copy Text from Screen",
        LicenceFeature.Ai => "AI",
        LicenceFeature.Cloud => "Sharing links",
        LicenceFeature.CloudVideo => "Sharing videos",
        _ => "Clap Studio",
    };

    /// The feature a capture needs, or `null` for one that is free.
    public static LicenceFeature? Feature(this CaptureKind kind) => kind switch
    {
        CaptureKind.Text => LicenceFeature.Ocr,
        CaptureKind.RecordScreen or CaptureKind.RecordRegion or CaptureKind.RecordWindow => LicenceFeature.Recording,
        CaptureKind.ScrollingArea or CaptureKind.ScrollingVideo => LicenceFeature.ScrollingCapture,
        _ => null,
    };
}
