/*
 * Scales and color-converts Direct3D 11 textures on the GPU into a fixed ring of output textures.
 * The constructor creates the ring at the output size. EnsureProcessor builds the video processor,
 * its enumerator and one output view per ring texture on first use, and rebuilds them whenever the
 * input size changes. Process, holding the shared context lock, wraps the source in a temporary
 * input view, blits the crop into the next ring slot and returns that texture. The texture stays
 * owned by the scaler and is overwritten one full turn of the ring later.
 */
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Clap.Media.Recording;

/// <summary>
/// GPU scaling + NV12 conversion through the D3D11 Video Processor at an
/// arbitrary output size.
/// A ring of output textures turns one blit per frame into a stream of
/// textures; downstream holds at most in-flight + encoder-buffered ones.
/// NV12 output is written as studio-range BT.709 YCbCr.
/// </summary>
public sealed class VideoScaler : IDisposable
{
    private readonly GraphicsDevice _gfx;
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    /// <summary>
    /// This is the input size the current processor was built for; a different size forces a
    /// rebuild.
    /// </summary>
    private int _inW, _inH;
    private readonly ID3D11Texture2D[] _ring;
    private readonly ID3D11VideoProcessorOutputView[] _outputs;
    /// <summary>
    /// A running count of Process calls; taken modulo the ring length, it picks the next slot.
    /// </summary>
    private int _next;
    private readonly bool _inputIsVideo;
    private readonly ColorSpaceType _videoColorSpace;

    public int Width { get; }
    public int Height { get; }
    public Format OutputFormat { get; }

    public VideoScaler(int width, int height, int ringSize = 8, Format format = Format.NV12,
        bool inputIsVideo = false, ColorSpaceType videoColorSpace = ColorSpaceType.YcbcrStudioG22LeftP709)
    {
        _inputIsVideo = inputIsVideo;
        _videoColorSpace = videoColorSpace;
        _gfx = GraphicsDevice.Shared;
        Width = width;
        Height = height;
        OutputFormat = format;
        _videoDevice = _gfx.Device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = _gfx.Context.QueryInterface<ID3D11VideoContext>();
        _ring = new ID3D11Texture2D[ringSize];
        _outputs = new ID3D11VideoProcessorOutputView[ringSize];
        for (int i = 0; i < ringSize; i++)
        {
            // NV12 textures are bound only as render targets. Other formats are also bound as
            // shader resources.
            _ring[i] = _gfx.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget |
                    (format == Format.NV12 ? BindFlags.None : BindFlags.ShaderResource),
            });
        }
    }

    private void EnsureProcessor(int inW, int inH)
    {
        if (_processor is not null && inW == _inW && inH == _inH) return;
        _processor?.Dispose();
        _enumerator?.Dispose();
        // Output views are created against the enumerator, so they are rebuilt with it. Before the
        // first build the array holds nulls.
        foreach (ID3D11VideoProcessorOutputView v in _outputs)
        {
            v?.Dispose();
        }

        // The 60/1 frame rates are fixed here and do not follow the caller's frame timing.
        VideoProcessorContentDescription desc = new()
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)inW,
            InputHeight = (uint)inH,
            OutputWidth = (uint)Width,
            OutputHeight = (uint)Height,
            InputFrameRate = new Rational(60, 1),
            OutputFrameRate = new Rational(60, 1),
            Usage = VideoUsage.OptimalQuality,
        };
        _videoDevice.CreateVideoProcessorEnumerator(desc, out _enumerator).CheckError();
        _videoDevice.CreateVideoProcessor(_enumerator, 0, out _processor).CheckError();
        for (int i = 0; i < _ring.Length; i++)
        {
            VideoProcessorOutputViewDescription ovDesc = new() { ViewDimension = VideoProcessorOutputViewDimension.Texture2D };
            _videoDevice.CreateVideoProcessorOutputView(_ring[i], _enumerator, ovDesc, out _outputs[i]).CheckError();
        }

        using ID3D11VideoContext1? vc1 = _videoContext.QueryInterfaceOrNull<ID3D11VideoContext1>();
        // Color spaces are set only when ID3D11VideoContext1 is available; otherwise the processor
        // keeps its defaults.
        if (vc1 is not null)
        {
            // Video input keeps its own YCbCr color space, anything else is
            // full-range RGB; NV12 output is studio-range BT.709.
            vc1.VideoProcessorSetStreamColorSpace1(_processor, 0,
                _inputIsVideo ? _videoColorSpace : ColorSpaceType.RgbFullG22NoneP709);
            vc1.VideoProcessorSetOutputColorSpace1(_processor,
                OutputFormat == Format.NV12 ? ColorSpaceType.YcbcrStudioG22LeftP709 : ColorSpaceType.RgbFullG22NoneP709);
        }
        // Turning auto processing off stops the driver from applying its own enhancements to the
        // stream.
        _videoContext.VideoProcessorSetStreamAutoProcessingMode(_processor, 0, false);
        _inW = inW;
        _inH = inH;
    }

    /// <summary>Converts (and scales) a source into the next ring texture.
    /// The driver queues these blts ahead of the GPU by whole frames, so the
    /// lock is held just for issuing work, never across a fence wait.</summary>
    public ID3D11Texture2D Process(ID3D11Texture2D source, RectI crop, int arraySlice = 0)
    {
        Texture2DDescription sd = source.Description;
        using System.Threading.Lock.Scope _ = _gfx.ContextLock.EnterScope();
        // This is called under the lock, so a rebuild cannot overlap another Process call on the
        // shared context.
        EnsureProcessor((int)sd.Width, (int)sd.Height);
        VideoProcessorInputViewDescription ivDesc = new()
        {
            FourCC = 0,
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
        };
        ivDesc.Texture2D.ArraySlice = (uint)arraySlice;
        _videoDevice.CreateVideoProcessorInputView(source, _enumerator!, ivDesc, out ID3D11VideoProcessorInputView input).CheckError();
        using (input)
        {
            // With a ring of 8, the ninth call reuses slot 0 and overwrites the texture the first
            // call returned. A caller must therefore be done with a texture within ring-size
            // calls.
            int idx = _next++ % _ring.Length;
            RawRect srcRect = new(crop.Left, crop.Top, crop.Right, crop.Bottom);
            _videoContext.VideoProcessorSetStreamSourceRect(_processor!, 0, true, srcRect);
            // The crop is the source rect and the whole output is the destination, so the crop is
            // stretched to Width x Height regardless of its aspect ratio.
            _videoContext.VideoProcessorSetStreamDestRect(_processor!, 0, true, new RawRect(0, 0, Width, Height));
            _videoContext.VideoProcessorSetOutputTargetRect(_processor!, true, new RawRect(0, 0, Width, Height));
            VideoProcessorStream stream = new()
            {
                Enable = true,
                InputSurface = input,
            };
            _videoContext.VideoProcessorBlt(_processor!, _outputs[idx], 0, 1, [stream]).CheckError();
            return _ring[idx];
        }
    }

    public void Dispose()
    {
        // Views are released before the textures they wrap. The shared GraphicsDevice itself is
        // not disposed here, only the interfaces queried from it.
        foreach (ID3D11VideoProcessorOutputView v in _outputs)
        {
            v?.Dispose();
        }

        foreach (ID3D11Texture2D t in _ring)
        {
            t.Dispose();
        }

        _processor?.Dispose();
        _enumerator?.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
    }
}
