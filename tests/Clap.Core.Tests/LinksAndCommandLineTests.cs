using Clap.Core;

namespace Clap.Core.Tests;

public class LinksAndCommandLineTests
{
    [Fact]
    public void HelpPrintsTheReferenceAndSettingsAreOnlyMadeWhenAsked()
    {
        var output = new StringWriter();
        var asked = false;
        // --help wins over --settings, so the settings callback must not run.
        Assert.Equal(0, CommandLineHelp.Run(["--help", "--settings"], output, () => { asked = true; return "{}"; }));
        Assert.Contains("clap://capture/screen", output.ToString());
        Assert.False(asked);

        // An argument this code doesn't handle gives null, and the throwing callback proves
        // settings are never built for it.
        Assert.Null(CommandLineHelp.Run(["--open"], new StringWriter(), () => throw new InvalidOperationException()));
        var settings = new StringWriter();
        Assert.Equal(0, CommandLineHelp.Run(["--settings"], settings, () => "{\"a\":1}"));
        // Only the callback's JSON is printed; Trim allows a trailing line break.
        Assert.Equal("{\"a\":1}", settings.ToString().Trim());
    }

    [Fact]
    public void ClapLinksParse()
    {
        Assert.Equal(new URLCommand.Capture(CaptureKind.Screen), URLCommand.Parse("clap://capture/screen"));
        // The scheme and host match in any case, and "scrolling" is the link name for
        // ScrollingArea.
        Assert.Equal(new URLCommand.Capture(CaptureKind.ScrollingArea), URLCommand.Parse("CLAP://Capture/Scrolling"));
        Assert.IsType<URLCommand.StopRecording>(URLCommand.Parse("clap://record/stop"));
        Assert.Equal(new URLCommand.OpenSettings(SettingsPane.Sharing), URLCommand.Parse("clap://settings/sharing"));
        Assert.Equal(new URLCommand.OpenSettings(null), URLCommand.Parse("clap://settings"));
        // %2B decodes to +, so the keys arrive as ctrl+shift+r.
        Assert.Equal(new URLCommand.Shortcut("region", "ctrl+shift+r"), URLCommand.Parse("clap://shortcut/region?keys=ctrl%2Bshift%2Br"));
        // A named but unknown pane, a stray path after scratch and another scheme are not ours.
        Assert.Null(URLCommand.Parse("clap://settings/nowhere"));
        Assert.Null(URLCommand.Parse("clap://scratch/open"));
        Assert.Null(URLCommand.Parse("https://capture/screen"));
        // A name with no = reads as an empty value, and the pairs keep their order.
        var set = Assert.IsType<URLCommand.Set>(URLCommand.Parse("clap://set?delay=3&sound"));
        Assert.Equal([("delay", "3"), ("sound", "")], set.Pairs.Select(p => (p.Name, p.Value)));
    }

    [Fact]
    public void EveryCaptureKindHasOneLinkNameThatReadsBack()
    {
        // Only ScratchPad among kinds named "scratch" is checked, since one name can read back to
        // just one kind; upper-casing checks that the lookup ignores case.
        foreach (var kind in CaptureKindExtensions.AllCases.Where(k => k.LinkName() != "scratch" || k == CaptureKind.ScratchPad))
            Assert.Equal(kind, CaptureKindLinkNames.FromLinkName(kind.LinkName().ToUpperInvariant()));
    }

    [Fact]
    public void SettingsPrintsTheScratchPadsShortcutAndALinkChangesIt()
    {
        var settings = new Settings(new MemorySettingsStore());
        var shortcuts = new Shortcuts(settings);
        string Scratch()
        {
            var output = new StringWriter();
            CommandLineHelp.Run(["--settings"], output, () => PublicSettings.Json(settings, shortcuts, "test"));
            return System.Text.Json.Nodes.JsonNode.Parse(output.ToString())!["shortcuts"]!["scratch"]!.GetValue<string>();
        }
        Assert.Equal("ctrl+shift+0", Scratch());
        // An unencoded + stays a plus here, not a space.
        Assert.IsType<LinkOutcome<string>.Success>(URLCommand.Parse("clap://shortcut/scratch?keys=ctrl+alt+p")!.Change(settings, shortcuts));
        Assert.Equal("ctrl+alt+p", Scratch());
    }

    [Fact]
    public void AuthCallbackTakesOnlyTokensOfOurs()
    {
        // When code repeats, the first value is taken.
        Assert.Equal(new AuthCallback("ab-1", "x_2"), AuthCallback.FromUrl("clap://auth?code=ab-1&state=x_2&code=zz"));
        // An encoded space in the code is refused, and so is any host but auth.
        Assert.Null(AuthCallback.FromUrl("clap://auth?code=a%20b&state=x"));
        Assert.Null(AuthCallback.FromUrl("clap://other?code=a&state=b"));
    }

    [Fact]
    public void ShortcutPressesFollowWhatIsRunning()
    {
        var idle = new CaptureRules.State();
        // A press starts a capture when idle, cancels or stops one of the same kind already
        // running, and does nothing while a grab is under way.
        Assert.Equal([new CaptureStep.Start(CaptureKind.Region)], CaptureRules.Steps(CaptureKind.Region, idle));
        Assert.Equal([new CaptureStep.CancelSelection()], CaptureRules.Steps(CaptureKind.Region, idle with { Selecting = CaptureKind.Region }));
        Assert.Equal([new CaptureStep.StopRecording()], CaptureRules.Steps(CaptureKind.RecordScreen, idle with { Recorder = CaptureRules.Recorder.Recording }));
        Assert.Equal([new CaptureStep.CancelScrolling()], CaptureRules.Steps(CaptureKind.ScrollingArea, idle with { ScrollingBusy = true }));
        Assert.Empty(CaptureRules.Steps(CaptureKind.Screen, idle with { Grabbing = true }));
    }
}
