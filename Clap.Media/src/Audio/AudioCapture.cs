using System.Runtime.InteropServices;
using System.Threading;

using Clap.Media.Recording;
using Clap.Platform;
using Microsoft.Win32.SafeHandles;
using Windows.Media.Devices;

namespace Clap.Media.Audio;

/// <summary>
/// Captures a sound device for the length of a recording: 48 kHz stereo, in packets, with a
/// timestamp on each.
/// <para/>
/// The system output is captured through process loopback, which leaves out one process tree,
/// so the app's own sound isn't recorded. A microphone is captured directly.
/// </summary>
public sealed partial class AudioCapture : IDisposable
{
    /// <summary>
    /// The sample rate every stream is captured at: 48 kHz stereo, 32-bit float where the device
    /// takes it and 16-bit otherwise.
    /// </summary>
    public const int Rate = 48_000;
    /// <summary>The virtual device Windows exposes for process loopback capture.</summary>
    private const string ProcessLoopbackDevice = "VAD\\Process_Loopback";

    /// <summary>
    /// These must match the Guid attributes on the interfaces below.
    /// </summary>
    private static readonly Guid IidAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    private static readonly Guid IidCaptureClient = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

    private readonly string _device;
    /// <summary>
    /// Null for a microphone. A value selects process-loopback activation and the LOOPBACK stream
    /// flag.
    /// </summary>
    private readonly int? _excludedProcess;
    private Thread? _thread;
    private IAudioClient? _client;
    private IAudioCaptureClient? _capture;
    private nint _event;
    private bool _float;

    private readonly ManualResetEventSlim _stop = new();
    private readonly PacketClock _clock = new();

    private AudioCapture(string device, int? exclude, string name)
    {
        _device = device;
        _excludedProcess = exclude;
        Name = name;
    }

    /// <summary>
    /// Called on the capture thread for each packet: interleaved stereo samples, the packet's size
    /// in frames, and its time in 100 ns ticks.
    /// The buffer is the capture's own, <b>overwritten by the next packet</b> — anything kept
    /// must copy it out first.
    /// </summary>
    public Action<float[], int, long>? OnPacket { get; set; }

    /// <summary>Called once, on the capture thread, when capturing stopped early — a device that
    /// vanished does that with nothing said.</summary>
    public Action<string>? Lost { get; set; }

    /// <summary>"system" or "microphone": what a log line should say about itself.</summary>
    public string Name { get; }

    public string Device => _device;

    /// <summary>Frames delivered so far, and the packets that were silence by declaration.</summary>
    public long Frames { get; private set; }
    public int SilentPackets { get; private set; }

    /// <summary>Packets the device flagged as a data discontinuity.</summary>
    public int Discontinuities { get; private set; }

    /// <summary>The system output, leaving out the process tree of <paramref name="processId"/>.</summary>
    public static AudioCapture SystemExcluding(int processId) => new(ProcessLoopbackDevice, processId, name: "system");

    /// <summary>The microphone <paramref name="deviceId"/>, or the default one when it is empty.</summary>
    public static AudioCapture Microphone(string deviceId)
    {
        // An empty id means the default device; when there is no default, this throws.
        var device = string.IsNullOrEmpty(deviceId) ? DefaultMicrophone() : deviceId;
        if (device is null) throw new InvalidOperationException("No microphone found.");
        return new(device, null, name: "microphone");
    }

