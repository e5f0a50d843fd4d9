using System.Runtime.InteropServices;

namespace LorbeLia.Windows.Services;

/// <summary>
/// A hidden message-only window whose handle owns LorbeLia's clipboard writes (EmptyClipboard
/// needs an owner, or SetClipboardData fails). Create and dispose it on the UI thread.
/// </summary>
internal sealed class ClipboardOwnerWindow : IDisposable
{
    private static readonly nint HWND_MESSAGE = -3;

    // "STATIC" is a system window class, so no class of our own is registered. A zero handle
    // (creation failed) makes every clipboard write fail, which callers report.
    public nint Handle { get; private set; } = CreateWindowExW(0, "STATIC", "LorbeLia clipboard", 0,
        0, 0, 0, 0, HWND_MESSAGE, nint.Zero, nint.Zero, nint.Zero);

    public void Dispose()
    {
        if (Handle != nint.Zero) DestroyWindow(Handle);
        Handle = nint.Zero;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool DestroyWindow(nint window);
}
