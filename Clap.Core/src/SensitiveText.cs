using System.Text;
using System.Text.RegularExpressions;

namespace Clap.Core;

/// <summary>The kinds of sensitive text a screenshot is searched for.</summary>
public enum SensitiveKind
{
    /// <summary>An email address.</summary>
    Email,
    /// <summary>A phone number.</summary>
    Phone,
    /// <summary>A number that passes the card-number check.</summary>
    Card,
    /// <summary>An API key, token, private key, or a password given on a line ("password: …").</summary>
    Secret,
    /// <summary>An IPv4 address.</summary>
    IpAddress
}

/// <summary>One piece of text that looks sensitive, on screen.</summary>
/// <param name="Kind">What kind of thing it is, for the count in the notice.</param>
/// <param name="Text">The matched text itself (never written to the log).</param>
/// <param name="Bounds">Pixels, top-left on the frame the OCR words were taken from.</param>
public sealed record SensitiveMatch(SensitiveKind Kind, string Text, CGRect Bounds);

/// <summary>
/// Finding the sensitive text in a screenshot's OCR words: known key and token
/// shapes, labelled passwords, card numbers, emails, IP addresses, phone
/// numbers and long random-looking tokens, each turned into a box over the
/// part of the words it covers.
/// </summary>
public static partial class SensitiveText
{
    /// <summary>
    /// The sensitive text spotted in a frame's OCR lines. Earlier recognisers
    /// win: a match that overlaps one already taken on the same line is dropped.
    /// </summary>
    public static IReadOnlyList<SensitiveMatch> Find(IEnumerable<IReadOnlyList<OcrWordBox>> lines)
    {
        var matches = new List<SensitiveMatch>();
        foreach (var line in lines)
        {
            if (line.Count == 0) continue;
            // Each word remembers where it sits in the joined line, so a match
            // maps back to pixels.
            var text = new StringBuilder();
            var spans = new List<(int Start, int End)>(line.Count);
            foreach (var word in line)
            {
                if (text.Length > 0) text.Append(' ');
                // Spans are half-open [Start, End) over joined, with one space between words. For
                // "pw: abc" the words get (0,3) and (4,7).
                spans.Add((text.Length, text.Length + word.Text.Length));
                text.Append(word.Text);
            }
            var joined = text.ToString();
            var taken = new List<(int Start, int End)>();
            // Candidates yields in recogniser order, not position order, so taken can hold spans
            // in any order and is searched whole each time.
            foreach (var (kind, start, length) in Candidates(joined))
            {
                int end = start + length;
                // A candidate overlapping any span already taken on this line is dropped, so the
                // order of recognisers in Candidates decides which kind wins a contested stretch.
                if (taken.Any(t => start < t.End && t.Start < end)) continue;
                // A match that falls only on the joining spaces touches no word and gets no box,
                // so it is skipped and does not block later candidates.
                if (Box(line, spans, start, end) is not { } box) continue;
                taken.Add((start, end));
                matches.Add(new SensitiveMatch(kind, joined.Substring(start, length), box));
            }
        }
        return matches;
    }

    /// <summary>
    /// The order here is the priority order. Known key shapes come first and the long-token
    /// catch-all comes last, so a specific kind is reported before a generic secret can claim the
    /// same text.
    /// </summary>
    private static IEnumerable<(SensitiveKind Kind, int Start, int Length)> Candidates(string line)
    {
        foreach (Match m in KnownSecret().Matches(line))
            yield return (SensitiveKind.Secret, m.Index, m.Length);

        // Only the value after the label is hidden, not the label itself.
        foreach (Match m in LabelledSecret().Matches(line))
        {
            var value = m.Groups["value"];
            yield return (SensitiveKind.Secret, value.Index, value.Length);
        }

        foreach (Match m in Card().Matches(line))
            if (Luhn(m.Value))
                yield return (SensitiveKind.Card, m.Index, m.Length);

        foreach (Match m in Email().Matches(line))
            yield return (SensitiveKind.Email, m.Index, m.Length);

        foreach (Match m in Ipv4().Matches(line))
            if (m.Value.Split('.').All(p => int.TryParse(p, out int n) && n <= 255))
                yield return (SensitiveKind.IpAddress, m.Index, m.Length);

        foreach (Match m in Phone().Matches(line))
            if (IsPhone(m.Value))
                yield return (SensitiveKind.Phone, m.Index, m.Length);

        // Long free-form tokens: the catch-all behind the specific shapes above.
        foreach (Match m in LongToken().Matches(line))
            if (LooksRandom(m.Value))
                yield return (SensitiveKind.Secret, m.Index, m.Length);
    }

