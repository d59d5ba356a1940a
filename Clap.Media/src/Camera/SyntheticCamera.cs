using Clap.Media.Recording;
using Clap.Platform;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Clap.Media.Camera;

/// <summary>
/// A camera that needs no hardware. It paints a wall and a seated figure into a
/// texture on its own thread, at a fixed frame rate, so the capture path can run on
/// a machine with no camera attached.
///
/// The frame number is drawn into the top-left corner as black and white cells, so
/// a recording can be read back with <see cref="ReadCounter"/>.
///
/// Options can make the camera fail to open, stay silent, or run out after a
/// number of frames, so the recovery paths have something to catch.
/// </summary>
public sealed class SyntheticCamera : ICameraSource, IDisposable
{
    /// <summary>How the synthetic camera behaves.</summary>
    public sealed record Options
    {
        public int Width { get; init; } = 1280;
        public int Height { get; init; } = 720;
        public double FrameRate { get; init; } = 30;

        /// <summary>How long after StartAsync the first frame shows: what a real camera reports.</summary>
        public double StartDelay { get; init; } = 0.1;

        /// <summary>Frame times are backdated by this much, as a real camera's are.</summary>
        public double Latency { get; init; } = 0.05;

        /// <summary>The picture brightens from <see cref="RampFrom"/> to full over this long.</summary>
        public double RampSeconds { get; init; } = 0.25;

        public double RampFrom { get; init; } = 0.25;
        public bool Silent { get; init; }
        public int? StopAfter { get; init; }

        /// <summary>Failing the open like a blocked camera.</summary>
        public Exception? OpenFails { get; init; }

        public string Name { get; init; } = "Clap Test Camera";
    }

    /// <summary>The count, as the picture carries it: one square cell per bit, white or black.</summary>
    public const int CounterBlock = 16, CounterBits = 12;

    /// <summary>What the wall is painted with, so the keyer can be tested without a person.</summary>
    public const byte WallRed = 226, WallGreen = 178;

    /// <summary>The blue channel painted over the whole frame, cycling with the frame number.</summary>
    public static byte Blue(int n) => (byte)(40 + 4 * (n % 50));

    private readonly Options _options;
    private readonly ManualResetEventSlim _stop = new();
    private readonly Lock _gate = new();
    private Thread? _thread;
    private ID3D11Texture2D? _texture;
    private byte[]? _pixels, _background;
    private Action<CameraFrame>? _onFrame;
    private int _lost;

    public SyntheticCamera(Options? options = null) => _options = options ?? new Options();

    /// <summary>What each frame's time was: for the tests that compare the count to the frames' own times.</summary>
    public List<long> Times { get; } = [];

    public string Name => _options.Name;
    public event Action<string>? Lost;
    public int FramesDelivered { get; private set; }

    public Task<(int Width, int Height)> OpenAsync()
    {
        var o = _options;
        // A configured failure is handed back as a faulted task, so callers see it on await as
        // with a real device.
        return o.OpenFails is { } fails
            ? Task.FromException<(int, int)>(fails)
            : Task.FromResult((o.Width, o.Height));
    }

