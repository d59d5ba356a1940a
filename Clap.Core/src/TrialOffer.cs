namespace Clap.Core;

/// <summary>
/// The trial a licence token offers: how many days it runs, whether the
/// account may take it, when it ends, how it begins (<see cref="Variant"/>)
/// and whether it renews at its end.
/// </summary>
public sealed record TrialOffer(
    int Days,
    bool Eligible,
    System.DateTime? Ends,
    TrialVariant Variant = TrialVariant.NoCard,
    bool Renews = false);
