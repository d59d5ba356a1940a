using System.Runtime.InteropServices;

namespace Clap.Core;

// Picks the frame's showcase from `FrameSettings.Showcase` and draws everything around the
// screenshot: window, browser and every handheld variant share one call, with the content
// rectangle
// given the same way the plain frame takes it.
public static class ShowcaseLayout
{
    // The title bar's three caption dots, shared by the window and the browser.
    public static readonly IReadOnlyList<SrgbColor> WindowDots = new[]
    {
        new SrgbColor(1.0, 0.373, 0.341, 1.0),
        new SrgbColor(0.996, 0.737, 0.180, 1.0),
        new SrgbColor(0.157, 0.784, 0.251, 1.0),
    };

    // The window's corner radius, shared by the chrome and the screen path so their corners
    // line up.
    public static double WindowRadius(FrameSettings s, CGRect content, double unit)
        => Math.Min(Math.Max(s.Radius, 10) * unit, Math.Min(content.Width, content.Height) / 4);

    /// <summary>
    /// Window and browser share one drawing path and differ only inside `Window`; any kind not
    /// listed gets an empty list, so nothing is drawn around the content.
    /// </summary>
    public static List<ShowcaseItem> Device(FrameSettings s, CGRect outer, CGRect content, double unit)
        => s.Showcase switch
        {
            FrameSettings.ShowcaseKind.Window or FrameSettings.ShowcaseKind.Browser => Window(s, outer, content, unit),
            FrameSettings.ShowcaseKind.Macbook => MacBook(s, outer, content),
            FrameSettings.ShowcaseKind.Imac => IMac(s, content),
            FrameSettings.ShowcaseKind.Ipad or FrameSettings.ShowcaseKind.Iphone or FrameSettings.ShowcaseKind.Android
                => Handheld(s, content),
            _ => new List<ShowcaseItem>(),
        };

    // The screenshot's own outline, which a plain rectangle cannot give a handheld. Exposed only
    // so the cutout can be asserted against the shape it is meant to leave open.
    public static ShowcasePath ScreenPath(FrameSettings s, CGRect content, double unit) => s.Showcase switch
    {
        FrameSettings.ShowcaseKind.None => new ShowcasePath.RoundedRect(content, FrameGeometry.CornerRadius(s, content, unit)),
        // `WindowRadius` caps the radius, and the screen has to follow that same cap or
        // its rounded corners no longer line up with the bar above them.
        FrameSettings.ShowcaseKind.Window or FrameSettings.ShowcaseKind.Browser => new ShowcasePath.RoundedBottom(content, WindowRadius(s, content, unit)),
        FrameSettings.ShowcaseKind.Macbook or FrameSettings.ShowcaseKind.Imac => new ShowcasePath.Rect(content),
        _ => ScreenPath(new HandheldShape(s.Showcase, content, s.ShowcaseCamera), content),
    };

    // A handheld's screen is the content rounded to the shape's screen radius, with the camera
    // cut out of it where the shape has one, so the screenshot is not painted over the camera.
    static ShowcasePath ScreenPath(HandheldShape shape, CGRect content)
    {
        // A handheld screen is rounded to the shape's own screen radius, not the frame's corner
        // radius.
        var screen = new ShowcasePath.RoundedRect(content, shape.ScreenRadius);
        var hole = shape.Camera;
        if (hole is null)
        {
            return screen;
        }

        // The hole comes from the same `HandheldShape` the body is drawn from, so the cutout and
        // the black camera fill share one rectangle.
        return new ShowcasePath.WithHole(screen, hole);
    }

