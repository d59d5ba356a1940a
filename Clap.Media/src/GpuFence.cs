using Vortice.Direct3D11;

namespace Clap.Media;

/// <summary>Waits until the shared device's GPU has finished the work queued so far.</summary>
public static class GpuFence
{
    /// <summary>Queues an event query behind the work already submitted, flushes, and waits
    /// for the GPU to reach it.</summary>
    public static void Wait()
    {
        GraphicsDevice gpu = GraphicsDevice.Shared;
        using ID3D11Query query = gpu.Device.CreateQuery(new QueryDescription(QueryType.Event));
        using (gpu.ContextLock.EnterScope())
        {
            gpu.Context.End(query);
            gpu.Context.Flush();
        }
        while (true)
        {
            using (gpu.ContextLock.EnterScope())
                if (gpu.Context.IsDataAvailable(query))
                    return;
            Thread.Yield();
        }
    }
}
