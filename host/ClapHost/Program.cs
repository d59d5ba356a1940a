using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Clap.Core;
using Clap.Platform;
using Clap.Platform.Chrome;

namespace Clap.Host;

/// <summary>
/// The Chrome native-messaging host that HostInstaller copies into place and HostManifest names. The browser starts
/// it, writes the extension's messages to its standard input and reads the replies from its standard output, each
/// message a 4-byte little-endian length and that many bytes of UTF-8 JSON. The messages go to one ChromeProtocol
/// until the browser closes the pipe.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        // The app listens on its channel for scroll progress and for captures handed over; it
        // answers only to Clap's own binaries, and so does this end. The check reads where Clap is
        // installed, so it is made when the channel is first reached.
        var peers = new Lazy<Func<IPipeConnection, bool>>(ClapPeers.Check);
        PeerCheck.Verify = c => peers.Value(c);
        var channel = ProgressChannel.PipeName(ChromeCommandSocket.Prefix());
        using var progress = new ProgressChannel.Sender(SecurePipeTransport.Shared, channel);
        // The app's own settings file: the extension's speed and quality are the app's, and the
        // shortcuts it reports are the ones the app presses and names.
        using var store = new JsonFileSettingsStore();
        var settings = new Settings(store);
        var protocol = new ChromeProtocol(AppPaths.Ensure(AppPaths.Captures))
        {
            HostPid = Environment.ProcessId,
            BrowserPid = OperatingSystem.IsWindows() ? ProcessFacts.BrowserOf(Environment.ProcessId) : 0,
            Send = message => Write(output, message),
            // Standard output belongs to the protocol, so the log goes to standard error, which Chrome keeps.
            Log = line => Console.Error.WriteLine(line),
            DisplaySpace = window => OperatingSystem.IsWindows() ? DisplayProfile.ForWindow(window, Console.Error.WriteLine) : null,
            Settings = () => new JsonObject
            {
                ["speed"] = SwiftRawValue.Of(settings.ScrollVideoSpeed),
                ["quality"] = SwiftRawValue.Of(settings.VideoQuality),
            },
            // A value the app doesn't know leaves its setting as it was; the reply tells what stands.
            SetSettings = s =>
            {
                if (s["speed"] is JsonValue v && v.TryGetValue<string>(out var raw)
                    && SwiftRawValue.Parse<ScrollVideoSpeed>(raw) is { } speed) settings.ScrollVideoSpeed = speed;
                if (s["quality"] is JsonValue q && q.TryGetValue<string>(out raw)
                    && SwiftRawValue.Parse<VideoQuality>(raw) is { } quality) settings.VideoQuality = quality;
            },
            LearnedShortcuts = shortcuts => settings.ChromeShortcuts = shortcuts,
            // Scrolling captures need a stored licence that holds ScrollingCapture; nothing unlocks them here.
            Allowed = () => Gate.ChromeHostAllows(false, StoredLicence()),
            // A refused capture opens Clap's All Access prompt; a running Clap is handed the link by its own start.
            Locked = () => { if (OperatingSystem.IsWindows()) ClapApp.Start(["clap://all-access?feature=chrome_capture"], Console.Error.WriteLine); },
            Progress = p => progress.Send(p),
            Saved = (path, note) => HandOver(channel, path, note),
        };
        // The app and the scroll panel reach this host on its own pipe; their commands run on the
        // pipe's threads, so the protocol is only ever entered under its lock.
        var pipe = ChromeCommandSocket.PipeName(ChromeCommandSocket.Prefix(), protocol.BrowserPid, protocol.HostPid);
        using var commands = Listen(pipe, (line, reply) => Command(protocol, line, reply));
        while (Read(input) is { } bytes)
        {
            JsonObject? message;
            try { message = JsonNode.Parse(bytes) as JsonObject; }
            catch (JsonException e) { protocol.Log("unreadable message: " + e.Message); continue; }
            if (message is null) { protocol.Log("message is not an object"); continue; }
            lock (protocol) protocol.Handle(message);
        }
        // The browser closed the pipe: pending redraws are answered and open captures dropped.
        lock (protocol) protocol.DiscardAll();
        return 0;
    }

    /// <summary>Serves the command pipe; null, and a line in the log, where this platform can't.</summary>
    static IDisposable? Listen(string pipe, Action<string, Action<string, bool>> handler)
    {
        try { return ChromeCommandSocket.Listen(SecurePipeTransport.Shared, pipe, handler); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Console.Error.WriteLine($"not serving {pipe}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// One command line on the host's pipe. A <c>static</c> redraw is asked of the extension and its answer is the
    /// last line; one still open after <see cref="ChromeStatic.Timeout"/> is ended as timed out. The protocol has no
    /// message that stops a capture in the browser, so <c>stop</c> and <c>cancel</c> are answered that it can't.
    /// </summary>
    static void Command(ChromeProtocol protocol, string line, Action<string, bool> reply)
    {
        if (ChromeStatic.Request.Parse(line) is not { } request)
        {
            reply((line is "stop" or "cancel"
                ? ChromeStatic.Answer.Failure("unsupported", "Clap for Chrome can’t be told to " + line + " from here.")
                : ChromeStatic.Answer.Failure("bad-request", "Bad capture request.")).Line, true);
            return;
        }
        using var answered = new ManualResetEventSlim();
        string id;
        lock (protocol) id = protocol.RequestStatic(request, answer => { reply(answer.Line, true); answered.Set(); });
        answered.Wait(TimeSpan.FromSeconds(ChromeStatic.Timeout));
        // Answered or not, its leftover pieces go; one still open gets the timeout as its answer.
        lock (protocol) protocol.ExpireStatic(id);
    }

    /// <summary>A finished capture handed to the app as one <c>{"saved": path, "note": note}</c> line; where Clap isn't running,
    /// Clap started with the file's path instead.</summary>
    static void HandOver(string pipe, string path, string? note)
    {
        using var c = SecurePipeTransport.Shared.Connect(pipe, TimeSpan.FromSeconds(0.5)).Connection;
        if (c is null && OperatingSystem.IsWindows() && !ClapApp.IsRunning()) ClapApp.Start([path], Console.Error.WriteLine);
        if (c is null || (PeerCheck.Verify is { } verify && !verify(c))) return;
        c.Write(new JsonObject { ["saved"] = path, ["note"] = note }.ToJsonString() + "\n", TimeSpan.FromSeconds(0.5));
    }

    /// <summary>The licence stored for this user; none where the platform can't read it (DPAPI, the registry).</summary>
    static Licence? StoredLicence()
    {
        try { return HostLicence.Stored(); }
        catch (PlatformNotSupportedException) { return null; }
    }

    /// <summary>One message, or null once the browser has closed the pipe.</summary>
    static byte[]? Read(Stream input)
    {
        Span<byte> header = stackalloc byte[4];
        if (input.ReadAtLeast(header, 4, throwOnEndOfStream: false) < 4) return null;
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0) return null;
        var bytes = new byte[length];
        return input.ReadAtLeast(bytes, length, throwOnEndOfStream: false) < length ? null : bytes;
    }

    static void Write(Stream output, JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        output.Write(header);
        output.Write(bytes);
        output.Flush();
    }
}
