using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Clap.Platform;
using Vortice.Direct3D11;

namespace Clap.Media.Recording;

/// <summary>
/// The capability probe: time real pair encodes of two 1080p streams and see what 120 fps
/// costs. Nothing is stored between launches: the truth is always one probe away.
/// </summary>
public static class EncoderProbe
{
    /// <summary>
    /// How much encode speed a master session must have left over (×fps).
    /// </summary>
    public const double Headroom = 1.5;

    /// <summary>Frames measured per stream (after 90 untimed warm-up frames).</summary>
    public const int Frames = 120;

    private static readonly Lock Gate = new();

    /// <summary>Null until measured: then the verdict.</summary>
    private static EncoderCapability? _result;

    /// <summary>The last probe's verdict as the UI sees it today: optimistic until it errs.</summary>
    public static EncoderCapability Current
    {
        // Readers get the last recorded verdict, or Unknown (master and 120 fps allowed) before
        // any verdict exists.
        get { lock (Gate) return _result ?? EncoderCapability.Unknown; }
    }

    private static Task<EncoderCapability>? _running;

    /// <summary>
    /// One probe, shared by whoever asks: the running task when one is in flight, new otherwise.
    /// The verdict is recorded once the task completes; until then <see cref="Current"/> is the
    /// optimistic <see cref="EncoderCapability.Unknown"/>.
    /// </summary>
    public static Task<EncoderCapability> RunInBackground()
    {
        lock (Gate)
            return _running ??= Task.Run(() =>
            {
                var cap = Measure();
                // Recorded under the lock because Override and Current may run concurrently on
                // other threads.
                lock (Gate) _result = cap;
                return cap;
            });
    }

    /// <summary>Testing/staging seam: seed a verdict.</summary>
    public static void Override(EncoderCapability capability)
    {
        // Override and a running probe both write _result; whichever writes last wins.
        lock (Gate) _result = capability;
    }

    /// <summary>The verdict for a measured pair rate: three tiers.</summary>
    public static EncoderCapability Decide(double pairFps, string encoder, bool secondOpened = true)
    {
        string F(double v) => v.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        // A second session that failed to open overrides any measured rate.
        if (!secondOpened)
            // A pair rate only counts when both encodes opened.
            return new EncoderCapability(false, false,
                "a second encode session couldn't be opened: no master, 60 fps", 0, encoder);
        // Thresholds are in fps per stream: below 90 is 1.5× a 60 fps stream; 180 is 1.5× 120 fps,
        // matching Headroom.
        if (pairFps < 90)
            return new EncoderCapability(false, false,
                $"two 1080p encodes reach {F(pairFps)} fps each (< {F(90)}): no master, 60 fps",
                pairFps, encoder);
        if (pairFps < 180)
            return new EncoderCapability(true, false,
                $"two 1080p encodes reach {F(pairFps)} fps each (< {F(180)}): master, 60 fps",
                pairFps, encoder);
        return new EncoderCapability(true, true,
            $"two 1080p encodes reach {F(pairFps)} fps each: master, 120 fps allowed",
            pairFps, encoder);
    }

