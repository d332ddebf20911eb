/*
 * Puts the application's icon in the taskbar notification area through Shell_NotifyIcon, using a
 * zero-size HwndSource as the window that receives the icon's mouse callbacks. The constructor
 * creates that window, hooks WndProc and loads the small icon, and Show and Hide add or delete the
 * icon with _visible guarding against repeat calls. WndProc turns left clicks into Open and right
 * clicks into a menu raising Open or Exit, and adds the icon again when Explorer announces a new
 * taskbar. Dispose removes the icon before tearing down the window and freeing the icon handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace CalviVik.Manager;

/// <summary>A Shell_NotifyIcon tray entry hosted on a hidden window.</summary>
internal sealed class TrayIcon : IDisposable
{
    private const int WM_APP = 0x8000;
    /// <summary>
    /// Private message id the shell sends to _window for mouse activity on the icon.
    /// </summary>
    private const int CallbackMessage = WM_APP + 1;
    private const int WM_LBUTTONUP = 0x202;
    private const int WM_LBUTTONDBLCLK = 0x203;
    private const int WM_RBUTTONUP = 0x205;

    private const int NIM_ADD = 0;
    private const int NIM_DELETE = 2;
    private const int NIF_MESSAGE = 0x1;
    private const int NIF_ICON = 0x2;
    private const int NIF_TIP = 0x4;

    // The exe's own icon resource.
    private const int AppIconResource = 32512;
    private const int IMAGE_ICON = 1;
    private const int LR_DEFAULTCOLOR = 0;

    /// <summary>
    /// The sequential Unicode layout lines the marshalled bytes up with the native structure up to
    /// the 128-character tip, and cbSize tells the shell how much of it is present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hInst, nint name, int type, int cx, int cy, int fuLoad);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    private readonly HwndSource _window;
    private readonly int _taskbarCreated;
    private readonly nint _icon;
    private readonly string _tip;
    /// <summary>
    /// True only after NIM_ADD reported success; this drives the Show and Hide guards and the
    /// re-add after a taskbar restart.
    /// </summary>
    private bool _visible;

    public event Action? Open;
    public event Action? Exit;

    public TrayIcon(string tip)
    {
        _tip = tip;
        _window = new HwndSource(new HwndSourceParameters("OneBotManagerTray")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0,
        });
        _window.AddHook(WndProc);

        // Explorer broadcasts this when it (re)starts, so the icon can be put back on one.
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");

        var iconSize = GetSystemMetrics(49); // SM_CXSMICON
        // The small-icon width is used for both sides, giving a square icon; a zero handle from a
        // failed load is skipped later in Dispose.
        _icon = LoadImage(GetModuleHandle(null), AppIconResource, IMAGE_ICON, iconSize, iconSize, LR_DEFAULTCOLOR);
    }

    public void Show()
    {
        if (_visible) return;
        var data = CreateData();
        // Takes the API result, so a failed add leaves _visible false and a later Show tries
        // again.
        _visible = Shell_NotifyIcon(NIM_ADD, ref data);
    }

    public void Hide()
    {
        if (!_visible) return;
        var data = CreateData();
        Shell_NotifyIcon(NIM_DELETE, ref data);
        // Cleared whether or not the delete succeeded.
        _visible = false;
    }

    private NOTIFYICONDATA CreateData() => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _window.Handle,
        uID = 1,
        uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = _tip.Length > 127 ? _tip[..127] : _tip,
    };

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Icons vanish when Explorer restarts; clearing _visible lets Show pass its guard and add
        // the icon again, but only if it was showing before.
        if (msg == _taskbarCreated && _visible)
        {
            _visible = false;
            Show();
            return nint.Zero;
        }

        // Other messages return unhandled, so the window's default processing still runs for them.
        if (msg != CallbackMessage) return nint.Zero;

        // With no icon version set, the shell puts the mouse message itself in lParam.
        switch ((int)lParam)
        {
            case WM_LBUTTONUP or WM_LBUTTONDBLCLK:
                Open?.Invoke();
                handled = true;
                break;
            case WM_RBUTTONUP:
                ShowMenu();
                handled = true;
                break;
        }

        return nint.Zero;
    }

    private void ShowMenu()
    {
        // The menu is built anew on each right click, and its Show entry raises the same Open
        // event as a left click.
        var show = new MenuItem { Header = Localization.Loc.Get("TrayShow") };
        show.Click += (_, _) => Open?.Invoke();

        var exit = new MenuItem { Header = Localization.Loc.Get("TrayExit") };
        exit.Click += (_, _) => Exit?.Invoke();

        var menu = new ContextMenu
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            StaysOpen = false,
        };
        menu.Items.Add(show);
        menu.Items.Add(exit);

        // Required, or the menu only closes when the mouse leaves it rather than on the next click.
        SetForegroundWindow(_window.Handle);
        menu.IsOpen = true;
    }

    public void Dispose()
    {
        // Runs first, while _window.Handle is still valid, because the delete identifies the icon
        // by that handle.
        Hide();
        _window.RemoveHook(WndProc);
        _window.Dispose();
        if (_icon != nint.Zero) DestroyIcon(_icon);
    }
}
