// Stands in for Avalonia.Win32's UseWin32() on Linux: the program's windows go to X11 instead.
namespace Avalonia;

public static class Win32ApplicationExtensions
{
    public static AppBuilder UseWin32(this AppBuilder builder) => builder.UseX11();
}
