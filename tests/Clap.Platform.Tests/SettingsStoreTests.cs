using System.Text.Json.Nodes;

namespace Clap.Platform.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void ValuesSurviveIntoANewStore_AndNullRemovesAKey()
    {
        using var dir = new TempFolder();
        string path = dir.File("settings.json");
        // The first store is disposed before the second opens, so the asserts read only what
        // reached the file.
        using (var store = new JsonFileSettingsStore(path))
        {
            store.Set("theme", JsonValue.Create("dark"));
            store.Set("gone", JsonValue.Create(true));
            store.Set("gone", null);
        }

        using var reopened = new JsonFileSettingsStore(path);
        Assert.Equal("dark", reopened.Get("theme")!.GetValue<string>());
        Assert.Null(reopened.Get("gone"));
    }

    [Fact]
    public void AnUnreadableFileReadsAsNoSettings_AndTheNextSetRewritesIt()
    {
        using var dir = new TempFolder();
        string path = dir.File("settings.json");
        // Malformed JSON on disk must read as no settings rather than throw.
        File.WriteAllText(path, "{ not json");
        using (var store = new JsonFileSettingsStore(path))
        {
            Assert.Null(store.Get("anything"));
            store.Set("k", JsonValue.Create(5));
        }
        // Parsed straight from disk to show the Set replaced the broken text with valid JSON.
        Assert.Equal(5, JsonNode.Parse(File.ReadAllText(path))!["k"]!.GetValue<int>());
    }
}
