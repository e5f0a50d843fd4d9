using Avalonia.Threading;
using LorbeLia.Mac.Platform;
using LorbeLia.Mac.Views;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Update;

namespace LorbeLia.Mac;

public sealed partial class App
{
    /// <summary>Development switch: saves a PNG of every page into the log folder, then quits.</summary>
    private const string SnapshotFlag = "--snapshot";

    private async Task StartAsync(string[] args)
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            MacLog.Error("ui", e.Exception);
            e.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            MacLog.Error("unobserved task", e.Exception);
            e.SetObserved();
        };
        MacLog.Write($"start {BuildInfo.VersionName}");

        _shell = new MacController();
        _shell.ShowRequested += ShowMain;
        _shell.ExitRequested += Quit;
        _window = new MainWindow();
        SetupTray();

        try
        {
            await _shell.StartAsync();
        }
        catch (DevKeyException e)
        {
            await FatalAsync("数据库密钥无法读取",
                $"无法从钥匙串读取这台 Mac 上的数据库密钥。为了不让现有的密码库再也打不开，LorbeLia 不会用新密钥覆盖它。\n\n{e.Message}");
            return;
        }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            MacLog.Error("core load", e);
            await FatalAsync("LorbeLia 无法启动", "找不到核心库，请重新安装 LorbeLia。");
            return;
        }
        catch (CoreException e)
        {
            MacLog.Write($"core start failed: {e.Code}");
            await FatalAsync("LorbeLia 无法启动", $"{ErrorMessages.ForCode(e.Code)}\n\n{e.Message}");
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MacLog.Error("startup", e);
            await FatalAsync("LorbeLia 无法启动", e.Message);
            return;
        }

        ShowMain(null);
        if (args.Contains(SnapshotFlag))
        {
            await SnapshotPagesAsync();
            Quit();
        }
    }
}
