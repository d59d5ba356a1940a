// Plain stand-in for the effects of the NuGet package Vortice.Direct2D1 (namespace Vortice.Direct2D1.Effects).
// Only what Clap calls; the effects hold their settings and draw nothing.
namespace Vortice.Direct2D1.Effects;

public class Shadow : ID2D1Effect { public Shadow(ID2D1DeviceContext context) { } }
public class Border : ID2D1Effect { public Border(ID2D1DeviceContext context) { } }
public class GaussianBlur : ID2D1Effect { public GaussianBlur(ID2D1DeviceContext context) { } }
public class AlphaMask : ID2D1Effect { public AlphaMask(ID2D1DeviceContext context) { } }