    // Window and browser share this one source path - two copies of anything drift.
    static List<ShowcaseItem> Window(FrameSettings s, CGRect outer, CGRect content, double unit)
    {
        // The light and dark choice also sets the outline's grey and alpha in the stroke below, so
        // both must change together.
        var p = s.ShowcaseDark ? Palette.Dark : Palette.Light;
        double strokeWidth = Math.Max(1, unit);

        // Example: Radius 4 at unit 2 is raised to 10 and scaled to 20, then capped at a quarter
        // of the shorter content side, giving 15 for 60-high content.
        var radius = WindowRadius(s, content, unit);

        var items = new List<ShowcaseItem>
        {
            new ShowcaseItem.Fill(new ShowcasePath.RoundedRect(outer, radius), p.Bar),
            // The divider between the bar and the content.
            new ShowcaseItem.Fill(new ShowcasePath.Rect(new CGRect(outer.MinX, content.MaxY, outer.Width, Math.Max(1, unit))), p.Line),
            new ShowcaseItem.Stroke(new ShowcasePath.RoundedRect(outer.InsetBy(unit / 2, unit / 2), radius), SrgbColor.Gray(s.ShowcaseDark ? 1 : 0, s.ShowcaseDark ? 0.12 : 0.1), strokeWidth),
        };

        // The bar is the strip between the content's MaxY and the outer MaxY, so its height is
        // whatever the outer rectangle leaves above the content.
        var bar = new CGRect(outer.MinX, content.MaxY, outer.Width, outer.MaxY - content.MaxY);
        var dot = 12 * unit;
        for (var i = 0; i < WindowDots.Count; i++)
        {
            // The dots start 13 units in and are 20 units apart; at 12 units wide that leaves an
            // 8-unit gap, and all three are centred on the bar's vertical middle.
            var d = new CGRect(bar.MinX + 13 * unit + i * 20 * unit, bar.MidY - dot / 2, dot, dot);
            items.Add(new ShowcaseItem.Fill(new ShowcasePath.Oval(d), WindowDots[i]));
        }

        if (s.Showcase != FrameSettings.ShowcaseKind.Browser)
        {
            return items;
        }

        // The browser adds an address pill centred in the bar, with the address written in it.
        var pill = Math.Min(bar.Width * 0.5, 560 * unit);
        var height = 26 * unit;
        var box = new CGRect(bar.MidX - pill / 2, bar.MidY - height / 2, pill, height);
        items.Add(new ShowcaseItem.Fill(new ShowcasePath.RoundedRect(box, height / 2), p.Pill));
        // An empty address leaves the pill blank rather than adding a text item.
        if (s.Address.Length > 0)
        {
            // The text is inset 14 units on each side so it stays clear of the pill's round ends,
            // which have a radius of half the height.
            items.Add(new ShowcaseItem.Address(s.Address, box, box.InsetBy(14 * unit, 0), 12.5 * unit, p.Text, unit));
        }

        return items;
    }

    static List<ShowcaseItem> MacBook(FrameSettings s, CGRect outer, CGRect content)
    {
        // Every proportion follows the content width. Example: 1000 wide gives a 24 bezel, a 34
        // chin below and a 32 base.
        var screen = content.Width;
        var bezel = screen * 0.024;
        var chin = screen * 0.034;
        var baseH = screen * 0.032;
        // The lid reaches one bezel above the content and one chin below it.
        var lid = new CGRect(content.MinX - bezel, content.MinY - chin, screen + 2 * bezel, content.Height + bezel + chin);
        // The base strip runs across the whole outer width with its bottom corners rounded, and
        // the lid is filled over it.
        var baseTop = new CGRect(outer.MinX, outer.MinY, outer.Width, baseH);
        // List order is paint order: the base and its notch come first so the lid drawn later
        // covers them.
        var items = new List<ShowcaseItem>
        {
            MetalFill(s.ShowcaseDark, new ShowcasePath.RoundedBottom(baseTop, baseH * 0.6), -90),
            new ShowcaseItem.Fill(new ShowcasePath.RoundedBottom(new CGRect(baseTop.MidX - screen * 0.07, baseTop.MaxY - baseH * 0.32, screen * 0.14, baseH * 0.32), baseH * 0.16), SrgbColor.Gray(0, 0.16)),
        };

        // The lid's outer edge, then the black screen surround inset from it.
        var radius = bezel * 1.3;
        items.Add(new ShowcaseItem.Fill(new ShowcasePath.RoundedRect(lid, radius), SrgbColor.Gray(s.ShowcaseDark ? 0.32 : 0.78, 1)));
        // At least 1 wide, so the lid's lighter outer edge stays visible on small screens.
        var edge = Math.Max(1, bezel * 0.08);
        items.Add(new ShowcaseItem.Fill(new ShowcasePath.RoundedRect(lid.InsetBy(edge, edge), radius - edge), SrgbColor.Gray(0.04, 1)));
        var camera = bezel * 0.22;
        // The camera is centred in the top bezel: content.MaxY plus half of what the bezel leaves
        // around the camera.
        items.Add(new ShowcaseItem.Fill(new ShowcasePath.Oval(new CGRect(lid.MidX - camera / 2, content.MaxY + (bezel - camera) / 2, camera, camera)), new SrgbColor(0.11, 0.13, 0.18, 1)));
        return items;
    }