    /// <summary>The id of Windows' default capture device, or <c>null</c> when there is none.</summary>
    private static string? DefaultMicrophone()
    {
        // An empty id counts as no device.
        try { var id = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default); return string.IsNullOrEmpty(id) ? null : id; }
        // No microphone, or none that can be asked for.
        catch (InvalidOperationException) { return null; }
        catch (COMException) { return null; }
    }

    /// <summary>Throws when the sound device can't be opened — <c>Access denied</c> on a machine
    /// whose privacy settings refuse a microphone app, or no matching sound device at all. The
    /// caller decides what that costs.</summary>
    public void Start()
    {
        Exception? failure = null;
        var started = new ManualResetEventSlim();

        _thread = new Thread(() =>
        {
            try
            {
                Open();
                // Start is also called on the capture thread, after Open, so every COM call stays
                // in that thread's MTA.
                _client!.Start().Check("start");
            }
            catch (Exception e)
            {
                failure = e;
                started.Set();
                return;
            }
            started.Set();
            Loop();
        })
        { IsBackground = true, Name = $"audio-{Name}", Priority = ThreadPriority.Highest };

        // The COM interfaces are created and used on the capture thread, in the MTA.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();

        // A timeout only becomes the failure when the thread reported none. Open's own activation
        // wait is 8 s, so a hung activation normally surfaces as that TimeoutException first.
        if (!started.Wait(TimeSpan.FromSeconds(10)) && failure is null) failure = new TimeoutException($"The {Name} sound didn't start.");
        started.Dispose();
        if (failure is null) return;

        // Stop releases whatever Open created before it failed, and ends the thread if it is still
        // running.
        Stop();
        throw failure;
    }

    private unsafe void Open()
    {
        nint activationParams = 0;
        nint loopbackParams = 0;

        try
        {
            // AUDIOCLIENT_ACTIVATION_PARAMS, handed over as a PROPVARIANT blob.
            if (_excludedProcess is { } process)
            {
                activationParams = Marshal.AllocCoTaskMem(12);
                Marshal.WriteInt32(activationParams, 0, 1);                                 // LOOPBACK
                Marshal.WriteInt32(activationParams, 4, process);
                Marshal.WriteInt32(activationParams, 8, 1);                                 // EXCLUDE_TREE
                loopbackParams = Marshal.AllocCoTaskMem(24);
                // The reserved PROPVARIANT fields must read as zero.
                new Span<byte>((void*)loopbackParams, 24).Clear();
                Marshal.WriteInt16(loopbackParams, 0, (short)65);                          // VT_BLOB
                Marshal.WriteInt32(loopbackParams, 8, 12);
                // The offsets follow the 64-bit PROPVARIANT layout: vt at 0, the blob's byte count
                // at 8 and its pointer at 16. The 12-byte block holds the loopback type, the
                // process id and the exclude-tree mode.
                Marshal.WriteIntPtr(loopbackParams, 16, activationParams);
            }

            var handler = new ActivationHandler();
            var iid = IidAudioClient;
            // For a microphone loopbackParams stays 0, so the device is activated with no
            // parameters.
            Native.ActivateAudioInterfaceAsync(_device, in iid, loopbackParams, handler, out var operation).Check("activate");
            if (!handler.Done.Wait(TimeSpan.FromSeconds(8))) throw new TimeoutException($"The {Name} sound device didn't open.");
            operation.GetActivateResult(out var result, out var unknown).Check("activate result");
            result.Check("activate");
            Marshal.ReleaseComObject(operation);
            _client = (IAudioClient)unknown!;
        }
        finally
        {
            if (loopbackParams != 0) Marshal.FreeCoTaskMem(loopbackParams);
            if (activationParams != 0) Marshal.FreeCoTaskMem(activationParams);
        }

        // AUTOCONVERTPCM with SRC_DEFAULT_QUALITY lets shared mode take 48 kHz stereo whatever the
        // device's mix format is. EVENTCALLBACK requires the event handle to be set before Start,
        // which Open does.
        const uint AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = 0x80000000, AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000, AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000, AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
        var flags = AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY | AUDCLNT_STREAMFLAGS_EVENTCALLBACK | (_excludedProcess is null ? 0u : AUDCLNT_STREAMFLAGS_LOOPBACK);

        // 32-bit float first; a device that refuses it gets 16-bit PCM, converted to float as
        // it is captured.
        var hr = Initialize(flags, floating: true);
        _float = hr >= 0;
        if (!_float)
        {
            hr = Initialize(flags, floating: false);
            hr.Check("initialize");
        }

        // Auto-reset and unnamed, so each signal wakes one wait in Loop.
        _event = Native.CreateEvent(0, false, false, null);
        _client.SetEventHandle(_event).Check("event");
        var captureIid = IidCaptureClient;
        _client.GetService(in captureIid, out var service).Check("capture client");
        _capture = (IAudioCaptureClient)service!;
        Log.Info("audio", $"{Name}: capturing 48 kHz stereo {(_float ? "float" : "16-bit")}{(_excludedProcess is null ? $" from {_device}" : "")}");
    }

    private unsafe int Initialize(uint flags, bool floating)
    {
        // WAVEFORMATEX: PCM or IEEE float, both 48 kHz stereo.
        var format = stackalloc byte[18];
        // Float gives 384,000 bytes per second and 8-byte frames; 16-bit PCM gives 192,000 bytes
        // per second and 4-byte frames.
        var bits = floating ? 32 : 16;
        *(ushort*)format = (ushort)(floating ? 3 /*WAVE_FORMAT_IEEE_FLOAT*/ : 1 /*WAVE_FORMAT_PCM*/);
        *(short*)(format + 2) = 2;                            // channels
        *(int*)(format + 4) = Rate;                           // samples per second
        *(int*)(format + 8) = Rate * bits * 2 / 8;            // bytes per second
        *(ushort*)(format + 12) = (ushort)(2 * bits / 8);     // block align
        *(ushort*)(format + 14) = (ushort)bits;               // bits per sample
        *(short*)(format + 16) = 0;                           // extra size

        // In 100 ns units: 2,000,000 × 100 ns = 200 ms.
        const long bufferDuration = 2_000_000; // 200 ms

        // Periodicity is 0, as shared mode requires.
        return _client!.Initialize(0 /*shared*/, flags, bufferDuration, 0, (nint)format, 0);
    }

    private unsafe void Loop()
    {
        var scratch = new float[Rate * 2]; // a second of stereo; grown for a longer packet
        // Index 0 is the stop signal, so WaitAny returning 0 means stop. A 100 ms timeout falls
        // through and drains the buffer anyway.
        WaitHandle[] waits = [_stop.WaitHandle, new AutoEventHandle(_event)];
        try
        {
            while (!_stop.IsSet)
            {
                if (WaitHandle.WaitAny(waits, 100) == 0) break;
                // Send every packet out: WASAPI can hold more than one per event when this
                // thread stalls.
                while (true)
                {
                    var hr = _capture!.GetNextPacketSize(out var packet);
                    // Lost is raised here and the loop ends. The catch below doesn't run on this
                    // path, so Lost fires only once.
                    if (hr < 0) { Fail(hr); return; }
                    if (packet == 0) break;
                    hr = _capture.GetBuffer(out var data, out var frames, out var flags, out var position, out var when);
                    if (hr < 0) { Fail(hr); return; }
                    try
                    {
                        // continue still passes through the finally, so a zero-frame packet is
                        // released too. Every GetBuffer has to be matched by a ReleaseBuffer
                        // before the next GetBuffer.
                        if (frames == 0) continue;
                        // Grows to fit a larger packet and never shrinks.
                        if (scratch.Length < frames * 2) scratch = new float[(int)frames * 2];
                        var silent = (flags & 2 /*AUDCLNT_BUFFERFLAGS_SILENT*/) != 0;

                        if ((flags & 1 /*AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY*/) != 0) Discontinuities++;
                        // A silent packet's data must not be read, so zeros stand in for it.
                        if (silent) { SilentPackets++; Array.Clear(scratch, 0, (int)frames * 2); }
                        else if (_float) new ReadOnlySpan<float>((void*)data, (int)frames * 2).CopyTo(scratch);
                        else
                        {
                            var samples = new ReadOnlySpan<short>((void*)data, (int)frames * 2);
                            // Dividing by 32768 maps -32768 to -1.0 and 32767 to just under 1.0.
                            for (var i = 0; i < samples.Length; i++) scratch[i] = samples[i] / 32768f;
                        }
                        // The host clock is read after the copy. PacketClock treats that reading
                        // as the packet's arrival.
                        var at = _clock.Stamp(when, flags, frames, HostClock.Ticks);

                        Frames += frames;

                        // The handler runs before ReleaseBuffer, and scratch is reused for the
                        // next packet, which is why OnPacket must copy anything it keeps.
                        OnPacket?.Invoke(scratch, (int)frames, at);
                    }
                    finally { _capture.ReleaseBuffer(frames); }
                }
            }
        }
        catch (Exception e)
        {
            Log.Error("audio", $"{Name} capture failed", e);
            Lost?.Invoke(e.Message);
        }
        finally
        {
            ((AutoEventHandle)waits[1]).Dispose();
        }
    }

    private void Fail(int hr)
    {
        var reason = hr == Native.AUDCLNT_E_DEVICE_INVALIDATED ? "the device went away" : $"0x{hr:X8}";
        Log.Warn("audio", $"{Name} capture stopped: {reason}");
        Lost?.Invoke(reason);
    }

    public void Stop()
    {
        _stop.Set();
        var thread = _thread;
        // Stop can run on the capture thread itself, from a Lost or OnPacket handler. A thread
        // joining itself would never return, so the join is skipped there. Elsewhere the wait is
        // bounded at 2 s.
        if (thread is not null && !ReferenceEquals(Thread.CurrentThread, thread)) thread.Join(TimeSpan.FromSeconds(2));
        _thread = null;

        try
        {
            // The client is stopped only after the thread has ended or the join has timed out.
            _client?.Stop();
        }
        // The client may already be gone.
        catch (Exception e) when (e is COMException or InvalidComObjectException) { }

        if (_capture is not null)
        {
            // The capture service is released before the client it came from.
            Marshal.ReleaseComObject(_capture);
            _capture = null;
        }

        if (_client is not null)
        {
            Marshal.ReleaseComObject(_client);
            _client = null;
        }

        if (_event != 0)
        {
            // Only closed here, because the wait wrapper in Loop doesn't own the handle.
            Native.CloseHandle(_event);
            _event = 0;
        }
    }

    public void Dispose()
    {
        Stop();
        // Disposed only after Stop, which still sets it.
        _stop.Dispose();
    }

    /// <summary>
    /// ownsHandle is false, so disposing this wrapper leaves the event open for Stop to close.
    /// </summary>
    private sealed class AutoEventHandle : WaitHandle { public AutoEventHandle(nint handle) { SafeWaitHandle = new SafeWaitHandle(handle, ownsHandle: false); } }

    private static class Native
    {
        public const int AUDCLNT_E_DEVICE_INVALIDATED = unchecked((int)0x88890004);

        [DllImport("Mmdevapi.dll", ExactSpelling = true)]
        public static extern int ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath, in Guid riid, nint activationParams, IActivateAudioInterfaceCompletionHandler completionHandler, out IActivateAudioInterfaceAsyncOperation operation);

        [DllImport("kernel32.dll", EntryPoint = "CreateEventW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern nint CreateEvent(nint attributes, bool manualReset, bool initialState, string? name);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(nint handle);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig]
        int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object? activatedInterface);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig]
        int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig]
        int GetBuffer(out nint data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);

        [PreserveSig]
        int ReleaseBuffer(uint frames);

        [PreserveSig]
        int GetNextPacketSize(out uint frames);
    }

    // Declared in vtable order; this file calls only a few of them.

    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioClient
    {
        [PreserveSig]
        int Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, nint format, nint sessionGuid);

        [PreserveSig]
        int GetBufferSize(out uint frames);

        [PreserveSig]
        int GetStreamLatency(out long latency);

        [PreserveSig]
        int GetCurrentPadding(out uint padding);

        [PreserveSig]
        int IsFormatSupported(int shareMode, nint format, out nint closest);

        [PreserveSig]
        int GetMixFormat(out nint format);

        [PreserveSig]
        int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);

        [PreserveSig]
        int Start();

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int SetEventHandle(nint handle);

        [PreserveSig]
        int GetService(in Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? service);
    }

    [ComVisible(true)]
    private sealed class ActivationHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public ManualResetEventSlim Done { get; } = new();

        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            // Only signals completion. Open reads the result from the operation after its wait.
            Done.Set();
            return 0;
        }
    }
}

