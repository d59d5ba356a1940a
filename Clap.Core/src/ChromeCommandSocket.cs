namespace Clap.Core;

/// Local pipes through which line commands are exchanged with browser host processes, one pipe
/// per host, named `{prefix}chrome-{browser}-{host}`.
public static class ChromeCommandSocket
{
    /// The prefix used unless the environment configures another.
    public const string DefaultPrefix = "clap-";
    public const string FallbackPrefix = "clap-tmp-";
    /// The longest pipe path a configured prefix may produce.
    public const int MaxPipePath = 256;
    public const string PipeRoot = @"\\.\pipe\";

    /// The pipe one browser host listens on.
    public static string PipeName(string prefix, int browser, int host) => $"{prefix}chrome-{browser}-{host}";

    /// The prefix from `CLAP_PIPE_PREFIX`, or the default; a prefix that would make an over-long
    /// path or holds a backslash falls back to FallbackPrefix.
    public static string Prefix(IReadOnlyDictionary<string, string>? environment = null)
    {
        var value = environment is null ? Environment.GetEnvironmentVariable("CLAP_PIPE_PREFIX")
            : environment.GetValueOrDefault("CLAP_PIPE_PREFIX");
        var candidate = string.IsNullOrEmpty(value) ? DefaultPrefix : value;
        // The check uses the widest ids, so any real browser and host id stays within MaxPipePath.
        if ((PipeRoot + PipeName(candidate, int.MaxValue, int.MaxValue)).Length > MaxPipePath
            || candidate.Contains('\\')) return FallbackPrefix;
        return candidate;
    }

    /// The pipes of one browser, in ordinal order.
    public static List<string> Pipes(IEnumerable<string> existing, string prefix, int browser)
    {
        var start = $"{prefix}chrome-{browser}-";
        // Only names whose rest after the browser parses as an integer qualify, so a browser id
        // that is only a prefix of another is not matched.
        return [.. existing.Where(n => n.StartsWith(start, StringComparison.Ordinal)
            && int.TryParse(n.AsSpan(start.Length), out _)).Order(StringComparer.Ordinal)];
    }
    public static List<string> Pipes(IPipeTransport transport, string prefix, int browser) =>
        Pipes(transport.ExistingPipes(), prefix, browser);

    /// Host PIDs publishing a pipe whose host is still running, in ascending order.
    public static List<int> LiveHosts(IEnumerable<string> existing, string prefix,
        Func<int, bool>? isAlive = null)
    {
        Func<int, bool> alive = isAlive ?? ProcessIsRunning;
        var start = prefix + "chrome-";
        return [.. existing.Select(name =>
        {
            if (!name.StartsWith(start, StringComparison.Ordinal)) return (int?)null;
            var parts = name[start.Length..].Split('-');
            // Exactly two parts: browser and host. A PID of 0 or below is never reported.
            return parts.Length == 2 && int.TryParse(parts[1], out var p) && p > 0 && alive(p) ? p : null;
        }).OfType<int>().Order()];
    }
    public static List<int> LiveHosts(IPipeTransport transport, string prefix, Func<int, bool>? isAlive = null) =>
        LiveHosts(transport.ExistingPipes(), prefix, isAlive);

    /// Whether the host process named in a pipe's name is running.
    public static bool HostIsAlive(string pipe, string prefix, Func<int, bool>? isAlive = null)
    {
        if (!pipe.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var parts = pipe[prefix.Length..].Split('-');
        if (parts.Length != 3 || parts[0] != "chrome" || !int.TryParse(parts[2], out var pid) || pid <= 0) return false;
        return (isAlive ?? ProcessIsRunning)(pid);
    }

    public static bool ProcessIsRunning(int pid)
    {
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException) { return false; } // no such process
        catch (InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return true; } // exists but unreadable
    }

    /// Listens on a pipe: each connection sends one command line, and the handler replies with
    /// lines until it marks one as the last.
    public static IDisposable? Listen(IPipeTransport transport, string pipe, Action<string, Action<string, bool>> handler) =>
        LocalPipe.Serve(transport, pipe, "clap-command-pipe", PeerCheck.Verify, c =>
        {
            var line = c.ReadLine(4096, TimeSpan.FromSeconds(5));
            // A peer that sends nothing within 5 s, or an over-long line, is closed, which frees
            // its slot.
            if (line is null) { c.Close(); return; } // nothing read: drop the connection
            handler(line, (text, last) => { c.Send(text + "\n"); if (last) c.Close(); });
        });

    /// Sends one command line and reads one reply line; null when the pipe can't be reached.
    public static string? Send(IPipeTransport transport, string command, string pipe, double timeout = 3)
    {
        using var c = Connect(transport, pipe, TimeSpan.FromSeconds(timeout));
        if (c is null) return null;
        // The same timeout applies separately to connecting, writing and reading, so one call can
        // take up to three times the timeout.
        var deadline = TimeSpan.FromSeconds(timeout);
        c.Write(command + "\n", deadline);
        return c.ReadLine(4096, deadline);
    }

    private static IPipeConnection? Connect(IPipeTransport transport, string pipe, TimeSpan timeout)
    {
        var dialed = transport.Connect(pipe, timeout);
        var pc = dialed.Connection;
        if (pc is null) return null;
        var verify = PeerCheck.Verify;
        // A peer that fails verification is disposed and treated the same as an unreachable pipe.
        if (verify is not null && !verify(pc)) { pc.Dispose(); return null; }
        return pc;
    }
}
