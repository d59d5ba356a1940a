using Clap.Core;
using Clap.Platform.Chrome;

namespace Clap.Platform.Tests;

public class ChromeSideTests
{
    /// <summary>
    /// Windows command-line splitting: quote only when needed, and escape each quote. Backslashes
    /// are doubled only where they come right before a quote, as with the trailing one before the
    /// closing quote.
    /// </summary>
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("", "\"\"")]
    [InlineData("two words", "\"two words\"")]
    [InlineData(@"C:\Program Files\", "\"C:\\Program Files\\\\\"")]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    [InlineData(@"a\\""b", "\"a\\\\\\\\\\\"b\"")]
    public void QuoteSurvivesCommandLineSplitting(string arg, string quoted) =>
        Assert.Equal(quoted, ProcessFacts.Quote(arg));

    [Fact]
    public void KeyPresserLetsForeignModifiersUpThenNestsTheShortcut()
    {
        var shortcut = KeyShortcut.Parse("Ctrl+Shift+0")!;
        // Alt is held and isn't part of the shortcut; Ctrl is held and is.
        var held = new HashSet<int> { 0x12, 0x11 };

        // held.Contains tells which keys are down now.
        var sequence = KeyPresser.Sequence(shortcut, held.Contains);

        // Alt goes up first and is not pressed again. Ctrl, though held, goes down, then Shift and
        // 0, and they come up in reverse order.
        Assert.Equal(
            [(0x12, false), (0x11, true), (0x10, true), ('0', true), ('0', false), (0x10, false), (0x11, false)],
            sequence);
    }

    [Fact]
    public void KeyPresserCountsTheRightWinKeyAsTheShortcutsWin()
    {
        var shortcut = KeyShortcut.Parse("Command+Shift+K")!;
        // 0x5C, the right Win key, is held. It counts as the shortcut's Win, so it is never
        // released.
        var sequence = KeyPresser.Sequence(shortcut, vk => vk == 0x5C);
        Assert.DoesNotContain((0x5C, false), sequence);
    }

    [Fact]
    public void FirstTokenReadsAQuotedOrBarePath()
    {
        // A quoted path ends at its closing quote, a bare one at the first space.
        Assert.Equal(@"C:\Apps\Clap\Clap.exe", ClapApp.FirstToken("\"C:\\Apps\\Clap\\Clap.exe\" \"%1\""));
        Assert.Equal(@"C:\Clap.exe", ClapApp.FirstToken(@"C:\Clap.exe %1"));
        // An unclosed quote or only spaces gives null.
        Assert.Null(ClapApp.FirstToken("\"unclosed"));
        Assert.Null(ClapApp.FirstToken("   "));
    }

    /// <summary>
    /// In-memory registry with values keyed by key and name.
    /// </summary>
    private sealed class Registry : INativeHostRegistry
    {
        public readonly Dictionary<(string, string), string> Values = new();
        public string? Get(string key, string name) => Values.GetValueOrDefault((key, name));
        public void Set(string key, string name, string manifestPath) => Values[(key, name)] = manifestPath;
        public void Remove(string key, string name) => Values.Remove((key, name));
    }

    [Fact]
    public void HostInstallCopiesOnlyChangedBytesAndUninstallUndoesIt()
    {
        using var app = new TempFolder();
        using var data = new TempFolder();
        File.WriteAllBytes(app.File(HostInstaller.HostFileName), [1, 2, 3]);
        var registry = new Registry();

        var first = HostInstaller.Install(app.Path, data.Path, registry);
        var again = HostInstaller.Install(app.Path, data.Path, registry);

        Assert.True(first.Copied);
        // The second install finds the same bytes and copies nothing.
        Assert.False(again.Copied);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(first.HostPath));
        Assert.NotEmpty(registry.Values);

        HostInstaller.Uninstall(data.Path, registry, TimeSpan.Zero);
        Assert.Empty(registry.Values);
        // Uninstall removes the registry entries and the host's folder.
        Assert.False(Directory.Exists(Path.GetDirectoryName(first.HostPath)));
    }

    [Fact]
    public void HostInstallWithoutAHostInTheAppFolderFails()
    {
        using var app = new TempFolder();
        using var data = new TempFolder();
        // There is no host file in the app folder.
        Assert.Throws<FileNotFoundException>(() => HostInstaller.Install(app.Path, data.Path, new Registry()));
    }

    /// <summary>
    /// No learned shortcuts, so the defaults apply.
    /// </summary>
    private static readonly Dictionary<string, string> NoneLearned = new();

    [Fact]
    public void ChromeStartPressesTheDefaultShortcutForAScrollingVideo()
    {
        var step = ChromeStart.Decide(CaptureKind.ScrollingVideo, NoneLearned, running: false, chromeInFront: true, []);
        var press = Assert.IsType<ChromeStart.Step.Press>(step);
        Assert.Equal(ChromeStart.DefaultVideoShortcut, press.Shortcut);
        // The default video shortcut is Alt+Shift+0.
        Assert.Equal(new KeyShortcut('0', KeyModifiers.Alt | KeyModifiers.Shift), press.Key);
        Assert.False(press.StepAside);
    }

    [Fact]
    public void ChromeStartDecisionsOtherThanPressing()
    {
        // A running capture is cancelled.
        Assert.IsType<ChromeStart.Step.CancelRunning>(
            ChromeStart.Decide(CaptureKind.ScrollingArea, NoneLearned, running: true, chromeInFront: false, []));
        // With Chrome not in front, the user is told where scrolling captures happen.
        var away = Assert.IsType<ChromeStart.Step.Tell>(
            ChromeStart.Decide(CaptureKind.ScrollingArea, NoneLearned, running: false, chromeInFront: false, []));
        Assert.Equal("Scrolling captures happen in Google Chrome", away.Notice.Title);
        var cleared = Assert.IsType<ChromeStart.Step.Tell>(ChromeStart.Decide(CaptureKind.ScrollingArea,
            new Dictionary<string, string> { ["capture-page"] = "" }, false, true, []));
        Assert.Contains("no shortcut", cleared.Notice.Title);
        // A learned key that it will not press is shown to the user instead.
        var unpressable = Assert.IsType<ChromeStart.Step.Tell>(ChromeStart.Decide(CaptureKind.ScrollingArea,
            new Dictionary<string, string> { ["capture-page"] = "F5" }, false, true, []));
        Assert.Equal("Start it in Chrome: press F5", unpressable.Notice.Title);
    }

    [Fact]
    public void ChromeStartStepsAsideWhenClapOwnsTheSameKeys()
    {
        // Clap holds Ctrl+Shift+0 itself, the same keys the press uses, so the press is marked to
        // step aside.
        var step = ChromeStart.Decide(CaptureKind.ScrollingArea, NoneLearned, false, true,
            [new KeyCombo('0', KeyModifiers.Control | KeyModifiers.Shift)]);
        Assert.True(Assert.IsType<ChromeStart.Step.Press>(step).StepAside);
    }
}
