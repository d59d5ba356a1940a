namespace Clap.Media.Camera;

/// <summary>The hook over the GPU device shared for drawing, so that its users take their turns with it.
/// The hook is set by whatever draws with the device; by default nothing holds anything.</summary>
public static class SharedDrawing
{
	/// <summary>Holds the device for one use of it; disposing the token it gives lets go of it again.</summary>
	public static Func<IDisposable>? Enter { get; set; }

	/// <summary>The token for one use of the device — the held one when there is a hook, one that does
	/// nothing when there isn't.</summary>
	internal static IDisposable Hold() => Enter?.Invoke() ?? NothingHeld.Instance;

	/// <summary>
	/// One shared instance stands in when no hook is set, so every Hold gives a token that can be
	/// disposed.
	/// </summary>
	sealed class NothingHeld : IDisposable
	{
		public static readonly NothingHeld Instance = new();
		public void Dispose() { }
	}
}
