using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Dispatching;
using SharpGen.Runtime;

namespace Clap.App.Editor;

/// <summary>
/// Where the capture flow meets the editor. The editor assembly knows nothing of the tray or the
/// flow state; this is the seam that turns "a capture was just saved" into "open its editor".
/// Lives at the composition root for that reason.
/// </summary>
public static class EditorFeature
{
    /// <summary>Set while the app is asking about unsaved edits, so a second quit request can't stack another dialog.</summary>
    static bool _asking;

    /// <summary>Where editor windows open on screen.</summary>
    internal static Windows.Graphics.RectInt32? Placement { get; set; }

    public static void Start(AppController app)
    {
        // Exact mark text, for laying out a mark against the picture.
        Annotation.Measurer = new Win2DMarkText();

        Clap.App.Frame.FrameServices.Start();

        // Choosing pictures to edit from the app's own command.
        app.EditImageCommand = ChooseImages;

        // A picture opened from outside the app goes to the editor; anything else falls through
        // to the previous handler, or to the shell when there is none.
        var openFile = app.OpenFileCommand;
        // The earlier handler is captured before it is replaced, so handlers wrapped in this way
        // chain instead of overwriting one another.
        app.OpenFileCommand = path =>
        {
            if (ImageFiles.CanOpen(path)) { OpenFromExplorer(path); return; }
            if (openFile is not null) openFile(path); else ShellOps.Open(path);
        };

        var openCapture = app.OpenCaptureCommand;
        app.OpenCaptureCommand = path =>
        {
            if (ImageFiles.CanOpen(path)) { Open(path); return; }
            if (openCapture is not null) openCapture(path); else ShellOps.Open(path);
        };

        // Quit with unsaved edits: the editors are asked first, then whatever check was there
        // before. A refusal from that earlier check re-arms the Quit.
        var confirmQuit = app.ConfirmQuit;
        app.ConfirmQuit = () =>
        {
            // The editors are asked before the earlier check, so that earlier check only runs once
            // no editor is holding the Quit back.
            if (!ConfirmQuit(app)) return false;
            // Only an explicit false from the earlier check refuses; a missing check gives null
            // and lets the Quit through.
            if (confirmQuit?.Invoke() == false)
            {
                EditorWindow.QuitCancelled();
                return false;
            }
            return true;
        };

        EditorTestControl.Register();
    }

    /// <summary>The open editor for a file; null when none is open.</summary>
    public static EditorWindow? EditorFor(string file) =>
        EditorWindow.All.FirstOrDefault(e => SamePath(e.FilePath, file));

