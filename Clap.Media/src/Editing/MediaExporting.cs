using Clap.Core;

namespace Clap.Media.Editing;

/// <summary>
/// The exports of an edited recording that are running now, by project. While one runs it
/// reads the project's recording, so a recording placed again mustn't just be moved over it.
/// </summary>
public static class MediaExporting
{
	// A plain object, since waiting for an export to end needs its monitor.
	static readonly object _gate = new();
	static readonly Dictionary<Guid, int> _running = [];

	/// <summary>Counts an export of <paramref name="project"/> as running until the result is
	/// disposed; null counts nothing.</summary>
	public static IDisposable Begin(Guid? project)
	{
		if (project is not { } id) return new Running(null);
		lock (_gate)
			_running[id] = _running.GetValueOrDefault(id) + 1;
		return new Running(id);
	}

	/// <summary>Whether an export of the project is running, so that its recording has to be
	/// kept aside rather than replaced under it.</summary>
	public static bool Necessary(Guid project)
	{
		lock (_gate)
			return _running.ContainsKey(project);
	}

	/// <summary>Lets an export of the project that started since it was checked save first:
	/// waits until none of them is running.</summary>
	public static void SaveIfActive(RecordingProject project)
	{
		lock (_gate)
		{
			while (_running.ContainsKey(project.Id))
				Monitor.Wait(_gate);
		}
	}

	static void End(Guid id)
	{
		lock (_gate)
		{
			// The last export of a project to end takes it off and wakes whoever waits for it.
			if (_running.TryGetValue(id, out int count) && count > 1) _running[id] = count - 1;
			else _running.Remove(id);
			Monitor.PulseAll(_gate);
		}
	}

	sealed class Running(Guid? id) : IDisposable
	{
		int _ended;

		public void Dispose()
		{
			if (id is { } project && Interlocked.Exchange(ref _ended, 1) == 0) End(project);
		}
	}
}
