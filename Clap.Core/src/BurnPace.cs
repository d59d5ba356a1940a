using System;

namespace Clap.Core;

/// <summary>
/// Whether frames are being built within their time. The last frames are kept
/// in a ring; the burn counts as behind once the ring has filled and at least
/// a third of the frames in it ran over.
/// </summary>
public sealed class BurnPace
{
    public BurnPace(int frameRate)
    {
        FrameTime = 1d / Math.Max(frameRate, 1);
        // The ring holds one second of frames, with at least two slots.
        _over = new bool[Math.Max(frameRate, 2)];
    }

    /// <summary>Seconds one frame may take.</summary>
    public double FrameTime { get; }

    /// <summary>Remembers how long the last frame took, and whether the burn is behind.</summary>
    public bool Took(double seconds)
    {
        bool over = seconds > FrameTime;
        // The slot about to be overwritten has its old result removed from the count first.
        if (_over[_next]) _overCount--;
        _over[_next] = over;
        if (over) _overCount++;
        _next++;
        if (_next == _over.Length) { _next = 0; _filled = true; }
        // For example, at 30 fps the burn counts as behind once 10 of the last 30 frames ran over.
        return _filled && _overCount * 3 >= _over.Length;
    }

    readonly bool[] _over;
    int _next, _overCount;
    bool _filled;
}
