using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Media.Decoding;
using Clap.Platform;
using Microsoft.ML.OnnxRuntime;
using SharpGen.Runtime;

namespace Clap.Media.Ml;

/// <summary>A model that knows a person from the scenery, on a frame as it was filmed, already the right way up.
/// Read <see cref="Status"/> when <see cref="Shared"/> is empty.</summary>
public sealed class PersonSegmentation : IDisposable
{
    /// <summary>
    /// The model is opened once and shared; the lambda is what SharedModel calls to open it, and
    /// the second gives the text it shows.
    /// </summary>
    static readonly SharedModel<PersonSegmentation> Model = new("person segmentation",
        "selfie-segmentation.onnx", path => Open(path, allowGpu: true), s => s.Description);

    /// <summary>The model's file name.</summary>
    public const string FileName = "selfie-segmentation.onnx";

    /// <summary>The guided filter's radius in a 720-line frame — rescaled with the footage's shorter side.</summary>
    internal const double Radius720 = 6;
    /// <summary>The guard against dividing by zero in a flat spot, as in the guided filter's own paper.</summary>
    internal const double Epsilon = 0.001;
    /// <summary>The largest side the mask is computed at.</summary>
    internal const int WorkSide = 640;
    // the weight a mask gets of its own frame against the ones before it
    internal const float NewShare = 0.6f;
    // the largest side a frame is looked at when finding the person
    const int FindSide = 640;
    // the steps of the lookup table that tightens the model's confidence into the mask
    const int LutSteps = 4096;
    /// <summary>
    /// LutSteps + 1 entries, so a confidence of exactly 1 indexes the last one: 1 × 4096 + 0.5
    /// truncates to 4096.
    /// </summary>
    static readonly byte[] Tighten = Enumerable.Range(0, LutSteps + 1)
        .Select(i => (byte)CGMath.Rounded(PersonMask.Tightened((double)i / LutSteps) * 255)).ToArray();

    readonly string _path;
    readonly string _inputName;
    readonly string _outputName;
    readonly int _modelWidth, _modelHeight;
    readonly Lock _lock = new();
    readonly RunOptions _run = new();
    readonly float[] _input, _probability;
    /// <summary>
    /// Holds the last smoothed mask at the frame's own size, as floats in 0..1, so the blend
    /// doesn't pick up byte rounding.
    /// </summary>
    float[] _previous;
    (int Width, int Height) _previousSize;
    /// <summary>
    /// Cleared by ResetSmoothing and by any failed call, so a stale history is never blended into a
    /// frame after a gap.
    /// </summary>
    bool _previousValid;
    readonly FailureLog _failures = new("person segmentation");
    float[][] _planes = [];
    InferenceSession _session;
    volatile bool _usesGpu;
    volatile string _description;

    /// <summary>The model that knows a person from the rest: on the CPU if there's no GPU that will take it, empty if
    /// the file couldn't be opened as the model at all.</summary>
    public static PersonSegmentation? Shared => Model.Instance;
    /// <summary>Why <see cref="Shared"/> is empty, until it can be found.</summary>
    public static string Status => Model.Status;

    /// <summary>Only for tests.</summary>
    internal static string? ModelPathOverride { get => Model.PathOverride; set => Model.PathOverride = value; }

    /// <summary>Whether the model runs on the GPU.</summary>
    public bool UsesGpu => _usesGpu;
    /// <summary>Which processor ORT put this on, for the debug panel.</summary>
    internal string Description => _description;

    PersonSegmentation(string path, InferenceSession session, bool usesGpu, string description)
    {
        _path = path;
        _session = session; _usesGpu = usesGpu; _description = description;
        var input = session.InputMetadata.First();
        (_inputName, _outputName) = (input.Key, session.OutputMetadata.First().Key);

        // "1 3 256 256" for the model above
        var dims = input.Value.Dimensions;
        // A dimension that is dynamic or missing falls back to 256 rather than making a zero-sized
        // input.
        _modelWidth = dims is [_, _, _, > 0] ? dims[3] : 256;
        _modelHeight = dims is [_, _, > 0, _] ? dims[2] : 256;
        // a file that isn't the model this class was written against is refused
        if (dims is not [_, 3, _, _])
        {
            // The session is disposed here because a throwing constructor leaves no object whose
            // Dispose would free it.
            session.Dispose();
            throw new InvalidDataException($"not the selfie segmentation model (input {string.Join("×", dims)})");
        }

        // Sized once from the model's input and reused by every run, which is why runs are
        // serialised by the lock.
        _input = new float[3 * _modelWidth * _modelHeight];
        _probability = new float[_modelWidth * _modelHeight];
    }

