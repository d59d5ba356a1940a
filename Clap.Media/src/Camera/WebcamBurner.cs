using Clap.Core;
using Clap.Media.Editing;
using Clap.Media.Recording;
using Clap.Platform;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using DxgiFormat = Vortice.DXGI.Format;

namespace Clap.Media.Camera;

/// <summary>Put the webcam bubble into the recording's own pixels.</summary>
public sealed class WebcamBurner : IDisposable {
    public WebcamLayer Layer { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>The patch that sits under the finished bubble, in bottom-left coordinates.</summary>
    public CGRect Beneath { get; }

    private readonly Func<double> _now;
    private readonly Lock _gate = new();

    public const int CameraFrames = 12;
    /// <summary>
    /// Ticks are 100 ns, so 20,000 is the 2 ms a camera frame may lead a screen frame and still
    /// count as taken at or before it.
    /// </summary>
    private const long Tolerance = 20_000; // 2 ms, ticks
    /// <summary>
    /// An output time that doesn't move past the last one is pushed 1 ms beyond it, so times handed
    /// on always rise.
    /// </summary>
    private const long Nudge = 10_000; // 1 ms, ticks

    private readonly Stack<ID3D11Texture2D> _freeFrames = new();
    private readonly List<ID3D11Texture2D> _allFrames = new();

    /// <summary>Patches copied from under the bubble, free to be used again.</summary>
    private readonly Stack<ID3D11Texture2D> _freeBeneath = new();
    private readonly List<ID3D11Texture2D> _allBeneath = new();

    private readonly List<(ID3D11Texture2D Texture, long Time, double Arrived)> _waiting = new();
    private readonly List<(ID3D11Texture2D Texture, long Time)> _camera = new();
    /// <summary>
    /// One slot more than the frames kept, so the slot being refilled is never one that _camera
    /// still points at.
    /// </summary>
    private readonly ID3D11Texture2D?[] _cameraSlots = new ID3D11Texture2D[CameraFrames + 1];
    private int _nextCameraSlot;

    /// <summary>Scales a screen frame whose crop isn't the recording's size to it, on the GPU.</summary>
    private VideoScaler? _scaler;

    /// <summary>The editor's shaped composite, drawing the bubble onto the patch.</summary>
    private VideoCompositor? _compositor;
    /// <summary>
    /// _lastTime is the newest screen time burnt; _lastOut is the newest time handed on, which the
    /// nudge can push past it.
    /// </summary>
    private long _lastTime = long.MinValue, _lastOut = long.MinValue;
    private ID3D11Texture2D? _lastFrame, _lastBeneath;
    private bool _drawing = true;
    private bool _disposed;

    /// <summary>Wait as far as this for the right camera frame, then burn with what there is.</summary>
    public const double MaxWait = 0.15;
    /// <summary>Wait this long for a screen frame before writing the camera again on its own, so video opened again later still has something in it.</summary>
    public const double StillGap = 0.025;
    /// <summary>Frames waiting for a camera frame: more than this means one has stopped coming.</summary>
    public const int MaxWaiting = 8;

    /// <summary>What goes into the file: a frame and when. <c>beneath</c> is the patch from under the bubble.</summary>
    public Action<ID3D11Texture2D, RectI, long, ID3D11Texture2D>? OnFrame { get; set; }

    public int FramesDrawn { get; private set; }
    public int FramesMade { get; private set; }

    /// <summary>The screen's rule for the patch, which sits in the frame in top-left coordinates like every crop in Clap.</summary>
    public CGRect BeneathFromTop => new(Beneath.MinX, Height - Beneath.MaxY, Beneath.Width, Beneath.Height);

    public bool IsDrawing { get { lock (_gate) return _drawing; } }

    private WebcamBurner(WebcamLayer layer, int width, int height, CGRect beneath, Func<double>? now) {
        Layer = layer; Width = width; Height = height; Beneath = beneath;
        _now = now ?? (() => HostClock.Seconds);
    }

    /// <summary>Sized to the patch the circle sits on, with room under the shadow.</summary>
    public static WebcamBurner? Create(WebcamStyle style, int width, int height, Func<double>? now = null) {
        var size = new CGSize(width, height);
        if (WebcamLayer.Make(style.Overlay, size) is not { } layer) return null;
        var diameter = Math.Min(layer.Rect.Width, layer.Rect.Height);
        // The slack is room for the blur and drop of the shadow around the circle, plus 2 so the
        // edges can be rounded to even pixels.
        var slack = style.Shadow
            ? Math.Ceiling(WebcamLayer.ShadowBlur(diameter) * 1.5 + WebcamLayer.ShadowDrop(diameter)) + 2
            : 2.0; // even edges
        var r = layer.Rect.InsetBy(-slack, -slack).Intersection(new CGRect(CGPoint.Zero, size));
        // Edges are floored to even numbers so the patch sits on whole 2×2 chroma blocks.
        var x = Math.Floor(r.MinX / 2) * 2;
        var y = Math.Floor(r.MinY / 2) * 2;
        // Clipping to the frame above can leave the far edge odd; round each kept edge back out and intersect once more.
        r = new CGRect(x, y, Math.Ceiling(r.MaxX / 2) * 2 - x, Math.Ceiling(r.MaxY / 2) * 2 - y)
            .Intersection(new CGRect(CGPoint.Zero, size));
        // A patch under 2×2 leaves nothing to burn into, so no burner is made.
        return r.Width >= 2 && r.Height >= 2 && AtLeast(r, MinPatch, size) is var beneath
            ? new WebcamBurner(layer, width, height, beneath, now)
            : null;
    }

    /// <summary>The patch grown to at least <paramref name="min"/> on each side, inside the frame.</summary>
    private static CGRect AtLeast(CGRect r, (int Width, int Height) min, CGSize size) {
        var (left, right) = Grow(r.MinX, r.MaxX, min.Width, size.Width);
        var (bottom, top) = Grow(r.MinY, r.MaxY, min.Height, size.Height);
        return new CGRect(left, bottom, right - left, top - bottom);
    }

    /// <summary>Even, and wide enough that the scaled copy of the screen is worth making even when the circle needs no screen under it.</summary>
    public static readonly (int Width, int Height) MinPatch = (160, 128);

    /// <summary>Grow to at least <paramref name="least"/> a side — the room the scaled copy of the screen needs — kept even and inside the frame.</summary>
    internal static (double Lower, double Upper) Grow(double lo, double hi, double least, double limit) {
        // Left alone when it's already wide enough, or when the frame itself is narrower than the
        // least size, since no growth could reach it.
        if (hi - lo >= least || limit < least) return (lo, hi);
        // The missing width, split roughly in half with an even left share: missing 40 gives 20 to
        // the left and 20 to the right, missing 38 gives 18 and 20.
        var half = least - (hi - lo);
        var left = Math.Floor(half / 4) * 2;
        lo -= left;
        hi += half - left;
        // Past the low edge, the overflow moves to the high side so the width is kept.
        if (lo < 0) {
            hi -= lo;
            lo = 0;
        }
        // Past the high edge, the patch is pinned to the frame's far side and the low edge moves
        // back, though not below zero.
        if (hi > limit) {
            var pushed = Math.Max(0, lo - (hi - limit));
            hi = limit;
            lo = pushed;
        }
        return (Math.Floor(lo / 2) * 2, hi);
    }

    // ---- Coming in: producer threads; everything touching GPU state under the gate ----

    public void StopDrawing() {
        // What's waiting is burnt first, while drawing is still on, so those frames keep their
        // bubble.
        lock (_gate) { DrawWaiting(double.PositiveInfinity); _drawing = false; _camera.Clear(); }
    }

    /// <summary>A camera frame arrived. Keep the newest; anything waiting for it is now overdue.</summary>
    public void CameraFrame(ID3D11Texture2D texture, long time) {
        lock (_gate) {
            if (_disposed || !_drawing) return;
            if (KeepCameraFrame(texture) is not { } kept) return;
            _camera.Add((kept, time));
            // Only the newest CameraFrames are kept, matching the slots they live in.
            if (_camera.Count > CameraFrames) _camera.RemoveRange(0, _camera.Count - CameraFrames);
            DrawWaiting(_now()); // now compared against what's here instead of waited on
            // A still frame is made only when no screen frame is waiting and none has come for
            // StillGap seconds, so a paused screen still shows a moving camera.
            if (_drawing && _waiting.Count == 0 && _lastFrame is not null
                && (time - _lastTime) / 1e7 >= StillGap) MakeStillFrame(time);
        }
    }

    /// <summary>A frame of the screen arrived: copy it out, let the camera beneath it or wait once.</summary>
    public void ScreenFrame(ID3D11Texture2D texture, RectI crop, long time) {
        lock (_gate) {
            if (_disposed) return;
            // With the pool used up, waiting frames go first so the ones handed on stay in time
            // order.
            if (Copy(texture, crop) is not { } copy) { // no room for another frame: don't hold this one back either
                DrawWaiting(double.PositiveInfinity);
                PassOn(texture, crop, time);
                return;
            }
            // Once drawing has stopped there's no camera to wait for, so the frame goes straight
            // through.
            if (!_drawing) { DrawWaiting(double.PositiveInfinity); Draw(copy, time); return; }
            var now = _now();
            _waiting.Add((copy, time, now));
            DrawWaiting(now);
            // Oldest first, so times stay in order when they're drawn without waiting.
            while (_waiting.Count > MaxWaiting) { // a camera that stopped answering
                var old = _waiting[0]; _waiting.RemoveAt(0);
                Draw(old.Texture, old.Time);
            }
        }
    }

    /// <summary>Burn in everything still waiting, when the recording stops.</summary>
    public void Flush() {
        lock (_gate) DrawWaiting(double.PositiveInfinity);
    }

    // ---- Under the gate ----

    private void DrawWaiting(double now) {
        while (_waiting.Count > 0) {
            var head = _waiting[0];
            long camera = _camera.Count > 0 ? _camera[^1].Time : long.MinValue;
            // The head waits only while no camera frame is as new as it and it has waited less
            // than MaxWait; any other case draws it.
            if (_drawing && camera < head.Time && now - head.Arrived < MaxWait) return;
            _waiting.RemoveAt(0);
            Draw(head.Texture, head.Time);
        }
    }

    /// <summary>The newest frame taken at or before this moment; the oldest we still have if it's all too new.</summary>
    private ID3D11Texture2D? CameraAt(long time) {
        for (int i = _camera.Count - 1; i >= 0; i--)
            if (_camera[i].Time <= time + Tolerance) return _camera[i].Texture;
        return _camera.Count > 0 ? _camera[0].Texture : null;
    }

    private void Draw(ID3D11Texture2D frame, long time) {
        var beneath = CopyBeneath(frame);
        // The patch is copied before the bubble goes on, so the still frame can redraw the bubble
        // over the screen it hides.
        if (_drawing && beneath is not null && CameraAt(time) is { } camera && DrawBubble(frame, beneath, camera)) FramesDrawn++;

        // A frame handed on twice is still released only once.
        if (_lastFrame is { } last && last != frame) Release(last);
        _lastFrame = frame;
        if (_lastBeneath is { } lastBeneath) ReleaseBeneath(lastBeneath);
        _lastBeneath = beneath;

        _lastTime = Math.Max(_lastTime, time);
        var output = time <= _lastOut ? _lastOut + Nudge : time;
        _lastOut = output;
        Hand(frame, new RectI(0, 0, Width, Height), output, beneath);
    }

    /// <summary>The screen frame, with nothing burnt in and our own copy's life handed over with it.</summary>
    private void PassOn(ID3D11Texture2D texture, RectI crop, long time) {
        if (_lastFrame is { } last) Release(last);
        _lastFrame = null; _lastTime = Math.Max(_lastTime, time);
        var output = time <= _lastOut ? _lastOut + Nudge : time;
        _lastOut = output;
        Hand(texture, crop, output, null);
    }

    /// <summary>Fill the video in while no screen frames are arriving — the last one again, with the camera's newest.</summary>
    private void MakeStillFrame(long time) {
        // A still frame needs a later time than the last one handed on, a previous frame and its
        // patch, and a camera frame.
        if (time <= _lastOut || _lastFrame is not { } last || _lastBeneath is not { } last2 || CameraAt(time) is not { } camera) return;
        if (TakeFrame() is not { } copy) return;
        // The last frame is copied, not drawn over, because it was already handed on.
        using (GraphicsDevice.Shared.ContextLock.EnterScope()) GraphicsDevice.Shared.Context.CopyResource(copy, last);
        if (!DrawBubble(copy, last2, camera)) { Release(copy); return; }
        FramesMade++;
        Release(last);
        _lastFrame = copy; _lastTime = time; _lastOut = time;
        Hand(copy, new RectI(0, 0, Width, Height), time, null);
    }

    private void Hand(ID3D11Texture2D frame, RectI crop, long time, ID3D11Texture2D? beneath) {
        try { OnFrame?.Invoke(frame, crop, time, beneath); }
        catch (Exception e) { Log.Error("recorder", "a burned frame's handler failed", e); }
    }

    /// <summary>Draw the bubble from <paramref name="clean"/> (what was there) into <paramref name="frame"/> at the patch. On failure the frame is untouched.</summary>
    private bool DrawBubble(ID3D11Texture2D frame, ID3D11Texture2D clean, ID3D11Texture2D camera) {
        var beneath = BeneathFromTop;
        try {
            using (SharedDrawing.Hold()) {
                // The compositor is made at the patch size once, since the patch never changes
                // size.
                _compositor ??= new VideoCompositor((int)beneath.Width, (int)beneath.Height);
                // The patch's own pixel size.
                _compositor.Render(new FrameRecipe {
                    Width = (int)beneath.Width, Height = (int)beneath.Height,
                    Content = new CGRect(0, 0, beneath.Width, beneath.Height),
                    Moments = [new SourceMoment(clean, Matrix3x2.Identity, 1, null)],
                    Bubble = BubbleRecipe.For(Layer, camera, Height, beneath.Origin),
                });
            }
            // The compositor's output is its own texture; the frame itself doesn't bind as one.
            var device = GraphicsDevice.Shared;
            using (device.ContextLock.EnterScope())
                device.Context.CopySubresourceRegion(frame, 0, (uint)beneath.X, (uint)beneath.Y, 0, _compositor.Output, 0);
            return true;
        } catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) {
            Log.Error("recorder", $"couldn’t draw the camera into the recording: {e.Message}");
            return false;
        }
    }

