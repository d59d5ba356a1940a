namespace Clap.App.RecordingEditorUI;

/// <summary>Premultiplied-unawareish straight-alpha RGBA, each 0–1. Converts to WinUI when needed.</summary>
readonly record struct Rgba(double R, double G, double B, double A = 1)
{
    public static readonly Rgba White = new(1, 1, 1);
    public static readonly Rgba Black = new(0, 0, 0);
    public static readonly Rgba Clear = new(0, 0, 0, 0);

    public static Rgba Gray(double white, double alpha = 1) => new(white, white, white, alpha);
    /// <summary>
    /// Only alpha changes; RGB is kept, and the value is not clamped until conversion.
    /// </summary>
    public Rgba WithAlpha(double a) => this with { A = a };

    /// <summary>Linear mix toward <paramref name="c"/> by factor 0–1.</summary>
    public Rgba Blended(double f, Rgba c) => new(
        R + (c.R - R) * f, G + (c.G - G) * f, B + (c.B - B) * f, A + (c.A - A) * f);

    /// <summary>
    /// FromArgb takes alpha first; the channels are straight, not premultiplied.
    /// </summary>
    public Windows.UI.Color Color =>
        Windows.UI.Color.FromArgb(B8(A), B8(R), B8(G), B8(B));

    /// <summary>
    /// Clamps before scaling so out-of-range values saturate instead of wrapping in the byte cast;
    /// Math.Round uses banker's rounding, so 0.5*255=127.5 gives 128.
    /// </summary>
    private static byte B8(double v) =>
        (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

    /// <summary>Bridge from an existing WinUI color.</summary>
    public static Rgba From(Windows.UI.Color c) => new(c.R / 255.0, c.G / 255.0, c.B / 255.0, c.A / 255.0);
}
