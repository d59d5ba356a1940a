using System.Runtime.InteropServices;

namespace Clap.Platform;

/// <summary>
/// Operating system version and computer name.
/// </summary>
public static class SystemInfo
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OSVERSIONINFOEXW
    {
        public int dwOSVersionInfoSize; public int dwMajorVersion, dwMinorVersion, dwBuildNumber,
            dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
        public ushort wServicePackMajor, wServicePackMinor, wSuiteMask;
        /// <summary>
        /// wProductType and wReserved are bytes to match the native layout; wider fields would
        /// shift the struct size passed in dwOSVersionInfoSize.
        /// </summary>
        public byte wProductType, wReserved;
    }
    // RtlGetVersion bypasses the manifest compatibility shim that GetVersionEx imposes, so the
    // real Windows number (10.0.22631 etc.) is reported.
    [DllImport("ntdll.dll")] private static extern int RtlGetVersion(ref OSVERSIONINFOEXW info);

    /// <summary>e.g. "10.0.22631".</summary>
    public static string OsVersion()
    {
        var info = new OSVERSIONINFOEXW
        {
            dwOSVersionInfoSize = Marshal.SizeOf<OSVERSIONINFOEXW>(), szCSDVersion = "",
        };
        // RtlGetVersion returns an NTSTATUS, where 0 means success; otherwise the managed version
        // is used.
        return RtlGetVersion(ref info) == 0
            ? $"{info.dwMajorVersion}.{info.dwMinorVersion}.{info.dwBuildNumber}"
            : Environment.OSVersion.Version.ToString();
    }

    public static string ComputerName() => Environment.MachineName;
}