    [GeneratedRegex(@"(?:\b(?:sk|pk|rk)_(?:live|test)_[A-Za-z0-9]{8,}|\bgh[pousr]_[A-Za-z0-9]{20,}|\bgithub_pat_[A-Za-z0-9_]{20,}|\bxox[abprs]-[A-Za-z0-9-]{10,}|\bAKIA[0-9A-Z]{16}\b|\bAIza[0-9A-Za-z_\-]{30,}|\bsk-(?:ant-|proj-)?[A-Za-z0-9_\-]{20,}|\bnpm_[A-Za-z0-9]{30,}|\beyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}|-----BEGIN [A-Z ]*PRIVATE KEY-----)",
        RegexOptions.CultureInvariant)]
    private static partial Regex KnownSecret();

    [GeneratedRegex(@"\b(?:password|passwd|pwd|passcode|secret|api[ _-]?key|access[ _-]?key|auth[ _-]?token|token|bearer)\b\s*[:=]?\s*(?<value>[^\s,;]{6,})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LabelledSecret();

    [GeneratedRegex(@"\b\d(?:[ \-]?\d){12,18}\b", RegexOptions.CultureInvariant)]
    private static partial Regex Card();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    [GeneratedRegex(@"\b\d{1,3}(?:\.\d{1,3}){3}\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4();

    [GeneratedRegex(@"(?<![\w.])(?:\+\d{1,3}[ .\-]?)?(?:\(\d{1,4}\)[ .\-]?)?\d{2,4}(?:[ .\-]\d{2,8}){1,4}(?![\w.])", RegexOptions.CultureInvariant)]
    private static partial Regex Phone();

    [GeneratedRegex(@"[A-Za-z0-9_\-+/=]{28,}", RegexOptions.CultureInvariant)]
    private static partial Regex LongToken();

    /// <summary>
    /// 9 to 15 digits, and a leading '+', a bracketed area code or at least two
    /// separators, so a plain long number is not taken for a phone number.
    /// </summary>
    internal static bool IsPhone(string s)
    {
        int digits = s.Count(char.IsAsciiDigit);
        if (digits < 9 || digits > 15) return false;
        int separators = s.Count(c => c is ' ' or '-' or '.');
        return s.StartsWith('+') || s.Contains('(') || separators >= 2;
    }

    /// <summary>The card-number check: 13 to 19 digits, not all the same, passing Luhn.</summary>
    internal static bool Luhn(string s)
    {
        int[] digits = s.Where(char.IsAsciiDigit).Select(c => c - '0').ToArray();
        // A run of one repeated digit such as 0000000000000 passes the Luhn sum, so it is rejected
        // before the sum.
        if (digits.Length < 13 || digits.Length > 19 || digits.All(d => d == digits[0]))
            return false;
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            int d = digits[digits.Length - 1 - i];
            // Counting from the rightmost digit, every second digit is doubled and 9 is taken off
            // when it passes 9. For example 7 becomes 14, then 5.
            if (i % 2 == 1) d = d * 2 > 9 ? d * 2 - 9 : d * 2;
            sum += d;
        }
        return sum % 10 == 0;
    }

    /// <summary>
    /// Digits, upper and lower case letters all present, and more than 3.5 bits
    /// of entropy per character.
    /// </summary>
    internal static bool LooksRandom(string s)
    {
        if (!s.Any(char.IsAsciiDigit) || !s.Any(char.IsAsciiLetterUpper) || !s.Any(char.IsAsciiLetterLower))
            return false;
        // This is Shannon entropy in bits per character over the token's own character
        // frequencies. 3.5 bits needs at least 12 distinct characters, since n equally frequent
        // characters give log2 n.
        double entropy = -s.GroupBy(c => c)
            .Select(g => (double)g.Count() / s.Length)
            .Sum(p => p * Math.Log2(p));
        return entropy > 3.5;
    }

    /// <summary>
    /// One box over the characters start..end of the joined line, taking each
    /// word's share of its width in proportion to the characters it covers.
    /// </summary>
    private static CGRect? Box(IReadOnlyList<OcrWordBox> words, List<(int Start, int End)> spans, int start, int end)
    {
        CGRect? box = null;
        for (int i = 0; i < words.Count; i++)
        {
            var (wordStart, wordEnd) = spans[i];
            if (wordEnd <= start || wordStart >= end) continue;
            var bounds = words[i].Bounds;
            // Guards against division by zero for an empty word.
            int length = Math.Max(1, wordEnd - wordStart);
            int from = Math.Max(start, wordStart) - wordStart;
            int to = Math.Min(end, wordEnd) - wordStart;
            // The box is cut in proportion to the character offset, which assumes equal-width
            // characters. With a word 100px wide and 10 chars, chars 4..10 give X+40 to X+100.
            double left = bounds.X + bounds.Width * from / length;
            double right = bounds.X + bounds.Width * to / length;
            // A slice narrower than one pixel is widened to 1px, so the piece still marks the
            // word.
            var piece = new CGRect(left, bounds.Y, Math.Max(1d, right - left), bounds.Height);
            box = box is { } sofar ? sofar.Union(piece) : piece;
        }
        return box;
    }

    /// <summary>
    /// The padding is a quarter of the box height on every side, and at least 2px. A 20px-tall box
    /// grows by 5px per side.
    /// </summary>
    public static CGRect Padded(CGRect pixels) => pixels.InsetBy(
        -Math.Max(2, pixels.Height * 0.25), -Math.Max(2, pixels.Height * 0.25));

    /// <summary>
    /// added is how many of the matches became new marks. Zero with matches means every match was
    /// already covered.
    /// </summary>
    public static (string Title, string Detail) Notice(IReadOnlyList<SensitiveMatch> matches, int added)
    {
        if (matches.Count == 0)
            return ("Nothing sensitive found", "No emails, phone numbers, card numbers, keys or IP addresses in its text.");
        return added == 0
            ? ("Already hidden", "Everything sensitive in it is under a pixelate mark already.")
            : ("Hid " + Summary(matches), "Each is a pixelate mark: move it, resize it or delete it. Ctrl+Z puts them all back.");
    }

    /// <summary>"1 email, 2 phone numbers and 2 keys", the notice's count.</summary>
    public static string Summary(IReadOnlyList<SensitiveMatch> matches)
    {
        // The kinds follow enum order, so the wording stays stable regardless of the order the
        // matches were found in.
        var parts = matches.GroupBy(m => m.Kind).OrderBy(g => g.Key)
            .Select(g => Count(g.Key, g.Count())).ToList();
        return parts.Count switch
        {
            0 => "",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
        };
    }

    private static string Count(SensitiveKind kind, int n) => kind switch
    {
        SensitiveKind.Email when n == 1 => "1 email",
        SensitiveKind.Email => $"{n} emails",
        SensitiveKind.Phone when n == 1 => "1 phone number",
        SensitiveKind.Phone => $"{n} phone numbers",
        SensitiveKind.Card when n == 1 => "1 card number",
        SensitiveKind.Card => $"{n} card numbers",
        SensitiveKind.Secret when n == 1 => "1 key",
        SensitiveKind.Secret => $"{n} keys",
        _ when n == 1 => "1 IP address",
        _ => $"{n} IP addresses",
    };
}
