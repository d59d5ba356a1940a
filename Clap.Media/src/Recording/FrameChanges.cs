using System.Diagnostics;
using System.Runtime.InteropServices;
using Clap.Platform;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Buffer = Vortice.Direct3D11.ID3D11Buffer;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Clap.Media.Recording;

/// <summary>
/// Compares each frame with the last one written, so a frame where nothing changed doesn't need to be
/// written again. Only the rectangles reported as changed are compared, one GPU pass per part, against
/// the picture kept from the frames written. When the compare is late or fails the frame counts as
/// changed.
/// </summary>
public sealed class FrameChanges : IDisposable
{
    /// <summary>
    /// Starts true so the first compare after a new picture covers the whole crop; cleared once a
    /// full copy is kept or a compare finds the frame the same.
    /// </summary>
    private bool _whole = true;
    /// <summary>Frames that didn't need a compare: nothing changed.</summary>
    public int Quiet { get; private set; }
    /// <summary>Comparisons done.</summary>
    public int Compared { get; private set; }
    /// <summary>Comparisons that took too long: frames counted as immediately changed.</summary>
    public int Late { get; private set; }

    /// <summary>Time waiting for the compare, across all frames.</summary>
    public double WaitMilliseconds => _waitTicks * 1000d / Stopwatch.Frequency;
    public bool Compares => _shader is not null;

    /// <summary>At most this many separate part rectangles are gathered from one frame; more and they're
    /// joined into one.</summary>
    public const int MaxParts = 8;
    /// <summary>A compare that takes more than this share of a frame isn't worth it and the frame
    /// counts as changed.</summary>
    public const double MaxWaitShare = 0.5;

