/*
 * Builds the diagnostics page. It has status cards for the core and the vault, a read-only report
 * box, and buttons to refresh, open the log or data folder, and copy the report. The cards are
 * filled from `ShellController` state at construction, on every `StateChanged`, and at the start
 * of each reload. The report is fetched through `CallAsync` when the page is shown or refreshed.
 * It is formatted by `DiagnosticsText.Build`, or replaced by an error message, and cached in
 * `_text`, which is the exact text the copy button places on the clipboard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using LorbeLia.Windows.Update;
using System.Text.Json;

namespace LorbeLia.Windows.Views;

/// <summary>诊断页。复制出去的内容不含密码、密钥或条目。</summary>
internal sealed class DiagnosticsPage : UserControl
{
    private readonly ShellController _shell;
    private readonly TextBox _report;
    private readonly StatCard _core;
    private readonly StatCard _vault;
    private readonly Button _copy;
    /// <summary>
    /// An empty string means no report has been loaded yet; `CopyAsync` relies on this to decide
    /// whether to load first.
    /// </summary>
    private string _text = "";

    public DiagnosticsPage(ShellController shell)
    {
        _shell = shell;

        // The star column gives the explanatory text all remaining width, while the Auto column
        // (column 1) sizes the button row to its content on the right.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(Ui.Text("遇到问题时，把下面的报告复制给开发者。报告不含密码、密钥或条目内容。", "secondary")
            .With(t => t.VerticalAlignment = VerticalAlignment.Center));
        _copy = Ui.Button(AppIcons.Of(IconKind.Copy), "复制诊断信息", () => _ = CopyAsync(), "primary");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(Ui.Button(AppIcons.Of(IconKind.Refresh), "刷新", () => _ = ReloadAsync()));
        actions.Children.Add(Ui.Button(AppIcons.FolderOpen, "打开日志文件夹",
            () => Tell(_shell.OpenFolder(AppLog.LogDirectory))));
        actions.Children.Add(Ui.Button(AppIcons.Of(IconKind.Folder), "打开数据文件夹",
            () => Tell(_shell.OpenFolder(App.DataDir))));
        actions.Children.Add(_copy);
        Grid.SetColumn(actions, 1);
        head.Children.Add(actions);

        _core = new StatCard { Label = "核心", Icon = IconKind.Server };
        _vault = new StatCard { Label = "密码库", Icon = IconKind.Lock };
        // Two equal star columns with a fixed 16-unit gap between them. `_core` stays in the
        // default column 0 and `_vault` is placed in column 2.
        var stats = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        stats.Children.Add(_core);
        Grid.SetColumn(_vault, 2);
        stats.Children.Add(_vault);

        _report = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 300,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        _report.Classes.Add("code");

        var report = new Card { Header = "诊断报告", Description = "版本、SSH 代理与更新状态。", Content = _report };
        report.Classes.Add("flat");

        Content = new ScrollViewer
        {
            Content = new StackPanel { Classes = { "page" }, Children = { head, stats, report } },
        };

        shell.StateChanged += UpdateSummary;
        // Fills the cards immediately, so they are correct before the first state change arrives.
        UpdateSummary();
    }

    /// <summary>
    /// Because this is `async void`, the caller cannot await it, and an exception from
    /// `ReloadAsync` is raised on the synchronization context instead of being returned.
    /// </summary>
    public async void OnShown() => await ReloadAsync();

    /// <summary>
    /// `OpenFolder` reports problems as a string, where null means success; only a non-null message
    /// reaches the status bar, as an error.
    /// </summary>
    private void Tell(string? error)
    {
        if (error != null) _shell.ShowStatus(error, StatusKind.Error);
    }

    private void UpdateSummary()
    {
        _core.Value = _shell.CoreRunning ? "运行中" : "未启动";
        _core.Caption = Strings.AboutVersion(BuildInfo.VersionName);
        _vault.Value = _shell.VaultUnlocked ? "已解锁" : "已锁定";
        _vault.Caption = _shell.DeviceName;
    }

    private async Task ReloadAsync()
    {
        UpdateSummary();
        var (data, error) = await _shell.CallAsync(a => a.Diagnostics());

        // On failure the cached text becomes the error message, so a later copy hands that message
        // out. On success the report is stamped with the local time of this read.
        _text = error != null
            ? $"暂时无法读取诊断信息\n{error}"
            : DiagnosticsText.Build(data, BuildInfo.VersionName, DateTimeOffset.Now);
        _report.Text = _text;
    }

    private async Task CopyAsync()
    {
        // The first check loads a report when none exists yet. The second stops silently, with no
        // status shown, only if the text is still empty after loading.
        if (_text.Length == 0) await ReloadAsync();
        if (_text.Length == 0) return;

        // `CopyTextAsync` returns false when the clipboard write fails, and the status shown
        // depends on that result.
        bool ok = await _shell.CopyTextAsync(_text);
        _shell.ShowStatus(ok ? "诊断信息已复制" : "无法写入剪贴板（可能被其他程序占用），请稍后重试。",
            ok ? StatusKind.Success : StatusKind.Error);
    }
}
