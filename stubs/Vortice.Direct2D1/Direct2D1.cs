// Plain stand-in for the NuGet package Vortice.Direct2D1 (namespace Vortice.Direct2D1), which no registry here serves.
// It holds only the types and members that Clap calls; methods do nothing and create methods return new empty objects.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public enum FactoryType { SingleThreaded, MultiThreaded }
public enum DebugLevel { None, Error, Warning, Information }
public enum DeviceContextOptions { None, EnableMultithreadedOptimizations }
[Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4, GdiCompatible = 8 }
public enum AntialiasMode { PerPrimitive, Aliased }
public enum InterpolationMode { NearestNeighbor, Linear, Cubic, MultiSampleLinear, Anisotropic, HighQualityCubic }
public enum BitmapInterpolationMode { NearestNeighbor, Linear }
public enum ExtendMode { Clamp, Wrap, Mirror }
public enum DashStyle { Solid, Dash, Dot, DashDot, DashDotDot, Custom }
public enum CapStyle { Flat, Square, Round, Triangle }
public enum LineJoin { Miter, Bevel, Round, MiterOrBevel }
public enum CombineMode { Union, Intersect, Xor, Exclude }
public enum FigureBegin { Filled, Hollow }
public enum FigureEnd { Open, Closed }
public enum FillMode { Alternate, Winding }
public enum SweepDirection { CounterClockwise, Clockwise }
public enum ArcSize { Small, Large }
[Flags] public enum MapOptions { None = 0, Read = 1, Write = 2, Discard = 4 }
[Flags] public enum DrawTextOptions { None = 0, NoSnap = 1, Clip = 2, EnableColorFont = 4, DisableColorBitmapSnapping = 8 }
public enum TextAntialiasMode { Default, ClearType, Grayscale, Aliased }
[Flags] public enum LayerOptions1 { None = 0, InitializeFromBackground = 1, IgnoreAlpha = 2 }
public enum CompositeMode { SourceOver, DestinationOver, SourceIn, DestinationIn, SourceOut, DestinationOut, SourceAtop, DestinationAtop, Xor, Plus, SourceCopy, BoundedSourceCopy, MaskInvert }
public enum PrimitiveBlend { SourceOver, Copy, Min, Add, Max }
public enum UnitMode { Dips, Pixels }
public enum StrokeTransformType { Normal, Fixed, Hairline }
public enum ShadowOptimization { Speed, Balanced, Quality }
public enum GaussianBlurOptimization { Speed, Balanced, Quality }
public enum BorderMode { Soft, Hard }
public enum BorderEdgeMode { Clamp, Wrap, Mirror }
public enum GeometrySimplificationOption { CubicsAndLines, Lines }

