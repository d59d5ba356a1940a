/*
 * Declares licence plans and licence features, each written to JSON under a snake_case name.
 */
using System.Text.Json.Serialization;

namespace Clap.Core;

public enum LicencePlan
{
    [JsonStringEnumMemberName("free")] Free,
    [JsonStringEnumMemberName("all_access")] AllAccess,
}

public enum LicenceFeature
{
    [JsonStringEnumMemberName("recording")] Recording,
    [JsonStringEnumMemberName("video_editor")] VideoEditor,
    /// <summary>
    /// The JSON name chrome_capture differs from the C# name ScrollingCapture; renaming either one
    /// changes what is read or written.
    /// </summary>
    [JsonStringEnumMemberName("chrome_capture")] ScrollingCapture,
    [JsonStringEnumMemberName("ocr")] Ocr,
    [JsonStringEnumMemberName("ai")] Ai,
    [JsonStringEnumMemberName("cloud")] Cloud,
    [JsonStringEnumMemberName("cloud_video")] CloudVideo,
    [JsonStringEnumMemberName("studio")] Studio,
}
