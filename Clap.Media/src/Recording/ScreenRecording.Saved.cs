using Clap.Core;
using Clap.Core.Mp4;
using Clap.Media.Camera;
using Clap.Media.Playback;
using Clap.Platform;
using Info = Clap.Core.RecordingProject.Info;

namespace Clap.Media.Recording;

/// <summary>
/// What happens once the writer has finished the movie: the project is told what the recording
/// holds, and what is still to be drawn or mixed into it is placed into the movie before its
/// card shows.
/// </summary>
public sealed partial class ScreenRecording
{
    private void Saved(RecordingResult result, ScreenRecordingWriter writer, RecordingProject? project,
        RecordingGeometry? geometry, InputLog? log, IReadOnlyDictionary<string, byte[]> images,
        IReadOnlyList<string> sounds, IReadOnlyList<CGRect> stopAreas, PauseTimeline timeline,
        PointerBurner? drawer, BeneathWriter? pointerPatch, RecordingCamera? camera,
        Action<RecordingResult> completion, Action<double> progress, Action<string> placed,
        Action savingWithCamera)
    {
        // A movie that couldn't be made leaves nothing for the project to hold.
        if (!result.IsSuccess || result.File is not { } file || project == null)
        {
            drawer?.Dispose();
            pointerPatch?.Cancel();
            camera?.Dispose();
            if (!result.IsSuccess) project?.Remove();
            completion(result);
            return;
        }

        long start = writer.StartTime ?? 0;
        long end = writer.EndTime ?? start;
        double duration = writer.Duration(end);
        PlacedRecording.CameraFile? cameraFile = null;
        PlacedRecording.PointerFile? pointer = null;
        PointerOutcome outcome;
        try
        {
            // The camera: burnt in as it went, or composed in now from its own file.
            Info.WebcamInfo? webcam = null;
            if (camera != null)
            {
                var (cameraInfo, burnt) = camera.Finish(writer, end);
                camera.Dispose();
                if (writer.WebcamFile is { } webcamFile && writer.WebcamFrameCount > 0)
                {
                    webcam = cameraInfo;
                    if (!burnt)
                        cameraFile = new PlacedRecording.CameraFile(webcamFile, cameraInfo.Offset,
                            EditorMedia.Shared.Duration(webcamFile), camera.Style);
                }
            }

            // The pointer track, on the movie's own timeline, with the cursors it shows.
            PointerTrack? track = null;
            if (log != null && geometry != null)
            {
                track = PointerTrack.Build(log.RemovingPauses(timeline), geometry, start / 1e7, end / 1e7, stopAreas);
                project.Write(track);
                foreach (var (name, png) in images)
                    File.WriteAllBytes(Path.Combine(project.CursorsFolder, name), png);
            }

            // How far the pointer was drawn in as it went, on the recording's own timeline.
            double? until = drawer?.PointerUntil is { } stopped ? stopped - start / 1e7 : null;
            var patch = pointerPatch?.Finish(end);
            drawer?.Dispose();
            outcome = RecordingRules.PointerOutcome(PointerFree, drawer != null, until, patch != null);
            if (outcome.DropsPatch && patch != null) TryDelete(patch);
            if (outcome.DrawFrom is { } from && track != null)
                pointer = new PlacedRecording.PointerFile(track, project.CursorsFolder, track.Geometry.PixelsPerPoint, from);

            var needed = PlacedRecording.Needed(cameraFile != null, sounds.Count, pointer != null) && duration > 0;
            Info.UnfinishedInfo? unfinished = needed
                ? PlacedRecording.Unfinished(new CGSize(OutputSize.Width, OutputSize.Height), FrameRate,
                    Quality.Bitrate(FrameRate), cameraFile, pointer, outcome.KeepsCapture)
                // A movie tagged where it was written keeps its index at the end, for later.
                : MovesIndexLater(file) ? new Info.UnfinishedInfo(indexOnly: true) : null;
            project.Write(new Info(null, file, null, webcam, sounds.Count > 0 ? sounds.ToValueArray() : (ValueArray<string>?)null,
                outcome.PointerFree, outcome.Drawn, unfinished));
            if (!needed)
            {
                if (unfinished != null) (Settings.Unfinished ?? UnfinishedRecordings.Shared).Add(project);
                placed(file);
                return;
            }
        }
        catch (Exception projectError) when (projectError is not OutOfMemoryException)
        {
            // The movie itself is saved; only what the project knows of it is lost. Whatever
            // went wrong, the card still comes, or the recording would stay saving for good.
            Log.Error("recorder", "the project of the recording couldn't be written", projectError);
            placed(file);
            return;
        }

        if (cameraFile != null) Settings.Post(savingWithCamera);
        PlacedRecording.Make(file, project, cameraFile, sounds, pointer, duration,
            new CGSize(OutputSize.Width, OutputSize.Height), FrameRate, Quality.Bitrate(FrameRate), _making,
            outcome.KeepsCapture, progress, why =>
            {
                // A stop leaves the rest for the next launch; the movie is saved either way.
                if (why != null)
                    Log.Warn("recorder", _making.IsStopped ? "placing the recording was left for the next launch" : why);
                placed(project.OutputPath ?? file);
            });
    }

    private static bool MovesIndexLater(string file)
    {
        try { return Mp4File.MoovIsAfterMedia(file); }
        catch (Exception e) when (e is Mp4Exception or IOException or UnauthorizedAccessException) { return false; }
    }
}
