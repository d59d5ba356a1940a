namespace Clap.Core;

/// One recognized word and its box in global CG coordinates.
public sealed record OcrWordBox(string Text, CGRect Bounds);