internal static class HResultExtensions
{
    /// <summary>Throws a <see cref="COMException"/> for a failed HRESULT; anything non-negative passes.</summary>
    public static void Check(this int hr, string what)
    {
        // Non-negative success codes such as S_FALSE pass too.
        if (hr < 0) throw new COMException($"Couldn’t record the sound ({what}: 0x{hr:X8}).", hr);
    }
}

/// <summary>
/// Stamps each packet with when it began, on the clock the video uses (<see cref="HostClock"/>).
/// <para/>
/// The device's own packet time is used while it agrees with that clock to within a second.
/// Once it doesn't, or reports a timestamp error, packets are timed by their length: each one
/// follows the end of the one before, unless that is more than half a second from its arrival
/// or the device declared a discontinuity, when it is placed at its arrival less its length.
/// </summary>
internal sealed class PacketClock
{
    private const long Second = 10_000_000;             // 100 ns ticks
    private const long Drift = Second / 2;              // how far a counted time may stray from arrival
    private long? _next;                                // what the next packet should start at
    private bool _counting;                             // packets are timed by their length

    public long Stamp(ulong qpc, uint flags, uint frames, long now)
    {
        // For example, 480 frames: 480 × 10,000,000 / 48,000 = 100,000 ticks, or 10 ms.
        long length = (long)(frames * (ulong)Second) / AudioCapture.Rate, at;
        // The device time is used only while it lies within 1 s of arrival less the packet's
        // length.
        bool counted = !_counting && (flags & 4 /*AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR*/) == 0 && qpc != 0 && Math.Abs((long)qpc - (now - length)) <= Second;
        if (counted)
        {
            at = (long)qpc;
        }
        else
        {
            // Warned once, on the switch, and only when the device time was usable but disagreed.
            if (!_counting && qpc != 0 && (flags & 4) == 0)
            {
                Log.Warn("audio", $"the device's packet times aren't the PC's clock ({(long)qpc / 1e7:0.000} s, now {now / 1e7:0.000} s): timing them by their length");
            }
            // Only a disagreement latches counting. A timestamp error or a zero device time times
            // just that packet by its length, and the next packet is checked against the device
            // again. Once latched, device time is never used again.
            _counting = _counting || (flags & 4) == 0 && qpc != 0;
            var next = _next;
            // The packet continues from the last one's end unless its arrival-based start is more
            // than 0.5 s away or it follows a discontinuity. In those cases it restarts from
            // arrival.
            bool near = next.HasValue && (flags & 1) == 0 && Math.Abs(next.Value - (now - length)) <= Drift;
            at = near ? next!.Value : now - length;
        }
        // Set on both paths, so a switch to counting continues from the device-timed packet's end.
        _next = at + length;
        return at;
    }
}
