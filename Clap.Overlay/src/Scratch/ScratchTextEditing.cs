using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Clap.Core;
using SharpGen.Runtime;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Clap.Overlay.Scratch;

/// Write text inside an item: Escape or Ctrl+Return lets go, Return starts a new line. The caret can be
/// moved with the mouse or the arrow keys, selections copied, cut, pasted and deleted, and edits can be
/// undone and redone, runs of typed characters as one step.
public sealed partial class ScratchTextEditing(ScratchBoard board)
{
    Guid? id;
    string text = "";
    bool fresh;

    // caret is where typing goes, anchor the other end of a selection, equal when there isn't one
    int caret, anchor;

    // undo and redo steps; a run of typed characters shares one step until the caret moves
    readonly List<(string Text, int Caret, int Anchor)> undo = [], redo = [];
    bool coalescing;
    double blinkFrom;
    (int At, bool Word)? press;

    /// The item being written into, null when none is.
    public Guid? EditingId => id;

    /// Whether an item is being written into.
    public bool IsEditing => id is not null;

    /// The text being written, before it is saved.
    public string Text => text;

    /// The highlighted range, start then length.
    public (int Start, int Length) Selection => (Math.Min(caret, anchor), Math.Abs(caret - anchor));

    /// Where typing goes.
    public int Caret => caret;

    /// Begins writing into an item that can hold text, saving any writing under way first.
    public void Begin(Guid id, bool fresh = false)
    {
        Commit();

        var existing = board.Editor.Item(id);
        // Items that are missing or cannot hold text are ignored, although any writing under way
        // has already been saved.
        if (existing is not { } item || !item.Kind.HoldsText) return;

        board.Editor.Begin();
        this.id = id;
        this.fresh = fresh;
        board.Editor.Select([id]);

        text = item.Text ?? "";
        anchor = 0;
        // Writing begins with the whole existing text selected and the caret at its end.
        caret = text.Length;
        undo.Clear();
        redo.Clear();
        coalescing = false;
        blinkFrom = FrameClock.Now;

        board.Canvas.Sync(false);
        board.Chrome.SelectionChanged();
        board.TextPlaced();
        Changed();
    }

    /// Saves the writing into the item and stops writing; a text item left empty is removed.
    public void Commit()
    {
        if (id is not { } editing) return;

        var text = this.text;
        var editor = board.Editor;
        // The id is cleared before the item is updated, so a Changed or Commit reached from the
        // updates below finds nothing being edited and does nothing.
        id = null;

        if (editor.Item(editing) is { } old)
        {
            if (text.Trim().Length == 0 && old.Kind == ScratchKind.Text)
            {
                // Nothing written, so the text item is no longer there.
                editor.Update(items => items.RemoveAll(i => i.Id == editing));
            }
            else
            {
                var item = old;
                // Only line breaks are trimmed from the ends, so leading or trailing spaces the
                // user typed are kept; whitespace-only text on a non-text item is saved as empty
                // rather than removed.
                item.Text = text.Trim().Length == 0 ? "" : text.Trim(['\r', '\n']);
                var fitted = editor.Fitted(item);
                editor.Update(items =>
                {
                    var at = items.FindIndex(x => x.Id == editing);
                    if (at >= 0) items[at] = fitted;
                });
            }
        }

        // A freshly placed item that was removed above is cancelled instead of ended, so placing
        // it and removing it leave no step behind.
        if (fresh && editor.Item(editing) is null) editor.Cancel();
        else editor.End();

        this.text = "";
        board.Canvas.Sync(false);
        board.Changed();
        board.Chrome.SelectionChanged();
        board.ToolUsed();
        board.TextPlaced();
    }

    /// Put again over the item as it is now, for when its size shifted with nothing typed.
    public void Follow() => board.Invalidate();

    /// Put again after the item was restyled mid-writing, leaving the text as it is.
    public void Restyled() => Follow();

