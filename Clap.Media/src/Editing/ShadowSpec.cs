using Clap.Core;

namespace Clap.Media.Editing;

/// <summary>The drop shadow under the content: how dark it gets, how far it blurs, how far its footprint spreads, and its offset.</summary>
public sealed record ShadowSpec(double Opacity, double BlurRadius, double Spread, CGPoint Offset);
