namespace LorbeLia.Windows;

/// <summary>
/// Command-line switches of a normal start. <c>--minimized</c> (written by the start-at-login entry and
/// forwarded by the updater) starts in the tray without the main window. Exact, case-sensitive match.
/// </summary>
public sealed class StartupOptions
{
    public const string MinimizedFlag = "--minimized";

    private StartupOptions(bool minimized) => Minimized = minimized;

    public bool Minimized { get; }

    public static StartupOptions Parse(string[] args) => new(args.Contains(MinimizedFlag));
}