    /// Types a string at the caret, replacing any selection.
    public void Insert(string s)
    {
        if (!IsEditing) return;

        var (start, length) = Selection;
        // Only a single non-whitespace character typed with nothing selected joins the current run
        // of typing.
        Remember(coalesce: s.Length == 1 && length == 0 && !char.IsWhiteSpace(s[0]));

        text = text[..start] + s + text[(start + length)..];
        caret = anchor = start + s.Length;
        Changed();
    }
    void Remember(bool coalesce)
    {
        // A new undo step is pushed unless this edit and the one before were both single typed
        // characters; whitespace, selections, deletes and pastes each start their own step, so "ab
        // cd" undoes as "ab " then "ab", for example.
        if (!coalesce || !coalescing) undo.Add((text, caret, anchor));
        coalescing = coalesce;
        // Any new edit drops the redo steps, since they no longer follow from the text.
        redo.Clear();
    }
    void Changed()
    {
        blinkFrom = FrameClock.Now;
        if (id is not { } editing) return;

        // The item takes the text as it stands and is fitted around it.
        var editor = board.Editor;
        var text = this.text;
        editor.Update(editing, (ref ScratchItem item) =>
        {
            item.Text = text;
            item = editor.Fitted(item);
        });

        board.TextPlaced();
        board.Invalidate();
    }

    void Delete(int start, int length)
    {
        if (length <= 0) return;
        Remember(coalesce: false);
        text = text[..start] + text[(start + length)..];
        caret = anchor = start;
        Changed();
    }
    void Move(int to, bool extend)
    {
        // The target is clamped, so callers may pass positions past either end.
        caret = Math.Clamp(to, 0, text.Length);
        if (!extend) anchor = caret;
        // Moving the caret ends the current run of typing, so the next character starts a new undo
        // step.
        coalescing = false;
        blinkFrom = FrameClock.Now;
        board.Invalidate();
    }

    /// Selects the whole text, where Ctrl+A lands.
    public void SelectAll()
    {
        anchor = 0;
        caret = text.Length;
        board.Invalidate();
    }

    /// A character typed, replacing any selection; Return is handled as a key.
    public void Char(char c)
    {
        if (!IsEditing) return;
        // Return arrives through KeyDown as well, so it is dropped here to keep it from being
        // inserted twice.
        if (c == '\r') return;
        // Tab is the one control character let through into the text.
        if (char.IsControl(c) && c != '\t') return;
        Insert(c.ToString());
    }

    /// A key pressed while writing, arrows and the usual shortcuts; printable keys and Ctrl shortcuts
    /// are swallowed rather than let through to choose a tool or cancel a drag.
    public bool KeyDown(PadKey k)
    {
        if (!IsEditing) return false;

        var (start, length) = Selection;
        switch (k.Vk)
        {
            case 27: // Escape, done there, nothing thrown away.
                Commit();
                return true;
            case 13:
                if (k.Ctrl) Commit(); else Insert("\n");
                return true;

            case 8: // Backspace
                if (length > 0) Delete(start, length);
                else if (caret > 0)
                {
                    // Ctrl+Backspace deletes back to the start of the word; plain Backspace
                    // removes one whole text element, so a combining mark or an emoji is never
                    // split.
                    var from = k.Ctrl ? WordStart(caret) : PreviousElement(caret);
                    Delete(from, caret - from);
                }
                return true;
            case 46: // Delete
                if (length > 0) Delete(start, length);
                else if (caret < text.Length)
                {
                    var to = k.Ctrl ? WordEnd(caret) : NextElement(caret);
                    Delete(caret, to - caret);
                }
                return true;

            case 37: // Left
                // With a selection, a plain arrow collapses it to the matching end rather than
                // moving the caret.
                if (length > 0 && !k.Shift) Move(start, false);
                else Move(k.Ctrl ? WordStart(caret) : PreviousElement(caret), k.Shift);
                return true;
            case 39: // Right
                if (length > 0 && !k.Shift) Move(start + length, false);
                else Move(k.Ctrl ? WordEnd(caret) : NextElement(caret), k.Shift);
                return true;
            case 36: // Home
                Move(k.Ctrl ? 0 : LineStart(caret), k.Shift);
                return true;
            case 35: // End
                Move(k.Ctrl ? text.Length : LineEnd(caret), k.Shift);
                return true;
            case 38: // Up
            case 40: // Down
                Move(Vertical(caret, k.Vk == 38 ? -1 : 1), k.Shift);
                return true;

            default:
                if (k.Ctrl)
                {
                    switch (k.Vk)
                    {
                        case 65: SelectAll(); return true;                          // all
                        // Copy and cut do nothing with an empty selection, but the key is still
                        // swallowed by the return below.
                        case 67 when length > 0: ScratchPasteboard.Board.WriteText(text.Substring(start, length)); return true;
                        case 88 when length > 0: ScratchPasteboard.Board.WriteText(text.Substring(start, length)); Delete(start, length); return true;
                        // Pasted Windows line endings become plain newlines, matching the newline
                        // inserted for Return.
                        case 86: { var s = ScratchPasteboard.Board.Read().Text; if (!string.IsNullOrEmpty(s)) Insert(s.Replace("\r\n", "\n", StringComparison.Ordinal)); return true; }
                        case 90: if (k.Shift) RedoTyping(); else UndoTyping(); return true;
                        case 89: RedoTyping(); return true;
                        case 87: Commit(); return true;
                    }
                    return true;
                }
                // Printable keys are swallowed, the rest let through
                return k.Vk is >= 0x20 and < 0x7f || k.Vk >= 0xba;
        }
    }

