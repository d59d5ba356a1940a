/*
 * Declares Win32 message numbers, flag values and platform-invoke entry points into the system
 * DLLs (user32, gdi32, kernel32, shell32, ole32, oleaut32, dwmapi, winmm, advapi32 and an shcore
 * API set), giving the platform layer direct access to windows, the message loop, GDI painting,
 * tray icons, the clipboard, hooks, monitors and DPI. Every import carries
 * DefaultDllImportSearchPaths(System32), so each DLL is resolved only from the system directory
 * and never from the application or current directory. Imports with SetLastError = true save the
 * thread's last Win32 error right after the call, so a caller must read it with
 * Marshal.GetLastPInvokeError before any other interop call overwrites it. The externs take raw
 * handle structs and pointers, so callers pin buffers, fill size fields and release whatever
 * handles come back.
 */
namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static partial class PInvoke
    {
        /// <summary>
        /// Application-private message range starts here (0x8000); ids from WM_APP up to 0xBFFF are
        /// never used by the system or by standard controls, so a window can define its own
        /// messages as WM_APP + n without clashing with anything. Example: WM_APP + 1 is 32769
        /// (0x8001). Such messages are usually sent with PostMessage or PostThreadMessage and
        /// recognised by comparing the uint message id with these sums inside the window procedure.
        /// </summary>
        public const uint WM_APP = (uint)32768;
        /// <summary>
        /// Start of the range reserved for messages private to a window class (0x0400 through
        /// 0x7FFF). Standard controls already define their own messages in this range, so a value
        /// built from WM_USER can mean something else to a control window; WM_APP is the range
        /// meant for application-wide messages. The same number, 1024, is also NIN_SELECT below, so
        /// one switch statement cannot hold both as separate case labels.
        /// </summary>
        public const uint WM_USER = (uint)1024;
        /// <summary>
        /// Posted (0x0312) when a key combination registered with RegisterHotKey is pressed
        /// anywhere in the session. wParam carries the id that was passed to RegisterHotKey; the
        /// low word of lParam holds the HOT_KEY_MODIFIERS bits and the high word holds the
        /// virtual-key code. If RegisterHotKey was given a null window, the message goes to the
        /// registering thread's queue with a null hwnd, so the message loop has to catch it before
        /// DispatchMessage, because no window procedure will ever see it.
        /// </summary>
        public const uint WM_HOTKEY = (uint)786;
        /// <summary>
        /// Sent (0x007B) when the user asks for a context menu; DefWindowProc raises it from
        /// WM_RBUTTONUP or from Shift+F10 and the menu key. wParam is the window that was clicked.
        /// lParam holds screen coordinates as two signed 16-bit halves, but when the request comes
        /// from the keyboard lParam is -1 (both halves 0xFFFF), and the handler must choose a
        /// position itself, for example near the focused item. With NOTIFYICON_VERSION_4, a tray
        /// icon's right-click also arrives as this value in the low word of the callback lParam.
        /// </summary>
        public const uint WM_CONTEXTMENU = (uint)123;
        /// <summary>
        /// Sent (0x0002) after the window has been taken off the screen but before its child
        /// windows are destroyed, so children can still be reached here. A top-level window that
        /// owns the message loop typically calls PostQuitMessage at this point; without that,
        /// GetMessage never returns zero and the loop keeps running with no window left. Handles
        /// tied to the window, such as timers, hot keys and tray icons, are commonly released here
        /// while the hwnd is still valid.
        /// </summary>
        public const uint WM_DESTROY = (uint)2;
        /// <summary>
        /// Sent (0x0010) when the user clicks the close button, picks Close from the system menu or
        /// presses Alt+F4. Passing it to DefWindowProc calls DestroyWindow, which then produces
        /// WM_DESTROY. A window procedure that handles it and returns zero without calling
        /// DefWindowProc leaves the window alive, which is how closing can be turned into hiding,
        /// for example to keep a tray application running.
        /// </summary>
        public const uint WM_CLOSE = (uint)16;
        /// <summary>
        /// Posted (0x0113) when a timer created by SetTimer expires. wParam is the timer id passed
        /// as nIDEvent and lParam is the TIMERPROC pointer, or zero if none was given. The system
        /// builds it only when the queue holds nothing more urgent, and several expirations that
        /// pile up are merged into one message, so elapsed time has to be measured rather than
        /// counted in ticks. It is delivered to the window given to SetTimer, or to the thread
        /// queue when that window was null.
        /// </summary>
        public const uint WM_TIMER = (uint)275;
        /// <summary>
        /// Sent or broadcast (0x001A) after a system-wide setting changes, for example through
        /// SystemParametersInfo, or when environment variables, policy or theme settings change.
        /// wParam holds the SPI_ action that changed, or zero, and lParam may point to a UTF-16
        /// string naming the changed area, or be zero. Handlers normally re-read only the settings
        /// they depend on; the string must be read during the call, since the pointer is valid only
        /// while the message is being handled.
        /// </summary>
        public const uint WM_SETTINGCHANGE = (uint)26;
        /// <summary>
        /// Sent (0x007E) to every top-level window after the display resolution or layout changes.
        /// wParam holds the bits per pixel of the display, and lParam holds the new horizontal
        /// resolution in its low word and the vertical resolution in its high word. Monitor
        /// rectangles and work areas queried earlier through EnumDisplayMonitors or GetMonitorInfo
        /// can be stale after this message and have to be fetched again.
        /// </summary>
        public const uint WM_DISPLAYCHANGE = (uint)126;
        /// <summary>
        /// Sent (0x02E0) to a per-monitor DPI-aware window when its monitor's DPI changes or when
        /// it is moved onto a monitor with a different DPI. The low and high words of wParam give
        /// the new X and Y DPI, which are equal. lParam points to a RECT in screen coordinates with
        /// the suggested new bounds, usually passed straight to SetWindowPos. Example: moving from
        /// 96 to 144 DPI gives wParam 0x00900090, a scale factor of 144 / 96 = 1.5.
        /// </summary>
        public const uint WM_DPICHANGED = (uint)736;
        /// <summary>
        /// Sent (0x0218) for power-management events; wParam carries one of the PBT_ codes declared
        /// further down and lParam is event-specific data. The window procedure returns TRUE. These
        /// notifications go only to top-level windows, so a message-only or child window does not
        /// receive them unless registered through other means.
        /// </summary>
        public const uint WM_POWERBROADCAST = (uint)536;
        /// <summary>
        /// Sent (0x0011) when the user logs off or the system shuts down. Returning TRUE lets the
        /// session end; returning FALSE asks to hold it, and the system then shows the text given
        /// to ShutdownBlockReasonCreate if one was set. lParam holds ENDSESSION_ flags that tell a
        /// logoff apart from a shutdown. Work done here should be brief, since the user is shown a
        /// list of applications that are holding things up.
        /// </summary>
        public const uint WM_QUERYENDSESSION = (uint)17;
        /// <summary>
        /// Sent (0x0016) after the results of WM_QUERYENDSESSION are known; wParam is TRUE when the
        /// session really is ending and FALSE when it was cancelled. When wParam is TRUE, the
        /// process may be terminated at any point after the window procedure returns, so any state
        /// to be saved must be written before returning rather than posted for later handling.
        /// </summary>
        public const uint WM_ENDSESSION = (uint)22;
        /// <summary>
        /// Sent (0x0084) whenever the mouse moves or a button changes state over the window, to ask
        /// which part of the window is under the cursor. lParam holds screen coordinates as two
        /// signed 16-bit halves, which have to be sign-extended because monitors left of or above
        /// the primary one give negative values. The returned LRESULT is a hit-test code such as
        /// HTCLIENT, HTCAPTION or HTTRANSPARENT, all declared below, and that code decides whether
        /// the following mouse messages arrive as client or non-client messages.
        /// </summary>
        public const uint WM_NCHITTEST = (uint)132;
        /// <summary>
        /// Posted (0x0200) when the cursor moves over the client area, or anywhere while the window
        /// holds mouse capture. lParam packs client coordinates as signed 16-bit halves; example:
        /// lParam 0xFFF60014 gives x = 20 and y = -10 once the high word is sign-extended. wParam
        /// holds MK_ flags for the buttons and modifier keys held down. A move over the window is
        /// also where TrackMouseEvent is called, so that WM_MOUSELEAVE is raised later.
        /// </summary>
        public const uint WM_MOUSEMOVE = (uint)512;
        /// <summary>
        /// Posted (0x0201) when the left button goes down in the client area, with the same lParam
        /// and wParam layout as WM_MOUSEMOVE. A drag usually begins here with SetCapture, so that
        /// the matching WM_LBUTTONUP still arrives when the button is released outside the window;
        /// without capture, that release goes to whatever window is under the cursor and the drag
        /// is never ended.
        /// </summary>
        public const uint WM_LBUTTONDOWN = (uint)513;
        /// <summary>
        /// Posted (0x0202) when the left button is released; it is the usual place to end a drag
        /// and call ReleaseCapture. Releasing capture in turn sends WM_CAPTURECHANGED to this same
        /// window, so code that resets drag state in both handlers has to cope with running twice
        /// for one release.
        /// </summary>
        public const uint WM_LBUTTONUP = (uint)514;
        /// <summary>
        /// Posted (0x0203) in place of the second WM_LBUTTONDOWN when two clicks fall within the
        /// time from GetDoubleClickTime and within the double-click rectangle. It is only generated
        /// for windows whose class was registered with the CS_DBLCLKS style; other windows get a
        /// plain second button-down instead. The full sequence is down, up, double-click, up, so a
        /// handler for single clicks also fires once before it.
        /// </summary>
        public const uint WM_LBUTTONDBLCLK = (uint)515;
        /// <summary>
        /// Posted (0x0204) when the right button goes down in the client area; lParam holds client
        /// coordinates as signed 16-bit halves, and wParam holds MK_ flags, just as with the left
        /// button.
        /// </summary>
        public const uint WM_RBUTTONDOWN = (uint)516;
        /// <summary>
        /// Posted (0x0205) when the right button is released. When this message is passed on to
        /// DefWindowProc, the system follows it with WM_CONTEXTMENU; a handler that returns without
        /// calling DefWindowProc will therefore never see that context-menu message for mouse
        /// clicks.
        /// </summary>
        public const uint WM_RBUTTONUP = (uint)517;
        /// <summary>
        /// Posted (0x0207) when the middle button goes down in the client area, with the same
        /// coordinate and modifier-flag layout as the other button messages.
        /// </summary>
        public const uint WM_MBUTTONDOWN = (uint)519;
        /// <summary>
        /// Posted (0x0208) when the middle button is released; like the other button-up messages,
        /// it is sent to the capturing window if one exists, and otherwise to the window under the
        /// cursor.
        /// </summary>
        public const uint WM_MBUTTONUP = (uint)520;
        /// <summary>
        /// Sent (0x020A) to the focus window, or to the window under the cursor when the system
        /// setting that enables it is on, when the vertical wheel turns. The high word of wParam is
        /// a signed delta in multiples of WHEEL_DELTA (120), positive for rotation away from the
        /// user; the low word holds MK_ flags. lParam is in screen coordinates, not client
        /// coordinates as for the button messages. Example: wParam 0xFF880000 gives a delta of
        /// -120, one notch toward the user. Fine-resolution wheels send smaller deltas, so deltas
        /// should be accumulated.
        /// </summary>
        public const uint WM_MOUSEWHEEL = (uint)522;
        /// <summary>
        /// Sent (0x020E) when a horizontal wheel or tilt wheel moves; the high word of wParam is a
        /// signed delta in multiples of 120, where positive means movement to the right. lParam
        /// again holds screen coordinates. Unlike the vertical wheel message, it is also sent by
        /// touchpads for sideways scrolling, so deltas smaller than 120 are common and have to be
        /// summed.
        /// </summary>
        public const uint WM_MOUSEHWHEEL = (uint)526;
        /// <summary>
        /// Posted (0x02A3) when the cursor leaves the client area, but only after TrackMouseEvent
        /// was called with TME_LEAVE. Tracking ends once the message is delivered, so the next
        /// WM_MOUSEMOVE has to call TrackMouseEvent again, or later exits are not reported. Hover
        /// effects that rely on it are left stuck on if that re-arming step is skipped.
        /// </summary>
        public const uint WM_MOUSELEAVE = (uint)675;
        /// <summary>
        /// Posted (0x0100) to the focus window for a key press without Alt. wParam is the
        /// virtual-key code. In lParam, bits 0 to 15 hold the repeat count, bits 16 to 23 hold the
        /// scan code, bit 24 is the extended-key flag, and bit 30 is set when the key was already
        /// down, which marks auto-repeat. F10 and keys pressed while Alt is held come as
        /// WM_SYSKEYDOWN instead, so shortcut handling has to look at both messages.
        /// </summary>
        public const uint WM_KEYDOWN = (uint)256;
        /// <summary>
        /// Posted (0x0101) when a non-system key is released; lParam uses the same bit layout as
        /// WM_KEYDOWN, with bits 30 and 31 always set because the key was down and is now going up.
        /// </summary>
        public const uint WM_KEYUP = (uint)257;
        /// <summary>
        /// Posted (0x0104) for F10 and for any key pressed while Alt is held. Passing it on to
        /// DefWindowProc keeps system behaviour such as Alt+F4 closing the window and Alt opening
        /// the system menu; a handler that returns without calling DefWindowProc switches those off
        /// for the window.
        /// </summary>
        public const uint WM_SYSKEYDOWN = (uint)260;
        /// <summary>
        /// Posted (0x0105) when a key pressed with Alt, or F10, is released; like WM_SYSKEYDOWN, it
        /// should reach DefWindowProc unless the key is fully handled, otherwise menu activation on
        /// a lone Alt release stops working.
        /// </summary>
        public const uint WM_SYSKEYUP = (uint)261;
        /// <summary>
        /// Posted (0x0102) when TranslateMessage turns a WM_KEYDOWN into text; wParam is one UTF-16
        /// code unit. Characters outside the Basic Multilingual Plane arrive as two WM_CHAR
        /// messages, a high surrogate (0xD800 to 0xDBFF) followed by a low surrogate, which must be
        /// joined before the character is used. If the message loop skips TranslateMessage, this
        /// message is never produced.
        /// </summary>
        public const uint WM_CHAR = (uint)258;
        /// <summary>
        /// Sent (0x0020) when the cursor moves over the window and mouse input is not captured. The
        /// low word of lParam is the hit-test code and the high word is the mouse message that
        /// triggered it. A handler that calls SetCursor must return TRUE; otherwise DefWindowProc
        /// resets the cursor to the class cursor and the shape flickers between the two on each
        /// move.
        /// </summary>
        public const uint WM_SETCURSOR = (uint)32;
        /// <summary>
        /// Sent (0x0006) to the window being activated and to the one being deactivated. The low
        /// word of wParam is WA_INACTIVE (0), WA_ACTIVE (1) or WA_CLICKACTIVE (2), and the high
        /// word is nonzero if the window is minimized. lParam is the other window in the switch,
        /// which may be null or belong to another process.
        /// </summary>
        public const uint WM_ACTIVATE = (uint)6;
        /// <summary>
        /// Sent (0x001C) when activation moves between applications; wParam is TRUE when a window
        /// of this application becomes active and FALSE when a window of another one does. lParam
        /// is the thread id of the other application, so this message tells a switch between
        /// programs apart from a switch between two windows of the same program, which WM_ACTIVATE
        /// cannot do.
        /// </summary>
        public const uint WM_ACTIVATEAPP = (uint)28;
        /// <summary>
        /// Sent (0x0021) when the user clicks an inactive window. The return value decides what
        /// happens: MA_NOACTIVATE, declared below, keeps the current foreground window active while
        /// still passing the click on; the other MA_ values either activate the window or discard
        /// the click. Tool windows and overlays return it so that clicking them does not take focus
        /// away.
        /// </summary>
        public const uint WM_MOUSEACTIVATE = (uint)33;
        /// <summary>
        /// Sent (0x0014) before painting when the update region's background needs erasing; wParam
        /// is the HDC to draw into. Returning nonzero tells the system the background has been
        /// erased. Returning 1 without drawing anything avoids the flash of the class brush when
        /// WM_PAINT covers the whole client area anyway.
        /// </summary>
        public const uint WM_ERASEBKGND = (uint)20;
        /// <summary>
        /// Generated (0x000F) when part of the window is invalid and the queue has nothing more
        /// urgent. The handler has to call BeginPaint and EndPaint, which validate the update
        /// region; if it skips them, the region stays invalid and a fresh WM_PAINT is produced at
        /// once, forever. InvalidateRect marks areas and UpdateWindow forces an immediate paint.
        /// </summary>
        public const uint WM_PAINT = (uint)15;
        /// <summary>
        /// Sent (0x0005) after the client size changes. wParam is SIZE_RESTORED (0), SIZE_MINIMIZED
        /// (1) or SIZE_MAXIMIZED (2); lParam holds the width in its low word and the height in its
        /// high word. Example: lParam 0x02580320 means 800 by 600. When minimized, the reported
        /// size is 0 by 0, so buffers sized from it must not be recreated at zero size.
        /// </summary>
        public const uint WM_SIZE = (uint)5;
        /// <summary>
        /// Sent (0x0003) after the window moves; lParam holds the screen position of the client
        /// area's upper-left corner as signed 16-bit halves, which have to be sign-extended for
        /// positions on monitors left of or above the primary one.
        /// </summary>
        public const uint WM_MOVE = (uint)3;
        /// <summary>
        /// Sent (0x0047) after the size, position or Z order changes, with lParam pointing to a
        /// WINDOWPOS holding the new values. WM_SIZE and WM_MOVE are produced by DefWindowProc from
        /// this message; a handler that does not call DefWindowProc stops those two messages from
        /// being sent.
        /// </summary>
        public const uint WM_WINDOWPOSCHANGED = (uint)71;
        /// <summary>
        /// Sent (0x0018) when the window is about to be shown or hidden; wParam is TRUE for
        /// showing. lParam is zero when ShowWindow was called directly, and nonzero when the change
        /// comes from the owner window being minimized or restored, which lets the handler tell
        /// those two causes apart.
        /// </summary>
        public const uint WM_SHOWWINDOW = (uint)24;
        /// <summary>
        /// Sent (0x003D) by accessibility clients to obtain an accessibility object; lParam holds
        /// the requested object id and wParam holds flags. Passing it to DefWindowProc returns
        /// zero, meaning the default provider is used; only windows that supply their own
        /// accessibility objects need to answer it.
        /// </summary>
        public const uint WM_GETOBJECT = (uint)61;
        /// <summary>
        /// Sent (0x004A) to hand a block of data from one window to another, possibly in another
        /// process. wParam is the sending window and lParam points to a COPYDATASTRUCT with a
        /// caller-defined dwData tag, a byte count cbData and a pointer lpData. The data is valid
        /// only during the call, so it has to be copied before returning, and no more than cbData
        /// bytes should be read. It must be sent with SendMessage; return TRUE if handled.
        /// </summary>
        public const uint WM_COPYDATA = (uint)74;
        /// <summary>
        /// Posted (0x0233) when files are dropped on a window that called DragAcceptFiles with
        /// TRUE. wParam is the HDROP. DragQueryFile with an index of 0xFFFFFFFF returns the file
        /// count; with a null buffer it returns a name length that excludes the terminator, so the
        /// buffer needs length + 1 characters. The HDROP is released with DragFinish once the names
        /// have been read.
        /// </summary>
        public const uint WM_DROPFILES = (uint)563;
        /// <summary>
        /// Sent (0x0215) to the window that loses mouse capture, with lParam set to the window
        /// gaining it, which may be null. Capture can be taken away by the system, for example on
        /// Alt+Tab or when a message box appears, so drag and press state should be reset here and
        /// not only on button-up.
        /// </summary>
        public const uint WM_CAPTURECHANGED = (uint)533;
        /// <summary>
        /// Sent (0x001F) to cancel internal modes, for example when a message box appears.
        /// DefWindowProc ends scrolling or menu modes and releases capture, which in turn sends
        /// WM_CAPTURECHANGED; a window with its own modal state should also leave that state when
        /// this message arrives.
        /// </summary>
        public const uint WM_CANCELMODE = (uint)31;
        /// <summary>
        /// Sent (0x0008) just before the window loses keyboard focus; wParam is the window
        /// receiving focus, which may be null. The handler should not change activation or focus
        /// itself, because the focus change is still in progress when this message arrives.
        /// </summary>
        public const uint WM_KILLFOCUS = (uint)8;
        /// <summary>
        /// Sent (0x0007) after the window gains keyboard focus; wParam is the window that lost it,
        /// or null. Caret creation and focus-dependent drawing usually start here, paired with
        /// teardown in WM_KILLFOCUS.
        /// </summary>
        public const uint WM_SETFOCUS = (uint)7;
        /// <summary>
        /// Sent (0x00FF) to a window registered for raw input. The low byte of wParam is RIM_INPUT
        /// (0) when the application was in the foreground and RIM_INPUTSINK (1) when input was
        /// received in the background; lParam is an HRAWINPUT read through GetRawInputData. The
        /// message must still be passed to DefWindowProc, which lets the system free the input
        /// data.
        /// </summary>
        public const uint WM_INPUT = (uint)255;
        /// <summary>
        /// Event code for a tray icon using NOTIFYICON_VERSION_4, placed in the low word of the
        /// callback message's lParam when the user selects the icon with the mouse. It equals
        /// WM_USER numerically but is compared against the event field, not the message id.
        /// Selection from the keyboard arrives as NIN_SELECT | NINF_KEY, which is 1025, so a test
        /// for 1024 alone misses keyboard use.
        /// </summary>
        public const uint NIN_SELECT = (uint)1024;
        /// <summary>
        /// Value set in NOTIFYICONDATAW.uVersion before calling Shell_NotifyIcon with
        /// NIM_SETVERSION. With version 4, the tray callback message carries the event code (such
        /// as WM_CONTEXTMENU, NIN_SELECT or WM_MOUSEMOVE) in the low word of lParam and the icon id
        /// in the high word, while wParam holds the anchor point's x and y as signed 16-bit halves.
        /// The version is set per icon, so it has to be set again after every NIM_ADD, including
        /// re-adding after the shell restarts.
        /// </summary>
        public const uint NOTIFYICON_VERSION_4 = (uint)4;
        /// <summary>
        /// Bit in MONITORINFO.dwFlags that marks the primary monitor, filled in by GetMonitorInfo;
        /// it is tested with a bitwise AND rather than equality. The primary monitor's rcMonitor
        /// rectangle starts at (0, 0), and every other monitor is placed relative to it, which is
        /// why screen coordinates on other monitors can be negative.
        /// </summary>
        public const uint MONITORINFOF_PRIMARY = (uint)1;
        /// <summary>
        /// Hit-test result for WM_NCHITTEST, declared as int because it is negative. Returned as an
        /// LRESULT, it has to be widened as a signed value to pointer size, giving -1 on 64-bit;
        /// widening through uint would yield 4294967295 instead. With it, mouse input passes to the
        /// window underneath, but only when that window belongs to the same thread; for input to
        /// fall through to other applications, the window needs the WS_EX_TRANSPARENT and
        /// WS_EX_LAYERED extended styles instead.
        /// </summary>
        public const int HTTRANSPARENT = -1;
        /// <summary>
        /// Hit-test result meaning the point is in the client area, which makes the system deliver
        /// client mouse messages such as WM_LBUTTONDOWN. A custom WM_NCHITTEST handler returns it
        /// for points that should behave like ordinary content.
        /// </summary>
        public const uint HTCLIENT = (uint)1;
        /// <summary>
        /// Hit-test result meaning the point is on the title bar. Returning it for client points
        /// lets the user drag a borderless window by that area and double-click it to maximize, if
        /// the window's style allows that. Mouse input over that area then arrives as non-client
        /// messages such as WM_NCLBUTTONDOWN, so client click handlers no longer see it.
        /// </summary>
        public const uint HTCAPTION = (uint)2;
        /// <summary>
        /// Return value for WM_MOUSEACTIVATE that leaves the window inactive but still delivers the
        /// click. Example: a floating toolbar returns 3 here, so clicking one of its buttons acts
        /// on the window that currently has focus without stealing it.
        /// </summary>
        public const uint MA_NOACTIVATE = (uint)3;
        /// <summary>
        /// WM_POWERBROADCAST event code sent on every resume from sleep, whatever woke the system.
        /// PBT_APMRESUMESUSPEND follows only when the resume was caused by user input, so code that
        /// must run on every wake should key on this value. It shares the number 18 with WM_QUIT,
        /// but it is compared against wParam, never against the message id.
        /// </summary>
        public const uint PBT_APMRESUMEAUTOMATIC = (uint)18;
        /// <summary>
        /// WM_POWERBROADCAST event code for a resume that the user triggered; it comes after
        /// PBT_APMRESUMEAUTOMATIC, and only when user input woke the machine, so it is the right
        /// moment to re-show interface that was hidden for the suspend.
        /// </summary>
        public const uint PBT_APMRESUMESUSPEND = (uint)7;
        /// <summary>
        /// WM_POWERBROADCAST event code sent just before the system suspends. The application gets
        /// only a short time to finish, and the suspend cannot be refused by returning a value, so
        /// only quick work such as stopping timers or flushing state belongs here.
        /// </summary>
        public const uint PBT_APMSUSPEND = (uint)4;
        /// <summary>
        /// Flag OR-ed into a tray-icon event code to mark keyboard input. NIN_SELECT | NINF_KEY
        /// gives 1025, the keyboard-selection event, so an event test that masks out this bit
        /// treats mouse and keyboard selection the same way.
        /// </summary>
        public const uint NINF_KEY = (uint)1;
        /// <summary>
        /// Posted (0x020B) when the first or second extra mouse button goes down. The high word of
        /// wParam is XBUTTON1 (1) or XBUTTON2 (2) and the low word holds MK_ flags; lParam holds
        /// client coordinates as signed 16-bit halves. Unlike the other button messages, the window
        /// procedure returns TRUE after handling it.
        /// </summary>
        public const uint WM_XBUTTONDOWN = (uint)523;
        /// <summary>
        /// Posted (0x020C) when an extra mouse button is released, with the same wParam and lParam
        /// layout as WM_XBUTTONDOWN, and likewise answered with TRUE when handled.
        /// </summary>
        public const uint WM_XBUTTONUP = (uint)524;
        /// <summary>
        /// Posted by PostQuitMessage and never dispatched to a window procedure. When GetMessage
        /// retrieves it, it returns zero and the message's wParam holds the exit code; PeekMessage
        /// returns it like any other message, so a PeekMessage loop has to test msg.message against
        /// this value itself. GetMessage returns -1 on error, so a loop that only tests for nonzero
        /// keeps spinning on a failure.
        /// </summary>
        public const uint WM_QUIT = (uint)18;

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.RegCloseKey(global::Windows.Win32.System.Registry.HKEY)" />
        [global::System.Runtime.InteropServices.DllImport("ADVAPI32.dll", ExactSpelling = true, EntryPoint = "RegCloseKey")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.WIN32_ERROR RegCloseKey(global::Windows.Win32.System.Registry.HKEY hKey);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetDpiForMonitor(global::Windows.Win32.Graphics.Gdi.HMONITOR,global::Windows.Win32.UI.HiDpi.MONITOR_DPI_TYPE,uint*,uint*)" />
        [global::System.Runtime.InteropServices.DllImport("api-ms-win-shcore-scaling-l1-1-1.dll", ExactSpelling = true, EntryPoint = "GetDpiForMonitor")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows8.1")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT GetDpiForMonitor(global::Windows.Win32.Graphics.Gdi.HMONITOR hmonitor, global::Windows.Win32.UI.HiDpi.MONITOR_DPI_TYPE dpiType, uint* dpiX, uint* dpiY);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DwmExtendFrameIntoClientArea(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.Controls.MARGINS*)" />
        [global::System.Runtime.InteropServices.DllImport("dwmapi.dll", ExactSpelling = true, EntryPoint = "DwmExtendFrameIntoClientArea")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT DwmExtendFrameIntoClientArea(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.UI.Controls.MARGINS* pMarInset);
        /// <summary>
        /// Blocks the calling thread until the desktop compositor finishes its next composition
        /// pass, which normally follows the display refresh. Calling it once per frame paces
        /// animation to the monitor rate, but on a UI thread it stalls message handling for up to
        /// one frame, about 16.7 ms at 60 Hz. The outcome is reported only through the HRESULT,
        /// because no last-error value is saved for this import.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("dwmapi.dll", ExactSpelling = true, EntryPoint = "DwmFlush")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern global::Windows.Win32.Foundation.HRESULT DwmFlush();
        /// <summary>
        /// Fills a DWM_TIMING_INFO with the compositor's timing data. The caller must set the
        /// structure's cbSize to sizeof(DWM_TIMING_INFO) before the call, and on current Windows
        /// versions hwnd must be null, since a real window handle makes the call fail with
        /// E_INVALIDARG. The refresh rate comes back as a fraction; example: numerator 60000 over
        /// denominator 1001 is about 59.94 Hz. Period fields are in QueryPerformanceCounter units,
        /// not milliseconds.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("dwmapi.dll", ExactSpelling = true, EntryPoint = "DwmGetCompositionTimingInfo")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT DwmGetCompositionTimingInfo(global::Windows.Win32.Foundation.HWND hwnd, global::Windows.Win32.Graphics.Dwm.DWM_TIMING_INFO* pTimingInfo);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DeleteObject(global::Windows.Win32.Graphics.Gdi.HGDIOBJ)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "DeleteObject")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL DeleteObject(global::Windows.Win32.Graphics.Gdi.HGDIOBJ ho);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CreateRectRgn(int,int,int,int)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "CreateRectRgn")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Graphics.Gdi.HRGN CreateRectRgn(int x1, int y1, int x2, int y2);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CreateRoundRectRgn(int,int,int,int,int,int)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "CreateRoundRectRgn")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Graphics.Gdi.HRGN CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DeleteEnhMetaFile(global::Windows.Win32.Graphics.Gdi.HENHMETAFILE)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "DeleteEnhMetaFile")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL DeleteEnhMetaFile([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Gdi.HENHMETAFILE hmf);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CreateSolidBrush(global::Windows.Win32.Foundation.COLORREF)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "CreateSolidBrush")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Graphics.Gdi.HBRUSH CreateSolidBrush(global::Windows.Win32.Foundation.COLORREF color);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetStockObject(global::Windows.Win32.Graphics.Gdi.GET_STOCK_OBJECT_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "GetStockObject")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Graphics.Gdi.HGDIOBJ GetStockObject(global::Windows.Win32.Graphics.Gdi.GET_STOCK_OBJECT_FLAGS i);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CreateCompatibleDC(global::Windows.Win32.Graphics.Gdi.HDC)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "CreateCompatibleDC")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Graphics.Gdi.HDC CreateCompatibleDC([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Gdi.HDC hdc);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CreateDIBSection(global::Windows.Win32.Graphics.Gdi.HDC,global::Windows.Win32.Graphics.Gdi.BITMAPINFO*,global::Windows.Win32.Graphics.Gdi.DIB_USAGE,void**,global::Windows.Win32.Foundation.HANDLE,uint)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "CreateDIBSection", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Graphics.Gdi.HBITMAP CreateDIBSection([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Gdi.HDC hdc, global::Windows.Win32.Graphics.Gdi.BITMAPINFO* pbmi, global::Windows.Win32.Graphics.Gdi.DIB_USAGE usage, void** ppvBits, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HANDLE hSection, uint offset);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SelectObject(global::Windows.Win32.Graphics.Gdi.HDC,global::Windows.Win32.Graphics.Gdi.HGDIOBJ)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "SelectObject")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Graphics.Gdi.HGDIOBJ SelectObject(global::Windows.Win32.Graphics.Gdi.HDC hdc, global::Windows.Win32.Graphics.Gdi.HGDIOBJ h);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DeleteDC(global::Windows.Win32.Graphics.Gdi.HDC)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "DeleteDC")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL DeleteDC(global::Windows.Win32.Graphics.Gdi.HDC hdc);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetDIBits(global::Windows.Win32.Graphics.Gdi.HDC,global::Windows.Win32.Graphics.Gdi.HBITMAP,uint,uint,void*,global::Windows.Win32.Graphics.Gdi.BITMAPINFO*,global::Windows.Win32.Graphics.Gdi.DIB_USAGE)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "GetDIBits")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe int GetDIBits(global::Windows.Win32.Graphics.Gdi.HDC hdc, global::Windows.Win32.Graphics.Gdi.HBITMAP hbm, uint start, uint cLines, [global::System.Runtime.InteropServices.Optional] void* lpvBits, global::Windows.Win32.Graphics.Gdi.BITMAPINFO* lpbmi, global::Windows.Win32.Graphics.Gdi.DIB_USAGE usage);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetObject(global::Windows.Win32.Graphics.Gdi.HGDIOBJ,int,void*)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "GetObjectW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe int GetObject(global::Windows.Win32.Graphics.Gdi.HGDIOBJ h, int c, [global::System.Runtime.InteropServices.Optional] void* pv);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.TextOut(global::Windows.Win32.Graphics.Gdi.HDC,int,int,global::Windows.Win32.Foundation.PCWSTR,int)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "TextOutW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL TextOut(global::Windows.Win32.Graphics.Gdi.HDC hdc, int x, int y, global::Windows.Win32.Foundation.PCWSTR lpString, int c);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetTextColor(global::Windows.Win32.Graphics.Gdi.HDC,global::Windows.Win32.Foundation.COLORREF)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "SetTextColor")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.COLORREF SetTextColor(global::Windows.Win32.Graphics.Gdi.HDC hdc, global::Windows.Win32.Foundation.COLORREF color);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetPixel(global::Windows.Win32.Graphics.Gdi.HDC,int,int)" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "GetPixel")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.COLORREF GetPixel(global::Windows.Win32.Graphics.Gdi.HDC hdc, int x, int y);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GdiFlush" />
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", ExactSpelling = true, EntryPoint = "GdiFlush")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL GdiFlush();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CloseHandle(global::Windows.Win32.Foundation.HANDLE)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "CloseHandle", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL CloseHandle(global::Windows.Win32.Foundation.HANDLE hObject);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.FreeLibrary(global::Windows.Win32.Foundation.HMODULE)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "FreeLibrary", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.BOOL FreeLibrary(global::Windows.Win32.Foundation.HMODULE hLibModule);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetModuleHandle(global::Windows.Win32.Foundation.PCWSTR)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GetModuleHandleW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.HMODULE GetModuleHandle([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpModuleName);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GlobalFree(global::Windows.Win32.Foundation.HGLOBAL)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GlobalFree", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.HGLOBAL GlobalFree([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HGLOBAL hMem);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GlobalAlloc(global::Windows.Win32.System.Memory.GLOBAL_ALLOC_FLAGS,nuint)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GlobalAlloc", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.HGLOBAL GlobalAlloc(global::Windows.Win32.System.Memory.GLOBAL_ALLOC_FLAGS uFlags, nuint dwBytes);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GlobalLock(global::Windows.Win32.Foundation.HGLOBAL)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GlobalLock", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe void* GlobalLock(global::Windows.Win32.Foundation.HGLOBAL hMem);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GlobalUnlock(global::Windows.Win32.Foundation.HGLOBAL)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GlobalUnlock", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.BOOL GlobalUnlock(global::Windows.Win32.Foundation.HGLOBAL hMem);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GlobalSize(global::Windows.Win32.Foundation.HGLOBAL)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GlobalSize", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern nuint GlobalSize(global::Windows.Win32.Foundation.HGLOBAL hMem);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetNamedPipeClientProcessId(global::Windows.Win32.Foundation.HANDLE,uint*)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GetNamedPipeClientProcessId", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetNamedPipeClientProcessId(global::Windows.Win32.Foundation.HANDLE Pipe, uint* ClientProcessId);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.QueryFullProcessImageName(global::Windows.Win32.Foundation.HANDLE,global::Windows.Win32.System.Threading.PROCESS_NAME_FORMAT,global::Windows.Win32.Foundation.PWSTR,uint*)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL QueryFullProcessImageName(global::Windows.Win32.Foundation.HANDLE hProcess, global::Windows.Win32.System.Threading.PROCESS_NAME_FORMAT dwFlags, global::Windows.Win32.Foundation.PWSTR lpExeName, uint* lpdwSize);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.OpenProcess(global::Windows.Win32.System.Threading.PROCESS_ACCESS_RIGHTS,global::Windows.Win32.Foundation.BOOL,uint)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "OpenProcess", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.HANDLE OpenProcess(global::Windows.Win32.System.Threading.PROCESS_ACCESS_RIGHTS dwDesiredAccess, global::Windows.Win32.Foundation.BOOL bInheritHandle, uint dwProcessId);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.WaitForSingleObject(global::Windows.Win32.Foundation.HANDLE,uint)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "WaitForSingleObject", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.WAIT_EVENT WaitForSingleObject(global::Windows.Win32.Foundation.HANDLE hHandle, uint dwMilliseconds);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CreateMutex(global::Windows.Win32.Security.SECURITY_ATTRIBUTES*,global::Windows.Win32.Foundation.BOOL,global::Windows.Win32.Foundation.PCWSTR)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "CreateMutexW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe global::Windows.Win32.Foundation.HANDLE CreateMutex([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Security.SECURITY_ATTRIBUTES* lpMutexAttributes, global::Windows.Win32.Foundation.BOOL bInitialOwner, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpName);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ReleaseMutex(global::Windows.Win32.Foundation.HANDLE)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "ReleaseMutex", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.BOOL ReleaseMutex(global::Windows.Win32.Foundation.HANDLE hMutex);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetComputerNameEx(global::Windows.Win32.System.SystemInformation.COMPUTER_NAME_FORMAT,global::Windows.Win32.Foundation.PWSTR,uint*)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GetComputerNameExW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetComputerNameEx(global::Windows.Win32.System.SystemInformation.COMPUTER_NAME_FORMAT NameType, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PWSTR lpBuffer, uint* nSize);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetDiskFreeSpaceEx(global::Windows.Win32.Foundation.PCWSTR,ulong*,ulong*,ulong*)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GetDiskFreeSpaceExW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetDiskFreeSpaceEx([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpDirectoryName, [global::System.Runtime.InteropServices.Optional] ulong* lpFreeBytesAvailableToCaller, [global::System.Runtime.InteropServices.Optional] ulong* lpTotalNumberOfBytes, [global::System.Runtime.InteropServices.Optional] ulong* lpTotalNumberOfFreeBytes);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.MoveFileEx(global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.Storage.FileSystem.MOVE_FILE_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "MoveFileExW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.BOOL MoveFileEx(global::Windows.Win32.Foundation.PCWSTR lpExistingFileName, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpNewFileName, global::Windows.Win32.Storage.FileSystem.MOVE_FILE_FLAGS dwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetFileAttributes(global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.Storage.FileSystem.FILE_FLAGS_AND_ATTRIBUTES)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "SetFileAttributesW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.BOOL SetFileAttributes(global::Windows.Win32.Foundation.PCWSTR lpFileName, global::Windows.Win32.Storage.FileSystem.FILE_FLAGS_AND_ATTRIBUTES dwFileAttributes);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetThreadExecutionState(global::Windows.Win32.System.Power.EXECUTION_STATE)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "SetThreadExecutionState")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.System.Power.EXECUTION_STATE SetThreadExecutionState(global::Windows.Win32.System.Power.EXECUTION_STATE esFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.AttachConsole(uint)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "AttachConsole", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        public static extern global::Windows.Win32.Foundation.BOOL AttachConsole(uint dwProcessId);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.FreeConsole" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "FreeConsole", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        public static extern global::Windows.Win32.Foundation.BOOL FreeConsole();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetConsoleWindow" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GetConsoleWindow")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        public static extern global::Windows.Win32.Foundation.HWND GetConsoleWindow();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetStdHandle(global::Windows.Win32.System.Console.STD_HANDLE)" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GetStdHandle", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        public static extern global::Windows.Win32.Foundation.HANDLE GetStdHandle(global::Windows.Win32.System.Console.STD_HANDLE nStdHandle);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetCurrentThreadId" />
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GetCurrentThreadId")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern uint GetCurrentThreadId();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DoDragDrop(global::System.Runtime.InteropServices.ComTypes.IDataObject,global::Windows.Win32.System.Ole.IDropSource,global::Windows.Win32.System.Ole.DROPEFFECT,global::Windows.Win32.System.Ole.DROPEFFECT*)" />
        [global::System.Runtime.InteropServices.DllImport("OLE32.dll", ExactSpelling = true, EntryPoint = "DoDragDrop")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT DoDragDrop(global::System.Runtime.InteropServices.ComTypes.IDataObject pDataObj, global::Windows.Win32.System.Ole.IDropSource pDropSource, global::Windows.Win32.System.Ole.DROPEFFECT dwOKEffects, global::Windows.Win32.System.Ole.DROPEFFECT* pdwEffect);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.OleInitialize(void*)" />
        [global::System.Runtime.InteropServices.DllImport("OLE32.dll", ExactSpelling = true, EntryPoint = "OleInitialize")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT OleInitialize(void* pvReserved);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.OleUninitialize" />
        [global::System.Runtime.InteropServices.DllImport("OLE32.dll", ExactSpelling = true, EntryPoint = "OleUninitialize")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern void OleUninitialize();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.RegisterDragDrop(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.System.Ole.IDropTarget)" />
        [global::System.Runtime.InteropServices.DllImport("OLE32.dll", ExactSpelling = true, EntryPoint = "RegisterDragDrop")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HRESULT RegisterDragDrop(global::Windows.Win32.Foundation.HWND hwnd, global::Windows.Win32.System.Ole.IDropTarget pDropTarget);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.RevokeDragDrop(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("OLE32.dll", ExactSpelling = true, EntryPoint = "RevokeDragDrop")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HRESULT RevokeDragDrop(global::Windows.Win32.Foundation.HWND hwnd);

        /// <summary>
        /// Creates a COM object of the class pointed to by rclsid and returns, in ppv, the
        /// interface named by riid, wrapped by the runtime as an object that is then cast to the
        /// managed interface type. COM must already be initialised on the calling thread, for
        /// example through OleInitialize, or the call fails with CO_E_NOTINITIALIZED. Passing null
        /// for pUnkOuter means no aggregation. The HRESULT must be checked first, because ppv is
        /// null on failure; both Guid pointers must point to memory that stays fixed for the
        /// duration of the call.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("OLE32.dll", ExactSpelling = true, EntryPoint = "CoCreateInstance")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT CoCreateInstance(global::System.Guid* rclsid, [global::System.Runtime.InteropServices.Optional, global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IUnknown)] object pUnkOuter, global::Windows.Win32.System.Com.CLSCTX dwClsContext, global::System.Guid* riid, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object ppv);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SysFreeString(global::Windows.Win32.Foundation.BSTR)" />
        [global::System.Runtime.InteropServices.DllImport("OLEAUT32.dll", ExactSpelling = true, EntryPoint = "SysFreeString")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        public static extern void SysFreeString([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.BSTR bstrString);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.Shell_NotifyIcon(global::Windows.Win32.UI.Shell.NOTIFY_ICON_MESSAGE,global::Windows.Win32.UI.Shell.NOTIFYICONDATAW*)" />
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "Shell_NotifyIconW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL Shell_NotifyIcon(global::Windows.Win32.UI.Shell.NOTIFY_ICON_MESSAGE dwMessage, global::Windows.Win32.UI.Shell.NOTIFYICONDATAW* lpData);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.Shell_NotifyIconGetRect(global::Windows.Win32.UI.Shell.NOTIFYICONIDENTIFIER*,global::Windows.Win32.Foundation.RECT*)" />
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "Shell_NotifyIconGetRect")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT Shell_NotifyIconGetRect(global::Windows.Win32.UI.Shell.NOTIFYICONIDENTIFIER* identifier, global::Windows.Win32.Foundation.RECT* iconLocation);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SHOpenFolderAndSelectItems(global::Windows.Win32.UI.Shell.Common.ITEMIDLIST*,uint,global::Windows.Win32.UI.Shell.Common.ITEMIDLIST**,uint)" />
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "SHOpenFolderAndSelectItems")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT SHOpenFolderAndSelectItems(global::Windows.Win32.UI.Shell.Common.ITEMIDLIST* pidlFolder, uint cidl, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.UI.Shell.Common.ITEMIDLIST** apidl, uint dwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SHParseDisplayName(global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.System.Com.IBindCtx,global::Windows.Win32.UI.Shell.Common.ITEMIDLIST**,uint,uint*)" />
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "SHParseDisplayName")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT SHParseDisplayName(global::Windows.Win32.Foundation.PCWSTR pszName, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IBindCtx pbc, global::Windows.Win32.UI.Shell.Common.ITEMIDLIST** ppidl, uint sfgaoIn, [global::System.Runtime.InteropServices.Optional] uint* psfgaoOut);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ILFree(global::Windows.Win32.UI.Shell.Common.ITEMIDLIST*)" />
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "ILFree")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe void ILFree([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.UI.Shell.Common.ITEMIDLIST* pidl);

        /// <summary>
        /// Turns a file system path or other parsing name into a shell item and returns the
        /// interface named by riid, typically IShellItem, in ppv as a runtime-wrapped object. A
        /// null pbc uses default binding. A path that does not exist makes the call fail, for
        /// example with 0x80070002 (file not found), leaving ppv null. Like CoCreateInstance, it
        /// needs COM initialised on the calling thread, and riid must point to a fixed Guid.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "SHCreateItemFromParsingName")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern unsafe global::Windows.Win32.Foundation.HRESULT SHCreateItemFromParsingName(global::Windows.Win32.Foundation.PCWSTR pszPath, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IBindCtx pbc, global::System.Guid* riid, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object ppv);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ShellExecuteEx(global::Windows.Win32.UI.Shell.SHELLEXECUTEINFOW*)" />
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "ShellExecuteExW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL ShellExecuteEx(global::Windows.Win32.UI.Shell.SHELLEXECUTEINFOW* pExecInfo);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SHAddToRecentDocs(uint,void*)" />
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "SHAddToRecentDocs")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe void SHAddToRecentDocs(uint uFlags, [global::System.Runtime.InteropServices.Optional] void* pv);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DragQueryFile(global::Windows.Win32.UI.Shell.HDROP,uint,global::Windows.Win32.Foundation.PWSTR,uint)" />
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "DragQueryFileW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern uint DragQueryFile(global::Windows.Win32.UI.Shell.HDROP hDrop, uint iFile, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PWSTR lpszFile, uint cch);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DragAcceptFiles(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.BOOL)" />
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", ExactSpelling = true, EntryPoint = "DragAcceptFiles")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern void DragAcceptFiles(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Foundation.BOOL fAccept);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DestroyIcon(global::Windows.Win32.UI.WindowsAndMessaging.HICON)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "DestroyIcon", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL DestroyIcon(global::Windows.Win32.UI.WindowsAndMessaging.HICON hIcon);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DestroyCursor(global::Windows.Win32.UI.WindowsAndMessaging.HCURSOR)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "DestroyCursor", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL DestroyCursor(global::Windows.Win32.UI.WindowsAndMessaging.HCURSOR hCursor);

        /// <summary>
        /// Registers a window class described by WNDCLASSEXW; the in modifier passes the structure
        /// by read-only reference, so no copy is made for the call. cbSize must hold the
        /// structure's size (80 bytes in a 64-bit process, 48 in a 32-bit one). The result is the
        /// class atom, or 0 on failure, with the reason in the saved last error; registering the
        /// same class name twice for one module fails with ERROR_CLASS_ALREADY_EXISTS. The window
        /// procedure the class points to must stay callable until UnregisterClass is called with
        /// the same hInstance.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "RegisterClassExW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern ushort RegisterClassEx(in global::Windows.Win32.UI.WindowsAndMessaging.WNDCLASSEXW param0);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.UnregisterClass(global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.Foundation.HINSTANCE)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "UnregisterClassW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL UnregisterClass(global::Windows.Win32.Foundation.PCWSTR lpClassName, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HINSTANCE hInstance);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DestroyMenu(global::Windows.Win32.UI.WindowsAndMessaging.HMENU)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "DestroyMenu", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL DestroyMenu(global::Windows.Win32.UI.WindowsAndMessaging.HMENU hMenu);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CreateWindowEx(global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_EX_STYLE,global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_STYLE,int,int,int,int,global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.HMENU,global::Windows.Win32.Foundation.HINSTANCE,void*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "CreateWindowExW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.HWND CreateWindowEx(global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_EX_STYLE dwExStyle, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpClassName, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpWindowName, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_STYLE dwStyle, int X, int Y, int nWidth, int nHeight, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWndParent, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.UI.WindowsAndMessaging.HMENU hMenu, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HINSTANCE hInstance, [global::System.Runtime.InteropServices.Optional] void* lpParam);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DestroyWindow(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "DestroyWindow", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL DestroyWindow(global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DefWindowProc(global::Windows.Win32.Foundation.HWND,uint,global::Windows.Win32.Foundation.WPARAM,global::Windows.Win32.Foundation.LPARAM)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "DefWindowProcW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.LRESULT DefWindowProc(global::Windows.Win32.Foundation.HWND hWnd, uint Msg, global::Windows.Win32.Foundation.WPARAM wParam, global::Windows.Win32.Foundation.LPARAM lParam);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ShowWindow(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.SHOW_WINDOW_CMD)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ShowWindow")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL ShowWindow(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.UI.WindowsAndMessaging.SHOW_WINDOW_CMD nCmdShow);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetWindowPos(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.HWND,int,int,int,int,global::Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetWindowPos", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL SetWindowPos(global::Windows.Win32.Foundation.HWND hWnd, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWndInsertAfter, int X, int Y, int cx, int cy, global::Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS uFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetWindowRect(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.RECT*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetWindowRect", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetWindowRect(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Foundation.RECT* lpRect);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetClientRect(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.RECT*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetClientRect", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetClientRect(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Foundation.RECT* lpRect);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetWindowLongPtr(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX,nint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern nint SetWindowLongPtr(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX nIndex, nint dwNewLong);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetWindowLongPtr(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern nint GetWindowLongPtr(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX nIndex);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetWindowLong(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetWindowLongW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int GetWindowLong(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX nIndex);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetWindowLong(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX,int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetWindowLongW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int SetWindowLong(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX nIndex, int dwNewLong);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.PostMessage(global::Windows.Win32.Foundation.HWND,uint,global::Windows.Win32.Foundation.WPARAM,global::Windows.Win32.Foundation.LPARAM)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "PostMessageW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL PostMessage([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, uint Msg, global::Windows.Win32.Foundation.WPARAM wParam, global::Windows.Win32.Foundation.LPARAM lParam);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SendMessage(global::Windows.Win32.Foundation.HWND,uint,global::Windows.Win32.Foundation.WPARAM,global::Windows.Win32.Foundation.LPARAM)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SendMessageW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.LRESULT SendMessage(global::Windows.Win32.Foundation.HWND hWnd, uint Msg, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.WPARAM wParam, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.LPARAM lParam);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.PostQuitMessage(int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "PostQuitMessage")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern void PostQuitMessage(int nExitCode);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.RegisterWindowMessage(global::Windows.Win32.Foundation.PCWSTR)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "RegisterWindowMessageW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern uint RegisterWindowMessage(global::Windows.Win32.Foundation.PCWSTR lpString);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetForegroundWindow(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetForegroundWindow")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL SetForegroundWindow(global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetForegroundWindow" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetForegroundWindow")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HWND GetForegroundWindow();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.WindowFromPoint(System.Drawing.Point)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "WindowFromPoint")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HWND WindowFromPoint(global::System.Drawing.Point Point);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetAncestor(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.GET_ANCESTOR_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetAncestor")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HWND GetAncestor(global::Windows.Win32.Foundation.HWND hwnd, global::Windows.Win32.UI.WindowsAndMessaging.GET_ANCESTOR_FLAGS gaFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.IsWindow(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "IsWindow")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL IsWindow([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.IsWindowVisible(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "IsWindowVisible")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL IsWindowVisible(global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.IsIconic(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "IsIconic")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL IsIconic(global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.EnumWindows(global::Windows.Win32.UI.WindowsAndMessaging.WNDENUMPROC,global::Windows.Win32.Foundation.LPARAM)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EnumWindows", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL EnumWindows([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.FunctionPtr)] global::Windows.Win32.UI.WindowsAndMessaging.WNDENUMPROC lpEnumFunc, global::Windows.Win32.Foundation.LPARAM lParam);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetWindowText(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.PWSTR,int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetWindowTextW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int GetWindowText(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Foundation.PWSTR lpString, int nMaxCount);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetWindowTextLength(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetWindowTextLengthW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int GetWindowTextLength(global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetClassName(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.PWSTR,int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetClassNameW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int GetClassName(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Foundation.PWSTR lpClassName, int nMaxCount);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetWindowThreadProcessId(global::Windows.Win32.Foundation.HWND,uint*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetWindowThreadProcessId")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe uint GetWindowThreadProcessId(global::Windows.Win32.Foundation.HWND hWnd, [global::System.Runtime.InteropServices.Optional] uint* lpdwProcessId);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetCursorPos(System.Drawing.Point*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetCursorPos", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetCursorPos(global::System.Drawing.Point* lpPoint);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetCursorPos(int,int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetCursorPos", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL SetCursorPos(int X, int Y);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetCursorInfo(global::Windows.Win32.UI.WindowsAndMessaging.CURSORINFO*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetCursorInfo", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetCursorInfo(global::Windows.Win32.UI.WindowsAndMessaging.CURSORINFO* pci);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetIconInfoEx(global::Windows.Win32.UI.WindowsAndMessaging.HICON,global::Windows.Win32.UI.WindowsAndMessaging.ICONINFOEXW*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetIconInfoExW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetIconInfoEx(global::Windows.Win32.UI.WindowsAndMessaging.HICON hicon, global::Windows.Win32.UI.WindowsAndMessaging.ICONINFOEXW* piconinfo);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetIconInfo(global::Windows.Win32.UI.WindowsAndMessaging.HICON,global::Windows.Win32.UI.WindowsAndMessaging.ICONINFO*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetIconInfo", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetIconInfo(global::Windows.Win32.UI.WindowsAndMessaging.HICON hIcon, global::Windows.Win32.UI.WindowsAndMessaging.ICONINFO* piconinfo);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CopyIcon(global::Windows.Win32.UI.WindowsAndMessaging.HICON)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "CopyIcon", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.UI.WindowsAndMessaging.HICON CopyIcon(global::Windows.Win32.UI.WindowsAndMessaging.HICON hIcon);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.LoadCursor(global::Windows.Win32.Foundation.HINSTANCE,global::Windows.Win32.Foundation.PCWSTR)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "LoadCursorW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.UI.WindowsAndMessaging.HCURSOR LoadCursor([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HINSTANCE hInstance, global::Windows.Win32.Foundation.PCWSTR lpCursorName);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetCursor(global::Windows.Win32.UI.WindowsAndMessaging.HCURSOR)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetCursor")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.UI.WindowsAndMessaging.HCURSOR SetCursor([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.UI.WindowsAndMessaging.HCURSOR hCursor);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ClipCursor(global::Windows.Win32.Foundation.RECT*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ClipCursor", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL ClipCursor([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.RECT* lpRect);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetSystemCursor(global::Windows.Win32.UI.WindowsAndMessaging.HCURSOR,global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_CURSOR_ID)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetSystemCursor", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL SetSystemCursor(global::Windows.Win32.UI.WindowsAndMessaging.HCURSOR hcur, global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_CURSOR_ID id);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SystemParametersInfo(global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_PARAMETERS_INFO_ACTION,uint,void*,global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL SystemParametersInfo(global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_PARAMETERS_INFO_ACTION uiAction, uint uiParam, [global::System.Runtime.InteropServices.Optional] void* pvParam, global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS fWinIni);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetSystemMetrics(global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_METRICS_INDEX)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetSystemMetrics")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int GetSystemMetrics(global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_METRICS_INDEX nIndex);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetSystemMetricsForDpi(global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_METRICS_INDEX,uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetSystemMetricsForDpi", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.14393")]
        public static extern int GetSystemMetricsForDpi(global::Windows.Win32.UI.WindowsAndMessaging.SYSTEM_METRICS_INDEX nIndex, uint dpi);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetTimer(global::Windows.Win32.Foundation.HWND,nuint,uint,global::Windows.Win32.UI.WindowsAndMessaging.TIMERPROC)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetTimer", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern nuint SetTimer([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, nuint nIDEvent, uint uElapse, [global::System.Runtime.InteropServices.Optional, global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.FunctionPtr)] global::Windows.Win32.UI.WindowsAndMessaging.TIMERPROC lpTimerFunc);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.KillTimer(global::Windows.Win32.Foundation.HWND,nuint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "KillTimer", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL KillTimer([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, nuint uIDEvent);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetMessage(global::Windows.Win32.UI.WindowsAndMessaging.MSG*,global::Windows.Win32.Foundation.HWND,uint,uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetMessageW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetMessage(global::Windows.Win32.UI.WindowsAndMessaging.MSG* lpMsg, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.PeekMessage(global::Windows.Win32.UI.WindowsAndMessaging.MSG*,global::Windows.Win32.Foundation.HWND,uint,uint,global::Windows.Win32.UI.WindowsAndMessaging.PEEK_MESSAGE_REMOVE_TYPE)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "PeekMessageW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL PeekMessage(global::Windows.Win32.UI.WindowsAndMessaging.MSG* lpMsg, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax, global::Windows.Win32.UI.WindowsAndMessaging.PEEK_MESSAGE_REMOVE_TYPE wRemoveMsg);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.TranslateMessage(global::Windows.Win32.UI.WindowsAndMessaging.MSG*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "TranslateMessage")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL TranslateMessage(global::Windows.Win32.UI.WindowsAndMessaging.MSG* lpMsg);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DispatchMessage(global::Windows.Win32.UI.WindowsAndMessaging.MSG*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "DispatchMessageW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.LRESULT DispatchMessage(global::Windows.Win32.UI.WindowsAndMessaging.MSG* lpMsg);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.MsgWaitForMultipleObjectsEx(uint,global::Windows.Win32.Foundation.HANDLE*,uint,global::Windows.Win32.UI.WindowsAndMessaging.QUEUE_STATUS_FLAGS,global::Windows.Win32.UI.WindowsAndMessaging.MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "MsgWaitForMultipleObjectsEx", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe global::Windows.Win32.Foundation.WAIT_EVENT MsgWaitForMultipleObjectsEx(uint nCount, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HANDLE* pHandles, uint dwMilliseconds, global::Windows.Win32.UI.WindowsAndMessaging.QUEUE_STATUS_FLAGS dwWakeMask, global::Windows.Win32.UI.WindowsAndMessaging.MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS dwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CreateIconIndirect(global::Windows.Win32.UI.WindowsAndMessaging.ICONINFO*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "CreateIconIndirect", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.UI.WindowsAndMessaging.HICON CreateIconIndirect(global::Windows.Win32.UI.WindowsAndMessaging.ICONINFO* piconinfo);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CreateIconFromResourceEx(byte*,uint,global::Windows.Win32.Foundation.BOOL,uint,int,int,global::Windows.Win32.UI.WindowsAndMessaging.IMAGE_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "CreateIconFromResourceEx", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.UI.WindowsAndMessaging.HICON CreateIconFromResourceEx(byte* presbits, uint dwResSize, global::Windows.Win32.Foundation.BOOL fIcon, uint dwVer, int cxDesired, int cyDesired, global::Windows.Win32.UI.WindowsAndMessaging.IMAGE_FLAGS Flags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.LoadImage(global::Windows.Win32.Foundation.HINSTANCE,global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.UI.WindowsAndMessaging.GDI_IMAGE_TYPE,int,int,global::Windows.Win32.UI.WindowsAndMessaging.IMAGE_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "LoadImageW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HANDLE LoadImage([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HINSTANCE hInst, global::Windows.Win32.Foundation.PCWSTR name, global::Windows.Win32.UI.WindowsAndMessaging.GDI_IMAGE_TYPE type, int cx, int cy, global::Windows.Win32.UI.WindowsAndMessaging.IMAGE_FLAGS fuLoad);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetLayeredWindowAttributes(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.COLORREF,byte,global::Windows.Win32.UI.WindowsAndMessaging.LAYERED_WINDOW_ATTRIBUTES_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetLayeredWindowAttributes", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL SetLayeredWindowAttributes(global::Windows.Win32.Foundation.HWND hwnd, global::Windows.Win32.Foundation.COLORREF crKey, byte bAlpha, global::Windows.Win32.UI.WindowsAndMessaging.LAYERED_WINDOW_ATTRIBUTES_FLAGS dwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.UpdateLayeredWindow(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Graphics.Gdi.HDC,System.Drawing.Point*,global::Windows.Win32.Foundation.SIZE*,global::Windows.Win32.Graphics.Gdi.HDC,System.Drawing.Point*,global::Windows.Win32.Foundation.COLORREF,global::Windows.Win32.Graphics.Gdi.BLENDFUNCTION*,global::Windows.Win32.UI.WindowsAndMessaging.UPDATE_LAYERED_WINDOW_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL UpdateLayeredWindow(global::Windows.Win32.Foundation.HWND hWnd, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Gdi.HDC hdcDst, [global::System.Runtime.InteropServices.Optional] global::System.Drawing.Point* pptDst, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.SIZE* psize, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Gdi.HDC hdcSrc, [global::System.Runtime.InteropServices.Optional] global::System.Drawing.Point* pptSrc, global::Windows.Win32.Foundation.COLORREF crKey, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Gdi.BLENDFUNCTION* pblend, global::Windows.Win32.UI.WindowsAndMessaging.UPDATE_LAYERED_WINDOW_FLAGS dwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetWindowDisplayAffinity(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_DISPLAY_AFFINITY)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetWindowDisplayAffinity", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
        public static extern global::Windows.Win32.Foundation.BOOL SetWindowDisplayAffinity(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_DISPLAY_AFFINITY dwAffinity);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetWindowDisplayAffinity(global::Windows.Win32.Foundation.HWND,uint*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetWindowDisplayAffinity", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetWindowDisplayAffinity(global::Windows.Win32.Foundation.HWND hWnd, uint* pdwAffinity);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetWindowRgn(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Graphics.Gdi.HRGN,global::Windows.Win32.Foundation.BOOL)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetWindowRgn")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int SetWindowRgn(global::Windows.Win32.Foundation.HWND hWnd, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Gdi.HRGN hRgn, global::Windows.Win32.Foundation.BOOL bRedraw);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ReleaseCapture" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ReleaseCapture", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL ReleaseCapture();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetCapture(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetCapture")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HWND SetCapture(global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.TrackMouseEvent(global::Windows.Win32.UI.Input.KeyboardAndMouse.TRACKMOUSEEVENT*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "TrackMouseEvent", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL TrackMouseEvent(global::Windows.Win32.UI.Input.KeyboardAndMouse.TRACKMOUSEEVENT* lpEventTrack);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetDoubleClickTime" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetDoubleClickTime")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern uint GetDoubleClickTime();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetKeyState(int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetKeyState")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern short GetKeyState(int nVirtKey);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetAsyncKeyState(int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetAsyncKeyState")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern short GetAsyncKeyState(int vKey);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.MapVirtualKey(uint,global::Windows.Win32.UI.Input.KeyboardAndMouse.MAP_VIRTUAL_KEY_TYPE)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "MapVirtualKeyW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern uint MapVirtualKey(uint uCode, global::Windows.Win32.UI.Input.KeyboardAndMouse.MAP_VIRTUAL_KEY_TYPE uMapType);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetKeyNameText(int,global::Windows.Win32.Foundation.PWSTR,int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetKeyNameTextW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int GetKeyNameText(int lParam, global::Windows.Win32.Foundation.PWSTR lpString, int cchSize);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.UnloadKeyboardLayout(global::Windows.Win32.UI.Input.KeyboardAndMouse.HKL)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "UnloadKeyboardLayout", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL UnloadKeyboardLayout(global::Windows.Win32.UI.Input.KeyboardAndMouse.HKL hkl);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ToUnicodeEx(uint,uint,byte*,global::Windows.Win32.Foundation.PWSTR,int,uint,global::Windows.Win32.UI.Input.KeyboardAndMouse.HKL)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ToUnicodeEx")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte* lpKeyState, global::Windows.Win32.Foundation.PWSTR pwszBuff, int cchBuff, uint wFlags, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.UI.Input.KeyboardAndMouse.HKL dwhkl);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetKeyboardLayout(uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetKeyboardLayout")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.UI.Input.KeyboardAndMouse.HKL GetKeyboardLayout(uint idThread);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.FlashWindowEx(global::Windows.Win32.UI.WindowsAndMessaging.FLASHWINFO*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "FlashWindowEx")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL FlashWindowEx(global::Windows.Win32.UI.WindowsAndMessaging.FLASHWINFO* pfwi);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ShutdownBlockReasonCreate(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.PCWSTR)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ShutdownBlockReasonCreate", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern global::Windows.Win32.Foundation.BOOL ShutdownBlockReasonCreate(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Foundation.PCWSTR pwszReason);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ShutdownBlockReasonDestroy(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ShutdownBlockReasonDestroy", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern global::Windows.Win32.Foundation.BOOL ShutdownBlockReasonDestroy(global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.EnumDisplayMonitors(global::Windows.Win32.Graphics.Gdi.HDC,global::Windows.Win32.Foundation.RECT*,global::Windows.Win32.Graphics.Gdi.MONITORENUMPROC,global::Windows.Win32.Foundation.LPARAM)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EnumDisplayMonitors")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL EnumDisplayMonitors([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Gdi.HDC hdc, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.RECT* lprcClip, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.FunctionPtr)] global::Windows.Win32.Graphics.Gdi.MONITORENUMPROC lpfnEnum, global::Windows.Win32.Foundation.LPARAM dwData);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetMonitorInfo(global::Windows.Win32.Graphics.Gdi.HMONITOR,global::Windows.Win32.Graphics.Gdi.MONITORINFO*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetMonitorInfoW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetMonitorInfo(global::Windows.Win32.Graphics.Gdi.HMONITOR hMonitor, global::Windows.Win32.Graphics.Gdi.MONITORINFO* lpmi);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.MonitorFromPoint(System.Drawing.Point,global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "MonitorFromPoint")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Graphics.Gdi.HMONITOR MonitorFromPoint(global::System.Drawing.Point pt, global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS dwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.MonitorFromWindow(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "MonitorFromWindow")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Graphics.Gdi.HMONITOR MonitorFromWindow(global::Windows.Win32.Foundation.HWND hwnd, global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS dwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.MonitorFromRect(global::Windows.Win32.Foundation.RECT*,global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "MonitorFromRect")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Graphics.Gdi.HMONITOR MonitorFromRect(global::Windows.Win32.Foundation.RECT* lprc, global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS dwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetDpiForWindow(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetDpiForWindow")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.14393")]
        public static extern uint GetDpiForWindow(global::Windows.Win32.Foundation.HWND hwnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetDpiForSystem" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetDpiForSystem")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.14393")]
        public static extern uint GetDpiForSystem();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetThreadDpiAwarenessContext(global::Windows.Win32.UI.HiDpi.DPI_AWARENESS_CONTEXT)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetThreadDpiAwarenessContext")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.14393")]
        public static extern global::Windows.Win32.UI.HiDpi.DPI_AWARENESS_CONTEXT SetThreadDpiAwarenessContext(global::Windows.Win32.UI.HiDpi.DPI_AWARENESS_CONTEXT dpiContext);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.AdjustWindowRectExForDpi(global::Windows.Win32.Foundation.RECT*,global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_STYLE,global::Windows.Win32.Foundation.BOOL,global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_EX_STYLE,uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "AdjustWindowRectExForDpi", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.14393")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL AdjustWindowRectExForDpi(global::Windows.Win32.Foundation.RECT* lpRect, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_STYLE dwStyle, global::Windows.Win32.Foundation.BOOL bMenu, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_EX_STYLE dwExStyle, uint dpi);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.EnumDisplaySettings(global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.Graphics.Gdi.ENUM_DISPLAY_SETTINGS_MODE,global::Windows.Win32.Graphics.Gdi.DEVMODEW*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EnumDisplaySettingsW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL EnumDisplaySettings([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpszDeviceName, global::Windows.Win32.Graphics.Gdi.ENUM_DISPLAY_SETTINGS_MODE iModeNum, global::Windows.Win32.Graphics.Gdi.DEVMODEW* lpDevMode);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.EnumDisplayDevices(global::Windows.Win32.Foundation.PCWSTR,uint,global::Windows.Win32.Graphics.Gdi.DISPLAY_DEVICEW*,uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EnumDisplayDevicesW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL EnumDisplayDevices([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpDevice, uint iDevNum, global::Windows.Win32.Graphics.Gdi.DISPLAY_DEVICEW* lpDisplayDevice, uint dwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.LogicalToPhysicalPointForPerMonitorDPI(global::Windows.Win32.Foundation.HWND,System.Drawing.Point*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "LogicalToPhysicalPointForPerMonitorDPI")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows8.1")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL LogicalToPhysicalPointForPerMonitorDPI([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, global::System.Drawing.Point* lpPoint);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.PhysicalToLogicalPointForPerMonitorDPI(global::Windows.Win32.Foundation.HWND,System.Drawing.Point*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "PhysicalToLogicalPointForPerMonitorDPI")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows8.1")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL PhysicalToLogicalPointForPerMonitorDPI([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, global::System.Drawing.Point* lpPoint);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.RegisterHotKey(global::Windows.Win32.Foundation.HWND,int,global::Windows.Win32.UI.Input.KeyboardAndMouse.HOT_KEY_MODIFIERS,uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "RegisterHotKey", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        public static extern global::Windows.Win32.Foundation.BOOL RegisterHotKey([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, int id, global::Windows.Win32.UI.Input.KeyboardAndMouse.HOT_KEY_MODIFIERS fsModifiers, uint vk);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.UnregisterHotKey(global::Windows.Win32.Foundation.HWND,int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "UnregisterHotKey", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL UnregisterHotKey([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, int id);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.UnhookWindowsHookEx(global::Windows.Win32.UI.WindowsAndMessaging.HHOOK)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "UnhookWindowsHookEx", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL UnhookWindowsHookEx(global::Windows.Win32.UI.WindowsAndMessaging.HHOOK hhk);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetWindowsHookEx(global::Windows.Win32.UI.WindowsAndMessaging.WINDOWS_HOOK_ID,global::Windows.Win32.UI.WindowsAndMessaging.HOOKPROC,global::Windows.Win32.Foundation.HINSTANCE,uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.UI.WindowsAndMessaging.HHOOK SetWindowsHookEx(global::Windows.Win32.UI.WindowsAndMessaging.WINDOWS_HOOK_ID idHook, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.FunctionPtr)] global::Windows.Win32.UI.WindowsAndMessaging.HOOKPROC lpfn, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HINSTANCE hmod, uint dwThreadId);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CallNextHookEx(global::Windows.Win32.UI.WindowsAndMessaging.HHOOK,int,global::Windows.Win32.Foundation.WPARAM,global::Windows.Win32.Foundation.LPARAM)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "CallNextHookEx")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.LRESULT CallNextHookEx([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.UI.WindowsAndMessaging.HHOOK hhk, int nCode, global::Windows.Win32.Foundation.WPARAM wParam, global::Windows.Win32.Foundation.LPARAM lParam);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SendInput(uint,global::Windows.Win32.UI.Input.KeyboardAndMouse.INPUT*,int)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SendInput", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe uint SendInput(uint cInputs, global::Windows.Win32.UI.Input.KeyboardAndMouse.INPUT* pInputs, int cbSize);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetLastInputInfo(global::Windows.Win32.UI.Input.KeyboardAndMouse.LASTINPUTINFO*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetLastInputInfo")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetLastInputInfo(global::Windows.Win32.UI.Input.KeyboardAndMouse.LASTINPUTINFO* plii);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CloseDesktop(global::Windows.Win32.System.StationsAndDesktops.HDESK)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "CloseDesktop", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL CloseDesktop(global::Windows.Win32.System.StationsAndDesktops.HDESK hDesktop);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.OpenInputDesktop(global::Windows.Win32.System.StationsAndDesktops.DESKTOP_CONTROL_FLAGS,global::Windows.Win32.Foundation.BOOL,global::Windows.Win32.System.StationsAndDesktops.DESKTOP_ACCESS_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "OpenInputDesktop", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.System.StationsAndDesktops.HDESK OpenInputDesktop(global::Windows.Win32.System.StationsAndDesktops.DESKTOP_CONTROL_FLAGS dwFlags, global::Windows.Win32.Foundation.BOOL fInherit, global::Windows.Win32.System.StationsAndDesktops.DESKTOP_ACCESS_FLAGS dwDesiredAccess);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetUserObjectInformation(global::Windows.Win32.Foundation.HANDLE,global::Windows.Win32.System.StationsAndDesktops.USER_OBJECT_INFORMATION_INDEX,void*,uint,uint*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetUserObjectInformationW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetUserObjectInformation(global::Windows.Win32.Foundation.HANDLE hObj, global::Windows.Win32.System.StationsAndDesktops.USER_OBJECT_INFORMATION_INDEX nIndex, [global::System.Runtime.InteropServices.Optional] void* pvInfo, uint nLength, [global::System.Runtime.InteropServices.Optional] uint* lpnLengthNeeded);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.OpenClipboard(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "OpenClipboard", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL OpenClipboard([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWndNewOwner);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CloseClipboard" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "CloseClipboard", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL CloseClipboard();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.EmptyClipboard" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EmptyClipboard", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL EmptyClipboard();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.SetClipboardData(uint,global::Windows.Win32.Foundation.HANDLE)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SetClipboardData", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HANDLE SetClipboardData(uint uFormat, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HANDLE hMem);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetClipboardData(uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetClipboardData", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HANDLE GetClipboardData(uint uFormat);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.IsClipboardFormatAvailable(uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "IsClipboardFormatAvailable", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL IsClipboardFormatAvailable(uint format);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.RegisterClipboardFormat(global::Windows.Win32.Foundation.PCWSTR)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "RegisterClipboardFormatW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern uint RegisterClipboardFormat(global::Windows.Win32.Foundation.PCWSTR lpszFormat);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.EnumClipboardFormats(uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EnumClipboardFormats", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern uint EnumClipboardFormats(uint format);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetClipboardSequenceNumber" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetClipboardSequenceNumber")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern uint GetClipboardSequenceNumber();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.AllowSetForegroundWindow(uint)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "AllowSetForegroundWindow", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL AllowSetForegroundWindow(uint dwProcessId);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.BeginPaint(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Graphics.Gdi.PAINTSTRUCT*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "BeginPaint")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Graphics.Gdi.HDC BeginPaint(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Graphics.Gdi.PAINTSTRUCT* lpPaint);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.EndPaint(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Graphics.Gdi.PAINTSTRUCT*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EndPaint")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL EndPaint(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Graphics.Gdi.PAINTSTRUCT* lpPaint);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.FillRect(global::Windows.Win32.Graphics.Gdi.HDC,global::Windows.Win32.Foundation.RECT*,global::Windows.Win32.Graphics.Gdi.HBRUSH)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "FillRect")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe int FillRect(global::Windows.Win32.Graphics.Gdi.HDC hDC, global::Windows.Win32.Foundation.RECT* lprc, global::Windows.Win32.Graphics.Gdi.HBRUSH hbr);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.InvalidateRect(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.RECT*,global::Windows.Win32.Foundation.BOOL)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "InvalidateRect")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL InvalidateRect([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.RECT* lpRect, global::Windows.Win32.Foundation.BOOL bErase);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.UpdateWindow(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "UpdateWindow")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL UpdateWindow(global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetDC(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetDC")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Graphics.Gdi.HDC GetDC([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ReleaseDC(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Graphics.Gdi.HDC)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ReleaseDC")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int ReleaseDC([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Graphics.Gdi.HDC hDC);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.DrawIconEx(global::Windows.Win32.Graphics.Gdi.HDC,int,int,global::Windows.Win32.UI.WindowsAndMessaging.HICON,int,int,uint,global::Windows.Win32.Graphics.Gdi.HBRUSH,global::Windows.Win32.UI.WindowsAndMessaging.DI_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "DrawIconEx", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL DrawIconEx(global::Windows.Win32.Graphics.Gdi.HDC hdc, int xLeft, int yTop, global::Windows.Win32.UI.WindowsAndMessaging.HICON hIcon, int cxWidth, int cyWidth, uint istepIfAniCur, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Gdi.HBRUSH hbrFlickerFreeDraw, global::Windows.Win32.UI.WindowsAndMessaging.DI_FLAGS diFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.PostThreadMessage(uint,uint,global::Windows.Win32.Foundation.WPARAM,global::Windows.Win32.Foundation.LPARAM)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "PostThreadMessageW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL PostThreadMessage(uint idThread, uint Msg, global::Windows.Win32.Foundation.WPARAM wParam, global::Windows.Win32.Foundation.LPARAM lParam);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.CopyImage(global::Windows.Win32.Foundation.HANDLE,global::Windows.Win32.UI.WindowsAndMessaging.GDI_IMAGE_TYPE,int,int,global::Windows.Win32.UI.WindowsAndMessaging.IMAGE_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "CopyImage", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HANDLE CopyImage(global::Windows.Win32.Foundation.HANDLE h, global::Windows.Win32.UI.WindowsAndMessaging.GDI_IMAGE_TYPE type, int cx, int cy, global::Windows.Win32.UI.WindowsAndMessaging.IMAGE_FLAGS flags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetWindow(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.GET_WINDOW_CMD)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetWindow", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HWND GetWindow(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.UI.WindowsAndMessaging.GET_WINDOW_CMD uCmd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetTopWindow(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetTopWindow", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HWND GetTopWindow([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.IsZoomed(global::Windows.Win32.Foundation.HWND)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "IsZoomed")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL IsZoomed(global::Windows.Win32.Foundation.HWND hWnd);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetLayeredWindowAttributes(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.COLORREF*,byte*,global::Windows.Win32.UI.WindowsAndMessaging.LAYERED_WINDOW_ATTRIBUTES_FLAGS*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetLayeredWindowAttributes", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL GetLayeredWindowAttributes(global::Windows.Win32.Foundation.HWND hwnd, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.COLORREF* pcrKey, [global::System.Runtime.InteropServices.Optional] byte* pbAlpha, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.UI.WindowsAndMessaging.LAYERED_WINDOW_ATTRIBUTES_FLAGS* pdwFlags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.EnumChildWindows(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.UI.WindowsAndMessaging.WNDENUMPROC,global::Windows.Win32.Foundation.LPARAM)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EnumChildWindows")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.BOOL EnumChildWindows([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWndParent, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.FunctionPtr)] global::Windows.Win32.UI.WindowsAndMessaging.WNDENUMPROC lpEnumFunc, global::Windows.Win32.Foundation.LPARAM lParam);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.GetShellWindow" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetShellWindow")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HWND GetShellWindow();

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.FindWindowEx(global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.HWND,global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.Foundation.PCWSTR)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "FindWindowExW", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HWND FindWindowEx([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWndParent, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HWND hWndChildAfter, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpszClass, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpszWindow);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.MessageBeep(global::Windows.Win32.UI.WindowsAndMessaging.MESSAGEBOX_STYLE)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "MessageBeep", SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        public static extern global::Windows.Win32.Foundation.BOOL MessageBeep(global::Windows.Win32.UI.WindowsAndMessaging.MESSAGEBOX_STYLE uType);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ClientToScreen(global::Windows.Win32.Foundation.HWND,System.Drawing.Point*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ClientToScreen")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL ClientToScreen(global::Windows.Win32.Foundation.HWND hWnd, global::System.Drawing.Point* lpPoint);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ChildWindowFromPointEx(global::Windows.Win32.Foundation.HWND,System.Drawing.Point,global::Windows.Win32.UI.WindowsAndMessaging.CWP_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ChildWindowFromPointEx")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern global::Windows.Win32.Foundation.HWND ChildWindowFromPointEx(global::Windows.Win32.Foundation.HWND hwnd, global::System.Drawing.Point pt, global::Windows.Win32.UI.WindowsAndMessaging.CWP_FLAGS flags);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ScreenToClient(global::Windows.Win32.Foundation.HWND,System.Drawing.Point*)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ScreenToClient")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern unsafe global::Windows.Win32.Foundation.BOOL ScreenToClient(global::Windows.Win32.Foundation.HWND hWnd, global::System.Drawing.Point* lpPoint);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.ShowCursor(global::Windows.Win32.Foundation.BOOL)" />
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "ShowCursor")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        public static extern int ShowCursor(global::Windows.Win32.Foundation.BOOL bShow);

        /// <inheritdoc cref="global::Windows.Win32.PInvoke.PlaySound(global::Windows.Win32.Foundation.PCWSTR,global::Windows.Win32.Foundation.HMODULE,global::Windows.Win32.Media.Audio.SND_FLAGS)" />
        [global::System.Runtime.InteropServices.DllImport("WINMM.dll", ExactSpelling = true, EntryPoint = "PlaySoundW")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        public static extern global::Windows.Win32.Foundation.BOOL PlaySound([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR pszSound, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HMODULE hmod, global::Windows.Win32.Media.Audio.SND_FLAGS fdwSound);

        /// <summary>
        /// Reads a compositor attribute of a window into the caller's buffer. pvAttribute and
        /// cbAttribute must match the attribute's own type: DWMWA_EXTENDED_FRAME_BOUNDS expects a
        /// 16-byte RECT and DWMWA_CLOAKED a 4-byte integer, and a size mismatch returns
        /// E_INVALIDARG rather than a partial result. The enum is marshalled as U4 to match the
        /// native DWORD. Only the HRESULT reports failure; attributes unknown to the running
        /// Windows build also give an error HRESULT.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe global::Windows.Win32.Foundation.HRESULT DwmGetWindowAttributeNative(global::Windows.Win32.Foundation.HWND hwnd, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U4)] global::Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE dwAttribute, void* pvAttribute, uint cbAttribute);
        /// <summary>
        /// Writes a compositor attribute for a window from the value pvAttribute points to, reading
        /// exactly cbAttribute bytes. Boolean attributes such as DWMWA_USE_IMMERSIVE_DARK_MODE
        /// expect a 4-byte BOOL, so the caller passes the address of an int holding 0 or 1 together
        /// with a size of 4; a one-byte C# bool with a size of 1 fails. Success and failure are
        /// reported only through the HRESULT, so callers check it rather than the last error.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe global::Windows.Win32.Foundation.HRESULT DwmSetWindowAttributeNative(global::Windows.Win32.Foundation.HWND hwnd, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U4)] global::Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE dwAttribute, void* pvAttribute, uint cbAttribute);
        /// <summary>
        /// Sets whether text and hatched brushes drawn on the DC fill their background. TRANSPARENT
        /// (1) leaves pixels behind TextOut glyphs untouched, while OPAQUE (2) fills each glyph
        /// cell with the DC's background colour. The return value is the previous mode, or 0 on
        /// failure, and no last error is saved. The mode is stored in the DC, so it applies to
        /// every later text call on that DC until it is changed again.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", EntryPoint = "SetBkMode", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern int SetBkModeNative(global::Windows.Win32.Graphics.Gdi.HDC hdc, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.I4)] global::Windows.Win32.Graphics.Gdi.BACKGROUND_MODE mode);
        /// <summary>
        /// Creates a logical font and returns its HFONT, or null on failure. A negative cHeight
        /// requests a character height, a positive one a cell height, and 0 the default; example: a
        /// 9-point font at 96 DPI uses -(9 × 96 / 72) = -12. cWeight 400 is normal and 700 bold,
        /// and any nonzero bItalic, bUnderline or bStrikeOut turns that style on. The face name may
        /// hold at most 31 characters plus the terminator. The HFONT is freed with DeleteObject,
        /// after the font previously selected into any DC holding it has been selected back.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("GDI32.dll", EntryPoint = "CreateFontW", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern global::Windows.Win32.Graphics.Gdi.HFONT CreateFontNative(int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight, uint bItalic, uint bUnderline, uint bStrikeOut, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U4)] global::Windows.Win32.Graphics.Gdi.FONT_CHARSET iCharSet, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U4)] global::Windows.Win32.Graphics.Gdi.FONT_OUTPUT_PRECISION iOutPrecision, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U4)] global::Windows.Win32.Graphics.Gdi.FONT_CLIP_PRECISION iClipPrecision, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U4)] global::Windows.Win32.Graphics.Gdi.FONT_QUALITY iQuality, uint iPitchAndFamily, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR pszFaceName);
        /// <summary>
        /// Looks up the path of the known folder whose id rfid points to and returns it through
        /// ppszPath as a UTF-16 string allocated by the shell with the COM task allocator. The
        /// caller frees that string with Marshal.FreeCoTaskMem whether or not the call succeeds; on
        /// failure the pointer is null, which is harmless to free. A null hToken means the current
        /// user. Flags such as KF_FLAG_CREATE make the folder get created when it does not yet
        /// exist.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", EntryPoint = "SHGetKnownFolderPath", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe global::Windows.Win32.Foundation.HRESULT SHGetKnownFolderPathNative(global::System.Guid* rfid, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U4)] global::Windows.Win32.UI.Shell.KNOWN_FOLDER_FLAG dwFlags, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.HANDLE hToken, global::Windows.Win32.Foundation.PWSTR* ppszPath);
        /// <summary>
        /// Tells the shell that something changed, so Explorer windows and views refresh. uFlags
        /// decides how dwItem1 and dwItem2 are read: with SHCNF_PATHW they are null-terminated
        /// UTF-16 paths, and with SHCNF_IDLIST they are item id lists; items the event does not use
        /// are passed as null. For example, SHCNE_ASSOCCHANGED is sent with both items null and
        /// SHCNF_IDLIST. Adding SHCNF_FLUSH makes the call wait until the notification has been
        /// handled, so the item pointers only need to stay valid for the call.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("SHELL32.dll", EntryPoint = "SHChangeNotify", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe void SHChangeNotifyNative([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.I4)] global::Windows.Win32.UI.Shell.SHCNE_ID wEventId, global::Windows.Win32.UI.Shell.SHCNF_FLAGS uFlags, [global::System.Runtime.InteropServices.Optional] void* dwItem1, [global::System.Runtime.InteropServices.Optional] void* dwItem2);
    }
}
