/*
 * Supplies fonts by face, size and weight that typeset text into lines for a width. It also
 * declares an image codec that probes bytes and returns an upright PNG with its size.
 */
namespace Clap.Core;

public interface IScratchFont
{
    double Size { get; }

    IReadOnlyList<ScratchTypesetLine> Typeset(string text, double width);
}

public interface IScratchFonts
{
    IScratchFont Font(ScratchFont face, double size, ScratchFontWeight weight);
}

public interface IScratchImageCodec
{
    ScratchImageInfo? Probe(ReadOnlySpan<byte> data);

    (byte[] Data, int Width, int Height)? UprightPng(byte[] data, ScratchImageInfo info);
}
