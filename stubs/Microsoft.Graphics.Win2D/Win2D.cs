// Plain stand-in for the NuGet package Microsoft.Graphics.Win2D (namespaces Microsoft.Graphics.Canvas.*: a renderer),
// which no registry here serves. Only what Clap calls; drawing does nothing, measurements are empty and create
// methods return new empty objects.
// Fixed figure: CanvasDevice.MaximumBitmapSizeInPixels is 16384 (Direct3D 11's texture limit), which callers take as real.
using System.Numerics;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.UI;

namespace Microsoft.Graphics.Canvas
{
    public enum CanvasAlphaMode { Premultiplied, Straight, Ignore }
    public enum CanvasImageInterpolation { NearestNeighbor, Linear, HighQualityCubic = 5 }
    public enum CanvasEdgeBehavior { Clamp }
    public interface ICanvasResourceCreator { CanvasDevice Device { get; } }
    public interface ICanvasImage : IDisposable { }

    public sealed class CanvasDevice : ICanvasResourceCreator, IDisposable
    {
        public CanvasDevice Device => this;
        public int MaximumBitmapSizeInPixels => 16384;
        /// <summary>
        /// Never raised here; Win2D raises it when the underlying Direct3D device is lost.
        /// </summary>
        public event TypedEventHandler<CanvasDevice, object>? DeviceLost;
        /// <summary>
        /// Each call makes a new device here, while Win2D hands back the same shared device until
        /// it is lost, so two calls never give the same instance in this stub.
        /// </summary>
        public static CanvasDevice GetSharedDevice() => new();
        public void Dispose() { }
    }

    public class CanvasBitmap : ICanvasImage, ICanvasResourceCreator
    {
        protected CanvasBitmap(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
        { Device = resourceCreator.Device; Size = new(width, height); Dpi = dpi; }
        public CanvasDevice Device { get; }
        public float Dpi { get; }
        public Size Size { get; }
        public BitmapSize SizeInPixels => new() { Width = (uint)(Size.Width * Dpi / 96), Height = (uint)(Size.Height * Dpi / 96) };
        public Rect Bounds => new(0, 0, Size.Width, Size.Height);
        /// <summary>
        /// Always zeros here, four bytes a pixel; Win2D returns the bitmap's actual pixels.
        /// </summary>
        public byte[] GetPixelBytes() => new byte[SizeInPixels.Width * SizeInPixels.Height * 4];
        /// <summary>
        /// The bytes, format and alpha mode are ignored here; Win2D copies the given pixels into
        /// the new bitmap.
        /// </summary>
        public static CanvasBitmap CreateFromBytes(ICanvasResourceCreator resourceCreator, byte[] bytes, int widthInPixels, int heightInPixels, DirectXPixelFormat format, float dpi = 96, CanvasAlphaMode alpha = CanvasAlphaMode.Premultiplied)
            => new(resourceCreator, widthInPixels * 96f / dpi, heightInPixels * 96f / dpi, dpi);
        public void Dispose() { }
    }

