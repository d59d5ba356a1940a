using Clap.Core;

namespace Clap.Media.Playback;

/// <summary>What the session asks of the editor about the zoom area on the preview.</summary>
public static class EditorZoomArea
{
    extension(RecordingEditor editor)
    {
        /// <summary>Whether a zoom's area is being edited on the preview: one zoom is selected
        /// (the one <see cref="RecordingEditor.AreaChanged"/> changes) and nothing plays.</summary>
        public bool EditsZoomArea => editor.Model.SelectedZoom is not null && !editor.IsPlaying;
    }
}
