using Clap.Core;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Clap.Overlay.Scratch;

/// <summary>
/// The DirectWrite-backed fallback for faces without their own font assets: measurement, wrapped
/// lines and glyph outlines.
/// </summary>
public sealed partial class DWriteScratchFonts : IScratchFonts
{
    /// <summary>
    /// There is one instance per process, so both caches and the lock are shared by every caller.
    /// </summary>
    public static DWriteScratchFonts Shared { get; } = new();

    private static readonly Lazy<IDWriteFontCollection> SystemFonts = new(() =>
        OverlayGraphics.Write.GetSystemFontCollection(false));
    private static readonly Lazy<bool> VariableSans = new(() =>
        SystemFonts.Value.FindFamilyName("Segoe UI Variable Display", out _));
    private static readonly Lazy<string> MonoFamily = new(() =>
        SystemFonts.Value.FindFamilyName("Cascadia Mono", out _) ? "Cascadia Mono" : "Consolas");
    /// <summary>
    /// Null means the rounded face could not be loaded, and callers then fall back to the sans
    /// family.
    /// </summary>
    private static readonly Lazy<IDWriteFontCollection?> RoundedFace = new(LoadRounded);
    private const int CacheLimit = 400;

    private readonly Lock _gate = new();
    private readonly Dictionary<(ScratchFont, double, ScratchFontWeight), DWriteScratchFont> _fonts = [];
    private readonly Dictionary<(ScratchFont, double, ScratchFontWeight), IDWriteTextFormat> _formats = [];

    private const string SerifFamily = "Cambria";
    private const string RoundedFamily = "Nunito";

    /// <summary>The shared custom-font loader for the rounded face (created on first use).</summary>
    private static IDWriteInMemoryFontFileLoader? RoundedLoader;

    private DWriteScratchFonts()
    {
    }

    public IScratchFont Font(ScratchFont face, double size, ScratchFontWeight weight)
    {
        using var _ = _gate.EnterScope();
        if (_fonts.TryGetValue((face, size, weight), out var entry))
        {
            return entry;
        }
        // Past the limit the whole cache is dropped rather than trimmed. Fonts already returned
        // stay usable because callers still hold them.
        if (_fonts.Count > CacheLimit)
        {
            _fonts.Clear();
        }
        // Construction runs inside the lock, so format creation and metric lookups are serialized
        // across threads.
        entry = new DWriteScratchFont(face, size, weight);
        _fonts[(face, size, weight)] = entry;
        return entry;
    }

    /// <summary>A non-wrapping text format for one face, size and weight.</summary>
    public IDWriteTextFormat TextFormat(ScratchFont face, double size, ScratchFontWeight weight)
    {
        using var _ = _gate.EnterScope();
        if (_formats.TryGetValue((face, size, weight), out var format))
        {
            return format;
        }
        if (_formats.Count > CacheLimit)
        {
            _formats.Clear();
        }
        format = CreateFormat(face, size, weight);
        // This sets the cached format itself, so every caller of this key shares the no-wrap
        // setting. CreateFormat's own formats are left wrapping.
        format.WordWrapping = WordWrapping.NoWrap;
        _formats[(face, size, weight)] = format;
        return format;
    }

    /// <summary>The installed family a face maps to - Cambria for Serif, the shipped Nunito (falling
    /// back to the display sans) for Rounded, Cascadia Mono (else Consolas) for Monospace, and
    /// Segoe UI Variable Text or Display by size (else classic Segoe UI) for Sans.</summary>
    public static string FamilyName(ScratchFont face, double size)
    {
        return face switch
        {
            ScratchFont.Rounded => RoundedFace.Value == null ? SansFamily(20) : RoundedFamily,
            ScratchFont.Serif => SerifFamily,
            ScratchFont.Mono => MonoFamily.Value,
            _ => SansFamily(size)
        };
    }

