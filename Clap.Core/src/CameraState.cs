/// What the canvas camera is showing: the screen point (X, Y) that appears at the view's
/// origin, magnified by Scale. Pure value; the view derives its rendering from it.

namespace Clap.Core;

/// <summary>
/// Scale 2 shows the screen point (X, Y) at the origin with everything twice as large.
/// </summary>
public record struct CameraState(double X, double Y, double Scale);
