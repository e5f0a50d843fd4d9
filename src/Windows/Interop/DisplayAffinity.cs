using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace LorbeLia.Windows.Interop;

/// <summary>Keeps a window out of screenshots, screen recording and screen sharing.</summary>
public static class DisplayAffinity
{
    private const uint WDA_NONE = 0, WDA_MONITOR = 1, WDA_EXCLUDEFROMCAPTURE = 0x11;

    public static void Set(Window window, bool excludeFromCapture)
    {
        nint handle = window.TryGetPlatformHandle()?.Handle ?? nint.Zero;
        if (handle == nint.Zero) return;
        if (!excludeFromCapture) { SetWindowDisplayAffinity(handle, WDA_NONE); return; }
        // Before Windows 10 2004 only WDA_MONITOR exists: captures show the window black.
        if (!SetWindowDisplayAffinity(handle, WDA_EXCLUDEFROMCAPTURE))
            SetWindowDisplayAffinity(handle, WDA_MONITOR);
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
}
