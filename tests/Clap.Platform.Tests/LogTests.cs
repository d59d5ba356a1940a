namespace Clap.Platform.Tests;

public class LogTests
{
    [Fact]
    public void LinesGoToTheFileWithLevelAndArea()
    {
        using var dir = new TempFolder();
        Log.FilePath = Path.Combine(dir.Path, "Logs", "Clap.log");
        Log.Info("cards", "card shown");
        Log.Error("overlay", "render failed", new InvalidOperationException("device lost"));

        var lines = File.ReadAllLines(Log.FilePath);
        Assert.Contains(lines, l => l.EndsWith("INFO [cards] card shown"));
        Assert.Contains(lines, l => l.Contains("ERROR [overlay] render failed: System.InvalidOperationException: device lost"));
    }

    [Fact]
    public void AFullFileIsMovedAsideBeforeTheNextLine()
    {
        using var dir = new TempFolder();
        Log.FilePath = Path.Combine(dir.Path, "Clap.log");
        File.WriteAllText(Log.FilePath, new string('x', (int)Log.MaxBytes + 1));

        Log.Warn("tray", "keep visible");

        Assert.True(new FileInfo(Path.Combine(dir.Path, "Clap.1.log")).Length > Log.MaxBytes);
        Assert.DoesNotContain("xxxx", File.ReadAllText(Log.FilePath));
        Assert.Contains("WARN [tray] keep visible", File.ReadAllText(Log.FilePath));
    }
}
