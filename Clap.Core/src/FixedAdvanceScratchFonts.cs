using System;
using System.Collections.Generic;

namespace Clap.Core;

/// <summary>
///   Deterministic, head-less <see cref="IScratchFonts"/> for the shot-report renderer: every text element advances a
///   fixed <c>size·0.6</c> and draws its nonspace elements as boxes above the baseline — so typeset and geometry
///   depend only on the string and never on installed fonts. Word-wrapped to the flow width.
/// </summary>
public sealed class FixedAdvanceScratchFonts : IScratchFonts
{
    /// <summary>The shared instance — the wrapper is stateless, so one answer serves every render.</summary>
    public static readonly FixedAdvanceScratchFonts Shared = new();

    /// <summary>
    /// Face and weight are ignored; only the size shapes the geometry, so every face measures
    /// alike.
    /// </summary>
    public IScratchFont Font(ScratchFont face, double size, ScratchFontWeight weight) => new FixedAdvanceFont(size);

    private sealed class FixedAdvanceFont : IScratchFont
    {
        public FixedAdvanceFont(double size) => Size = size;

        public double Size { get; }

        /// <summary>
        /// At size 10 each element advances 6, so a width of 60 holds exactly 10 elements.
        /// </summary>
        private double Advance => Size * 0.6;

        public IReadOnlyList<ScratchTypesetLine> Typeset(string text, double width)
        {
            List<ScratchTypesetLine> lines = [];
            List<(List<string> Body, bool HadBreak)> paragraphs = SplitParagraphs(text);
            for (int p = 0; p < paragraphs.Count; p++)
            {
                (List<string> body, bool hadBreak) = paragraphs[p];
                // A single trailing newline introduces no blank final line.
                if (body.Count == 0 && !hadBreak && p == paragraphs.Count - 1 && p > 0) break;
                foreach (List<string> group in Wrap(body, width)) lines.Add(Line(group));
            }
            return lines;
        }

        // Paragraphs split on line-break text elements; each paragraph records whether it ended in a break so the
        // wrap can tell a trailing blank line from the empty final remainder.
        private static List<(List<string> Body, bool HadBreak)> SplitParagraphs(string text)
        {
            List<(List<string>, bool)> paragraphs = [];
            List<string> paragraph = [];
            // Text elements rather than chars keep a combining sequence or "\r\n" as one element,
            // one advance and one line break.
            System.Globalization.TextElementEnumerator graphemes = System.Globalization.StringInfo.GetTextElementEnumerator(text);
            while (graphemes.MoveNext())
            {
                string element = graphemes.GetTextElement();
                if (IsLineBreak(element))
                {
                    paragraphs.Add((paragraph, true));
                    paragraph = [];
                }
                else paragraph.Add(element);
            }
            // The remainder after the last break is always added, so empty text still yields one
            // empty paragraph and one line.
            paragraphs.Add((paragraph, false));
            return paragraphs;
        }

        private static bool IsLineBreak(string t) => t is "\n" or "\r" or "\r\n" or "\x2028" or "\x2029";

        private IEnumerable<List<string>> Wrap(List<string> body, double width)
        {
            // An empty paragraph still produces one empty line, which keeps blank lines between
            // breaks.
            if (body.Count == 0)
            {
                yield return [];
                yield break;
            }
            List<string> line = [];
            int i = 0;
            while (i < body.Count)
            {
                List<string> word = [];
                while (i < body.Count && !IsSpace(body[i])) word.Add(body[i++]);
                List<string> spaces = [];
                while (i < body.Count && IsSpace(body[i])) spaces.Add(body[i++]);
                // Flush on overflow: a nonspace run wider than the whole line is chopped into line-width pieces
                // first, so every emitted line stays bounded however long a word is.
                if (line.Count > 0 && (line.Count + word.Count) * Advance > width)
                {
                    yield return line;
                    line = [];
                }
                while (line.Count == 0 && word.Count * Advance > width && word.Count > 1)
                {
                    // With width 20 and advance 6 the fit is 3; a width below one advance still
                    // takes one element, so the loop always progresses.
                    int fit = Math.Max(1, (int)Math.Floor(width / Advance));
                    // A remainder that fits is left on the current line to be joined by the
                    // following words.
                    if (fit >= word.Count) break;
                    yield return word.GetRange(0, fit);
                    word = word.GetRange(fit, word.Count - fit);
                }
                line.AddRange(word);
                line.AddRange(spaces);
            }
            yield return line;
        }

        private static bool IsSpace(string t) => t.Length == 1 && char.IsWhiteSpace(t[0]);

        private static int VisibleCount(List<string> line)
        {
            int n = line.Count;
            while (n > 0 && IsSpace(line[n - 1])) n--;
            return n;
        }

        private ScratchTypesetLine Line(List<string> elements)
        {
            ScratchPath path = new();
            for (int i = 0; i < elements.Count; i++)
            {
                if (IsSpace(elements[i])) continue;
                // Each glyph box is inset 0.05·size and 0.5·size wide, rising 0.7·size above the
                // baseline.
                path.AddRect(new CGRect(i * Advance + Size * 0.05, -Size * 0.7, Size * 0.5, Size * 0.7));
            }
            // Trailing whitespace width is reported apart so callers can align on the visible
            // text.
            double trailing = (elements.Count - VisibleCount(elements)) * Advance;
            // Ascent 0.8·size and descent 0.2·size give a line height equal to the size.
            return new ScratchTypesetLine(elements.Count * Advance, trailing, Size * 0.8, Size * 0.2, path);
        }
    }
}
