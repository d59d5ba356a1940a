using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Clap.Core;

/// <summary>
/// The <see cref="IAccountTransport"/> for desktop/mobile: a single <see cref="HttpClient"/> tuned
/// for outbound-only egress (no automatic cookie state; redirects are followed). The request's
/// <c>Content-Type</c> becomes the content header; every other header is added verbatim. Owns and
/// must be <see cref="Dispose"/>d by the host that constructs it.
/// </summary>
public sealed class HttpAccountTransport : IAccountTransport, IDisposable
{
    private readonly HttpClient client;

    public HttpAccountTransport()
    {
        // Proxy and cookie handling are off; redirects are followed.
        client = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            UseCookies = false,
            AllowAutoRedirect = true,
        })
        {
            // Per-request deadlines live on the CancellationTokenSource created in SendAsync.
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public async Task<(byte[] Body, int Status)> SendAsync(AccountRequest request)
    {
        // A null Timeout falls back to 20 seconds; the client itself never times out, so this
        // token is the only deadline.
        using var cts = new CancellationTokenSource(request.Timeout ?? TimeSpan.FromSeconds(20));
        using var msg = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
        string? contentType = null;
        foreach (var (name, value) in request.Headers)
        {
            // HttpRequestMessage.Headers rejects content headers, so Content-Type is held back and
            // applied to the body instead.
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
            else msg.Headers.TryAddWithoutValidation(name, value);
        }
        if (request.Body is { } body)
        {
            msg.Content = new ByteArrayContent(body);
            // Without a body there is no content object, so a Content-Type header is dropped.
            if (contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        try
        {
            using var resp = await client.SendAsync(msg, cts.Token);
            // The deadline token also covers reading the body, so a slow body counts against the same
            // 20-second (or per-request) budget.
            return (await resp.Content.ReadAsByteArrayAsync(cts.Token), (int)resp.StatusCode);
        }
        // No response came back (unreachable, refused, or past the deadline): -1, as the contract says.
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { return ([], -1); }
    }

    public void Dispose() => client.Dispose();
}
