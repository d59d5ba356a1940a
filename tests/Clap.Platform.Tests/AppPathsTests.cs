namespace Clap.Platform.Tests;

public class AppPathsTests
{
    [Fact]
    public void AppDataLivesInOneClapFolder()
    {
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clap");
        Assert.Equal(local, AppPaths.Local);
        Assert.All(new[] { AppPaths.HostFolder, AppPaths.ScratchPad, AppPaths.Projects, AppPaths.Presets,
                           AppPaths.Backgrounds, AppPaths.Models, AppPaths.Thumbnails, AppPaths.Logs },
            folder => Assert.Equal(local, Path.GetDirectoryName(folder)));
    }

    [Fact]
    public void EnsureCreatesTheFolderAndReturnsIt()
    {
        using var dir = new TempFolder();
        string nested = Path.Combine(dir.Path, "a", "b");
        Assert.Equal(nested, AppPaths.Ensure(nested));
        Assert.True(Directory.Exists(nested));
        Assert.Equal(nested, AppPaths.Ensure(nested));
    }
}
