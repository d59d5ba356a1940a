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
}