    /// <summary>
    /// The size 20 cutoff must match the optical-size choice in CreateFormat, so that the Text and
    /// Display families line up with axis values 10.5 and 36.
    /// </summary>
    private static string SansFamily(double size) => VariableSans.Value
        ? (size >= 20 ? "Segoe UI Variable Display" : "Segoe UI Variable Text")
        : "Segoe UI";

    /// <summary>Whether a face maps to a variable font whose axis values are set explicitly.</summary>
    private static bool IsVariable(ScratchFont face) => face switch
    {
        ScratchFont.Sans => VariableSans.Value,
        ScratchFont.Rounded => RoundedFace.Value != null,
        _ => false
    };

    internal static Vortice.DirectWrite.FontWeight Weight(ScratchFontWeight weight) => weight switch
    {
        ScratchFontWeight.Medium => FontWeight.Medium,
        ScratchFontWeight.Semibold => FontWeight.SemiBold,
        ScratchFontWeight.Bold => FontWeight.Bold,
        _ => FontWeight.Regular
    };

    /// <summary>The font collection holding a face - Nunito's runtime-registered one for the rounded
    /// face when it loaded, the system collection for the rest.</summary>
    internal static IDWriteFontCollection Collection(ScratchFont face) =>
        face == ScratchFont.Rounded && RoundedFace.Value is { } nunito ? nunito : SystemFonts.Value;

    internal static IDWriteTextFormat CreateFormat(ScratchFont face, double size, ScratchFontWeight weight)
    {
        // The size is clamped to 0.01 so that zero or negative sizes still yield a format rather
        // than a DirectWrite failure.
        var format = OverlayGraphics.Write.CreateTextFormat(FamilyName(face, size), Collection(face),
            Weight(weight), Vortice.DirectWrite.FontStyle.Normal, FontStretch.Normal,
            (float)Math.Max(size, 0.01), "en-us");
        // The layout's left edge and the glyph origin are the same point.
        format.TextAlignment = Vortice.DirectWrite.TextAlignment.Leading;
        format.ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment.Near;
        format.WordWrapping = WordWrapping.Wrap;
        // Variable faces have their weight set through font axis values as well as the weight
        // enum. Formats without IDWriteTextFormat3 keep only the enum weight.
        if (IsVariable(face) && format.QueryInterfaceOrNull<IDWriteTextFormat3>() is { } format3)
        {
            using (format3)
            {
                var axes = face == ScratchFont.Sans
                    ? new[]
                    {
                        new FontAxisValue { AxisTag = FontAxisTag.Weight, Value = WeightValue(weight) },
                        new FontAxisValue { AxisTag = FontAxisTag.OpticalSize,
                            Value = size >= 20 ? 36 : 10.5f }
                    }
                    : new[]
                    {
                        new FontAxisValue { AxisTag = FontAxisTag.Weight, Value = WeightValue(weight) }
                    };
                format3.SetFontAxisValues(axes, (uint)axes.Length);
            }
        }
        return format;
    }

    private static float WeightValue(ScratchFontWeight weight) => weight switch
    {
        ScratchFontWeight.Medium => 500,
        ScratchFontWeight.Semibold => 600,
        ScratchFontWeight.Bold => 700,
        _ => 400
    };
}

/// <summary>
/// One face/size DirectWrite font: ascent and descent from the font's design metrics, and text
/// typeset into lines with their advance widths and glyph outlines.
/// </summary>
internal sealed class DWriteScratchFont : IScratchFont
{
    /// <summary>
    /// A very tall layout box, so that height never clips lines and only the width drives wrapping.
    /// </summary>
    private const float MaxHeight = 10_000_000;
    private readonly IDWriteTextFormat _format;
    private readonly double _ascent;
    private readonly double _descent;

