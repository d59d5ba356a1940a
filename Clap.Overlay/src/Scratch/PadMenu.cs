using System.Runtime.InteropServices;
using Clap.Core;

namespace Clap.Overlay.Scratch;

/// A native Windows context menu for the Scratch Pad. Build it once (labels,
/// handlers, which entry is currently ticked) and Show it; the Win32 popup
/// does the drawing, the theming, and the light/dark switch. The
/// consumer-visible vocabulary is platform-neutral.
public sealed class PadMenu
{
    /// One item. A null Action with a Submenu opens it on hover.
    public sealed record Item(
        string Title, Action? Action, string? Shortcut = null,
        bool Enabled = true, bool Checked = false,
        PadMenu? Submenu = null, bool IsSeparator = false,
        bool IsHeader = false);

    /// <summary>
    /// Items appear in the popup in this order; Build walks this list directly, so insertion order
    /// is display order.
    /// </summary>
    readonly List<Item> _items = new();
    public IReadOnlyList<Item> Items => _items;

    public PadMenu Add(string title, Action action,
                       string? shortcut = null, bool enabled = true,
                       bool ticked = false)
    {
        // The tick is stored as Checked; Build turns it into MF_CHECKED, and a disabled item keeps
        // its tick but gets no command id.
        _items.Add(new Item(title, action, shortcut, enabled, ticked));
        return this;
    }

    /// A submenu under a title (opens on hover, like the native menu).
    public PadMenu Add(string title, PadMenu submenu)
    {
        // No Action, so Run on this title returns false; only the submenu's own items can be run.
        _items.Add(new Item(title, null, Submenu: submenu));
        return this;
    }

    /// A disabled label that groups the items under it (a section title).
    public PadMenu Header(string title)
    {
        // Headers are disabled, action-less items, so Build gives them id 0 and Run always returns
        // false for them.
        _items.Add(new Item(title, null, Enabled: false, IsHeader: true));
        return this;
    }

    /// A separator line (consecutive ones collapse).
    public PadMenu Separator()
    {
        // A separator is never the first item, and never follows another separator; a trailing one
        // is still kept.
        if (_items.Count > 0 && !_items[^1].IsSeparator)
            _items.Add(new Item("", null, IsSeparator: true));
        return this;
    }

    // -- inspection and headless invocation ---------------------------------
    // A native popup blocks the UI thread until a choice is made, so a test
    // must be able to find a choice and fire it directly.

    /// The item with this title (searching submenus), or null.
    public Item? Find(string title)
    {
        // Depth-first, in item order: a title in an earlier submenu wins over a later top-level
        // item with the same title.
        foreach (var item in _items)
        {
            if (item.Title == title) return item;
            if (item.Submenu?.Find(title) is { } hit) return hit;
        }
        return null;
    }

    /// Perform a choice exactly as picking it in the popup would. False for an
    /// unknown, disabled, or action-less item.
    public bool Run(string title)
    {
        var item = Find(title);
        // Matches Build: only enabled items with an action get a command id, so anything Run
        // refuses could not be picked in the popup either.
        if (item is not { Action: { } action } || !item.Enabled) return false;
        action();
        return true;
    }

    /// The menu shown right now, and an interceptor that, when set, receives
    /// every menu instead of the popup.
    public static PadMenu? Showing { get; private set; }
    /// <summary>
    /// Static and process-wide: a test that sets it should clear it afterwards, or every later Show
    /// skips the popup.
    /// </summary>
    public static Action<PadMenu>? Intercept { get; set; }

