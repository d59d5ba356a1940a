using System.Threading;
using Clap.Platform;
using Microsoft.ML.OnnxRuntime;

namespace Clap.Media.Ml;

/// <summary>
/// One inference session shared between the surfaces that use it. It is loaded once, on first use, and
/// everything that asks gets the same instance.
/// </summary>
internal sealed class SharedModel<T>(
    string what, string file, Func<string, T> open, Func<T, string> describe)
    where T : class, IDisposable
{
    /// <summary>
    /// One lock guards the instance, the failure reason, the tried flag and the override, so a
    /// reset can't interleave with a load.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly string _what = what, _file = file;
    private readonly Func<string, T> _open = open;
    private readonly Func<T, string> _describe = describe;
    private T? _instance;
    private string? _why;
    private bool _tried;
    private string? _pathOverride;

    /// <summary>
    /// Point this at a file in place of the one that came with the build. Setting it drops whatever was
    /// loaded or failed, so the next asker has the new file.
    /// </summary>
    public string? PathOverride
    {
        get
        {
            lock (_gate)
                return _pathOverride;
        }
        set
        {
            lock (_gate)
            {
                _pathOverride = value;
                // The old session is disposed under the lock; a caller still holding it from
                // Instance is left with a disposed object.
                _instance?.Dispose();
                _instance = null;
                _why = null;
                // Clearing the flag is what makes the next Instance read load again, from the new
                // path.
                _tried = false;
            }
        }
    }

    /// <summary>The shared session, or <c>null</c> when there isn't one; <see cref="Status"/> says why.</summary>
    public T? Instance
    {
        get
        {
            lock (_gate)
            {
                // Loading happens inside the lock, so concurrent first askers wait for one load
                // instead of opening the file twice. A failed load is also remembered, and isn't
                // retried until PathOverride is set.
                if (!_tried) { _tried = true; _instance = Load(out _why); }
                return _instance;
            }
        }
    }

    /// <summary>The provider the session runs on, or why there isn't one.</summary>
    public string Status
    {
        get
        {
            // Instance is read before taking the lock again, so a load it triggers has finished
            // and _why is set when it's read here.
            var instance = Instance;
            lock (_gate)
                return instance is null ? _why ?? "unavailable" : _describe(instance);
        }
    }

    private T? Load(out string? why)
    {
        var where = "";
        // An override skips the search entirely, so where stays empty; it's only read when Find
        // returned null.
        var file = _pathOverride ?? MlRuntime.Find(_file, out where);
        if (file is null || !File.Exists(file))
        {
            why = "unavailable: " + (file is null ? where : file + " isn't there");
            Log.Warn(MlRuntime.Category, _what + " " + why);
            return null;
        }

        try
        {
            var instance = _open(file);
            why = null;
            Log.Info(MlRuntime.Category, $"{_what}: {_describe(instance)}, {file}");
            return instance;
        }
        catch (Exception exception)
        {
            why = "unavailable: ONNX Runtime couldn't load " + Path.GetFileName(file) + ": " + exception.Message;
            Log.Error(MlRuntime.Category, _what + " " + why, exception);
            return null;
        }
    }
}

/// <summary>
/// Counts failures and logs the first three, then every hundredth, so a failure that repeats every frame
/// doesn't flood the log but still shows how often it happened.
/// </summary>
internal sealed class FailureLog(string what)
{
    private int _count;

    public void Note(string message)
    {
        // The increment is atomic, so each failure gets its own count even when several threads
        // fail at once.
        var seen = Interlocked.Increment(ref _count);
        // For example, failures 1, 2, 3, 100, 200 and so on are logged, and the count appears from
        // the hundredth on.
        if (seen <= 3 || seen % 100 == 0)
            Log.Error(MlRuntime.Category, $"{what} failed{(seen > 3 ? $" ({seen} times so far)" : "")}: {message}");
    }
}
