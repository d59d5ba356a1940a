namespace Clap.Overlay.Scratch;

/// <summary>
/// The Nunito font the scratch pad draws its text in, decoded once from Base64.
/// </summary>
internal static partial class NunitoFont
{
    /// <summary>
    /// Decoded on first use and kept; later reads reuse the same array.
    /// </summary>
    public static ReadOnlySpan<byte> Data => _data ??= Convert.FromBase64String(Base64);
}
