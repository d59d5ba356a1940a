using System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Clap.Media.Decoding;

/// <summary>One frame out of a video source. <see cref="Texture"/> is usually a pooled
/// BGRA texture whose lifetime is <see cref="Dispose"/>'s to end - copy from it, don't
/// keep a reference.</summary>
public sealed class DecodedFrame : IDisposable
{
	IDisposable _owner;

	public DecodedFrame(ID3D11Texture2D texture, int subresource, double time, double duration, bool keyFrame, IDisposable owner)
	{
		_owner = owner;
		Texture = texture;
		Subresource = subresource;
		Time = time;
		Duration = duration;
		IsKeyFrame = keyFrame;
	}
	public ID3D11Texture2D Texture { get; }
	public int Subresource { get; }
	public double Time { get; }
	public double Duration { get; }
	public bool IsKeyFrame { get; }

	/// <summary>Copies the top-left <paramref name="width"/> by <paramref name="height"/>
	/// of the frame into a new texture and reads it back.</summary>
	public BgraImage ReadBack(int width, int height)
	{
		GraphicsDevice gpu = GraphicsDevice.Shared;
		Texture2DDescription description = Texture.Description;
		// Same pixel format as the source so CopySubresourceRegion accepts it; it copies only a
		// region and does no conversion.
		Texture2DDescription target = new()
		{
			Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
			Format = description.Format,
			SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
			BindFlags = BindFlags.ShaderResource
		};
		ID3D11Texture2D copy = gpu.Device.CreateTexture2D(target);
		try
		{
			lock (gpu.ContextLock)
				gpu.Context.CopySubresourceRegion(copy, 0, 0, 0, 0, Texture, (uint)Subresource,
					new Box(0, 0, 0, width, height, 1));
			return gpu.ReadBack(copy);
		}
		finally
		{
			// The staging copy is released whether or not the read back succeeds.
			copy?.Dispose();
		}
	}

	/// <summary>
	/// The owner decides what freeing means; for pooled frames it does nothing.
	/// </summary>
	public void Dispose() => _owner.Dispose();
}
