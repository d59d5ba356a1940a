using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Clap.Core;

namespace ClapHost.Tests;

public class HostTests
{
    // Native messaging: a 4-byte little-endian length, then that many bytes of UTF-8 JSON.
    static void Send(Stream stdin, JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        stdin.Write(header);
        stdin.Write(bytes);
        stdin.Flush();
    }

    static JsonObject? Receive(Stream stdout)
    {
        var header = new byte[4];
        if (stdout.ReadAtLeast(header, 4, throwOnEndOfStream: false) < 4) return null;
        var bytes = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        stdout.ReadExactly(bytes);
        return (JsonObject)JsonNode.Parse(bytes)!;
    }

    // As Chrome starts it: the host, then the calling extension's origin. Its app-data folder is
    // home/Clap (LOCALAPPDATA on Windows; here the app-data root is missing, so relative to home).
    static Process Start(string home)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = home,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ClapHost.dll"));
        start.ArgumentList.Add($"chrome-extension://{HostManifest.ExtensionIds[0]}/");
        start.Environment["HOME"] = home;
        start.Environment["LOCALAPPDATA"] = home;
        // A refusal starts Clap on Windows; a CLAP_APP_EXE that doesn't exist keeps an installed one from opening.
        start.Environment["CLAP_APP_EXE"] = Path.Combine(home, "Clap.exe");
        foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_PICTURES_DIR" })
            start.Environment.Remove(name);
        return Process.Start(start)!;
    }

    [Fact]
    public void HostSharesTheAppsSettings()
    {
        var home = Directory.CreateTempSubdirectory("claphost-").FullName;
        var file = Path.Combine(home, "Clap", "settings.json");
        Directory.CreateDirectory(Path.Combine(home, "Clap"));
        File.WriteAllText(file, """{ "videoQuality": "4k" }""");
        try
        {
            using (var host = Start(home))
            {
                var stdin = host.StandardInput.BaseStream;
                var stdout = host.StandardOutput.BaseStream;
                // The extension reports its shortcuts in hello and is told the app's quality.
                Send(stdin, new JsonObject
                {
                    ["type"] = "hello", ["protocol"] = ChromeProtocol.ProtocolVersion,
                    ["shortcuts"] = new JsonObject { ["scroll"] = "Alt+Shift+S" },
                });
                Assert.Equal("4k", (string?)Receive(stdout)!["settings"]!["quality"]);
                Send(stdin, new JsonObject { ["type"] = "setSettings", ["id"] = "s", ["settings"] = new JsonObject { ["speed"] = "slow" } });
                Assert.Equal("slow", (string?)Receive(stdout)!["settings"]!["speed"]);
                stdin.Close();
                Assert.True(host.WaitForExit(30_000), "the host did not end when its input closed");
            }
            using var store = new Clap.Platform.JsonFileSettingsStore(file);
            var settings = new Settings(store);
            Assert.Equal(ScrollVideoSpeed.Slow, settings.ScrollVideoSpeed);
            Assert.Equal(VideoQuality.K4, settings.VideoQuality);
            Assert.Equal("Alt+Shift+S", settings.ChromeShortcuts["scroll"]);
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task HostAnswersHelloAndRefusesAScrollCaptureWithoutALicence()
    {
        // The host runs in a home of its own, so the captures folder it makes (Pictures/Clap) is thrown away.
        var home = Directory.CreateTempSubdirectory("claphost-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Pictures"));
        try
        {
            using var host = Start(home);
            var errors = host.StandardError.ReadToEndAsync();
            var stdin = host.StandardInput.BaseStream;
            var stdout = host.StandardOutput.BaseStream;

            Send(stdin, new JsonObject { ["type"] = "hello", ["protocol"] = ChromeProtocol.ProtocolVersion });
            var hello = Receive(stdout)!;
            Assert.Equal("hello", (string?)hello["type"]);
            Assert.Equal(ChromeProtocol.ProtocolVersion, (int?)hello["protocol"]);
            Assert.Null(hello["error"]);
            Assert.NotNull(hello["settings"] as JsonObject);

            // A two-frame scroll capture: begin, frames at scroll positions 0 and 100 (their pictures are
            // never read once the capture is refused), end.
            Send(stdin, new JsonObject
            {
                ["type"] = "begin", ["id"] = "scroll-1",
                ["crop"] = new JsonObject { ["x"] = 0, ["y"] = 0, ["w"] = 200, ["h"] = 150 },
                ["viewport"] = new JsonObject { ["w"] = 200, ["h"] = 150 },
            });
            foreach (var (pos, index) in new[] { (0, 0), (100, 1) })
                Send(stdin, new JsonObject
                {
                    ["type"] = "frame", ["id"] = "scroll-1", ["pos"] = pos, ["index"] = index,
                    ["scrollHeight"] = 250, ["png"] = "",
                });
            Send(stdin, new JsonObject { ["type"] = "end", ["id"] = "scroll-1", ["ended"] = "end" });
            stdin.Close();

            // No key exists, so the licence check refuses the capture when it begins, and its
            // frames and end get no answer at all.
            var refusal = Receive(stdout)!;
            Assert.Equal("error", (string?)refusal["type"]);
            Assert.Equal("scroll-1", (string?)refusal["id"]);
            Assert.Equal("all-access", (string?)refusal["code"]);
            Assert.Equal(ChromeProtocol.AllAccessMessage, (string?)refusal["message"]);
            Assert.Null(Receive(stdout));

            Assert.True(host.WaitForExit(30_000), "the host did not end when its input closed");
            Assert.Equal(0, host.ExitCode);
            Assert.Contains("refused scroll-1", await errors);
            Assert.True(Directory.Exists(Path.Combine(home, "Pictures", "Clap")));
            Assert.Empty(Directory.GetFiles(home, "*", SearchOption.AllDirectories));
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }
}
