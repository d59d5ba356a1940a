using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.System.UserProfile;
using Clap.Core;
using Clap.Platform;

namespace Clap.Media;

/// What a picture said.
public sealed record OcrReading(string Text, IReadOnlyList<OcrTextLine> Lines, string Language,
    double Score);

/// Words from pictures, through the OS's own recogniser.
public static class Ocr
{
    public const int MaxLanguages = 3;

    /// Tile overlap: enough that a word split at a boundary survives whole in one of them.
    public const int TileOverlap = 200;

    private static readonly char[] Surrounding = ".,;:!?\"'()[]{}«»„“”‘’—–-…*".ToCharArray();

    /// Which script a recogniser was asked for.
    /// OCR has no notion of which language a word is a correct spelling of.
    private enum Script { Latin, Cyrillic, Greek, Other }

    /// Up to `MaxLanguages` of what the OS can read, the caller's languages first.
    /// Refusing to guess would be prudent, and left every user with no English words at all.
    public static IReadOnlyList<string> Languages()
    {
        List<string> available = OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag)
            .ToList();
        var chosen = new List<string>();
        foreach (string tag in GlobalizationPreferences.Languages)
        {
            // The listed tag itself, else another regional part of that language.
            string? match = available.FirstOrDefault(i =>
                    string.Equals(i, tag, StringComparison.OrdinalIgnoreCase))
                ?? available.FirstOrDefault(i =>
                    string.Equals(Primary(i), Primary(tag), StringComparison.OrdinalIgnoreCase));
            // Two preference tags may map to the same recogniser; it is listed once.
            if (match is not null && !chosen.Contains(match))
            {
                chosen.Add(match);
            }
        }
        // The remaining recognisers fill any free places, English last among them.
        foreach (string tag in available.Where(i => !chosen.Contains(i))
                     .OrderBy(i => Primary(i) == "en" ? 1 : 0))
        {
            chosen.Add(tag);
        }
        // Tried in this order, and only the first `MaxLanguages` are kept, since every language
        // costs a full recognition pass.
        return chosen.Take(MaxLanguages).ToList();
    }

    /// <summary>
    /// The part before the first hyphen, lowercased: "en-US" gives "en".
    /// </summary>
    private static string Primary(string tag) => tag.Split('-')[0].ToLowerInvariant();

    public static async Task<OcrReading> RecognizeAsync(BgraImage image,
        IReadOnlyList<string>? languages = null, CancellationToken cancel = default,
        int? maxDimension = null)
    {
        languages ??= Languages();
        OcrReading? best = null;
        foreach (string tag in languages)
        {
            cancel.ThrowIfCancellationRequested();
            // An engine the OS cannot give is passed over, not a reason to give up.
            OcrEngine? engine = OcrEngine.TryCreateFromLanguage(new Language(tag));
            if (engine is null)
            {
                continue;
            }
            IReadOnlyList<OcrTextLine> lines = await ReadAsync(engine, image,
                    maxDimension ?? (int)OcrEngine.MaxImageDimension, cancel).ConfigureAwait(false);
            var reading = new OcrReading(Join(lines), lines, tag, Score(lines, tag));
            Log.Info("ocr", $"{tag}: {lines.Count} line(s), score {reading.Score:0.0}");
            // Strictly greater, so on a tie the earlier language in the list wins; when no
            // language is passed, that is the user's preferred one.
            if (best is null || reading.Score > best.Score)
            {
                best = reading;
            }
        }
        // When no engine could be created there is no reading, and an empty one with score 0 is
        // returned.
        return best ?? new OcrReading("", [], "", 0);
    }

    public static string Join(IReadOnlyList<OcrTextLine> lines) =>
        string.Join("\n", lines.Select(l => l.Text));

    /// A picture cannot go to the recogniser whole: it resamples what it cannot handle, and
    /// that is what read a small window as wrong letters. The picture goes as the pieces it
    /// can actually read, and the tile boxes are shifted back to its coordinates.
    ///
    /// A line is kept by the tile its middle is in. Where tiles overlap that line is then
    /// wholly within one tile, so its text and the boxes over it are both complete.
    private static async Task<IReadOnlyList<OcrTextLine>> ReadAsync(OcrEngine engine,
        BgraImage image, int max, CancellationToken cancel)
    {
        var lines = new List<OcrTextLine>();
        foreach (Tile tile in Tiles(image.Width, image.Height, max, TileOverlap))
        {
            cancel.ThrowIfCancellationRequested();
            // A tile that covers the whole picture uses the image as it is, without a crop.
            BgraImage own = tile.Area.Width == image.Width && tile.Area.Height == image.Height
                ? image
                : image.Crop((int)tile.Area.X, (int)tile.Area.Y, (int)tile.Area.Width,
                    (int)tile.Area.Height);
            using (SoftwareBitmap bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                       Opaque(own).AsBuffer(), BitmapPixelFormat.Bgra8, own.Width, own.Height,
                       BitmapAlphaMode.Premultiplied))
            {
                OcrResult result = await engine.RecognizeAsync(bitmap).AsTask(cancel)
                    .ConfigureAwait(false);
                foreach (OcrLine line in result.Lines)
                {
                    // A line with no words would give an empty union for its bounds, and there
                    // would be no middle to assign to a tile.
                    if (line.Words.Count == 0)
                    {
                        continue;
                    }
                    // Word boxes come back in tile coordinates and are shifted by the tile's
                    // origin into picture coordinates.
                    var words = line.Words.Select(w => new OcrWordBox(
                        w.Text,
                        new CGRect(w.BoundingRect.X + tile.Area.X, w.BoundingRect.Y + tile.Area.Y,
                            w.BoundingRect.Width, w.BoundingRect.Height))).ToList();
                    CGRect bounds = words.Select(w => w.Bounds).Aggregate(CGRect.Null,
                        (u, r) => u.Union(r));
                    // Only the tile that owns a line's middle keeps it, so a line seen in two
                    // overlapping tiles is added once.
                    if (tile.Keeps(new CGPoint(bounds.MidX, bounds.MidY)))
                    {
                        lines.Add(new OcrTextLine(LineText(line), bounds, words));
                    }
                }
            }
        }
        // Tiles arrive row by row; the rest of the pipeline wants reading order.
        return Order(lines);
    }

    private static string LineText(OcrLine line) => line.Text;

    /// Reading order for lines that came from several places at once.
    /// Top to bottom, with lines that share a band sorted left to right, since a hairline of
    /// disagreement in a tile's edge should not scramble a row.
    public static IReadOnlyList<OcrTextLine> Order(IReadOnlyList<OcrTextLine> lines)
    {
        List<OcrTextLine> byY = lines.OrderBy(l => l.Bounds.MidY).ToList();
        var rows = new List<List<OcrTextLine>>();
        foreach (OcrTextLine line in byY)
        {
            List<OcrTextLine>? row = rows.LastOrDefault();
            // Compared with the row's first line, not the last, so a slow drift down a row cannot
            // chain lines from the next row into it.
            if (row is not null && Math.Abs(row[0].Bounds.MidY - line.Bounds.MidY)
                    < Math.Min(row[0].Bounds.Height, line.Bounds.Height) / 2)
            {
                row.Add(line);
            }
            else
            {
                rows.Add([line]);
            }
        }
        // Bands stay top to bottom; only within a band are lines put left to right.
        return rows.SelectMany(r => r.OrderBy(l => l.Bounds.MinX)).ToList();
    }

    private static byte[] Opaque(BgraImage image)
    {
        // Rows are copied one at a time so that whatever `Row` returns per line becomes a tightly
        // packed buffer of width * 4 bytes per row.
        var bgra = new byte[image.Width * 4 * image.Height];
        for (int y = 0; y < image.Height; y++)
        {
            image.Row(y).CopyTo(bgra.AsSpan(y * image.Width * 4, image.Width * 4));
        }
        // Every alpha byte is set to 255 because the bitmap is declared premultiplied; transparent
        // pixels would otherwise not read as solid colour.
        for (int i = 3; i < bgra.Length; i += 4)
        {
            bgra[i] = 255;
        }
        return bgra;
    }

    /// The windows a picture is cut into, each with where its own middle is.
    ///
    /// Laid out over the whole picture rather than by stepping: a step that never reached the
    /// far edge left that strip unread, and what it read of the near edge came back as another
    /// picture entirely. Each window belongs to the middle of its slot, being the half-overlap
    /// further out, so the two tiles beside it reach exactly to its middle and no word is left
    /// between them or taken twice.
    public readonly record struct Tile(CGRect Area, double OwnMinX, double OwnMinY, double OwnMaxX, double OwnMaxY)
    {
        /// <summary>
        /// Half-open on the upper side, so a middle exactly on a shared boundary belongs to one
        /// tile only.
        /// </summary>
        public bool Keeps(CGPoint p) =>
            p.X >= OwnMinX && p.X < OwnMaxX && p.Y >= OwnMinY && p.Y < OwnMaxY;
    }

    public static IReadOnlyList<Tile> Tiles(int width, int height, int max, int overlap)
    {
        var result = new List<Tile>();
        foreach ((double Y, double CropH, double OwnMinY, double OwnMaxY) band in Windows(height, max, overlap))
        foreach ((double X, double CropW, double OwnMinX, double OwnMaxX) window in Windows(width, max, overlap))
        {
            result.Add(new Tile(new CGRect(window.X, band.Y, window.CropW, band.CropH), window.OwnMinX,
                band.OwnMinY, window.OwnMaxX, band.OwnMaxY));
        }
        return result;
    }

    internal static List<(double Start, double Size, double OwnMin, double OwnMax)> Windows(
        int size, int max, int overlap)
    {
        // Small enough to read whole: nothing overlaps it, and its owned range is everything.
        if (size <= max)
        {
            // Infinite bounds let a line whose middle lies outside the picture still be kept.
            return [(0, size, double.NegativeInfinity, double.PositiveInfinity)];
        }
        int step = max - overlap;
        // Enough windows that the last one reaches the far edge: for size 1000, max 400 and
        // overlap 200 the step is 200 and the count is ceil(800 / 200) = 4.
        int count = (int)Math.Ceiling((size - overlap) / (double)step);
        var result = new List<(double, double, double, double)>();
        for (int i = 0; i < count; i++)
        {
            // The last start is clamped to size - max so no window runs past the edge; in the
            // example the starts are 0, 200, 400 and 600.
            int start = Math.Min(i * step, size - max);
            // The previous window's end, so a window's owned range begins halfway through its
            // overlap with the one before: for the second window that is (200 + 400) / 2 = 300.
            int prevStart = i == 0 ? 0 : Math.Min((i - 1) * step, size - max) + max;
            double ownMin = i == 0 ? double.NegativeInfinity : (start + prevStart) / 2.0;
            int end = i == count - 1 ? size : Math.Min((i + 1) * step, size - max);
            // Halfway between where the next window starts and where this one ends; for the first
            // window that is (200 + 400) / 2 = 300, the same point the second window's range
            // begins at, so owned ranges meet with no gap.
            double ownMax = i == count - 1 ? double.PositiveInfinity : (end + start + max) / 2.0;
            result.Add((start, max, ownMin, ownMax));
        }
        return result;
    }

    /// How much a reading deserves to displace another.
    /// A word as the wrong script scores negatively: it is a serif italic read badly, not a
    /// word of the other language.
    public static double Score(IReadOnlyList<OcrTextLine> lines, string language)
    {
        Script own = ScriptOf(language);
        double score = 0;
        foreach (OcrTextLine line in lines)
        foreach (string token in line.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            score += WordScore(token, own);
        }
        return score;
    }

    private static double WordScore(string token, Script own)
    {
        // Punctuation around a word is dropped before scoring, so a word followed by a comma
        // scores like the bare word.
        string core = token.Trim(Surrounding);
        if (core.Length == 0)
        {
            return 0;
        }
        int letters = core.Count(char.IsLetter);
        if (letters == 0)
        {
            // A token with no letters scores only as a number: half a point per digit, so "12.50"
            // gives 2; anything else gives 0.
            return core.All(c => char.IsDigit(c) || "%+,-./:".Contains(c))
                ? core.Count(char.IsDigit) * 0.5 : 0;
        }
        // Every letter on one script is required: the recogniser reads each line as a whole
        // and puts `ae` where the letter is an accented `ä`, so a word that charitably mixed
        // its two scripts would otherwise rank as real words of both.
        // Case has to hold together too. `Digerati` is the old failure that is left: the
        // recogniser forms real capitals and real lowercase letters in separate places and
        // reads the line badly as a whole, and the one tell is that the capitals are where
        // capitals do not belong.
        List<Script> have = core.Where(char.IsLetter).Select(ScriptOfChar).Distinct().ToList();
        // Apostrophes and hyphens are allowed inside a word; any other non-letter marks it as
        // misread.
        bool single = core.All(c => char.IsLetter(c) || c is '\'' or '-' or '’');
        int upper = core.Count(char.IsUpper);
        // All lowercase, all capitals, or one leading capital; any other mix scores as misread.
        bool evenCaps = upper == 0 || upper == letters || (upper == 1 && char.IsUpper(core[0]));
        if (have.Count > 1 || !single || !evenCaps)
        {
            // Negative by its number of letters, so a long misread word costs as much as a long
            // real word earns.
            return -letters;
        }
        // Another touched Latin script such as Italian's very is not treated as wrong, since
        // a bilingual page with one recogniser finds both and keeps both.
        Script script = have[0];
        if (script == own || script == Script.Other)
        {
            // The language's own script, or a script with no check of its own, earns one point per
            // letter.
            return letters;
        }
        // A different Latin script: plausibly a quoted word in another language, not junk.
        return script == Script.Latin ? letters * 0.5 : -letters;
    }

    private static Script ScriptOf(string language) => Primary(language) switch
    {
        "ru" or "uk" or "be" or "bg" or "sr" or "mk" or "kk" => Script.Cyrillic,
        "el" => Script.Greek,
        "ko" or "zh" or "ja" or "ar" or "he" or "hi" or "th" => Script.Other,
        _ => Script.Latin
    };

    private static Script ScriptOfChar(char c) =>
        c switch
        {
            >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= 'À' and <= 'ɏ' => Script.Latin,
            >= 'Ѐ' and <= 'ӿ' => Script.Cyrillic,
            >= 'Ͱ' and <= 'Ͽ' => Script.Greek,
            _ => Script.Other
        };
}
