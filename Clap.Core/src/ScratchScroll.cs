namespace Clap.Core;

/// <summary>A scrollable area whose offset can be read and set.</summary>
public interface IScrollArea
{
    double? Value { get; }
    /// <summary>Returns <c>false</c> when the offset did not change.</summary>
    bool Set(double value);
    double? Offset { get; }
    /// <summary>The height of the whole scrolled document, which grows as the content does.</summary>
    double? ContentHeight { get; }
}

public interface IScrollFrames<TFrame> where TFrame : class
{
    int MotionCount { get; }

    Task<bool> WaitForMotionAsync(int after, double timeout);

    Task<TFrame?> SettledFrameAsync(double quiet, double timeout);
}

public interface IScrollStitch<TFrame>
{
    int? Register(TFrame frame, int? expected);

    void Add(int offset);

    int Height { get; }
}
