using Clap.Core;
using Clap.Media.Recording;
using Info = Clap.Core.RecordingProject.Info;

namespace Clap.Media.Tests;

public sealed class PlacedRecordingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, and Dispose deletes it.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "clap-placed-" + Guid.NewGuid().ToString("N"));

    public PlacedRecordingTests()
    {
        Directory.CreateDirectory(_root);
        // The log is written inside the root so that it goes with it.
        Clap.Platform.Log.FilePath = Path.Combine(_root, "Clap.log");
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void AStoppedPlacingLeavesTheRecordingAsItWasAndUnfinished()
    {
        var captures = Directory.CreateDirectory(Path.Combine(_root, "Captures")).FullName;
        var recording = Path.Combine(captures, "Recording.mp4");
        var project = RecordingProject.Create(null, Path.Combine(_root, "Projects"));
        UnfinishedRecordingTests.WriteRecording(recording, project.Id);
        // Kept so the recording can be shown to be unchanged byte for byte.
        var before = File.ReadAllBytes(recording);
        project.Write(new Info(null, recording, null, null, null, true, null,
            new Info.UnfinishedInfo(64, 64, 60, 1_000_000, pointerFrom: 0)));
        var geometry = new RecordingGeometry
        {
            Kind = RecordingGeometry.GeometryKind.Display, Area = new CGRect(0, 0, 64, 64),
            VideoWidth = 64, VideoHeight = 64, BackingScale = 1,
        };
        var pointer = new PlacedRecording.PointerFile(PointerTrack.Build(new InputLog(), geometry, 0, 1),
            project.CursorsFolder, 1);
        // Clap going away before the making began.
        var making = new PlacedRecording.Making();
        // Stopped before Make is called, so no making should happen.
        making.Stop();

        var answers = new List<string?>();
        using var done = new ManualResetEventSlim();
        PlacedRecording.Make(recording, project, null, null, pointer, 1, new CGSize(64, 64), 60,
            1_000_000, making, true, null, why => { lock (answers) answers.Add(why); done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
        // A short wait lets any second call arrive before checking there was only one.
        Thread.Sleep(100);

        // Told once, without a reason since it was asked to stop; nothing made is left behind.
        Assert.Equal([$"ApplyAlert: Leave {ProjectLink.Fullname(project.Id)} the pointer drawn in"], answers);
        Assert.Equal(before, File.ReadAllBytes(recording));
        // Captures holds only the recording: no temporary or output file is left.
        Assert.Equal([recording], Directory.GetFileSystemEntries(captures));
        // The project still records the recording as unfinished.
        Assert.NotNull(project.ReadInfo()!.Value.Unfinished);
    }
}
