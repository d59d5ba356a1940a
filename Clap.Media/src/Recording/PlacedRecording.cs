using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Clap.Core;
using Clap.Core.Mp4;
using Clap.Media.Camera;
using Clap.Media.Editing;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Vortice.MediaFoundation;

namespace Clap.Media.Recording;

/// <summary>
///     A recording the capture already wrote once. Every time it is placed again — the pointer
///     drawn over the picture, the webcam composed in, several sounds mixed, or all at once — it
///     is made into a fresh output and the previous output is replaced. Only that last output is
///     kept; this doesn’t accumulate.
/// </summary>
public static class PlacedRecording
{
    const int Rate = 48000;
    const int AnyStream = -2;
    const int MediaSource = -1;

    /// <summary>
    ///     Whether to make the recording again. This is true for any change at all, even a trim
    ///     or a speed, since a video speed is only of a real speed when its frames are actually
    ///     made again.
    /// </summary>
    public static bool Needed(bool webcam, int soundTracks, bool pointer = false)
    {
        return RecordingRules.PlacedAgain(webcam, soundTracks, pointer);
    }

    /// <summary>
    ///     What the project notes about a recording that is still to be placed again: its size,
    ///     frame rate and bitrate, where the pointer enters, and how the webcam is inset.
    /// </summary>
    public static RecordingProject.Info.UnfinishedInfo Unfinished(
        CGSize size, int frameRate, int bitrate, CameraFile? camera, PointerFile? pointer,
        bool keepsCapture = true)
    {
        return new RecordingProject.Info.UnfinishedInfo((int)size.Width, (int)size.Height,
            frameRate, bitrate, false, pointer?.From, camera?.Style, camera?.Offset,
            keepsCapture);
    }

    /// <summary>
    ///     Make the recording again and tell the project about the result. Works out which work
    ///     it takes — the pointer drawn over the picture, the webcam composed in, several sounds
    ///     mixed, or any of them together — and does that. The result replaces its previous
    ///     output and makes the project point to it; the original is never touched, so the edit
    ///     can always be put back.
    /// </summary>
    /// <param name="recording">
    ///     The full recording, for the pointer and the webcam.
    /// </param>
    /// <param name="project">
    ///     The project, so that the link to it is put in the written file.
    /// </param>
    /// <param name="camera">
    ///     The webcam recording to compose in, or null.
    /// </param>
    /// <param name="sounds">
    ///     The files of the sounds the project holds, in order, or null for the output to be
    ///     mixed as it is.
    /// </param>
    /// <param name="pointer">
    ///     The pointer recording and the cursors it means, or null.
    /// </param>
    /// <param name="duration">
    ///     How long the recording is in seconds.
    /// </param>
    /// <param name="size">
    ///     The native size of the recording in pixels.
    /// </param>
    /// <param name="frameRate">
    ///     Frames per second.
    /// </param>
    /// <param name="bitrate">
    ///     The target bits per second.
    /// </param>
    /// <param name="making">
    ///     Tracks the work, or null for a fresh one that isn’t stopped.
    /// </param>
    /// <param name="done">
    ///     Run with the result, or with why it didn’t work.
    /// </param>
    public static void Make(
        string recording, RecordingProject project, CameraFile? camera,
        IReadOnlyList<string>? sounds, PointerFile? pointer, double duration,
        CGSize size, int frameRate, int bitrate, Making? making,
        bool keepsCapture, Action<double>? progress, Action<string?> done)
    {
        // The pointer path handles the webcam and the sounds too. That is why the other two paths
        // are tried only when there is no pointer. The sounds are passed only when there is more
        // than one to mix.
        if (pointer is not null)
        {
            WithPointer(recording, project, pointer, camera,
                sounds is { Count: > 1 } ? sounds : null, duration, size, frameRate,
                bitrate, progress, done, making, keepsCapture);
        }
        else if (camera is not null)
        {
            WithCamera(recording, project, camera, frameRate, bitrate, progress, done,
                making, keepsCapture);
        }
        else
        { MixSounds(recording, project, progress, done, making, keepsCapture); }
    }

