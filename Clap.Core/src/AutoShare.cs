using System;
using System.Threading;

namespace Clap.Core
{
	/// <summary>
	/// Copy-after-capture (<c>UploadAfterCapture</c>) and its temporary pause: the rules both apps
	/// share, so the Mac and Windows apps cannot drift in when a capture is shared or for how long.
	/// </summary>
	public sealed class AutoShare
	{
		private readonly Lock gate = new();
		private DateTime? pausedUntil;

		public DateTime? PausedUntil
		{
			get
			{
				lock (gate)
				{
					return pausedUntil;
				}
			}
		}

		/// <summary>Title, detail under it, seconds on screen: the app draws that notice.</summary>
		public Action<string, string?, double>? Notice { get; set; }

		public bool IsPaused(DateTime? now = null)
		{
			lock (gate)
			{
				// A pause counts only while its end is still ahead of now, so an expired pause
				// needs no clearing.
				return pausedUntil is { } until && until > (now ?? DateTime.UtcNow);
			}
		}

		/// <summary>May this capture be shared at all? A Free person has nowhere to share it to.</summary>
		public bool ShouldShare(bool settingOn, bool studio, DateTime? now = null)
		{
			// The non-short-circuit & is only on the two flags; the pause is checked only when
			// both are true.
			return settingOn & studio && !IsPaused(now);
		}

		/// <summary>
		/// A capture the cloud turned away for its limits pauses copying: a minute when it asks to slow down,
		/// an hour at the daily limit or when the cloud is full. A new pause says so in a notice.
		/// Returns true when it paused.
		/// </summary>
		public bool Pause(Cloud.Outcome outcome, DateTime? now = null)
		{
			// One instant serves both the expiry check and the new end, so they cannot disagree.
			DateTime at = now ?? DateTime.UtcNow;
			(double seconds, string message) pause;
			switch (outcome)
			{
				case Cloud.Outcome.SlowDown:
					pause = (60, "Lots of captures at once: it carries on in a minute");
					break;
				case Cloud.Outcome.DailyLimit:
					pause = (60 * 60, "That’s today’s links: it tries again in an hour");
					break;
				case Cloud.Outcome.Full:
					pause = (60 * 60, "Your cloud is full: delete links to make room");
					break;
				default:
					return false;
			}

			bool already;
			// A repeated limit extends the pause from now but stays silent; only a pause that
			// starts fresh raises a notice.
			lock (gate)
			{
				already = pausedUntil is { } until && until > at;
				pausedUntil = at.AddSeconds(pause.seconds);
			}

			// The notice is raised outside the lock, so a handler that calls back into this object
			// cannot deadlock.
			if (!already)
			{
				Notice?.Invoke("Copy a link after every capture: paused", pause.message, 5);
			}

			return true;
		}

		/// <summary>Switching the setting off (or on again) forgets the pause.</summary>
		public void Reset()
		{
			lock (gate)
			{
				pausedUntil = null;
			}
		}
	}
}
