using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Clap.Media.Recording;

/// <summary>A Windows high-resolution waitable timer: waits of a fraction of a millisecond
/// without the 15.6 ms granularity of the default timer.</summary>
public sealed class HighResolutionTimer : IDisposable
{
    const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x2;
    const uint TIMER_ALL_ACCESS = 0x1F0003;

    [DllImport("kernel32.dll", EntryPoint = "CreateWaitableTimerExW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern SafeWaitHandle CreateWaitableTimerEx(nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool SetWaitableTimer(SafeWaitHandle timer, in long dueTime, int period, nint completion, nint argument, [MarshalAs(UnmanagedType.Bool)] bool resume);

    readonly TimerHandle _handle;

    HighResolutionTimer(SafeWaitHandle handle) => _handle = new TimerHandle(handle);

    /// <summary>A timer, or null where Windows has no high-resolution timers (before
    /// Windows 10 1803) or none can be made.</summary>
    public static HighResolutionTimer? Create()
    {
        if (!OperatingSystem.IsWindows()) return null;
        SafeWaitHandle handle = CreateWaitableTimerEx(0, null, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }
        return new HighResolutionTimer(handle);
    }

    /// <summary>Waits <paramref name="seconds"/>, or until <paramref name="stop"/> is set.</summary>
    public void Wait(double seconds, WaitHandle? stop = null)
    {
        // A negative due time is relative, in 100 ns units.
        long due = -Math.Max(1, (long)(seconds * 1e7));
        if (!SetWaitableTimer(_handle.SafeWaitHandle, in due, 0, 0, 0, false))
        {
            // A timer that can't be armed still waits, at the default resolution.
            if (stop is null) Thread.Sleep(TimeSpan.FromSeconds(seconds));
            else stop.WaitOne(TimeSpan.FromSeconds(seconds));
            return;
        }
        if (stop is null) _handle.WaitOne();
        else WaitHandle.WaitAny([_handle, stop]);
    }

    public void Dispose() => _handle.Dispose();

    sealed class TimerHandle : WaitHandle
    {
        public TimerHandle(SafeWaitHandle handle) => SafeWaitHandle = handle;
    }
}