    /// <summary>
    ///     Mix the sounds of the recording into one and re-encode it to an output which becomes
    ///     the recording — for when the project holds more sounds than the output already has.
    /// </summary>
    /// <param name="progress">
    ///     0 to 1.
    /// </param>
    /// <param name="done">
    ///     Whether it worked, for whether the edit called for it still means that.
    /// </param>
    public static void MixSounds(
        string recording, RecordingProject project, Action<double>? progress,
        Action<string?> done, Making? making = null, bool keepsCapture = true)
    {
        Making track = making ?? new Making();
        Place(recording, project, "the sounds mixed", "its sounds mixed", work
            => Mix(recording, work, progress, null, () => track.IsStopped),
            done, track, keepsCapture);
    }

    /// <summary>
    ///     Compose the webcam into the recording and re-encode it to its own output, which
    ///     becomes the recording. A webcam adds a video track to the composed file that the
    ///     recording doesn’t have, so it is written whole, video and sound, with the webcam
    ///     composed in. A recording with sound has it mixed at the same time. Composes the frames
    ///     itself through <see cref="CameraPicture.Compose" /> and then re-encodes.
    /// </summary>
    /// <param name="camera">
    ///     The webcam recording and how it is inset.
    /// </param>
    public static void WithCamera(
        string recording, RecordingProject project, CameraFile camera, int frameRate, int bitrate,
        Action<double>? progress, Action<string?> done, Making? making = null,
        bool keepsCapture = true)
    {
        Making track = making ?? new Making();
        Place(recording, project, "the camera", "its camera or sounds", work =>
        {
            string picture = CaptureFiles.TemporaryPath(Path.GetDirectoryName(recording)!, "mp4");
            try
            {
                bool sound = SoundTracks(recording) > 0;
                // Composing takes 90% of the progress when a mix follows, and the mix takes the
                // last 10%. For example, compose at 0.5 reports 0.45.
                double duration = CameraPicture.Compose(recording, camera, picture, frameRate,
                    bitrate, p => progress?.Invoke(p * (sound ? 0.9 : 1)), () => track.IsStopped);
                if (sound)
                {
                    // The picture is a whole recording too, and Mix copies its video from a
                    //  source reader as it is, so it needs nothing of its own.
                    Mix(recording, work, p => progress?.Invoke(0.9 + 0.1 * p), picture,
                        () => track.IsStopped);
                }
                else
                { File.Move(picture, work, true); }
                progress?.Invoke(1);
                return duration;
            }
            finally
            { TryDelete(picture); }
        }, done, track, keepsCapture);
    }

    /// <summary>
    ///     The export job that draws the pointer recording into the full recording, with its
    ///     webcam and sounds, the way a recording export draws it.
    /// </summary>
    public static RecordingExporter.Job PointerJob(
        string recording,
        RecordingProject project, double duration, CGSize size,
        int frameRate, int bitrate, PointerFile pointer, CameraFile? camera = null,
        IReadOnlyList<string>? sounds = null)
    {
        RecordingEdit edit = new(duration, PointerStyle.AsRecorded(false), new FrameSettings
        {
            Enabled = false
        });
        if (camera is not null)
        { edit.Webcam = camera.Style.Overlay; }
        RecordingPaths paths = new(edit, pointer.Track, size, duration, true);
        RecordingRenderPlan plan = new(edit, paths.Camera, paths.Pointer,
            PointerImage.Load(pointer.Track.Cursors, pointer.Cursors), size, size,
            pointer.PixelsPerPoint, true, 8, null, ImageOrientation.Up, null, false,
            webcam: true,
            // The webcam is shown from the saved offset for as long as its file runs.
            webcamSpan: camera is null
            ? null
            : (camera.Offset, camera.Offset + Math.Max(camera.Duration, 0.001)),
            beneath: null,
            marks: RecordingRenderPlan.MarkDrawing.All,
            pointerFrom: pointer.From);
        return new RecordingExporter.Job(recording, recording, plan, edit.Clips,
            Path.GetDirectoryName(recording)!, Path.GetFileNameWithoutExtension(recording),
            null, project.Id, bitrate)
        {
            Webcam = camera?.Path,
            WebcamOffset = camera?.Offset ?? 0,
            Sounds = sounds is { Count: > 1 } ? sounds : null,
            FrameRate = frameRate,
            IsRecording = true
        };
    }

