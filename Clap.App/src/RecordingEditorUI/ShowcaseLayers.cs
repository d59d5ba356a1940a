/*
 * Rasterises a showcase frame for the output size into two BGRA images of equal size: the frame
 * drawn over opaque black, then a white fill of the screen clip over transparent pixels, paired
 * into a FrameLayer.
 */
using Clap.App.Editor;
using Clap.Core;
using Clap.Media;
using Clap.Media.Editing;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Clap.App.Frame;
using Windows.UI;

namespace Clap.App.RecordingEditorUI;

/// <summary>Rasterises the showcase frame once into the frame layer the renderer composites: the frame's
/// pixels on black, and a white mask of where the screen content sits.</summary>
static class ShowcaseLayers
{
    public static FrameLayer? Make(FrameSettings s, CGSize output, CGRect content, double unit)
    {
        int W = (int)output.Width, H = (int)output.Height;
        // A zero or negative output size, such as 0×1080, yields no layer.
        if (W <= 0 || H <= 0) return null;
        var device = CanvasDevice.GetSharedDevice();
        // Both passes share this mapping and the full-output rectangle, so the mask lines up with
        // the frame's screen area.
        var m = new Mapping(1, 0, H);
        var fullOutput = new CGRect(0, 0, W, H);

        BgraImage Pixels(bool drawFrame)
        {
            using var target = new CanvasRenderTarget(device, W, H, 96);
            using (var ses = target.CreateDrawingSession())
            {
                ses.Clear(drawFrame ? Color.FromArgb(0xFF, 0, 0, 0) : Color.FromArgb(0, 0, 0, 0));
                if (drawFrame) FrameDrawing.DrawShowcase(ses, FrameServices.Backgrounds, s, fullOutput, content, unit, unit, m);
                else
                {
                    using var clip = FrameDrawing.ScreenClip(ses, s, content, unit, m);
                    ses.FillGeometry(clip, Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
                }
            }
            return new BgraImage(W, H, target.GetPixelBytes(), 0);
        }
        // The frame pass runs first and the mask pass second; each creates and disposes its own
        // render target.
        return new FrameLayer(Pixels(true), Pixels(false));
    }
}
