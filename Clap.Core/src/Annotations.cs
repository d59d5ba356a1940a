/*
 * Models marks drawn over an image: a color value, an estimating text measurer, and an annotation
 * record whose geometry comes from its first and last points, or from every point for freehand
 * strokes. Bounds, hit testing, movement and restyling all read the same tool and point list. Text
 * and measure labels are sized through the static Measurer, which starts as the estimating one.
 * Measure ticks and labels are scaled by MeasureUnit, so they shrink as the scale argument grows
 * past 1.
 */
using System.Globalization;
using System.Linq;
namespace Clap.Core;

public readonly record struct SrgbColor(double R, double G, double B, double A = 1) {
  public static readonly SrgbColor White = new(1, 1, 1);
  public static readonly SrgbColor Black = new(0, 0, 0);
  public static readonly SrgbColor Clear = new(0, 0, 0, 0);

  /// <summary>
  /// Reads the low 24 bits as 0xRRGGBB and ignores any higher bits, so alpha is always 1; for
  /// example 0x336699 gives R = 0x33 / 255 = 0.2.
  /// </summary>
  public static SrgbColor FromHex(uint v) => new(
    (v >> 16 & 0xFF) / 255.0,
    (v >> 8 & 0xFF) / 255.0,
    (v & 0xFF) / 255.0);
  public static SrgbColor Gray(double white, double alpha = 1) =>
    new(white, white, white, alpha);
  public SrgbColor WithAlpha(double a) => this with { A = a };

  /// Rec. 601 luma (foreground weighting)
  public double Luma => 0.299 * R + 0.587 * G + 0.114 * B;
  public (byte R, byte G, byte B, byte A) Bytes => (ToByte(R), ToByte(G), ToByte(B), ToByte(A));
  /// <summary>
  /// Clamping before scaling makes out-of-range channels saturate at 0 or 255 instead of wrapping
  /// in the byte cast.
  /// </summary>
  static byte ToByte(double v) => (byte)CGMath.Rounded(CGMath.Clamp(v, 0, 1) * 255);
  /// "#RRGGBB" – byte precision
  public string Hex => string.Create(CultureInfo.InvariantCulture, $"#{Bytes.R:X2}{Bytes.G:X2}{Bytes.B:X2}");
}

public sealed class ApproximateMarkText : IMarkText {
  public static readonly ApproximateMarkText Shared = new();

  /// <summary>
  /// Width is text elements × fontSize × 0.6, so an emoji or a combining sequence counts once;
  /// "abc" at size 10 estimates 18 by 12.
  /// </summary>
  public CGSize TextSize(string text, double fontSize) =>
    new(new StringInfo(text).LengthInTextElements * fontSize * 0.6, LineHeight(fontSize));
  public CGSize LabelSize(string text, double fontSize) =>
    new(new StringInfo(text).LengthInTextElements * fontSize * 0.6, LineHeight(fontSize));
  public double LineHeight(double fontSize) => fontSize * 1.2;
}

