using System.Globalization;
using static Clap.Core.Cloud;

namespace Clap.Core;

/// <summary>
/// Pure layout for the Shared Links grid: a responsive grid of preview cards.
/// </summary>
public static class SharedLinksLayout
{
    public const double Side = 24;   // outer content margin, device px
    public const double Gap = 16;    // inner gutter, device px
    public const double MinCard = 230; // card min-width, device px

    /// <summary>Columns that fit the available width: floor((width - 2·side +
    /// gap) / (min + gap)), never below 1.</summary>
    public static int Columns(double width) => Math.Max(1, (int)((width - 2 * Side + Gap) / (MinCard + Gap)));

    /// <summary>Card width: (width − 2·side − gap·(cols − 1)) / cols, floored,
    /// in device px.</summary>
    public static double CardWidth(double width)
    {
        int cols = Columns(width);
        // Example: width 800 with 3 columns gives (800 − 48 − 32) / 3 = 240. Flooring keeps the
        // row from exceeding the width.
        return Math.Floor((width - 2 * Side - (cols - 1) * Gap) / cols);
    }

    /// <summary>Position of a card on the grid: x = side + column·(cardW + gap),
    /// in device px, and its row.</summary>
    public static (double X, int Row) Place(int index, double width)
    {
        int cols = Columns(width);
        // Example: index 4 at width 800 lands in column 1 of row 1, x = 24 + 1·(240 + 16) = 280.
        return (Side + (index % cols) * (CardWidth(width) + Gap), index / cols);
    }

    /// <summary>Thumbnail height: 5/8 of the inner width, rounded.</summary>
    public static double PictureHeight(double inner) => CGMath.Rounded(inner * 0.625);

    public static string Count(int n) => n == 1 ? "1 link" : $"{n} links";

    /// <summary>Empty-state copy. Signed in without files → (headline, hint);
    /// signed out → (headline, hint, action); otherwise null.</summary>
    public static (string Headline, string Hint, string? Action)? Empty(bool signedIn, int files)
    {
        // When signed out, the sign-in prompt is returned whatever the file count.
        if (signedIn)
            return files == 0
                ? ("No shared links yet", "Share a capture with Share Link on its card: it shows here.", null)
                : null;
        return ("Sign in to see your links", "Sign in to Clap, then share a capture from its card.", "Sign In…");
    }

    /// <summary>Card detail line joined by " · ": Today/Yesterday/day and month
    /// (with the year when it differs) created, '1 view' / 'N views',
    /// Password, 'Expires …', No download. All dates local.</summary>
    public static string CardSummary(SharedFile f, DateTime? now = null, CultureInfo? culture = null)
    {
        var c = culture ?? CultureInfo.CurrentCulture;
        // Compares calendar days in local time, so "Today" follows the local midnight rather than
        // UTC.
        var today = (now ?? DateTime.Now).ToLocalTime().Date;
        var parts = new List<string>();
        if (f.Created is { } d)
        {
            var day = d.ToLocalTime().Date;
            parts.Add(day == today ? "Today"
                : day == today.AddDays(-1) ? "Yesterday"
                : DateWords.DayMonth(d.ToLocalTime(), c, day.Year != today.Year));
        }
        parts.Add(f.Views == 1 ? "1 view" : $"{f.Views} views");
        if (f.Password) parts.Add("Password");
        // Expiry dates never show a year.
        if (f.Expires is { } e) parts.Add("Expires " + DateWords.DayMonth(e.ToLocalTime(), c, false));
        if (!f.AllowDownload) parts.Add("No download");
        return string.Join(" · ", parts);
    }

    /// <summary>Card title: the file name, else Recording/Screenshot by kind.</summary>
    public static string Title(SharedFile f) => f.Name ?? (f.IsVideo ? "Recording" : "Screenshot");
}
