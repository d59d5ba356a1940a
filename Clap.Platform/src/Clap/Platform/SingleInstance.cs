using System.IO.Pipes;
using System.Text;
using global::Windows.Win32;

namespace Clap.Platform;

/// <summary>
/// Single-instance gate: a session-local named mutex decides which launch is first, and
/// later launches forward their arguments (e.g. clap://… URLs) to it over a named pipe.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    // Overridable through the environment, so a test run neither skips itself nor
    // hijacks a running instance.
    public static string PipePrefix =>
        Environment.GetEnvironmentVariable("CLAP_PIPE_PREFIX") is { Length: > 0 } p ? p : "clap";
    /// <summary>
    /// The session ID in the name keeps instances in different logon sessions from reaching each
    /// other's pipe.
    /// </summary>
    public static string OpenPipeName => $"{PipePrefix}-open-{System.Diagnostics.Process.GetCurrentProcess().SessionId}";
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    public bool IsFirst { get; }

    public event Action<string[]>? ArgumentsReceived;

    public SingleInstance(string id = "net.quavitix.clap")
    {
        _pipeName = OpenPipeName;
        // initiallyOwned true means the first instance holds the mutex until Dispose; the Local\
        // prefix scopes it to the session.
        _mutex = new Mutex(true, $@"Local\{PipePrefix}-{id}", out var createdNew);
        IsFirst = createdNew;
        // Only the first instance serves the pipe.
        if (IsFirst) _ = ListenAsync();
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A fresh server instance is made for each client, one connection per loop pass;
                // CurrentUserOnly refuses clients running as other users.
                var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await using (server)
                {
                    await server.WaitForConnectionAsync(_stop.Token);
                    // Our process id, so the sender can let us take the foreground (AllowSetForegroundWindow).
                    var ours = System.Text.Encoding.UTF8.GetBytes(Environment.ProcessId + "\n");
                    // The handshake order is fixed: the server writes its PID line first, then
                    // reads one JSON line of arguments; Forward must follow the same order.
                    await server.WriteAsync(ours, _stop.Token);
                    await server.FlushAsync(_stop.Token);

                    // AOT-safe: the payload type is known at compile time, so the serializer
                    // context replaces the reflection-based string[] converter.
                    using var reader = new StreamReader(server, Encoding.UTF8, true, 4096, leaveOpen: true);
                    // A client that disconnects without sending anything gives null and is
                    // skipped.
                    var line = await reader.ReadLineAsync(_stop.Token); if (line is null) continue;
                    // A JSON null payload becomes an empty array, so handlers never receive null.
                    var argv = (System.Text.Json.JsonSerializer.Deserialize(line, ArgumentsJson.Default.StringArray))
                        ?? [];
                    Log.Info("instance", $"arguments from a later launch: {argv.Length}");
                    ArgumentsReceived?.Invoke(argv);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { Log.Warn("instance", $"pipe: {e.Message}"); await Task.Delay(200); }
        }
    }

    /// <summary>Second launch: forward argv to the running instance, then say so.</summary>
    public static bool Forward(string[] args, int timeoutMs = 3000)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", OpenPipeName, PipeDirection.InOut,
                PipeOptions.CurrentUserOnly);
            client.Connect(timeoutMs);
            using var reader = new StreamReader(client, Encoding.UTF8, true, 64, leaveOpen: true);
            // Only the server process can grant itself the foreground, so the client grants it to
            // the reported PID before sending.
            if (int.TryParse(reader.ReadLine(), out var pid)) PInvoke.AllowSetForegroundWindow((uint)pid);
            var msg = System.Text.Encoding.UTF8.GetBytes(
                System.Text.Json.JsonSerializer.Serialize(args, ArgumentsJson.Default.StringArray) + "\n");
            client.Write(msg);
            client.Flush();
            // Waiting for drain keeps the client from closing the pipe before the server has read
            // the message.
            client.WaitForPipeDrain();
            return true;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;   // the owning instance died between our mutex probe and now - caller proceeds as first
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex,
        // for example when Dispose runs on another thread.
        if (IsFirst) { try { _mutex.ReleaseMutex(); } catch (ApplicationException) { } }
        _mutex.Dispose();
    }
}

[System.Text.Json.Serialization.JsonSerializable(typeof(string[]))]
internal sealed partial class ArgumentsJson : System.Text.Json.Serialization.JsonSerializerContext;