public record struct Annotation(
  AnnotationTool Tool,
  SrgbColor Color,
  ValueArray<CGPoint> Points,
  double LineWidth,
  string Text = "",
  double PixelScale = 1,
  double? TextSize = null) {
  public const double SpotlightDim = 0.55;
  public const double HighlightAlpha = 0.38, HighlightRadius = 2;
  public const double TextShadowAlpha = 0.45, TextShadowBlur = 2, TextShadowDrop = 1;
  public const double MinFreeTextSize = 6, MaxFreeTextSize = 400;
  /// Default sizing for freshly placed text; pinned text carries its own
  /// size in TextSize.
  public double EffectiveFontSize => TextSize ?? FontSize(LineWidth);
  /// <summary>
  /// First and Last fall back to the origin on an empty list, so the geometry below never indexes
  /// past the end.
  /// </summary>
  CGPoint First => Points.Count > 0 ? Points[0] : CGPoint.Zero;
  CGPoint Last => Points.Count > 0 ? Points[Points.Count - 1] : CGPoint.Zero;

  /// <summary>
  /// Only an exactly equal Y counts as horizontal; any vertical offset switches to the vertical
  /// layout.
  /// </summary>
  public bool IsHorizontalMeasure => Points.Count == 0 || First.Y == Last.Y;
  public int PixelLength {
    get {
      if (Points.Count == 0) return 0;
      var (f, l) = (First, Last);
      // Length is the larger axis distance, not the diagonal, converted to image pixels; (0,0) to
      // (30,4) at PixelScale 2 gives 60.
      return (int)CGMath.Rounded(System.Math.Max(System.Math.Abs(l.X - f.X), System.Math.Abs(l.Y - f.Y)) * PixelScale);
    }
  }

  /// <summary>
  /// Scales at or below 1 give a unit of 1, and scale 4 gives 0.25.
  /// </summary>
  public static double MeasureUnit(double scale) => 1 / System.Math.Max(scale, 1);
  public double MeasureTick(double ds) => (3 + LineWidth * 1.5) * ds;
  public double MeasureLabelFontSize(double ds) => (9 + LineWidth * 2) * ds;
  public string MeasureLabelText => string.Create(CultureInfo.InvariantCulture, $"{PixelLength} px");
  /// <summary>
  /// Picks black ink on light marks and white ink on dark ones, with the switch at luma 0.6.
  /// </summary>
  public SrgbColor MeasureLabelInk => Color.Luma > 0.6 ? SrgbColor.Black : SrgbColor.White;
  public CGRect MeasureLabelRect(double ds) {
    var textSize = Measurer.LabelSize(MeasureLabelText, MeasureLabelFontSize(ds));
    var gapH = (4 + LineWidth) * ds;
    var gapV = (1.5 + LineWidth * 0.5) * ds;
    var w = textSize.Width + gapH * 2;
    var h = textSize.Height + gapV * 2;
    var (f, l) = (First, Last);
    var mid = new CGPoint((f.X + l.X) / 2, (f.Y + l.Y) / 2);
    var span = System.Math.Max(System.Math.Abs(l.X - f.X), System.Math.Abs(l.Y - f.Y));
    var tick = MeasureTick(ds);
    // Needs the label's extent along the measure plus both ticks. With LineWidth 2 and ds 1, tick
    // is 6 and a six-element label at size 13 is 46.8 + 12 = 58.8 wide, so need is 70.8. A span of
    // 50 then moves the label off the line by 9.
    var need = (IsHorizontalMeasure ? w : h) + tick * 2;
    if (span < need) {
      var k = tick + 3 * ds;
      return IsHorizontalMeasure
        ? new CGRect(mid.X - w / 2, mid.Y + k, w, h)
        : new CGRect(mid.X + k, mid.Y - h / 2, w, h);
    }
    return new CGRect(mid.X - w / 2, mid.Y - h / 2, w, h);
  }
  /// <summary>
  /// Yields the bar of thickness ds centered on the line, then two end caps 2 × tick long that sit
  /// inside the span's ends.
  /// </summary>
  public CGRect[] MeasureBars(double ds) {
    if (Points.Count == 0) return System.Array.Empty<CGRect>();
    var (f, l) = (First, Last);
    double w = ds, tick = MeasureTick(ds);
    if (IsHorizontalMeasure) {
      var x1 = System.Math.Min(f.X, l.X);
      var x2 = System.Math.Max(f.X, l.X);
      var y = f.Y;
      return [
        new CGRect(x1, y - w / 2, x2 - x1, w),
        new CGRect(x1, y - tick, w, tick * 2),
        new CGRect(x2 - w, y - tick, w, tick * 2),
      ];
    } else {
      var y1 = System.Math.Min(f.Y, l.Y);
      var y2 = System.Math.Max(f.Y, l.Y);
      var x = f.X;
      return [
        new CGRect(x - w / 2, y1, w, y2 - y1),
        new CGRect(x - tick, y1, tick * 2, w),
        new CGRect(x - tick, y2 - w, tick * 2, w),
      ];
    }
  }

  /// Soft corner radius for the spotlight
  public static double SpotlightRadius(CGRect box) =>
    System.Math.Min(8, System.Math.Min(box.Width, box.Height) / 4);

  /// <summary>
  /// LineWidth 2 gives size 20.
  /// </summary>
  public static double FontSize(double lineWidth) => 12 + lineWidth * 4;

  /// <summary>
  /// dragged defaults to infinity so the drag checks pass when it is omitted. The negated
  /// comparison also rejects NaN. Pen strokes need at least three points.
  /// </summary>
  public bool IsMeaningful(double dragged = double.PositiveInfinity) => Tool switch {
    AnnotationTool.Pen => Points.Count > 2 && dragged >= 3,
    AnnotationTool.Measure => PixelLength > 0 && dragged >= 3,
    AnnotationTool.Text => Text.Length > 0,
    _ when Points.Count == 0 || !(dragged >= 4) => false,
    _ => !IsDegenerate && Hypot(Last.X - First.X, Last.Y - First.Y) > 0,
  };

  /// A shape thinner than one image pixel
  public bool IsDegenerate {
    get {
      if (Points.Count == 0) return true;
      var f = First;
      var l = Last;
      // One image pixel in drawing units when PixelScale exceeds 1; otherwise a floor of 1.
      var floor = 1 / System.Math.Max(PixelScale, 1);
      return Tool switch {
        AnnotationTool.Arrow or AnnotationTool.Measure =>
          Hypot(l.X - f.X, l.Y - f.Y) < floor,
        AnnotationTool.Pen or AnnotationTool.Text => false,
        _ => Box.Width < floor || Box.Height < floor,
      };
    }
  }

  public CGRect Box {
    get {
      var (f, l) = (First, Last);
      return new CGRect(System.Math.Min(f.X, l.X), System.Math.Min(f.Y, l.Y),
        System.Math.Abs(l.X - f.X), System.Math.Abs(l.Y - f.Y));
    }
  }

  public CGRect Bounds(double scale = 1) {
    switch (Tool) {
      case AnnotationTool.Text:
        return new CGRect(First, Measurer.TextSize(Text, EffectiveFontSize));
      case AnnotationTool.Box or AnnotationTool.Highlight:
        return Box.InsetBy(-LineWidth / 2, -LineWidth / 2);
      case AnnotationTool.Spotlight or AnnotationTool.Pixelate or AnnotationTool.Blur:
        return Box;
      case AnnotationTool.Measure:
        var unit = MeasureUnit(scale);
        return Box.InsetBy(-MeasureTick(unit), -MeasureTick(unit))
          .Union(MeasureLabelRect(unit));
    }

    // Freehand fallback: the extent of every point, padded by twice the line width. An empty list
    // gives a padded rectangle at the origin.
    var minX = 0.0;
    var minY = 0.0;
    var maxX = 0.0;
    var maxY = 0.0;
    if (Points.Count > 0) {
      minX = maxX = Points[0].X;
      minY = maxY = Points[0].Y;

      foreach (var p in Points) {
        minX = System.Math.Min(minX, p.X);
        maxX = System.Math.Max(maxX, p.X);
        minY = System.Math.Min(minY, p.Y);
        maxY = System.Math.Max(maxY, p.Y);
      }
    }

    return new CGRect(minX, minY, maxX - minX, maxY - minY).InsetBy(-LineWidth * 2, -LineWidth * 2);
  }

  public bool Hit(CGPoint p, double tolerance, double scale) {
    // band widens the tolerance by half the stroke, so hits count on the painted edge.
    var band = tolerance + LineWidth / 2;
    switch (Tool) {
      case AnnotationTool.Text or AnnotationTool.Highlight or
           AnnotationTool.Pixelate or AnnotationTool.Blur:
        return Bounds(scale).InsetBy(-tolerance, -tolerance).Contains(p);
      case AnnotationTool.Spotlight:
        // Only a ring of width pad around the spotlight edge hits, and its interior is excluded.
        // When the box is too small to leave a core, the whole outset hits.
        var pad = tolerance + 3 / scale;
        var outset = Box.InsetBy(-pad, -pad);
        var core = Box.InsetBy(pad, pad);
        return outset.Contains(p) &&
               !(core.Width > 0 && core.Height > 0 && core.Contains(p));
      case AnnotationTool.Measure:
        if (Points.Count == 0) return false;
        var unit = MeasureUnit(scale);
        // The whole span, the ticks included
        if (Distance(p, First, Last) <= tolerance + MeasureTick(unit)) return true;
        return MeasureLabelRect(unit).InsetBy(-tolerance, -tolerance).Contains(p);
      case AnnotationTool.Box:
        var ring = Box.InsetBy(-band, -band);
        var hole = Box.InsetBy(band, band);
        return ring.Contains(p) &&
               !(hole.Width > 0 && hole.Height > 0 && hole.Contains(p));
      case AnnotationTool.Arrow:
        // An arrow allows one more line width beyond band.
        return Points.Count > 0 && Distance(p, First, Last) <= band + LineWidth;
      default:
        // Tests each consecutive segment, so a single point never hits.
        for (var i = 0; i + 1 < Points.Count; i++)
          if (Distance(p, Points[i], Points[i + 1]) <= band) return true;
        return false;
    }
  }

  public static double Distance(CGPoint p, CGPoint a, CGPoint b) {
    var dx = b.X - a.X;
    var dy = b.Y - a.Y;
    var len2 = dx * dx + dy * dy;
    // A zero-length or NaN segment falls back to plain point distance.
    if (!(len2 > 0)) return Hypot(p.X - a.X, p.Y - a.Y);
    // Projects p onto the segment and clamps t to [0,1]. For p(5,5), a(0,0), b(10,0), t is 0.5 and
    // the distance is 5.
    var t = System.Math.Max(0, System.Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
    return Hypot(p.X - (a.X + t * dx), p.Y - (a.Y + t * dy));
  }

  /// Euclidean length
  public static double Hypot(double x, double y) => System.Math.Sqrt(x * x + y * y);

  public Annotation Offset(CGPoint d) =>
    this with { Points = Points.Select(p => new CGPoint(p.X + d.X, p.Y + d.Y)).ToValueArray() };

  /// Displacement confined to the image
  public Annotation Moved(CGPoint d, CGSize imageSize) =>
    Moved(d, new CGRect(CGPoint.Zero, imageSize));

  /// Displacement confined to the bounds
  public Annotation Moved(CGPoint d, CGRect bounds) {
    var (dx, dy) = (d.X, d.Y);
    // Confined tools clamp the delta so the box stays inside bounds. For a box at minX 10 and
    // bounds from 0, dx of -15 becomes -10.
    if (AnnotationTools.IsConfined(Tool)) {
      var box = Box;
      dx = System.Math.Min(System.Math.Max(dx, bounds.MinX - box.MinX), bounds.MaxX - box.MaxX);
      dy = System.Math.Min(System.Math.Max(dy, bounds.MinY - box.MinY), bounds.MaxY - box.MaxY);
    }

    return Offset(new CGPoint(dx, dy));
  }

  /// Restyle an existing mark
  public Annotation? Restyled(
    SrgbColor? color = null, double? lineWidth = null) {
    // Returns null when nothing would change, so callers can skip no-op edits.
    var a = this;
    if (color is {} tint && AnnotationTools.UsesColor(Tool) && Color != tint)
      a.Color = tint;
    // A pinned TextSize makes even the same width a change. Setting the width clears the pin, so
    // text goes back to FontSize(LineWidth).
    if (lineWidth is { } weight && AnnotationTools.UsesLineWidth(Tool)
        && (LineWidth != weight || TextSize is not null)) {
      a.LineWidth = weight;
      a.TextSize = null;
    }
    return a == this ? null : a;
  }

  /// <summary>
  /// Null for an empty point list.
  /// </summary>
  public ArrowShape? Arrow => Points.Count == 0 ? null : ArrowShape.Make(First, Last, LineWidth);

  /// <summary>
  /// Shared by every annotation; replacing it changes text bounds and measure label layout
  /// everywhere.
  /// </summary>
  public static IMarkText Measurer { get; set; } = ApproximateMarkText.Shared;
}
