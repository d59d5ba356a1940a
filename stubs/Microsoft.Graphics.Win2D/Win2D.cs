// Plain stand-in for the NuGet package Microsoft.Graphics.Win2D (namespaces Microsoft.Graphics.Canvas.*), which no
// registry here serves. Only what Clap calls; drawing does nothing and create methods return new empty objects.
namespace Microsoft.Graphics.Canvas
{
    public interface ICanvasResourceCreator { CanvasDevice Device { get; } }
    public sealed class CanvasDevice : ICanvasResourceCreator, IDisposable
    {
        public CanvasDevice Device => this;
        public static CanvasDevice GetSharedDevice() => new();
        public void Dispose() { }
    }
}
namespace Microsoft.Graphics.Canvas.Brushes { }
namespace Microsoft.Graphics.Canvas.Effects { }
namespace Microsoft.Graphics.Canvas.Geometry { }
namespace Microsoft.Graphics.Canvas.Text { }
namespace Microsoft.Graphics.Canvas.UI.Xaml { }
