using Clap.Platform;

namespace Clap.Media.Recording;

/// <summary>
/// Work on the app's files that couldn't be done now and is left for later: what a recording
/// still needed when it was stopped or failed, which the next launch takes on again.
/// </summary>
public static class AppMigrations
{
	/// <summary>Says that <paramref name="what"/> wasn't done, and why: a stop is only noted,
	/// anything else is an error.</summary>
	public static void NotYet(string what, Exception why)
	{
		if (why is OperationCanceledException)
			Log.Info("recorder", $"left {what} for later");
		else
			Log.Error("recorder", $"couldn’t move {what} yet", why);
	}
}
