using System;
using System.Globalization;
using System.Numerics;

namespace Clap.Core;

/// <summary>
/// State and rules for the branded-link popover.
/// </summary>
public sealed class BrandingForm
{
    /// <summary>What the branding form asks of its host: every decision and every file operation, and nothing else.</summary>
    public abstract record Action
    {
        /// <summary>Validate and send the fields.</summary>
        public sealed record Save(Cloud.Brand Brand, string? Logo, bool RemoveLogo) : Action;
        /// <summary>Remove both logo kinds.</summary>
        public sealed record Remove : Action;
        /// <summary>Ask for an image file; the host follows up with SetLogo or leaves it unchanged.</summary>
        public sealed record ChooseLogo : Action;
        public sealed record Cancel : Action;
    }

    /// <summary>Clap’s own blue.</summary>
    public const string DefaultColor = "#0a85ff";

    public string Name { get; set; } = "";
    public string Site { get; set; } = "";
    public string Color { get; set; } = DefaultColor;
    public string Problem { get; private set; } = "";
    /// <summary>The file picked this visit, still to be uploaded.</summary>
    public string? ChosenLogo { get; private set; }
    /// <summary>The saved logo’s bytes.</summary>
    public byte[]? SavedLogo { get; private set; }
    /// <summary>True after removing a logo while one was saved.</summary>
    public bool RemovesLogo { get; private set; }
    private readonly System.Action<Action> perform;
    private bool hadLogo;

    public BrandingForm(Cloud.Brand brand, System.Action<Action> perform)
    {
        this.perform = perform;
        Load(brand);
    }

    public bool HasLogo => ChosenLogo != null || SavedLogo != null;

    /// <summary>What Save sends: the URL re-expanded, exactly how links do it.</summary>
    public Cloud.Brand Current
    {
        get
        {
            // Only spaces and tabs are trimmed; a name that trims to nothing is sent as null.
            var name = Name.Trim(' ', '\t');
            return new Cloud.Brand(
                name.Length == 0 ? null : name,
                Branding.Website(Site),
                Color.ToLowerInvariant(),
                HasLogo);
        }
    }

    public string PreviewName
    {
        get { var n = Name.Trim(' ', '\t'); return n.Length == 0 ? "Your name" : n; }
    }

    public string PreviewInitial
    {
        // Trims again so a name of only other whitespace yields no initial rather than a blank
        // one.
        get { var n = PreviewName.Trim(); return n.Length == 0 ? "" : char.ToUpperInvariant(n[0]).ToString(); }
    }

    public System.Action? Changed { get; set; }

    /// <summary>An empty website means none; anything else must survive Branding.Website.</summary>
    public bool Save()
    {
        var s = Site.Trim(' ', '\t');
        // An empty site passes, meaning no website; text that Branding.Website rejects stops the
        // save, and no action is sent.
        if (s.Length > 0 && Branding.Website(s) == null)
        {
            Problem = "That website doesn’t look right: try something like yourstudio.com.";
            Changed?.Invoke();
            return false;
        }
        Problem = "";
        // The logo is removed only if nothing new was chosen; a chosen file replaces the saved one
        // instead.
        perform(new Action.Save(Current, ChosenLogo, RemovesLogo && ChosenLogo == null));
        return true;
    }

    public void Load(Cloud.Brand brand)
    {
        Name = brand.Name ?? "";
        Site = brand.Url is { } u ? Branding.Display(u) : "";
        // A stored colour that is not "#" plus six hex digits is ignored, and the current colour
        // (the default on first load) stays.
        if (brand.Color is { } c && ColorFrom(c) != null) Color = c.ToLowerInvariant();
        hadLogo = brand.Logo;
        Changed?.Invoke();
    }
    /// <summary>Shows the saved logo fetched for this form.</summary>
    public void ShowSavedLogo(byte[] image)
    {
        SavedLogo = image;
        Changed?.Invoke();
    }

    /// <summary>Shows a chosen file; it is sent when the form saves.</summary>
    public void SetLogo(string file)
    {
        ChosenLogo = file;
        // A newly chosen file cancels an earlier removal.
        RemovesLogo = false;
        Changed?.Invoke();
    }

    public void RemoveLogo()
    {
        ChosenLogo = null;
        SavedLogo = null;
        // Only a logo that was saved before needs removing from the server; dropping one picked
        // this visit only clears the field.
        RemovesLogo = hadLogo;
        Changed?.Invoke();
    }

    public void Edited()
    {
        // Any edit clears the website error until the next save.
        Problem = "";
        Changed?.Invoke();
    }

    public void ChooseLogo() => perform(new Action.ChooseLogo());
    public void RemoveBranding() => perform(new Action.Remove());
    public void Cancel() => perform(new Action.Cancel());

    /// <summary>
    /// Each channel is clamped to 0–1 before scaling, so (1, 0.5, 0) gives "#ff8000".
    /// </summary>
    public static string Hex(double r, double g, double b) =>
        string.Create(CultureInfo.InvariantCulture,
            $"#{Component(r):x2}{Component(g):x2}{Component(b):x2}");

    public static string Hex((byte, byte, byte) c) =>
        string.Create(CultureInfo.InvariantCulture,
            $"#{c.Item1:x2}{c.Item2:x2}{c.Item3:x2}");

    /// <summary>Swift’s round(c * 255).</summary>
    private static int Component(double v) => (int)CGMath.Rounded(CGMath.Clamp(v, 0, 1) * 255);

    public static (byte R, byte G, byte B)? ColorFrom(string hex)
    {
        // Anything but seven characters with a leading '#' and six hex digits gives null, such as
        // "#fff" or "0a85ff".
        if (hex.Length != 7 || hex[0] != '#'
            || !uint.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var n))
            return null;
        // The low 24 bits split into bytes: "#0a85ff" gives (0x0a, 0x85, 0xff).
        return ((byte)(n >> 16), (byte)(n >> 8), (byte)n);
    }
}
