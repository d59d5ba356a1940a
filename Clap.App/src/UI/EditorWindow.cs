using Clap.App.Frame;
using Clap.App.SettingsUI;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Scratch;
using Clap.Platform;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace Clap.App.Editor;

/// <summary>
/// The screenshot editor: one window per picture. The picture and its marks on the
/// <see cref="EditorCanvas"/> (the <see cref="ShotBoard"/>'s tools over the
/// <see cref="AnnotationCanvasModel"/>'s zoom and crop), the frame panel beside it, and the crop
/// bar over it while cropping. A save renders the edit into the file its destination names.
/// </summary>
public sealed class EditorWindow : Window
{
    static readonly List<EditorWindow> Open = [];
    const double PanelWidth = 272;

    /// <summary>Every editor that is open, oldest first.</summary>
    public static IReadOnlyList<EditorWindow> All => Open;

    /// <summary>The editor opened or brought forward last.</summary>
    public static EditorWindow? Latest => Open.LastOrDefault();

    readonly SourceImage _picture;
    readonly Func<EditorWindow, string> _saveDestination;
    readonly Grid _panelHost;
    readonly CropBar _cropBar;
    bool _closing;

    /// <summary>The picture's file, which a save to the same place rewrites.</summary>
    public string FilePath { get; }

    /// <summary>The picture's name, the window's title.</summary>
    public string DocumentTitle { get; }

    /// <summary>Run once the window has gone, however it went.</summary>
    public Action? OnClose { get; init; }

    public nint Hwnd => WindowNative.GetWindowHandle(this);

    public ScreenshotEditorSession Session { get; }
    public AnnotationCanvasModel Model { get; }
    public ShotBoard Board { get; }
    public EditorCanvas Canvas { get; }
    public FrameworkElement CanvasElement => Canvas;
    public FramePanel Panel { get; }

    /// <summary>Whether the frame panel is showing.</summary>
    public bool PanelVisible => _panelHost.Visibility == Visibility.Visible;

    /// <summary>Edits made since the picture opened or was last saved.</summary>
    public bool HasUnsavedEdits { get; private set; }

    public bool IsSaving { get; private set; }

    /// <summary>Where the last save wrote.</summary>
    public string? SavedPath { get; private set; }

