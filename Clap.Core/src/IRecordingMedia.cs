/*
 * Reads a recording's project link, its video info and its duration, each from a path.
 */
namespace Clap.Core;

public interface IRecordingMedia
{
    (Guid Project, bool IsExport)? ReadLink(string path);

    VideoInfo ReadVideo(string path);

    double Duration(string path);
}
