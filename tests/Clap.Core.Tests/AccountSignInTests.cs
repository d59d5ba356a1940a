using System.Diagnostics;
using System.Net;
using Clap.Core;

namespace Clap.Core.Tests;

public class AccountSignInTests
{
    private sealed class MemorySecretStore : ISecretStore
    {
        public byte[]? Data;
        public byte[]? Read() => Data;
        public bool Write(byte[]? data) { Data = data; return true; }
    }

    /// A refused connection is no response: -1 (offline, retryable), never a throw.
    [Fact]
    public async Task AnUnreachableServiceIsOfflineNotAnException()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var transport = new HttpAccountTransport();
        var (body, status) = await transport.SendAsync(new AccountRequest("GET", $"http://localhost:{port}/api/licence", new Dictionary<string, string>()));
        Assert.Equal(-1, status);
        Assert.Empty(body);
    }

    /// Sign-in against the service stand-in (stubs/ClapService, built beside the tests) on a free loopback port:
    /// the browser's connect page, the code handed back, no licence, an analytics batch, sign-out.
    [Fact]
    public async Task SignInThroughTheConnectPageEndsSignedInWithNoLicence()
    {
        var data = Directory.CreateTempSubdirectory("clap-service-").FullName;
        using var service = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            [Path.Combine(AppContext.BaseDirectory, "ClapService.dll"), "--port", "0", "--data", data])
            { RedirectStandardOutput = true })!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        async Task<string> PrintedAsync(string start)
        {
            while (await service.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
                if (line.StartsWith(start, StringComparison.Ordinal)) return line;
            throw new EndOfStreamException(start);
        }
        try
        {
            // The three variables it prints are what a development build reads.
            var env = new Dictionary<string, string>();
            foreach (var name in new[] { "CLAP_SERVICE_URL=", "CLAP_SERVICE_ENV=", "CLAP_SERVICE_PUBLIC_KEY=" })
                env[name.TrimEnd('=')] = (await PrintedAsync(name))[name.Length..];
            var choice = ServiceConfig.Resolve(null, name => env.GetValueOrDefault(name));
            Assert.NotNull(choice.Service);
            using var transport = new HttpAccountTransport();
            var store = new MemorySecretStore();
            var account = new Account(choice.Service, "PC-1", "Test PC", store, transport);

            // The browser: the connect page's form, sent with an email, answers with the clap://auth link.
            var connect = account.BeginSignIn();
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            Assert.Contains("<form", await browser.GetStringAsync(connect));
            var form = new Uri(connect).Query.TrimStart('?').Split('&').Select(p => p.Split('='))
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            form["email"] = "reader@example.com";
            using var answer = await browser.PostAsync(connect.Split('?')[0], new FormUrlEncodedContent(form));
            Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
            var callback = AuthCallback.FromUrl(answer.Headers.Location!.OriginalString);
            Assert.NotNull(callback);

            Assert.IsType<Account.SignInResult.SignedIn>(await account.CompleteAsync(callback));
            Assert.Equal("reader@example.com", account.Email);
            Assert.NotNull(store.Data);
            // The licence check is refused: signed in, with no licence.
            Assert.IsType<Account.Refresh.Unavailable>(await account.RefreshLicenceAsync());
            Assert.Null(account.Licence);
            Assert.True(account.IsSignedIn);

            // One analytics batch, sent to the relay as the app sends it, is accepted and logged.
            var analytics = new Analytics(new Settings(new MemorySettingsStore()), AnalyticsDevice.Default)
                { Account = () => account.CurrentSession?.UserID };
            using var relay = new HttpClient();
            analytics.Start(async body =>
            {
                using var content = new ByteArrayContent(body);
                content.Headers.ContentType = new("application/json");
                using var response = await relay.PostAsync(Analytics.RelayUrl(choice.Service.Url), content);
                return response.StatusCode == HttpStatusCode.OK;
            });
            analytics.Capture("signed in", new Dictionary<string, object> { ["where"] = "app" });
            await analytics.Flush()!;
            Assert.Empty(analytics.Waiting);
            Assert.Contains("\"signed in\"", await File.ReadAllTextAsync(Path.Combine(data, "analytics.log")));

            // Sign-out forgets the sign-in here and ends the session at the service.
            await account.SignOutAsync();
            Assert.False(account.IsSignedIn);
            Assert.Null(store.Data);
            Assert.Equal("signed out: reader@example.com", await PrintedAsync("signed out:"));
        }
        finally
        {
            service.Kill(true);
            await service.WaitForExitAsync();
            Directory.Delete(data, true);
        }
    }
}