    /// <summary>The same file for editor and explorer purposes, compared without regard to case.</summary>
    static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                      StringComparison.OrdinalIgnoreCase);
    /// <summary>Open one of this app's own screenshots for editing. Re-opening one that's already open brings that window forward instead of dividing the work between two copies of it.</summary>
    public static EditorWindow Open(string file)
    {
        AnalyticsFeature.Capture(AnalyticsEvents.Editor("screenshot"));
        // The lookup uses SamePath, so the same file reached through a different case or a
        // trailing separator still finds the editor that's already open.
        var open = EditorFor(file);
        if (open is not null) { open.BringForward(); return open; }

        var picture = Load(file);
        // The declared return type is not nullable, yet null is returned when the picture won't
        // load, so callers must still check for it.
        if (picture is null) return null; // its error bar already spoke

        var editor = new EditorWindow(file, Path.GetFileNameWithoutExtension(file), picture,
                                      saveDestination: _ => file); // the file that's already there
        editor.Show(Placement);
        Log.Info("editor", "opened a capture");
        return editor;
    }

    /// <summary>
    /// Open a picture kept somewhere else. Always a copy: the original stays exactly where it is,
    /// and whatever it becomes is filed under Captures.
    /// </summary>
    public static EditorWindow? OpenImage(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);

        // The original is never decoded, never moved, never overwritten: it's copied into the
        // Captures folder and that's what the editor opens, whatever happens next. A copy that
        // can't be made means there's no picture to edit, and it says so.
        string copy;
        try { copy = ImageImport.ImportedCopy(path, CaptureService.EnsureFolder()); }
        catch (ImageImportException e)
        {
            Log.Warn("editor", "couldn't open a picture: " + (e.InnerException?.Message ?? e.Message));
            CaptureService.Notice?.Invoke(e.Title, e.Detail);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("editor", "couldn't copy a picture: " + e.Message);
            CaptureService.Notice?.Invoke($"Couldn’t open “{Path.GetFileName(path)}”", e.Message);
            return null;
        }

        // Load the COPY, not the original. The original is the user's and is never written to;
        // the copy is Clap's working file.
        var picture = Load(copy);
        // The copy was made only to be edited; one that won't decode is deleted here, since no
        // editor will ever own it or clear it on close.
        if (picture is null) { Delete(copy); return null; }

        // The copy is the working file. Where a save puts it is decided when a save happens
        // (PlaceImported), with the Captures folder as its home; if it can't be placed, the copy
        // itself stays the destination.
        string? placed = null;
        var editor = new EditorWindow(copy, name, picture, _ =>
        {
            // placed is shared with OnClose: once a save has placed the copy, closing must not
            // delete it, because the copy may now be the saved picture.
            try { placed = ImageImport.PlaceImported(copy, name, AppPaths.Captures); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn("editor", "couldn't place the saved copy: " + e.Message);
            }
            // A save whose placement failed still writes somewhere: to the copy itself, so the
            // edit isn't lost.
            return placed ??= copy;
        })
        {
            // Closing without ever saving leaves the copy behind; it was never anyone's original,
            // so it shouldn't live on in the Captures folder's history.
            OnClose = () => { if (placed is null) Delete(copy); },
        };
        editor.Show(Placement);
        Log.Info("editor", "opened a picture from elsewhere");
        return editor;
    }

    /// <summary>
    /// A picture opened from outside the app. A .png in the Captures folder is the app's own
    /// screenshot and reopens in place; anything else is edited as a copy.
    /// </summary>
    public static EditorWindow? OpenFromExplorer(string path)
    {
        // A bare root such as C:\ has no parent and gives null; the empty string then never
        // matches Captures, so such a path goes to OpenImage.
        var captures = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        // Only a .png sitting directly in the Captures folder reopens in place; a picture of any
        // other type there, or one in a subfolder, is still edited as a copy.
        return SamePath(captures, AppPaths.Captures)
            && Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)
                ? Open(path) : OpenImage(path);
    }

    /// <summary>Choose pictures and open the editor for each one.</summary>
    public static void ChooseImages()
    {
        var files = ImageChooser.Choose(
            "Choose an image to edit. Clap edits a copy and never changes the original.",
            ImageFiles.Extensions);

        foreach (var file in files)
            OpenImage(file);
    }

    // Which exceptions mean "this file will not open", and no others; anything else is left to
    // propagate.
    private static SourceImage? Load(string file)
    {
        try { return SourceImage.Load(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException ||
                              e is ArgumentException ||
                              e is InvalidOperationException ||
                              e is COMException or SharpGenException)
        {
            // Decoding failures: file access, bad data, and the graphics interop layer's own
            // exceptions.
            Log.Warn("editor", "couldn't read the picture: " + e.Message);
            EditorWindow.Beep();
            return null;
        }
    }

    static void Delete(string file)
    {
        // File.Delete does not throw when the file is already gone, so a copy removed elsewhere
        // causes no error here.
        try { File.Delete(file); }
        catch (IOException) { /* a leftover copy is harmless */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The tray's Quit. Nothing unsaved or being saved in any editor: true. Otherwise the user is
    /// asked once, on the UI queue, and false is returned; a yes quits the app, a no re-arms the Quit.
    /// </summary>
    static bool ConfirmQuit(AppController app)
    {
        // An editor that is mid-save counts as unsaved even when HasUnsavedEdits is false, so
        // quitting can't cut a write short.
        if (EditorWindow.All.All(editor => !editor.IsSaving && !editor.HasUnsavedEdits))
            return true; // nothing to lose: the app is not kept open just to ask

        if (_asking) return false; // the one already open will settle it
        _asking = true;
        // The dialog runs later on the UI queue, so this call can't wait for the answer: it
        // returns false now and the queued work calls app.Quit itself on a yes.
        app.UI.TryEnqueue(async () =>
        {
            bool ok;
            // The flag is cleared in finally so a dialog that throws still lets the next Quit ask
            // again; left set, every later Quit would return false without asking.
            try { ok = await EditorWindow.ConfirmDiscardingAllAsync(); }
            finally { _asking = false; }

            if (ok) app.Quit();
            else EditorWindow.QuitCancelled(); // arms the Quit again rather than showing it
        });
        return false;
    }
}
