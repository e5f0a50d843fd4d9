/*
 * Builds the SSH agent section of the settings page. Each control writes its change through the
 * shared ShellController, and Render copies the controller's cached SshState and Prefs back into
 * the controls. The _loading flag keeps those copies from being sent back as new writes. Render
 * also lists environment issues worked out from the probed SshEnvFacts, with fix buttons where one
 * applies, while LoadRecentAsync fills the recent-use list. A full refresh runs each time the card
 * is attached; the controller's SshChanged event only triggers a re-render and a reload of the
 * recent list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

internal sealed class SshSettingsCard : Card
{
    /// <summary>
    /// Owns the agent state, the preferences and every settings call; this card keeps no copy of
    /// its own besides _facts.
    /// </summary>
    private readonly ShellController _shell;
    private readonly ToggleSwitch _enable = new();
    private readonly ToggleSwitch _forwarding = new();
    private readonly ComboBox _ttl = new() { MinWidth = 160 };
    private readonly SegmentedControl _notify = new();
    private readonly Icon _stateIcon = new() { Size = 16, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _stateText = Ui.Text("", "medium");
    private readonly TextBlock _keysText = Ui.Text("", "caption", "tertiary");
    private readonly StackPanel _issues = new() { Spacing = 8 };
    private readonly StackPanel _recent = new() { Spacing = 4 };
    private readonly Expander _recentBox;
    /// <summary>
    /// Stays Unknown until the first RefreshAllAsync probe, so Render calls before attaching check
    /// issues against unknown facts.
    /// </summary>
    private SshEnvFacts _facts = SshEnvFacts.Unknown;
    /// <summary>
    /// True only while Render assigns control values, so each change handler returns early instead
    /// of writing the value it was just given.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Tells Avalonia to style this subclass with the Card theme and styles.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Card);

    public SshSettingsCard(ShellController shell)
    {
        _shell = shell;
        Header = "SSH 代理";
        Description = "让 ssh、git、VS Code 直接使用密码库里的 SSH 密钥，私钥不必放在 ~/.ssh。";
        Classes.Add("flat");

        _enable.IsCheckedChanged += async (_, _) =>
        {
            if (_loading) return;
            var error = await _shell.SetSshAgentAsync(_enable.IsChecked == true);
            // A failed call is only reported here; the switch keeps its new position until the
            // next Render.
            if (error is not null) _shell.ShowStatus(error, StatusKind.Error);
        };
        _forwarding.IsCheckedChanged += async (_, _) =>
        {
            if (_loading) return;
            // The forwarding setting is stored as the string "on" or "off".
            var value = _forwarding.IsChecked == true ? "on" : "off";
            var error = await _shell.CallAsync(api => api.SettingsSet("ssh_allow_forwarding", value));
            if (error is not null) _shell.ShowStatus(error, StatusKind.Error);
            // Refreshes the status after the write so the card shows the agent's own view of the
            // setting.
            await _shell.RefreshSshStatusAsync();
        };

        // Bounded preset list. A value set elsewhere is offered as an extra entry so opening
        // this page never rewrites it.
        foreach (var seconds in TtlChoices)
        {
            // The Tag holds the seconds as an int; the handler and Render both find items by this
            // value.
            _ttl.Items.Add(new ComboBoxItem { Content = TtlText(seconds), Tag = seconds });
        }
        _ttl.SelectionChanged += async (_, _) =>
        {
            // Skips the write during Render and for any item whose Tag is not an int.
            if (_loading || _ttl.SelectedItem is not ComboBoxItem item
                || item.Tag is not int seconds) return;
            // Stored as decimal seconds, so the 4-hour choice is written as "14400".
            var error = await _shell.CallAsync(api => api.SettingsSet("ssh_key_ttl_s", seconds.ToString()));
            if (error is not null) _shell.ShowStatus(error, StatusKind.Error);
            await _shell.RefreshSshStatusAsync();
        };

        foreach (var label in new[] { "每个程序首次使用", "每次使用", "不提醒" })
        {
            _notify.Items.Add(new SegmentedItem { Content = label });
        }
        _notify.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // Maps index 1 to "all", 2 to "off" and anything else to "first"; Render applies the
            // reverse mapping.
            _shell.Prefs.SshNotify = _notify.SelectedIndex switch { 1 => "all", 2 => "off", _ => "first" };
            _shell.Prefs.Save(App.DataDir);
        };

        // The action is empty because the real handler needs the selfTest reference, which exists
        // only once Ui.Button has returned.
        var selfTest = Ui.Button(AppIcons.Of(IconKind.CheckCircle), "自检", () => { }, "soft", "sm");
        selfTest.Click += (_, _) => Ui.Busy(selfTest, SelfTestAsync);

        // Three columns: the icon, the stretching status text and the self-test button.
        var state = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        state.Children.Add(_stateIcon);
        var stateText = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(10, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        stateText.Children.Add(_stateText);
        stateText.Children.Add(_keysText);
        Grid.SetColumn(stateText, 1);
        state.Children.Add(stateText);
        Grid.SetColumn(selfTest, 2);
        state.Children.Add(selfTest);

        _recentBox = new Expander { Header = "最近使用", Content = _recent, HorizontalAlignment = HorizontalAlignment.Left };

        var layout = new StackPanel { Spacing = 10, Margin = new Thickness(0, 6, 0, 0) };
        layout.Children.Add(SettingRows.SettingRow("启用 SSH 代理", "监听 Windows ssh 的默认代理地址，不用改任何配置。", _enable));
        layout.Children.Add(state);
        layout.Children.Add(Ui.TextButton("配置 SSH 主机",
            () => SshHostSetupWindow.ShowAsync(_shell.Main!, _shell), "soft", "sm"));
        layout.Children.Add(_issues);
        layout.Children.Add(new Separator());
        layout.Children.Add(SettingRows.SettingRow("密码库锁定后保留钥匙",
            "空闲自动锁定后，钥匙在代理里再留多久。手动锁定、锁屏、睡眠时立即清除。", _ttl));
        layout.Children.Add(SettingRows.SettingRow("允许经 ssh -A 转发使用",
            "转发后，远端机器上的程序也能用你的钥匙签名。不需要就保持关闭。", _forwarding));
        layout.Children.Add(SettingRows.SettingRow("使用提醒", null, _notify));
        layout.Children.Add(_recentBox);
        Content = layout;

        _shell.SshChanged += () =>
        {
            // Events that arrive while detached are ignored, because the attach handler does a
            // full refresh anyway.
            if (IsAttachedToVisualTree()) { Render(); _ = LoadRecentAsync(); }
        };
        // Runs again on every attach, so the environment probe runs again each time the page is
        // shown.
        AttachedToVisualTree += (_, _) => _ = RefreshAllAsync();
        // Fills the controls from the controller's current cached state before any refresh has
        // finished.
        Render();
    }

    /// <summary>
    /// The card counts as attached only when it can find a top-level window.
    /// </summary>
    private bool IsAttachedToVisualTree() => TopLevel.GetTopLevel(this) is not null;

    /// <summary>
    /// Preset lifetimes in seconds: 0, 15 minutes, 1 hour, then 4, 8 and 24 hours.
    /// </summary>
    private static readonly int[] TtlChoices = { 0, 900, 3600, 4 * 3600, 8 * 3600, 24 * 3600 };

    /// <summary>
    /// Uses integer division, so 900 becomes 15 minutes, 14400 becomes 4 hours, and a value such as
    /// 5400 is labelled 1 hour.
    /// </summary>
    private static string TtlText(int seconds) => seconds switch
    {
        < 3600 => seconds == 0 ? "随密码库一起锁" : Strings.SshTtlMinutes(seconds / 60),
        _ => Strings.SshTtlHours(seconds / 3600),
    };

    private async Task RefreshAllAsync()
    {
        // The status is refreshed before the probe so that Render sees both fresh values together.
        await _shell.RefreshSshStatusAsync();
        _facts = await SshEnvProbe.ProbeAsync();
        Render();
        await LoadRecentAsync();
    }

    private void Render()
    {
        var status = _shell.SshState;
        _loading = true;
        _enable.IsChecked = status.Enabled;
        _enable.IsEnabled = status.Supported;
        _forwarding.IsChecked = status.AllowForwarding;
        // When the stored TTL is not a preset, it is appended once as an extra item, so the First
        // lookup below always finds a match.
        if (!_ttl.Items.OfType<ComboBoxItem>().Any(i => i.Tag is int s && s == status.TtlSeconds))
        {
            _ttl.Items.Add(new ComboBoxItem { Content = TtlText(status.TtlSeconds), Tag = status.TtlSeconds });
        }
        // This selection is made while _loading is set, so it never triggers a settings write.
        _ttl.SelectedItem = _ttl.Items.OfType<ComboBoxItem>()
            .First(i => i.Tag is int s && s == status.TtlSeconds);
        _notify.SelectedIndex = _shell.Prefs.SshNotify switch { "all" => 1, "off" => 2, _ => 0 };
        _loading = false;

        // Any state without a case, including the off state, gets the grey "closed" look.
        var (icon, stateLabel, brush) = status.State switch
        {
            "listening" => (IconKind.CheckCircle, "正在运行", "Lumen.Brush.Success"),
            "conflict" => (IconKind.AlertTriangle, "管道被占用", "Lumen.Brush.Warning"),
            "error" => (IconKind.AlertCircle, "启动失败", "Lumen.Brush.Danger"),
            "unsupported" => (IconKind.Info, "此平台不支持", "Lumen.Brush.TextTertiary"),
            _ => (IconKind.Minus, "已关闭", "Lumen.Brush.TextTertiary"),
        };
        _stateIcon.Kind = icon;
        // Binding to the resource observable keeps the colour in step when the theme's brushes
        // change.
        _stateIcon.Bind(Icon.ForegroundProperty, _stateIcon.GetResourceObservable(brush));
        // The pipe name follows the label only when one is reported.
        _stateText.Text = stateLabel + (status.Pipe.Length > 0 ? "  ·  " + status.Pipe : "");
        // ExpiresAt is read as Unix seconds. When not listening, the error text is shown instead,
        // and an empty result hides the line.
        _keysText.Text = status.Listening
            ? Strings.SshStatusKeys(status.KeysLoaded, status.InGrace,
                DateTimeOffset.FromUnixTimeSeconds(status.ExpiresAt))
            : status.Error.Length > 0 ? status.Error : "";
        _keysText.IsVisible = _keysText.Text.Length > 0;

        // The issue list is rebuilt on every Render, so fixed issues disappear.
        _issues.Children.Clear();
        foreach (var issue in SshEnv.Check(_facts, status))
        {
            var row = new InfoBar { Severity = issue.IsWarning ? Severity.Warning : Severity.Info, IsOpen = true, IsClosable = false, Title = issue.Title, Message = issue.Text };
            // The Fix value is checked before the Id, so an issue carrying a git_ssh fix never
            // gets the service button.
            if (issue.Fix == "git_ssh")
            {
                row.Actions = Ui.TextButton("让 Git 使用 Windows OpenSSH", () => _ = FixGitAsync(), "soft", "sm");
            }
            else if (issue.Id == "service")
            {
                row.Actions = Ui.TextButton("停止并禁用该服务…", () => _ = FixServiceAsync(), "soft", "sm");
            }
            _issues.Children.Add(row);
        }
        // Shows the undo row only when the controller reports the current Git ssh setting as its
        // own.
        if (_shell.GitSshIsOurs(_facts))
        {
            _issues.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Ui.Text("Git 现在使用 Windows OpenSSH", "caption", "tertiary")
                        .With(t => t.VerticalAlignment = VerticalAlignment.Center),
                    Ui.TextButton("撤销 Git 设置", () => _ = UndoGitAsync(), "ghost", "sm"),
                },
            });
        }
    }

    private async Task LoadRecentAsync()
    {
        // A failed call and an empty history both show the same placeholder line.
        var result = await _shell.SshCallAsync(api => api.Recent(15));
        _recent.Children.Clear();
        if (!result.Ok || result.Value!.Count == 0)
        {
            _recent.Children.Add(Ui.Text("还没有程序使用过 SSH 钥匙。", "caption", "tertiary"));
            return;
        }
        foreach (var row in result.Value)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            grid.Children.Add(new Ellipse(row.Signed));
            // An empty program name is shown as "?".
            var text = Ui.Text($"{StampText.Local(row.At)}  ·  {(row.ProgramName.Length > 0 ? row.ProgramName : "?")}  ·  {(row.Signed ? Strings.SshUsedText(row) : Strings.SshRefusedText(row))}", "caption", "secondary");
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            _recent.Children.Add(grid);
        }
    }

    private async Task SelfTestAsync()
    {
        var result = await _shell.SshCallAsync(api => api.SelfTest());
        // A failed call shows its own error; a call that works but returns a failed report shows
        // the report's error instead.
        if (!result.Ok) { _shell.ShowStatus(result.Error!, StatusKind.Error); return; }
        var report = result.Value!;
        _shell.ShowStatus(report.Ok ? Strings.SshSelfTestOk(report.Listed) : Strings.SshSelfTestFailed(report.Error),
            report.Ok ? StatusKind.Success : StatusKind.Error);
    }

    private async Task FixGitAsync()
    {
        // This command appears only in the confirmation text; the change itself is made by
        // FixGitSshAsync.
        const string command = "git config --global core.sshCommand C:/Windows/System32/OpenSSH/ssh.exe";
        if (!await VaultUi.ConfirmAsync(this, Strings.SshFixGitText(command), "修改 Git 的全局配置？",
            "让 Git 使用 Windows OpenSSH", warning: false))
        {
            return;
        }
        var error = await _shell.FixGitSshAsync();
        if (error is not null) { _shell.ShowStatus(error, StatusKind.Error); return; }
        _shell.ShowStatus("Git 现在使用 Windows OpenSSH", StatusKind.Success);
        // The full refresh probes again, so the Git issue goes away and the undo row appears.
        await RefreshAllAsync();
    }

    private async Task UndoGitAsync()
    {
        var error = await _shell.UndoGitSshAsync();
        if (error is not null) { _shell.ShowStatus(error, StatusKind.Error); return; }
        _shell.ShowStatus("已撤销 Git 的 ssh 设置", StatusKind.Success);
        await RefreshAllAsync();
    }

    private async Task FixServiceAsync()
    {
        // This text only describes the elevated commands; DisableWindowsSshAgentServiceAsync does
        // the work.
        var text = "将以管理员身份运行：\nsc.exe stop ssh-agent\nsc.exe config ssh-agent start= disabled\n\nWindows 会弹出权限确认。";
        if (!await VaultUi.ConfirmAsync(this, text, "停止 Windows 的 SSH 代理服务？",
            "停止并禁用该服务…", warning: true))
        {
            return;
        }
        var error = await _shell.DisableWindowsSshAgentServiceAsync();
        if (error is not null) { _shell.ShowStatus(error, StatusKind.Error); return; }
        _shell.ShowStatus("服务已停止，正在重新启动 LorbeLia 的代理", StatusKind.Success);
        await RefreshAllAsync();
    }

    /// <summary>Recent rows: the dot encodes outcome before its label is read.</summary>
    private sealed class Ellipse : Border
    {
        /// <summary>
        /// A 7×7 border with corner radius 4 draws as a circle, green when the request was signed
        /// and red when it was refused.
        /// </summary>
        public Ellipse(bool ok)
        {
            Width = 7;
            Height = 7;
            CornerRadius = new CornerRadius(4);
            VerticalAlignment = VerticalAlignment.Center;
            Bind(BackgroundProperty, this.GetResourceObservable(ok ? "Lumen.Brush.Success" : "Lumen.Brush.Danger"));
        }
    }
}
