
namespace Clap.Core;

/// <summary>
/// Which panel shows. Only the tabs that mean something for this recording are there: no pointer track means
/// no Pointer tab, no webcam means no Camera tab. The tab the user last chose is remembered
/// (<see cref="Settings.RecordingInspectorTab"/>).
/// </summary>
public sealed partial class RecordingInspector
{
    /// <summary>
    /// Same order as Tab's declaration, which is the order the tabs are drawn.
    /// </summary>
    public static readonly IReadOnlyList<Tab> AllTabs = [Tab.Timeline, Tab.Pointer, Tab.Frame, Tab.Camera];

    /// <summary>The short name the panel shows by a tab.</summary>
    public static string Title(Tab tab) => tab switch { Tab.Timeline => "Time", Tab.Pointer => "Cursor", Tab.Frame => "Frame", _ => "Cam" };

    /// <summary>The tabs this recording has, in the order they're drawn.</summary>
    public IReadOnlyList<Tab> ShownTabs { get; }

    /// <summary>The panel showing; always one of <see cref="ShownTabs"/>.</summary>
    public Tab CurrentTab { get; private set; }

    /// <summary>Lays out the controls this recording has, and shows the remembered tab from <see cref="Settings.RecordingInspectorTab"/> when <see cref="ShownTabs"/> has it.</summary>
    public RecordingInspector(RecordingEditorModel model, Settings? settings = null)
    {
        _model = model; _settings = settings;
        var doc = model.Document;
        // Time and Frame are always shown. Pointer needs a track, and Camera needs webcam footage.
        var tabs = new List<Tab> { Tab.Timeline };
        if (doc.Track is not null) tabs.Add(Tab.Pointer);
        tabs.Add(Tab.Frame);
        if (doc.Webcam is not null) tabs.Add(Tab.Camera);
        ShownTabs = tabs;
        // A remembered int is used only when it names a Tab; otherwise it is 0 (Timeline). Select
        // then falls back to Timeline when this recording lacks that tab, for example Camera on a
        // recording with no webcam.
        Select((RecordingInspector.Tab)(settings is not null && Enum.IsDefined((RecordingInspector.Tab)settings.RecordingInspectorTab) ? settings.RecordingInspectorTab : 0));
        FramePanelSettings = model.Edit.Frame;

        var trackEdits = doc.Track is not null;
        // Max stays at least 0.01 above Lowest, so the slider never has zero range even when
        // MaxZoomScale is below Lowest.
        Depth = new SliderRow("Depth", ZoomSegment.Scales.Lowest, Math.Max(ZoomSegment.Scales.Lowest + 0.01, model.MaxZoomScale), RecordingTimeline.DepthLabel);
        if (trackEdits) Follow = new Item("Follow the pointer");
        AreaNote = new Item("Drag the frame on the video to choose what the zoom shows; drag a corner to zoom closer or wider.");
        DeleteButton = new Item("Delete Zoom");
        SlowSpeed = new Segments(model.SlowMoSpeeds.Select(RecordingTimeline.SpeedLabel).ToList());
        // The note appears only when the slowest reachable speed is above the first of
        // SlowMo.SpeedChoices.
        if (model.SlowestSlowMo is { } slowest && slowest > SlowMo.SpeedChoices[0]) SlowLimitNote = new Item(SlowLimitText(slowest, (int)CGMath.Rounded(doc.FrameRate)));
        SlowNote = new Item("It glides in and out, with frames made in between so it doesn’t stutter. Right-click it on the timeline to change that, or to mute it.");
        SlowDelete = new Item("Delete Slow-mo");
        AddNote = new Item("Point at the zoom row on the timeline and click to add a zoom, or press Z. To add a slow-mo, press the tortoise beside the scissors (or M) at the playhead, or right-click a clip. Click one to change it.");
        if (doc.Track is { VisibleClicks.IsEmpty: false }) ResetButton = new Item("Reset Zooms");
        // Under 0.01 reads Off: 0.005 shows Off, and 0.5 shows 50%.
        Blur = new SliderRow("Amount", 0, 1, v => v < 0.01 ? "Off" : Percent(v));
        // Under 0.005 reads Off: 0.004 shows Off, and 0.006 rounds to 1%.
        string Level(double v) => v < 0.005 ? "Off" : Percent(v);
        if (doc.HasTwoSounds)
        {
            VoiceLevel = new SliderRow("Voice", SoundLevels.Range.Min, SoundLevels.Range.Max, Level);
            SystemLevel = new SliderRow("System sound", SoundLevels.Range.Min, SoundLevels.Range.Max, Level);
        }
        Hide = new Item("Hide cursor");
        Size = new SliderRow("Size", PointerStyle.Sizes.Smallest, PointerStyle.Sizes.Largest, v => $"{CFormat.G(v, 2)}×");
        // Only 0 or less reads Off, so 0.001 shows 0%.
        Smoothing = new SliderRow("Smoothing", 0, 1, v => v <= 0 ? "Off" : Percent(v));
        Idle = new Item("Hide when still");
        Effect = new Item("Click effect");
        Ripple = new Item("Click ripples");
        Arrow = new Item("Always the arrow");
        // Note returns text for every limitation, including none.
        PointerNote = new Item(Note(doc.Limits, doc.Size)!);

        if (doc.Webcam is not null)
        {
            WebcamShown = new Item("Show the camera");
            WebcamShape = new Segments(WebcamShapes.AllCases.Select(WebcamShapes.Label).ToList());
            WebcamSize = new SliderRow("Size", WebcamOverlay.Sizes.min, WebcamOverlay.Sizes.max, Percent);
            WebcamRing = new Item("Ring");
            WebcamShadow = new Item("Shadow");
            WebcamMirror = new Item("Mirror");
            WebcamPopOut = new Item("Pop out");
            WebcamRise = new SliderRow("Head above", Core.WebcamPopOut.Rises.Min, Core.WebcamPopOut.Rises.Max, Percent);
            WebcamZoom = new SliderRow("Zoom", Core.WebcamPopOut.Zooms.Min, Core.WebcamPopOut.Zooms.Max, Percent);
            WebcamAnimate = new Item("Animate");
            WebcamGlide = new SliderRow("Glide", WebcamOverlay.Glides.min, WebcamOverlay.Glides.max, v => CFormat.Fixed(v, 1) + " s");
            WebcamKeyframes = [];
        }
        // Runs last, once every control exists.
        Refresh();
    }

    /// <summary>
    /// Shows <paramref name="tab"/> - or, if the recording doesn't have it, the timeline the
    /// panel always has (the recording's tabs are in <see cref="ShownTabs"/>).
    /// </summary>
    public void Select(Tab tab) => CurrentTab = ShownTabs.Contains(tab) ? tab : Tab.Timeline;

    /// <summary>Shows <paramref name="tab"/> and remembers it as the next recording's tab too.</summary>
    public void TabChosen(Tab tab)
    {
        Select(tab);
        // Stores CurrentTab rather than tab, so a tab this recording lacks is saved as Timeline.
        if (_settings is { } settings) settings.RecordingInspectorTab = (int)CurrentTab;
    }
}
