namespace Clap.Core;

/// <summary>
/// A settings form's layout: what a settings window holds, in order, top to bottom — not
/// where it sits; the window that holds it does that.
/// </summary>
public sealed class SettingsForm
{
    /// <summary>
    /// The width of every settings window and the content width of each group inside one
    /// — 340 plus 240.
    /// </summary>
    public const double Width = 580;

    /// <summary>
    /// Items keep the order they were added in, which is the order the window lays them out, top to
    /// bottom.
    /// </summary>
    readonly List<SettingsItem> items = [];

    /// <summary>What the window holds, in order, top to bottom.</summary>
    public IReadOnlyList<SettingsItem> Items => items;

    public void Header(string text, bool locked = false) => items.Add(new SettingsItem.Header(text, locked));

    /// <summary>
    /// The rows are copied into an array, so a later change to the caller's sequence does not alter
    /// the group.
    /// </summary>
    public void Group(IEnumerable<SettingsRow> rows) => items.Add(new SettingsItem.Group(rows.ToArray()));

    public void Note(string text) => items.Add(new SettingsItem.Note(text));

    public void Aside(string text, SettingsControl control) => items.Add(new SettingsItem.Aside(text, control));

    public void Hero(string name, string version, string byline) =>
        items.Add(new SettingsItem.Hero(name, version, byline));

    public void Title(string title, string subtitle) => items.Add(new SettingsItem.Title(title, subtitle));

    public void Keys(
        IReadOnlyList<(string Keys, string Detail)> keys,
        string? caption = null)
        => items.Add(new SettingsItem.KeyLine(keys, caption));

    /// <summary>
    /// An introduction: a heading line, a line of keys below it and a line of working under
    /// it, with an optional button.
    /// </summary>
    public void TryIt(string title, string keys, string detail, WelcomeContent.TryLook look, SettingsControl.Button? button = null) =>
        items.Add(new SettingsItem.TryIt(title, keys, detail, look, button));

    /// <summary>A primary button sitting on its own.</summary>
    public void Primary(SettingsControl.Button button) => items.Add(new SettingsItem.Primary(button));

    /// <summary>The rows of every group, in the window's order.</summary>
    public IEnumerable<SettingsRow> Rows =>
        items.OfType<SettingsItem.Group>().SelectMany(g => g.Rows);

    /// <summary>
    /// Every control the window holds, in the same order.
    ///
    /// A group's row can be one control or several side by side; this flattens both.
    /// </summary>
    public IEnumerable<SettingsControl> Controls
    {
        // This is computed lazily on every enumeration, so each lookup by id walks the items
        // again.
        get
        {
            foreach (var item in items)
            {
                switch (item)
                {
                    case SettingsItem.Group g:
                        foreach (var row in g.Rows)
                            if (row.Control is { } control)
                                foreach (var c in Flatten(control)) yield return c;
                        break;
                    case SettingsItem.Aside a:
                        foreach (var c in Flatten(a.Control)) yield return c;
                        break;
                    case SettingsItem.Primary p:
                        yield return p.Button;
                        break;
                    // A TryIt without a button adds nothing here; Header, Note, Hero, Title and
                    // KeyLine items hold no controls.
                    case SettingsItem.TryIt { Button: { } b }:
                        yield return b;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Flattening recurses, so a Several nested inside another Several still yields its controls
    /// one by one.
    /// </summary>
    static IEnumerable<SettingsControl> Flatten(SettingsControl c) => c is SettingsControl.Several several
        ? several.Controls.SelectMany(Flatten)
        : [c];

    /// <summary>A control by the identifier it was given when the window was built.</summary>
    public SettingsControl? Control(string id) => Controls.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// A control that exists but is of another type also gives null.
    /// </summary>
    public T? Control<T>(string id) where T : SettingsControl => Control(id) as T;

    /// <summary>
    /// Every text the window shows — headers, notes, row titles and their small notes,
    /// and the labels and captions of the controls.
    /// </summary>
    public IReadOnlyList<string> Texts()
    {
        // Item texts come first in item order, then all control texts, so the result does not
        // interleave a row's title with its control's label.
        var texts = new List<string>();
        foreach (var item in items)
            switch (item)
            {
                case SettingsItem.Header h: texts.Add(h.Text); break;
                case SettingsItem.Note n: texts.Add(n.Text); break;
                case SettingsItem.Aside a: texts.Add(a.Text); break;
                case SettingsItem.Hero h:
                    texts.AddRange([h.Name, h.Version, h.Byline]);
                    break;
                case SettingsItem.Title t:
                    texts.AddRange([t.Text, t.Subtitle]);
                    break;
                case SettingsItem.TryIt t:
                    texts.Add(t.Heading);
                    // Only the keys line is optional; the heading and detail are always added.
                    if (t.Keys is { } tk)
                        texts.Add(tk);
                    texts.Add(t.Detail);
                    break;
                case SettingsItem.KeyLine k:
                    foreach (var (keys, detail) in k.Keys)
                        texts.AddRange([keys, detail]);
                    if (k.Caption is { } c)
                        texts.Add(c);
                    break;
                case SettingsItem.Group g:
                    foreach (var row in g.Rows)
                    {
                        texts.Add(row.Title);
                        if (row.Note is { } note)
                            texts.Add(note);
                    }

                    break;
            }

        foreach (var control in Controls)
            switch (control)
            {
                case SettingsControl.Button b: texts.Add(b.Title); break;
                case SettingsControl.Keys k: texts.Add(k.Text); break;
                case SettingsControl.Value v: texts.Add(v.Text); break;
                case SettingsControl.Meter m: texts.Add(m.Text); break;
                case SettingsControl.Shortcut s: texts.Add(s.Text); break;
                case SettingsControl.Check c: texts.Add(c.Label); break;
                // Only the selected option's title is listed, and an out-of-range selection such
                // as -1 adds nothing instead of throwing.
                case SettingsControl.Choice ch
                    when ch.Selected >= 0 && ch.Selected < ch.Options.Count:
                    texts.Add(ch.Options[ch.Selected].Title);
                    break;
            }

        return texts;
    }
}
