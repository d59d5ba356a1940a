// Stand-in for Clap's service, which can't be had here: the endpoints that Core's Account, Cloud and Analytics
// call (sign-in, the licence refusal, trials and billing, shared links, branding, the analytics relay), written from
// those callers. It listens on 127.0.0.1 only and keeps its files in a folder of its own. It holds no signing key and
// never issues a licence: api/licence refuses every request, and no trial, plan or Studio can be had here.
//
//   dotnet run --project stubs/ClapService [-- --port 8791 --data <folder>]
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("port", 8791);
var folder = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "clap-service"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var service = new Service(folder);

// Sign-in: the browser page that Account.BeginSignIn opens, and the code it hands back through clap://auth.
app.MapGet("/connect", (string? challenge, string? state, string? device, string? name) =>
    challenge is null || state is null || device is null ? Results.BadRequest("This sign-in link is incomplete.")
        : Results.Content(Service.ConnectPage(challenge, state, device, name), "text/html; charset=utf-8"));
app.MapPost("/connect", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string challenge = form["challenge"].ToString(), state = form["state"].ToString(), device = form["device"].ToString();
    var email = form["email"].ToString().Trim();
    if (challenge.Length == 0 || state.Length == 0 || device.Length == 0) return Results.BadRequest("This sign-in link is incomplete.");
    if (!email.Contains('@')) return Results.Content(Service.ConnectPage(challenge, state, device, form["name"], "Type your email."), "text/html; charset=utf-8");
    return Results.Redirect($"clap://auth?code={service.Code(challenge, device, email)}&state={Uri.EscapeDataString(state)}");
});
app.MapPost("/api/token", async (HttpRequest request) => service.Token(await Service.JsonBody(request)));
app.MapPost("/api/signout", (HttpRequest request) => service.SignOut(request));

// The licence, trials and billing: an account that has no licence, no plan and no trial, and can't start one.
app.MapGet("/api/licence", (HttpRequest request) => service.Refuse(request, 403, "no_licence"));
app.MapGet("/api/trial", () => Results.Json(new { days = 0 }));
app.MapPost("/api/trial", (HttpRequest request) => service.Refuse(request, 403, "trials_off"));
app.MapPost("/api/trial/checkout", (HttpRequest request) => service.Refuse(request, 403, "trials_off"));
app.MapPost("/api/billing-portal", (HttpRequest request) => service.Refuse(request, 404, "no_subscription"));
app.MapPost("/api/web-link", (HttpRequest request) => service.Refuse(request, 404, "no_website"));

// Branding: an account without Studio.
app.MapMethods("/api/brand", ["GET", "PUT", "DELETE"], (HttpRequest request) => service.Refuse(request, 403, "studio_required"));
app.MapMethods("/api/brand/logo", ["GET", "PUT", "DELETE"], (HttpRequest request) => service.Refuse(request, 403, "studio_required"));

// Shared links: uploads in parts, the list, changes, and the link itself.
app.MapPost("/api/uploads", async (HttpRequest request) => service.Create(request, await Service.JsonBody(request)));
app.MapGet("/api/uploads", (HttpRequest request) => service.List(request));
app.MapGet("/api/uploads/{id}", (HttpRequest request, string id) => service.Order(request, id));
app.MapPut("/api/uploads/{id}/parts/{n:int}", async (HttpRequest request, string id, int n) => service.Part(request, id, n, await Service.Bytes(request)));
app.MapPost("/api/uploads/{id}/complete", (HttpRequest request, string id) => service.Complete(request, id));
app.MapPut("/api/uploads/{id}/thumb", async (HttpRequest request, string id) => service.PutThumb(request, id, await Service.Bytes(request)));
app.MapGet("/api/uploads/{id}/thumb", (HttpRequest request, string id) => service.Thumb(request, id));
app.MapMethods("/api/uploads/{id}", ["PATCH"], async (HttpRequest request, string id) => service.Change(request, id, await Service.JsonBody(request)));
app.MapDelete("/api/uploads/{id}", (HttpRequest request, string id) => service.Delete(request, id));
app.MapGet("/s/{id}", (string id, string? password) => service.Open(id, password));

// Analytics: the relay takes a batch and appends its events to a log.
app.MapPost("/relay/app", async (HttpRequest request) => service.Relay(await Service.JsonBody(request)));

await app.StartAsync();
var url = app.Urls.First();
Console.WriteLine($"Clap service stand-in on {url}: files in {folder}. It issues no licence.");
Console.WriteLine("Point a development build of Clap at it with:");
Console.WriteLine($"CLAP_SERVICE_URL={url}");
Console.WriteLine("CLAP_SERVICE_ENV=local");
// A fresh random key: nobody holds its private half, so no licence can verify under it.
Console.WriteLine($"CLAP_SERVICE_PUBLIC_KEY={Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32))}");
await app.WaitForShutdownAsync();