    static List<ShowcaseItem> IMac(FrameSettings s, CGRect content)
    {
        var screen = content.Width;
        var dark = s.ShowcaseDark;
        // A thin bezel around the screen, with the chin below it as part of the same body.
        var bezel = screen * 0.022;
        var chin = screen * 0.09;
        var neck = screen * 0.11;
        var feetH = screen * 0.012;
        var body = new CGRect(content.MinX - bezel, content.MinY - bezel - chin, screen + 2 * bezel, content.Height + 2 * bezel + chin);
        var stand = screen * 0.012;
        var foot = new CGRect(body.MidX - screen * 0.1, body.MinY - neck, screen * 0.2, neck + stand);
        var feet = new CGRect(body.MidX - screen * 0.17, body.MinY - neck - feetH, screen * 0.34, feetH);
        var screenBody = new CGRect(body.MinX, content.MinY - bezel, body.Width, content.Height + 2 * bezel);
        // Five fills, so the list is taken at its exact size up front.
        const int Count = 5;
        // Items paint in slot order: the neck, its shadow, the foot, the body, then the screen
        // surround. The shadow must come after the neck, and the body after both.
        var items = new List<ShowcaseItem>(Count);
        // SetCount exposes five empty slots; each must be assigned below, or the list holds null
        // entries.
        CollectionsMarshal.SetCount(items, Count);
        var fill = CollectionsMarshal.AsSpan(items);
        // The stand's neck, with a shadow where it meets the body.
        fill[0] = MetalFill(dark, new ShowcasePath.Rect(foot), 0);
        // The shadow is the top 40% of the neck, fading downward from where it meets the body.
        fill[1] = new ShowcaseItem.Gradient(new ShowcasePath.Rect(new CGRect(foot.MinX, body.MinY - neck * 0.4, foot.Width, neck * 0.4)), SrgbColor.Gray(0, 0.28), SrgbColor.Gray(0, 0), -90);
        // The foot: a pill under the neck.
        fill[2] = MetalFill(dark, new ShowcasePath.RoundedRect(feet, feetH / 2), -90);
        // The body, then the screen's surround above the chin.
        fill[3] = MetalFill(dark, new ShowcasePath.RoundedRect(body, stand), -90);
        // Only the top corners are rounded, because the chin continues below the surround.
        fill[4] = new ShowcaseItem.Fill(new ShowcasePath.RoundedTop(screenBody, stand), SrgbColor.Gray(dark ? 0.04 : 0.95, 1));
        return items;
    }

    // A handheld body: a flat outer slab under the frame, then the screen recessed into it,
    // because that inset is what sells the phone over a flat rounded rectangle - the rim is the
    // whole point. The shape, rim width, camera position and buttons all come from the same
    // `HandheldShape` the showcase's cutout is taken from, so the hole always lines up.
    static List<ShowcaseItem> Handheld(FrameSettings s, CGRect content)
    {
        var dark = s.ShowcaseDark;
        var device = new HandheldShape(s.Showcase, content, s.ShowcaseCamera);
        var items = new List<ShowcaseItem>();
        // Buttons first, so the body is drawn over their inner ends.
        foreach (var button in device.Buttons)
        {
            // Each button is rounded by half its thinner side, making it a pill.
            items.Add(MetalFill(dark, new ShowcasePath.RoundedRect(button, Math.Min(button.Width, button.Height) / 2), 0));
        }

        items.Add(MetalFill(dark, new ShowcasePath.RoundedRect(device.Body, device.BodyRadius), -90));
        var screen = device.Body.InsetBy(device.Rim, device.Rim);
        // The screen radius shrinks by the rim so the inset stays even all the way around the
        // corners.
        items.Add(new ShowcaseItem.Fill(new ShowcasePath.RoundedRect(screen, device.BodyRadius - device.Rim), SrgbColor.Gray(0.03, 1)));
        // The camera cutout is black in both profiles and drawn from the shape's own path.
        if (device.Camera is { } camera)
        {
            // Drawn after the screen so it sits on top of it.
            items.Add(new ShowcaseItem.Fill(camera, SrgbColor.Black));
        }

        // The lens sits in the bezel of a handheld without a cutout.
        if (device.Lens is { } lens)
        {
            items.Add(new ShowcaseItem.Fill(lens, new SrgbColor(0.11, 0.12, 0.16, 1)));
        }

        return items;
    }

    // The metallic gradient stops for device bodies, in the dark or light profile.
    public static (SrgbColor, SrgbColor) Metal(bool dark) => dark
        ? (SrgbColor.Gray(0.36), SrgbColor.Gray(0.19))
        : (new SrgbColor(0.890, 0.894, 0.902, 1.0), new SrgbColor(0.690, 0.700, 0.710, 1.0));

    static ShowcaseItem MetalFill(bool dark, ShowcasePath path, double angle)
    {
        var (a, b) = Metal(dark);
        return new ShowcaseItem.Gradient(path, a, b, angle);
    }

    // Browser chrome colours in both profiles.
    public readonly record struct Palette(SrgbColor Bar, SrgbColor Line, SrgbColor Pill, SrgbColor Text)
    {
        public static readonly Palette Dark = new(
            SrgbColor.Gray(0.165), SrgbColor.Gray(0.07), SrgbColor.Gray(0.23), SrgbColor.Gray(0.72));
        public static readonly Palette Light = new(
            SrgbColor.Gray(0.925), SrgbColor.Gray(0.80), SrgbColor.White, SrgbColor.Gray(0.42));
    }
}

