/*
 * Brings a WPF window to the foreground with keyboard focus, restoring it first when minimized, by
 * mixing WPF activation with user32 calls.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AX.Ui;

public static class WindowHelpers
{
    /// <summary>창을 맨 앞으로 가져와 키보드를 줍니다 — 최소화돼 있으면 되살립니다.</summary>
    public static void BringToFront(Window? window)
    {
        if (window is null) return;
        var handle = new WindowInteropHelper(window).Handle;
        if (IsIconic(handle)) ShowWindow(handle, 9);
        window.Activate();
        SetForegroundWindow(handle);
        // Toggling Topmost on and then off lifts the window above others without leaving it pinned
        // on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
}
