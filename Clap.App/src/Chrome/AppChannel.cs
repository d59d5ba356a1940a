using System.Text.Json.Nodes;
using Clap.Core;

namespace Clap.App.Chrome;

/// <summary>
/// The app's end of the pipe Chrome's hosts talk to it on. Each line is one JSON object: a
/// scroll's progress, as <see cref="ProgressChannel.Line"/> writes it, or a finished capture
/// handed over, as <c>{"saved": path, "note": note}</c>.
/// </summary>
public static class AppChannel
{
    /// <summary>A capture a host wrote and hands over; the note is what it says about it, if anything.</summary>
    public sealed record Saved(string Path, string? Note);

    /// <summary>Listens for the lifetime of the returned handle; null when the pipe can't be served.</summary>
    public static IDisposable? Listen(IPipeTransport transport, string pipe, Action<ScrollProgress> progress, Action<Saved> saved)
    {
        return LocalPipe.Serve(transport, pipe, "clap-app-channel", PeerCheck.Verify, c =>
        {
            try
            {
                while (c.ReadLine() is { } line)
                {
                    // A line that isn't JSON is skipped; the host's next line still counts.
                    JsonNode? node;
                    try { node = JsonNode.Parse(line); }
                    catch (System.Text.Json.JsonException) { continue; }
                    if (node is not JsonObject o) continue;
                    if (o["saved"] is JsonValue v && v.TryGetValue<string>(out var path))
                        saved(new Saved(path, o["note"] is JsonValue n && n.TryGetValue<string>(out var note) ? note : null));
                    else if (ScrollProgress.FromUserInfo(o) is { } p)
                        progress(p);
                }
            }
            finally { c.Close(); }
        });
    }
}
