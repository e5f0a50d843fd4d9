using System.Runtime.InteropServices;

namespace LorbeLia.Windows.Services;

/// <summary>Blocking system message boxes, usable before Avalonia runs or after it failed.</summary>
internal static class NativeDialogs
{
    private const uint MB_ICONERROR = 0x10;
    private const uint MB_ICONWARNING = 0x30;
    private const uint MB_SETFOREGROUND = 0x10000;
    private const uint MB_TOPMOST = 0x40000;

    public static void Error(string title, string text) => Show(title, text, MB_ICONERROR);

    public static void Warning(string title, string text) => Show(title, text, MB_ICONWARNING);

    // No owner window: the box stands on its own and stays in front.
    private static void Show(string title, string text, uint icon) =>
        MessageBoxW(nint.Zero, text, title, icon | MB_SETFOREGROUND | MB_TOPMOST);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);
}