    /// Pop the menu up at a screen point (top-left origin, y down).
    public void Show(nint owner, CGPoint screen)
    {
        if (Intercept is { } interceptor)
        {
            interceptor(this);
            return;
        }
        // Must come before CreatePopupMenu, since menu theming applies to menus created after the
        // mode is set.
        FollowTheAppTheme();
        var actions = new List<Action>();
        // Ids are 1-based indexes into actions, shared across all submenus, so nested choices come
        // back through the same TrackPopupMenuEx return value.
        var menu = Build(this, actions);
        try
        {
            Showing = this;
            // The popup only dismisses on a click elsewhere when its owner is
            // the foreground window, so claim the foreground first.
            Native.SetForegroundWindow(owner);
            // TrackPopupMenuEx blocks this thread until a choice is made.
            // TPM_RETURNCMD returns the chosen id; the action then runs on
            // this same thread. The menu's top-left corner sits at the point.
            var id = Native.TrackPopupMenuEx(menu,
                Native.TPM_LEFTALIGN | Native.TPM_TOPALIGN | Native.TPM_RIGHTBUTTON | Native.TPM_RETURNCMD,
                (int) Math.Round(screen.X), (int) Math.Round(screen.Y), owner, 0);
            // A null message to the owner after the menu closes, the usual
            // companion to SetForegroundWindow for popup menus.
            Native.PostMessage(owner, 0, 0, 0);
            // Zero means dismissed without a choice; the range check also ignores any id that is
            // not one of ours.
            if (id > 0 && id <= actions.Count) actions[id - 1]();
        }
        finally
        {
            Showing = null;
            // DestroyMenu also destroys the submenus attached with MF_POPUP, so only the root
            // handle is freed.
            Native.DestroyMenu(menu);
        }
    }

    /// Opt the process into dark-capable menus once, so the popup follows the
    /// system's light/dark setting.
    static bool _themed;
    static void FollowTheAppTheme()
    {
        // Runs once per process; a failure on older Windows is not retried.
        if (_themed) return;
        _themed = true;
        try
        {
            // The value 1 allows dark menus; these exports exist only by ordinal in uxtheme.dll.
            Native.SetPreferredAppMode(1);   // allow-dark
            Native.FlushMenuThemes();
        }
        catch (EntryPointNotFoundException) { /* older Windows: classic menus */ }
    }

    /// An HMENU tree; actions[i] belongs to command id i+1.
    static nint Build(PadMenu menu, List<Action> actions)
    {
        var native = Native.CreatePopupMenu();
        foreach (var item in menu._items)
        {
            if (item.IsSeparator)
            {
                Native.AppendMenu(native, Native.MF_SEPARATOR, 0, null);
                continue;
            }
            // A bare '&' is an access-key prefix on Win32; a label with one would
            // silently underline and drop the character, so doubling keeps the
            // label verbatim. A tab opens the standard shortcut column.
            var title = item.Title.Replace("&", "&&")
                + (item.Shortcut is { } shortcut ? "\t" + shortcut : "");

            if (item.Submenu is { } sub)
            {
                // The recursive Build must run before AppendMenu so the submenu's ids are
                // allocated in display order; the handle is then owned by this menu.
                Native.AppendMenu(native, Native.MF_POPUP, Build(sub, actions), title);
                continue;
            }
            var flags = Native.MF_STRING;
            if (!item.Enabled) flags |= Native.MF_GRAYED;
            if (item.Checked) flags |= Native.MF_CHECKED;
            nint id = 0;
            // Id 0 marks an item that cannot produce a command, such as a header or a disabled or
            // action-less entry.
            if (item.Action is { } action && item.Enabled)
            {
                actions.Add(action);
                id = actions.Count;
            }
            Native.AppendMenu(native, flags, id, title);
        }
        return native;
    }

    static class Native
    {
        public const uint MF_STRING = 0x0000;
        public const uint MF_GRAYED = 0x0001;
        public const uint MF_CHECKED = 0x0008;
        public const uint MF_POPUP = 0x0010;
        public const uint MF_SEPARATOR = 0x0800;

        public const uint TPM_LEFTALIGN = 0x0000;
        public const uint TPM_TOPALIGN = 0x0000;
        public const uint TPM_RIGHTBUTTON = 0x0002;
        public const uint TPM_RETURNCMD = 0x0100;

        [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")]
        public static extern nint CreatePopupMenu();

        [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
        public static extern bool AppendMenu(nint menu, uint flags, nint id, string? text);

        [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
        public static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);

        [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
        public static extern bool DestroyMenu(nint menu);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(nint hwnd);

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        public static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

        [DllImport("uxtheme.dll", EntryPoint = "#135")]
        public static extern int SetPreferredAppMode(int mode);

        [DllImport("uxtheme.dll", EntryPoint = "#136")]
        public static extern void FlushMenuThemes();
    }
}
