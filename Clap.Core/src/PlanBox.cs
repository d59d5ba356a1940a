using System.Threading;
namespace Clap.Core;

/// <summary>
/// Holds the current render plan; reads and writes go through a lock.
/// </summary>
public sealed class PlanBox
{
    private readonly Lock _lock=new();
    private RecordingRenderPlan _current;

    public PlanBox(RecordingRenderPlan plan) => _current = plan;

    public RecordingRenderPlan Plan
    {
        // Gets and sets share one lock, so a get always returns the plan from the latest completed
        // set.
        get { lock(_lock) return _current; }
        set { lock(_lock) _current=value; }
    }
}
