/*
 * Runs a local command server for test drivers when CLAP_TEST_CONTROL is "1". Start registers the
 * built-in commands and launches a listener that accepts pipe connections in a loop. Each
 * connection is served on its own task, which reads one JSON request per line and writes one JSON
 * reply per line, in order. Every request is passed to the UI dispatcher, looked up in the shared
 * command table and answered with either ok and result, or ok false and an error.
 */
using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Clap.App;

/// <summary>
/// The test-control pipe: a line of JSON naming a command, one line back with
/// the outcome. Off unless CLAP_TEST_CONTROL=1, and unreachable from anywhere
/// but this user's own processes. The name is the pid, which is how a driver
/// learns where to connect from a launch it did not make.
/// </summary>
public static class TestControl
{
    /// <summary>Off unless the environment asks for it.</summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("CLAP_TEST_CONTROL") == "1";

    /// <summary>
    /// Maps command names to handlers and is guarded by locking the dictionary itself. Registering
    /// a name that already exists replaces its handler.
    /// </summary>
    static readonly Dictionary<string, Func<JsonObject, JsonNode?>> Commands = new();

    public static string PipeName(int pid) => "clap-test-" + pid;

    public static void Register(string name, Func<JsonObject, JsonNode?> handler)
    {
        lock (Commands) { Commands[name] = handler; }
    }

    public static void Start()
    {
        // When disabled, neither the built-in commands nor the listener are created, though
        // Register still accepts handlers.
        if (!Enabled) { return; }

        Register("ping", _ => "pong");
        // Returns the registered names in sorted order.
        Register("commands", _ => new JsonArray(Commands.Keys.Order().Select(k => (JsonNode)k).ToArray()));
        Register("app.build", _ => new JsonObject
        {
            ["debug"] = typeof(TestControl).Assembly.GetCustomAttribute<System.Diagnostics.DebuggableAttribute>()?.IsJITOptimizerDisabled == true,
            ["installed"] = Services.IsInstalled,
            ["exe"] = Environment.ProcessPath,
            ["version"] = $"{ClapInfo.ShortVersion} ({ClapInfo.Build})",
        });

        // The listener loops forever on the thread pool, so Start returns at once.
        _ = Task.Run(ListenAsync);
        Log.Info("test", @"test control on \\.\pipe\" + PipeName(Environment.ProcessId));
    }

    static async Task ListenAsync()
    {
        while (true)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // Creates a fresh server instance for each connection, limited to this user's
                // processes. MaxAllowedServerInstances lets several connections stay open at the
                // same time.
                server = new NamedPipeServerStream(PipeName(Environment.ProcessId),
                    PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync();
                // Not awaited, so the loop goes straight back to creating the next instance while
                // this client is served.
                _ = ServeAsync(server);
            }
            catch (Exception e)
            {
                // A failed instance is disposed, and the loop waits 200 ms before trying again,
                // which keeps a persistent failure from spinning.
                if (server is not null) { await server.DisposeAsync(); }
                Log.Warn("test", "control pipe: " + e.Message);
                await Task.Delay(200);
            }
        }
    }

    static async Task ServeAsync(NamedPipeServerStream server)
    {
        try
        {
            using var reader = new StreamReader(server, Encoding.UTF8, true, bufferSize: -1, leaveOpen: true);
            await using var writer = new StreamWriter(server, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true) { AutoFlush = true };
            // Requests on one connection are answered strictly in order. A null line means the
            // client closed its end, which ends serving and disposes the pipe.
            while (await reader.ReadLineAsync() is { } line)
            {
                await writer.WriteLineAsync(await RunAsync(line));
            }
        }
        catch (Exception e)
        {
            Log.Warn("test", "control pipe: " + e.Message);
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    /// <summary>Commands touch UI, and UI has one thread, so everything runs there.</summary>
    static Task<string> RunAsync(string line)
    {
        // Continuations run asynchronously, so the pipe task does not resume on the UI thread when
        // SetResult is called there.
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        AppController.Shared.UI.TryEnqueue(() =>
        {
            string? cmd = null;
            try
            {
                var request = JsonNode.Parse(line) as JsonObject ?? throw new JsonException("not an object");
                // A request must be a JSON object with a string "cmd". Anything else becomes an
                // error reply rather than dropping the connection.
                var command = request["cmd"]?.GetValue<string>() ?? throw new JsonException("no cmd");
                cmd = command;
                Func<JsonObject, JsonNode?>? handler;
                // Only the lookup holds the lock; the handler itself runs unlocked on the UI
                // thread.
                lock (Commands) { Commands.TryGetValue(command, out handler); }
                if (handler is null) { throw new KeyNotFoundException("unknown command " + command); }
                var result = handler(request);
                done.SetResult(new JsonObject { ["ok"] = true, ["result"] = result }.ToJsonString());
            }
            catch (Exception e)
            {
                Log.Warn("test", $"{cmd}: {e}");
                // When the message is blank, the error is built from the exception's type name,
                // its HResult as eight hex digits and the first line of its stack trace.
                var error = !string.IsNullOrWhiteSpace(e.Message)
                    ? e.Message
                    : $"{e.GetType().Name} 0x{e.HResult:X8} at {e.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}";
                done.SetResult(new JsonObject { ["ok"] = false, ["error"] = error }.ToJsonString());
            }
        });
        return done.Task;
    }
}
