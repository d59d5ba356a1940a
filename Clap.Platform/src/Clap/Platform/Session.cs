using global::Windows.Win32;
using global::Windows.Win32.System.StationsAndDesktops;
using global::Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Clap.Platform;

/// <summary>
/// Helpers for the interactive user session: idle time since the last input and
/// whether the input desktop is the normal one or the lock screen.
/// </summary>
public static class Session
{
    /// <summary>Idle time since the last input event in the current session (GetLastInputInfo).</summary>
    public static unsafe TimeSpan IdleTime()
    {
        var li = new LASTINPUTINFO { cbSize = (uint)sizeof(LASTINPUTINFO) };
        // Tick-count arithmetic is wraparound-safe by unsigned subtraction in .NET below.
        if (!PInvoke.GetLastInputInfo(ref li)) return TimeSpan.Zero;
        // Subtracting in unsigned 32-bit arithmetic keeps the idle time correct across the tick
        // counter's wrap about every 49.7 days: 5 - 4294967291 wraps to 10 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - (int)li.dwTime)));
    }

    /// <summary>
    /// The name of the desktop currently receiving input (OpenInputDesktop +
    /// GetUserObjectInformation(UOI_NAME)): "Default" while the user is active, "Winlogon"
    /// once the screen locks. Null when no input desktop is reachable.
    /// </summary>
    public static unsafe string? InputDesktopName()
    {
        // Opening the input desktop fails while the secure desktop owns input, which is reported
        // as null and read as locked.
        var desk = PInvoke.OpenInputDesktop(0, false, DESKTOP_ACCESS_FLAGS.DESKTOP_READOBJECTS);
        if (desk.IsNull) return null;
        try
        {
            char* buf = stackalloc char[256];
            uint needed;
            bool ok = PInvoke.GetUserObjectInformation((global::Windows.Win32.Foundation.HANDLE)desk.Value,
                USER_OBJECT_INFORMATION_INDEX.UOI_NAME, buf, 256 * 2, &needed);
            // The returned name is null-terminated, which new string(char*) relies on.
            return ok ? new string(buf) : null;
        }
        finally { PInvoke.CloseDesktop(desk); }
    }

    /// <summary>True unless the input desktop is "Default" (lock screen shown, or no input desktop reachable).</summary>
    public static bool IsLocked => InputDesktopName() != "Default";
}