    // Undo and redo of the writing since it began, beeping when there is nothing left.
    void UndoTyping()
    {
        if (undo.Count == 0) { board.Beep(); return; }
        redo.Add((text, caret, anchor));
        (text, caret, anchor) = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        coalescing = false;
        Changed();
    }
    void RedoTyping()
    {
        if (redo.Count == 0) { board.Beep(); return; }
        undo.Add((text, caret, anchor));
        (text, caret, anchor) = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        coalescing = false;
        Changed();
    }

    // Boundaries between whole characters, so an accent or an emoji is held onto whole.
    int PreviousElement(int i)
    {
        if (i <= 0) return 0;
        var boundaries = StringInfo.ParseCombiningCharacters(text);
        int before = 0;
        // The last boundary before i is taken; it is 0 when none is found, since the first
        // boundary of a non-empty string is 0.
        foreach (var b in boundaries) { if (b >= i) break; before = b; }
        return before;
    }
    int NextElement(int i)
    {
        if (i >= text.Length) return text.Length;
        foreach (var b in StringInfo.ParseCombiningCharacters(text)) if (b > i) return b;
        return text.Length;
    }
    int WordStart(int i)
    {
        while (i > 0 && char.IsWhiteSpace(text[i - 1])) i--;
        while (i > 0 && !char.IsWhiteSpace(text[i - 1])) i--;
        return i;
    }
    int WordEnd(int i)
    {
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
        return i;
    }
    int LineStart(int i)
    {
        foreach (var (start, count) in LineRanges())
            if (i >= start && i <= start + count) return start;
        return 0;
    }
    int LineEnd(int i)
    {
        foreach (var (start, count) in LineRanges())
            if (i >= start && i <= start + count)
            {
                int end = start + count;
                while (end > start && (text[end - 1] == '\n' || text[end - 1] == ' ' && end == start + count && end < text.Length)) end--;
                return end;
            }
        return text.Length;
    }

    // Up and down by lines as the writing wraps, keeping the same x, so moving among wrapped lines
    // steps down the screen rather than through the letters.
    int Vertical(int i, int dir)
    {
        using var layout = MakeLayout(out _);
        if (layout is null) return i;

        layout.HitTestTextPosition((uint)i, false, out var cx, out var cy, out var metrics);
        // Aims half a line above the caret's top, or half a line below its bottom, so the hit
        // lands in the middle of the neighbouring line whatever its height.
        var target = cy + (dir < 0 ? -metrics.Height / 2f : metrics.Height * 1.5f);
        if (target < 0) return 0;

        RawBool trailing = default, inside = default;
        var hit = layout.HitTestPoint(cx, target, ref trailing, ref inside);
        // Below the last line jumps to the end of the text, just as above the first line jumps to
        // the start.
        if (!inside && target > layout.Metrics.Height) return text.Length;
        // A hit on the trailing side of a cluster puts the caret after the whole cluster.
        return (int)hit.TextPosition + (trailing ? (int)hit.Length : 0);
    }

    // The lines as laid out, each from where it starts through its break.
    // With no layout to go by, the whole text is one line.
    List<(int Start, int Count)> LineRanges()
    {
        var ranges = new List<(int, int)>();
        using var layout = MakeLayout(out _);
        if (layout is null) return [(0, text.Length)];

        int at = 0;
        foreach (var line in layout.LineMetrics)
        {
            // Line lengths from the layout include the line's break characters, so the ranges run
            // back to back with no gaps.
            ranges.Add((at, (int)line.Length));
            at += (int)line.Length;
        }

        return ranges;
    }