    /// <summary>Opens the model, on the GPU or not (see <see cref="MlRuntime.Open"/>).</summary>
    internal static PersonSegmentation Open(string path, bool allowGpu)
    {
        var session = MlRuntime.Open(path, allowGpu, out var usesGpu, out var description);
        return new PersonSegmentation(path, session, usesGpu, description);
    }

    /// <summary>The person over <paramref name="frame"/> at the same size, 255 where the model is sure it's a person,
    /// 0 where it's sure it's background, and everything between as one soft shoulder — <paramref name="smooth"/> blends it
    /// with the masks before it, for footage (more about that under <see cref="ResetSmoothing"/>).</summary>
    public byte[]? Mask(BgraImage frame, bool smooth = true)
    {
        // A 1-pixel side is refused before the model runs; the resizes and box means below aren't
        // fed a degenerate frame.
        if (frame.Width < 2 || frame.Height < 2) { _failures.Note($"a {frame.Width}×{frame.Height} frame"); return null; }

        // One lock covers the model run, the shared buffers and the smoothing history, so
        // concurrent callers queue rather than mix frames.
        using var _ = _lock.EnterScope();
        try
        {
            try
            {
                Segment(frame);
            }
            catch (Exception e) when (e is not OutOfMemoryException && _usesGpu)
            {
                // When the session can't be moved to the CPU, the original exception is rethrown
                // and caught below as a failure.
                if (!ToCpu(e)) throw;
                Segment(frame);
            }
            float[]? history = null;
            var blend = false;
            if (smooth)
            {
                // the last frame's mask only carries over to a frame of the same size
                blend = _previousValid && _previousSize == (frame.Width, frame.Height);
                // The buffer is kept when its length already matches, so a size change reallocates
                // and, with blend false, is written over before it is read.
                if (_previous is null || _previous.Length != frame.Width * frame.Height) _previous = new float[frame.Width * frame.Height];
                _previousSize = (frame.Width, frame.Height);
                _previousValid = true;
                history = _previous;
            }
            return Upsampled(frame, history, blend);
        }
        catch (Exception e)
        {
            _failures.Note(e.Message);
            // After a failure the history may be half written, so the next frame starts fresh.
            _previousValid = false;
            return null;
        }
    }

    // the GPU failed the run: the session is reopened on the CPU and stays there
    bool ToCpu(Exception e)
    {
        // Only the first GPU failure reaches here: _usesGpu is false afterwards, so the filter on
        // the catch no longer matches.
        Log.Warn("ml", $"person segmentation on DirectML failed, on the CPU from now on: {e.Message}");
        try
        {
            var session = MlRuntime.Open(_path, false, out _, out var description);
            // The old session is disposed only after the CPU one opened, so a failed reopen leaves
            // the GPU session in place.
            _session.Dispose();
            _session = session;
            _usesGpu = false;
            _description = description;
            return true;
        }
        catch (Exception failure)
        {
            _failures.Note(failure.Message);
            return false;
        }
    }

    /// <summary>Forgets the masks before the next <see cref="Mask"/> call, so it isn't blended with them.</summary>
    public void ResetSmoothing()
    {
        using var _ = _lock.EnterScope();
        _previousValid = false;
    }

    /// <summary>Runs the model over <paramref name="frame"/>, leaving its confidence in the probability map.</summary>
    void Segment(BgraImage frame)
    {
        var small = MlImage.Resize(frame, _modelWidth, _modelHeight);
        var plane = _modelWidth * _modelHeight;
        for (var i = 0; i < plane; i++)
        {
            // planar RGB, scaled to 0..1
            _input[i] = small.Pixels[i * 4 + 2] / 255f;
            _input[plane + i] = small.Pixels[i * 4 + 1] / 255f;
            _input[2 * plane + i] = small.Pixels[i * 4] / 255f;
        }

        // Both tensors wrap the managed arrays without copying, so the output lands straight in
        // _probability.
        using var input = OrtValue.CreateTensorValueFromMemory(_input, [1L, 3, _modelHeight, _modelWidth]);
        using var output = OrtValue.CreateTensorValueFromMemory(_probability, [1L, 1, _modelHeight, _modelWidth]);
        _session.Run(_run, [_inputName], [input], [_outputName], [output]);
    }