    /// <summary>The real thing: two 1080p60 encodes at once, timed, into a temporary folder.</summary>
    public static EncoderCapability Measure()
    {
        string folder = Path.Combine(Path.GetTempPath(), $"clap-probe-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        try
        {
            // The pair rate is the slower of the two streams, so one slow encoder decides the
            // verdict.
            var (pair, encoder, opened) = Pair(folder, 1920, 1080, 60, Frames);
            var cap = Decide(pair, encoder, opened);
            Log.Info("encode", $"probe: {cap.Reason} (encoder {cap.Encoder})");
            return cap;
        }
        catch (Exception ex) when (ScreenRecordingWriter.IsMediaError(ex))
        {
            Log.Warn("encode", $"probe failed ({ex.Message}): no master, 60 fps");
            return new EncoderCapability(false, false, "the probe failed: " + ex.Message, 0, "?");
        }
        finally
        {
            // Cleanup failure is ignored so it never replaces the verdict or the original error.
            try { Directory.Delete(folder, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Real encodes, all at once (one thread each) and nothing else: a BGRA render target per
    /// stream, cleared to a changing colour every frame, scaled and fed to its encoder.
    /// <paramref name="folder"/> gets the MP4s. Returns each stream's frames/s, the minimum,
    /// the first encoder's name and whether every stream opened (a later stream that fails
    /// to open is left out of the run).
    /// </summary>
    public static (double[] fps, double min, string encoder, bool opened) Run(
        string folder, (int w, int h, int rate, int bits)[] streams, int frames)
    {
        var gfx = GraphicsDevice.Shared;
        var sources = new List<(ID3D11Texture2D tex, ID3D11RenderTargetView rtv)>();
        var writers = new List<(H264Writer wr, VideoScaler sc)>();
        bool opened = true;
        try
        {
            for (int s = 0; s < streams.Length; s++)
            {
                var (w, h, rate, bits) = streams[s];
                var tex = gfx.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                    Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                    SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                });
                var rtv = gfx.Device.CreateRenderTargetView(tex);
                sources.Add((tex, rtv));
                try
                {
                    writers.Add((new H264Writer(Path.Combine(folder, $"probe-{s}.mp4"), w, h, bits, rate, 0, 5, 0.5),
                                 new VideoScaler(w, h, 8, Vortice.DXGI.Format.NV12, false,
                                     Vortice.DXGI.ColorSpaceType.YcbcrStudioG22LeftP709)));
                }
                catch (Exception ex) when (s > 0 && ScreenRecordingWriter.IsMediaError(ex))
                {
                    opened = false; // a later encode didn't open
                    break;
                }
            }
            // One slot per opened writer; a stream dropped after its texture was created still has
            // an entry in sources, but indices 0..writers.Count-1 line up with both lists.
            var fps = new double[writers.Count];
            Exception? failure = null;
            var threads = writers.Select((wr, i) => new Thread(() =>
            {
                try
                {
                var (writer, scaler) = wr;
                var (tex, rtv) = sources[i];
                var td = tex.Description;
                var sw = new System.Diagnostics.Stopwatch();
                // Example: with Frames = 120 each thread writes 210 frames and times only the last
                // 120.
                for (int f = 0; f < frames + 90; f++) // 90 warm-up frames, untimed
                {
                    if (f == 90) sw.Start();
                    var wait = System.Diagnostics.Stopwatch.StartNew();
                    // Waits up to 5 s for the encoder to accept input; after the timeout the frame
                    // is written anyway rather than stalling the run.
                    while (!writer.IsReadyForVideo && wait.ElapsedMilliseconds < 5_000)
                        if (!Thread.Yield()) Thread.SpinWait(200);
                    float t = (f * 37 % 255) / 255f;
                    // The immediate context is shared across threads and isn't thread-safe, so
                    // clears are serialised.
                    lock (gfx.ContextLock)
                        gfx.Context.ClearRenderTargetView(rtv, new Vortice.Mathematics.Color4(t, 1 - t, f % 7 / 7f, 1));
                    // Timestamps are in 100 ns units: at 60 fps frame f sits at f × 166,666 ticks.
                    writer.WriteVideo(scaler.Process(tex, new Vortice.Mathematics.RectI(0, 0, (int)td.Width, (int)td.Height), 0), f * 10_000_000L / writer.FrameRate);
                }
                sw.Stop();
                writer.Finish();
                // Finish runs after the stopwatch stops, so flushing the file isn't counted in the
                // rate.
                fps[i] = frames / sw.Elapsed.TotalSeconds;
                }
                catch (Exception ex) when (ScreenRecordingWriter.IsMediaError(ex))
                {
                    // Handed to the calling thread so the probe reports a failed verdict.
                    Interlocked.CompareExchange(ref failure, ex, null);
                }
            }) { IsBackground = true }).ToList();
            foreach (var t in threads) t.Start();
            foreach (var t in threads) t.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            string enc = writers.Count > 0 ? writers[0].wr.EncoderName : "?";
            return (fps, fps.Length > 0 ? fps.Min() : 0, enc, opened);
        }
        finally
        {
            // Writers and scalers go first, before the textures they read from are released.
            foreach (var (writer, scaler) in writers) { writer.Dispose(); scaler.Dispose(); }
            foreach (var (tex, rtv) in sources) { rtv.Dispose(); tex.Dispose(); }
        }
    }

    /// <summary>Two simultaneous encodes at 10 Mbit and the master bitrate. The pair rate is
    /// 0 when the second didn't open; also returns <see cref="H264Writer.EncoderName"/>.</summary>
    private static (double pair, string encoder, bool opened) Pair(string folder, int w, int h, int rate, int frames)
    {
        var (fps, min, enc, opened) = Run(folder, new[]
        {
            (w, h, rate, 10_000_000),
            (w, h, rate, RecordingRules.MasterBitrate(rate)),
        }, frames);
        // A pair missing its second stream reports 0 instead of the lone stream's rate.
        return (opened ? min : 0, enc, opened);
    }
}
