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
        var protocol = new ChromeProtocol(AppPaths.Ensure(AppPaths.Captures))
        {
            HostPid = Environment.ProcessId,
            BrowserPid = OperatingSystem.IsWindows() ? ProcessFacts.BrowserOf(Environment.ProcessId) : 0,
            Send = message => Write(output, message),
            // Standard output belongs to the protocol, so the log goes to standard error, which Chrome keeps.
            Log = line => Console.Error.WriteLine(line),
            // Scrolling captures need a stored licence that holds ScrollingCapture; nothing unlocks them here.
            Allowed = () => Gate.ChromeHostAllows(false, StoredLicence()),
            Progress = p => progress.Send(p),
            Saved = (path, note) => HandOver(channel, path, note),
        };
        while (Read(input) is { } bytes)
        {
            JsonObject? message;
            try { message = JsonNode.Parse(bytes) as JsonObject; }
            catch (JsonException e) { protocol.Log("unreadable message: " + e.Message); continue; }
            if (message is null) { protocol.Log("message is not an object"); continue; }
            protocol.Handle(message);
        }
        // The browser closed the pipe: pending redraws are answered and open captures dropped.
        protocol.DiscardAll();
        return 0;
    }

    /// <summary>A finished capture handed to the app as one <c>{"saved": path, "note": note}</c> line; nothing when the app isn't listening.</summary>
    static void HandOver(string pipe, string path, string? note)
    {
        using var c = SecurePipeTransport.Shared.Connect(pipe, TimeSpan.FromSeconds(0.5)).Connection;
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
