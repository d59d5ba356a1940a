namespace Clap.Core;

public static class LinkActions
{
    /*
     * What can be done to a link you've put in the cloud, in the order people look for
     * it. Copying and opening are things you do TO it; the next four change it; deleting
     * has its own group and is marked destructive, because it's the only one that can't
     * be undone.
     */
    public enum Kind { Copy, Open, SetPassword, RemovePassword, Expiry, ToggleDownload, Delete, Separator }

    /// <summary>
    /// Days only means something on Expiry rows, where zero stands for never.
    /// </summary>
    public sealed record Item(Kind Kind, string Title, bool Checked = false, bool Destructive = false, int Days = 0)
    {
        /// <summary>
        /// One shared instance serves every divider, which records allow because they compare by
        /// value.
        /// </summary>
        public static readonly Item Separator = new(Kind.Separator, "");
    }

    // What a link's life can be set to: Never, then three answers to "now → when".
    public static readonly IReadOnlyList<(string Title, int Days)> Expiries =
    [
        ("Never Expires", 0), ("Expires in 1 Day", 1), ("Expires in 7 Days", 7), ("Expires in 30 Days", 30),
    ];

    // The shortest password a link accepts.
    public const int MinPassword = 4;

    /*
     * The order of the things you can do to one of your links.
     *
     * Copying and opening come first and work for everyone. The rest are Studio's, and
     * say so in their titles when Studio isn't there.
     */
    public static IReadOnlyList<Item> Menu(Cloud.SharedFile f, bool studio)
    {
        // With Studio present the suffix is empty, so titles read plain; without it, every row
        // from the password on carries the same tag.
        var studioOnly = studio ? "" : "  ·  Studio";
        var items = new List<Item>
        {
            new(Kind.Copy, "Copy Link"),
            new(Kind.Open, "Open in Browser"),
            Item.Separator,
            new(Kind.SetPassword, (f.Password ? "Change Password…" : "Password…") + studioOnly),
        };

        // Taking the password off is its own row, rather than the password row growing
        // a checkbox.
        if (f.Password)
            items.Add(new(Kind.RemovePassword, "Remove Password" + studioOnly));
        // The divider comes after the password rows whether or not the remove row was added.
        items.Add(Item.Separator);

        // "Never" is ticked when the link has no expiry date.
        foreach (var (title, days) in Expiries)
            items.Add(new(Kind.Expiry, title + studioOnly, Checked: days == 0 && !f.Expires.HasValue, Days: days));
        items.Add(Item.Separator);
        items.Add(new(Kind.ToggleDownload, "Download Button" + studioOnly, Checked: f.AllowDownload));
        items.Add(Item.Separator);

        // Delete is never tagged Studio, so it stays available to everyone.
        items.Add(new(Kind.Delete, "Delete Link…", Destructive: true));
        return items;
    }

    // Where a field asks for something: the title, what it's for, and the words on the
    // buttons.
    public static (string Title, string Prompt, string Ok, string Cancel) PasswordDialog(Cloud.SharedFile f) =>
        (f.Password ? "A new password for this link" : "A password for this link",
         "People who open it are asked for the password first. At least 4 characters.",
         "Set Password", "Cancel");

    /// <summary>
    /// The hint repeats the number held in MinPassword, so both change together.
    /// </summary>
    public static readonly (string Title, string Hint, double Hold) PasswordTooShort = ("That’s too short", "A password needs at least 4 characters", 3.0);

    public static (string Title, string Hint, double Hold) PasswordSet(bool ok) =>
        ok ? ("The link has a password", "It’s asked for before anything shows", 3.0)
           : ("Couldn’t set the password", "Check your connection, then try again", 3.0);

    public static (string Title, string Hint, double Hold) PasswordRemoved(bool ok) =>
        ok ? ("Password removed", "Anyone with the link can open it", 3.0)
           : ("Couldn’t remove the password", "Check your connection, then try again", 3.0);

    // Now + days, but only while there IS a when. Zero days is "Never expires".
    //
    // Taken as a time rather than read off the clock. The hour doesn't change — seven
    // days is whatever this is plus 604 800 seconds, always.
    public static DateTime? ExpiryDate(int days, DateTime now) => days == 0 ? null : now.AddSeconds(days * 86400.0);

    /// <summary>
    /// A null end after a success is read as "never expires", matching ExpiryDate for zero days.
    /// </summary>
    public static (string Title, string Hint, double Hold) ExpirySet(bool ok, DateTime? end, System.Globalization.CultureInfo? culture = null)
    {
        if (!ok)
            return ("Couldn’t change when it expires", "Check your connection, then try again", 3.0);
        if (end is { } e)
        {
            var c = culture ?? System.Globalization.CultureInfo.CurrentCulture;
            // ToLocalTime treats an unspecified kind as UTC, so the time handed in is expected to
            // be UTC or marked local.
            var local = e.ToLocalTime();
            // The time follows the culture's short time pattern, such as "14:30" or "2:30 PM".
            return ("The link expires " + DateWords.DayMonth(local, c, true) + ", "
                    + local.ToString(c.DateTimeFormat.ShortTimePattern, c), null, 3.0);
        }
        return ("The link doesn’t expire", null, 3.0);
    }

    public static readonly (string Title, string Hint, double Hold) DownloadFailed = ("Couldn’t change it", "Check your connection, then try again", 3.0);

    public static readonly (string Title, string Prompt, string Ok, string Cancel) DeleteDialog = (
        "Delete this link?", "It stops working for everyone, and the file is deleted from the cloud.", "Delete", "Cancel");

    /// <summary>
    /// The failure toast holds a second longer than the other toasts.
    /// </summary>
    public static (string Title, string Hint, double Hold) Deleted(bool ok) =>
        ok ? ("Deleted from the cloud", "Its link doesn’t work any more", 3.0)
           : ("Couldn’t delete it", "Check your connection, then try again", 4.0);
}
