/*
 * Declares the audio source choice, which System.Text.Json writes as a lowercase name, and a
 * disposable reader whose Next returns an int frame with its float samples, or null.
 */
using System.Text.Json.Serialization;

namespace Clap.Core;

public enum AudioSource
{
    [JsonStringEnumMemberName("none")] None,
    [JsonStringEnumMemberName("system")] System,
    [JsonStringEnumMemberName("mic")] Mic,
    [JsonStringEnumMemberName("both")] Both,
}

public interface IPcmReader : IDisposable
{
    (int Frame, float[] Data)? Next();
}
