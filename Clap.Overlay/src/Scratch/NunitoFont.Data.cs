namespace Clap.Overlay.Scratch;

/// <summary>
/// The font's bytes are not in this tree: the data is empty, so the rounded face is not
/// registered and the scratch pad falls back to the display sans.
/// </summary>
internal static partial class NunitoFont
{
    private const string Base64 = "";
    private static byte[]? _data;
}
