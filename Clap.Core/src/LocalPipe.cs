using System.Threading;

namespace Clap.Core;

/// Serves one local pipe, one background thread per accepted connection, at most
/// MaxConnections at once; connections beyond that are dropped.
public static class LocalPipe
{
    /// The most connections served at once.
    public const int MaxConnections = 16;

    /// `verify` decides whether a peer may speak to us at all, and `handle` runs once per
    /// accepted, verified connection.
    public static IDisposable? Serve(IPipeTransport transport, string name, string threadName,
                                     Func<IPipeConnection, bool>? verify, Action<Connection> handle)
    {
        var slots = new SemaphoreSlim(MaxConnections, MaxConnections);
        return transport.Listen(name, c =>
        {
            // Verification comes before taking a slot, so rejected peers never use up capacity.
            if (verify is not null && !verify(c)) { c.Dispose(); return; }
            // Wait(0) never blocks the accept callback; once all 16 slots are taken, new
            // connections are dropped.
            if (!slots.Wait(0)) { c.Dispose(); return; }
            var conn = new Connection(c, () => slots.Release());
            new Thread(() => handle(conn)) { IsBackground = true, Name = threadName }.Start();
        });
    }

    /// One accepted connection; closing it frees its slot, and sends after the close are ignored.
    public sealed class Connection
    {
        private readonly IPipeConnection _c;
        private bool _closed;
        private readonly Action _onClose;
        private readonly System.Threading.Lock _lock = new();

        internal Connection(IPipeConnection c, Action onClose)
        {
            _c = c;
            _onClose = onClose;
        }

        /// The peer's process id, where the transport knows it.
        public int? PeerProcessId => _c.PeerProcessId;

        public string? ReadLine(int max = 4096, TimeSpan? timeout = null) => _c.ReadLine(max, timeout);

        /// Writes unless the connection is already closed.
        public void Send(string s) { lock (_lock) { if (_closed) return; _c.Write(s); } }

        public void Close()
        {
            lock (_lock)
            {
                // The guard makes Close idempotent, so the slot is released exactly once even if
                // the handler closes twice.
                if (_closed) return;
                _closed = true;
                _c.Dispose();
                _onClose();
            }
        }
    }
};
