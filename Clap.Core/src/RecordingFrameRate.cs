using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>What frame rate the video recorder should request.</summary>
public enum RecordingFrameRate
{
    /// <summary>
    /// Serialised as the strings "60" and "120", not as numbers.
    /// </summary>
    [JsonStringEnumMemberName("60")] Fps60,
    [JsonStringEnumMemberName("120")] Fps120,
}
