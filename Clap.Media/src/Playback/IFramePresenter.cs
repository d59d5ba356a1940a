using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Clap.Media.Playback;

/// <summary>
/// Where a decoded frame goes. A presenter that paces itself is asked for room before each frame.
/// </summary>
public interface IFramePresenter
{
    /// <summary>
    /// The texture is shown at the given width and height.
    /// </summary>
    void Present(ID3D11Texture2D frame, int width, int height);
    bool PacesItself { get; }
    /// <summary>
    /// Called before each frame only when PacesItself is true.
    /// </summary>
    void WaitForRoom();
}