// One handheld's geometry, laid out around the content rectangle the way the showcase body, the
// camera cutout and its buttons are all drawn. The cutout and the buttons follow the picture's
// orientation, so a landscape screenshot gets them along its sides.
public sealed class HandheldShape
{
    public CGRect Body { get; }
    public double ScreenRadius { get; }
    public double BodyRadius { get; }
    public double Rim { get; }
    // The camera cutout: a pill on an iPhone, a punch-hole on Android. `null` when the caller
    // turns the camera off and for kinds that have no cutout.
    public ShowcasePath? Camera { get; }
    // A small lens in the bezel for kinds without a cutout.
    public ShowcasePath? Lens { get; }
    public IReadOnlyList<CGRect> Buttons { get; }

    public HandheldShape(FrameSettings.ShowcaseKind kind, CGRect c, bool showsCamera = true)
    {
        // Every size scales with the shorter content side, so a rotated picture keeps the same
        // proportions.
        var side = Math.Min(c.Width, c.Height);
        var portrait = c.Height >= c.Width;
        // Example: an iPhone with a 1000 side has a 45 bezel, a screen radius of 130, a body
        // radius of 175 and a rim of 12.
        var bezel = side * kind switch
        {
            FrameSettings.ShowcaseKind.Iphone => 0.045,
            FrameSettings.ShowcaseKind.Ipad => 0.05,
            _ => 0.03,
        };
        ScreenRadius = side * kind switch
        {
            FrameSettings.ShowcaseKind.Iphone => 0.13,
            FrameSettings.ShowcaseKind.Ipad => 0.035,
            _ => 0.075,
        };
        var body = c.InsetBy(-bezel, -bezel);
        var rim = side * 0.012;
        Body = body;
        Rim = rim;
        // Adding the bezel to the screen radius keeps the body's corners concentric with the
        // screen's.
        BodyRadius = ScreenRadius + bezel;

        // The cutout sits at the bottom edge of a portrait picture and the left edge of a
        // landscape one.
        CGRect Cutout(double length, double thickness, double inset) => portrait
            ? new CGRect(c.MidX - length / 2, c.MaxY - inset - thickness, length, thickness)
            : new CGRect(c.MinX + inset, c.MidY - length / 2, thickness, length);

        var hasCutout = kind is FrameSettings.ShowcaseKind.Iphone or FrameSettings.ShowcaseKind.Android;
        // A kind with a cutout and the camera turned off gets neither a cutout nor a lens.
        if (hasCutout && !showsCamera)
        {
            Camera = null;
        }
        else if (kind == FrameSettings.ShowcaseKind.Iphone)
        {
            // Example: a 1000 side gives a 310 by 93 pill placed 28 in from the edge.
            var notch = Cutout(side * 0.31, side * 0.093, side * 0.028);
            Camera = new ShowcasePath.RoundedRect(notch, Math.Min(notch.Width, notch.Height) / 2);
        }
        else if (kind == FrameSettings.ShowcaseKind.Android)
        {
            var hole = side * 0.036;
            Camera = new ShowcasePath.Oval(Cutout(hole, hole, side * 0.03));
        }
        else
        {
            var lens = side * 0.014;
            // The lens is centred in the bezel beyond the content's MaxY, not on the screen.
            Lens = new ShowcasePath.Oval(new CGRect(c.MidX - lens / 2, c.MaxY + (bezel - lens) / 2, lens, lens));
        }

        var outset = side * 0.006;
        // A button sticks out past the body by `outset` and reaches `rim` inward, so the body
        // drawn over it hides that inner part.
        var thick = outset + rim;
        if (kind == FrameSettings.ShowcaseKind.Ipad)
        {
            Buttons = Array.Empty<CGRect>();
            // The iPad returns early with no buttons.
            return;
        }

        var longSide = Math.Max(c.Width, c.Height);

        // A side button `at` a fraction of the long side from its end, `length` long, on the left
        // or right edge of a portrait body and the top or bottom edge of a landscape one.
        CGRect Button(double at, double length, bool left) => portrait
            ? new CGRect(left ? body.MinX - outset : body.MaxX - rim, body.MaxY - longSide * at - longSide * length, thick, longSide * length)
            : new CGRect(body.MinX + longSide * at, left ? body.MinY - outset : body.MaxY - rim, longSide * length, thick);

        // An iPhone gets three buttons on the left and one on the right; every other kind gets two
        // on the right.
        Buttons = kind != FrameSettings.ShowcaseKind.Iphone
            ? new[] { Button(0.22, 0.08, false), Button(0.34, 0.16, false) }
            : new[] { Button(0.17, 0.05, true), Button(0.26, 0.09, true), Button(0.38, 0.09, true), Button(0.28, 0.14, false) };
    }
}