    public static double FontSize(ScratchItem item)
    {
        var style = item.Style;
        return item.Kind switch
        {
            ScratchKind.Text => style.FontSize ?? style.Size.Text,
            ScratchKind.Sticky => style.FontSize ?? style.Size.Sticky,
            ScratchKind.Line => style.FontSize ?? style.Size.Text * 0.7,
            _ => style.FontSize ?? style.Size.Text * 0.75,
        };
    }
    ScratchColor Shown(ScratchItem item) => board.Canvas.ExactInk ? item.Style.Color : item.Style.Color.Shown(board.Canvas.Dark);

    // The colour the text and the caret are written in.
    ScratchColor Ink(ScratchItem item)
    {
        var dark = board.Canvas.Dark;
        if (Look(item) == ScratchTextLook.Pill) return ScratchDrawing.Contrast(Shown(item));
        if (board.Canvas.ExactInk) return item.Style.Color;
        if (item.Kind == ScratchKind.Sticky) return new ScratchColor(0x1d1d1f, 0.92);
        if (item.Kind.IsShape && item.Style.Fill == ScratchFill.Solid)
        {
            var shown = item.Style.Color.Shown(dark);
            return shown.Luminance > 0.6 ? new ScratchColor(0x1d1d1f, 1) : new ScratchColor(0xffffff, 1);
        }
        return item.Style.Color.Shown(dark);
    }
    static ScratchTextLook Look(ScratchItem item) => item.Kind == ScratchKind.Text ? item.Style.TextLook : ScratchTextLook.Plain;

    // Where the text sits over the item, whether its width is fixed, and how it is aligned.
    (CGRect Box, bool Fixed, ScratchAlign Align) Place(ScratchItem item)
    {
        double font = FontSize(item), line = ScratchTextLayout.LineHeight(font);
        switch (item.Kind)
        {
            case ScratchKind.Text:
            {
                var box = item.Box;
                bool fixedWidth = item.FixedWidth;
                // An unfixed text box is widened by one font size so the next typed character fits
                // before the item is fitted again.
                if (!fixedWidth) box = new CGRect(box.X, box.Y, Math.Max(item.Box.Width, 2) + font, box.Height);
                var align = item.Style.Align;
                if (!fixedWidth && align != ScratchAlign.Left)
                    box = align == ScratchAlign.Center
                        ? new CGRect(item.Box.MidX - box.Width / 2, box.Y, box.Width, box.Height)
                        : new CGRect(item.Box.MaxX - box.Width, box.Y, box.Width, box.Height);
                return (new CGRect(box.X, box.Y, box.Width, Math.Max(box.Height, line)), fixedWidth, align);
            }
            case ScratchKind.Sticky:
            {
                var pad = ScratchDrawing.StickyPadding(item.Box);
                var box = item.Box.InsetBy(pad, pad);
                return (new CGRect(box.X, box.Y, box.Width, Math.Max(box.Height, line)), true, item.Style.Align);
            }
            case ScratchKind.Line:
            {
                // Labels on lines get at least 40 units plus two font sizes of width and sit
                // centred on the line's middle.
                var width = Math.Max(item.Box.Width, 40) + font * 2;
                var height = Math.Max(item.Box.Height, line);
                var at = item.LineMiddle;
                return (new CGRect(at.X - width / 2, at.Y - height / 2, width, height), true, ScratchAlign.Center);
            }
            default:
            {
                var box = item.Box.InsetBy(10, 0);
                var font2 = board.Editor.Fonts.Font(item.Style.Font, font, ScratchFontWeight.Bold);
                double height = Math.Max(ScratchTextLayout.Make(text, font2, Math.Max(box.Width, 10), ScratchAlign.Center).Size.Height, line);
                return (new CGRect(box.MinX, item.Box.MidY - height / 2, Math.Max(box.Width, 10), height), true, ScratchAlign.Center);
            }
        }
    }

