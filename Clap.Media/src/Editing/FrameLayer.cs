namespace Clap.Media.Editing;

/// <summary>An image layer: the picture itself and its mask.</summary>
public sealed record FrameLayer(BgraImage Background, BgraImage Mask);