    // a guided filter over the frame's luma with the model's confidence as its input, fitted at the working size and
    // its coefficients upsampled to the frame's own
    byte[] Upsampled(BgraImage frame, float[]? history, bool blend)
    {
        var (w, h) = (frame.Width, frame.Height);
        // Only shrinks: a 1920×1080 frame gives factor 640 / 1920 = 1/3 and a 640×360 working
        // size; smaller frames stay as they are.
        var factor = Math.Min(1.0, (double)WorkSide / Math.Max(w, h));
        var (ww, d) = (Math.Max(1, (int)CGMath.Rounded(w * factor)), Math.Max(1, (int)CGMath.Rounded(h * factor)));
        // The radius scales with the shorter side and the working factor: 1080 lines give 6 × 1080
        // / 720 / 3 = 3 working pixels, never below 1.
        var side = Math.Max(1, (int)CGMath.Rounded(Radius720 * Math.Min(w, h) / 720 * factor));

        // eight planes: luma, confidence, their product, luma squared, and the box mean of each
        var n = ww * d;
        // Reallocated only when the working size changes, so footage of one size reuses the planes
        // frame after frame.
        if (_planes.Length != 8 || _planes[0].Length != n)
            _planes = [.. Enumerable.Range(0, 8).Select(_ => new float[n])];
        var (luma, probability, lumaProbability, lumaSquared, meanLuma, meanProbability, meanLumaProbability, meanLumaSquared) =
            (_planes[0], _planes[1], _planes[2], _planes[3], _planes[4], _planes[5], _planes[6], _planes[7]);

        MlImage.Luma(frame, luma, ww, d);
        MlImage.Resize(_probability, _modelWidth, _modelHeight, probability, ww, d);
        for (var k = 0; k < n; k++) { lumaProbability[k] = luma[k] * probability[k]; lumaSquared[k] = luma[k] * luma[k]; }

        MlImage.BoxMean(luma, ww, d, side, meanLuma);
        MlImage.BoxMean(probability, ww, d, side, meanProbability);
        MlImage.BoxMean(lumaProbability, ww, d, side, meanLumaProbability);
        MlImage.BoxMean(lumaSquared, ww, d, side, meanLumaSquared);
        // the fit's coefficients, in the planes whose source has already been read
        var a = luma;
        var b = probability;
        for (var k = 0; k < n; k++)
        {
            var variance = meanLumaSquared[k] - meanLuma[k] * meanLuma[k];
            var covariance = meanLumaProbability[k] - meanLuma[k] * meanProbability[k];
            // Where the luma is flat the variance is near zero; Epsilon keeps a small, so the mask
            // follows the mean confidence there rather than noise.
            a[k] = (float)(covariance / (variance + Epsilon));
            b[k] = meanProbability[k] - a[k] * meanLuma[k];
        }
        // the coefficients over a window of their own
        var meanA = lumaProbability;
        var meanB = lumaSquared;
        MlImage.BoxMean(a, ww, d, side, meanA);
        MlImage.BoxMean(b, ww, d, side, meanB);

        var taps = MlImage.Weights(ww, w);
        var tapsY = MlImage.Weights(d, h);
        var mask = new byte[w * h];
        var px = frame.Pixels;
        // Each band owns its rows and writes only its rows of mask and history, so the bands can
        // run in parallel.
        MlImage.Bands(h, (y0, y1) =>
        {
            // Per band scratch rows: the coefficients interpolated vertically for one frame row,
            // before the horizontal taps.
            var rowA = new float[ww];
            var rowB = new float[ww];
            for (var y = y0; y < y1; y++)
            {
                Array.Clear(rowA); Array.Clear(rowB);
                for (var k = 0; k < tapsY.Count[y]; k++)
                {
                    var wy = tapsY.Weights[y * tapsY.Stride + k];
                    var row = ((tapsY.Start[y] + k) * ww);
                    for (var kx = 0; kx < ww; kx++) { rowA[kx] += meanA[row + kx] * wy; rowB[kx] += meanB[row + kx] * wy; }
                }
                var rowPixels = y * frame.Stride;
                for (var kx = 0; kx < w; kx++)
                {
                    var az = 0f; var bz = 0f;
                    var start = taps.Start[kx];
                    var count = taps.Count[kx];
                    for (var t = 0; t < count; t++)
                    {
                        var wx = taps.Weights[kx * taps.Stride + t];
                        az += rowA[start + t] * wx;
                        bz += rowB[start + t] * wx;
                    }
                    // The upsampled coefficients are applied to the full-resolution luma, which is
                    // what lets the mask's edge follow the frame's detail.
                    var raw = Math.Clamp(az * MlImage.Luma(px[rowPixels], px[rowPixels + 1], px[rowPixels + 2]) + bz, 0f, 1f);
                    var o = y * w + kx;
                    if (history is not null)
                    {
                        // A mask is 0.6 of its own frame and 0.4 of the smoothed history, so a
                        // frame's weight decays by 0.4 each frame after it.
                        if (blend) raw = NewShare * raw + (1 - NewShare) * history[o];
                        history[o] = raw;
                    }
                    // raw is clamped to 0..1, so the index stays within 0..LutSteps.
                    mask[o] = Tighten[(int)(raw * LutSteps + 0.5f)];
                    rowPixels += 4;
                }
            }
        });
        return mask;
    }

