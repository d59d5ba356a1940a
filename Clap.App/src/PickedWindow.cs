using Clap.Core;

namespace Clap.App;

/// <summary>
///     A window picked for capture: its handle, its frame, whether it is drawn without a shadow, and an optional
///     viewport within it.
/// </summary>
public sealed record PickedWindow(nint Hwnd, CGRect Frame, bool NoShadow, CGRect? Viewport = null);
