using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace Clap.App;

/// <summary>
/// The system-wide capture shortcuts, registered on the app's message window under a name
/// each; a press raises <see cref="Pressed"/> with that name.
/// </summary>
public sealed class HotKeys : IDisposable
{
    public enum Result { Registered, Taken, Invalid }

    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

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
        if (!RegisterHotKey(_window.Handle, id, Native(modifiers) | MOD_NOREPEAT, key))
        {
            Log.Info("hotkeys", $"{name}: Windows refused the shortcut (error {Marshal.GetLastWin32Error()})");
            return Result.Taken;
        }
        _registered[id] = (name, key, modifiers);
        return Result.Registered;
    }

    public void RemoveAll()
    {
        foreach (var id in _registered.Keys) UnregisterHotKey(_window.Handle, id);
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
            UnregisterHotKey(_window.Handle, id);
            _registered.Remove(id);
        }
    }

    private static uint Native(KeyModifiers m) =>
        (m.HasFlag(KeyModifiers.Control) ? MOD_CONTROL : 0) | (m.HasFlag(KeyModifiers.Alt) ? MOD_ALT : 0)
        | (m.HasFlag(KeyModifiers.Shift) ? MOD_SHIFT : 0) | (m.HasFlag(KeyModifiers.Win) ? MOD_WIN : 0);

    private bool OnMessage(uint msg, WPARAM w, LPARAM l, out LRESULT result)
    {
        result = default;
        if (msg != PInvoke.WM_HOTKEY || _disposed || !_registered.TryGetValue((int)w.Value, out var hotKey)) return false;
        Pressed?.Invoke(hotKey.Name);
        return true;
    }
}
