using System.Collections.Generic;

namespace Clap.Overlay.Scratch;

/// <summary>What a shelf drop carried in: files, a picture, items as JSON,
/// text or URLs, and whether it came from this process.</summary>
public sealed record ScratchDropData(
    IReadOnlyList<string> Files,
    byte[]? Picture,
    string? ItemsJson,
    string? Text,
    IReadOnlyList<string> Urls,
    bool FromThisProcess);
