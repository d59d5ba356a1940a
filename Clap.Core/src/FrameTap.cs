using System;
using System.Collections.Generic;
using System.Threading;
namespace Clap.Core;

/// <summary>
/// Keeps the last three frames while keeping is on, and finds the kept frame
/// of an item nearest a given time. <see cref="OnFrame"/> is raised after each
/// frame is kept.
/// </summary>
public sealed class FrameTap<TFrame>
{
    private readonly Lock _lock=new();
    private readonly List<Kept> _frames=[];
    private bool _keeping=true;

    public readonly record struct Kept(int Item,double Time,TFrame Frame);

    public Action? OnFrame { get; set; }

    /// <summary>
    /// Turning keeping off drops every kept frame.
    /// </summary>
    public bool IsKeeping
    {
        get { lock(_lock) return _keeping; }
        set { lock(_lock) { _keeping=value; if(!value) _frames.Clear(); } }
    }

    public void Keep(Kept frame)
    {
        bool keeping;
        lock(_lock)
        {
            if(!(keeping=_keeping)) return;
            _frames.Add(frame);
            // Frames are appended in arrival order, so removing index 0 drops the oldest and the
            // count never exceeds three.
            if(_frames.Count>3) _frames.RemoveAt(0);
        }
        // Raised outside the lock and only when a frame was kept, so a handler can call Frame or
        // IsKeeping without blocking.
        if(keeping) OnFrame?.Invoke();
    }

    public Kept? Frame(int item,double t)
    {
        lock(_lock)
        {
            // Returns null when no kept frame of the item is within half a 60 fps frame (about
            // 0.00833 s, plus 1e-6). On an equal distance the strict less-than keeps the
            // earlier-kept frame.
            Kept? best=null;
            foreach(var f in _frames)
                if(f.Item==item&&Math.Abs(f.Time-t)<=0.5/60+1e-6
                    &&(best is not {} b||Math.Abs(f.Time-t)<Math.Abs(b.Time-t)))
                    best=f;
            return best;
        }
    }
}