    public sealed class CanvasRenderTarget : CanvasBitmap
    {
        public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi) : base(resourceCreator, width, height, dpi) { }
        public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi, DirectXPixelFormat format, CanvasAlphaMode alpha) : base(resourceCreator, width, height, dpi) { }
        public CanvasDrawingSession CreateDrawingSession() => new(Device);
    }

    public sealed class CanvasCommandList(ICanvasResourceCreator resourceCreator) : ICanvasImage
    {
        public CanvasDrawingSession CreateDrawingSession() => new(resourceCreator.Device);
        public void Dispose() { }
    }

    public sealed class CanvasActiveLayer : IDisposable { public void Dispose() { } }

    public sealed class CanvasDrawingSession(CanvasDevice device) : ICanvasResourceCreator, IDisposable
    {
        public CanvasDevice Device => device;
        public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
        public CanvasTextAntialiasing TextAntialiasing { get; set; }
        public void Clear(Color color) { }
        public CanvasActiveLayer CreateLayer(float opacity) => new();
        public CanvasActiveLayer CreateLayer(ICanvasBrush opacityBrush) => new();
        public CanvasActiveLayer CreateLayer(float opacity, Rect clipRectangle) => new();
        public CanvasActiveLayer CreateLayer(float opacity, CanvasGeometry clipGeometry) => new();
        public void DrawImage(ICanvasImage image) { }
        public void DrawImage(ICanvasImage image, Vector2 offset) { }
        public void DrawImage(ICanvasImage image, float x, float y) { }
        public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity, CanvasImageInterpolation interpolation) { }
        public void DrawLine(Vector2 point0, Vector2 point1, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
        public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
        public void DrawRectangle(Rect rect, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
        public void DrawRectangle(float x, float y, float w, float h, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
        public void FillRectangle(Rect rect, Color color) { }
        public void FillRectangle(Rect rect, ICanvasBrush brush) { }
        public void FillRectangle(float x, float y, float w, float h, Color color) { }
        public void DrawRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
        public void DrawRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
        public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color) { }
        public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, ICanvasBrush brush) { }
        public void FillEllipse(Vector2 centerPoint, float radiusX, float radiusY, Color color) { }
        public void DrawCircle(Vector2 centerPoint, float radius, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
        public void FillCircle(Vector2 centerPoint, float radius, Color color) { }
        public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
        public void FillGeometry(CanvasGeometry geometry, Color color) { }
        public void FillGeometry(CanvasGeometry geometry, ICanvasBrush brush) { }
        public void DrawText(string text, Vector2 point, Color color, CanvasTextFormat format) { }
        public void DrawTextLayout(CanvasTextLayout textLayout, Vector2 point, Color color) { }
        public void DrawTextLayout(CanvasTextLayout textLayout, float x, float y, Color color) { }
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Brushes
{
    public interface ICanvasBrush : IDisposable { }
    public struct CanvasGradientStop { public float Position; public Color Color; }
    public sealed class CanvasLinearGradientBrush : ICanvasBrush
    {
        public CanvasLinearGradientBrush(ICanvasResourceCreator resourceCreator, Color startColor, Color endColor) { }
        public CanvasLinearGradientBrush(ICanvasResourceCreator resourceCreator, CanvasGradientStop[] gradientStops, CanvasEdgeBehavior edgeBehavior, CanvasAlphaMode alphaMode) { }
        public Vector2 StartPoint { get; set; }
        public Vector2 EndPoint { get; set; }
        public void Dispose() { }
    }
    public sealed class CanvasImageBrush : ICanvasBrush
    {
        public CanvasImageBrush(ICanvasResourceCreator resourceCreator, ICanvasImage image) { }
        public Rect? SourceRectangle { get; set; }
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Effects
{
    public enum EffectOptimization { Balanced = 1, Quality }
    public enum EffectBorderMode { Hard = 1 }
    public sealed class ShadowEffect : ICanvasImage
    {
        public ICanvasImage? Source { get; set; }
        public float BlurAmount { get; set; } = 3;
        public Color ShadowColor { get; set; } = Color.FromArgb(255, 0, 0, 0);
        public EffectOptimization Optimization { get; set; } = EffectOptimization.Balanced;
        public void Dispose() { }
    }
    public sealed class GaussianBlurEffect : ICanvasImage
    {
        public ICanvasImage? Source { get; set; }
        public float BlurAmount { get; set; } = 3;
        public EffectBorderMode BorderMode { get; set; }
        public EffectOptimization Optimization { get; set; } = EffectOptimization.Balanced;
        public void Dispose() { }
    }
    public sealed class BorderEffect : ICanvasImage
    {
        public ICanvasImage? Source { get; set; }
        public CanvasEdgeBehavior ExtendX { get; set; }
        public CanvasEdgeBehavior ExtendY { get; set; }
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Geometry
{
    public enum CanvasCapStyle { Round = 2 }
    public enum CanvasLineJoin { Round = 2 }
    public enum CanvasGeometryCombine { Union, Exclude = 3 }
    public enum CanvasFigureLoop { Open, Closed }
    public enum CanvasSweepDirection { CounterClockwise, Clockwise }
    public enum CanvasArcSize { Small }
    public sealed class CanvasGeometry : IDisposable
    {
        public static CanvasGeometry CreateRectangle(ICanvasResourceCreator resourceCreator, Rect rect) => new();
        public static CanvasGeometry CreateRectangle(ICanvasResourceCreator resourceCreator, float x, float y, float w, float h) => new();
        public static CanvasGeometry CreateRoundedRectangle(ICanvasResourceCreator resourceCreator, Rect rect, float radiusX, float radiusY) => new();
        public static CanvasGeometry CreateRoundedRectangle(ICanvasResourceCreator resourceCreator, float x, float y, float w, float h, float radiusX, float radiusY) => new();
        public static CanvasGeometry CreateEllipse(ICanvasResourceCreator resourceCreator, Vector2 centerPoint, float radiusX, float radiusY) => new();
        public static CanvasGeometry CreatePolygon(ICanvasResourceCreator resourceCreator, Vector2[] points) => new();
        public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => new();
        public CanvasGeometry Stroke(float strokeWidth, CanvasStrokeStyle strokeStyle) => new();
        public CanvasGeometry CombineWith(CanvasGeometry otherGeometry, Matrix3x2 otherGeometryTransform, CanvasGeometryCombine combine) => new();
        public void Dispose() { }
    }
    public sealed class CanvasPathBuilder : IDisposable
    {
        public CanvasPathBuilder(ICanvasResourceCreator resourceCreator) { }
        public void BeginFigure(Vector2 startPoint) { }
        public void AddLine(Vector2 endPoint) { }
        public void AddCubicBezier(Vector2 controlPoint1, Vector2 controlPoint2, Vector2 endPoint) { }
        public void AddArc(Vector2 endPoint, float radiusX, float radiusY, float rotationAngle, CanvasSweepDirection sweepDirection, CanvasArcSize arcSize) { }
        public void EndFigure(CanvasFigureLoop figureLoop) { }
        public void Dispose() { }
    }
    public sealed class CanvasStrokeStyle : IDisposable
    {
        public CanvasCapStyle StartCap { get; set; }
        public CanvasCapStyle EndCap { get; set; }
        public CanvasCapStyle DashCap { get; set; }
        public CanvasLineJoin LineJoin { get; set; }
        public float[] CustomDashStyle { get; set; } = [];
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasHorizontalAlignment { Left }
    public enum CanvasVerticalAlignment { Top }
    public enum CanvasWordWrapping { NoWrap = 1 }
    public enum CanvasTextTrimmingGranularity { Character = 1 }
    public enum CanvasTrimmingSign { Ellipsis = 1 }
    [Flags] public enum CanvasDrawTextOptions { Default = 0 }
    public enum CanvasTextAntialiasing { Grayscale = 2 }
    public enum CanvasTypographyFeatureName : uint { TabularFigures = 0x6d756e74 }
    public struct CanvasLineMetrics { public float Baseline; }

    public sealed class CanvasTextFormat : IDisposable
    {
        public string FontFamily { get; set; } = "Segoe UI";
        public float FontSize { get; set; } = 20;
        public global::Windows.UI.Text.FontWeight FontWeight { get; set; }
        public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
        public CanvasVerticalAlignment VerticalAlignment { get; set; }
        public CanvasWordWrapping WordWrapping { get; set; }
        public CanvasTextTrimmingGranularity TrimmingGranularity { get; set; }
        /// <summary>
        /// Empty here; Win2D lists the fonts installed on the system.
        /// </summary>
        public static string[] GetSystemFontFamilies() => [];
        public void Dispose() { }
    }
    public sealed class CanvasTextLayout : IDisposable
    {
        public CanvasTextLayout(ICanvasResourceCreator resourceCreator, string textString, CanvasTextFormat textFormat, float requestedWidth, float requestedHeight) { }
        public Rect LayoutBounds => default;
        public Rect LayoutBoundsIncludingTrailingWhitespace => default;
        public Rect DrawBounds => default;
        public CanvasLineMetrics[] LineMetrics => [];
        public CanvasDrawTextOptions Options { get; set; }
        public CanvasTrimmingSign TrimmingSign { get; set; }
        public void SetTypography(int characterIndex, int characterCount, CanvasTypography typography) { }
        public void Dispose() { }
    }
    public sealed class CanvasTypography : IDisposable
    {
        public void AddFeature(CanvasTypographyFeatureName name, uint parameter) { }
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs(CanvasDrawingSession drawingSession) { public CanvasDrawingSession DrawingSession => drawingSession; }
    public sealed class CanvasControl : Microsoft.UI.Xaml.Controls.UserControl, ICanvasResourceCreator
    {
        public CanvasDevice Device { get; } = CanvasDevice.GetSharedDevice();
        public Color ClearColor { get; set; }
        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;
        /// <summary>
        /// Does nothing here, and Draw is never raised; in Win2D this schedules a Draw.
        /// </summary>
        public void Invalidate() { }
        public void RemoveFromVisualTree() { }
    }
}
