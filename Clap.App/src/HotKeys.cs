using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Clap.App;

/// <summary>
/// The system-wide capture shortcuts, registered on the app's message window under a name
/// each; a press raises <see cref="Pressed"/> with that name.
/// </summary>
public sealed class HotKeys : IDisposable
{
    public enum Result { Registered, Taken, Invalid }

    private readonly MessageWindow _window;
    private readonly Dictionary<int, (string Name, uint Key, KeyModifiers Modifiers)> _registered = [];
    private int _nextId = 1;
    private bool _disposed;

    public HotKeys(MessageWindow window)
    {
        _window = window;
        window.AddHandler(OnMessage);
    }

    /// <summary>Raised on the window's thread with the name the pressed shortcut was set under.</summary>
    public event Action<string>? Pressed;

    /// <summary>The shortcuts held now, by their id with Windows.</summary>
    public IEnumerable<(int Id, string Name)> Registered => _registered.Select(r => (r.Key, r.Value.Name)).ToList();

    /// <summary>
    /// Registers <paramref name="key"/> with <paramref name="modifiers"/> under <paramref name="name"/>,
    /// replacing what that name held. Taken when another program holds the combination.
    /// </summary>
    public Result Set(string name, uint key, KeyModifiers modifiers)
    {
        Remove(name);
        if (key is 0 or > 0xFF) return Result.Invalid;
        var id = _nextId++;
        if (!PInvoke.RegisterHotKey(_window.Handle, id, Native(modifiers) | HOT_KEY_MODIFIERS.MOD_NOREPEAT, key))
        {
            Log.Info("hotkeys", $"{name}: Windows refused the shortcut (error {Marshal.GetLastWin32Error()})");
            return Result.Taken;
        }
        _registered[id] = (name, key, modifiers);
        return Result.Registered;
    }

    public void RemoveAll()
    {
        foreach (var id in _registered.Keys) PInvoke.UnregisterHotKey(_window.Handle, id);
        _registered.Clear();
    }

    /// <summary>
    /// Lets go of every shortcut for <paramref name="seconds"/>, so a key press sent to another
    /// program reaches it, then takes back those not set again meanwhile; the taking back runs
    /// through <paramref name="post"/>, on the window's thread.
    /// </summary>
    public void StepAside(double seconds, Action<Action> post)
    {
        var held = _registered.Values.ToList();
        RemoveAll();
        _ = Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ => post(() =>
        {
            if (_disposed) return;
            foreach (var (name, key, modifiers) in held)
                if (!_registered.Values.Any(r => r.Name == name)) Set(name, key, modifiers);
        }), TaskScheduler.Default);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        RemoveAll();
    }

    private void Remove(string name)
    {
        foreach (var id in _registered.Where(r => r.Value.Name == name).Select(r => r.Key).ToList())
        {
            PInvoke.UnregisterHotKey(_window.Handle, id);
            _registered.Remove(id);
        }
    }

    private static HOT_KEY_MODIFIERS Native(KeyModifiers m) =>
        (m.HasFlag(KeyModifiers.Control) ? HOT_KEY_MODIFIERS.MOD_CONTROL : 0) | (m.HasFlag(KeyModifiers.Alt) ? HOT_KEY_MODIFIERS.MOD_ALT : 0)
        | (m.HasFlag(KeyModifiers.Shift) ? HOT_KEY_MODIFIERS.MOD_SHIFT : 0) | (m.HasFlag(KeyModifiers.Win) ? HOT_KEY_MODIFIERS.MOD_WIN : 0);

    private bool OnMessage(uint msg, WPARAM w, LPARAM l, out LRESULT result)
    {
        result = default;
        if (msg != PInvoke.WM_HOTKEY || _disposed || !_registered.TryGetValue((int)w.Value, out var hotKey)) return false;
        Pressed?.Invoke(hotKey.Name);
        return true;
    }
}
