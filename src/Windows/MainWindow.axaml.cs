/*
 * Hosts a sidebar shell with vault, settings and diagnostics pages, each wrapped in a frame that
 * shares one banner model. It keeps the top bar (lock button, device status, theme toggle) in step
 * with the controller's state and status events. Sidebar clicks, ShowPage and keyboard shortcuts
 * all work by setting the shell's selected item. The property-change handler then tells each page
 * it was shown or hidden. Sidebar and theme choices are written back to the prefs and saved.
 * Closing only hides the window unless the app is exiting or the system is shutting down.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using LorbeLia.Windows.Services;
using LorbeLia.Windows.Views;
using Lumen.UI.Controls;

namespace LorbeLia.Windows;

/// <summary>窗口就是壳子: 导航 + 顶栏 + 各页容器。它查阅 ShellController, 业务逻辑全在控制器里。</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently built window.
    /// </summary>
    internal static MainWindow? Instance { get; private set; }

    private readonly ShellController _shell;
    private readonly BannerModel _banners;
    private readonly VaultPage _vault;
    private readonly SettingsPage _settings;
    private readonly DiagnosticsPage _diagnostics;

    /// <summary>
    /// Filled by Add with one entry per navigable page; the group header is not in it, so ShowPage
    /// ignores any page without an entry.
    /// </summary>
    private readonly Dictionary<MainPage, NavPage> _pages = new();
    /// <summary>
    /// Starts as Vault to match the initial selection made below.
    /// </summary>
    private MainPage _current = MainPage.Vault;
    private bool _shownHideHint;
    /// <summary>
    /// Lets OnOpened apply the capture exclusion only the first time Opened is raised.
    /// </summary>
    private bool _handleReady;

    public MainWindow() : this(ShellController.Current) {}

    internal MainWindow(ShellController shell)
    {
        _shell = shell;
        InitializeComponent();
        Instance = this;

        Title = "LorbeLia";
        Icon = Views.AppIconImage.Create();
        Shell.Logo = new Avalonia.Controls.Shapes.Path
        {
            Data = Views.AppIconImage.Mark(0.75, 0),
            Fill = Avalonia.Media.Brushes.White, Width = 18, Height = 18
        };

        _banners = new BannerModel(shell);
        _vault = new VaultPage(shell);
        _settings = new SettingsPage(shell);
        _diagnostics = new DiagnosticsPage(shell);

        Shell.NavItems = new List<NavPage>
        {
            Add(MainPage.Vault, "密码库", AppIcons.Of(Lumen.UI.Icons.IconKind.Lock), _vault),
            NavPage.Group("系统"),
            Add(MainPage.Settings, "设置", AppIcons.Of(Lumen.UI.Icons.IconKind.Settings), _settings),
            Add(MainPage.Diagnostics, "诊断", AppIcons.Of(Lumen.UI.Icons.IconKind.Info), _diagnostics),
        };
        // Must come after the list, since Add fills _pages. The handler is attached only on the
        // next lines, so this first selection does not run OnPageChanged; the vault learns it is
        // shown from the visibility handler instead.
        Shell.SelectedNavItem = _pages[MainPage.Vault];
        Shell.IsPaneOpen = shell.Prefs.SidebarOpen;
        Shell.PropertyChanged += OnShellPropertyChanged;

        LockButtonText.Text = "锁定";
        ToolTip.SetTip(LockButton, "立即锁定密码库（Ctrl+L）");
        ToolTip.SetTip(ThemeButton, "切换深色 / 浅色");
        // The toggle switches the theme after its Click; the choice is saved once it has.
        ThemeButton.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _shell.Prefs.Theme = Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? "dark" : "light";
            _shell.Prefs.Save(App.DataDir);
        });

        shell.StateChanged += RefreshChrome;
        shell.StatusMessage += ShowToast;

        Opened += OnOpened;
        Closing += OnClosing;
        // Only the vault page hears about the window being hidden or shown, and only while it is
        // the current page.
        PropertyChanged += (_, e) =>
        {
            if (e.Property != IsVisibleProperty || _current != MainPage.Vault) return;
            if (e.NewValue is bool visible && !visible) _vault.OnHidden();
            else _vault.OnShown();
        };

        RefreshChrome();
    }

    private NavPage Add(MainPage page, string title, string icon, Control view)
    {
        var item = new NavPage(page, title, icon, new PageFrame(view, _banners));
        _pages[page] = item;
        return item;
    }

    /// <summary>当前在前台的页面。</summary>
    internal MainPage CurrentPage => _current;

    internal void ShowPage(MainPage page)
    {
        if (_pages.TryGetValue(page, out var item)) Shell.SelectedNavItem = item;
    }

    private void OnShellPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // Header entries are skipped, so Page is expected to hold a value here.
        if (e.Property == AppShell.SelectedNavItemProperty && Shell.SelectedNavItem is NavPage { IsHeader: false } page)
            OnPageChanged(page.Page!.Value);

        // The comparison skips the save when prefs already hold the same value.
        if (e.Property == AppShell.IsPaneOpenProperty && _shell.Prefs.SidebarOpen != Shell.IsPaneOpen)
        {
            _shell.Prefs.SidebarOpen = Shell.IsPaneOpen;
            _shell.Prefs.Save(App.DataDir);
        }
    }

    private void OnPageChanged(MainPage page)
    {
        var previous = _current;
        _current = page;
        // Only leaving the vault sends OnHidden. Going from Settings to Diagnostics just calls
        // OnShown on Diagnostics, and reselecting Vault calls OnShown again with no OnHidden
        // first.
        if (previous == MainPage.Vault && page != MainPage.Vault) _vault.OnHidden();
        switch (page)
        {
            case MainPage.Vault: _vault.OnShown(); break;
            case MainPage.Settings: _settings.OnShown(); break;
            case MainPage.Diagnostics: _diagnostics.OnShown(); break;
        }
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Requires Ctrl and no other modifier, so Ctrl+Shift+1 is ignored.
        if (e.Handled || e.KeyModifiers != Avalonia.Input.KeyModifiers.Control) return;
        var target = e.Key switch
        {
            Avalonia.Input.Key.D1 => (MainPage?)MainPage.Vault,
            Avalonia.Input.Key.OemComma => MainPage.Settings,
            _ => null
        };
        // Ctrl+1 goes to Vault and Ctrl+, goes to Settings. Ctrl+F works only on the vault page,
        // while Ctrl+L locks from any page.
        if (target is { } page) { ShowPage(page); e.Handled = true; return; }
        if (e.Key == Avalonia.Input.Key.F && _current == MainPage.Vault)
        {
            _vault.FocusSearch();
            e.Handled = true;
        }
        else if (e.Key == Avalonia.Input.Key.L)
        {
            // The lock task is not awaited; the key counts as handled at once.
            _shell.LockVaultAsync();
            e.Handled = true;
        }
    }

    private void RefreshChrome()
    {
        _banners.Refresh();
        LockButton.IsVisible = _shell.VaultUnlocked;
        DeviceText.Text = _shell.CoreRunning ? _shell.DeviceName : "正在启动核心…";
        // The detail text has three states: empty while the core starts, "unlocked", or "locked".
        DeviceDetail.Text = !_shell.CoreRunning ? "" : _shell.VaultUnlocked ? "密码库已解锁" : "密码库已锁定";
        SetBrush(DeviceDot, Avalonia.Controls.Shapes.Shape.FillProperty,
            !_shell.CoreRunning ? "Lumen.Brush.TextTertiary"
            : _shell.VaultUnlocked ? "Lumen.Brush.Success" : "Lumen.Brush.TextTertiary");
    }

    /// <summary>
    /// A binding to the resource observable lets the brush follow theme switches instead of keeping
    /// the colour found at call time.
    /// </summary>
    private static void SetBrush(Avalonia.StyledElement target, Avalonia.AvaloniaProperty property, string key)
        => target[!property] = target.GetResourceObservable(key).ToBinding();

    private void ShowToast(string text, StatusKind kind)
    {
        // Status messages raised while the window sits in the tray are dropped rather than queued.
        if (!IsVisible) return;
        var severity = kind switch
        {
            StatusKind.Success => Severity.Success,
            StatusKind.Warning => Severity.Warning,
            StatusKind.Error => Severity.Error,
            _ => Severity.Info
        };
        // 错误要留足时间被看见。
        Toast.Show(text, null, severity,
            kind == StatusKind.Error ? TimeSpan.FromSeconds(7) : null, this);
    }

    private void LockButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _shell.LockVaultAsync();

    private void OnOpened(object? sender, EventArgs e)
    {
        // Without this guard, the exclusion would be applied again each time Opened fires.
        if (_handleReady) return;
        _handleReady = true;
        _shell.ApplyCaptureExclusion();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // 关闭窗口只是藏进托盘, 真正退出必须走托盘菜单。
        var realClose = _shell.IsExiting || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown;
        if (realClose) return;

        // Cancelling keeps the window object alive, so Instance and page state survive. The tray
        // hint appears once per window.
        e.Cancel = true;
        Hide();
        if (!_shownHideHint)
        {
            _shownHideHint = true;
            _shell.Balloon("LorbeLia 仍在运行", "窗口已隐藏到托盘，右键托盘图标可退出。");
        }
    }
}
