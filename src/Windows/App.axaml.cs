using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using LorbeLia.Windows.Update;
using LorbeLia.Windows.Views;

namespace LorbeLia.Windows;

public class App : Application
{
    /// <summary>
    /// Override the data directory. Absent or empty falls back to the installed
    /// location; a relative value is refused.
    /// </summary>
    public const string DataDirVariable = "LORBELIA_DATA_DIR";

    /// <summary>This instance's data directory, trailing separator stripped.</summary>
    public static string DataDir { get; } = ResolveDataDir();

    /// <summary>
    /// Distinguishes an override-launched instance from the installed one.
    /// Empty for the installed instance.
    /// </summary>
    public static string InstanceSuffix { get; } = ComputeSuffix();

    public static bool IsDevInstance => InstanceSuffix.Length > 0;

    private ShellController? _shell;
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private string? _snapshotDir;

    /// <summary>Where pending updates are staged.</summary>
    public static string StagingDir => Path.Combine(DataDir, "staging");

    private static string ResolveDataDir()
    {
        var value = Environment.GetEnvironmentVariable(DataDirVariable);
        // This is the same test ComputeSuffix uses, so a relative override gives both the
        // installed directory and an empty suffix.
        if (!string.IsNullOrWhiteSpace(value) && Path.IsPathFullyQualified(value))
        {
            return value.TrimEnd('\\', '/');
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorbeLia");
    }

    /// <summary>
    /// This reads DataDir, so DataDir must stay declared above InstanceSuffix, because static
    /// initializers run in textual order.
    /// </summary>
    private static string ComputeSuffix()
    {
        var value = Environment.GetEnvironmentVariable(DataDirVariable);
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))
        {
            // No override, or a relative path - both map to the installed instance.
            return "";
        }
        // Spellings that differ only in case land on the same suffix.
        var digest = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(DataDir.ToUpperInvariant()));
        // Hashing the trimmed, upper-cased DataDir gives case and trailing-separator variants one
        // shared suffix. Four digest bytes become eight hex digits, so the suffix is ".dev-"
        // followed by eight lowercase characters.
        return ".dev-" + Convert.ToHexString(digest, 0, 4).ToLowerInvariant();
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // A tray app must outlive its windows. Only an explicit Shutdown, as in Fatal, ends
            // the process.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Setup(desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void Setup(IClassicDesktopStyleApplicationLifetime desktop)
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            AppLog.Error("ui", e.Exception);
            // Marking the exception handled logs it and keeps the app running instead of ending
            // it.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLog.Write($"unhandled: {(args.ExceptionObject as Exception)?.GetType().Name}");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("unobserved task", args.Exception);
            args.SetObserved();
        };

        UpdateApplier.Cleanup(StagingDir, AppContext.BaseDirectory);

        var options = StartupOptions.Parse(desktop.Args ?? []);
        // Recognised only on a dev instance (overridden data dir), so a stray
        // --snapshot on the installed launch reads as no flag at all.
        _snapshotDir = IsDevInstance ? Snapshots.ParseDir(desktop.Args ?? []) : null;

        AppIcons.Register();
        _shell = new ShellController(Dispatcher.UIThread);
        Appearance.Apply(_shell.Prefs);

        if (Program.Single is { } single)
        {
            // Posting keeps ShowMainWindow on the UI thread whichever thread raises the event.
            single.ActivationRequested += () => Dispatcher.UIThread.Post(() => _shell?.ShowMainWindow());
        }

        desktop.ShutdownRequested += (_, _) => _shell?.MarkExiting();
        desktop.Exit += (_, _) => _shell?.Dispose();

        _ = new MainWindow(_shell);

        // This is posted so the core starts only after framework initialization has finished.
        Dispatcher.UIThread.Post(() => StartAsync(options));
    }

    /// <summary>
    /// Each startup failure caught here shows a dialog and shuts down with exit code 1 through
    /// Fatal. Nothing after the try runs in that case.
    /// </summary>
    private async Task StartAsync(StartupOptions options)
    {
        var shell = _shell!;
        try
        {
            await shell.StartAsync().ConfigureAwait(true);
        }
        catch (DevKeyException e)
        {
            Fatal(
                "数据库密钥文件已损坏",
                Strings.KeyCorruptText(e.Message));
            return;
        }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException)
        {
            AppLog.Error("core load", e);
            Fatal("LorbeLia 无法启动", "找不到核心库，请重新安装或重新解压完整的安装包。");
            return;
        }
        catch (CoreException e)
        {
            AppLog.Write($"core start failed: {e.Code}");
            Fatal(
                "LorbeLia 无法启动",
                $"{ErrorMessages.ForCode(e.Code)}\n\n{e.Message}");
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("startup", e);
            Fatal("LorbeLia 无法启动", e.Message);
            return;
        }

        // Snapshot mode replaces every window decision: no main window, no first-run
        // check, and no balloon.
        if (_snapshotDir is { } snapshotDir)
        {
            await Snapshots.RunAsync(shell, snapshotDir).ConfigureAwait(true);
            return;
        }

        if (!options.Minimized)
        {
            shell.ShowMainWindow();
        }
        if (shell.StartupWarning is { } warning)
        {
            shell.Balloon("LorbeLia", warning, () => shell.ShowMainWindow());
            // The balloon is skipped when notifications are off; the status bar keeps the warning.
            shell.ShowStatus(warning, StatusKind.Warning);
        }
        await shell.RunFirstRunIfNeededAsync(options.Minimized).ConfigureAwait(true);
    }

    private void Fatal(string title, string text)
    {
        NativeDialogs.Error(title, text);
        // Fatal marks the shell as exiting before Shutdown, as the ShutdownRequested handler also
        // does.
        _shell?.MarkExiting();
        _desktop?.Shutdown(1);
    }
}
