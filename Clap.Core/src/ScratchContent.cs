/*
 * Declares scratch pad alignment, dash style and export background, each serialised through
 * ScratchRawEnumConverter. It also declares a drawing surface with state saving, transforms,
 * transparency layers, fills, strokes and clipped images.
 */
using System.Text.Json.Serialization;

namespace Clap.Core;

[JsonConverter(typeof(ScratchRawEnumConverter<ScratchAlign>))]
public enum ScratchAlign
{
    Left,
    Center,
    Right,
}

[JsonConverter(typeof(ScratchRawEnumConverter<ScratchDash>))]
public enum ScratchDash
{
    Solid,
    Dashed,
    Dotted,
}

[JsonConverter(typeof(ScratchRawEnumConverter<ScratchExportBackground>))]
public enum ScratchExportBackground
{
    Shown,
    Transparent,
    Light,
    Dark,
}

/// <summary>
/// TImage is contravariant, so a canvas that accepts a base image type can stand in where a canvas
/// for a derived image type is expected.
/// </summary>
public interface IScratchCanvas<in TImage>
{
    void SaveState();

    void RestoreState();

    void Concatenate(CGAffineTransform transform);

    void BeginTransparencyLayer(double alpha);

    void EndTransparencyLayer();

    void FillRect(CGRect rect, ScratchColor color);

    void FillPath(ScratchPath path, ScratchColor color, bool evenOdd, ScratchDrawing.Shadow? shadow);

    void StrokePath(ScratchPath path, ScratchColor color, double lineWidth, ScratchLineCap cap, ScratchLineJoin join, IReadOnlyList<double> dash, ScratchDrawing.Shadow? shadow);

    void DrawImage(TImage image, ScratchPath clip, CGRect rect);
}
