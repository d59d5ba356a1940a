using System.Text.Json.Nodes;

namespace Clap.Platform.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void ValuesSurviveIntoANewStore_AndNullRemovesAKey()
    {
        using var dir = new TempFolder();
        string path = dir.File("settings.json");
        using (var store = new JsonFileSettingsStore(path))
        {
            store.Set("theme", JsonValue.Create("dark"));
            store.Set("size", new JsonObject { ["w"] = 3 });
            store.Set("gone", JsonValue.Create(true));
            store.Set("gone", null);
        }

        using var reopened = new JsonFileSettingsStore(path);
        Assert.Equal("dark", reopened.Get("theme")!.GetValue<string>());
        Assert.Equal(3, reopened.Get("size")!["w"]!.GetValue<int>());
        Assert.Null(reopened.Get("gone"));
    }

    [Fact]
    public void ReturnedValuesAreCopies()
    {
        using var dir = new TempFolder();
        using var store = new JsonFileSettingsStore(dir.File("settings.json"));
        var value = new JsonObject { ["a"] = 1 };
        store.Set("k", value);
        value["a"] = 2;
        store.Get("k")!["a"] = 3;
        Assert.Equal(1, store.Get("k")!["a"]!.GetValue<int>());
    }

    [Fact]
    public void AnUnreadableFileReadsAsNoSettings_AndTheNextSetRewritesIt()
    {
        using var dir = new TempFolder();
        string path = dir.File("settings.json");
        File.WriteAllText(path, "{ not json");
        using (var store = new JsonFileSettingsStore(path))
        {
            Assert.Null(store.Get("anything"));
            store.Set("k", JsonValue.Create(5));
        }
        Assert.Equal(5, JsonNode.Parse(File.ReadAllText(path))!["k"]!.GetValue<int>());
    }

    [Fact]
    public void AChangeWrittenByAnotherStoreIsAnnouncedAndRead()
    {
        using var dir = new TempFolder();
        string path = dir.File("settings.json");
        using var app = new JsonFileSettingsStore(path);
        using var host = new JsonFileSettingsStore(path);
        using var seen = new ManualResetEventSlim();
        var keys = new List<string>();
        app.Changed += key => { lock (keys) keys.Add(key); seen.Set(); };

        host.Set("shortcut", JsonValue.Create("Ctrl+Shift+0"));

        Assert.True(seen.Wait(TimeSpan.FromSeconds(10)), "no change announced");
        lock (keys) Assert.Equal(["shortcut"], keys.Distinct());
        Assert.Equal("Ctrl+Shift+0", app.Get("shortcut")!.GetValue<string>());
    }
}
