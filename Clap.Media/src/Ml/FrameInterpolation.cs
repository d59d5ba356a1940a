using Clap.Core;
using Clap.Platform;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Clap.Media.Ml;

/// <summary>
/// The model that makes the picture between two frames, for smooth slow motion: the two frames
/// and the phase between them go in, the frame at that phase comes out. Loaded once and shared,
/// like <see cref="PersonSegmentation"/>.
/// </summary>
/// <remarks>
/// The model takes the two frames as RGB planes in 0..1, either as two inputs followed by an
/// optional phase input, or as one six-channel input (a model that only makes the middle
/// frame); sides are padded to a multiple of 32, as the flow networks need.
/// </remarks>
public sealed class FrameInterpolation : IDisposable
{
    static readonly SharedModel<FrameInterpolation> Model = new("frame interpolation",
        FileName, path => Open(path, allowGpu: true), f => f.Description);

    /// <summary>The model's file name.</summary>
    public const string FileName = "frame-interpolation.onnx";

    const int Align = 32;

    readonly Lock _lock = new();
    readonly InferenceSession _session;
    readonly string[] _inputs;
    readonly string _output;
    readonly bool _stacked;
    readonly FailureLog _failures = new("frame interpolation");
    ID3D11Texture2D? _texture;

    /// <summary>The shared model, or null when there isn't one; <see cref="Status"/> says why.</summary>
    public static FrameInterpolation? Shared => Model.Instance;
    /// <summary>What the model runs on, or why there is none.</summary>
    public static string Status => Model.Status;

    internal string Description { get; }

    FrameInterpolation(InferenceSession session, string description)
    {
        _session = session;
        Description = description;
        _inputs = session.InputMetadata.Keys.ToArray();
        _output = session.OutputMetadata.Keys.First();
        var first = session.InputMetadata[_inputs[0]].Dimensions;
        // One input of six channels holds both frames; otherwise each frame has its own.
        _stacked = _inputs.Length == 1 && first is [_, 6, _, _];
        if (!_stacked && (_inputs.Length < 2 || first is not [_, 3, _, _]))
        {
            session.Dispose();
            throw new InvalidDataException($"not a frame interpolation model ({_inputs.Length} inputs, first {string.Join("×", first)})");
        }
    }

    internal static FrameInterpolation Open(string path, bool allowGpu)
    {
        var session = MlRuntime.Open(path, allowGpu, out _, out var description);
        return new FrameInterpolation(session, description);
    }

    /// <summary>The frame at <paramref name="phase"/> (0 is <paramref name="from"/>, 1 is
    /// <paramref name="to"/>), or null when the frames differ in size or the model fails.</summary>
    public BgraImage? Interpolate(BgraImage from, BgraImage to, double phase)
    {
        if (from.Width != to.Width || from.Height != to.Height || from.Width < 1 || from.Height < 1)
        {
            _failures.Note($"frames of {from.Width}×{from.Height} and {to.Width}×{to.Height}");
            return null;
        }
        using var _ = _lock.EnterScope();
        try { return Run(from, to, FrameInterpolator.ModelPhase(phase)); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _failures.Note(e.Message);
            return null;
        }
    }

    /// <summary>The same for two GPU frames; the answer is a texture of this model's own,
    /// good until the next call.</summary>
    public ID3D11Texture2D? Interpolate(ID3D11Texture2D from, ID3D11Texture2D to, double phase)
    {
        var gpu = GraphicsDevice.Shared;
        if (Interpolate(gpu.ReadBack(from), gpu.ReadBack(to), phase) is not { } frame) return null;
        using var _ = _lock.EnterScope();
        if (_texture is null || _texture.Description.Width != frame.Width || _texture.Description.Height != frame.Height)
        {
            _texture?.Dispose();
            _texture = gpu.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)frame.Width, Height = (uint)frame.Height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            });
        }
        using (gpu.ContextLock.EnterScope())
            gpu.Context.UpdateSubresource(frame.Pixels, _texture, 0, (uint)frame.Stride);
        return _texture;
    }

    BgraImage Run(BgraImage from, BgraImage to, float phase)
    {
        int w = from.Width, h = from.Height;
        int pw = (w + Align - 1) / Align * Align, ph = (h + Align - 1) / Align * Align;
        var inputs = new List<NamedOnnxValue>();
        if (_stacked)
        {
            var both = new DenseTensor<float>([1, 6, ph, pw]);
            Planes(from, both, 0);
            Planes(to, both, 3);
            inputs.Add(NamedOnnxValue.CreateFromTensor(_inputs[0], both));
        }
        else
        {
            var a = new DenseTensor<float>([1, 3, ph, pw]);
            var b = new DenseTensor<float>([1, 3, ph, pw]);
            Planes(from, a, 0);
            Planes(to, b, 0);
            inputs.Add(NamedOnnxValue.CreateFromTensor(_inputs[0], a));
            inputs.Add(NamedOnnxValue.CreateFromTensor(_inputs[1], b));
            if (_inputs.Length > 2)
            {
                // The phase input: a plane the size of the frames, or as many values as it declares.
                var dims = _session.InputMetadata[_inputs[2]].Dimensions;
                int[] shape = dims.Length == 4 ? [1, 1, ph, pw] : dims.Select(d => d > 0 ? d : 1).ToArray();
                var t = new DenseTensor<float>(shape);
                t.Fill(phase);
                inputs.Add(NamedOnnxValue.CreateFromTensor(_inputs[2], t));
            }
        }
        using var results = _session.Run(inputs, [_output]);
        var output = results.First().AsTensor<float>();
        var image = new BgraImage(w, h);
        for (int y = 0; y < h; y++)
        {
            var row = image.Row(y);
            for (int x = 0; x < w; x++)
            {
                row[x * 4] = MlImage.ToByte(output[0, 2, y, x] * 255);
                row[x * 4 + 1] = MlImage.ToByte(output[0, 1, y, x] * 255);
                row[x * 4 + 2] = MlImage.ToByte(output[0, 0, y, x] * 255);
                row[x * 4 + 3] = 255;
            }
        }
        return image;
    }

    /// <summary>The image as R, G and B planes in 0..1 from channel <paramref name="first"/>
    /// on; the padding stays 0.</summary>
    static void Planes(BgraImage image, DenseTensor<float> tensor, int first)
    {
        for (int y = 0; y < image.Height; y++)
        {
            var row = image.Row(y);
            for (int x = 0; x < image.Width; x++)
            {
                tensor[0, first, y, x] = row[x * 4 + 2] / 255f;
                tensor[0, first + 1, y, x] = row[x * 4 + 1] / 255f;
                tensor[0, first + 2, y, x] = row[x * 4] / 255f;
            }
        }
    }

    public void Dispose()
    {
        _session.Dispose();
        _texture?.Dispose();
    }
}
