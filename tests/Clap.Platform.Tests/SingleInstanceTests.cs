namespace Clap.Platform.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void OnlyTheFirstLaunchOfAnIdIsFirst()
    {
        // A fresh id per run, so no other run can already hold it.
        string id = "test-" + Guid.NewGuid().ToString("N");
        using var first = new SingleInstance(id);
        using var second = new SingleInstance(id);

        Assert.True(first.IsFirst);
        Assert.False(second.IsFirst);
    }
}
