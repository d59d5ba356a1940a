using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Console;
using Windows.Win32.System.Threading;

namespace Clap.Platform.Chrome;

/// <summary>
/// Facts about processes: image paths, parents, the job this one is in,
/// its console and standard handles.
/// </summary>
public static class ProcessFacts
{
    public static string? ImagePath(int pid)
    {
        // Pids 0 and below are never real user processes, and the cast to uint would turn a
        // negative into a large pid.
        if (pid <= 0) return null;

        using var process = new SafeProcessHandle(PInvoke.OpenProcess(PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid), true);
        if (process.IsInvalid) return null;

        // Stack space, and the long path form.
        unsafe
        {
            // 32768 characters covers the longest extended-length path Windows allows.
            char* buffer = stackalloc char[32768];
            uint length = 32768;
            // On success length is overwritten with the number of characters written, without the
            // terminator.
            return PInvoke.QueryFullProcessImageName(process, 0, new Span<char>(buffer, 32768), ref length)
                ? new string(buffer, 0, (int)length)
                : null;
        }
    }

    /// <summary>
    /// One process by pid, from a Toolhelp snapshot: its parent's pid and its
    /// exe name, or <c>null</c> if there is none.
    /// </summary>
    public static unsafe (int Parent, string Name)? Entry(int pid)
    {
        using var snapshot = ChromeNative.CreateToolhelp32Snapshot(ChromeNative.Th32CsSnapProcess, 0);
        if (snapshot.IsInvalid) return null;

        // dwSize has to be set before Process32FirstW, which rejects the struct otherwise.
        var entry = new ChromeNative.PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<ChromeNative.PROCESSENTRY32W>() };
        if (!ChromeNative.Process32FirstW(snapshot, ref entry)) return null;

        do
        {
            // The snapshot is one point in time, so a pid may have been reused by a later process.
            if ((int)entry.th32ProcessID == pid)
                return ((int)entry.th32ParentProcessID, new string(entry.szExeFile));
        }
        while (ChromeNative.Process32NextW(snapshot, ref entry));

