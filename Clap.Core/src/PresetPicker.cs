using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>Drives a preset picker. The display title, the menu and the click are driven from here, so each picker is the same code rather than a copy. Update/rename/delete live only under the active preset; with none selected, Save creates a new one.</summary>
public sealed class PresetPicker : IDisposable
{
    private readonly PresetsModel _presets;
    private readonly Func<(FrameSettings Settings, VideoLook? VLook)> _look;

    /// <summary>What the picker shows — the matching preset's name, the active one's marked as edited, or None.</summary>
    public string DisplayTitle { get; private set; } = "None";

    public PresetPicker(PresetsModel presets, Func<(FrameSettings Settings, VideoLook? VLook)> look)
    {
        _presets = presets;
        _look = look;

        // Refresh runs on every list change, so a deleted preset or a changed match shows at once;
        // Dispose must unhook it or the list keeps this picker alive.
        _presets.Changed += Refresh;
        // Sets the title before any view reads it, so it never shows "None" while a look already
        // matches a preset.
        Refresh();
    }

    public void Dispose() => _presets.Changed -= Refresh;

    /// <summary>The shared presets list.</summary>
    public PresetsModel Model => _presets;

    /// <summary>The preset currently in force, null until one is chosen or a look matches one. Held by id, so a renamed or updated preset stays the same.</summary>
    public Guid? ActivePreset { get; private set; }

    /// <summary>Fired when the displayed title changes.</summary>
    public event Action? TitleChanged;

    /// <summary>Applies a chosen preset — the enclosing view's own apply.</summary>
    public Action<LookPreset>? OnPreset { get; set; }

    /// <summary>Asks the enclosing view to prompt for a name and save, given a suggested name.</summary>
    public Action<string>? AskToSave { get; set; }

    /// <summary>Asks the view to prompt for a new name for the given preset.</summary>
    public Action<LookPreset>? AskToRename { get; set; }

    /// <summary>Asks the view to confirm, then delete the given preset.</summary>
    public Action<LookPreset>? AskToDelete { get; set; }

    /// <summary>The preset whose look matches the current one, null when it has been edited.</summary>
    public LookPreset? MatchingPreset
    {
        get
        {
            var (settings, vlook) = _look();
            // The active id is passed along, so when several presets share one look the active one
            // can win the match.
            return _presets.Matching(settings, vlook, ActivePreset);
        }
    }

    /// <summary>Works out what the picker shows. An active preset that's gone from the list is dropped; when the look matches no preset, the active one is shown as edited, or None when there is none.</summary>
    public void Refresh()
    {
        // Dropping a deleted preset first keeps the title from naming it as edited and keeps its
        // rows out of the menu.
        if (ActivePreset is { } id && _presets.Store.Preset(id) == null)
            ActivePreset = null;

        var matching = MatchingPreset;
        // A match always takes over as active, so picking settings by hand that equal a preset
        // selects it.
        if (matching is { } found)
            ActivePreset = found.Id;

        // Only an active preset still in the store is shown as edited; otherwise the title falls
        // back to None.
        if (matching == null && ActivePreset is { } active && _presets.Store.Preset(active) is { } held)
            DisplayTitle = held.Name + " (edited)";
        else if (matching == null)
            DisplayTitle = "None";
        else
            DisplayTitle = matching.Value.Name;

        // Fired on every refresh, even when the title text is unchanged.
        TitleChanged?.Invoke();
    }

    /// <summary>The picker's menu: its presets, Save as Preset, and the active one's update, rename and delete.</summary>
    public (IReadOnlyList<PresetMenuItem> Items, int Selected, Action<int> Run) Menu()
    {
        var presents = _presets.All;
        var matching = MatchingPreset;

        // The visible menu rows, and each one's work. A separator runs nothing.
        var rows = new List<(PresetMenuItem Item, Action Run)>();

        foreach (var preset in presents)
        {
            // Each row's action captures its own preset, not the shared loop variable.
            var p = preset;
            rows.Add((new PresetMenuItem(p.Name), () => Choose(p)));
        }

        // The separator only appears when there are presets above Save, so an empty list has no
        // leading divider.
        if (presents.Count > 0) rows.Add((PresetMenuItem.Separator, () => { }));
        rows.Add((new PresetMenuItem("Save as Preset…"), () => AskToSave?.Invoke(_presets.SuggestedName(_look().Settings))));

        // The update, rename and delete rows appear only while the active preset still exists in
        // the store.
        if (ActivePreset is { } activeId && _presets.Store.Preset(activeId) is { } active)
        {
            // Update is offered only when the look differs from the active preset, since saving a
            // matching look would change nothing.
            if (matching?.Id != active.Id)
                rows.Add((new PresetMenuItem($"Update “{active.Name}”"), () => UpdatePreset(active)));

            rows.Add((PresetMenuItem.Separator, () => { }));
            rows.Add((new PresetMenuItem($"Rename “{active.Name}”…"), () => AskToRename?.Invoke(active)));
            rows.Add((new PresetMenuItem($"Delete “{active.Name}”…", Destructive: true), () => AskToDelete?.Invoke(active)));
        }

        // The checkmark on the one the look matches. A separator never carries one, since its index is never the match's.
        var selected = -1;
        // Only the preset rows come first and in list order, so the index into All is also the row
        // index; with no match it stays -1.
        if (matching != null)
            for (var i = 0; i < presents.Count; i++)
                if (presents[i].Id == matching.Value.Id) { selected = i; break; }

        IReadOnlyList<PresetMenuItem> items = rows.Select(r => r.Item).ToList();
        // Out-of-range indices, such as -1 for no choice, are ignored rather than thrown on.
        return (items, selected, i => { if (i >= 0 && i < rows.Count) rows[i].Run(); });
    }

    /// <summary>Chooses a preset — applies it via the enclosing view.</summary>
    public void Choose(LookPreset preset)
    {
        // Set before OnPreset applies the look, so a refresh it triggers already prefers this
        // preset.
        ActivePreset = preset.Id;
        OnPreset?.Invoke(preset);
        // Called again after the apply in case the view changed the look without a Changed event.
        Refresh();
    }

    /// <summary>Saves the current look as a new preset and makes it the current one. Null when none was saved.</summary>
    public LookPreset? SavePreset(string name)
    {
        var (settings, vlook) = _look();
        // A failed save leaves the active preset and title as they were.
        if (_presets.Save(name, settings, vlook) is not { } preset) return null;

        ActivePreset = preset.Id;
        Refresh();
        return preset;
    }

    /// <summary>Saves the current look over a preset, keeping its name, and makes it the current one.</summary>
    public void UpdatePreset(LookPreset preset)
    {
        var (settings, vlook) = _look();
        _presets.Update(preset.Id, settings, vlook);

        ActivePreset = preset.Id;
        Refresh();
    }
}
