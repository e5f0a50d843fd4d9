/*
 * Shows a left navigation list and, on the right, either the vault page or a scroll-wrapped
 * settings page, with a status line underneath. Selecting a list item calls Show, which re-renders
 * the page and tells the vault page whether it is now visible. While the window is visible, the
 * shared controller's state changes trigger a re-render. Its status messages appear in the status
 * line and are cleared six seconds after the latest one. Closing only hides the window until
 * AllowClose has been called.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using LorbeLia.Windows;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Update;
using LorbeLia.Mac.Platform;

namespace LorbeLia.Mac.Views;

/// <summary>主窗口，左侧导航，右侧显示密码库或设置页面。</summary>
sealed class MainWindow : Window
{
    readonly MacController _shell = MacController.Current;
    readonly ListBox _nav = new() { Width = 170 };
    readonly ContentControl _page = new();
    /// <summary>
    /// _host holds either _vaultPage directly or _scroll, so the vault page is never inside the
    /// scroll viewer.
    /// </summary>
    readonly ContentControl _host = new();
    readonly ScrollViewer _scroll;
    readonly VaultPage _vaultPage = new() { Margin = new Thickness(16) };
    readonly TextBlock _status = Ui.Dim("");
    readonly DispatcherTimer _statusClear = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Records the visibility last reported to the vault page, so OnShownAsync and OnHidden run
    /// only on changes.
    /// </summary>
    bool _vaultShown;
    MainPage _current;

    public MainWindow()
    {
        Title = "LorbeLia";
        Width = 960;
        Height = 580;
        MinWidth = 640;
        MinHeight = 440;

        _nav.ItemsSource = new[] { "密码库", "设置" };
        // This is set before the handler is attached, so the constructor does not call Show.
        _nav.SelectedIndex = 0;
        _nav.SelectionChanged += (_, _) =>
        {
            // An index of -1 (no selection) is ignored, and the item order must match the MainPage
            // values because the index is cast directly.
            if (_nav.SelectedIndex >= 0) Show((MainPage)_nav.SelectedIndex);
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("*,Auto"),
        };
        // The navigation border spans both rows, so the status bar sits only under the content
        // column.
        grid.Children.Add(new Border
        {
            Child = _nav,
            Padding = new Thickness(8),
            [Grid.RowSpanProperty] = 2,
        });
        _scroll = new ScrollViewer { Content = _page, Padding = new Thickness(16) };
        _host.Content = _scroll;
        _host[Grid.ColumnProperty] = 1;
        grid.Children.Add(_host);

        grid.Children.Add(new Border
        {
            Child = _status,
            Padding = new Thickness(16, 6),
            [Grid.ColumnProperty] = 1,
            [Grid.RowProperty] = 1,
        });
        Content = grid;
        // The tick stops the timer, so the status clears once instead of repeatedly.
        _statusClear.Tick += (_, _) =>
        {
            _statusClear.Stop();
            _status.Text = "";
        };

        _shell.StateChanged += () =>
        {
            if (IsVisible) Render();
        };
        _shell.StatusMessage += ShowStatus;
        Closing += (_, e) =>
        {
            // Unless AllowClose was called first, closing is cancelled and the window is only
            // hidden.
            if (_allowClose) return;
            e.Cancel = true;
            Hide();
        };
        PropertyChanged += (_, e) =>
        {
            // Showing, hiding, minimizing or restoring the window can change whether the vault
            // page counts as shown.
            if (e.Property == IsVisibleProperty || e.Property == WindowStateProperty)
                UpdateVaultShown();
        };

        _shell.Main = this;
        Render();
    }

    bool _allowClose;
    public void AllowClose() => _allowClose = true;

    public void Show(MainPage page)
    {
        _current = page;
        // Setting the index re-enters Show through SelectionChanged, and the inner call finds the
        // index already equal, so recursion stops there.
        if (_nav.SelectedIndex != (int)page) _nav.SelectedIndex = (int)page;
        Render();
        UpdateVaultShown();
    }

    void UpdateVaultShown()
    {
        // For example, a visible but minimized window on the vault page gives false, and the vault
        // page's OnHidden is called.
        bool shown = IsVisible && WindowState != WindowState.Minimized && _current == MainPage.Vault;
        if (shown == _vaultShown) return;
        _vaultShown = shown;
        // The returned task is discarded, so the window does not wait for it.
        if (shown) _ = _vaultPage.OnShownAsync();
        else _vaultPage.OnHidden();
    }

    public void ShowStatus(string text)
    {
        _status.Text = text;
        // Stopping before starting restarts the six-second countdown, so each new message stays
        // for the full interval.
        _statusClear.Stop();
        _statusClear.Start();
    }

    void Report(string error)
    {
        // A null result means no error, and the current status text is left unchanged.
        if (error != null) ShowStatus(error);
    }

    void Render()
    {
        if (_current == MainPage.Vault)
            _host.Content = _vaultPage;
        else
        {
            _host.Content = _scroll;
            // The settings controls are rebuilt on every render, so they show the controller's
            // current values.
            _page.Content = SettingsPage();
        }
    }

    Control SettingsPage()
    {
        var autoStart = new ToggleSwitch
        {
            IsChecked = _shell.AutoStartEnabled,
            OnContent = "", OffContent = "",
            IsEnabled = MacPaths.BundlePath != null,   // 开机自启必须指向真正的 .app
        };
        autoStart.IsCheckedChanged += async (_, _) =>
        {
            // The toggle is compared with the controller's value, so the setter is skipped when
            // both already agree.
            if ((autoStart.IsChecked == true) != _shell.AutoStartEnabled)
                Report(await _shell.SetAutoStartAsync(autoStart.IsChecked == true));
        };

        var notifications = new ToggleSwitch
        {
            IsChecked = _shell.Prefs.Notifications,
            OnContent = "", OffContent = "",
        };
        notifications.IsCheckedChanged += (_, _) =>
        {
            if ((notifications.IsChecked == true) != _shell.Prefs.Notifications)
                _shell.SetNotifications(notifications.IsChecked == true);
        };

        var update = _shell.Update;
        var updateButton = Ui.Button(UpdateView.ButtonText(update), async () =>
            Report(await _shell.UpdateActionAsync(update.ButtonAction)),
            update.ButtonAction != UpdateInfo.Action.Check);
        // The button is hidden when the update state has no action to offer.
        updateButton.IsVisible = update.ButtonAction != UpdateInfo.Action.None;
        var autoUpdate = new CheckBox
        {
            Content = "自动下载更新",
            IsChecked = update.Auto,
            IsEnabled = update.Enabled,
        };
        // Any error from the controller is shown in the status line through Report.
        autoUpdate.IsCheckedChanged += async (_, _) =>
        {
            if ((autoUpdate.IsChecked == true) != _shell.Update.Auto)
                Report(await _shell.SetAutoUpdateAsync(autoUpdate.IsChecked == true));
        };

        return Ui.Column(14,
            Ui.Heading("设置"),
            Ui.Card(Ui.Column(10,
                Ui.Row(autoStart,
                    Ui.With(Ui.Text("登录 macOS 时启动"),
                        t => t.VerticalAlignment = VerticalAlignment.Center)),
                Ui.Row(notifications,
                    Ui.Column(2,
                        Ui.Text("显示通知"),
                        Ui.Dim("关闭后不再弹出更新和 SSH 密钥使用的提示。"))))),
            Ui.Card(Ui.Column(8,
                Ui.Text("更新", size: 14, weight: Avalonia.Media.FontWeight.SemiBold),
                Ui.Text(UpdateView.Text(update)),
                Ui.Row(updateButton, autoUpdate))),
            Ui.Card(Ui.Column(4,
                Ui.Text("关于", size: 14, weight: Avalonia.Media.FontWeight.SemiBold),
                Ui.Dim(Strings.AboutVersion(BuildInfo.VersionName)),
                Ui.Dim(_shell.DeviceName),
                Ui.Button("打开日志文件夹", () =>
                        Report(MacOpen.Folder(MacPaths.LogDir)),
                    primary: true)))
        );
    }
}
