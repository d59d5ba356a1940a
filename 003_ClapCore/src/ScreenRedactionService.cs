namespace Clap.Core;

/// A sensitive run and its bounds in global CG coordinates.
public sealed record SensitiveMatch(SensitiveKind Kind, string Text, CGRect Bounds);

/// One recognized word and its box in global CG coordinates.
public sealed record OcrWordBox(string Text, CGRect Bounds);
