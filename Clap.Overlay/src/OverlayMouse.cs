using System.Collections.Concurrent;
using Vortice.Direct2D1;
using Vortice.DirectComposition;
using Vortice.Mathematics;
using Clap.Core;
using Clap.Platform;
using Win32 = Vortice.DCommon;

namespace Clap.Overlay;

// One input event for the overlay's own hit testing.
public readonly record struct OverlayMouse(CGPoint Point, CGPoint Screen, int Button, bool Shift, bool Ctrl, bool Alt, int Clicks, double WheelDelta);