    /// The text laid out as the item draws it, with the transform that carries it onto the view;
    /// null when nothing is being written.
    IDWriteTextLayout? MakeLayout(out Matrix3x2 toView)
    {
        toView = Matrix3x2.Identity;
        if (id is not { } editing || board.Editor.Item(editing) is not { } item) return null;

        var (box, fixedWidth, align) = Place(item);
        double font = FontSize(item);
        var weight = item.Kind == ScratchKind.Sticky ? ScratchFontWeight.Semibold : ScratchFontWeight.Bold;
        var format = DWriteScratchFonts.Shared.TextFormat(item.Style.Font, font, weight);
        // With no fixed width the layout gets a very large width and no wrapping, so the text runs
        // on one line unless a break is typed.
        var layout = OverlayGraphics.Write.CreateTextLayout(text.Length == 0 ? "" : text, format, fixedWidth ? (float)box.Width : 100000, 100000);
        layout.WordWrapping = fixedWidth ? WordWrapping.Wrap : WordWrapping.NoWrap;
        layout.TextAlignment = align switch { ScratchAlign.Center => TextAlignment.Center, ScratchAlign.Right => TextAlignment.Trailing, _ => TextAlignment.Leading };
        // Centred or right-aligned unfixed text needs the real box width, or alignment would place
        // it across the huge layout width.
        if (!fixedWidth && align != ScratchAlign.Left) layout.MaxWidth = (float)box.Width;

        // Lines spaced as the item draws them.
        double line = ScratchTextLayout.LineHeight(font);
        var lines = board.Editor.Fonts.Font(item.Style.Font, font, weight).Typeset(" ", 100000);
        // Line spacing is taken from the font's typeset metrics so the caret and hit tests line up
        // with how the item draws; when typesetting yields no lines, a quarter of the font size
        // stands in for the descent.
        double descent = lines is { Count: > 0 } ? lines[0].Descent : font * 0.25;
        layout.SetLineSpacing(LineSpacingMethod.Uniform, (float)line, (float)(line - descent));

        var view = ScratchCanvasRenderer.WorldToView(board.Canvas);
        var standing = item.Kind.HasBox && item.Rotation != 0
            ? Matrix3x2.CreateRotation((float)item.Rotation, new Vector2((float)item.Box.MidX, (float)item.Box.MidY))
            : Matrix3x2.Identity;
        // Order matters: it moves into the box, then turns with the item around the item's centre,
        // then goes to the view.
        toView = Matrix3x2.CreateTranslation((float)box.X, (float)box.Y) * standing * view;
        return layout;
    }

    /// The item being written into with its text taken out, null when none is.
    public ScratchItem? Untexted => id is { } editing && board.Editor.Item(editing) is { } item ? WithoutText(item) : null;

    static ScratchItem WithoutText(ScratchItem item)
    {
        item.Text = "";
        return item;
    }

    /// Draws the selection, the text being written and the blinking caret over the item.
    public void Draw(ID2D1DeviceContext dc, double now)
    {
        if (id is not { } editing || board.Editor.Item(editing) is not { } item) return;

        using var layout = MakeLayout(out var toView);
        if (layout is null) return;

        var original = dc.Transform;
        // The layout transform is applied before the existing one and put back in the finally
        // block, so later drawing is not moved.
        dc.Transform = toView * original;
        try
        {
            // The selection first, under the writing, in a faint accent so the writing stays
            // readable on top of it.
            var (start, length) = Selection;
            if (length > 0)
            {
                var hits = layout.HitTestTextRange((uint)start, (uint)length, 0, 0);
                using var tint = dc.CreateSolidColorBrush(PadColors.WithAlpha(board.Canvas.Accent, 0.32));
                foreach (var hit in hits)
                    dc.FillRectangle(new Rect(hit.Left, hit.Top, Math.Max(hit.Width, 2), hit.Height), tint);
            }

            var inked = Ink(item);
            using var brush = dc.CreateSolidColorBrush(new Color4((float)inked.R, (float)inked.G, (float)inked.B, (float)inked.A));
            double font = FontSize(item);
            switch (Look(item))
            {
                case ScratchTextLook.Shadow:
                    using (var shadow = dc.CreateSolidColorBrush(new Color4(0, 0, 0, 0.45f)))
                        dc.DrawTextLayout(new Vector2(0, (float)Math.Max(1, font / 24)), layout, shadow);
                    break;
                case ScratchTextLook.Outline:
                {
                    // eight copies around the text in the contrasting colour at full strength
                    var contrast = ScratchDrawing.Contrast(Shown(item));
                    using var outline = dc.CreateSolidColorBrush(new Color4((float)contrast.R, (float)contrast.G, (float)contrast.B, 1));
                    float reach = (float)(ScratchDrawing.TextLookReach(ScratchTextLook.Outline, font) / 2);
                    for (int i = 0; i < 8; i++)
                    {
                        double angle = i * Math.PI / 4;
                        // Eight copies at 45-degree steps around a circle of half the look's reach
                        // make up the outline.
                        dc.DrawTextLayout(new Vector2(reach * (float)Math.Cos(angle), reach * (float)Math.Sin(angle)), layout, outline);
                    }
                    break;
                }
            }

            // Colour fonts are enabled so emoji draw in their own colours.
            dc.DrawTextLayout(Vector2.Zero, layout, brush, DrawTextOptions.EnableColorFont);

            // The caret blinks at the system's rate and is hidden while text is selected; a redraw
            // is asked for when it next changes.
            double seconds = Math.Max(0.2, PadNativeBlink.Seconds);
            if ((now - blinkFrom) % (2 * seconds) < seconds && length == 0)
            {
                layout.HitTestTextPosition((uint)caret, false, out var cx, out var cy, out var metrics);
                float z = (float)board.Canvas.Zoom;
                // The caret width is divided by zoom, so it stays 1.5 pixels wide on screen at any
                // zoom.
                dc.FillRectangle(new Rect(cx - 0.75f / z, cy, 1.5f / z, metrics.Height), brush);
            }
            // A redraw is asked for at the next blink even when the caret is hidden, so the
            // animation keeps going.
            board.AnimateUntil(now + seconds);
        }
        finally { dc.Transform = original; }
    }

