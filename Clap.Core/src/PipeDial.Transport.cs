/*
 * Declares the outcomes of dialling a pipe and a line-based pipe connection with an optional peer
 * process id and optional timeouts. It also declares a transport that listens, connects and lists
 * existing pipes.
 */
namespace Clap.Core;

public enum PipeDialResult
{
    Connected,
    Refused,
    Failed,
}

public interface IPipeConnection : IDisposable
{
    int? PeerProcessId { get; }

    string? ReadLine(int max = 4096, TimeSpan? timeout = null);

    bool Write(string text, TimeSpan? timeout = null);
}

public interface IPipeTransport
{
    IDisposable Listen(string name, Action<IPipeConnection> accepted);

    PipeDial Connect(string name, TimeSpan timeout);

    IReadOnlyList<string> ExistingPipes();
}
