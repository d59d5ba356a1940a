// Plain stand-in for the NuGet package Vortice.Direct2D1 (namespace Vortice.Direct2D1), which no registry here serves.
// It holds only the types and members that Clap calls; methods do nothing and create methods return new empty objects.
// Fixed figure: a render target's MaximumBitmapSize is 16384 pixels (Direct3D 11's texture limit), which callers take as real.
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public enum FactoryType { MultiThreaded = 1 }
public enum DebugLevel { None }
public enum DeviceContextOptions { None }
[Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4 }
public enum AntialiasMode { PerPrimitive, Aliased }
public enum InterpolationMode { NearestNeighbor, Linear, HighQualityCubic = 5 }
public enum BitmapInterpolationMode { NearestNeighbor, Linear }
public enum ExtendMode { Clamp, Wrap }
public enum DashStyle { Solid, Custom = 5 }
public enum CapStyle { Flat, Square, Round }
public enum LineJoin { Miter, Bevel, Round, MiterOrBevel }
public enum CombineMode { Exclude = 3 }
public enum FigureBegin { Filled, Hollow }
public enum FigureEnd { Open, Closed }
public enum FillMode { Alternate, Winding }
public enum SweepDirection { Clockwise = 1 }
public enum ArcSize { Small, Large }
[Flags] public enum PathSegment { }
[Flags] public enum MapOptions { Read = 1 }
[Flags] public enum DrawTextOptions { None = 0, EnableColorFont = 4 }
public enum TextAntialiasMode { Grayscale = 2 }
public enum CompositeMode { SourceOver, Plus = 9 }
public enum UnitMode { Pixels = 1 }
public enum StrokeTransformType { Normal }
public enum ShadowOptimization { Balanced = 1 }
public enum GaussianBlurOptimization { Balanced = 1, Quality }
public enum BorderMode { Soft, Hard }
public enum BorderEdgeMode { Clamp }
public enum ColorMatrixAlphaMode { Premultiplied = 1 }
public enum AffineTransform2DInterpolationMode { NearestNeighbor, Linear }

public struct BitmapProperties1
{
    public float DpiX, DpiY;
    public BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions) { DpiX = dpiX; DpiY = dpiY; }
}
public struct BitmapBrushProperties1 { public ExtendMode ExtendModeX, ExtendModeY; public InterpolationMode InterpolationMode; }
public struct StrokeStyleProperties { public CapStyle StartCap, EndCap, DashCap; public LineJoin LineJoin; public float MiterLimit; public DashStyle DashStyle; }
public struct StrokeStyleProperties1 { public CapStyle StartCap, EndCap, DashCap; public LineJoin LineJoin; public float MiterLimit; public DashStyle DashStyle; public float DashOffset; public StrokeTransformType TransformType; }
public struct GradientStop { public float Position; public Color4 Color; }
public struct LinearGradientBrushProperties { public Vector2 StartPoint, EndPoint; }
public struct RadialGradientBrushProperties { public Vector2 Center; public float RadiusX, RadiusY; }
public struct RoundedRectangle { public RoundedRectangle(RawRectF rect, float radiusX, float radiusY) { } }
public struct Ellipse { public Ellipse(Vector2 point, float radiusX, float radiusY) { } }
public struct ArcSegment
{
    public Vector2 Point; public Size Size; public float RotationAngle; public SweepDirection SweepDirection; public ArcSize ArcSize;
    public ArcSegment(Vector2 point, Size size, float rotationAngle, SweepDirection sweepDirection, ArcSize arcSize)
    { Point = point; Size = size; RotationAngle = rotationAngle; SweepDirection = sweepDirection; ArcSize = arcSize; }
}
public struct BezierSegment
{
    public Vector2 Point1, Point2, Point3;
    public BezierSegment(Vector2 point1, Vector2 point2, Vector2 point3) { Point1 = point1; Point2 = point2; Point3 = point3; }
}
public struct QuadraticBezierSegment { public Vector2 Point1, Point2; }
public struct LayerParameters1 { public Rect ContentBounds; public ID2D1Geometry? GeometricMask; public AntialiasMode MaskAntialiasMode; public Matrix3x2 MaskTransform; public float Opacity; public ID2D1Brush? OpacityBrush; }
public struct MappedRect { public uint Pitch; public IntPtr Bits; }

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType, DebugLevel debugLevel) where T : ID2D1Factory
        => (T)Activator.CreateInstance(typeof(T))!;
}