    /// Where the caret stands on the view, for placing things near it.
    public CGPoint? CaretInView()
    {
        using var layout = MakeLayout(out var toView);
        if (layout is null) return null;
        layout.HitTestTextPosition((uint)caret, false, out var x, out var y, out _);
        var v = Vector2.Transform(new Vector2(x, y), toView);
        return new CGPoint(v.X, v.Y);
    }

    /// A press on the text; a double press picks out the word under it.
    public bool MouseDown(CGPoint v, int clicks, bool shift)
    {
        if (TextIndexAt(v) is not { } index) return false;

        if (clicks >= 2)
        {
            // A double press selects the run of non-whitespace around the press, without regard to
            // word punctuation.
            int start = index, end = index;
            while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
            while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
            anchor = start; caret = end;
            press = (start, Word: true);
        }
        else
        {
            Move(index, shift);
            // A shift-press keeps the earlier anchor, so a drag that follows extends the existing
            // selection.
            press = ((shift ? anchor : index), Word: false);
        }
        board.Invalidate();
        return true;
    }
    /// The press is over: a later move no longer extends the selection.
    public void MouseUp() => press = null;

    public void MouseDragged(CGPoint v)
    {
        if (press is not { } held) return;
        if (TextIndexAt(v, clamp: true) is not { } index) return;
        anchor = held.At;
        caret = index;
        board.Invalidate();
    }

    int? TextIndexAt(CGPoint v, bool clamp = false)
    {
        using var layout = MakeLayout(out var toView);
        if (layout is null || !Matrix3x2.Invert(toView, out var back)) return null;

        // The point carried back into the layout's own space.
        var p = Vector2.Transform(new Vector2((float)v.X, (float)v.Y), back);

        // A press well away from the text is not taken, unless clamped to it.
        var metrics = layout.Metrics;
        float slack = 6f / (float)board.Canvas.Zoom;
        // Once the layout width goes past 50000 it is the unwrapped placeholder, so the measured
        // text width is used for the press bounds instead.
        float width = Math.Max(metrics.LayoutWidth < 50000f ? metrics.LayoutWidth : metrics.WidthIncludingTrailingWhitespace, metrics.WidthIncludingTrailingWhitespace);
        float left = metrics.LayoutWidth < 50000f ? 0 : metrics.Left;
        // Presses more than 6 screen pixels outside the text are ignored unless clamped, which
        // dragging always asks for.
        if (!clamp && (p.X < left - slack || p.X > left + width + slack || p.Y < -slack || p.Y > Math.Max(metrics.Height, 1) + slack)) return null;

        RawBool trailing = default, inside = default;
        var hit = layout.HitTestPoint(p.X, p.Y, ref trailing, ref inside);
        // The result is clamped because a hit past the last cluster can report a position beyond
        // the text.
        return Math.Clamp((int)hit.TextPosition + (trailing ? (int)hit.Length : 0), 0, text.Length);
    }
}