    private static ID3D11Texture2D NewTexture(int width, int height) {
        var device = GraphicsDevice.Shared.Device;
        var description = new Texture2DDescription {
            Width = (uint)width, Height = (uint)height,
            MipLevels = 1, ArraySize = 1,
            Format = DxgiFormat.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
        };
        return device.CreateTexture2D(in description);
    }

    private ID3D11Texture2D? TakeFrame() {
        if (_freeFrames.TryPop(out var old)) return old;
        // The frame pool is capped at CameraFrames; past that, callers get null and the frame goes
        // on unburnt.
        if (_allFrames.Count >= CameraFrames) return null;
        try {
            var texture = NewTexture(Width, Height);
            _allFrames.Add(texture);
            return texture;
        } catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) {
            Log.Warn("recorder", $"no room for the camera's burn-in: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Checked so a texture can't be pushed twice and then given to two users at once.
    /// </summary>
    private void Release(ID3D11Texture2D frame) { if (!_freeFrames.Contains(frame)) _freeFrames.Push(frame); }
    private void ReleaseBeneath(ID3D11Texture2D t) { if (!_freeBeneath.Contains(t)) _freeBeneath.Push(t); }

    /// <summary>Copy the whole of a screen frame's crop, on the GPU, to the recording's size. Null if there's no room or it fails.</summary>
    private ID3D11Texture2D? Copy(ID3D11Texture2D texture, RectI crop) {
        if (TakeFrame() is not { } copy) return null;
        try {
            var device = GraphicsDevice.Shared;
            // At the same size a region copy is enough; any other size needs the scaler.
            if (crop.Width == Width && crop.Height == Height) { // 1:1: a GPU copy of just what's on screen
                using (device.ContextLock.EnterScope())
                    device.Context.CopySubresourceRegion(copy, 0, 0, 0, 0, texture, 0, new(crop.Left, crop.Top, 0, crop.Right, crop.Bottom, 1));
                return copy;
            }
            // A different size on screen (a zoom): scale it in.
            _scaler ??= new VideoScaler(Width, Height, 2, DxgiFormat.B8G8R8A8_UNorm, false, Vortice.DXGI.ColorSpaceType.YcbcrStudioG22LeftP709);
            var scaled = _scaler.Process(texture, crop, 0);
            using (device.ContextLock.EnterScope()) device.Context.CopyResource(copy, scaled); // out of its pool before the next
            return copy;
        } catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) {
            Log.Warn("recorder", $"couldn’t copy a frame for the camera's burn-in: {e.Message}");
            Release(copy);
            return null;
        }
    }

    /// <summary>Copy the screen's patch out of the finished frame, before the bubble clips away what's behind it.</summary>
    /// <remarks>Top-left rule for the copy; GPU copies want the source inside the bounds, and the patch always is.</remarks>
    private ID3D11Texture2D? CopyBeneath(ID3D11Texture2D frame) {
        var box = BeneathFromTop;
        try {
            if (!_freeBeneath.TryPop(out var texture)) {
                texture = NewTexture((int)box.Width, (int)box.Height);
                _allBeneath.Add(texture);
            }
            var device = GraphicsDevice.Shared;
            using (device.ContextLock.EnterScope())
                device.Context.CopySubresourceRegion(texture, 0, 0, 0, 0, frame, 0,
                    new((int)box.X, (int)box.Y, 0, (int)box.MaxX, (int)box.MaxY, 1));
            return texture;
        } catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) {
            Log.Warn("recorder", $"couldn’t keep the screen beneath the camera: {e.Message}");
            return null;
        }
    }

