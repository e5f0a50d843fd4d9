/*
 * Sets up the Avalonia desktop app for macOS. Once the framework is initialized, it switches to
 * explicit shutdown, wires cleanup to shutdown requests, and queues startup on the UI thread with
 * the command-line arguments. A tray icon with a native menu can open the main window, lock the
 * vault, check for updates or quit. Quitting lets the window close, disposes the controller, then
 * shuts the lifetime down. Helpers render the window to PNG files and show an error dialog that
 * quits the app once it is closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using LorbeLia.Mac.Platform;
using LorbeLia.Mac.Views;
using LorbeLia.Windows.Update;

namespace LorbeLia.Mac;

public sealed partial class App : Application
{
    private MacController? _shell;
    private MainWindow? _window;
    private IClassicDesktopStyleApplicationLifetime? _desktop;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // With OnExplicitShutdown, closing the main window does not end the app; it keeps
            // running in the tray until Quit or a shutdown request.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Repeats the first two steps of Quit for shutdowns that do not come through the tray
            // menu.
            desktop.ShutdownRequested += (_, _) => { _window?.AllowClose(); _shell?.Dispose(); };
            // Posting defers the async startup until after base initialization has run; a null
            // Args becomes an empty array.
            Dispatcher.UIThread.Post(async () => await StartAsync(desktop.Args ?? Array.Empty<string>()));
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static void Render(Window w, string file)
    {
        try
        {
            var dpi = w.RenderScaling;
            // Pixel size is the logical bounds times the render scaling, e.g. 800x600 at scaling 2
            // gives 1600x1200 pixels at 192 DPI.
            using var rtb = new RenderTargetBitmap(new PixelSize((int)(w.Bounds.Width * dpi), (int)(w.Bounds.Height * dpi)), new Vector(96 * dpi, 96 * dpi));
            rtb.Render(w);
            rtb.Save(file, PngBitmapEncoderOptions.Default);
        }
        catch (Exception e) { MacLog.Error("snapshot", e); }
    }

    /// <summary>自动遍历所有页面保存 PNG，用于渲染验证。</summary>
    private async Task SnapshotPagesAsync()
    {
        if (_window == null) return;
        foreach (MainPage page in Enum.GetValues<MainPage>())
        {
            _window.Show(page);
            // The delay gives the newly shown page time to lay out and render before it is
            // captured.
            await Task.Delay(500);
            try
            {
                var dpi = _window.RenderScaling;
                using var rtb = new RenderTargetBitmap(new PixelSize((int)(_window.Bounds.Width * dpi), (int)(_window.Bounds.Height * dpi)), new Vector(96 * dpi, 96 * dpi));
                rtb.Render(_window);
                rtb.Save(Path.Combine(MacPaths.LogDir, $"page-{page}.png"), PngBitmapEncoderOptions.Default);
            }
            catch (Exception e) { MacLog.Error("snapshot", e); }
        }
        // After every MainPage value has been captured, the window returns to the vault page.
        _window.Show(MainPage.Vault);
        MacLog.Write("snapshot done");
    }

    private void ShowMain(MainPage? page)
    {
        if (_window == null) return;
        _window.Show();
        // With a null page the window keeps whatever page it was already showing.
        if (page.HasValue) _window.Show(page.Value);
        _window.Activate();
    }

    private void Quit()
    {
        _window?.AllowClose();
        _shell?.Dispose();
        _desktop?.Shutdown();
    }

    private async Task FatalAsync(string title, string text)
    {
        var w = new Window { Title = title, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        w.Content = Ui.With(Ui.Column(16, Ui.Text(text, 13), Ui.Button("确定", w.Close, primary: true)), p => p.Margin = new Thickness(20));
        // Completes when the dialog closes, either through its button or the window frame, and
        // only then does the app quit.
        var done = new TaskCompletionSource();
        w.Closed += (_, _) => done.TrySetResult();
        w.Show();
        await done.Task;
        Quit();
    }

    private void SetupTray()
    {
        var menu = new NativeMenu();
        menu.Add(Item("打开 LorbeLia", () => ShowMain(null)));
        // Locking is fire-and-forget and only attempted while the controller reports its core
        // running.
        menu.Add(Item("锁定密码库", () => { if (_shell is { CoreRunning: true } s) _ = s.LockVaultAsync(); }));
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("检查更新", async () =>
        {
            ShowMain(MainPage.Settings);
            // The settings page is opened first; a status is shown only when the check returns a
            // non-null result.
            if (_shell is { } s && await s.UpdateActionAsync(UpdateInfo.Action.Check) is { } res) s.ShowStatus(res);
        }));
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("退出 LorbeLia", Quit));

        // The asset stream is disposed at the end of the method, after the bitmap has been created
        // from it.
        using var stream = AssetLoader.Open(new Uri("avares://LorbeLia/Assets/tray.png"));
        var icon = new TrayIcon
        {
            Icon = new WindowIcon(new Bitmap(stream)),
            ToolTipText = "LorbeLia",
            Menu = menu,
        };
        icon.Clicked += (_, _) => ShowMain(null);
        TrayIcon.SetIcons(this, new TrayIcons { icon });
    }

    private static NativeMenuItem Item(string header, Action onClick)
    {
        var item = new NativeMenuItem(header);
        // Wraps a parameterless action so that each menu entry can be built from just a header and
        // a delegate.
        item.Click += (_, _) => onClick();
        return item;
    }
}
