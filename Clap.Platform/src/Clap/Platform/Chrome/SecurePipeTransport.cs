using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Clap.Core;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;

namespace Clap.Platform.Chrome;

/// <summary>
/// written as a second transport rather than changing the named one's client paths.
/// </summary>
/// <remarks>
/// Calls CreateNamedPipe itself, with a security descriptor built from
/// <see cref="Sddl"/> by ConvertStringSecurityDescriptorToSecurityDescriptor,
/// so that only the current user can open the pipe, and no remote client can.
/// </remarks>
public sealed class SecurePipeTransport : NamedPipeTransport
{
    public static SecurePipeTransport Shared { get; } = new();

    /// <summary>Names already created once: only the first pipe of a name claims to be its first instance.</summary>
    private readonly HashSet<string> _listened = new(StringComparer.OrdinalIgnoreCase);

    private readonly Lock _gate = new();

    /// <summary>Owner and sole full-access ACE: the current user.</summary>
    public static string Sddl
    {
        get
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // The SID is read on each access, so the descriptor always names the user running now.
            string sid = identity.User?.Value ?? throw new InvalidOperationException("no user SID");
            // O: is the owner and D: the DACL, in that order
            return $"O:{sid}D:P(A;;GA;;;{sid})";
        }
    }

    protected override unsafe NamedPipeServerStream CreateServer(string name)
    {
        bool first;
        // Only the first creation of a name in this process asks for first-instance; later
        // instances of the same name would fail with it.
        lock (_gate) first = _listened.Add(name);

        // the LocalAlloc whose bytes Win32 copies into the object's own pool:
        // nothing of ours is referenced afterwards, so the descriptor outlives the free
        if (!ChromeNative.ConvertStringSecurityDescriptorToSecurityDescriptor(Sddl, 1, out var sd, out _))
            throw new IOException("couldn't make the pipe's security descriptor",
                                  new Win32Exception(Marshal.GetLastWin32Error()));
        try
        {
            var attrs = new SECURITY_ATTRIBUTES { nLength = (uint)sizeof(SECURITY_ATTRIBUTES), lpSecurityDescriptor = (void*)sd };

            uint open = ChromeNative.PIPE_ACCESS_DUPLEX
                      | (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_FLAG_OVERLAPPED
                      | (first ? (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_FLAG_FIRST_PIPE_INSTANCE : 0);
            // Remote clients are refused by the pipe itself, whatever the descriptor says.
            uint mode = ChromeNative.PIPE_TYPE_BYTE | ChromeNative.PIPE_REJECT_REMOTE_CLIENTS;

            // the first instance of a name claims it, so no one else's pipe can already be listening under it
            SafePipeHandle handle = ChromeNative.CreateNamedPipe(
                "\\\\.\\pipe\\" + name, open, mode, 255, 4096, 4096, 0, ref attrs);

            if (handle.IsInvalid)
            {
                // The error is read before Dispose, which could change the last error.
                int err = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new IOException($"couldn't create pipe {name} ({err})", new Win32Exception(err));
            }

            return new NamedPipeServerStream(PipeDirection.InOut, isAsync: true, isConnected: false, handle);
        }
        finally { ChromeNative.LocalFree(sd); }
    }

    protected override int? ClientProcessId(NamedPipeServerStream server)
        => PInvoke.GetNamedPipeClientProcessId(server.SafePipeHandle, out var pid) && pid > 0
            ? (int)pid : null;

    protected override int? ServerProcessId(NamedPipeClientStream client)
        => ChromeNative.GetNamedPipeServerProcessId(client.SafePipeHandle, out var pid) && pid > 0
            ? (int)pid : null;
}

/// <summary>
/// The pipe-name prefix of the Chrome channels on this side: <c>CLAP_PIPE_PREFIX</c>, else the
/// default, as <see cref="ChromeCommandSocket.Prefix"/> decides it.
/// </summary>
public static class ChromePipes
{
    public static string Prefix(IReadOnlyDictionary<string, string>? environment = null) =>
        ChromeCommandSocket.Prefix(environment);
}
