using Clap.Core;

namespace Clap.Media;

/// <summary>One recognized text line with its top-left-origin pixel bounding box.</summary>
public sealed record OcrTextLine(string Text, CGRect Bounds, IReadOnlyList<OcrWordBox>? Words = null);