    public Task StartAsync(Action<CameraFrame> onFrame)
    {
        _onFrame = onFrame;
        // Default usage: the frame thread fills it with UpdateSubresource under
        // the context lock.
        var device = GraphicsDevice.Shared;
        _texture = device.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)_options.Width, Height = (uint)_options.Height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
        });
        // Four bytes per pixel in B, G, R, A order, matching the texture format; the row pitch
        // passed on upload is Width * 4.
        _pixels = new byte[_options.Width * _options.Height * 4];
        _background = Wall(_options.Width, _options.Height);
        _thread = new Thread(Run) { IsBackground = true, Name = "synthetic-camera" };
        _thread.Start();
        return Task.CompletedTask;
    }

    /// <summary>Device removed / hotplug: the physical event the stop_lost tests exercise.</summary>
    public void Unplug()
    {
        _stop.Set();
        ReportLost("unplugged");
    }

    private void ReportLost(string why)
    {
        // Only the first caller raises Lost, so an unplug during a run-out, or a second unplug,
        // reports once.
        if (Interlocked.Exchange(ref _lost, 1) == 0)
            Lost?.Invoke(why);
    }

    private void Run()
    {
        var o = _options;
        var start = HostClock.Ticks + HostClock.ToTicks(o.StartDelay);
        var period = 10_000_000.0 / o.FrameRate;
        while (HostClock.Ticks < start && !_stop.IsSet) _stop.Wait(5);  // coarse wait ok here: the delay
        if (o.Silent)
        {
            // Legitimately open and never producing, to exercise the deadline path.
            _stop.Wait();
            return;
        }
        for (int n = 0;; n++)
        {
            if (_stop.IsSet) return;
            if (o.StopAfter is { } after && n >= after)
            {
                ReportLost("the synthetic camera ran out");
                return;
            }
            // Frame n is due at start + n periods, computed from n rather than added up, so
            // rounding never accumulates: at 30 fps the period is 333,333.3 ticks and frame 3
            // falls due exactly 1,000,000 ticks after start.
            var due = start + (long)(n * period);
            // Frame deadlines need the same precision as the triggers that sample
            // them -- a plain sleep rounds to ~1 ms and drags the whole grid with it.
            while (HostClock.Ticks < due && !_stop.IsSet)
            {
                // Sleeps only while more than 2 ms remain, and wakes a millisecond early; the last
                // stretch yields or spins so the frame lands close to its tick.
                var remainingMs = (due - HostClock.Ticks) / 10_000;
                if (remainingMs > 2) _stop.Wait((int)remainingMs - 1);
                else if (!Thread.Yield()) Thread.SpinWait(50);
            }
            if (_stop.IsSet) return;
            var seconds = (HostClock.Ticks - start) / 10_000_000.0;
            // Gain rises linearly from RampFrom to 1 over RampSeconds, then stays at 1: with the
            // defaults, 0.125 s in gives 0.25 + 0.75 * 0.5 = 0.625. A ramp of zero or less skips
            // straight to full.
            var gain = o.RampSeconds > 0
                ? o.RampFrom + (1 - o.RampFrom) * Math.Min(1, seconds / o.RampSeconds)
                : 1;
            Paint(_pixels!, n, seconds, gain);
            // Brightness is taken from the painted pixels before upload, so it matches what the
            // texture holds for this frame.
            var brightness = WebcamCapture.BrightnessOfBgra(_pixels, o.Width, o.Height, o.Width * 4);
            var device = GraphicsDevice.Shared;
            // Held across upload and delivery, so Dispose can't free the texture
            // in the middle of a frame.
            using (_gate.EnterScope())
            {
            // Checked again under the gate, because Dispose takes the same gate before it frees
            // the texture; a frame that gets in first finishes, one that gets in after sees the
            // stop and leaves.
            if (_stop.IsSet) return;  // lost the race with dispose/unplug: retire before touching the texture
            using (device.ContextLock.EnterScope())
                device.Context.UpdateSubresource<byte>(_pixels, _texture!, 0, (uint)(o.Width * 4));
            // Backdated by the simulated latency, as a real camera's frame times are.
            var end = HostClock.Ticks - HostClock.ToTicks(o.Latency);
            // Times is a plain list filled on the frame thread; readers should only look at it
            // after Stop.
            Times.Add(end);
            FramesDelivered++;
            // A throwing handler would otherwise end the frame thread silently.
            try { _onFrame?.Invoke(new CameraFrame(_texture!, end, false, brightness)); }
            catch (Exception e) { Log.Error("camera", "synthetic frame handler failed", e); }
            }
        }
    }

    /// <summary>
    /// The wall: red and green, darkening towards the bottom. The blue channel is
    /// filled in per frame.
    /// </summary>
    private static byte[] Wall(int w, int h)
    {
        var bg = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            // Shade runs from 1 at the top row to just over 0.75 at the bottom, so the wall's red
            // goes from 226 to about 170.
            var shade = 1.0 - 0.25 * y / h;  // darker towards the bottom
            byte r = (byte)(WallRed * shade), g = (byte)(WallGreen * shade);
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                bg[i + 1] = g; bg[i + 2] = r; bg[i + 3] = 255;
            }
        }
        return bg;
    }

    private void Paint(byte[] p, int n, double seconds, double gain)
    {
        var (w, h) = (_options.Width, _options.Height);
        Buffer.BlockCopy(_background!, 0, p, 0, p.Length);
        // Blue cycles through 50 values, 40 to 236 in steps of 4, over the whole frame before the
        // figure is drawn; the figure's shapes then overwrite it.
        var bg = Blue(n);
        for (var i = 0; i < p.Length; i += 4) p[i] = bg;
        // The actor: a sofa, a neck, a body and a cushion, swaying sideways.
        var cx = w * (0.52 + 0.1 * Math.Sin(seconds * Math.PI / 2));  // moving in frame, so motion is never zero
        var s = h / 720.0;  // shapes are sized for 720p and scaled with the height
        Ellipse(p, w, h, cx, h * 1.02, 330 * s, 200 * s, (40, 50, 78));  // the back of the sofa
        Rect(p, w, h, cx - 55 * s, h * 0.55, 110 * s, h * 0.25, (199, 153, 128));  // the neck
        Ellipse(p, w, h, cx, h * 0.42, 125 * s, 155 * s, (214, 168, 140));  // the body
        Ellipse(p, w, h, cx, h * 0.24, 135 * s, 80 * s, (56, 41, 31), upperHalf: true);  // the upper half of the cushion
        // The frame number, low bit first, one black or white cell per bit.
        for (var i = 0; i < CounterBits; i++)
        {
            // Bit i of the frame number goes into cell i, left to right; with 12 bits the count
            // wraps every 4096 frames, so frame 4097 reads back as 1.
            var blk = (n >> i & 1) != 0 ? (byte)255 : (byte)0;
            Rect(p, w, h, i * CounterBlock, 0, CounterBlock, CounterBlock, (blk, blk, blk));
        }
        // Skipped once the ramp is done; it dims the counter cells as well, and white at 0.625
        // gain is 159, still above the reader's threshold of 128.
        if (gain < 0.999)
            for (var i = 0; i < p.Length; i += 4)
            { p[i] = (byte)(p[i] * gain); p[i + 1] = (byte)(p[i + 1] * gain); p[i + 2] = (byte)(p[i + 2] * gain); }
    }

    private static void Ellipse(byte[] p, int w, int h, double cx, double cy, double rx, double ry,
        (byte R, byte G, byte B) c, bool upperHalf = false)
    {
        // With upperHalf the span stops at the center row, drawing only the top half of the
        // ellipse.
        int lo = Math.Max(0, (int)(cy - ry)), hi = Math.Min(h - 1, (int)(upperHalf ? cy : cy + ry));
        for (var y = lo; y <= hi; y++)
        {
            var dy = (y + 0.5 - cy) / ry;
            if (dy * dy > 1) continue;
            var half = rx * Math.Sqrt(1 - dy * dy);
            // Right edge is exclusive and clipped to the width, so a shape that swings past the
            // frame edge is cut rather than wrapping to the next row.
            int x0 = Math.Max(0, (int)Math.Round(cx - half)), x1 = Math.Min(w, (int)Math.Round(cx + half));
            for (int x = x0; x < x1; x++)
            {
                var i = (y * w + x) * 4;
                p[i] = c.B;
                p[i + 1] = c.G; p[i + 2] = c.R;
            }
        }
    }

    private static void Rect(byte[] p, int w, int h, double x, double y, double rw, double rh,
        (byte R, byte G, byte B) c, bool keepBlue = false)
    {
        int x0 = Math.Max(0, (int)x), x1 = Math.Min(w, (int)(x + rw));
        int y0 = Math.Max(0, (int)y), y1 = Math.Min(h, (int)(y + rh));
        for (var yy = y0; yy < y1; yy++)
            for (var xx = x0; xx < x1; xx++)
            {
                var i = (yy * w + xx) * 4;
                if (!keepBlue) p[i] = c.B;
                p[i + 1] = c.G; p[i + 2] = c.R;
            }
    }

    /// <summary>
    /// What a frame counts as: sampled where it was painted, thresholded back to
    /// bits. <paramref name="scale"/> is how far the counter's cell has been shrunk.
    /// </summary>
    public static int ReadCounter(Func<int, int, (int R, int G, int B)> pixel, double scale = 1)
    {
        var n = 0;
        for (var i = 0; i < CounterBits; i++)
        {
            // Samples the middle of each cell, scaled by how much the picture was shrunk: at scale
            // 0.5, bit 3 is read at (28, 4).
            var (r, g, b) = pixel((int)((i * CounterBlock + CounterBlock / 2.0) * scale), (int)(CounterBlock / 2.0 * scale));
            // The threshold sits halfway, so a gray-shifted or dimmed cell still reads as the bit
            // it was painted with.
            if ((r + g + b) / 3 > 128) n |= 1 << i;
        }
        return n;
    }

    public void Stop()
    {
        _stop.Set();
        var t = _thread;
        // A Lost handler or a frame handler may call Stop on the frame thread itself; joining
        // there would wait on itself, so it is skipped. The join gives up after three seconds, and
        // the gate in Dispose covers a thread still running past it.
        if (t is not null && t != Thread.CurrentThread) t.Join(TimeSpan.FromSeconds(3));
    }

    // The camera owns the texture; Stop() joins the frame thread first, and the
    // gate keeps a frame that is still running from using the texture while it is freed.
    public void Dispose()
    {
        Stop();
        using (_gate.EnterScope())
        {
            _texture?.Dispose();
            _texture = null;
        }
    }
}
