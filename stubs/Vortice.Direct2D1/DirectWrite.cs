// Plain stand-in for the DirectWrite part of the NuGet package Vortice.Direct2D1 (namespace Vortice.DirectWrite),
// which no registry here serves. Only what Clap calls; methods do nothing, measurements are empty and create methods
// return new empty objects.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Direct2D1;

namespace Vortice.DirectWrite;

public enum FactoryType { Shared }
public enum FontWeight { Normal = 400, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700 }
public enum FontStyle { Normal }
public enum FontStretch { Normal = 5 }
public enum TextAlignment { Leading, Trailing, Center }
public enum ParagraphAlignment { Near, Center = 2 }
public enum WordWrapping { Wrap, NoWrap }
public enum TrimmingGranularity { Character = 1, Word }
public enum LineSpacingMethod { Uniform = 1 }
public enum FontAxisTag : uint { Weight = 0x74686777, OpticalSize = 0x7a73706f }

public struct TextRange { public TextRange(uint startPosition, uint length) { } }
public struct Trimming { public TrimmingGranularity Granularity; }
public struct FontAxisValue { public FontAxisTag AxisTag; public float Value; }
public struct FontMetrics { public ushort DesignUnitsPerEm, Ascent, Descent, CapHeight; }
public struct TextMetrics { public float Left, WidthIncludingTrailingWhitespace, Height, LayoutWidth; }
public struct OverhangMetrics { public float Left, Top, Right, Bottom; }
public struct LineMetrics { public uint Length, TrailingWhitespaceLength; public float Height, Baseline; }
public struct ClusterMetrics { public float Width; public ushort Length; public bool IsNewline; }
public struct HitTestMetrics { public uint TextPosition, Length; public float Left, Top, Width, Height; }
public struct GlyphOffset { }
public class GlyphRun
{
    public IDWriteFontFace? FontFace { get; set; }
    public float FontEmSize { get; set; }
    public ushort[]? Indices { get; set; }
    public float[]? Advances { get; set; }
    public GlyphOffset[]? Offsets { get; set; }
    public bool IsSideways { get; set; }
    public uint BidiLevel { get; set; }
}
public struct GlyphRunDescription { public uint TextPosition; }

public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared) where T : IDWriteFactory
        => (T)Activator.CreateInstance(typeof(T))!;
}