public partial class ID2D1Resource : ComObject
{
    public override T QueryInterface<T>() => (T)Activator.CreateInstance(typeof(T))!;
    /// <summary>
    /// Never gives null, since the cast always succeeds. The real QueryInterfaceOrNull gives null
    /// when the object lacks the interface, so a null branch after it is never taken with this
    /// stub.
    /// </summary>
    public override T? QueryInterfaceOrNull<T>() where T : class => QueryInterface<T>();
}
public partial class ID2D1Factory : ComObject
{
    public override T QueryInterface<T>() => (T)Activator.CreateInstance(typeof(T))!;
    public override T? QueryInterfaceOrNull<T>() where T : class => QueryInterface<T>();
    public ID2D1EllipseGeometry CreateEllipseGeometry(Ellipse ellipse) => new();
    public ID2D1GeometryGroup CreateGeometryGroup(FillMode fillMode, ID2D1Geometry[] geometries) => new();
    public ID2D1RectangleGeometry CreateRectangleGeometry(Rect rectangle) => new();
    public ID2D1RoundedRectangleGeometry CreateRoundedRectangleGeometry(RoundedRectangle roundedRectangle) => new();
    public ID2D1StrokeStyle CreateStrokeStyle(StrokeStyleProperties strokeStyleProperties, float[]? dashes = null) => new();
}
public partial class ID2D1Factory1 : ID2D1Factory
{
    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => new();
    public ID2D1PathGeometry1 CreatePathGeometry() => new();
    public ID2D1StrokeStyle1 CreateStrokeStyle(StrokeStyleProperties1 strokeStyleProperties, float[]? dashes = null) => new();
}
public partial class ID2D1Multithread : ComObject { public void Enter() { } public void Leave() { } }
public partial class ID2D1Device : ID2D1Resource { public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options = DeviceContextOptions.None) => new(); }
public partial class ID2D1Image : ID2D1Resource { }
public partial class ID2D1Bitmap : ID2D1Image
{
    public Size Size { get; init; }
    public SizeI PixelSize { get; init; }
    public Size Dpi { get; init; } = new(96, 96);
    public Result CopyFromBitmap(ID2D1Bitmap bitmap) => Result.Ok;
    public Result CopyFromBitmap(System.Drawing.Point destinationPoint, ID2D1Bitmap bitmap, System.Drawing.Rectangle sourceRectangle) => Result.Ok;
    public Result CopyFromMemory(System.Drawing.Rectangle destinationRectangle, byte[] sourceData, uint pitch) => Result.Ok;
}
public partial class ID2D1Bitmap1 : ID2D1Bitmap
{
    byte[]? _mapped;
    // Mapping hands out a zeroed buffer of the bitmap's pixel size (at least one byte), kept until Unmap.
    public MappedRect Map(MapOptions options)
    {
        // Direct2D's Map fails for a bitmap made without CpuRead, and otherwise exposes the
        // bitmap's own pixels. This one checks no options and exposes only zeros.
        uint pitch = (uint)Math.Max(PixelSize.Width, 0) * 4;
        _mapped = GC.AllocateArray<byte>(Math.Max((int)pitch * Math.Max(PixelSize.Height, 0), 1), pinned: true);
        return new() { Pitch = pitch, Bits = Marshal.UnsafeAddrOfPinnedArrayElement(_mapped, 0) };
    }
    public void Unmap() => _mapped = null;
}
public partial class ID2D1CommandList : ID2D1Image { public void Close() { } }
public partial class ID2D1Brush : ID2D1Resource { public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity; public float Opacity { get; set; } = 1; }
public partial class ID2D1SolidColorBrush : ID2D1Brush { public Color4 Color { get; set; } }
public partial class ID2D1LinearGradientBrush : ID2D1Brush { }
public partial class ID2D1RadialGradientBrush : ID2D1Brush { }
public partial class ID2D1BitmapBrush1 : ID2D1Brush { }
public partial class ID2D1GradientStopCollection : ID2D1Resource { }
public partial class ID2D1StrokeStyle : ID2D1Resource { }
public partial class ID2D1StrokeStyle1 : ID2D1StrokeStyle { }
public partial class ID2D1Layer : ID2D1Resource { }
public partial class ID2D1GeometryRealization : ID2D1Resource { }
public partial class ID2D1Geometry : ID2D1Resource
{
    public void CombineWithGeometry(ID2D1Geometry inputGeometry, CombineMode combineMode, Matrix3x2? inputGeometryTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink) { }
}
public partial class ID2D1EllipseGeometry : ID2D1Geometry { }
public partial class ID2D1RectangleGeometry : ID2D1Geometry { }
public partial class ID2D1RoundedRectangleGeometry : ID2D1Geometry { }
public partial class ID2D1GeometryGroup : ID2D1Geometry { }
public partial class ID2D1PathGeometry : ID2D1Geometry { public ID2D1GeometrySink Open() => new ID2D1GeometrySinkNative(); }
public partial class ID2D1PathGeometry1 : ID2D1PathGeometry { }

