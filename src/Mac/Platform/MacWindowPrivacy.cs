using Avalonia.Controls;

namespace LorbeLia.Mac.Platform;

/// <summary>Keeps a window out of screenshots, recordings and screen sharing: NSWindow.sharingType
/// NSWindowSharingNone (0), or back to NSWindowSharingReadOnly (1).</summary>
static class MacWindowPrivacy
{
    public static void Apply(Window window, bool excludeFromCapture)
    {
        if (window.TryGetPlatformHandle() is not { } handle) return;
        // Avalonia's macOS handle is the window's content NSView; the NSWindow is its window.
        var nsWindow = handle.HandleDescriptor == "NSView" ? ObjC.Send(handle.Handle, "window") : handle.Handle;
        if (nsWindow != 0) ObjC.Send(nsWindow, "setSharingType:", excludeFromCapture ? 0 : 1);
    }
}