    /// <summary>Keep a camera frame: our own texture either side. The decoder's pool comes back for the next one.</summary>
    private ID3D11Texture2D? KeepCameraFrame(ID3D11Texture2D texture) {
        try {
            var description = texture.Description;
            // Slots are used in turn; the modulo wraps the counter back through the array.
            var slot = _nextCameraSlot++ % _cameraSlots.Length;
            if (_cameraSlots[slot] is { } old
                && (old.Description.Width != description.Width || old.Description.Height != description.Height)) {
                // A camera that changes size loses the old texture, so the compositor has to
                // forget sources that point at it.
                _compositor?.ForgetSources();
                old.Dispose();
                _cameraSlots[slot] = null;
            }
            var kept = _cameraSlots[slot] ??= NewTexture((int)description.Width, (int)description.Height);
            var device = GraphicsDevice.Shared;
            using (device.ContextLock.EnterScope())
                device.Context.CopyResource(kept, texture);
            return kept;
        } catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) {
            Log.Warn("recorder", $"couldn’t keep a camera frame: {e.Message}");
            return null;
        }
    }

    public void Dispose() {
        lock (_gate) {
            // A second Dispose does nothing.
            if (_disposed) return; _disposed = true;
            _waiting.Clear(); _camera.Clear();
            _compositor?.Dispose(); _compositor = null;
            _scaler?.Dispose(); _scaler = null;
            foreach (var t in _allFrames) t.Dispose();
            foreach (var t in _allBeneath) t.Dispose();
            foreach (var t in _cameraSlots) t?.Dispose();
            _allFrames.Clear(); _allBeneath.Clear(); _freeFrames.Clear(); _freeBeneath.Clear();
            _lastFrame = _lastBeneath = null;
        }
    }
}