    public DWriteScratchFont(ScratchFont face, double size, ScratchFontWeight weight)
    {
        Size = size;
        Family = DWriteScratchFonts.FamilyName(face, size);
        _format = DWriteScratchFonts.CreateFormat(face, size, weight);
        var collection = DWriteScratchFonts.Collection(face);
        if (collection.FindFamilyName(Family, out var index))
        {
            using var family = collection.GetFontFamily(index);
            using var font = family.GetFirstMatchingFont(DWriteScratchFonts.Weight(weight), FontStretch.Normal,
                Vortice.DirectWrite.FontStyle.Normal);
            var metrics = font.Metrics;
            // Design units are scaled to the point size. For example, an ascent of 1900 units with
            // 2048 per em at size 20 gives about 18.55.
            _ascent = metrics.Ascent / (double)metrics.DesignUnitsPerEm * size;
            _descent = metrics.Descent / (double)metrics.DesignUnitsPerEm * size;
        }
        else
        {
            // These rough ratios are used only when the family isn't in the collection.
            _ascent = size * 0.95;
            _descent = size * 0.25;
        }
    }

    public double Size { get; }

    public string Family { get; }

    public IReadOnlyList<ScratchTypesetLine> Typeset(string text, double width)
    {
        // A negative width is clamped to 0, which makes DirectWrite break at every opportunity.
        using var layout = OverlayGraphics.Write.CreateTextLayout(text, _format, (float)Math.Max(width, 0), MaxHeight);
        var metrics = layout.LineMetrics;
        var lineCount = metrics.Length;
        if (lineCount > 1 && metrics[lineCount - 1].Length == 0)
        {
            // DirectWrite reports an empty last line after a trailing newline; it draws nothing, so it
            // is left out here.
            lineCount--;
        }
        if (lineCount == 0)
        {
            // An empty text still yields one empty line, so callers always get at least one line
            // with its ascent and descent.
            return [new ScratchTypesetLine(0, 0, _ascent, _descent, new ScratchPath())];
        }

        // Line boundaries from the line lengths, and each line's baseline in layout space.
        var starts = new int[lineCount + 1];
        var transforms = new double[lineCount];
        var top = 0d;
        for (var i = 0; i < lineCount; i++)
        {
            starts[i + 1] = starts[i] + (int)metrics[i].Length;
            // This is each line's baseline measured from the layout top, with heights accumulated
            // line by line.
            transforms[i] = top + metrics[i].Baseline;
            top += metrics[i].Height;
        }

        var pens = new double[lineCount];
        var trailing = new double[lineCount];
        var line = 0;
        var position = 0;
        foreach (var cluster in layout.ClusterMetrics)
        {
            // A cluster belongs to the line whose end offset lies past the cluster's start
            // position. Line lengths from the metrics define those offsets.
            while (line < lineCount && position >= starts[line + 1])
            {
                line++;
            }
            if (line == lineCount)
            {
                break;
            }
            if (!cluster.IsNewline)
            {
                // The pen advance includes trailing whitespace, and trailing holds that part
                // separately so callers can subtract it.
                pens[line] += cluster.Width;
                // Trailing whitespace at the line's end (it hangs past the width) is tallied apart.
                if (position >= starts[line + 1] - metrics[line].TrailingWhitespaceLength)
                {
                    trailing[line] += cluster.Width;
                }
            }
            position += cluster.Length;
        }

        var glyphs = new ScratchPath[lineCount];
        for (var i = 0; i < lineCount; i++)
        {
            glyphs[i] = new ScratchPath();
        }
        using (var renderer = new OutlineRenderer(starts, transforms, glyphs))
        {
            // A null context and zero origin mean glyph run origins arrive in layout space, and
            // the renderer subtracts the baselines from them.
            layout.Draw(IntPtr.Zero, renderer, 0, 0);
        }

        var lines = new ScratchTypesetLine[lineCount];
        for (var i = 0; i < lineCount; i++)
        {
            lines[i] = new ScratchTypesetLine(pens[i], trailing[i], _ascent, _descent, glyphs[i]);
        }
        return lines;
    }

    /// <summary>
    /// Walks the positioned glyph runs of a layout and outlines each glyph into its line's path, at the
    /// run origin minus the line's layout-space baseline.
    /// </summary>
    private sealed class OutlineRenderer : TextRendererBase
    {
        private readonly int[] _starts;
        private readonly double[] _baselines;
        private readonly ScratchPath[] _glyphs;

