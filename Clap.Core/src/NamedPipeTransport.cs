/*
 * Lists, listens on and dials named pipes, and wraps each open pipe in a connection that reads and
 * writes UTF-8 lines. Connect dials only names found in the live listing, reporting a missing name
 * or a timeout as Refused and I/O or access errors as Failed. Listen runs a background thread that
 * keeps one server instance waiting and creates the next one before handing a connected instance
 * to the callback. Disposing the listener cancels the wait and ends that thread. Subclasses may
 * override server creation and peer process lookup, which otherwise yields null.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;

namespace Clap.Core;

/// Named pipes. On Linux and macOS each one is a `CoreFxPipe_*` socket file
/// in the temp directory, which is what makes the live names enumerable.
public class NamedPipeTransport : IPipeTransport
{
    /// <summary>
    /// On Windows the names come from the \\.\pipe\ listing with that prefix cut off; elsewhere
    /// they are temp files named CoreFxPipe_ with that prefix cut off. A listing error gives an
    /// empty list, so Connect then refuses every name.
    /// </summary>
    public virtual IReadOnlyList<string> ExistingPipes()
    {
        try
        {
            return OperatingSystem.IsWindows()
                ? Directory.GetFiles(@"\\.\pipe\").Select(p => p[@"\\.\pipe\".Length..]).ToList()
                : Directory.GetFiles(Path.GetTempPath(), "CoreFxPipe_*")
                    .Select(p => Path.GetFileName(p)["CoreFxPipe_".Length..])
                    .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return [];
        }
    }

    /// <summary>
    /// MaxAllowedServerInstances lets the listener open a new instance while earlier ones are still
    /// connected; CurrentUserOnly limits the pipe to the current user.
    /// </summary>
    protected virtual NamedPipeServerStream CreateServer(string name) => new(
        name,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    protected virtual int? ClientProcessId(NamedPipeServerStream server) => null;
    protected virtual int? ServerProcessId(NamedPipeClientStream client) => null;

    public IDisposable Listen(string name, Action<IPipeConnection> accepted)
    {
        var listener = new Listener(this, name, accepted);
        listener.Start();
        return listener;
    }

    public virtual PipeDial Connect(string name, TimeSpan timeout)
    {
        // A name missing from the listing is refused at once instead of waiting out the timeout;
        // the match ignores case.
        if (!ExistingPipes().Contains(name, StringComparer.OrdinalIgnoreCase)) return PipeDial.Refused;

        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            // The timeout is clamped to 1 through int.MaxValue milliseconds, so TimeSpan.Zero or a
            // negative value still tries for 1 ms.
            client.Connect(checked((int)Math.Clamp(timeout.TotalMilliseconds, 1, int.MaxValue)));
            return PipeDial.Connected(new StreamConnection(client, ServerProcessId(client)));
        }
        catch (TimeoutException)
        {
            client.Dispose();
            return PipeDial.Refused;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            client.Dispose();
            return PipeDial.Failed;
        }
    }

    private sealed class Listener(NamedPipeTransport transport, string name, Action<IPipeConnection> accepted) : IDisposable
    {
        private readonly CancellationTokenSource _stop = new();
        private NamedPipeServerStream? _waiting;
        private Thread? _thread;

        public void Start()
        {
            // The first instance is created before the thread starts, so a creation error throws
            // out of Listen to the caller.
            _waiting = transport.CreateServer(name);
            _thread = new Thread(Run) { IsBackground = true, Name = $"pipe {name}" };
            _thread.Start();
        }

        private void Run()
        {
            while (!_stop.IsCancellationRequested)
            {
                var server = _waiting;
                if (server is null) return;
                try
                {
                    // Blocks this thread until a client connects or Dispose cancels the token.
                    server.WaitForConnectionAsync(_stop.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) { server.Dispose(); break; }
                catch (ObjectDisposedException) { break; }
                // Client vanished mid-handshake. This instance is spent either
                // way; take the next one, so the name never empties under us.
                catch (IOException) { server.Dispose(); if (!TryNext()) break; continue; }

                // The next instance exists before the callback runs, so new clients can find the
                // name meanwhile; if it cannot be made, the accepted instance is dropped and the
                // loop ends.
                if (!TryNext()) { server.Dispose(); return; }
                var connection = new StreamConnection(server, transport.ClientProcessId(server));
                // The handler runs on the listener thread, so no further client is accepted until
                // it returns.
                try { accepted(connection); }
                // A buggy handler must not take down the loop.
                catch (Exception) { connection.Dispose(); }
            }
        }

        private bool TryNext()
        {
            try { _waiting = transport.CreateServer(name); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _waiting = null; return false; }
        }

        public void Dispose()
        {
            // Cancelling first makes Run stop after the current wait; disposing the waiting
            // instance also unblocks it. Join gives the thread at most two seconds.
            _stop.Cancel();
            try { _waiting?.Dispose(); } catch (IOException) { }
            _thread?.Join(TimeSpan.FromSeconds(2));
        }
    }

    /// One open instance.
    private sealed class StreamConnection(PipeStream stream, int? peer) : IPipeConnection
    {
        private readonly byte[] _buffer = new byte[4096];
        private int _start;
        private int _end;

        public int? PeerProcessId { get; } = peer;

        public string? ReadLine(int max = 4096, TimeSpan? timeout = null)
        {
            // A null, zero or negative timeout means no deadline.
            using var deadline = timeout is { } t && t > TimeSpan.Zero ? new CancellationTokenSource(t) : null;
            var token = deadline?.Token ?? CancellationToken.None;
            var line = new List<byte>();
            // Stops at a newline, which is consumed but not returned, or at max bytes. Bytes after
            // the newline stay buffered: with "ab\ncd" read, this call returns "ab" and the next
            // starts at "cd".
            while (line.Count < max)
            {
                if (_start == _end)
                {
                    int n;
                    try
                    {
                        n = stream.ReadAsync(_buffer, token).AsTask().GetAwaiter().GetResult();
                    }
                    // Timeout, EOF and broken just are null, but the split
                    // happens in the caller: one deadline serves the whole line.
                    catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { return null; }
                    // A zero-byte read means the peer closed; any partial line is discarded.
                    if (n <= 0) return null;
                    _start = 0; _end = n;
                }

                var b = _buffer[_start++];
                if (b == (byte)'\n') break;
                line.Add(b);
            }
            return System.Text.Encoding.UTF8.GetString(line.ToArray());
        }

        public bool Write(string text, TimeSpan? timeout = null)
        {
            using var deadline = timeout is { } t && t > TimeSpan.Zero ? new CancellationTokenSource(t) : null;
            try
            {
                stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text), deadline?.Token ?? CancellationToken.None)
                    .AsTask().GetAwaiter().GetResult();
                // Flushes after each write so the text is not held in the stream.
                stream.Flush();
                return true;
            }
            // A timed-out write, a broken or closed pipe, and a second writer
            // on a pipe that is still busy all report false.
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or InvalidOperationException) { return false; }
        }

        public void Dispose() { try { stream.Dispose(); } catch (IOException) { } }
    }
}