public partial interface ID2D1SimplifiedGeometrySink : ICallbackable, IDisposable
{
    void SetFillMode(FillMode fillMode);
    void SetSegmentFlags(PathSegment vertexFlags);
    void BeginFigure(Vector2 startPoint, FigureBegin figureBegin);
    void AddLines(Vector2[] points);
    void AddBeziers(BezierSegment[] beziers);
    void EndFigure(FigureEnd figureEnd);
    void Close();
}
public partial interface ID2D1GeometrySink : ID2D1SimplifiedGeometrySink
{
    void AddLine(Vector2 point);
    void AddBezier(BezierSegment bezier);
    void AddQuadraticBezier(QuadraticBezierSegment bezier);
    void AddArc(ArcSegment arc);
}
public partial class ID2D1GeometrySinkNative : CallbackBase, ID2D1GeometrySink
{
    public void SetFillMode(FillMode fillMode) { }
    public void SetSegmentFlags(PathSegment vertexFlags) { }
    public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) { }
    public void AddLines(Vector2[] points) { }
    public void AddBeziers(BezierSegment[] beziers) { }
    public void EndFigure(FigureEnd figureEnd) { }
    public void Close() { }
    public void AddLine(Vector2 point) { }
    public void AddBezier(BezierSegment bezier) { }
    public void AddQuadraticBezier(QuadraticBezierSegment bezier) { }
    public void AddArc(ArcSegment arc) { }
}

public partial class ID2D1Effect : ComObject
{
    public ID2D1Image Output => new();
    public void SetInput(uint index, ID2D1Image? input, bool invalidate) { }
}