    public EditorWindow(string file, string documentTitle, SourceImage picture, Func<EditorWindow, string> saveDestination)
    {
        FilePath = file;
        DocumentTitle = documentTitle;
        _picture = picture;
        _saveDestination = saveDestination;
        Title = documentTitle;
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Clap.ico"));
        SettingsWindow.StyleCaptionButtons(AppWindow.TitleBar);

        Model = new AnnotationCanvasModel(picture.Size, picture.Size, picture.Width, picture.Height, picture.CornersTransparent)
        {
            Defer = action => DispatcherQueue.TryEnqueue(() => action()),
        };
        Model.Beep += Beep;
        Session = new ScreenshotEditorSession(Model, FrameServices.Presets, Services.Settings, EditorExporter.IsFramed(file));
        Board = new ShotBoard(Model, picture.Pixels)
        {
            OnEdit = Edited,
            OnCopyAll = CopyPicture,
            OnHideSensitiveText = Redact,
            OnCopyText = CopyText,
        };
        Canvas = new EditorCanvas(Model, Board, picture, FrameServices.Backgrounds) { Accent = PanelLook.Accent };
        Model.Edited += Edited;
        Model.CropChanged += () => { ShowCropBar(); Edited(); };

        Panel = new FramePanel(Session.PanelSettings, Session.Presets);
        Panel.Changed += (settings, continuing) => { Session.PanelChanged(settings, continuing); Edited(); };
        Session.PanelApply += Panel.Apply;

        _cropBar = new CropBar(PanelLook.Accent)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _cropBar.AspectChosen += Model.SetCropAspect;
        _cropBar.ResetChosen += Model.ResetCropBox;
        _cropBar.CancelChosen += Model.CancelCrop;
        _cropBar.DoneChosen += Model.ApplyCrop;

        var copy = new Button { Content = "Copy", HorizontalAlignment = HorizontalAlignment.Stretch };
        copy.Click += (_, _) => CopyPicture();
        var save = MacControls.AccentButton(new Button { Content = "Save", HorizontalAlignment = HorizontalAlignment.Stretch });
        save.Click += (_, _) => Save();
        AutomationProperties.SetAutomationId(copy, "editor.copy");
        AutomationProperties.SetAutomationId(save, "editor.save");
        var actions = new Grid { ColumnSpacing = 8, Margin = new Thickness(12) };
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.Children.Add(copy);
        Grid.SetColumn(save, 1);
        actions.Children.Add(save);

        _panelHost = new Grid { Width = PanelWidth, Background = new SolidColorBrush(PanelLook.Surface),
            Visibility = Services.Settings.FramePanelVisible ? Visibility.Visible : Visibility.Collapsed };
        _panelHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _panelHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _panelHost.Children.Add(Panel);
        Grid.SetRow(actions, 1);
        _panelHost.Children.Add(actions);

        var stage = new Grid();
        stage.Children.Add(Canvas);
        stage.Children.Add(_cropBar);
        var root = new Grid { RequestedTheme = ElementTheme.Dark };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(stage);
        Grid.SetColumn(_panelHost, 1);
        root.Children.Add(_panelHost);
        root.KeyDown += OnKeyDown;
        root.CharacterReceived += (_, e) =>
        {
            if (Model.IsCropping || char.IsControl(e.Character)) return;
            Canvas.BoardLayer.Type(e.Character.ToString());
            e.Handled = true;
        };
        AutomationProperties.SetAutomationId(root, "editor");
        Content = root;

        // The close button asks about unsaved edits first.
        AppWindow.Closing += (_, e) =>
        {
            if (_closing || !HasUnsavedEdits) return;
            e.Cancel = true;
            RequestClose();
        };
        Closed += (_, _) => Gone();
        Open.Add(this);
    }

    /// <summary>Opens the window at <paramref name="placement"/>, or sized to the picture and
    /// centred on the screen under the pointer.</summary>
    public void Show(RectInt32? placement)
    {
        if (placement is { } at) AppWindow.MoveAndResize(at);
        else
        {
            var monitor = Monitors.UnderPointer();
            var work = monitor.WorkArea;
            var scale = monitor.Scale;
            var size = ScreenshotEditorSession.WindowSize(_picture.Size,
                new CGSize(work.Width / scale, work.Height / scale), paletteWidth: Board.Chrome.Dock.Frame.Width);
            int w = (int)(size.Width * scale), h = (int)(size.Height * scale);
            AppWindow.MoveAndResize(new RectInt32((int)(work.MidX - w / 2.0), (int)(work.MidY - h / 2.0), w, h));
        }
        BringForward();
    }

    public void BringForward()
    {
        Open.Remove(this);
        Open.Add(this);
        SettingsWindow.PresentWindow(this, AppWindow);
    }

    void Edited()
    {
        HasUnsavedEdits = true;
        // The board can report an edit while the canvas is still being made.
        Canvas?.Invalidate();
    }

    void ShowCropBar()
    {
        _cropBar.Visibility = Model.IsCropping ? Visibility.Visible : Visibility.Collapsed;
        if (Model.IsCropping) _cropBar.Aspect = Model.CropAspect;
    }

    // ───────────────────────── tools ─────────────────────────

    public void ToggleCrop() { Board.ToggleCropTool(); ShowCropBar(); }

    public void SelectTool(ScratchTool tool) => Board.Choose(tool);

    public void PickColor(int index) => Board.SetColor(EditorBoard.EditorPalette[index].Color);

    public void PickSize(int index) => Board.SetSize((ScratchSize)index);

    public void Undo() => Board.Undo();

    public void Redo() => Board.Redo();

    public void TogglePanel()
    {
        _panelHost.Visibility = PanelVisible ? Visibility.Collapsed : Visibility.Visible;
        Services.Settings.FramePanelVisible = PanelVisible;
    }

