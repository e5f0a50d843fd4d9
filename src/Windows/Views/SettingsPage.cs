/*
 * Builds the settings page as a scrolling stack of cards and wires each control to
 * ShellController, so every change is saved at once. One _loading flag separates code-driven
 * updates from user edits: each write from stored state goes through Load, and every change
 * handler returns early while the flag is set, so refreshing the form never echoes back into the
 * shell. LoadFields fills the preference-backed controls. RefreshLive re-renders update status and
 * about text, and runs at construction, in OnShown, on StateChanged and after update actions.
 * Theme and accent picks save prefs first, then push the change to ThemeManager, whose Changed
 * event rebuilds the swatches.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using Lumen.UI.Services;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using LorbeLia.Windows.Update;
using Icon = Lumen.UI.Controls.Icon;

namespace LorbeLia.Windows.Views;

/// <summary>
/// The settings page: appearance, accent, update, launch and notification preferences, about.
/// </summary>
internal sealed class SettingsPage : UserControl
{
    /// <summary>
    /// Used both as the switch's accessible name and as its row title, so assistive tools read the
    /// same label that is shown.
    /// </summary>
    private const string CaptureSetting = "禁止截屏和录屏";

    private readonly ShellController _shell;
    /// <summary>
    /// True only while Load runs its delegate; the handlers check it to ignore changes made by
    /// code.
    /// </summary>
    private bool _loading;

    private readonly SegmentedControl _theme;
    private readonly WrapPanel _accents;
    private readonly ToggleSwitch _notifications;
    private readonly ToggleSwitch _autoStart;
    private readonly ToggleSwitch _preventCapture;
    private readonly TextBlock _updateText;
    private readonly Button _updateButton;
    private readonly ProgressBar _updateProgress;
    private readonly ToggleSwitch _autoUpdate;
    private readonly TextBlock _aboutVersion;
    private readonly TextBlock _aboutDevice;

    public SettingsPage(ShellController shell)
    {
        _shell = shell;

        _theme = new SegmentedControl();
        _accents = new WrapPanel { Orientation = Orientation.Horizontal };
        // Item order is relied on elsewhere: index 0, 1 and 2 mean system, light and dark in
        // LoadFields, OnThemeChanged and the ThemeManager.Changed handler, so reordering must
        // update all three mappings.
        foreach (string item in new[] { "跟随系统", "浅色", "深色" })
            _theme.Items.Add(new SegmentedItem { Content = item });
        _theme.SelectionChanged += (_, _) => OnThemeChanged();
        var appearance = Section("外观", null,
            SettingRows.SettingRow("主题", "跟随系统时随 Windows 的深浅色切换。", _theme),
            new Separator(),
            new StackPanel
            {
                Spacing = 8,
                Children = { Ui.Text("强调色", "medium"), _accents },
            });

        _notifications = new ToggleSwitch();
        _notifications.IsCheckedChanged += (_, _) =>
        {
            // IsChecked is nullable; null is treated as off.
            if (!_loading) _shell.SetNotifications(_notifications.IsChecked ?? false);
        };
        _autoStart = new ToggleSwitch();
        _autoStart.IsCheckedChanged += async (_, _) =>
        {
            if (_loading) return;
            // Returns an error message or null. Either way the switch is then re-read from
            // AutoStartEnabled, so a refused change snaps back to the real state.
            string? error = await _shell.SetAutoStartAsync(_autoStart.IsChecked ?? false);
            if (error is not null) Fail(error);
            // A refusal returns synchronously; flipping the switch back inside its own change
            // event leaves its knob drawn on the wrong side, so let that event finish first.
            await Task.Yield();
            // Load keeps this resync from re-entering the handler and calling SetAutoStartAsync
            // again.
            Load(() => _autoStart.IsChecked = _shell.AutoStartEnabled);
        };
        var notifications = Section("通知与启动", null,
            SettingRows.SettingRow("显示通知", "关闭后不再弹出更新和 SSH 密钥使用的提示。", _notifications),
            SettingRows.SettingRow("开机自启（最小化到托盘）", "登录 Windows 后在托盘中启动。", _autoStart));

        _preventCapture = new ToggleSwitch();
        AutomationProperties.SetName(_preventCapture, CaptureSetting);
        _preventCapture.IsCheckedChanged += (_, _) =>
        {
            if (!_loading) _shell.SetPreventCapture(_preventCapture.IsChecked ?? false);
        };
        var privacy = Section("隐私", null,
            SettingRows.SettingRow(CaptureSetting,
                "保护密码库页面和相关弹窗。远程桌面中看不到这些窗口时，可在这里关闭。",
                _preventCapture));

        _updateText = Ui.Text("", "body");
        _updateButton = new Button { MinWidth = 120 };
        _updateButton.Classes.Add("primary");
        _updateButton.Click += async (_, _) => await UpdateActionAsync();
        // Range 0 to 1 matches ProgressFraction, so a fraction of 0.25 fills a quarter of the bar.
        _updateProgress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, MinHeight = 6, IsVisible = false };
        _autoUpdate = new ToggleSwitch();
        _autoUpdate.IsCheckedChanged += async (_, _) =>
        {
            if (_loading) return;
            string? error = await _shell.SetAutoUpdateAsync(_autoUpdate.IsChecked ?? false);
            if (error is not null) Fail(error);
            // Rewrites _autoUpdate.IsChecked from _shell.Update.Auto inside Load, which puts a
            // failed toggle back without triggering this handler again.
            RefreshLive();
        };
        // Column 1 is the Auto column, so the button keeps its natural width on the right and the
        // status text takes the rest.
        Grid.SetColumn(_updateButton, 1);
        var update = Section("更新", null,
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 16, 0),
                        Children = { _updateText, _updateProgress },
                    },
                    _updateButton,
                },
            },
            new Separator(),
            SettingRows.SettingRow("自动下载更新", "有新版本时在后台下载，安装前会先询问。", _autoUpdate));

        // Read only here and in its own handler. LoadFields does not touch this switch, so OnShown
        // does not refresh it.
        var integration = new ToggleSwitch { IsChecked = FirefoxBridge.IsRegistered };
        integration.IsCheckedChanged += async (_, _) =>
        {
            if (_loading) return;
            // Synchronous, unlike the start-at-login call. The Task.Yield below is what makes this
            // handler async.
            string? error = _shell.SetFirefoxIntegration(integration.IsChecked ?? false);
            if (error is not null) Fail(error);
            // As for start at login: flip the switch back only once its own change event is over.
            await Task.Yield();
            Load(() => integration.IsChecked = FirefoxBridge.IsRegistered);
        };

        // Opens the install directory.
        var openDir = Ui.Button(AppIcons.Of(IconKind.FolderOpen), "打开扩展文件夹",
            () =>
            {
                try
                {
                    // Shell execution opens the folder in the system file browser. Process.Start
                    // can return null, hence ?., and the handle is disposed straight away because
                    // nothing tracks it.
                    Process.Start(new ProcessStartInfo { FileName = AppContext.BaseDirectory, UseShellExecute = true })?.Dispose();
                }
                catch (Win32Exception)
                {
                    // Only Win32Exception is turned into a status message; any other exception
                    // propagates from the click.
                    Fail("无法打开 LorbeLia 安装目录。");
                }
            });
        // Hide the row when the bundled extension archive is absent.
        openDir.IsVisible = File.Exists(Path.Combine(AppContext.BaseDirectory, "LorbeLia-Firefox.zip"));

        var browserExtension = Section("浏览器扩展", null,
            SettingRows.SettingRow("Firefox 本机连接", "允许 Firefox 扩展匹配当前网站。每次填充密码或保存前均在 LorbeLia 确认。", integration),
            SettingRows.SettingRow("Firefox 临时安装包", "在 about:debugging → 此 Firefox 中选择「临时载入附加组件」，再选 LorbeLia-Firefox.zip。",
                openDir));

        _aboutVersion = Ui.Text("", "body");
        _aboutDevice = Ui.Text("", "body");
        var about = Section("关于", null,
            AboutRow("版本", _aboutVersion),
            AboutRow("设备名称", _aboutDevice));

        // Card order in this list is the on-screen order, top to bottom.
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Classes = { "page" },
                MaxWidth = 820,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    // Changes are persisted immediately.
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            // green: a success state, not body colour.
                            Ui.Icon(AppIcons.Of(IconKind.CloudDone), 14)
                                .With(i => i[!Icon.ForegroundProperty] = i.GetResourceObservable("Lumen.Brush.Success").ToBinding()),
                            Ui.Text("更改会自动保存", "caption", "tertiary"),
                        },
                    },
                    privacy,
                    new AccountSettingsCard(shell),
                    new VaultSyncSettingsCard(shell),
                    appearance,
                    notifications,
                    new SshSettingsCard(shell),
                    new AgentSettingsCard(shell),
                    browserExtension,
                    update,
                    about,
                },
            },
        };

        // Lets update progress and device name change while the page is open, without the user
        // leaving and returning.
        _shell.StateChanged += RefreshLive;
        // Rebuilt on theme changes because the selected ring depends on the current accent. The
        // theme selector follows the mode itself, as the header's toggle saves its choice later.
        ThemeManager.Changed += (_, _) =>
        {
            RebuildAccents();
            // Light maps to 1 and Dark to 2; anything else maps to 0, including a null application
            // or variant. Load stops OnThemeChanged from saving the mode a second time.
            Load(() => _theme.SelectedIndex = Application.Current?.RequestedThemeVariant?.Key switch { "Light" => 1, "Dark" => 2, _ => 0 });
        };

        // Runs after every handler is attached, but inside Load, so filling the initial values
        // saves nothing.
        LoadFields();
        RefreshLive();
    }

    /// <summary>
    /// Rows are appended in argument order. The cast is sound because Content was set to a
    /// StackPanel just above.
    /// </summary>
    private static Card Section(string title, string? description, params Control[] rows)
    {
        var card = new Card
        {
            Header = title,
            Description = description,
            Content = new StackPanel { Spacing = 10, Margin = new Thickness(0, 6, 0, 0) },
        };
        card.Classes.Add("flat");
        foreach (Control row in rows)
            ((StackPanel)card.Content).Children.Add(row);
        return card;
    }

    /// <summary>
    /// Columns are a fixed 140 for the label, the value stretching, and an optional Auto-width
    /// action. With no action only two columns are used.
    /// </summary>
    private static Grid AboutRow(string label, TextBlock value, Control? action = null)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*,Auto"), MinHeight = 30 };
        grid.Children.Add(Ui.Text(label, "secondary").With(t => t.VerticalAlignment = VerticalAlignment.Center));
        value.VerticalAlignment = VerticalAlignment.Center;
        value.TextWrapping = TextWrapping.NoWrap;
        // Long values such as a device name are cut with an ellipsis instead of widening the row.
        value.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        if (action is not null)
        {
            Grid.SetColumn(action, 2);
            grid.Children.Add(action);
        }
        return grid;
    }

    /// <summary>
    /// The finally clears the flag even if the delegate throws; otherwise every change handler on
    /// the page would stay silent from then on.
    /// </summary>
    private void Load(Action set)
    {
        _loading = true;
        try { set(); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Errors go to the shell's status area as the Error kind rather than to a dialog.
    /// </summary>
    private void Fail(string error) => _shell.ShowStatus(error, StatusKind.Error);

    /// <summary>Re-read everything from prefs each time the page is shown.</summary>
    public void OnShown()
    {
        LoadFields();
        RefreshLive();
    }

    private void LoadFields()
    {
        Load(() =>
        {
            // Stored "light" maps to 1 and "dark" to 2; "system" or any unknown value falls to 0.
            _theme.SelectedIndex = _shell.Prefs.Theme switch { "light" => 1, "dark" => 2, _ => 0 };
            _autoStart.IsChecked = _shell.AutoStartEnabled;
            _notifications.IsChecked = _shell.Prefs.Notifications;
            _preventCapture.IsChecked = _shell.PreventCapture;
            RebuildAccents();
        });
    }

    /// <summary>Re-render the parts that change with app state (update, device), keeping form values.</summary>
    private void RefreshLive() => Load(() =>
    {
        var u = _shell.Update;
        _updateText.Text = UpdateView.Text(u);
        // Only the "update needed" wording stays red.
        _updateText.Classes.Set("danger",
            u.Mandatory && (u.State == "available" || u.State == "ready"));
        _updateButton.Content = UpdateView.ButtonText(u);
        // Disabled when there is nothing to do, and hidden altogether when updates are off.
        _updateButton.IsEnabled = u.ButtonAction != UpdateInfo.Action.None;
        _updateButton.IsVisible = u.Enabled;
        _updateProgress.IsVisible = u.State == "downloading";
        _updateProgress.Value = u.ProgressFraction;
        _autoUpdate.IsEnabled = u.Enabled;
        // Set inside Load, so this does not call SetAutoUpdateAsync.
        _autoUpdate.IsChecked = u.Auto;
        _aboutVersion.Text = BuildInfo.VersionName;
        _aboutDevice.Text = _shell.DeviceName;
    });

    private void OnThemeChanged()
    {
        if (_loading) return;
        // Inverse of the index mapping in LoadFields; index 0 or -1 saves "system".
        string mode = _theme.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" };
        _shell.Prefs.Theme = mode;
        // Prefs are persisted before the mode is applied.
        _shell.Prefs.Save(App.DataDir);
        ThemeManager.SetMode(Appearance.ToMode(mode));
    }

    private void RebuildAccents()
    {
        _accents.Children.Clear();
        // The comparison ignores case, so "#3A7BFF" and "#3a7bff" both mark the same swatch as
        // selected.
        string current = Appearance.CurrentAccentHex(_shell.Prefs);
        foreach ((string name, string hex) in Appearance.Accents)
        {
            bool selected = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(selected ? 2 : 0),
                Child = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 22,
                    Height = 22,
                    Fill = new SolidColorBrush(Color.Parse(hex)),
                },
            };
            // The ring uses the primary text brush resource, so it stays visible against both
            // light and dark backgrounds.
            swatch[!Border.BorderBrushProperty] = swatch.GetResourceObservable("Lumen.Brush.TextPrimary").ToBinding();
            var button = new Button
            {
                Classes = { "ghost" },
                Content = swatch,
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 6, 6),
            };
            ToolTip.SetTip(button, name);
            // Hex value captured for this swatch's click handler.
            string chosen = hex;
            // Saves and applies the accent but does not redraw the swatches itself; the ring moves
            // when RebuildAccents runs again, from ThemeManager.Changed or LoadFields.
            button.Click += (_, _) =>
            {
                _shell.Prefs.Accent = chosen;
                _shell.Prefs.Save(App.DataDir);
                ThemeManager.SetAccent(Color.Parse(chosen));
            };
            _accents.Children.Add(button);
        }
    }

    private async Task UpdateActionAsync()
    {
        // Read before any await, so the action carried out is the one the button offered when it
        // was clicked.
        var action = _shell.Update.ButtonAction;
        // Blocks repeat clicks while the action runs. RefreshLive at the end re-enables the button
        // according to the new state.
        _updateButton.IsEnabled = false;
        if (action == UpdateInfo.Action.Check) _updateText.Text = "正在检查更新…";
        string? error = await _shell.UpdateActionAsync(action);
        if (error is not null)
        {
            // Install failures get a modal alert; check and download failures go to the status
            // area.
            if (action == UpdateInfo.Action.Install)
                await Dialog.AlertAsync("无法安装更新", error, "确定", this);
            else
                Fail(error);
        }
        RefreshLive();
    }
}
