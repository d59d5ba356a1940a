namespace Clap.Core;

/// <summary>
/// The behavior of a screenshot-editor window (<see cref="Clap.Windows.ScreenshotEditorWindow"/>):
/// sizing, the active size, presets, and framing. <see cref="AnnotationCanvasModel"/> is the editing core.
/// </summary>
public sealed class ScreenshotEditorSession : IDisposable
{
    /// <summary>
    /// Fixed content height of the frame panel, in points.
    /// </summary>
    public const double PanelContentHeight = 760;

    public AnnotationCanvasModel Canvas { get; }
    public PresetPicker Presets { get; }
    public FrameSettings PanelSettings { get; private set; }

    /// <summary>Raised when the frame changes under the panel, e.g. preset chips.</summary>
    public event Action<FrameSettings>? PanelApply;
    public bool SourceFramed { get; }
    private readonly Settings _settings;
    private readonly PresetsModel _presets;
    private bool _framingForcedOff;   // temp "Don't apply frame": don't remember that

    public ScreenshotEditorSession(AnnotationCanvasModel canvas, PresetsModel presets, Settings settings, bool sourceFramed)
    {
        Canvas = canvas;
        _presets = presets;
        _settings = settings;
        SourceFramed = sourceFramed;
        var startFrame = presets.NewScreenshotFrame;
        // A frame applied to an already framed source would double it, so framing starts off; the
        // flag keeps that temporary off state out of the saved settings.
        _framingForcedOff = sourceFramed && startFrame.Enabled;
        if (_framingForcedOff) startFrame.Enabled = false;
        canvas.FrameSettings = startFrame;
        PanelSettings = startFrame;
        // The picker reads the live panel frame through this lambda, so preset matching follows
        // later panel changes with no re-wiring.
        Presets = new PresetPicker(presets, () => (PanelSettings, (VideoLook?)null));
        Presets.OnPreset = PresetChosen;
        // A restored frame (e.g. undo) is shown in the panel and saved, just as a manual change
        // would be.
        canvas.FrameRestored += (fs) => { ShowInPanel(fs); Remember(fs); };
    }

    public void Dispose() => Presets.Dispose();

    /// <summary>Content-sized window: image + sidebar + palette + chrome, capped at 95% of the
    /// work area (5% margins). <c>paletteHeight/Margin</c> are the model's Height/Margin —
    /// the toolbar's height is always unbounded, so these come from the model.</summary>
    public static CGSize WindowSize(CGSize image, CGSize work, double paletteWidth,
        double paletteHeight = 48, double paletteMargin = 12)
    {
        // Fixed chrome around the image: 48 wide; 92 plus the palette and its margins tall.
        var inset = new CGSize(48, 92 + paletteHeight + paletteMargin * 2);
        // Never upscales; e.g. a 4000×2000 image on a 1920×1080 work area with the default palette
        // gives min((1632−48)/4000, (918−164)/2000) ≈ 0.377.
        double scale = Math.Min(1, Math.Min((work.Width * 0.85 - inset.Width) / image.Width,
                                            (work.Height * 0.85 - inset.Height) / image.Height));
        double sidebar = 272;
        double wanted = Math.Max(640, paletteWidth + 48) + sidebar;
        // Width is at least 720 plus the sidebar, and wide enough to fit the palette.
        double w = Math.Max(Math.Max(720, image.Width * scale + inset.Width) + sidebar, wanted);
        // Height floors at 836, which wins over 420; the 95% cap is applied last, so it can still
        // shrink below 836.
        double h = Math.Min(work.Height * 0.95, Math.Max(420, Math.Max(image.Height * scale + inset.Height, 836.0)));
        // Both sides end up at most 95% of the work area.
        return new CGSize(Math.Min(w, work.Width * 0.95), h);
    }

    /// <summary>Size chip <paramref name="i"/>. With <paramref name="remember"/> (the chip click),
    /// the choice sticks as the new default. Otherwise (the palette reveal) it just applies
    /// the current size's chip.</summary>
    public void PickSize(int i, bool remember)
    {
        // Only the chip click saves the index; a reveal applies without writing settings.
        if (remember) _settings.AnnotationSize = i;
        // Assumes i is a valid index; InitialSizeIndex clamps the stored value for this use.
        Canvas.SetLineWidth(EditorPalette.Sizes[i]);
    }

    /// <summary>
    /// A stored size from an older or edited settings file can be out of range, so it is clamped.
    /// </summary>
    public int InitialSizeIndex => Math.Clamp(_settings.AnnotationSize, 0, EditorPalette.Sizes.Count - 1);

    /// <summary>An overlay panel changed the frame (the editor's Swift path, onChange:): auto-apply
    /// it and remember it. <paramref name="continuing"/> is the within-one-adjustment flag.</summary>
    public void PanelChanged(FrameSettings fs, bool continuing)
    {
        // Manual on/off resumes remembering; sliders while "off" stay temporary.
        if (fs.Enabled != Canvas.FrameSettings.Enabled) _framingForcedOff = false;
        // Save before applying to the canvas so the stored frame matches what is drawn.
        PanelSettings = fs;
        Remember(fs);
        Canvas.ChangeFrame(fs, continuing);
        Presets.Refresh();
    }

    private void PresetChosen(LookPreset preset)
    {
        // The frame is derived from the current canvas frame, so the preset applies on top of it.
        var fs = _presets.FrameOf(preset, Canvas.FrameSettings, true);
        // Same rule as PanelChanged: a preset that toggles framing ends the temporary off state.
        if (fs.Enabled != Canvas.FrameSettings.Enabled) _framingForcedOff = false;
        Remember(fs);
        Canvas.ChangeFrame(fs, false);
        ShowInPanel(fs);
    }

    private void ShowInPanel(FrameSettings fs)
    {
        PanelSettings = fs;
        PanelApply?.Invoke(fs);   // silent apply — show without re-entering AutoApply
        Presets.Refresh();
    }

    private void Remember(FrameSettings fs)
    {
        var toSave = fs;
        // While forced off, the saved Enabled stays at its previous value, so the next screenshot
        // still frames.
        if (_framingForcedOff) toSave.Enabled = FrameSettingsSaved.Frame(_settings).Enabled;
        FrameSettingsSaved.SetFrame(_settings, toSave);
    }
}
