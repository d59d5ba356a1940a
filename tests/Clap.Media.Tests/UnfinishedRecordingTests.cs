using System.Buffers.Binary;
using Clap.Core;
using Clap.Core.Mp4;
using Clap.Media.Recording;
using Info = Clap.Core.RecordingProject.Info;

namespace Clap.Media.Tests;

/// What a capture left unfinished, picked up from a made-up project folder the way a launch does.
public sealed class UnfinishedRecordingTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "clap-unfinished-" + Guid.NewGuid().ToString("N"));
    string Projects => Path.Combine(_root, "Projects");
    string Captures => Path.Combine(_root, "Captures");

    public UnfinishedRecordingTests()
    {
        Directory.CreateDirectory(Projects);
        Directory.CreateDirectory(Captures);
        Clap.Platform.Log.FilePath = Path.Combine(_root, "Clap.log");
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// A one-second recording of the project, its index (moov) after its media the way a
    /// recording tagged in place leaves it.
    internal static void WriteRecording(string path, Guid project)
    {
        var made = path + ".made";
        using (var muxer = new Mp4H264Muxer(made, 64, 64, [1, 0x64, 0, 0x1f, 0xff, 0xe0, 0]))
        {
            for (int i = 0; i < 30; i++) muxer.Append(new byte[100 + i], 2000, i == 0);
            muxer.Finish([Mp4Metadata.SoftwareBox(ProjectLink.Software(project))]);
        }
        var tops = Mp4File.ReadTopLevel(made);
        var moov = Mp4File.ReadMoov(made);
        var mdat = tops.Single(b => b.Type == "mdat");
        var bytes = File.ReadAllBytes(made);
        // Moving the index behind the media moves the media forward by the index's size.
        var stco = moov.Descendants().Single(b => b.Type == "stco").Payload;
        for (int at = 8; at < stco.Length; at += 4)
            BinaryPrimitives.WriteUInt32BigEndian(stco.AsSpan(at),
                BinaryPrimitives.ReadUInt32BigEndian(stco.AsSpan(at)) - (uint)moov.Size);
        using (var file = File.Create(path))
        {
            file.Write(bytes, 0, (int)tops[0].Size);
            file.Write(bytes, (int)mdat.Offset, (int)mdat.Size);
            moov.WriteTo(file);
        }
        File.Delete(made);
    }

    RecordingProject Project(string original, Info.UnfinishedInfo unfinished)
    {
        var project = RecordingProject.Create(null, Projects);
        project.Write(new Info(null, original, null, null, null, null, null, unfinished));
        return project;
    }

    static void Resume(UnfinishedRecordings recordings, string root)
    {
        recordings.Resume(root);
        for (int i = 0; i < 500 && !recordings.IsIdle; i++) Thread.Sleep(20);
        Assert.True(recordings.IsIdle);
    }

    [Fact]
    public void ARecordingWhoseIndexIsLeftBehindGetsItMovedToTheFront()
    {
        var original = Path.Combine(Captures, "Recording.mp4");
        var project = Project(original, new Info.UnfinishedInfo(indexOnly: true));
        WriteRecording(original, project.Id);
        var size = new FileInfo(original).Length;
        Assert.True(Mp4File.MoovIsAfterMedia(original));

        Resume(new UnfinishedRecordings(), Projects);

        Assert.False(Mp4File.MoovIsAfterMedia(original));
        Assert.Equal(size, new FileInfo(original).Length);
        Assert.Equal(30, Mp4File.ReadTracks(original).Single().Samples.Count);
        // Still this project's recording, finished, and no scratch copy left beside it.
        Assert.True(RecordingDocument.IsRecording(original, project.Id, Playback.EditorMedia.Shared));
        Assert.Null(project.ReadInfo()!.Value.Unfinished);
        Assert.Equal([original], Directory.GetFileSystemEntries(Captures));
    }

    [Fact]
    public void AScreenLeftInTheProjectIsPlacedButNeverOverAnotherFile()
    {
        // Free to be placed: it moves to where the recording belongs (what follows, reading its
        // length, needs Windows).
        var free = Path.Combine(Captures, "Free.mp4");
        var placed = Project(free, new Info.UnfinishedInfo(64, 64, 60, 1_000_000));
        WriteRecording(placed.ScreenPath, placed.Id);
        // Taken: something else has that name now, and it stays as it is.
        var taken = Path.Combine(Captures, "Taken.mp4");
        File.WriteAllText(taken, "someone else's");
        var blocked = Project(taken, new Info.UnfinishedInfo(64, 64, 60, 1_000_000));
        WriteRecording(blocked.ScreenPath, blocked.Id);

        Resume(new UnfinishedRecordings(), Projects);

        Assert.False(placed.HasScreen);
        Assert.True(RecordingDocument.IsRecording(free, placed.Id, Playback.EditorMedia.Shared));
        Assert.Equal("someone else's", File.ReadAllText(taken));
        Assert.True(blocked.HasScreen);
        Assert.Null(blocked.ReadInfo()!.Value.Unfinished);
    }

    [Fact]
    public void AnOpenRecordingIsLeftForTheNextLaunch()
    {
        var original = Path.Combine(Captures, "Open.mp4");
        var project = Project(original, new Info.UnfinishedInfo(indexOnly: true));
        WriteRecording(original, project.Id);

        Resume(new UnfinishedRecordings { InUse = () => new HashSet<Guid> { project.Id } }, Projects);

        Assert.True(Mp4File.MoovIsAfterMedia(original));
        Assert.NotNull(project.ReadInfo()!.Value.Unfinished);
    }
}