    public void TypeForTests(string text) => Canvas.BoardLayer.Type(text);

    /// <summary>Hides e-mail addresses, keys and numbers: the picture's words are read, and each
    /// sensitive run gets a pixel redaction (one undo takes them all back).</summary>
    public async void Redact()
    {
        if (Board.Reading) return;
        var lines = await Read();
        if (lines is null) return;
        var found = SensitiveText.Find(lines.Select(l => l.Words ?? (IReadOnlyList<OcrWordBox>)[]));
        var added = Board.AddRedactions(found.Select(m => SensitiveText.Padded(m.Bounds)));
        var (title, detail) = SensitiveText.Notice(found, added);
        CaptureService.Notice?.Invoke(title, detail);
        Canvas.Invalidate();
    }

    /// <summary>The picture's words, on the clipboard, told as a text capture tells them.</summary>
    public async void CopyText()
    {
        var lines = await Read();
        if (lines is null) return;
        var delivery = TextDelivery.For(Ocr.Join(lines));
        if (delivery.Copy is { } copy) ClipboardService.SetText(copy);
        CaptureService.Notice?.Invoke(delivery.Title, delivery.Detail);
    }

    async Task<IReadOnlyList<OcrTextLine>?> Read()
    {
        Board.Reading = true;
        Board.Chrome.Refresh();
        try { return (await Task.Run(() => Ocr.RecognizeAsync(_picture.Pixels))).Lines; }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Error("editor", "couldn't read the picture's text", e);
            CaptureService.Notice?.Invoke("Couldn’t read the text", e.Message);
            return null;
        }
        finally
        {
            Board.Reading = false;
            Board.Chrome.Refresh();
        }
    }

    // ───────────────────────── saving ─────────────────────────

    EditorExporter.Edit CurrentEdit()
    {
        Board.Text.Commit();
        return new EditorExporter.Edit(Model.Annotations, Model.FrameSettings, Model.HasTransparentEdges, Session.SourceFramed, Model.Crop)
        {
            Items = Board.Editor.Items.ToList(),
        };
    }

    /// <summary>The edit, rendered, on the clipboard as a picture.</summary>
    void CopyPicture()
    {
        try
        {
            var output = EditorExporter.Render(_picture, CurrentEdit(), FrameServices.Backgrounds);
            ClipboardService.SetImage(output.Png, output.Image.Pixels, output.Image.Width, output.Image.Height, output.Image.Stride);
            CaptureService.Notice?.Invoke("Copied", DocumentTitle);
        }
        catch (Exception e) when (e is IOException or System.Runtime.InteropServices.COMException)
        {
            Log.Warn("editor", "copy: " + e.Message);
            Beep();
        }
    }

    /// <summary>The save button's: saves, and closes once saved.</summary>
    public void Save() => SaveNow(close: true);

    /// <summary>Renders the edit into the file the destination names; null when it couldn't be
    /// written (a notice says why). Closes the window after a good save when asked.</summary>
    public EditorExporter.Output? SaveNow(bool close)
    {
        if (IsSaving) return null;
        IsSaving = true;
        try
        {
            var destination = _saveDestination(this);
            var edit = CurrentEdit();
            var output = EditorExporter.Save(destination, _picture, edit, FrameServices.Backgrounds);
            SavedPath = destination;
            HasUnsavedEdits = false;
            Log.Info("editor", "saved");
            AnalyticsFeature.Capture(AnalyticsEvents.ScreenshotSaved(edit.Frame));
            if (close) { IsSaving = false; Discard(); }
            return output;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("editor", "save failed", e);
            CaptureService.Notice?.Invoke("Couldn’t save the picture", e.Message);
            return null;
        }
        finally { IsSaving = false; }
    }

    // ───────────────────────── closing ─────────────────────────

    /// <summary>As the close button: asks about unsaved edits first.</summary>
    public async void RequestClose()
    {
        if (!HasUnsavedEdits) { Discard(); return; }
        switch (await MacControls.AskToSave(Content.XamlRoot, $"Save the changes to “{DocumentTitle}”?", "Your edits are lost if you don’t save them."))
        {
            case ContentDialogResult.Primary: SaveNow(close: true); break;
            case ContentDialogResult.Secondary: Discard(); break;
        }
    }

    /// <summary>Closes without asking; the edits go with it.</summary>
    public void Discard()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    void Gone()
    {
        _closing = true;
        Open.Remove(this);
        Canvas.TearDown();
        Board.TearDown();
        Session.Dispose();
        OnClose?.Invoke();
    }

    /// <summary>Quitting with unsaved edits: asks once, over the latest editor holding some.
    /// True when the edits may go.</summary>
    public static async Task<bool> ConfirmDiscardingAllAsync()
    {
        var unsaved = Open.Where(e => e.HasUnsavedEdits || e.IsSaving).ToList();
        if (unsaved.Count == 0) return true;
        var front = unsaved[^1];
        front.BringForward();
        var dialog = new ContentDialog
        {
            Title = unsaved.Count == 1 ? $"Quit without saving “{front.DocumentTitle}”?" : $"Quit without saving {unsaved.Count} pictures?",
            Content = "Your edits are lost if you don’t save them.",
            PrimaryButtonText = "Quit Anyway",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = front.Content.XamlRoot,
            RequestedTheme = ElementTheme.Dark,
        };
        var quit = await dialog.ShowAsync() == ContentDialogResult.Primary;
        if (quit) foreach (var e in Open.ToList()) e.Discard();
        return quit;
    }

    /// <summary>A quit that was held back: each editor stays as it was, and the next quit asks again.</summary>
    public static void QuitCancelled() => Log.Info("editor", "quit cancelled");

    public static void Beep() => PadServices.Beep();

    // ───────────────────────── keys ─────────────────────────

    void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // The text box over the canvas types for itself.
        if (Canvas.TextBox is not null) return;
        bool Down(VirtualKey k) => (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(k) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        e.Handled = PressKeyForTests(e.Key, Down(VirtualKey.Control), Down(VirtualKey.Shift), Down(VirtualKey.Menu), e.KeyStatus.WasKeyDown);
    }

    /// <summary>A key on the window: the window's own commands, the crop's while cropping, the
    /// board's otherwise. True when something took it.</summary>
    public bool PressKeyForTests(VirtualKey key, bool ctrl, bool shift, bool alt, bool repeat)
    {
        if (ctrl && !alt)
        {
            switch (key)
            {
                case VirtualKey.S when !repeat: Save(); return true;
                case VirtualKey.W when !repeat: RequestClose(); return true;
                case VirtualKey.Z: if (shift) Redo(); else Undo(); return true;
                case VirtualKey.Y: Redo(); return true;
                case VirtualKey.C when !shift && Board.Editor.Selection.Count == 0 && !Board.Text.IsEditing: CopyPicture(); return true;
                case VirtualKey.R when shift: Redact(); return true;
                case VirtualKey.Number0: Model.ResetZoom(); return true;
            }
        }
        if (Model.IsCropping)
        {
            switch (key)
            {
                case VirtualKey.Enter: Model.ApplyCrop(); return true;
                case VirtualKey.Escape: Model.CancelCrop(); return true;
            }
        }
        return Canvas.BoardLayer.Key(new PadKey((uint)key, shift, ctrl, alt, repeat));
    }

    /// <summary>Where a canvas point lands in device pixels of the window's monitor, with that
    /// monitor's size.</summary>
    public (int X, int Y, int W, int H) WindowPixelsForTests(Point dip)
    {
        // The board layer covers the canvas from its corner, so their points are the same.
        var screen = Canvas.BoardLayer.ToScreen(new CGPoint(dip.X, dip.Y));
        var (x, y) = (screen.X, screen.Y);
        var monitor = Monitors.All().FirstOrDefault(m => m.Bounds.Contains(new CGPoint(x, y))) ?? Monitors.UnderPointer();
        return ((int)Math.Round(x - monitor.Bounds.X), (int)Math.Round(y - monitor.Bounds.Y), (int)monitor.Bounds.Width, (int)monitor.Bounds.Height);
    }
}