    /// <summary>
    ///     The pointer recording drawn into the full recording through a recording export of
    ///     <see cref="PointerJob" />. Made to the work file and only placed when it worked, so a
    ///     failure leaves the project with its previous output.
    /// </summary>
    public static void WithPointer(
        string recording, RecordingProject project, PointerFile pointer, CameraFile? camera,
        IReadOnlyList<string>? sounds, double duration, CGSize size, int frameRate,
        int bitrate, Action<double>? progress, Action<string?> done, Making? making = null,
        bool keepsCapture = true)
    {
        Making track = making ?? new Making();
        Place(recording, project, "the pointer drawn in", "the pointer drawn in", work =>
        {
            RecordingExport export = new(PointerJob(recording, project, duration, size,
                frameRate, bitrate, pointer, camera, sounds) with
            {
                Place = made =>
                {
                    // The export's finished file is moved onto the work path. Place then handles
                    // it like the output of any other making.
                    File.Move(made, work, true);
                    return work;
                }
            }) { OnProgress = progress };
            // Start records the export before checking the stop flag. A Stop that comes after this
            // cancels the running export, and one that came before makes the export never run.
            if (!track.Start(export))
            { throw new OperationCanceledException(); }
            export.Run();
            progress?.Invoke(1);
            return duration;
        }, done, track, keepsCapture);
    }

    /// <summary>
    ///     Make the recording again to the project’s working file and replace its published
    ///     output with that, now, and put it back if anything goes wrong or is cancelled. In the
    ///     background, because this makes the frames again. The work leaves the project where it
    ///     was and is taken away again if nothing has replaced it, so nothing of a stopped
    ///     attempt is left behind.
    /// </summary>
    /// <param name="with">
    ///     What replaced the picture — how the dialog says what has been done to it, e.g. “its
    ///     pointer”.
    /// </param>
    /// <param name="done">
    ///     Whether it worked, for whether the edit called for it still means that.
    /// </param>
    static void Place(
        string recording, RecordingProject project, string with, string failed,
        Func<string, double> make, Action<string?> done, Making making,
        bool keepsCapture)
    {
        Task.Run(() =>
        {
            string? backup = null;
            // The output path is read once, on the background thread. The restore below uses this
            // same path even after the project is saved.
            string output = project.OutputPath!;
            void Software(Mp4Box moov)
            { Mp4Metadata.SetSoftware(moov, ProjectLink.Software(project.Id)); }
            try
            {
                string directory = Path.GetDirectoryName(output)!;
                // The new output is made beside the old one before the old one leaves the
                //  place, and put in its place already muted, so that the project points at its
                //  own output already muted when the editor picks the new one up and checks.
                string work = CaptureFiles.TemporaryPath(directory, "mp4");
                // The edit's pictures of one recording are one paint session and are
                //  gone from the project once it has its own output, so they are taken
                //  now, under the old output, and kept for as long as they’re wanted.
                bool keptCapture = keepsCapture && CaptureFiles.Keeps(recording);
                try
                {
                    double duration;
                    try
                    {
                        // The making writes only to the work file. Until a move below, the
                        // published output is untouched.
                        duration = make(work);
                        // The work files need their absences and shares laid out as a
                        //  file, only when the project has a sharing session to record in.
                        if (MediaExporting.Necessary(project.Id))
                        {
                            RecordingProject target = RecordingProject.OpenOrCreate(project.Id,
                                duration, -1);
                            File.Move(output,
                                CaptureFiles.BackupPath(output) is string path
                                    ? (backup = path) : "", true);
                            // The new output stands muted already, off the name the project
                            //  will have, so its periods already know they are all that it sounds.
                            if (SoundTracks(work) == 0 || Mp4Settings.Mute(work, null,
                                    Software, () => making.IsStopped))
                            {
                                File.Move(work, target.OutputPath!, true);
                                target.CheckName();
                                target.MarkFinished();
                                if (keptCapture)
                                { CaptureFiles.Take(recording, project.OutputPath); }
                                else
                                { CaptureFiles.Discard(recording); }
                                done(null);
                            }
                            else
                            {
                                project.MarkFinished();
                                TryDelete(work);
                                done("why: “If you've put a backup of " + project.Name + " somewhere, " + "try restoring from that.” Leave " + project.Name +
                                     " unchanged");
                            }
                        }
                        else
                        {
                            MediaExporting.SaveIfActive(project);
                            // The capture is kept aside before the new output takes its name.
                            CaptureFiles.Take(recording, CaptureFiles.BackupPath(output) is string path
                                    ? (backup = path) : "");
                            File.Move(work, output, true);
                            project.CheckName();
                            project.MarkFinished();
                            done(null);
                        }
                    }
                    finally
                    { TryDelete(work); }
                }
                // Only the attempt is put back, which is the last state left behind, and
                //  only a backup once the file has left its work file, so a stopped attempt is not
                //  marked as unsaved.
                finally
                {
                    // When the old output was moved to a backup and the making was stopped, the
                    // project takes it back.
                    if (backup is not null && making.IsStopped)
                    {
                        project.MarkFinished();
                        // The backup holds the finished recording, so taking it is
                        //  what leaves the project open rather than just edited.
                        CaptureFiles.Take(recording, output);
                        project.CheckName();
                        project.MarkFinished();
                    }
                    // Any other failure after the move puts the old output back. MoveBack never
                    // replaces a file, so a new output that took its place stays.
                    else if (backup is not null) MoveBack(backup, output);
                }
            }
            // Why an edit is undone and saved must not outlive the main window exiting, or a
            //  BeginInvoke crashes the process as the window is disposed.
            catch (Exception ex)
            {
                AppMigrations.NotYet($"{ProjectLink.Fullname(project.Id)} from editing",
                    ex);
                // Whether it worked is the one thing done asks to be told, and why
                //  it didn't work is the next, so both are said to the person rather than
                //  written out by each caller. A cancelled one is asked about afterwards.
                string? why = making.IsStopped
                ? null
                : ex is FileNotFoundException
                ? $"“The recording isn’t where {ProjectLink.Fullname(project.Id)} says it is” "
                : ex is OperationCanceledException
                ? "“Making it again was cancelled” "
                : $"“{ex.Message}” ";
                // done is always called exactly once, either with null on success or with a
                // message here, even when a callback inside threw.
                done($"ApplyAlert: {why}Leave {ProjectLink.Fullname(project.Id)} {with}");
            }
        });
    }

