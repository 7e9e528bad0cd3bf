/*
 * Shows a notification-area icon through Shell_NotifyIcon and uses a hidden zero-size HwndSource
 * as the window that receives its callback message. Releasing the left button calls the open
 * action, and releasing the right button shows the WPF context menu at the mouse. The icon image
 * comes from the program's own executable. The icon is added again whenever the taskbar is
 * recreated, and Dispose removes it, then frees the icon handle and the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Bridge.Windows;

internal sealed class TrayIcon : IDisposable
{
    private const int Callback = 0x8001, WmLButtonUp = 0x0202, WmRButtonUp = 0x0205,
        NimAdd = 0, NimDelete = 2, NifMessage = 1, NifIcon = 2, NifTip = 4;

    private readonly HwndSource window;
    private readonly IntPtr icon;
    private readonly ContextMenu menu;
    private readonly Action open;
    private readonly string tip;
    /// <summary>
    /// The shell broadcasts this registered message when the taskbar is recreated, and without
    /// adding the icon again it would disappear.
    /// </summary>
    private readonly int taskbarCreated = RegisterWindowMessage("TaskbarCreated");

    public TrayIcon(string tip, ContextMenu menu, Action open)
    {
        this.menu = menu;
        this.open = open;
        this.tip = tip;
        window = new HwndSource(new HwndSourceParameters("PlaylistToolsBridgeTray") { Width = 0, Height = 0, WindowStyle = 0 });
        window.AddHook(Messages);
        var icons = new IntPtr[1];
        // Only the small icon at index 0 is requested; the array starts zeroed, which Dispose
        // checks before destroying the handle.
        ExtractIconEx(Places.Program, 0, null, icons, 1);
        icon = icons[0];
        Add();
    }

    private void Add()
    {
        var data = Data(tip);
        Shell_NotifyIcon(NimAdd, ref data);
    }

    private NotifyIconData Data(string text) => new()
    {
        Size = Marshal.SizeOf<NotifyIconData>(), Window = window.Handle, Id = 1, Flags = NifMessage | NifIcon | NifTip,
        CallbackMessage = Callback, Icon = icon, Tip = text, Info = "", InfoTitle = "",
    };

    private nint Messages(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == taskbarCreated) Add();
        if (message != Callback) return IntPtr.Zero;
        // For this callback message, the low word of lParam carries the mouse message that
        // occurred over the icon.
        switch ((uint)lParam & 0xFFFF)
        {
            case WmLButtonUp:
                open();
                break;
            case WmRButtonUp:
                // The hidden window is brought to the foreground before the menu opens, so the
                // menu has an active owner to take its input.
                SetForegroundWindow(window.Handle);
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                menu.IsOpen = true;
                break;
        }
        handled = true;
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        var data = Data(tip);
        Shell_NotifyIcon(NimDelete, ref data);
        if (icon != IntPtr.Zero) DestroyIcon(icon);
        window.Dispose();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public IntPtr Window;
        public int Id, Flags, CallbackMessage;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public int State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public int TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public int InfoFlags;
        public Guid Item;
        public IntPtr BalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int ExtractIconEx(string file, int index, IntPtr[]? large, IntPtr[]? small, int count);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessage(string name);
}