/// <summary>What the stand-in keeps between starts (state.json in its folder).</summary>
sealed class State
{
    public Dictionary<string, string> Users { get; set; } = [];           // lower-case email → user id
    public Dictionary<string, Session> Sessions { get; set; } = [];       // session id → session
    public Dictionary<string, Upload> Uploads { get; set; } = [];         // upload id → upload
}

sealed class Session
{
    public required string User { get; set; }
    public required string Email { get; set; }
    public required string Device { get; set; }
    public required string Refresh { get; set; }
}

sealed class Upload
{
    public required string Id { get; set; }
    public required string User { get; set; }
    public string? Name { get; set; }
    public required string Type { get; set; }
    public long Bytes { get; set; }
    public int PartSize { get; set; }
    public int Parts { get; set; }
    public SortedSet<int> Done { get; set; } = [];
    public bool Complete { get; set; }
    public long Size { get; set; }
    public long? CompletedAt { get; set; }
    public int Views { get; set; }
    public string? Password { get; set; }                                 // SHA-256 of the password, hex
    public long? ExpiresAt { get; set; }
    public bool AllowDownload { get; set; } = true;
    public bool Thumb { get; set; }
}

sealed class Service
{
    const int PartSize = 5 * 1024 * 1024;
    const int AccessSeconds = 900;
    static readonly string[] Types = ["image/png", "image/jpeg", "image/gif", "image/webp", "video/mp4", "video/quicktime"];
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    readonly Lock gate = new();
    readonly string folder;
    readonly State state;
    readonly Dictionary<string, (string Challenge, string Device, string Email, DateTime Until)> codes = [];
    readonly Dictionary<string, (string Session, DateTime Until)> access = [];

