namespace Clap.Media.Camera;

using Vortice.Direct3D11;

/// <summary>Eine Aufnahme der Kamera auf der Arbeitsebene.</summary>
public readonly record struct CameraFrame(ID3D11Texture2D Texture, long Time, bool IsVideo, double Brightness);