    /// <summary>Where the person is in <paramref name="file"/> between <paramref name="start"/> and
    /// <paramref name="end"/>, judged over evenly spread frames — empty when the model isn't there, the file can't be
    /// read, or nobody is found.</summary>
    public static Task<WebcamPopOut?> FindPerson(string file, double start, double end)
    {
        return Task.Run(() => Find(file, start, end));
    }

    static WebcamPopOut? Find(string file, double start, double end)
    {
        var name = Path.GetFileName(file);
        if (Shared is not { } model)
        {
            Log.Warn("ml", $"can't look for the person in {name}: person segmentation {Status}");
            return null;
        }
        if (!File.Exists(file))
        {
            Log.Warn("ml", $"can't look for the person in {name}: it isn't there");
            return null;
        }

        try
        {
            using var video = VideoSource.Open(file);
            var candidates = new List<(byte[] Mask, int Width, int Height)?>();
            // Eight times spread over the range; a frame that can't be read still takes its slot,
            // as null.
            foreach (var time in PersonMask.FindTimes(start, end, 8))
            {
                BgraImage still;
                // The decoded frame is disposed as soon as it is read back, before the model runs
                // on the copy.
                using (var frame = VideoSource.FrameAt(video, time.Seconds))
                {
                    if (frame is null) { candidates.Add(null); continue; }
                    still = frame.ReadBack(video.Width, video.Height);
                }
                var factor = Math.Min(1.0, (double)FindSide / Math.Max(still.Width, still.Height));
                // At least 2 on each side, so Mask's size check never turns a very thin frame
                // away.
                still = MlImage.Resize(still,
                    Math.Max(2, (int)CGMath.Rounded(still.Width * factor)),
                    Math.Max(2, (int)CGMath.Rounded(still.Height * factor)));
                // Each probe is judged alone: smoothing would blend masks of frames far apart in
                // time.
                candidates.Add(model.Mask(still, smooth: false) is { } mask ? (mask, still.Width, still.Height) : null);
            }
            var pick = PersonMask.Find(candidates);
            Log.Info("ml", pick is { } best
                ? $"the person in {name}: head's top {best.HeadTop:0.###} up, its middle {best.HeadX:0.###} across ({candidates.Count(m => m is not null)} frames)"
                : $"nobody found in {name}");
            return pick;
        }
        catch (Exception e) when (e is NotSupportedException
            or IOException or UnauthorizedAccessException or SharpGenException or COMException)
        {
            Log.Error("ml", $"couldn't look for the person in {name}", e);
            return null;
        }
    }

    /// <summary>Frees the session and the <see cref="RunOptions"/> it runs with.</summary>
    public void Dispose()
    {
        // Taken so a Mask call in progress finishes before the session goes away.
        using var _ = _lock.EnterScope();
        _session.Dispose(); _run.Dispose();
        _previous = null;
        _planes = [];
    }
}
