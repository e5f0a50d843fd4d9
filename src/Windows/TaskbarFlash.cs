/*
 * Flashes a window's title bar and taskbar button with the Win32 FlashWindowEx call while the
 * window is inactive, and keeps flashing until the user brings the window to the foreground.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace LorbeLia.Windows;

internal static class TaskbarFlash
{
    private const uint FLASHW_ALL = 3;
    private const uint FLASHW_TIMERNOFG = 12;

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    public static void Flash(Window window)
    {
        if (window.IsActive) return;
        var handle = window.TryGetPlatformHandle()?.Handle ?? nint.Zero;
        if (handle == nint.Zero) return;
        // cbSize must hold the struct's marshalled size. uCount at its maximum and dwTimeout 0
        // leave the stop to FLASHW_TIMERNOFG and use the default blink rate.
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = handle,
            dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
            uCount = uint.MaxValue,
            dwTimeout = 0,
        };
        FlashWindowEx(ref info);
    }

    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}
