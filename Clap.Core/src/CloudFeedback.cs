using System;
using System.Globalization;

namespace Clap.Core
{
	/// <summary>
	/// What sharing a capture says back: the mirror of <see cref="Cloud.Outcome" />, platform-free so the
	/// Mac and Windows apps cannot drift in what they tell you.
	/// </summary>
	public static class CloudFeedback
	{
		public static Feedback For(
			Cloud.Outcome outcome,
			bool allAccessPlan,
			bool allowsCloudVideo,
			CultureInfo? culture = null)
		{
			// The order matters: the Full arm with the plan guard must come before the unguarded
			// Full arm, or every full cloud would get the prompt.
			return outcome switch
			{
				Cloud.Outcome.Shared shared => new Feedback.Copied(
					shared.Url,
					"Link copied",
					HostAndPath(shared.Url),
					3),
				Cloud.Outcome.Locked locked => new Feedback.Locked(locked.Feature),
				Cloud.Outcome.Full full when allAccessPlan => new Feedback.Notice(
					"Your cloud space is full",
					Cloud.Usage(full.Used, full.Quota, culture) + " used: delete shared links in Clap’s menu to make room",
					6),
				Cloud.Outcome.Full full => new Feedback.Prompt(new AllAccessPrompt.Content(
					"Your " + Cloud.Size(full.Quota, culture) + " of links is full",
					"Delete some in Clap’s menu, or get Studio: up to 1 TB, videos too.",
					[.. AllAccessPrompt.GetStudio]), LicenceFeature.Cloud),
				Cloud.Outcome.TooLarge => new Feedback.Prompt(new AllAccessPrompt.Content(
					"Free links are up to 25 MB each",
					"This one is bigger. Studio shares any size, videos too.",
					[.. AllAccessPrompt.GetStudio]), LicenceFeature.Cloud),
				Cloud.Outcome.DailyLimit => new Feedback.Notice(
					"That’s as many links as you can share today",
					allowsCloudVideo
						? "500 a day: more tomorrow"
						: "More tomorrow, or get Studio for 500 a day",
					5),
				Cloud.Outcome.SlowDown => new Feedback.Notice(
					"That’s a lot of links at once",
					"Wait a minute, then share it again",
					4),
				Cloud.Outcome.Unsupported => new Feedback.Notice("Only images and videos can be shared", null, 3),
				_ => new Feedback.Notice(
					"Couldn’t upload it",
					"Check your connection and share it again: it carries on where it stopped",
					5),
			};
		}

		/// <summary>
		/// The part of a link worth showing: its host and path, stripped of the encoding the server wants
		/// (<c>*</c> arrives as <c>%2A</c>) so the filename reads plainly. No scheme, no query.
		/// </summary>
		public static string HostAndPath(string url)
		{
			// A link that is not an absolute URI shows no detail rather than throwing.
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
			{
				return "";
			}

			// The path is unescaped, so "%2A" shows as "*"; the scheme and the query are left off.
			return uri.Host + Uri.UnescapeDataString(uri.AbsolutePath);
		}

		/// <summary>
		/// Closed set of what the app shows: a copied link, a plain notice, an offer to upgrade, or
		/// a locked feature.
		/// </summary>
		public abstract record Feedback
		{
			public sealed record Copied(string Url, string Title, string Detail, double Seconds) : Feedback;

			public sealed record Notice(string Title, string? Detail, double Seconds) : Feedback;

			/// <summary>
			/// Names why, and offers the way out (<see cref="AllAccessPrompt" />).
			/// </summary>
			public sealed record Prompt(AllAccessPrompt.Content Content, LicenceFeature Feature) : Feedback;

			public sealed record Locked(LicenceFeature Feature) : Feedback;
		}
	}
}