    /// <summary>
    ///     Put a failed re-encode back the way the finished file was, without throwing the work
    ///     into the project folder.
    /// </summary>
    static bool MoveBack(string from, string to)
    {
        // A failed move is ignored, and the result is always false.
        try { File.Move(from, to); }
        catch (IOException) { }
        return false;
    }

    static void ClearHidden(string path)
    {
        try
        { File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden); }
        catch (IOException) { }
    }

    /// <summary>
    /// Only IO and access errors are swallowed. Any other exception still reaches the caller.
    /// </summary>
    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            { File.Delete(path); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    /// <summary>
    ///     The first video stream of the reader, or -1, and all of its sound streams, in order.
    /// </summary>
    static (int Video, List<int> Sounds) StreamsOf(IMFSourceReader reader)
    {
        int video = -1;
        List<int> sounds = new();
        // Stream indexes are probed upward until the reader refuses one. That refusal marks the
        // end of the stream list.
        for (int stream = 0; ; stream++)
        {
            IMFMediaType type;
            try
            { type = reader.GetNativeMediaType(stream, 0); }
            catch (SharpGenException)
            { break; }
            using (type)
            {
                Guid major = type.GetGUID(MF_MT_MAJOR_TYPE);
                // Only the first video stream is kept. Any later video stream is ignored, while
                // every sound stream is listed.
                if (major == MFMediaType_Video && video < 0)
                { video = stream; }
                else if (major == MFMediaType_Audio)
                { sounds.Add(stream); }
            }
        }
        return (video, sounds);
    }

    /// <summary>
    ///     How many sound tracks the file has, or 0 when it can’t be read.
    /// </summary>
    public static int SoundTracks(string path)
    {
        try
        {
            // A file that Media Foundation can't open counts as having no sound. Callers then skip
            // mixing rather than fail.
            MediaFactory.MFStartup(false).CheckError();
            using IMFSourceReader reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
            return StreamsOf(reader).Sounds.Count;
        }
        catch (SharpGenException)
        { return 0; }
    }

    /// <summary>
    ///     Mix all the sounds of <paramref name="input" /> into one stereo AAC track and write it
    ///     to <paramref name="output" /> with the picture copied as it is — from the input, or
    ///     from <paramref name="picture" /> when one is given.
    /// </summary>
    /// <returns>
    ///     How long the input is in seconds, or 0 when it doesn’t say.
    /// </returns>
    public static double Mix(
        string input, string output, Action<double>? progress = null, string? picture = null,
        Func<bool>? cancelled = null)
    {
        MediaFactory.MFStartup(false).CheckError();
        using IMFSourceReader reader = MediaFactory.MFCreateSourceReaderFromURL(input, null);
        // Every stream starts deselected. Only the first video and the sound streams are turned on
        // below, so no other stream is read or waits in the reader.
        reader.SetStreamSelection(AnyStream, false);
        (int video, List<int> sounds) = StreamsOf(reader);
        if (video < 0 || sounds.Count == 0)
        { throw new InvalidOperationException("The recording has no picture or no sound."); }

        double duration = 0;
        try
        {
            // MF_PD_DURATION is in 100-nanosecond units. For example, 300000000 / 1e7 = 30
            // seconds. When it can't be read the duration stays 0, and Report then says nothing
            // until the end.
            Variant length = reader.GetPresentationAttribute(MediaSource, MF_PD_DURATION);
            duration = Convert.ToInt64(length.Value) / 1e7;
        }
        catch (Exception ex) when (ex is SharpGenException or InvalidCastException
                                       or FormatException)
        { }

        using IMFSourceReader? pictureReader = picture is null
            ? null
            : MediaFactory.MFCreateSourceReaderFromURL(picture, null);
        int pictureVideo = -1;
        if (pictureReader is not null)
        {
            pictureReader.SetStreamSelection(AnyStream, false);
            pictureVideo = StreamsOf(pictureReader).Video;
            if (pictureVideo < 0)
            { throw new InvalidOperationException("The picture made has no video."); }
        }

        // The sink writer is made on a path that is cleared first, so an earlier work file is
        // never written into.
        if (File.Exists(output))
        { File.Delete(output); }
        using IMFSinkWriter writer = MediaFactory.MFCreateSinkWriterFromURL(output, null, null);

        if (pictureReader is null)
        { reader.SetStreamSelection(video, true); }
        else
        { pictureReader.SetStreamSelection(pictureVideo, true); }
        int videoOut;
        using (IMFMediaType type = pictureReader is null
                   ? reader.GetNativeMediaType(video, 0)
                   : pictureReader.GetNativeMediaType(pictureVideo, 0))
        {
            videoOut = writer.AddStream(type);
            writer.SetInputMediaType(videoOut, type, null);
        }

        // Every sound stream is decoded to the same float stereo type at Rate. The mixer can then
        // add them sample for sample.
        foreach (int stream in sounds)
        {
            reader.SetStreamSelection(stream, true);
            using (IMFMediaType type = FloatType())
            { reader.SetCurrentMediaType(stream, type); }
        }

        int soundOut;
        using (IMFMediaType type = MediaFactory.MFCreateMediaType())
        {
            type.Set(MF_MT_MAJOR_TYPE, MFMediaType_Audio);
            type.Set(MF_MT_SUBTYPE, AAC);
            type.Set(MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)Rate);
            type.Set(MF_MT_AUDIO_NUM_CHANNELS, 2u);
            type.Set(MF_MT_AUDIO_BITS_PER_SAMPLE, 16u);
            // 20000 bytes a second is 160 kbit/s of AAC.
            type.Set(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 20000u);
            soundOut = writer.AddStream(type);
        }
        using (IMFMediaType type = FloatType())
        { writer.SetInputMediaType(soundOut, type, null); }

        writer.BeginWriting();
        SoundMixer mixer = new(sounds.Count,
            (chunk, time) => WriteSound(writer, soundOut, chunk, time));
        HashSet<int> ended = new();
        double shown = -1;
        IMFSample? nextPicture = null;
        long nextPictureTime = 0;
        bool pictureDone = pictureReader is null;
        if (pictureReader is not null)
        {
            // The picture comes from its own reader, so the input’s video isn’t read.
            video = -1;
            // Reading ahead is needed to learn the first picture's time. A picture file that ends
            // at once leaves pictureDone true and writes only sound.
            ReadPicture();
        }

        // This starts below any real time. Until some sound has been read, a picture is written
        // only once every sound has ended.
        long heard = long.MinValue;
        // The loop runs until the picture reader is done and every selected input stream has
        // ended. The input's own video counts only while it is still read (video >= 0). With a
        // separate picture it is set to -1, so only the sounds are counted.
        while (!pictureDone || ended.Count < sounds.Count + (video >= 0 ? 1 : 0))
        {
            if (cancelled is not null && cancelled())
            { throw new OperationCanceledException(); }

            // A picture is written once the sound has caught up with it, or once all the
            //  sound is done.
            if (!pictureDone && (ended.Count == sounds.Count || nextPictureTime <= heard))
            {
                using (IMFSample written = nextPicture!)
                { writer.WriteSample(videoOut, written); }
                Report(nextPictureTime);
                nextPicture = null;
                ReadPicture();
                continue;
            }

            IMFSample? sample = reader.ReadSample(AnyStream, SourceReaderControlFlag.None,
                out int stream, out SourceReaderFlag flags, out long at);
            // An end-of-stream read may still carry a sample. It is released here, because that
            // stream's data is over.
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                sample?.Dispose();
                // A stream can report its end more than once. The set counts each stream once, so
                // the loop condition can be met exactly.
                if (ended.Add(stream))
                {
                    int index = sounds.IndexOf(stream);
                    if (index >= 0)
                    { mixer.End(index); }
                }
                continue;
            }
            // Errors are checked after end of stream, so a stream that both ends and fails is
            // counted as ended rather than thrown.
            if ((flags & SourceReaderFlag.Error) != 0)
            { throw new IOException("The recording couldn’t be read."); }
            // A read with no sample and no flags, such as a gap or a stream tick, carries nothing
            // to write.
            if (sample is null)
            { continue; }

            using (sample)
            {
                if (stream == video)
                {
                    writer.WriteSample(videoOut, sample);
                    Report(at);
                }
                else
                {
                    int index = sounds.IndexOf(stream);
                    if (index >= 0)
                    {
                        mixer.Add(index, Samples(sample), at);
                        // Only sound times move "heard" forward. A late sound sample never pulls
                        // it back, so the gate on pictures only ever opens further.
                        heard = Math.Max(heard, at);
                    }
                }
            }
        }

        // Flush is called before Finalize, so the last sound the mixer holds is written while the
        // writer still takes samples.
        mixer.Flush();
        writer.Finalize();
        progress?.Invoke(1);
        return duration;

        void Report(long time)
        {
            // Progress is sent at most about every 0.25 s of media time. For example, at 10.1 s
            // and then 10.3 s, only the first is reported.
            if (progress is null || duration <= 0 || time / 1e7 - shown <= 0.25)
            { return; }
            shown = time / 1e7;
            progress(Math.Clamp(shown / duration, 0, 1));
        }

        void ReadPicture()
        {
            IMFSample? next;
            long time;
            do
            {
                // Only the picture's video stream is read. Empty reads are skipped until a sample
                // or the end arrives.
                next = pictureReader!.ReadSample(pictureVideo, SourceReaderControlFlag.None,
                    out _, out SourceReaderFlag pictureFlags, out time);
                if ((pictureFlags & SourceReaderFlag.EndOfStream) != 0)
                {
                    next?.Dispose();
                    pictureDone = true;
                    return;
                }
                if ((pictureFlags & SourceReaderFlag.Error) != 0)
                { throw new IOException("The picture made couldn’t be read."); }
            } while (next is null);
            nextPictureTime = time;
            nextPicture = next;
        }
    }

    /// <summary>
    ///     Interleaved stereo 32-bit float sound at the mixing rate.
    /// </summary>
    static IMFMediaType FloatType()
    {
        IMFMediaType type = MediaFactory.MFCreateMediaType();
        type.Set(MF_MT_MAJOR_TYPE, MFMediaType_Audio);
        type.Set(MF_MT_SUBTYPE, Float);
        type.Set(MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)Rate);
        type.Set(MF_MT_AUDIO_NUM_CHANNELS, 2u);
        type.Set(MF_MT_AUDIO_BITS_PER_SAMPLE, 32u);
        type.Set(MF_MT_AUDIO_BLOCK_ALIGNMENT, 8u);
        // 48000 frames × 2 channels × 4 bytes = 384000 bytes a second, and the block alignment is
        // 2 × 4 = 8.
        type.Set(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 384000u);
        return type;
    }

    static unsafe float[] Samples(IMFSample sample)
    {
        using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out nint data, out _, out int length);
        try
        {
            // The length is in bytes, so dividing by 4 gives interleaved floats. A 4096-byte
            // buffer holds 1024 floats, or 512 stereo frames.
            float[] samples = new float[length / sizeof(float)];
            new ReadOnlySpan<float>((void*)data, samples.Length).CopyTo(samples);
            return samples;
        }
        finally
        { buffer.Unlock(); }
    }

    static unsafe void WriteSound(IMFSinkWriter writer, int stream, float[] interleaved, long time)
    {
        int bytes = interleaved.Length * sizeof(float);
        using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
        buffer.Lock(out nint data, out _, out _);
        MemoryMarshal.AsBytes(interleaved.AsSpan()).CopyTo(new Span<byte>((void*)data, bytes));
        buffer.Unlock();
        // The length is set only after the copy, so the sink sees exactly the bytes written.
        buffer.CurrentLength = bytes;
        using IMFSample sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        // Duration is in 100-ns units per stereo frame. For example, 1024 floats make 512 frames,
        // and 512 × 10^7 / 48000 = 106666.
        sample.SampleDuration = interleaved.Length / 2 * 10000000L / Rate;
        writer.WriteSample(stream, sample);
    }

    static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND =
        new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND =
        new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    static readonly Guid MF_PD_DURATION = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00AA00389B71");
    static readonly Guid AAC = new("00001610-0000-0010-8000-00AA00389B71");
    static readonly Guid Float = new("00000003-0000-0010-8000-00AA00389B71");

    /// <summary>
    ///     Tracks one making of a recording: whether it was asked to stop, and the export to
    ///     cancel when it is.
    /// </summary>
    public sealed class Making
    {
        readonly Lock _gate = new();
        bool _stopped;
        RecordingExport? _export;

        public bool IsStopped
        {
            get
            {
                using (_gate.EnterScope())
                { return _stopped; }
            }
        }

        public void Stop()
        {
            RecordingExport? running;
            using (_gate.EnterScope())
            {
                // The stop flag and the export are read together under the lock. Cancel runs
                // outside it, so a callback from the export can't deadlock on the gate.
                _stopped = true;
                running = _export;
            }

            running?.Cancel();
        }

        internal bool Start(RecordingExport running)
        {
            using (_gate.EnterScope())
            {
                // The export is stored even when the making is already stopped. That way a later
                // Stop still finds it.
                _export = running;
                return !_stopped;
            }
        }

        internal void ThrowIfStopped()
        {
            if (IsStopped)
            { throw new OperationCanceledException(); }
        }
    }

    /// <summary>
    ///     A webcam recording to compose into the recording, with how it is inset, framed,
    ///     cross-faded and placed on the recording’s own timeline.
    /// </summary>
    /// <param name="Offset">
    ///     How the webcam’s file relates to that timeline, in seconds; see
    ///     <see cref="Clap.Core.WebcamFrames.Offset" />.
    /// </param>
    /// <param name="Duration">
    ///     How long it is, on that timeline. The webcam need not run as long as the recording —
    ///     <c>CameraPicture.Frames</c> holds its last frame for what is left over — so the
    ///     length of its file no longer says that.
    /// </param>
    public sealed record CameraFile(
        string Path, double Offset, double Duration, WebcamStyle Style);

    /// <summary>
    ///     The pointer to draw, its recording, and how a point on the click track’s picture is
    ///     put on the recording’s, in pixels per point.
    /// </summary>
    /// <param name="From">
    ///     Where the pointer enters the recording, in seconds — the recording’s own
    ///     <see cref="Clip.From" />.
    /// </param>
    public sealed record PointerFile(
        PointerTrack Track, string Cursors, double PixelsPerPoint, double From = 0);
}
