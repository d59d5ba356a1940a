namespace Clap.Media.Camera;

/// <summary>What one camera reported from being asked to record.</summary>
public abstract record CameraEvent
{
	/// <summary><see cref="RecordingCamera.Start"/> asked for its frames.</summary>
	public sealed record Started(WebcamCapture Capture) : CameraEvent;

	/// <summary>The privacy setting keeps the app from the camera.</summary>
	public sealed record Denied : CameraEvent;

	/// <summary>The camera couldn't be opened, <see cref="Why"/> being the reason given.</summary>
	public sealed record Failed(string Why) : CameraEvent;

	/// <summary>The camera opened but delivered no picture.</summary>
	public sealed record NoFrame : CameraEvent;

	/// <summary>The capture was lost part-way through a recording, for the reason in <paramref name="Why"/>.</summary>
	public sealed record Lost(string Why) : CameraEvent;

	/// <summary>The recording is being saved with a camera present.</summary>
	public sealed record SavingWithCamera : CameraEvent;
}
