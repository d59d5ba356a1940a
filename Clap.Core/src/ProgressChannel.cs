namespace Clap.Core;

/// <summary>
/// How progress travels from the private window to the menu.
///
/// The private window is its own process, so it tells the menu what it is doing one line of
/// JSON at a time down a named pipe. The line is the same receipt that goes into the collection,
/// serialised as a bare object.
/// </summary>
public static class ProgressChannel
{
    public static string PipeName(string prefix) => prefix + "app";

    public static string Line(ScrollProgress p) => SwiftJson.Write(p.UserInfo, SwiftJsonFormatting.None);

    public static ScrollProgress? Parse(string line)
    {
        try
        {
            // A line that parses but is not an object, or is not JSON at all, yields null. A bad
            // line is then skipped without ending the listener.
            return System.Text.Json.Nodes.JsonNode.Parse(line) is System.Text.Json.Nodes.JsonObject o
                ? ScrollProgress.FromUserInfo(o)
                : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Listens for progress lines for the lifetime of the returned handle.</summary>
    public static System.IDisposable Listen(IPipeTransport transport, string pipe, Action<ScrollProgress> received)
    {
        return LocalPipe.Serve(transport, pipe, "clap-progress", PeerCheck.Verify, c =>
        {
            try
            {
                while (true)
                {
                    var line = c.ReadLine();
                    // Null means the window closed its end. The loop ends and the connection is
                    // closed in the finally.
                    if (line == null) break;
                    if (Parse(line) is { } p) received(p);
                }
            }
            finally { c.Close(); }
        });
    }

    /// <summary>The private window's end of the wire.</summary>
    public sealed class Sender : IDisposable
    {
        private readonly IPipeTransport _transport;
        private readonly string _pipe;
        private IPipeConnection? _c;
        private readonly object _lock = new();

        public Sender(IPipeTransport transport, string pipe) { _transport = transport; _pipe = pipe; }

        /// <summary>Sends one record, connecting first if it has to. False when the menu is not there.</summary>
        public bool Send(ScrollProgress p)
        {
            // The line is built outside the lock, so serialising does not hold up another thread's
            // send.
            var line = Line(p);
            lock (_lock)
            {
                // One retry for a pipe that has gone quiet since the last send.
                for (var tries = 0; tries < 2; tries++)
                {
                    if (_c == null)
                    {
                        var c = _transport.Connect(_pipe, TimeSpan.FromSeconds(0.5)).Connection;
                        if (c == null) return false;
                        // A peer that fails the check is dropped before anything is written. The
                        // next Send tries a fresh connection.
                        if (PeerCheck.Verify is { } v && !v(c))
                        {
                            c.Dispose();
                            return false;
                        }
                        _c = c;
                    }
                    if (_c.Write(line + "\n", TimeSpan.FromSeconds(0.5))) return true;
                    // A failed write drops the connection, so the second pass reconnects. A second
                    // failure returns false.
                    _c.Dispose();
                    _c = null;
                }
                return false;
            }
        }

        public void Dispose()
        {
            lock (_lock) { _c?.Dispose(); _c = null; }
        }
    }
}
