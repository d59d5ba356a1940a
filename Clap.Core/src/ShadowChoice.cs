namespace Clap.Core;

/// The ruling on the shadow key, by capture mode.
public abstract record ShadowChoice {
    /// Does the shadow stay in this mode. A screenshot keeps it when its
    /// ruling and the alt key differ; any other mode never keeps it.
    public bool KeepsShadow(bool altHeld)
        => this is Screenshot s && s.Shadow != altHeld;

    /// What the status line makes of this choice. In viewport mode no
    /// shadow choice is offered.
    public ShadowHint Hint(
        bool altHeld,
        bool viewport)
    {
        // Viewport is checked first, so even a screenshot or recording gets no shadow hint while
        // in viewport mode.
        if (viewport)
            return new ShadowHint.NotOffered();

        // Recording always yields Never; the default arm covers NotOffered, which gives the same
        // hint as viewport mode.
        return this switch
        {
            Recording => new ShadowHint.Never(),
            Screenshot => new ShadowHint.Flips(KeepsShadow(altHeld), altHeld),
            _ => new ShadowHint.NotOffered(),
        };
    }

    /// <summary>
    /// KeepsShadow is false here, as for any mode but Screenshot.
    /// </summary>
    public sealed record NotOffered
        : ShadowChoice;

    /// Screenshot mode, with its shadow ruling.
    public sealed record Screenshot(
        bool Shadow)
        : ShadowChoice;

    /// Recording mode: the shadow is never kept.
    public sealed record Recording
        : ShadowChoice;
}

/// What the status line says about the shadow.
public abstract record ShadowHint {
    /// <summary>
    /// Its text is only the viewport key, with no shadow words.
    /// </summary>
    public sealed record NotOffered
        : ShadowHint;

    /// <summary>
    /// Shadow is the outcome already worked out from the ruling and alt, not the raw ruling; with
    /// alt up the two agree.
    /// </summary>
    public sealed record Flips(
        bool Shadow,
        bool AltHeld)
        : ShadowHint;

    public sealed record Never
        : ShadowHint;

    /// The hint's words. With alt held the line states the outcome;
    /// otherwise it states the ruling and what alt would do.
    public string Text
        => this is Never
            ? "   Ctrl Viewport   No shadow"
            : this switch
            {
                Flips { AltHeld: true } s when s.Shadow
                    => "   Shadow",
                Flips { AltHeld: true }
                    => "   No shadow",
                Flips { Shadow: true }
                    => "   Ctrl Viewport   Shadow · Alt none",
                Flips
                    => "   Ctrl Viewport   No shadow · Alt shadow",
                _
                    => "   Ctrl Viewport",
            };
}