    public Service(string folder)
    {
        this.folder = folder;
        Directory.CreateDirectory(Path.Combine(folder, "uploads"));
        var file = Path.Combine(folder, "state.json");
        state = File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllBytes(file)) ?? new() : new();
    }

    public static string ConnectPage(string challenge, string state, string device, string? name, string? problem = null)
    {
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        return $"""
            <!doctype html><meta charset="utf-8"><title>Sign in to Clap</title>
            <h1>Sign in to Clap{(string.IsNullOrEmpty(name) ? "" : " on " + E(name))}</h1>
            <p>Clap's service stand-in: any email signs in, and no licence comes with it.</p>
            <p style="color:#b00">{E(problem)}</p>
            <form method="post" action="connect">
            <input type="hidden" name="challenge" value="{E(challenge)}"><input type="hidden" name="state" value="{E(state)}">
            <input type="hidden" name="device" value="{E(device)}"><input type="hidden" name="name" value="{E(name)}">
            <label>Email <input type="email" name="email" autofocus required></label> <button>Allow</button>
            </form>
            """;
    }

    /// <summary>A one-time code for the connect page's answer, good for ten minutes.</summary>
    public string Code(string challenge, string device, string email)
    {
        var code = NewToken();
        lock (gate) codes[code] = (challenge, device, email, DateTime.UtcNow.AddMinutes(10));
        return code;
    }

    /// <summary>api/token: a code (with the verifier of its challenge) or a refresh token, for new tokens.</summary>
    public IResult Token(JsonObject? body)
    {
        string? grant = Text(body, "grant_type"), device = Text(body, "device");
        lock (gate)
        {
            Session session;
            string id;
            if (grant == "authorization_code")
            {
                var code = Text(body, "code") ?? "";
                // The code is spent whatever follows, so it can't be tried twice.
                if (!codes.Remove(code, out var pending) || pending.Until < DateTime.UtcNow ||
                    !string.Equals(pending.Device, device, StringComparison.OrdinalIgnoreCase) ||
                    Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(Text(body, "code_verifier") ?? ""))) != pending.Challenge)
                    return Error(400, "invalid_grant");
                var key = pending.Email.ToLowerInvariant();
                if (!state.Users.TryGetValue(key, out var user)) state.Users[key] = user = Guid.NewGuid().ToString("D");
                id = NewToken();
                session = state.Sessions[id] = new Session { User = user, Email = pending.Email, Device = pending.Device, Refresh = "" };
                Console.WriteLine($"signed in: {pending.Email} on {pending.Device}");
            }
            else if (grant == "refresh_token")
            {
                var refresh = Text(body, "refresh_token");
                var found = state.Sessions.FirstOrDefault(s => s.Value.Refresh == refresh && refresh is not null);
                if (found.Value is null || !string.Equals(found.Value.Device, device, StringComparison.OrdinalIgnoreCase))
                    return Error(400, "invalid_grant");
                (id, session) = (found.Key, found.Value);
            }
            else return Error(400, "unsupported_grant_type");
            // Each answer spends the refresh token it was given and hands on a new one.
            session.Refresh = NewToken();
            var token = NewToken();
            access[token] = (id, DateTime.UtcNow.AddSeconds(AccessSeconds));
            Save();
            return Results.Json(new
            {
                access_token = token, refresh_token = session.Refresh, expires_in = AccessSeconds,
                user = new { id = session.User, email = session.Email },
            });
        }
    }

    public IResult SignOut(HttpRequest request)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (id, session)) return Error(401, "invalid_token");
            state.Sessions.Remove(id);
            foreach (var token in access.Where(a => a.Value.Session == id).Select(a => a.Key).ToList()) access.Remove(token);
            Save();
            Console.WriteLine($"signed out: {session.Email}");
            return Results.NoContent();
        }
    }

    /// <summary>A signed-in request answered with a refusal; one without a live access token with invalid_token.</summary>
    public IResult Refuse(HttpRequest request, int status, string error)
    {
        lock (gate) return SessionOf(request) is null ? Error(401, "invalid_token") : Error(status, error);
    }

    public IResult Create(HttpRequest request, JsonObject? body)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (_, session)) return Error(401, "invalid_token");
            var type = Text(body, "type");
            var bytes = body?["bytes"] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;
            if (type is null || !Types.Contains(type)) return Error(400, "unsupported_type");
            if (bytes <= 0) return Error(400, "empty");
            var upload = new Upload
            {
                Id = NewToken(16), User = session.User, Name = Text(body, "name"), Type = type, Bytes = bytes,
                PartSize = PartSize, Parts = (int)((bytes + PartSize - 1) / PartSize),
            };
            state.Uploads[upload.Id] = upload;
            Directory.CreateDirectory(Folder(upload.Id));
            Save();
            return Results.Json(new { id = upload.Id, partSize = upload.PartSize, parts = upload.Parts }, statusCode: 201);
        }
    }

    public IResult Order(HttpRequest request, string id)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (_, session)) return Error(401, "invalid_token");
            if (Owned(id, session) is not { } upload) return Error(404, "not_found");
            return Results.Json(new { id, status = upload.Complete ? "complete" : "pending", parts = upload.Parts, partSize = upload.PartSize, done = upload.Done });
        }
    }

    public IResult Part(HttpRequest request, string id, int n, byte[] data)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (_, session)) return Error(401, "invalid_token");
            if (Owned(id, session) is not { Complete: false } upload) return Error(404, "not_found");
            if (n < 1 || n > upload.Parts) return Error(400, "no_such_part");
            File.WriteAllBytes(Path.Combine(Folder(id), n + ".part"), data);
            upload.Done.Add(n);
            Save();
            return Results.Json(new { });
        }
    }

    public IResult Complete(HttpRequest request, string id)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (_, session)) return Error(401, "invalid_token");
            if (Owned(id, session) is not { } upload) return Error(404, "not_found");
            if (!upload.Complete)
            {
                if (upload.Done.Count < upload.Parts) return Error(409, "parts_missing");
                using (var file = File.Create(Path.Combine(Folder(id), "file")))
                    for (var n = 1; n <= upload.Parts; n++)
                    {
                        var part = Path.Combine(Folder(id), n + ".part");
                        using (var from = File.OpenRead(part)) from.CopyTo(file);
                        File.Delete(part);
                    }
                upload.Complete = true;
                upload.Size = new FileInfo(Path.Combine(Folder(id), "file")).Length;
                upload.CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Save();
                Console.WriteLine($"shared: {upload.Name} ({upload.Size} bytes) as {id}");
            }
            return Results.Json(new { url = Link(request, id) });
        }
    }

    public IResult PutThumb(HttpRequest request, string id, byte[] data)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (_, session)) return Error(401, "invalid_token");
            if (Owned(id, session) is not { } upload) return Error(404, "not_found");
            File.WriteAllBytes(Path.Combine(Folder(id), "thumb.jpg"), data);
            upload.Thumb = true;
            Save();
            return Results.NoContent();
        }
    }

    public IResult Thumb(HttpRequest request, string id)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (_, session)) return Error(401, "invalid_token");
            return Owned(id, session) is { Thumb: true }
                ? Results.Bytes(File.ReadAllBytes(Path.Combine(Folder(id), "thumb.jpg")), "image/jpeg")
                : Error(404, "not_found");
        }
    }

    /// <summary>GET api/uploads: the account's finished uploads, newest first, and the storage they use.</summary>
    public IResult List(HttpRequest request)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (_, session)) return Error(401, "invalid_token");
            var mine = state.Uploads.Values.Where(u => u.User == session.User && u.Complete).OrderByDescending(u => u.CompletedAt).ToList();
            return Results.Json(new
            {
                used = mine.Sum(u => u.Size),
                files = mine.Select(u => new
                {
                    id = u.Id, name = u.Name, url = Link(request, u.Id), size = u.Size, views = u.Views,
                    password = u.Password is not null, expiresAt = u.ExpiresAt, allowDownload = u.AllowDownload,
                    type = u.Type, completed_at = u.CompletedAt, thumb = u.Thumb,
                }),
            });
        }
    }

    /// <summary>PATCH api/uploads/{id}: only what the body names changes (a null password or expiry clears it).</summary>
    public IResult Change(HttpRequest request, string id, JsonObject? body)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (_, session)) return Error(401, "invalid_token");
            if (Owned(id, session) is not { } upload) return Error(404, "not_found");
            if (body is null) return Error(400, "bad_request");
            if (body.ContainsKey("password"))
                upload.Password = Text(body, "password") is { Length: > 0 } password ? Hash(password) : null;
            if (body.ContainsKey("expiresAt"))
                upload.ExpiresAt = body["expiresAt"] is JsonValue at && at.TryGetValue<double>(out var seconds) ? (long)seconds : null;
            if (body["allowDownload"] is JsonValue open && open.TryGetValue<bool>(out var allow)) upload.AllowDownload = allow;
            Save();
            return Results.NoContent();
        }
    }

    public IResult Delete(HttpRequest request, string id)
    {
        lock (gate)
        {
            if (SessionOf(request) is not var (_, session)) return Error(401, "invalid_token");
            if (Owned(id, session) is null) return Error(404, "not_found");
            state.Uploads.Remove(id);
            Directory.Delete(Folder(id), true);
            Save();
            return Results.NoContent();
        }
    }

    /// <summary>The link itself: the file, once finished and before it expires, behind its password when it has one.</summary>
    public IResult Open(string id, string? password)
    {
        lock (gate)
        {
            if (!state.Uploads.TryGetValue(id, out var upload) || !upload.Complete ||
                upload.ExpiresAt is { } until && until <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return Results.Text("This link has ended or never was.", statusCode: 404);
            if (upload.Password is not null && (password is null || Hash(password) != upload.Password))
                return Results.Content("""
                    <!doctype html><meta charset="utf-8"><title>Password</title>
                    <form method="get"><label>Password <input type="password" name="password" autofocus></label> <button>Open</button></form>
                    """, "text/html; charset=utf-8", statusCode: 401);
            upload.Views++;
            Save();
            return Results.File(Path.Combine(Folder(id), "file"), upload.Type, enableRangeProcessing: true);
        }
    }

    /// <summary>relay/app: a batch ({distinct_id, events}) whose events go, one a line, to analytics.log.</summary>
    public IResult Relay(JsonObject? body)
    {
        if (body?["events"] is not JsonArray events) return Error(400, "no_events");
        lock (gate) File.AppendAllLines(Path.Combine(folder, "analytics.log"), events.Select(e => e?.ToJsonString() ?? "null"));
        Console.WriteLine($"analytics: {events.Count} event(s) from {Text(body, "distinct_id")}");
        return Results.Ok();
    }

    public static async Task<byte[]> Bytes(HttpRequest request)
    {
        using var data = new MemoryStream();
        await request.Body.CopyToAsync(data);
        return data.ToArray();
    }

    public static async Task<JsonObject?> JsonBody(HttpRequest request)
    {
        try { return JsonNode.Parse(await Bytes(request)) as JsonObject; }
        catch (JsonException) { return null; }
    }

    (string Id, Session Session)? SessionOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return access.TryGetValue(header["Bearer ".Length..], out var live) && live.Until > DateTime.UtcNow &&
               state.Sessions.TryGetValue(live.Session, out var session) ? (live.Session, session) : null;
    }

    Upload? Owned(string id, Session session) => state.Uploads.TryGetValue(id, out var upload) && upload.User == session.User ? upload : null;
    string Folder(string id) => Path.Combine(folder, "uploads", id);
    static string Link(HttpRequest request, string id) => $"{request.Scheme}://{request.Host}/s/{id}";
    void Save() => File.WriteAllBytes(Path.Combine(folder, "state.json"), JsonSerializer.SerializeToUtf8Bytes(state, Indented));
    static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
    static string? Text(JsonObject? json, string key) => json?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static string NewToken(int bytes = 32) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));
    static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
}
