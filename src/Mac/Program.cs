/*
 * Entry point: configures Avalonia with App, auto-detects the platform backend, logs to trace, and
 * runs the desktop lifetime.
 */
using Avalonia;

namespace LorbeLia.Mac;

internal static class Program
{
    /// <summary>
    /// The call blocks on this thread until the desktop lifetime shuts down.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
}