        public OutlineRenderer(int[] starts, double[] baselines, ScratchPath[] glyphs)
        {
            _starts = starts;
            _baselines = baselines;
            _glyphs = glyphs;
        }

        public override void DrawGlyphRun(IntPtr clientDrawingContext, float baselineOriginX, float baselineOriginY,
            Vortice.DCommon.MeasuringMode measuringMode, GlyphRun glyphRun,
            GlyphRunDescription glyphRunDescription, SharpGen.Runtime.IUnknown? clientDrawingEffect)
        {
            var line = LineOf((int)glyphRunDescription.TextPosition);
            // Runs that fall in the dropped trailing empty line, or that carry no font or glyphs,
            // produce no outline.
            if (line < 0 || glyphRun.FontFace is not { } face || glyphRun.Indices is not { Length: > 0 } indices)
            {
                return;
            }
            // Subtracting the line's baseline puts each line's outline relative to its own
            // baseline, at y = 0.
            using var sink = new OutlineSink(_glyphs[line], baselineOriginX, baselineOriginY - _baselines[line]);
            face.GetGlyphRunOutline(glyphRun.FontEmSize, indices, glyphRun.Advances, glyphRun.Offsets,
                glyphRun.IsSideways, (glyphRun.BidiLevel & 1) != 0, sink);
        }

        private int LineOf(int position)
        {
            for (var i = 0; i < _baselines.Length; i++)
            {
                // This is a linear search over line end offsets, which is fine for the small line
                // counts seen here.
                if (position < _starts[i + 1])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// With snapping disabled and identity transform at 1 pixel per DIP, positions stay
        /// unrounded layout coordinates.
        /// </summary>
        public override SharpGen.Runtime.RawBool IsPixelSnappingDisabled(IntPtr clientDrawingContext) => true;

        public override System.Numerics.Matrix3x2 GetCurrentTransform(IntPtr clientDrawingContext) =>
            System.Numerics.Matrix3x2.Identity;

        public override float GetPixelsPerDip(IntPtr clientDrawingContext) => 1;
    }
}

/// <summary>
/// Accumulates glyph outlines into a <see cref="ScratchPath"/>, offset by the glyph run's origin -
/// figures as MoveTo/Close, straight lines as line segments and Béziers as curves.
/// </summary>
internal sealed class OutlineSink : SharpGen.Runtime.CallbackBase, ID2D1SimplifiedGeometrySink
{
    private ScratchPath _path;
    private double _dx, _dy;

    public OutlineSink(ScratchPath path, double dx, double dy)
    {
        _path = path;
        _dx = dx;
        _dy = dy;
    }

    private CGPoint P(System.Numerics.Vector2 v) => new(v.X + _dx, v.Y + _dy);

    public void SetFillMode(FillMode fillMode)
    {
    }

    public void SetSegmentFlags(PathSegment vertexFlags)
    {
    }

    public void BeginFigure(System.Numerics.Vector2 startPoint, FigureBegin figureBegin) => _path.MoveTo(P(startPoint));

    public void AddLines(System.Numerics.Vector2[] points)
    {
        foreach (var point in points)
        {
            _path.AddLine(P(point));
        }
    }

    public void AddBeziers(BezierSegment[] beziers)
    {
        foreach (var bezier in beziers)
        {
            // Direct2D Béziers store the endpoint in Point3, and AddCurve takes the endpoint
            // first, then the two control points.
            _path.AddCurve(P(bezier.Point3), P(bezier.Point1), P(bezier.Point2));
        }
    }

    public void EndFigure(FigureEnd figureEnd)
    {
        // Open figures are left unclosed, so only explicitly closed contours get a close segment.
        if (figureEnd == FigureEnd.Closed)
        {
            _path.CloseSubpath();
        }
    }

    public void Close()
    {
    }
}
