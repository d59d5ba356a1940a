/*
 * Declares the numeric enums that describe scratch drawings and their exports, plus the path
 * element record. Every member has an explicit value, so adding a member never shifts an existing
 * one. The types marked with ScratchRawEnumConverter<T> carry that converter as their own JSON
 * converter. ScratchFontWeight, ScratchLineCap, ScratchLineJoin, ScratchLoadedKind and
 * ScratchPathElementType carry no converter attribute.
 */
namespace Clap.Core;

using System.Text.Json.Serialization;

[JsonConverter(typeof(ScratchRawEnumConverter<ScratchFill>))]
public enum ScratchFill
{
    None = 0,
    Tint = 1,
    Solid = 2,
}

[JsonConverter(typeof(ScratchRawEnumConverter<ScratchFont>))]
public enum ScratchFont
{
    Sans = 0,
    Rounded = 1,
    Serif = 2,
    Mono = 3,
}

public enum ScratchFontWeight
{
    Regular = 0,
    Medium = 1,
    Semibold = 2,
    Bold = 3,
}

[JsonConverter(typeof(ScratchRawEnumConverter<ScratchHead>))]
public enum ScratchHead
{
    None = 0,
    Arrow = 1,
    Triangle = 2,
    Dot = 3,
    Bar = 4,
}

[JsonConverter(typeof(ScratchRawEnumConverter<ScratchKind>))]
public enum ScratchKind
{
    /// <summary>
    /// The 24 kinds run without gaps from 0 to 23, so a new kind takes 24 and no existing value
    /// changes.
    /// </summary>
    Pen = 0,
    Marker = 1,
    Rectangle = 2,
    Ellipse = 3,
    Diamond = 4,
    Triangle = 5,
    Star = 6,
    Bubble = 7,
    Line = 8,
    Text = 9,
    Sticky = 10,
    Image = 11,
    Step = 12,
    Highlight = 13,
    Spotlight = 14,
    Pixelate = 15,
    Blur = 16,
    Measure = 17,
    Curve = 18,
    Frame = 19,
    Glass = 20,
    Freehand = 21,
    Icon = 22,
    QrCode = 23,
}

public enum ScratchLineCap
{
    Butt = 0,
    Round = 1,
    Square = 2,
}

public enum ScratchLineJoin
{
    Miter = 0,
    Round = 1,
    Bevel = 2,
}

public enum ScratchLoadedKind
{
    Fresh = 0,
    Loaded = 1,
    Newer = 2,
    Unreadable = 3,
}

/// <summary>
/// Element types for ScratchPathElement; the summary on that record says which of its three points
/// each curve type fills.
/// </summary>
public enum ScratchPathElementType
{
    MoveToPoint = 0,
    AddLineToPoint = 1,
    AddQuadCurveToPoint = 2,
    AddCurveToPoint = 3,
    CloseSubpath = 4,
}

/// <summary>One element of a ScratchPath: a quad keeps its control in Point0 and its end in Point1,
/// a cubic its controls in Point0 and Point1 and its end in Point2.</summary>
public readonly record struct ScratchPathElement(ScratchPathElementType Type, CGPoint Point0, CGPoint Point1, CGPoint Point2);

[JsonConverter(typeof(ScratchRawEnumConverter<ScratchSize>))]
public enum ScratchSize
{
    S = 0,
    M = 1,
    L = 2,
    Xl = 3,
}

[JsonConverter(typeof(ScratchRawEnumConverter<ScratchTextLook>))]
public enum ScratchTextLook
{
    Plain = 0,
    Shadow = 1,
    Pill = 2,
    Outline = 3,
}
