using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>One control inside a settings row — a switch, a dropdown, a capture keycap…</summary>
/// <remarks>
/// The control is a closed set of cases rather than an open family of classes, so a consumer
/// can handle it in an exhaustive <c>switch</c>. The types live in the core project, where any
/// user interface can share them.
/// </remarks>
public abstract record SettingsControl(string Id)
{
    /// <summary>An on-off switch.</summary>
    public sealed record Toggle(
        string Id, bool On, Action<bool> Changed, bool Enabled = true) : SettingsControl(Id);

    /// <summary>A dropdown of options; <c>Selected</c> is the index showing.</summary>
    public sealed record Choice(
        string Id, IReadOnlyList<ChoiceOption> Options, int Selected,
        Action<int> Changed, bool Enabled = true) : SettingsControl(Id)
    {
        /// <summary>Chooses the option whose <see cref="ChoiceOption.Title"/> is <c>title</c>; returns <c>false</c> when it is missing or disabled, or the control is disabled.</summary>
        public bool Choose(string title)
        {
            // IndexOf uses ordinal, case-sensitive string equality, so "wifi" will not match
            // "WiFi". With duplicate titles the first match wins; a null title can only match an
            // option whose Title is null.
            int index = Options.Select(o => o.Title).ToList().IndexOf(title);
            // All three guards run before Changed, so a refused choice never reaches the handler.
            // The check order only affects which condition is tested first, never the result.
            if (index < 0 || !Options[index].Enabled || !Enabled) return false;
            // Changed receives the position in Options, not the title, so a handler that reads
            // Selected gets an index into this same list. Selected itself is not updated here;
            // because the record is immutable, showing the new choice means building a fresh
            // Choice.
            Changed(index);
            return true;
        }
    }

    /// <summary>A push button.</summary>
    public sealed record Button(
        string Id, string Title, Action Click,
        bool Enabled = true, bool Destructive = false, bool Accent = false) : SettingsControl(Id)
    {
        /// <summary>Pushes the button, if it is enabled.</summary>
        public void Press() { if (Enabled) Click(); }
    }

    /// <summary>Keycaps naming a keystroke — <c>H E A R T</c> — and nothing else.</summary>
    /// <remarks>
    /// Read-only and label-only.
    /// </remarks>
    public sealed record Keys(string Id, string Text, bool Dim = false) : SettingsControl(Id);

    /// <summary>A plain readable value in a row — a column header, a version string.</summary>
    public sealed record Value(string Id, string Text) : SettingsControl(Id);

    /// <summary>A progress bar with its text.</summary>
    /// <remarks>
    /// <para>
    /// <b>Fraction</b> is the filled share of the track, <c>0</c>..<c>1</c>, and <b>Text</b> the words beside it.
    /// </para>
    /// </remarks>
    public sealed record Meter(string Id, double Fraction, string Text) : SettingsControl(Id);

    /// <summary>A shortcut recorder — the keycaps of a combination and the way to set it.</summary>
    /// <remarks>
    /// <para>
    /// <b>Kind</b> is the gesture being set, <b>Combo</b> the combination it holds — <c>null</c> for none — and <b>Dim</b>
    /// the grey an empty combination gives it. <b>Changed</b> receives a newly chosen combination.
    /// </para>
    /// </remarks>
    public sealed record Shortcut(
        string Id, CaptureKind Kind, KeyCombo? Combo, bool Dim,
        Action<KeyCombo?> Changed) : SettingsControl(Id)
    {
        /// <summary>The keycaps text, or <em>None</em> for an empty combination.</summary>
        public string Text => Combo?.Display ?? "None";
    }

    /// <summary>A quiet done-button that closes a capture view.</summary>
    /// <remarks>
    /// <para>
    /// Has no click action of its own; closing is left to whatever handles the row.
    /// </para>
    /// </remarks>
    public sealed record Check(string Id, string Label = "Done") : SettingsControl(Id);

    /// <summary>Several controls sharing one row.</summary>
    /// <remarks>
    /// <para>
    /// Each control carries its own unique <b>Id</b>.
    /// </para>
    /// </remarks>
    public sealed record Several(string Id, IReadOnlyList<SettingsControl> Controls) : SettingsControl(Id);
}
