using System;
using System.IO;

namespace Clap.Core;

/// <summary>
/// The shared background images: pictures brought from elsewhere are kept here under a short
/// name and referenced by that name, so frame settings are a few bytes instead of an inlined
/// image. Stateless over its folder — callers keep changes to one thread.
/// </summary>
public sealed class BackgroundImages(string folder)
{
    public string Folder { get; } = folder;

    public string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>The shared file's path if this frame references one that exists on disk —
    /// null otherwise.</summary>
    public string? FileFor(FrameSettings s)
    {
        // A missing name or a file gone from disk both give null, so a preset is saved with no
        // picture to carry.
        if (s.CustomImage is not { } name) return null;
        string path = PathOf(name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The frame as it is stored with a preset; it is kept as it is.
    /// </summary>
    public static FrameSettings Named(FrameSettings s) => s;

    /// <summary>
    /// Copies a preset's picture back under its name if that file is no longer here — a preset
    /// is meant to survive the picture being deleted or tidied away.
    /// </summary>
    public void Restore(string name, string file)
    {
        string destination = PathOf(name);
        // An existing file with this name is left as it is and never overwritten.
        if (File.Exists(destination)) return;
        try
        {
            Directory.CreateDirectory(Folder);
            File.Copy(file, destination);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Moves a prepared picture in under its content name and returns that name. Another
    /// picture with the same name already being there leaves that one to answer for it. The
    /// caller's file is always consumed.
    /// </summary>
    public string? Keep(string prepared)
    {
        try
        {
            string? name = BackgroundImageName.OfFile(prepared);
            if (name == null) return null;
            Directory.CreateDirectory(Folder);
            string destination = PathOf(name);
            // The name is the content's name, so an existing file with it is taken to be the same
            // picture and the move is skipped.
            if (!File.Exists(destination)) File.Move(prepared, destination);
            return name;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        finally
        {
            // Runs on every path; after a successful move the file is already gone, and a failed
            // delete is ignored.
            try { File.Delete(prepared); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