public struct BitmapProperties { public PixelFormat PixelFormat; public float DpiX, DpiY; public BitmapProperties(PixelFormat pixelFormat, float dpiX = 96, float dpiY = 96) { PixelFormat = pixelFormat; DpiX = dpiX; DpiY = dpiY; } }
public struct BitmapProperties1
{
    public PixelFormat PixelFormat; public float DpiX, DpiY; public BitmapOptions BitmapOptions; public ID2D1ColorContext? ColorContext;
    public BitmapProperties1(PixelFormat pixelFormat, float dpiX = 96, float dpiY = 96, BitmapOptions bitmapOptions = BitmapOptions.None, ID2D1ColorContext? colorContext = null)
    { PixelFormat = pixelFormat; DpiX = dpiX; DpiY = dpiY; BitmapOptions = bitmapOptions; ColorContext = colorContext; }
}
public struct StrokeStyleProperties { public CapStyle StartCap, EndCap, DashCap; public LineJoin LineJoin; public float MiterLimit; public DashStyle DashStyle; public float DashOffset; }
public struct StrokeStyleProperties1 { public CapStyle StartCap, EndCap, DashCap; public LineJoin LineJoin; public float MiterLimit; public DashStyle DashStyle; public float DashOffset; public StrokeTransformType TransformType; }
public struct GradientStop { public float Position; public Color4 Color; public GradientStop(float position, Color4 color) { Position = position; Color = color; } }
public struct LinearGradientBrushProperties { public Vector2 StartPoint, EndPoint; public LinearGradientBrushProperties(Vector2 startPoint, Vector2 endPoint) { StartPoint = startPoint; EndPoint = endPoint; } }
public struct BrushProperties { public float Opacity; public Matrix3x2 Transform; public BrushProperties(float opacity, Matrix3x2 transform) { Opacity = opacity; Transform = transform; } }
public struct RoundedRectangle { public Rect Rect; public float RadiusX, RadiusY; public RoundedRectangle(Rect rect, float radiusX, float radiusY) { Rect = rect; RadiusX = radiusX; RadiusY = radiusY; } }
public struct Ellipse { public Vector2 Point; public float RadiusX, RadiusY; public Ellipse(Vector2 point, float radiusX, float radiusY) { Point = point; RadiusX = radiusX; RadiusY = radiusY; } }
public struct ArcSegment { public Vector2 Point; public Size Size; public float RotationAngle; public SweepDirection SweepDirection; public ArcSize ArcSize; }
public struct BezierSegment { public Vector2 Point1, Point2, Point3; }
public struct QuadraticBezierSegment { public Vector2 Point1, Point2; }
public struct LayerParameters1 { public Rect ContentBounds; public ID2D1Geometry? GeometricMask; public AntialiasMode MaskAntialiasMode; public Matrix3x2 MaskTransform; public float Opacity; public ID2D1Brush? OpacityBrush; public LayerOptions1 LayerOptions; }
public struct MappedRect { public int Pitch; public IntPtr Bits; }

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType = FactoryType.SingleThreaded, DebugLevel debugLevel = DebugLevel.None) where T : ID2D1Factory
        => (T)Activator.CreateInstance(typeof(T))!;
}

public partial class ID2D1Resource : ComObject { }
public partial class ID2D1Factory : ComObject { }
public partial class ID2D1Factory1 : ID2D1Factory { public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => new(); }
public partial class ID2D1Multithread : ComObject { public void Enter() { } public void Leave() { } }
public partial class ID2D1Device : ID2D1Resource { public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => new(); }
public partial class ID2D1Image : ID2D1Resource { }
public partial class ID2D1Bitmap : ID2D1Image { }
public partial class ID2D1Bitmap1 : ID2D1Bitmap { }
public partial class ID2D1ColorContext : ID2D1Resource { }
public partial class ID2D1CommandList : ID2D1Image { public void Close() { } }
public partial class ID2D1Brush : ID2D1Resource { }
public partial class ID2D1SolidColorBrush : ID2D1Brush { }
public partial class ID2D1LinearGradientBrush : ID2D1Brush { }
public partial class ID2D1BitmapBrush : ID2D1Brush { }
public partial class ID2D1BitmapBrush1 : ID2D1BitmapBrush { }
public partial class ID2D1GradientStopCollection : ID2D1Resource { }
public partial class ID2D1StrokeStyle : ID2D1Resource { }
public partial class ID2D1StrokeStyle1 : ID2D1StrokeStyle { }
public partial class ID2D1Layer : ID2D1Resource { }
public partial class ID2D1Geometry : ID2D1Resource { }
public partial class ID2D1RoundedRectangleGeometry : ID2D1Geometry { }
public partial class ID2D1PathGeometry : ID2D1Geometry { }
public partial class ID2D1PathGeometry1 : ID2D1PathGeometry { }
public partial class ID2D1GeometryRealization : ID2D1Resource { }
public partial class ID2D1SimplifiedGeometrySink : ComObject { }
public partial class ID2D1GeometrySink : ID2D1SimplifiedGeometrySink { }
public partial class ID2D1Effect : ComObject { }
public partial class ID2D1RenderTarget : ID2D1Resource { }
public partial class ID2D1DeviceContext : ID2D1RenderTarget { }
public partial class ID2D1DeviceContext1 : ID2D1DeviceContext { }