    public FrameChanges(string name, bool compare = true, int frameRate = 60)
    {
        _gfx = GraphicsDevice.Shared;
        _name = name;
        // With the default 60 frames a second this is 0.5 / 60, about 8.3 ms; a rate of zero or
        // less is treated as 1, giving 500 ms.
        _maxWait = MaxWaitShare / Math.Max(1, frameRate);
        if (compare && SharedShader.Value is { } shader)
        {
            try
            {
                var device = _gfx.Device;
                // The shader writes only the first uint; the buffer is 16 bytes to match the
                // staging buffer it's copied into whole.
                _result = device.CreateBuffer(new BufferDescription(16, BindFlags.UnorderedAccess));
                _resultView = device.CreateUnorderedAccessView(_result, new UnorderedAccessViewDescription
                {
                    Format = Format.R32_UInt,
                    ViewDimension = UnorderedAccessViewDimension.Buffer,
                    Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = 1 }
                });
                // CopyResource needs source and destination of the same size, so the staging
                // buffer is also 16 bytes.
                _staging = device.CreateBuffer(new BufferDescription(16,
                    BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                // PartConstants is eight ints, 32 bytes, a multiple of 16 as constant buffers
                // require.
                _constants = device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<PartConstants>(),
                    BindFlags.ConstantBuffer, ResourceUsage.Default));
                // Commands are recorded on a deferred context so the shared immediate context is
                // only locked while the list executes, not while it's built.
                _deferred = device.CreateDeferredContext();
                // Set last: if any creation above throws, _shader stays null and Compares reports
                // false.
                _shader = shader;
            }
            catch (Exception ex) when (ex is COMException or SharpGenException or ArgumentException)
            {
                Log.Warn("recorder", $"{_name}: frames aren't compared ({ex.Message})");
                // Releases whatever was created before the failure; the frames then go through the
                // path with no GPU compare.
                ReleaseGpu();
            }
        }
    }

    /// <summary>
    /// True if the frame copied at <paramref name="crop"/> needs to be written. The frame is only kept
    /// to compare with the next one if something changed and it goes to the video: kept between a
    /// returned value of true and the next Written, so call both every frame. While counting as new
    /// it's kept whole too, to compare from the next on.
    /// </summary>
    public bool HasChanged(ID3D11Texture2D frame, RectI crop, IReadOnlyList<Windows.Graphics.RectInt32> dirty)
    {
        if (_shader is null)
        {
            // Without the GPU compare, any rectangle known to change is enough reason to write the whole
            // frame; the first frame is always written.
            var first = !_seen;
            _seen = true;
            if (first || Parts(dirty, crop, whole: false).Count > 0) return true;
            Quiet++;
            return false;
        }
        var description = frame.Description;
        // A new crop size needs a new texture, so the kept picture can't be compared and the whole
        // crop is copied at Written.
        if (_kept is null || crop.Width != _keptCrop.Width || crop.Height != _keptCrop.Height)
        {
            Keep(crop);
            _frameSize = (description.Width, description.Height);
            _whole = true;
            _pending = [new RectI(0, 0, crop.Width, crop.Height)];
            _pendingCrop = crop;
            return true;
        }
        // The kept texture has the right size but no longer holds the picture at this place, so
        // the next parts cover the whole crop.
        if (crop != _keptCrop || (description.Width, description.Height) != _frameSize)
        {
            // The same crop in another place, or the whole frame changed size (the picture changed size
            // but not the size of its container, which keeps the same crop).
            _keptCrop = crop;
            _frameSize = (description.Width, description.Height);
            _whole = true;
        }
        // Empty only when no dirty rectangle falls inside the crop and the whole isn't asked for;
        // a null or empty dirty list gives the whole crop.
        var parts = Parts(dirty, crop, _whole);
        if (parts.Count == 0)
        {
            Quiet++;
            return false;
        }
        var same = Compare(frame, crop, parts);
        // A null result (late or failed) falls through and counts as changed, so a frame is never
        // dropped on an unknown answer.
        if (same is false)
        {
            Unchanged++;
            // The kept picture matches the whole crop, so later frames can compare only their
            // dirty parts.
            if (_whole) _whole = false;
            return false;
        }
        _pending = parts;
        _pendingCrop = crop;
        return true;
    }

    /// <summary>After writing the frame: keeps it, at the parts that changed, to compare the next frame
    /// with. Nothing is done when HasChanged didn't count the frame as kept.</summary>
    public void Written(ID3D11Texture2D frame)
    {
        // An empty _pending means HasChanged returned false or Missed ran since, so the kept
        // picture already matches.
        if (_shader is null || _kept is null || _pending.Count == 0)
        {
            return;
        }
        try
        {
            using (_gfx.ContextLock.EnterScope())
            {
                // Offsets in _kept are relative to the crop; the source box adds the crop origin
                // to find the same pixels in the frame.
                foreach (var p in _pending)
                    _gfx.Context.CopySubresourceRegion(_kept, 0, (uint)p.Left, (uint)p.Top, 0, frame, 0,
                        new Box(_pendingCrop.Left + p.Left, _pendingCrop.Top + p.Top, 0,
                            _pendingCrop.Left + p.Right, _pendingCrop.Top + p.Bottom, 1));
            }
            _whole = false;
        }
        catch (Exception ex) when (ex is COMException or SharpGenException or ArgumentException)
        {
            Log.Warn("recorder", _name + ": keeping the frame to compare with failed (" + ex.Message + ")");
            // After a failed copy the kept picture may be partly stale, so the next frame compares
            // the whole crop.
            _whole = true;
        }
        _pending = [];
    }

    /// <summary>A frame of the video is missing, so what's kept doesn't match what was written and the
    /// next frame counts as changed.</summary>
    public void Missed()
    {
        _whole = true;
        _seen = false;
        _pending = [];
    }

    /// <summary>What of the crop has to be copied and compared for a frame: the whole crop when counting
    /// as new, or the parts in dirty that are inside it. Joined into one rectangle when there are more
    /// (each copy and dispatch costs, and two overlapping parts would be visited twice).</summary>
    public static IReadOnlyList<RectI> Parts(IReadOnlyList<Windows.Graphics.RectInt32>? dirty,
        RectI crop, bool whole)
    {
        var wholeRect = new RectI(0, 0, crop.Width, crop.Height);
        // Parts are relative to the crop: (0,0) is the crop's top left corner.
        if (whole || dirty is null || dirty.Count == 0) return [wholeRect];
        var all = new List<RectI>();
        foreach (var r in dirty)
        {
            // Clips each dirty rectangle to the crop in screen coordinates, e.g. dirty
            // (90,0,20,10) with crop (100,0,50,50) gives (100,0)-(110,10), stored as (0,0,10,10).
            var a = Math.Max(r.X, crop.Left);
            var b = Math.Max(r.Y, crop.Top);
            var c = Math.Min(r.X + r.Width, crop.Right);
            var d = Math.Min(r.Y + r.Height, crop.Bottom);
            if (c > a && d > b) all.Add(new RectI(a - crop.Left, b - crop.Top, c - a, d - b));
        }
        // Beyond MaxParts the parts are replaced by their bounding rectangle, which can cover
        // pixels outside any part.
        if (all.Count <= MaxParts) return all;
        var left = all.Min(p => p.Left);
        var top = all.Min(p => p.Top);
        return [new RectI(left, top, all.Max(p => p.Right) - left, all.Max(p => p.Bottom) - top)];
    }

    /// <summary>Drops the picture kept and makes a new one of the current size. If that fails too the
    /// whole comparison is turned off and frames no longer compare.</summary>
    private void Keep(RectI crop)
    {
        _keptView?.Dispose();
        _kept?.Dispose();
        _kept = null;
        _keptView = null;
        _keptCrop = crop;
        try
        {
            var device = _gfx.Device;
            _kept = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)crop.Width,
                Height = (uint)crop.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource
            });
            _keptView = _gfx.Device.CreateShaderResourceView(_kept);
        }
        catch (Exception ex) when (ex is COMException or SharpGenException or ArgumentException)
        {
            // No picture at all isn't more likely to work on the next frame, so this gives up on
            // comparing rather than retrying on every frame.
            Log.Warn("recorder", $"{_name}: no picture to compare with, frames aren't compared from here ({ex.Message})");
            ReleaseGpu();
            // Marks the first frame as seen so the path without GPU compare doesn't count the next
            // frame as new just for being first.
            _seen = true;
        }
    }

    /// <summary>Whether anything in the parts of the frame differs from the picture kept, one dispatch
    /// per part; null when the GPU doesn't answer in time or something fails.</summary>
    private bool? Compare(ID3D11Texture2D frame, RectI crop, IReadOnlyList<RectI> parts)
    {
        Compared++;
        var context = _gfx.Context;
        try
        {
            using var frameView = _gfx.Device.CreateShaderResourceView(frame);
            var commands = _deferred;
            // The flag is only ever set to 1 by the shader, so it is reset before every compare.
            commands.ClearUnorderedAccessView(_resultView, new Int4(0, 0, 0, 0));
            commands.CSSetShader(_shader);
            commands.CSSetShaderResource(0, frameView);
            commands.CSSetShaderResource(1, _keptView);
            commands.CSSetUnorderedAccessView(0, _resultView);
            commands.CSSetConstantBuffer(0, _constants);
            foreach (var part in parts)
            {
                var values = new PartConstants(crop.Left + part.Left, crop.Top + part.Top,
                    part.Left, part.Top, part.Width, part.Height);
                commands.UpdateSubresource(values, _constants, 0);
                // Rounds up to whole 16×16 groups, e.g. a 33 px wide part takes 3 groups; the
                // shader skips threads outside Size.
                commands.Dispatch((uint)((part.Width + Group - 1) / Group),
                    (uint)((part.Height + Group - 1) / Group), 1);
            }
            // Read back through the staging buffer because the GPU buffer can't be mapped by the
            // CPU.
            commands.CopyResource(_staging, _result);
            using var list = commands.FinishCommandList(false);
            using (_gfx.ContextLock.EnterScope())
            {
                // Restores the immediate context's state after the list, so other users of the
                // shared context aren't left with this shader bound.
                context.ExecuteCommandList(list, true);
                context.Flush();
            }
            var started = Stopwatch.GetTimestamp();
            var wait = new SpinWait();
            try
            {
                while (true)
                {
                    Result map;
                    using (_gfx.ContextLock.EnterScope())
                    {
                        // DoNotWait returns DXGI_ERROR_WAS_STILL_DRAWING instead of blocking,
                        // which lets the loop give up after _maxWait.
                        map = context.Map(_staging, 0, MapMode.Read, MapFlags.DoNotWait, out var mapped);
                        if (map.Success)
                        {
                            var changed = Marshal.ReadInt32(mapped.DataPointer) != 0;
                            context.Unmap(_staging, 0);
                            return changed;
                        }
                        // Any other failure throws and turns comparing off in the catch below.
                        if (map.Code != WasStillDrawing) map.CheckError();
                    }
                    if (Stopwatch.GetElapsedTime(started).TotalSeconds > _maxWait)
                    {
                        // This frame counts as changed: waiting any longer costs more than the compare saves.
                        if (++Late == 1) Log.Info("recorder",
                            $"{_name}: the GPU didn't compare a frame in {_maxWait * 1000:0.#} ms: it counts as new");
                        return null;
                    }
                    // The -1 argument keeps SpinWait from ever calling Thread.Sleep(1), which
                    // would overshoot a wait of a few milliseconds.
                    wait.SpinOnce(-1);
                }
            }
            finally
            {
                // Counted for both answered and late compares.
                _waitTicks += Stopwatch.GetTimestamp() - started;
            }
        }
        catch (Exception ex) when (ex is COMException or SharpGenException or ArgumentException)
        {
            Log.Warn("recorder", $"{_name}: comparing frames failed, frames aren't compared from here ({ex.Message})");
            ReleaseGpu();
            _seen = true;
            return null;
        }
    }

    private void ReleaseGpu()
    {
        _shader = null;
        _resultView?.Dispose();
        _result?.Dispose();
        _staging?.Dispose();
        _constants?.Dispose();
        _deferred?.Dispose();
        _keptView?.Dispose();
        _kept?.Dispose();
        _resultView = null;
        _result = null;
        _staging = null;
        _constants = null;
        _keptView = null;
        _kept = null;
        _deferred = null;
    }

    public void Dispose() => ReleaseGpu();

    /// <summary>
    /// Parameters for part of the screen to compare, one per call: the part at the same place in what
    /// was written last time.
    /// </summary>
    private readonly record struct PartConstants(int FrameX, int FrameY, int KeptX, int KeptY, int Width, int Height, int Unused0 = 0, int Unused1 = 0);

    [DllImport("d3dcompiler_47.dll", EntryPoint = "D3DCompile", ExactSpelling = true)]
    private static extern unsafe int D3DCompile(byte* source, nuint size, byte* name, nint defines, nint include, byte* entry, byte* target, uint flags1, uint flags2, out nint code, out nint errors);
    /// <summary>
    /// DXGI_ERROR_WAS_STILL_DRAWING.
    /// </summary>
    private const int WasStillDrawing = unchecked((int)0x887A000A);

    /// <summary>
    /// Sets the first element of Differs when any pixel of the part differs from the one kept at the
    /// same place.
    /// </summary>
    private const string Source = """
        Texture2D<float4> Frame : register(t0);
        Texture2D<float4> Kept : register(t1);
        RWBuffer<uint> Differs : register(u0);
        cbuffer Part : register(b0)
        {
            int2 FrameOrigin;
            int2 KeptOrigin;
            uint2 Size;
            uint2 Unused;
        };

        [numthreads(16, 16, 1)]
        void main(uint3 id : SV_DispatchThreadID)
        {
            if (id.x >= Size.x || id.y >= Size.y) return;
            float3 a = Frame.Load(int3(FrameOrigin + int2(id.xy), 0)).rgb;
            float3 b = Kept.Load(int3(KeptOrigin + int2(id.xy), 0)).rgb;
            if (any(a != b)) Differs[0] = 1u;
        }
        """;
    private const int Group = 16;
    /// <summary>
    /// Compiled once for all instances; null when compiling failed, which leaves every instance
    /// without compare.
    /// </summary>
    private static readonly Lazy<ID3D11ComputeShader?> SharedShader = new(MakeShader);
    private readonly GraphicsDevice _gfx;
    private readonly string _name;
    /// <summary>How long to wait lacking the GPU's answer to the frame's compare before the frame
    /// counts as changed.</summary>
    private readonly double _maxWait;
    private ID3D11ComputeShader? _shader;
    private Buffer? _result;
    private Buffer? _staging;
    private Buffer? _constants;
    private ID3D11DeviceContext? _deferred;
    private ID3D11UnorderedAccessView? _resultView;
    private ID3D11Texture2D? _kept;
    private ID3D11ShaderResourceView? _keptView;
    private RectI _keptCrop;
    private (uint Width, uint Height) _frameSize;
    private bool _seen;
    private long _waitTicks;

    /// <summary>The parts of the kept picture that changed on this frame and have to be copied at
    /// Written, and where they are.</summary>
    private IReadOnlyList<RectI> _pending = [];
    private RectI _pendingCrop;

    /// <summary>Frames with rectangles reported as changed that the compare found the same as the
    /// picture kept, so they weren't written.</summary>
    public int Unchanged { get; private set; }

    private static ID3D11ComputeShader? MakeShader()
    {
        try
        {
            var source = System.Text.Encoding.ASCII.GetBytes(Source);
            // D3DCompile takes C strings, so the entry and target names end with a NUL byte.
            ReadOnlySpan<byte> entry = "main\0"u8, target = "cs_5_0\0"u8;
            int result;
            nint code, errors;
            unsafe
            {
                fixed (byte* pSource = source)
                fixed (byte* pEntry = &entry.GetPinnableReference())
                fixed (byte* pTarget = &target.GetPinnableReference())
                    result = D3DCompile(pSource, (nuint)source.Length, null, 0, 0, pEntry, pTarget,
                        1u << 15 /* D3DCOMPILE_OPTIMIZATION_LEVEL3 */, 0, out code, out errors);
            }
            using var compileErrors = errors != 0 ? new Blob(errors) : null;
            if (result < 0 || code == 0)
            {
                Log.Warn("recorder", $"frames aren't compared: the shader didn't compile (0x{result:X8}: {compileErrors?.AsString()})");
                return null;
            }
            using var compiled = new Blob(code);
            return GraphicsDevice.Shared.Device.CreateComputeShader(compiled.AsBytes());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or COMException or SharpGenException)
        {
            // Without the shader compiler recording still works, every frame counts as changed.
            Log.Warn("recorder", $"frames aren't compared: {ex.Message}");
            return null;
        }
    }
}
