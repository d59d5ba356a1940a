using System;
using System.Collections.Concurrent;
using Clap.Core;

namespace Clap.Media.Recording;

/// <summary>Pulls composited screen frames once started.</summary>
public interface IFrameSource : IDisposable
{
    /// <summary>
    /// Starts delivery; each frame goes to the onFrame callback given to the factory that built
    /// this source.
    /// </summary>
    void Start();
    /// <summary>
    /// Raised when the source stops delivering frames.
    /// </summary>
    event Action? Closed;

    /// <summary>Frames the source has delivered.</summary>
    int FramesDelivered { get; }
}

/// <summary>Creates frame sources. <c>pointer</c> asks the source to put the cursor into the frames.</summary>
public delegate IFrameSource FrameSourceFactory(
    bool pointer, int frameRate, Action<CapturedFrame> onFrame);

/// <summary>Global input observation: the cursor, every button, every key.</summary>
public interface IInputSource
{
    /// <summary>
    /// Every observed cursor, button and key event goes to the handler until Stop.
    /// </summary>
    void Start(Action<InputEvent> handler);
    void Stop();
    /// <summary>
    /// Current time on the clock this source uses.
    /// </summary>
    double Now { get; }
    CGPoint PointerLocation { get; }
    CursorShape CurrentCursor();
    /// <summary>The frame of a window, if it has one.</summary>
    CGRect? FrameOfWindow(nint hwnd);
}
