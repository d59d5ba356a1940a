// Plain stand-in for the NuGet package Vortice.DirectComposition (namespace Vortice.DirectComposition), which no
// registry here serves: Windows' compositor. Only what Clap calls; methods do nothing and create methods return new empty objects.
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

public static class DComp
{
    public static T DCompositionCreateDevice<T>(Vortice.DXGI.IDXGIDevice dxgiDevice) where T : IDCompositionDevice
        => (T)Activator.CreateInstance(typeof(T))!;
}

public partial class IDCompositionDevice : ComObject
{
    public Result CreateTargetForHwnd(IntPtr hwnd, bool topmost, out IDCompositionTarget target) { target = new(); return Result.Ok; }
    public IDCompositionVisual CreateVisual() => new();
    public Result Commit() => Result.Ok;
}
public partial class IDCompositionTarget : ComObject { public Result SetRoot(IDCompositionVisual visual) => Result.Ok; }
public partial class IDCompositionVisual : ComObject { public Result SetContent(IUnknown? content) => Result.Ok; }
