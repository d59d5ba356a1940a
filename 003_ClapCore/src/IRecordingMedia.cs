namespace Clap.Core;

public interface IRecordingMedia
{
    (Guid, bool)? ReadLink(string path);

    VideoInfo ReadVideo(string path);

    double Duration(string path);
}
