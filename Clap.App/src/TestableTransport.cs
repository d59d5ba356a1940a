/*
 * Wraps an account transport for tests. Every request is counted under "METHOD path". PUTs to an
 * upload part can be set to throw a dropped connection a chosen number of times, and POSTs to
 * api/uploads can be answered with 429 a set number of times. All other requests pass to the
 * wrapped transport. One lock guards the counters and settings.
 */
using Clap.Core;

namespace Clap.App;

// Wraps a transport so the durable-upload tests can fail chosen PUTs with a dropped connection,
// and count what went out by route.
internal sealed class TestableTransport(IAccountTransport inner) : IAccountTransport
{
    private readonly Lock gate = new();
    private readonly Dictionary<int, int> failingParts = [];
    private readonly Dictionary<string, int> sent = [];
    private int rateLimited;
    private IAccountTransport transport = inner;

    public void FailParts(IReadOnlyDictionary<int, int> parts)
    { using var _ = gate.EnterScope(); failingParts.Clear(); foreach (var (k, v) in parts) failingParts[k] = v; }

    public void RateLimitUploads(int times) { using var _ = gate.EnterScope(); rateLimited = times; }

    public IReadOnlyDictionary<string, int> Sent
    { get { using var _ = gate.EnterScope(); return new Dictionary<string, int>(sent); } }

    public async Task<(byte[] Body, int Status)> SendAsync(AccountRequest request)
    {
        var parts = request.Path;
        using (gate.EnterScope())
        {
            var key = request.Method + " " + parts;
            // Requests that fail or are rate-limited are counted too.
            sent[key] = sent.GetValueOrDefault(key) + 1;
            var segments = parts.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // This matches paths like /api/uploads/{id}/parts/3. Each failure counts down, and a
            // part passes through once its count reaches 0.
            if (request.Method == "PUT" && segments is ["api", "uploads", _, "parts", var n] &&
                int.TryParse(n, out var number) && failingParts.TryGetValue(number, out var left) && left > 0)
            { failingParts[number] = left - 1; throw new HttpRequestException("(test) the connection dropped"); }
            if (request.Method == "POST" && parts.TrimStart('/') == "api/uploads" && rateLimited > 0)
            { rateLimited--; return ("{\"error\":\"rate_limited\"}"u8.ToArray(), 429); }
        }
        // The real send happens outside the lock, so a slow request doesn't block others.
        return await transport.SendAsync(request);
    }
}