        return null;
    }

    /// <summary>
    /// The browser a process is serving: its parent, or its grandparent when
    /// the parent is cmd.exe.
    /// </summary>
    public static int BrowserOf(int pid)
    {
        // 0 means the process wasn't found in the snapshot.
        if (Entry(pid) is not (var parent, _)) return 0;
        // When a browser starts the host through cmd.exe, the parent is the shell and the
        // grandparent is the browser; grand > 0 keeps a missing parent from being returned.
        if (Entry(parent) is (var grand, var name)
            && string.Equals(name, "cmd.exe", StringComparison.OrdinalIgnoreCase) && grand > 0)
            return grand;

        return parent;
    }

    /// <summary>
    /// Whether this process is in a job, and that job's limit flags.
    /// </summary>
    public static unsafe (bool Assigned, uint LimitFlags) Job()
    {
        if (!ChromeNative.IsProcessInJob(ChromeNative.GetCurrentProcess(), 0, out bool assigned) || !assigned)
            return (false, 0);

        ChromeNative.JOBOBJECT_EXTENDED_LIMIT_INFORMATION limits = default;
        // A null job handle asks about the job this process is in.
        if (!ChromeNative.QueryInformationJobObject(
                0, ChromeNative.JobObjectExtendedLimitInformation,
                &limits, (uint)sizeof(ChromeNative.JOBOBJECT_EXTENDED_LIMIT_INFORMATION), out _))
            return (true, 0);

        return (true, limits.BasicLimitInformation.LimitFlags);
    }

    public static string DescribeJob()
    {
        var (assigned, flags) = Job();
        if (!assigned) return "none";

        var names = new List<string>();
        if ((flags & ChromeNative.JobObjectLimitKillOnJobClose) != 0) names.Add("kill-on-close");
        if ((flags & ChromeNative.JobObjectLimitBreakawayOk) != 0) names.Add("breakaway-ok");
        if ((flags & ChromeNative.JobObjectLimitSilentBreakawayOk) != 0) names.Add("silent-breakaway");
        // When none of the three known flags is set, the raw flags are shown in hex, e.g. 0x0.
        return names.Count > 0 ? string.Join(",", names) : $"0x{flags:X}";
    }

    /// <summary>
    /// Starts a program with no console and outside this process's job, so it outlives the browser
    /// that started us. The pid, or <c>null</c> when the job doesn't let a child leave it; any other
    /// failure throws a Win32Exception. The working folder defaults to the program's own.
    /// </summary>
    public static unsafe int? StartDetached(string exe, IReadOnlyList<string> args, string? workingDirectory)
    {
        uint flags = ChromeNative.DetachedProcess | ChromeNative.CreateNewProcessGroup | ChromeNative.CreateUnicodeEnvironment;
        var (assigned, limits) = Job();
        // A silent-breakaway job lets every child out by itself; an ordinary one only when asked,
        // and only if it allows breakaway at all.
        if (assigned && (limits & ChromeNative.JobObjectLimitSilentBreakawayOk) == 0)
        {
            if ((limits & ChromeNative.JobObjectLimitBreakawayOk) == 0) return null;
            flags |= ChromeNative.CreateBreakawayFromJob;
        }

        string commandLine = string.Join(" ", args.Prepend(exe).Select(Quote));
        string folder = workingDirectory ?? Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory;
        var startup = new ChromeNative.STARTUPINFOW { cb = sizeof(ChromeNative.STARTUPINFOW) };
        ChromeNative.PROCESS_INFORMATION info;
        char[] line = (commandLine + "\0").ToCharArray();
        fixed (char* application = exe)
        fixed (char* command = line)
        fixed (char* directory = folder)
        {
            if (!ChromeNative.CreateProcess(application, command, 0, 0, false, flags, 0, directory, &startup, &info))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        PInvoke.CloseHandle((HANDLE)info.hThread);
        PInvoke.CloseHandle((HANDLE)info.hProcess);
        return (int)info.dwProcessId;
    }

    /// <summary>
    /// An argv element, quoted so that CommandLineToArgvW splits it back out
    /// unchanged.
    /// </summary>
    /// <remarks>
    /// Left as it is only when it's non-empty and has no whitespace or quotes.
    /// </remarks>
    public static string Quote(string arg)
    {
        // An empty argument still gets quotes, or it would vanish when the line is split.
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return arg;

        var sb = new System.Text.StringBuilder("\"");
        for (int i = 0; i < arg.Length; i++)
        {
            int slashes = 0;
            while (i < arg.Length && arg[i] == '\\') { slashes++; i++; }

            if (i == arg.Length)
            {
                // A run of backslashes at the end sits in front of the closing
                // quote, and has to be doubled or it takes the quote with it.
                sb.Append('\\', slashes * 2);
                break;
            }

            if (arg[i] == '"')
                sb.Append('\\', slashes * 2 + 1).Append('"');
            else
                sb.Append('\\', slashes).Append(arg[i]);
        }
        return sb.Append('"').ToString();
    }

    // Whether the window's process runs from an exe of that name.
    public static bool WindowBelongsTo(IntPtr hwnd, string exeName, out int pid)
    {
        // A window that doesn't exist gives pid 0, which ImagePath turns into null and so false.
        PInvoke.GetWindowThreadProcessId((HWND)hwnd, out uint id);
        pid = (int)id;
        string? image = ImagePath(pid);
        return image is not null
            && string.Equals(Path.GetFileName(image), exeName, StringComparison.OrdinalIgnoreCase);
    }

    /// The standard input or output handle.
    public static IntPtr StandardHandle(bool input) =>
        PInvoke.GetStdHandle(input ? STD_HANDLE.STD_INPUT_HANDLE : STD_HANDLE.STD_OUTPUT_HANDLE);

    /// The process's own console window: none, hidden or visible.
    public static string DescribeConsole()
    {
        IntPtr own = PInvoke.GetConsoleWindow();
        // A process with no console, like one started detached, has no window at all.
        if (own == IntPtr.Zero) return "none";
        return PInvoke.IsWindowVisible((HWND)own) ? "visible" : "hidden";
    }
}
