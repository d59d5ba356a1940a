/*
 * Registers named handlers with TestControl so a harness can inspect editor windows, preset the
 * video picker's answer, simulate a file drop, read drawer tile part frames, ask where a gallery
 * item would open and record gallery app opens instead of performing them. The drop command starts
 * DropAsync without awaiting it and returns true at once, so the harness polls lastDrop, which
 * stays null until that drop's report is stored. The fake app opener and the apps query share one
 * list and both lock it.
 */
using System.Text.Json.Nodes;
using Clap.Core;
using Clap.Overlay.Drawer;
using Clap.Platform;
using Microsoft.UI.Xaml.Controls;
using Clap.App.Flyout;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT;

namespace Clap.App.RecordingEditorUI;

/// <summary>
/// Test hooks for the recording editor, the captures drawer and the
/// gallery, reached through the test control channel.
/// </summary>
internal static class EntryTestCommands
{
    /// The report of the most recent drop offer, for the harness.
    private static JsonObject? s_lastDrop;

    /// <summary>
    /// List the editors, fake the video picker, and offer files to an
    /// editor's drop target as a drag would.
    /// </summary>
    public static void Register(Func<IReadOnlyList<RecordingEditorWindow>> editors)
    {
        TestControl.Register("recordingEditor.list", _ => new JsonArray([.. editors().Select(e => (JsonNode)Describe(e))]));
        TestControl.Register("recordingEditor.pickVideos", a =>
        {
            // A missing or non-array "paths" sets TestAnswer to null; otherwise each element is
            // read as a string.
            VideoPicker.TestAnswer = (a["paths"] as JsonArray)?.Select(p => p!.GetValue<string>()).ToList();
            return true;
        });
        TestControl.Register("recordingEditor.drop", a =>
        {
            // "file" picks the editor; absent, the newest.
            var windows = editors();
            var file = a["file"]?.GetValue<string>();
            // With "file" given, windows are matched by normalized full path ignoring case, so a
            // relative or differently cased path still finds its editor.
            var window = file is null ? windows.LastOrDefault() : windows.FirstOrDefault(e => Same(e.Session.Document.File, file));
            if (window is null)
            {
                throw new InvalidOperationException("no such editor");
            }
            // Unlike pickVideos, "paths" is required here, and a missing value throws.
            var paths = a["paths"]!.AsArray().Select(p => p!.GetValue<string>()).ToList();
            // Cleared before the drop starts, so lastDrop answers null until this drop finishes
            // rather than returning the previous report.
            s_lastDrop = null;
            // The task is discarded; the command's result only means the drop was started.
            _ = DropAsync(window, paths);
            return true;
        });
        // Returns a deep copy, because a JsonNode can have only one parent and the stored report
        // must stay detachable.
        TestControl.Register("recordingEditor.lastDrop", _ => s_lastDrop?.DeepClone());
        TestControl.Register("drawer.openHidden", _ =>
        {
            // First throws if no monitor reports itself as primary.
            CapturesDrawer.Open(Monitors.All().First(m => m.IsPrimary));
            return true;
        });
        TestControl.Register("drawer.partFrame", a =>
        {
            var drawer = (CapturesDrawer.Current ?? throw new InvalidOperationException("no drawer open")).Window;
            var tile = drawer.Tiles[a["index"]?.GetValue<int>() ?? 0];
            // The part name is parsed ignoring case.
            var part = Enum.Parse<TilePart>(a["part"]!.GetValue<string>(), true);
            var local = DrawerTile.PartFrame(part, tile.CanEdit);
            // A null frame is answered with JSON null rather than an array.
            if (local.IsNull)
            {
                return null;
            }
            var tileFrame = drawer.TileFrame(tile);
            // The part frame is relative to its tile, so the tile's origin is added; a tile at
            // (20, 100) with a part at (8, 6, 24, 24) gives [28, 106, 24, 24].
            return new JsonArray(
                (JsonNode)(tileFrame.X + local.X), (JsonNode)(tileFrame.Y + local.Y),
                (JsonNode)local.Width, (JsonNode)local.Height);
        });
        // Where a gallery item's open goes, decided without driving input.
        TestControl.Register("gallery.destination", a =>
        {
            // Any destination other than the two editors is reported as "defaultApp".
            return GalleryView.DestinationFor(a["path"]!.GetValue<string>(), a["videoEditor"]!.GetValue<bool>()) switch
            {
                GalleryView.Destination.RecordingEditor => "recordingEditor",
                GalleryView.Destination.ScreenshotEditor => "screenshotEditor",
                _ => "defaultApp"
            };
        });
        // Secondary-app opens, recorded rather than performed.
        TestControl.Register("gallery.fakeApps", _ =>
        {
            // The opener is replaced from this point on; each path is recorded and logged rather
            // than opened.
            GalleryView.OpenInItsApp = path =>
            {
                lock (OpenedInApps)
                {
                    OpenedInApps.Add(path);
                }
                Log.Info("gallery", $"(test) opened {Path.GetFileName(path)} in its own app");
            };
            return true;
        });
        TestControl.Register("gallery.apps", _ =>
        {
            lock (OpenedInApps)
            {
                return new JsonArray([.. OpenedInApps.Select(p => (JsonNode)p)]);
            }
        });
    }

    private static readonly List<string> OpenedInApps = [];

    /// <summary>
    /// Both paths are normalized with Path.GetFullPath before an ordinal, case-insensitive
    /// comparison.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static JsonObject Describe(RecordingEditorWindow w)
    {
        var p = w.AppWindow.Position;
        var s = w.AppWindow.Size;
        return new JsonObject
        {
            ["file"] = w.Session.Document.File,
            ["original"] = w.Session.Document.Original,
            ["hwnd"] = w.Hwnd.ToString(),
            ["visible"] = w.AppWindow.IsVisible,
            ["x"] = p.X,
            ["y"] = p.Y,
            ["width"] = s.Width,
            ["height"] = s.Height
        };
    }

    /// Offer <paramref name="paths"/> to <paramref name="window"/>'s own
    /// drop target, reporting the answer and storing it for lastDrop.
    private static async Task DropAsync(RecordingEditorWindow window, IReadOnlyList<string> paths)
    {
        var report = new JsonObject();
        try
        {
            // All three operations are offered so the editor's DragOperation can pick whichever it
            // accepts.
            var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy | DataPackageOperation.Move | DataPackageOperation.Link };
            var items = new List<IStorageItem>();
            foreach (var path in paths)
            {
                // StorageFile.GetFileFromPathAsync needs an absolute path, so each path is made
                // full first.
                items.Add(await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)));
            }
            package.SetStorageItems(items);
            // The same view goes first to DragOperation and then to Dropped, mirroring drag-over
            // followed by drop.
            var view = package.GetView();
            // Stores the operation the editor reported as its numeric flag value.
            report["over"] = (uint)await window.DragOperation(view);
            await window.Dropped(view);
            // Reached only when Dropped completes without throwing.
            report["dropped"] = true;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these exception types become an "error" entry; any other exception is not
            // caught here, though finally still stores the report.
            report["error"] = ex.Message;
        }
        finally
        {
            Log.Info("editor", $"(test) drop: {report.ToJsonString()}");
            // Stored last, so a lastDrop poll sees either null or the finished report.
            s_lastDrop = report;
        }
    }
}