public partial class ID2D1RenderTarget : ID2D1Resource
{
    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
    public AntialiasMode AntialiasMode { get; set; }
    public TextAntialiasMode TextAntialiasMode { get; set; }
    public Size Dpi { get; set; } = new(96, 96);
    public void SetDpi(float dpiX, float dpiY) => Dpi = new(dpiX, dpiY);
    public uint MaximumBitmapSize => 16384;
    public void BeginDraw() { }
    /// <summary>
    /// Always Ok here. Direct2D's EndDraw can fail, for instance with D2DERR_RECREATE_TARGET after
    /// the device is lost, so that path never runs against this stub.
    /// </summary>
    public Result EndDraw() => Result.Ok;
    public void Clear(Color4? clearColor) { }
    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => new() { Color = color };
    public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] gradientStops, ExtendMode extendMode = ExtendMode.Clamp) => new();
    public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties linearGradientBrushProperties, ID2D1GradientStopCollection gradientStopCollection) => new();
    public ID2D1RadialGradientBrush CreateRadialGradientBrush(RadialGradientBrushProperties radialGradientBrushProperties, ID2D1GradientStopCollection gradientStopCollection) => new();
    public ID2D1Layer CreateLayer() => new();
    public ID2D1Layer CreateLayer(Size? size) => new();
    public void DrawLine(Vector2 point0, Vector2 point1, ID2D1Brush brush, float strokeWidth = 1, ID2D1StrokeStyle? strokeStyle = null) { }
    public void DrawRectangle(Rect rect, ID2D1Brush brush, float strokeWidth = 1, ID2D1StrokeStyle? strokeStyle = null) { }
    public void FillRectangle(Rect rect, ID2D1Brush brush) { }
    public void DrawRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush, float strokeWidth = 1, ID2D1StrokeStyle? strokeStyle = null) { }
    public void FillRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush) { }
    public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth = 1, ID2D1StrokeStyle? strokeStyle = null) { }
    public void FillEllipse(Ellipse ellipse, ID2D1Brush brush) { }
    public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth = 1, ID2D1StrokeStyle? strokeStyle = null) { }
    public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush, ID2D1Brush? opacityBrush = null) { }
    public void DrawBitmap(ID2D1Bitmap bitmap, Rect? destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode, Rect? sourceRectangle) { }
    public void DrawTextLayout(Vector2 origin, IDWriteTextLayout textLayout, ID2D1Brush defaultFillBrush, DrawTextOptions options = DrawTextOptions.None) { }
    public void PushAxisAlignedClip(Rect clipRect, AntialiasMode antialiasMode) { }
    public void PopAxisAlignedClip() { }
    public void PopLayer() { }
}
public partial class ID2D1DeviceContext : ID2D1RenderTarget
{
    public ID2D1Image? Target { get; set; }
    public UnitMode UnitMode { get; set; }
    public ID2D1Bitmap1 CreateBitmap(SizeI size, IntPtr sourceData, uint pitch, BitmapProperties1 bitmapProperties)
    {
        // A DPI of 0 becomes 96 here, where Direct2D takes the device context's DPI. The source
        // data, pixel format and options are ignored, so the bitmap holds no pixels. Size is in
        // DIPs: 200 pixels at 192 DPI give 100.
        float dpiX = bitmapProperties.DpiX > 0 ? bitmapProperties.DpiX : 96, dpiY = bitmapProperties.DpiY > 0 ? bitmapProperties.DpiY : 96;
        return new() { PixelSize = size, Size = new(size.Width * 96 / dpiX, size.Height * 96 / dpiY), Dpi = new(dpiX, dpiY) };
    }
    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1? bitmapProperties) => new();
    public ID2D1BitmapBrush1 CreateBitmapBrush(ID2D1Bitmap bitmap, BitmapBrushProperties1 bitmapBrushProperties) => new();
    public ID2D1CommandList CreateCommandList() => new();
    public void DrawBitmap(ID2D1Bitmap bitmap, Rect? destinationRectangle, float opacity, InterpolationMode interpolationMode, Rect? sourceRectangle, Matrix4x4? perspectiveTransform = null) { }
    public void DrawImage(ID2D1Image image, Vector2? targetOffset = null, Rect? imageRectangle = null, InterpolationMode interpolationMode = InterpolationMode.Linear, CompositeMode compositeMode = CompositeMode.SourceOver) { }
    public void PushLayer(LayerParameters1 layerParameters, ID2D1Layer? layer) { }
}
public partial class ID2D1DeviceContext1 : ID2D1DeviceContext
{
    public ID2D1GeometryRealization CreateFilledGeometryRealization(ID2D1Geometry geometry, float flatteningTolerance) => new();
    public ID2D1GeometryRealization CreateStrokedGeometryRealization(ID2D1Geometry geometry, float flatteningTolerance, float strokeWidth, ID2D1StrokeStyle? strokeStyle) => new();
    public void DrawGeometryRealization(ID2D1GeometryRealization geometryRealization, ID2D1Brush brush) { }
}
