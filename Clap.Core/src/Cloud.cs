using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Clap.Core;

/// <summary>The account's shared files: uploads a picture or video in parts and gives its link, keeps the list of
/// shares and their previews, changes a share's settings, and keeps the brand shown on the shared pages.</summary>
public sealed class Cloud
{
    private Account? account;
    private Settings settings;
    private Func<LicenceFeature, bool> allows;
    private readonly Lock gate = new();
    private List<SharedFile> files = [];
    private long used;
    /// <summary>From selected file to its open upload order, so an interrupted upload carries on where it stopped
    /// instead of starting over.</summary>
    private readonly Dictionary<string, string> unfinished = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>What is being uploaded right now, so double-clicking a video doesn’t start two orders.</summary>
    private readonly HashSet<string> sharing = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]> thumbs = [];
    /// <summary>The work left after a share: sending the preview and refreshing the list
    /// (<see cref="WhenIdleAsync"/> waits for it).</summary>
    private readonly List<Task> background = [];

    /// <summary>The longest side, in pixels, of a preview.</summary>
    public const int ThumbSide = 640;

    /// <summary>The largest preview, in bytes.</summary>
    public const int MaxThumbBytes = 256 * 1024;

    /// <summary>The largest logo, in bytes, that is sent.</summary>
    public const int MaxLogoBytes = 1024 * 1024;

    public Cloud(Account? account, Settings settings, Func<LicenceFeature, bool> allows) { this.account = account; this.settings = settings; this.allows = allows; }

    /// <summary>The account’s files as this machine knows them (what the last list or share said).</summary>
    public IReadOnlyList<SharedFile> Files { get { lock (gate) return [.. files]; } }

    /// <summary>The storage in use; 0 before the account has been read.</summary>
    public long Used { get { lock (gate) return used; } }

    /// <summary>The storage, in bytes, from the account’s plan (0 while not signed in).</summary>
    public long Quota => account?.Licence?.CloudQuota ?? 0;

    /// <summary>Raised when the list of shares or the storage in use has changed.</summary>
    public Action? OnChange { get; set; }

    /// <summary>The pauses between the attempts to send a part; an empty list means sending it once.</summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; set; } = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3)];

    /// <summary>Usage events, such as a link shared with its kind.</summary>
    public Action<string, IReadOnlyDictionary<string, object?>>? Track { get; set; }

    /// <summary>Lines for the log: what was shared and what went wrong.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Makes the small jpeg for a file after it has been shared; null or empty when there is none, and
    /// then no preview is sent.</summary>
    public Func<string, Task<byte[]?>>? MakeThumbnail { get; set; }

    /// <summary>Where previews are kept on disk under their share id; <c>null</c> keeps them only for this
    /// run.</summary>
    public string? ThumbFolder { get; set; }

    /// <summary>The link recorded for this file, if this machine shared it.</summary>
    public string? Link(string file)
    {
        string path = FullPath(file);
        foreach ((string key, string link) in this.settings.CloudLinks)
            if (string.Equals(key, path, StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(link, UriKind.Absolute, out _))
                return link;
        return null;
    }

    private static string FullPath(string file) { try { return Path.GetFullPath(file); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return file; } }

    /// <summary>The content type for a file, by its extension, for the uploads that the server accepts — null
    /// for anything else, so it isn’t sent at all.</summary>
    public static string? ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        _ => null,
    };

    /// <summary>
    /// Sends a file under the account in parts and gives its link; an interrupted upload carries on from the parts
    /// the server already has.  A file this machine already shared gives its recorded link.
    /// </summary>
    public async Task<Outcome> ShareAsync(string file, Action<double>? progress = null)
    {
        // A file that was already shared returns its recorded link, without any check of sign-in
        // or the plan.
        if (this.Link(file) is string existing)
            return new Outcome.Shared(existing);
        long bytes;
        try { bytes = new FileInfo(file).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { bytes = 0; }
        string? type = ContentType(file);
        // A missing or unreadable file has its size set to 0, so it reports Unsupported rather
        // than throwing.
        if (type is null || bytes <= 0)
            return new Outcome.Unsupported();
        LicenceFeature needs = type.StartsWith("video/", StringComparison.Ordinal) ? LicenceFeature.CloudVideo : LicenceFeature.Cloud;
        if (this.account is null || !this.account.IsSignedIn || !this.allows(needs))
            return new Outcome.Locked(needs);
        string key = FullPath(file);
        // The add and the check happen under one lock. That way two shares of the same path can't
        // both get past this point.
        lock (this.gate)
            if (!this.sharing.Add(key)) // already on its way: a second double-click must not start a second order.
                return new Outcome.Failed();
        try
        {
            string? id;
            lock (this.gate)
                this.unfinished.TryGetValue(key, out id);
            int partSize = 0, parts = 0;
            HashSet<int> done = [];
            // A remembered order is only carried on while the server still calls it pending. In
            // that case the server's part count and size replace the local ones, and the parts it
            // already holds are skipped.
            if (id is not null)
            {
                (int status, JsonObject? open) = await this.account.CallAsync("GET", "api/uploads/" + id);
                if (status == 200 && JsonRead.String(open, "status") == "pending")
                {
                    // These stay 0 when the server leaves them out. The check after the order step
                    // then fails the upload, so nothing is sent.
                    parts = (int)(JsonRead.Int64(open, "parts") ?? 0);
                    partSize = (int)(JsonRead.Int64(open, "partSize") ?? 0);
                    if (open?["done"] is JsonArray got)
                        foreach (JsonNode? n in got)
                        {
                            double? k = JsonRead.Number(n); // the number of a part the server already has.
                            if (k is double value)
                                done.Add((int)value);
                        }
                }
                else
                    id = null; // gone or no longer pending: a new order below.
            }
            if (id is null)
            {
                (int status, JsonObject? order) created = await this.account.CallAsync("POST", "api/uploads", new JsonObject { ["type"] = type, ["bytes"] = bytes, ["name"] = Path.GetFileName(file) }, null, "application/octet-stream", true);
                string? error = JsonRead.String(created.order, "error");
                switch (created.status)
                {
                    case 201:
                        // A 201 that lacks any of these, or has a size or count of 0 or less, is
                        // treated as a failure rather than a half-open order.
                        if (JsonRead.String(created.order, "id") is { } opened && JsonRead.Int64(created.order, "partSize") is { } size && JsonRead.Int64(created.order, "parts") is { } count && size > 0 && count > 0)
                        { id = opened; partSize = (int)size; parts = (int)count; lock (this.gate) this.unfinished[key] = opened; }
                        else
                            return new Outcome.Failed();
                        break;
                    case 403: return new Outcome.Locked(needs);
                    case 413:
                        // Both kinds of 413 come here; the error text tells them apart. When the
                        // reply gives no quota, the plan's quota is used in its place.
                        return error == "too_large" ? new Outcome.TooLarge() : new Outcome.Full(JsonRead.Int64(created.order, "used") ?? 0, JsonRead.Int64(created.order, "quota") ?? Quota);
                    case 429:
                        // Both kinds of 429 come here. Only "daily_limit" means the day's cap;
                        // anything else means wait a while.
                        return error == "daily_limit" ? new Outcome.DailyLimit() : new Outcome.SlowDown();
                    default:
                        this.Log?.Invoke("cloud: upload refused (" + created.status + " " + (error ?? "-") + ")");
                        return new Outcome.Failed();
                }
            }
            // This guards a resumed order whose reply left out parts or partSize.
            if (parts <= 0 || partSize <= 0)
                return new Outcome.Failed();
            // The file is opened with ReadWrite | Delete sharing, so a recorder still writing it,
            // or someone moving it, doesn't stop the upload.
            await using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // On a resumed order this starts at the fraction already on the server. With 3 of
                // 10 parts done, it starts at 0.3.
                progress?.Invoke(parts == 0 ? 0 : (double)done.Count / parts);
                for (int n = 1; n <= parts; n++) // parts in order; those the server already has are not sent again.
                {
                    if (done.Contains(n))
                        continue;
                    long from = (long)(n - 1) * partSize;
                    // Each part starts at (n - 1) × partSize. With a part size of 5,242,880, part
                    // 3 starts at byte 10,485,760. The cast to long comes before the multiply, so
                    // a large file can't overflow int here.
                    stream.Seek(from, SeekOrigin.Begin);
                    // The last part holds only what is left of the file. For a 12,000,000-byte
                    // file in 5,242,880-byte parts, part 3 is 1,514,240 bytes. The Max(0, …) keeps
                    // a file that shrank since it was measured from giving a negative length.
                    byte[] chunk = new byte[(int)Math.Max(0, Math.Min(partSize, bytes - from))]; // the last one is the rest of the file, fewer bytes, not read past the end.
                    // With false, a file that ended early is not an error. The short count is
                    // kept, and the part is sent with just the bytes that were read.
                    int read = await stream.ReadAtLeastAsync(chunk, chunk.Length, false);
                    if (read < chunk.Length)
                        Array.Resize(ref chunk, read);
                    if (!await this.SendPartAsync(n, id, chunk))
                        return new Outcome.Failed();
                    done.Add(n);
                    progress?.Invoke(parts == 0 ? 0 : (double)done.Count / parts);
                }
            }
            (int code, JsonObject? shared) = await this.account.CallAsync("POST", $"api/uploads/{id}/complete");
            // The link is only accepted, and recorded, when the reply is 200 and holds an absolute
            // URL. Any other reply falls through to the failure path below.
            if (code == 200 && JsonRead.String(shared, "url") is string link && Uri.TryCreate(link, UriKind.Absolute, out _))
            {
                lock (this.gate)
                    this.unfinished.Remove(key);
                // A new dictionary is assigned instead of changing the old one in place, so
                // Settings sees CloudLinks being set. The key is the full path, the same key Link
                // matches on.
                this.settings.CloudLinks = new Dictionary<string, string>(this.settings.CloudLinks) { [key] = link };
                this.Log?.Invoke("cloud: shared " + Path.GetFileName(file) + " as " + id);
                this.Track?.Invoke("link shared", new Dictionary<string, object?> { ["kind"] = needs is LicenceFeature.CloudVideo ? "video" : "image" });
                // A copy of id goes into the lambda, so the work that runs later doesn't depend on
                // the local variable any more.
                string uploadID = id; // captured now for the work that follows.
                this.Later(async () => { await this.UploadThumbnailAsync(uploadID, file); await this.RefreshAsync(); }); // the preview first, then the list, so it carries the preview; not awaited, so the link is given at once.
                return new Outcome.Shared(link);
            }
            this.Log?.Invoke("cloud: couldn’t finish " + id + " (" + code + " " + (JsonRead.String(shared, "error") ?? "-") + ")");
            // Any other failure forgets the order, and the next share opens a new one.
            if (code is not 409) // 409: the order is kept for the next try.
                lock (this.gate)
                    this.unfinished.Remove(key);
            return new Outcome.Failed();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            this.Log?.Invoke("cloud: " + ex.GetType().Name + ": " + ex.Message);
            return new Outcome.Failed();
        }
        finally
        {
            // Taking the file out of sharing in finally means every return or exception frees it
            // for the next try.
            lock (this.gate)
                this.sharing.Remove(key);
        }
    }

    /// <summary>
    /// Sends one part, trying again after each of <see cref="RetryDelays"/>; false when the server refuses it
    /// (400, 404) or every attempt failed.
    /// </summary>
    private async Task<bool> SendPartAsync(int n, string id, byte[] chunk)
    {
        if (this.account is null)
            return false;
        // The loop makes at most RetryDelays.Count + 1 attempts. With the default delays that is
        // three attempts, waiting 1 s and then 3 s.
        for (int attempt = 0; ; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(this.RetryDelays[attempt - 1]);
            try
            {
                int code = (await this.account.CallAsync("PUT", $"api/uploads/{id}/parts/{n}", null, chunk)).Status;
                if (code is 200)
                    return true;
                // Any other status, or a thrown call, falls through and is tried again after the
                // next delay, until the delays run out.
                if (code is 400 or 404) // refused, or the order is gone: not sent again.
                    return false;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) // the server not reached: tried again after the next pause.
            {
            }
            if (attempt == this.RetryDelays.Count)
                return false;
        }
    }

    /// <summary>Runs work after a share without waiting for it; a failure goes to <see cref="Log"/>, and
    /// <see cref="WhenIdleAsync"/> waits for it.</summary>
    private void Later(Func<Task> work)
    {
        Task task = Task.Run(async () => { try { await work(); } catch (Exception ex) when (ex is not OutOfMemoryException) { this.Log?.Invoke("cloud: " + ex.Message); } });
        lock (this.gate)
        {
            // Finished tasks are dropped each time new work is added, so the list doesn't keep
            // growing over a long run.
            this.background.RemoveAll(t => t.IsCompleted);
            this.background.Add(task);
        }
    }

    /// <summary>Waits for the work still going on after shares — previews and the refresh of the list — so
    /// nothing is still reading from a file or a folder the caller is about to close or delete; work started
    /// while waiting is waited for as well.</summary>
    public async Task WhenIdleAsync()
    {
        // The loop takes a fresh snapshot after each wait. Work that Later started during the wait
        // is waited for too.
        while (true)
        {
            Task[] running;
            lock (this.gate)
                running = [.. this.background.Where(t => !t.IsCompleted)];
            if (running.Length == 0)
                return;
            await Task.WhenAll(running);
        }
    }

    /// <summary>Makes the preview for a shared file, keeps it, and sends it
    /// (<c>PUT api/uploads/&lt;id&gt;/thumb</c>); false when there is none or the server didn’t take it.</summary>
    public async Task<bool> UploadThumbnailAsync(string id, string file)
    {
        if (this.account is null || this.MakeThumbnail is null)
            return false;
        byte[]? data;
        try { data = await this.MakeThumbnail(file); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { data = null; }
        if (data is null || data.Length == 0)
            return false;
        // The preview is kept before it is sent, so ThumbnailAsync can still show it even if the
        // PUT fails.
        this.KeepThumbnail(data, id); // kept even when sending it fails.
        try { return (await this.account.CallAsync("PUT", $"api/uploads/{id}/thumb", null, data, "image/jpeg")).Status == 204; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
    }

    private string? ThumbPath(string id) => this.ThumbFolder is { } folder ? Path.Combine(folder, id + ".jpg") : null;

    /// <summary>Keeps an image for as long as the run lasts, and on disk too (<see cref="ThumbFolder"/>, when there
    /// is one), so it is there in the next run and doesn’t need to be sought again.</summary>
    private void KeepThumbnail(byte[] jpeg, string id)
    {
        lock (this.gate)
            this.thumbs[id] = jpeg;
        if (this.ThumbPath(id) is { } path)
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The file is written under a temporary name and then moved over the old one. A
                // crash while writing leaves a .tmp file, never a half-written preview under the
                // real name.
                string temporary = path + ".tmp";
                File.WriteAllBytes(temporary, jpeg);
                File.Move(temporary, path, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            } // just isn’t kept on disk.
    }

    /// <summary>The preview for a share: kept in this run first, then from the disk, then from the server when it
    /// has one (<c>GET api/uploads/&lt;id&gt;/thumb</c>, kept too), and last made again from the file this machine
    /// shared.  Null when there is no preview to show.</summary>
    public async Task<byte[]?> ThumbnailAsync(SharedFile f)
    {
        lock (this.gate)
            if (this.thumbs.TryGetValue(f.Id, out byte[]? kept))
                return kept;
        string? path = this.ThumbPath(f.Id);
        if (path is not null && File.Exists(path))
            try
            {
                byte[] data = await File.ReadAllBytesAsync(path);
                // Bytes on disk that don't look like a picture are skipped, and the preview is
                // fetched again below.
                if (IsPicture(data)) // a corrupt file on disk: asked for again below.
                {
                    lock (this.gate)
                        this.thumbs[f.Id] = data;
                    return data;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            } // not read: asked for again below.
        if (f.HasThumb && this.account is not null)
            try
            {
                (int status, byte[] data) = await this.account.CallForDataAsync("GET", $"api/uploads/{f.Id}/thumb");
                if (status is 200 && IsPicture(data))
                {
                    this.KeepThumbnail(data, f.Id);
                    return data;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        // CloudLinks maps full paths to links. This looks for the local file by its recorded link
        // so the preview can be made again from it.
        string? localFile = this.settings.CloudLinks.FirstOrDefault(kv => kv.Value == f.Url) is { Key: { } link } && File.Exists(link) ? link : null; // the file this machine shared under that link, if it is still there.
        // HasThumbnail covers the case where the preview was made and kept but the upload of it
        // failed.
        if (localFile is not null && (await this.UploadThumbnailAsync(f.Id, localFile) || this.HasThumbnail(f.Id)))
            lock (this.gate)
                return this.thumbs.GetValueOrDefault(f.Id);
        return null;
    }

    private bool HasThumbnail(string id) { lock (this.gate) return this.thumbs.ContainsKey(id); }

    /// <summary>Whether the bytes start like a jpeg, png or webp picture.</summary>
    public static bool IsPicture(byte[] data) => data.Length > 12 && (
        (data[0] == 0xFF && data[1] == 0xD8) ||
        (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G') ||
        (data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F' && data[8] == 'W'));

    /// <summary>Reads the account’s files again.  Signed out, the list, the storage in use and the links recorded
    /// on this machine are emptied.</summary>
    public async Task RefreshAsync()
    {
        // When signed out, the cached list, the usage and the recorded links are all cleared.
        // OnChange only fires if something was actually there.
        if (this.account is null || !this.account.IsSignedIn)
        {
            bool changed;
            lock (this.gate)
            {
                changed = this.files.Count > 0 || this.used != 0;
                this.files = [];
                this.used = 0;
            }
            if (this.settings.CloudLinks.Count > 0)
            {
                this.settings.CloudLinks = new Dictionary<string, string>();
                changed = true;
            }
            if (changed)
                this.OnChange?.Invoke();
            return;
        }
        int status;
        JsonObject? reply;
        try { (status, reply) = await this.account.CallAsync("GET", "api/uploads"); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { return; }
        if (status != 200)
            return;
        List<SharedFile> list = [];
        if (reply?["files"] is JsonArray array)
            foreach (JsonNode? node in array)
                if (node is JsonObject f && FileFrom(f) is { } file)
                    list.Add(file);
        lock (this.gate)
        {
            this.used = JsonRead.Int64(reply, "used") ?? 0;
            this.files = list;
        }
        this.OnChange?.Invoke();
    }

    private static SharedFile? FileFrom(JsonObject f)
    {
        // A share without an id or an absolute url can't be copied or changed, so it is left out.
        if (JsonRead.String(f, "id") is not { } id || JsonRead.String(f, "url") is not { } url || !Uri.TryCreate(url, UriKind.Absolute, out _))
            return null; // nothing to copy: not shown at all.
        return new SharedFile(id, JsonRead.String(f, "name"), url, JsonRead.Int64(f, "size") ?? 0)
        {
            Views = (int)(JsonRead.Int64(f, "views") ?? 0),
            Password = JsonRead.Bool(f, "password") ?? false,
            Expires = JsonRead.Number(f, "expiresAt") is { } seconds ? DateTime.UnixEpoch.AddSeconds(seconds) : null,
            AllowDownload = JsonRead.Bool(f, "allowDownload") ?? true,
            Type = JsonRead.String(f, "type") ?? "",
            Created = JsonRead.Number(f, "completed_at") is { } at ? DateTime.UnixEpoch.AddSeconds(at) : null,
            HasThumb = JsonRead.Bool(f, "thumb") ?? false,
        };
    }

    /// <summary>
    /// Changes a share’s password, expiry or downloading; only what is given is sent, and the list is read again
    /// after it went through.
    /// </summary>
    public async Task<bool> UpdateAsync(SharedFile file, Some<string?>? password = null, Some<DateTime?>? expires = null, bool? allowDownload = null)
    {
        JsonObject body = new();
        if (password is { } given)
            body["password"] = given.Value;
        if (expires is { } until)
        {
            // A Some holding null is sent as a JSON null, which clears the expiry. Leaving the
            // argument out sends nothing for it.
            JsonNode? seconds = until.Value is { } at ? JsonValue.Create(UnixSeconds(at)) : null;
            body["expiresAt"] = seconds;
        }
        if (allowDownload is { } open)
            body["allowDownload"] = open;
        // The body is built before the account is checked, but an empty body or a missing account
        // sends no request.
        if (this.account is null || body.Count == 0)
            return false; // nothing given, or no account: nothing to send.
        try
        {
            if ((await this.account.CallAsync("PATCH", "api/uploads/" + file.Id, body, null, "application/octet-stream", true)).Status != 204)
                return false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { return false; }
        await this.RefreshAsync();
        return true;
    }

    /// <summary>Takes a share off the account (<c>DELETE api/uploads/&lt;id&gt;</c>); after it went through, the link
    /// recorded for it and its preview are forgotten and the list is read again.  False when it didn’t go
    /// through.</summary>
    public async Task<bool> DeleteAsync(SharedFile file)
    {
        if (this.account is null || await this.StatusAsync("DELETE", "api/uploads/" + file.Id) != 204)
            return false;
        // Its recorded link no longer works: sharing that file again makes a new one.
        if (this.settings.CloudLinks.Any(kv => kv.Value == file.Url))
            this.settings.CloudLinks = this.settings.CloudLinks.Where(kv => kv.Value != file.Url).ToDictionary(kv => kv.Key, kv => kv.Value);
        lock (this.gate)
            this.thumbs.Remove(file.Id);
        if (this.ThumbPath(file.Id) is { } path)
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        await this.RefreshAsync();
        return true;
    }

    /// <summary>Whole seconds since 1970 (UTC), as the server writes dates.</summary>
    public static long UnixSeconds(DateTime d) => (long)Math.Truncate((d.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds);

    /// <summary>The account’s brand for the shared pages — name, link and colour; null when it can’t be read (or
    /// there is no account).  “Logo” says whether one is stored.</summary>
    public async Task<Brand?> BrandAsync()
    {
        if (this.account is null)
            return null;
        try
        {
            (int status, JsonObject? found) = await this.account.CallAsync("GET", "api/brand");
            if (status != 200)
                return null;
            return new Brand(JsonRead.String(found, "name"), JsonRead.String(found, "url"), JsonRead.String(found, "color"), JsonRead.Bool(found, "logo") ?? false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { return null; }
    }

    /// <summary>Keeps the account’s brand: «name», «url» and «color» as they are given.</summary>
    public async Task<bool> SaveBrandAsync(string name, string url, string color)
    {
        if (this.account is null)
            return false;
        JsonObject body = new() { ["name"] = name, ["url"] = url, ["color"] = color };
        return await this.StatusAsync("PUT", "api/brand", body, null, "application/octet-stream", true) == 204;
    }

    /// <summary>Sends a png, jpeg or webp file as the account’s logo; a file of another kind, one that can’t be
    /// read or one over <see cref="MaxLogoBytes"/> isn’t sent at all.</summary>
    public async Task<bool> UploadLogoAsync(string file)
    {
        string? type = LogoType(file);
        if (this.account is null || type is null)
            return false;
        byte[] data;
        try { data = await File.ReadAllBytesAsync(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return false; } // the picture can’t be read: nothing to send, the present one carries on.
        if (data.Length > MaxLogoBytes)
            return false;
        return await this.StatusAsync("PUT", "api/brand/logo", null, data, type, true) == 204;
    }

    /// <summary>The content type the server takes a logo as, by its extension — null for anything else, so it
    /// isn’t sent at all.</summary>
    public static string? LogoType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        _ => null,
    };

    /// <summary>The current logo itself, or nothing — when there isn’t one (404) or it doesn’t turn out to be a
    /// picture.</summary>
    public async Task<byte[]?> BrandLogoAsync()
    {
        if (this.account is null)
            return null;
        try
        {
            (int status, byte[] data) = await this.account.CallForDataAsync("GET", "api/brand/logo");
            return status is 200 && IsPicture(data) ? data : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { return null; }
    }

    /// <summary>Takes the logo off; the rest of the brand stays.</summary>
    public async Task<bool> RemoveLogoAsync() => this.account is not null && await this.StatusAsync("DELETE", "api/brand/logo") == 204;

    /// <summary>Takes the account’s brand off.</summary>
    public async Task<bool> ClearBrandAsync() => this.account is not null && await this.StatusAsync("DELETE", "api/brand") == 204;

    private async Task<int> StatusAsync(string method, string path, JsonObject? json = null, byte[]? data = null, string type = "application/octet-stream", bool withLicence = false)
    {
        // The account is only non-null here because every caller checks it first. A thrown call
        // turns into status 0, which matches none of the success codes.
        try { return (await this.account!.CallAsync(method, path, json, data, type, withLicence)).Status; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return 0; }
    }

    /// <summary>What the sharing screen says about a file: views, password, until when, no downloading.</summary>
    public static string Summary(SharedFile f, CultureInfo? culture = null)
    {
        List<string> parts = [f.Views == 1 ? "1 view" : $"{f.Views} views"];
        if (f.Password)
            parts.Add("Password");
        if (f.Expires is { } at)
            parts.Add("Expires " + DateWords.DayMonth(at.ToLocalTime(), culture ?? CultureInfo.CurrentCulture, false));
        if (!f.AllowDownload)
            parts.Add("No download");
        return string.Join(" · ", parts);
    }

    /// <summary>“Used of quota”, for the sharing screen.</summary>
    public static string Usage(long used, long quota, CultureInfo? culture = null) => Size(used, culture) + " of " + Size(quota, culture);

    /// <summary>A size as the sharing screen writes it: bytes below a kilobyte, then KB up to EB.</summary>
    public static string Size(long bytes, CultureInfo? culture = null)
    {
        CultureInfo format = culture ?? CultureInfo.CurrentCulture;
        // Below 1024 the value is written in bytes, so 1 gives "1 byte" and 1000 gives "1,000
        // bytes".
        if (Math.Abs(bytes) < 1024)
            return bytes.ToString("#,##0", format) + (Math.Abs(bytes) == 1 ? " byte" : " bytes");
        string[] units = ["KB", "MB", "GB", "TB", "PB", "EB"];
        double value = bytes / 1024d;
        int unit = 0;
        // Division stops at EB, so the unit index never runs past the end of the array.
        while (Math.Abs(value) >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }
        // Bigger units show more decimals. 1,536 bytes shows as "2 KB", since KB has no decimals,
        // while 1,572,864 shows as "1.5 MB".
        string pattern = unit switch
        {
            0 => "#,##0",
            1 => "#,##0.#",
            _ => "#,##0.##",
        };
        return value.ToString(pattern, format) + " " + units[unit];
    }

    /// <summary>One file the account has shared: the id is how it is changed or taken off; the url is what is
    /// copied and opened.</summary>
    public sealed record SharedFile(string Id, string? Name, string Url, long Size)
    {
        /// <summary>How often it has been opened.</summary>
        public int Views { get; init; }
        /// <summary>Whether a password is wanted to open it.</summary>
        public bool Password { get; init; }
        /// <summary>When it stops being available; null — never.</summary>
        public DateTime? Expires { get; init; }
        /// <summary>Whether the file can be pulled down, or only looked at.</summary>
        public bool AllowDownload { get; init; } = true;
        /// <summary>The content type of the file.</summary>
        public string Type { get; init; } = "";
        /// <summary>When its upload was completed; null when the list doesn’t say.</summary>
        public DateTime? Created { get; init; }
        /// <summary>Whether the server has a preview for it.</summary>
        public bool HasThumb { get; init; }
        /// <summary>Whether it is a video.</summary>
        public bool IsVideo => Type.StartsWith("video/", StringComparison.Ordinal);
    }

    /// <summary>The result of sharing a file under the account.</summary>
    public abstract record Outcome
    {
        /// <summary>The link is given — a new file, or one this machine already shared.</summary>
        public sealed record Shared(string Url) : Outcome;
        /// <summary>Not signed in, or the plan doesn’t allow it.</summary>
        public sealed record Locked(LicenceFeature Feature) : Outcome;
        /// <summary>The account’s storage is full (413).</summary>
        public sealed record Full(long Used, long Quota) : Outcome;
        /// <summary>The file is over the server’s size.</summary>
        public sealed record TooLarge() : Outcome;
        /// <summary>Too many uploads today (the server’s order cap).</summary>
        public sealed record DailyLimit() : Outcome;
        /// <summary>Too many requests for now (429).</summary>
        public sealed record SlowDown() : Outcome;
        /// <summary>Not a kind of file the server takes, or an empty file.</summary>
        public sealed record Unsupported() : Outcome;
        /// <summary>It didn’t go through; try again.</summary>
        public sealed record Failed() : Outcome;
    }

    /// <summary>The account’s brand for the shared pages: the name, where it links to and the colour
    /// (<c>#RRGGBB</c>); “Logo” says whether a logo is stored (<see cref="BrandLogoAsync"/> fetches it).</summary>
    public sealed record Brand(string? Name = null, string? Url = null, string? Color = null, bool Logo = false);
}
