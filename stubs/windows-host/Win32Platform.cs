// Stands in for Avalonia.Win32's UseWin32() on Linux: the program's windows go to X11 instead, and
// the program's folder goes at the end of PATH, as Windows' own folder is there, so that
// Process.Start finds the explorer.exe stand-in copied beside the program.
namespace Avalonia;

public static class Win32ApplicationExtensions
{
    public static AppBuilder UseWin32(this AppBuilder builder)
    {
        Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + Path.PathSeparator + AppContext.BaseDirectory);
        return builder.UseX11();
    }
}