public partial class IDWriteFactory : ComObject
{
    public IDWriteFontCollection GetSystemFontCollection(bool checkForUpdates) => new();
    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, IDWriteFontCollection? fontCollection, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName = "") => new();
    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight) => new() { MaxWidth = maxWidth, MaxHeight = maxHeight };
    public IDWriteInlineObject CreateEllipsisTrimmingSign(IDWriteTextFormat textFormat) => new();
    public void RegisterFontFileLoader(IDWriteFontFileLoader fontFileLoader) { }
}
public partial class IDWriteFactory5 : IDWriteFactory
{
    public IDWriteInMemoryFontFileLoader CreateInMemoryFontFileLoader() => new();
    public IDWriteFontSetBuilder1 CreateFontSetBuilder() => new();
    public IDWriteFontCollection1 CreateFontCollectionFromFontSet(IDWriteFontSet fontSet) => new();
}
public partial class IDWriteInlineObject : ComObject { }
public partial class IDWriteFontFileLoader : ComObject { }
public partial class IDWriteInMemoryFontFileLoader : IDWriteFontFileLoader
{
    public IDWriteFontFile CreateInMemoryFontFileReference(IDWriteFactory factory, IntPtr fontData, uint fontDataSize, IUnknown? ownerObject) => new();
}
public partial class IDWriteFontFile : ComObject { }
public partial class IDWriteFontSet : ComObject { }
public partial class IDWriteFontSetBuilder : ComObject { public IDWriteFontSet CreateFontSet() => new(); }
public partial class IDWriteFontSetBuilder1 : IDWriteFontSetBuilder { public void AddFontFile(IDWriteFontFile fontFile) { } }
public partial class IDWriteFontCollection1 : IDWriteFontCollection { }
public partial class IDWriteFontCollection : ComObject
{
    /// <summary>
    /// Always false here, so no family is ever found. DirectWrite's system collection finds each
    /// installed family and gives its index.
    /// </summary>
    public bool FindFamilyName(string familyName, out uint index) { index = 0; return false; }
    public IDWriteFontFamily GetFontFamily(uint index) => new();
}
public partial class IDWriteFontFamily : ComObject
{
    public IDWriteFont GetFirstMatchingFont(FontWeight weight, FontStretch stretch, FontStyle style) => new();
}
public partial class IDWriteFont : ComObject { public FontMetrics Metrics => default; }
public partial class IDWriteFontFace : ComObject
{
    public void GetGlyphRunOutline(float emSize, ushort[] glyphIndices, float[]? glyphAdvances, GlyphOffset[]? glyphOffsets, bool isSideways, bool isRightToLeft, ID2D1SimplifiedGeometrySink geometrySink) { }
}
public partial class IDWriteTextFormat : ComObject
{
    public override T QueryInterface<T>() => (T)Activator.CreateInstance(typeof(T))!;
    /// <summary>
    /// Never null here. DirectWrite's text format gives null for an interface it lacks.
    /// </summary>
    public override T? QueryInterfaceOrNull<T>() where T : class => QueryInterface<T>();
    public TextAlignment TextAlignment { get; set; }
    public ParagraphAlignment ParagraphAlignment { get; set; }
    public WordWrapping WordWrapping { get; set; }
    public void SetTrimming(Trimming trimmingOptions, IDWriteInlineObject? trimmingSign) { }
    public void SetLineSpacing(LineSpacingMethod lineSpacingMethod, float lineSpacing, float baseline) { }
}
public partial class IDWriteTextFormat3 : IDWriteTextFormat
{
    public void SetFontAxisValues(FontAxisValue[] fontAxisValues, uint fontAxisValueCount) { }
}
public partial class IDWriteTextLayout : IDWriteTextFormat
{
    public float MaxWidth { get; set; }
    public float MaxHeight { get; set; }
    public TextMetrics Metrics => default;
    public OverhangMetrics OverhangMetrics => default;
    public LineMetrics[] LineMetrics => [];
    public ClusterMetrics[] ClusterMetrics => [];
    public void GetLineMetrics(LineMetrics[] lineMetrics, out uint actualLineCount) => actualLineCount = 0;
    public HitTestMetrics HitTestPoint(float pointX, float pointY, ref RawBool isTrailingHit, ref RawBool isInside) => default;
    public void HitTestTextPosition(uint textPosition, bool isTrailingHit, out float pointX, out float pointY, out HitTestMetrics hitTestMetrics) { pointX = pointY = 0; hitTestMetrics = default; }
    public HitTestMetrics[] HitTestTextRange(uint textPosition, uint textLength, float originX, float originY) => [];
    public void SetDrawingEffect(IUnknown drawingEffect, TextRange textRange) { }
    public void SetFontWeight(FontWeight fontWeight, TextRange textRange) { }
    public void Draw(IntPtr clientDrawingContext, TextRendererBase renderer, float originX, float originY) { }
}

public abstract class TextRendererBase : CallbackBase
{
    public virtual Matrix3x2 GetCurrentTransform(IntPtr clientDrawingContext) => Matrix3x2.Identity;
    public virtual float GetPixelsPerDip(IntPtr clientDrawingContext) => 1;
    public virtual RawBool IsPixelSnappingDisabled(IntPtr clientDrawingContext) => false;
    public virtual void DrawGlyphRun(IntPtr clientDrawingContext, float baselineOriginX, float baselineOriginY, MeasuringMode measuringMode, GlyphRun glyphRun, GlyphRunDescription glyphRunDescription, IUnknown? clientDrawingEffect) { }
}
