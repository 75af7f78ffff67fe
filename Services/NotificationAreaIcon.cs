/*
 * Puts an icon in the Windows notification area and turns clicks on it into calls. A left click
 * removes the icon and runs the restore action; a right click opens an Open/Exit menu whose choice
 * leads to restore or exit. Show registers a window class and creates a message-only window on
 * first use, and the shell sends the icon's callback messages to that window. Show then adds the
 * icon, while Hide and Dispose remove it again. The _handle and _isShown fields carry this state
 * between calls, so Show can add the icon again after a hide without creating a second window.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;

namespace FakeDilation.Services;

/// <summary>
/// The Windows notification-area icon shown while the main window is hidden. A click restores the
/// window; its menu offers Open and Exit. Messages reach a hidden message-only window of its own.
/// </summary>
public sealed class NotificationAreaIcon : IDisposable
{
    /// <summary>
    /// The shell sends this message to the hidden window for icon events, with the mouse event in
    /// lParam; WM_APP values are free for private messages, so it can't collide with system ones.
    /// </summary>
    private const uint CallbackMessage = 0x8001; // WM_APP + 1
    private const uint NimAdd = 0, NimDelete = 2;
    private const uint NifMessage = 1, NifIcon = 2, NifTip = 4;
    private const uint WmLeftButtonUp = 0x0202, WmRightButtonUp = 0x0205;
    private const uint MfString = 0, TpmReturnCommand = 0x0100, TpmRightButton = 0x0002;
    /// <summary>
    /// Menu item ids: with TpmReturnCommand, TrackPopupMenu returns the chosen id, or 0 when the
    /// menu is dismissed, and OnMessage treats 0 as no command.
    /// </summary>
    private const int OpenCommand = 1, ExitCommand = 2;
    /// <summary>
    /// Passing -3 (HWND_MESSAGE) as the parent makes CreateWindowEx build a message-only window,
    /// which is never shown but still receives messages.
    /// </summary>
    private static readonly nint MessageOnlyParent = -3;

    private readonly Window _window;
    private readonly Action _restore;
    private readonly Action _exit;
    private readonly WindowProcedure _procedure;
    private nint _handle;
    /// <summary>
    /// True while the icon is in the notification area; it keeps Show from adding the icon twice
    /// and Hide from deleting an icon that isn't there.
    /// </summary>
    private bool _isShown;

    public NotificationAreaIcon(Window window, Action restore, Action exit)
    {
        _window = window;
        _restore = restore;
        _exit = exit;
        // Held in a field so the delegate outlives every call Windows makes through it.
        _procedure = OnMessage;
    }

    public void Show()
    {
        // The window class and window are created on the first Show and kept until Dispose.
        if (_handle == 0)
        {
            var className = "FakeDilation.NotificationArea";
            var windowClass = new WindowClass
            {
                Size = (uint)Marshal.SizeOf<WindowClass>(),
                Procedure = Marshal.GetFunctionPointerForDelegate(_procedure),
                Instance = GetModuleHandle(null),
                ClassName = className
            };
            RegisterClassEx(ref windowClass);
            _handle = CreateWindowEx(0, className, string.Empty, 0, 0, 0, 0, 0, MessageOnlyParent, 0, windowClass.Instance, 0);
            // GetLastWin32Error is meaningful here because CreateWindowEx is imported with
            // SetLastError.
            if (_handle == 0)
                throw new InvalidOperationException("Could not create the notification-area window (error " + Marshal.GetLastWin32Error() + ").");
        }
        // A second Show while the icon is present does nothing.
        if (_isShown)
            return;

        var data = CreateData();
        data.Flags = NifMessage | NifIcon | NifTip;
        data.CallbackMessage = CallbackMessage;
        data.Icon = LoadIcon(0, 32512); // IDI_APPLICATION
        // The tooltip shows the window title, or the program name when the title is empty.
        data.Tip = string.IsNullOrEmpty(_window.Title) ? "Fake Dilation" : _window.Title;
        // A failed add throws and leaves _isShown false, so a later Show tries again with the same
        // window.
        if (!ShellNotifyIcon(NimAdd, ref data))
            throw new InvalidOperationException("Windows did not add the notification-area icon.");
        _isShown = true;
    }

    private void Hide()
    {
        if (!_isShown)
            return;
        // NIM_DELETE identifies the icon by its window and id alone, and CreateData fills in both.
        var data = CreateData();
        ShellNotifyIcon(NimDelete, ref data);
        _isShown = false;
    }

    /// <summary>
    /// The owning window and id 1 identify this icon to the shell, so add and delete have to use
    /// the same pair.
    /// </summary>
    private NotifyIconData CreateData() => new()
    {
        Size = (uint)Marshal.SizeOf<NotifyIconData>(),
        Window = _handle,
        Id = 1
    };

    private nint OnMessage(nint window, uint message, nint wParam, nint lParam)
    {
        // Every other message, including those sent while the window is created and destroyed,
        // gets the default handling.
        if (message != CallbackMessage)
            return DefWindowProc(window, message, wParam, lParam);

        // Show never sets an icon version, so lParam carries the mouse message itself: 0x0202
        // after a left click maps to OpenCommand, while a right click opens the menu and yields
        // the chosen id, or 0.
        var command = (uint)lParam switch
        {
            WmLeftButtonUp => OpenCommand,
            WmRightButtonUp => ShowMenu(window),
            _ => 0
        };
        if (command == OpenCommand)
        {
            // The icon is removed before the window is restored, so it is gone while the window is
            // back.
            Hide();
            _restore();
        }
        else if (command == ExitCommand)
        {
            _exit();
        }
        // Zero tells Windows the callback message was handled.
        return 0;
    }

    private static int ShowMenu(nint window)
    {
        // The menu is built anew on each right click and destroyed in finally, even if tracking
        // throws.
        var menu = CreatePopupMenu();
        try
        {
            AppendMenu(menu, MfString, OpenCommand, "Open");
            AppendMenu(menu, MfString, ExitCommand, "Exit");
            GetCursorPos(out var point);
            // The owner must be in front, or the menu stays open when the user clicks elsewhere.
            SetForegroundWindow(window);
            // TpmReturnCommand makes the call return the chosen id instead of posting WM_COMMAND,
            // and TpmRightButton lets a right click choose items.
            return TrackPopupMenu(menu, TpmReturnCommand | TpmRightButton, point.X, point.Y, 0, window, 0);
        }
        finally
        {
            DestroyMenu(menu);
        }
    }

    /// <summary>
    /// Removes the icon before destroying its window; a second call finds _isShown false and
    /// _handle 0 and does nothing.
    /// </summary>
    public void Dispose()
    {
        Hide();
        if (_handle != 0)
        {
            DestroyWindow(_handle);
            _handle = 0;
        }
    }

    /// <summary>
    /// Matches the Win32 window procedure signature; Windows calls back through the instance held
    /// in _procedure.
    /// </summary>
    private delegate nint WindowProcedure(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Fields follow WNDCLASSEXW in order and type, and Size is filled from Marshal.SizeOf of this
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint Size;
        public uint Style;
        public nint Procedure;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    /// <summary>
    /// Follows the NOTIFYICONDATAW layout field by field, including its fixed-length Unicode
    /// strings, so Size covers the whole structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    /// <summary>
    /// Two 32-bit integers in sequence, matching the Win32 POINT that GetCursorPos fills.
    /// </summary>
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool ShellNotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WindowClass windowClass);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint extendedStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint window);

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern nint LoadIcon(nint instance, nint name);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nint id, string text);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out CursorPoint point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint window, nint rect);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);
}
