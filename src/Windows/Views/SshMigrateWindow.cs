/*
 * Builds a modal dialog that finds existing OpenSSH private keys and SSH config hosts, imports the
 * keys the user checks into the vault, and then offers to move files that pass every check to the
 * recycle bin. ShowAsync opens the window, and its Opened event starts ScanAsync, which creates
 * one Row per scanned key and renders the list. ImportAsync backs up the vault, turns on the agent
 * if needed, imports each checked row, writes its .pub, runs a self-test and computes a recycle
 * decision per row. RenderRecycle and RecycleAsync then act on those decisions. All steps share
 * _rows and the one-way _imported flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

#nullable enable

namespace LorbeLia.Windows.Views;

// 把 ~/.ssh 下已有的 OpenSSH 私钥导入密码库；导入后可选择把通过检查的私钥文件移到回收站。
internal sealed class SshMigrateWindow
{
    private readonly ShellController _shell;
    private readonly VaultWindow _window;
    /// <summary>
    /// _list holds one block per Row and is rebuilt by Render; _recycle holds the recycle section,
    /// which stays hidden until RenderRecycle finds candidates.
    /// </summary>
    private readonly StackPanel _list, _recycle;
    private readonly TextBlock _summary;
    private readonly Expander _config;
    private readonly InfoBar _info, _error;
    /// <summary>
    /// Rows keep scan order, and their controls survive every re-render, so checkbox and passphrase
    /// state is not lost when the list is rebuilt.
    /// </summary>
    private readonly List<Row> _rows = [];
    private readonly Button _import, _recycleButton, _close;
    /// <summary>
    /// Set once, after the import loop finishes; from then on the import button is hidden and
    /// passphrase boxes are no longer rendered.
    /// </summary>
    private bool _imported;

    private SshMigrateWindow(ShellController shell)
    {
        _shell = shell;
        _list = new() { Spacing = 8 };
        _recycle = new() { Spacing = 8, IsVisible = false };
        _summary = Ui.Text("正在读取 SSH 配置并查找私钥…", "secondary");
        _config = new() { IsVisible = false, HorizontalAlignment = HorizontalAlignment.Stretch };
        _info = new() { Severity = Severity.Info, IsOpen = false, IsClosable = false };
        _error = new() { Severity = Severity.Error, IsOpen = false };
        _import = DialogKit.Btn("导入选中的密钥", 120, "primary");
        _recycleButton = DialogKit.Btn("把可以安全删除的私钥文件移到回收站", 0, "danger-soft");
        _close = DialogKit.Btn("取消", 88);
        _import.IsEnabled = false;
        _import.Click += (_, _) => Ui.Busy(_import, ImportAsync);
        _recycleButton.IsVisible = false;
        _recycleButton.Click += (_, _) => Ui.Busy(_recycleButton, RecycleAsync);
        _close.IsCancel = true;
        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(DialogKit.Text("导入后 ssh 通过 LorbeLia 的代理使用这些钥匙。私钥文件默认保留；只有确认一切正常、且没有别的程序直接读取它时，才可以选择移到回收站。", "caption", "secondary").With(t => { t.TextWrapping = TextWrapping.Wrap; }));
        body.Children.Add(_summary);
        body.Children.Add(_config);
        body.Children.Add(_info);
        body.Children.Add(_list);
        body.Children.Add(_recycle);
        body.Children.Add(_error);
        var dock = new DockPanel();
        var buttons = DialogKit.ButtonRow(_close, _recycleButton, _import);
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(buttons);
        dock.Children.Add(new ScrollViewer { Content = body, Padding = new Thickness(0, 0, 8, 0) });
        // _close gets its Click handler only after this line, because the handler needs _window.
        _window = DialogKit.Create(shell, "把 ~/.ssh 的密钥移进密码库", 700, dock, 640, false);
        _close.Click += (_, _) => _window.Close();
        // 密钥口令留在可见的文本框里；窗口一关立刻抹掉，不能等垃圾回收。
        _window.Closed += (_, _) => { foreach (var r in _rows) r.Pass.Text = ""; };
    }

    public static async Task ShowAsync(Window owner, ShellController shell)
    {
        var w = new SshMigrateWindow(shell);
        // The scan starts only once the window is open, so the dialog first shows the "reading"
        // summary; the scan task is not awaited here.
        w._window.Opened += (_, _) => _ = w.ScanAsync();
        await w._window.ShowModalAsync(owner);
    }

    private async Task ScanAsync()
    {
        var scan = await _shell.SshCallAsync(a => a.Scan(""));
        // On failure the error replaces the summary and no rows are added, so the import button
        // keeps the disabled state set in the constructor.
        if (!scan.Ok) { _summary.Text = scan.Error; return; }
        _summary.Text = Strings.SshMigrateFound(scan.Value.Items.Count, scan.Value.Dir);
        RenderConfig(scan.Value);
        foreach (var item in scan.Value.Items)
        {
            var row = new Row { Item = item };
            row.Pick.IsChecked = SshMigration.SelectByDefault(item);
            // A row can start checked yet be disabled, for example an importable key already in
            // the vault; the default check comes from SelectByDefault, but editing needs both
            // conditions.
            row.Pick.IsEnabled = SshMigration.CanImport(item) && !item.InVaultAlready;
            row.Pick.IsCheckedChanged += (_, _) => UpdateButtons();
            _rows.Add(row);
        }
        // The info bar appears only when there is at least one key and the agent is off, because
        // ImportAsync turns the agent on.
        if (!_shell.SshState.Listening && _rows.Count > 0)
        {
            _info.Message = "SSH 代理还没开。迁移会顺便打开它。";
            _info.IsOpen = true;
        }
        Render();
        UpdateButtons();
    }

    private void RenderConfig(SshScan scan)
    {
        var inside = new StackPanel { Spacing = 8 };
        // Every config line wraps, so long aliases or paths stay inside the dialog width.
        void AddLine(StackPanel target, string line, string style) => target.Children.Add(Ui.Text(line, style).With(t => t.TextWrapping = TextWrapping.Wrap));
        if (scan.ConfigPartial) AddLine(inside, "部分 SSH 配置无法读取或超出扫描范围。", "caption");
        if (scan.ConfigHosts.Count == 0) AddLine(inside, "没有找到明确命名的 Host 条目。", "caption");
        else AddLine(inside, "下方显示配置文件中声明的值。把对应私钥导入密码库并启用代理后，可继续用 ssh 主机别名连接。OpenSSH 会按原配置选择密钥和代理。", "caption");
        foreach (var host in scan.ConfigHosts)
        {
            var group = new StackPanel { Spacing = 3 };
            AddLine(group, string.Join("、", host.Aliases), "medium");
            // Empty HostName, User or Port values are left out, so a host shows only what its
            // config declares.
            if (host.HostName.Length > 0) AddLine(group, "HostName " + host.HostName, "caption");
            if (host.User.Length > 0) AddLine(group, "User " + host.User, "caption");
            if (host.Port.Length > 0) AddLine(group, "Port " + host.Port, "caption");
            foreach (var identity in host.IdentityFiles) AddLine(group, "IdentityFile " + identity, "caption");
            inside.Children.Add(SshUi.Block(group, 10));
        }
        _config.Header = Strings.SshConfigTitle(scan.ConfigHosts.Count);
        _config.Content = inside;
        // The expander opens itself when part of the config could not be read, or when no keys
        // were found but hosts exist. For example, 0 keys and 3 hosts opens it, while 2 keys and 3
        // hosts with a complete read leaves it collapsed.
        _config.IsExpanded = scan.ConfigPartial || (scan.Items.Count == 0 && scan.ConfigHosts.Count > 0);
        _config.IsVisible = true;
    }

    private void UpdateButtons()
    {
        // Import is possible only before the first import and while at least one row is checked.
        _import.IsEnabled = !_imported && _rows.Any(r => r.Pick.IsChecked == true);
        _import.IsVisible = !_imported;
    }

    private void Render()
    {
        _list.Children.Clear();
        foreach (var row in _rows) _list.Children.Add(RenderRow(row));
    }

    private Control RenderRow(Row row)
    {
        var item = row.Item;
        // Pick and Pass belong to the Row and are reused on every render, so they must leave their
        // previous parent before joining a new grid; an Avalonia control can have only one visual
        // parent.
        SshUi.Detach(row.Pick);
        SshUi.Detach(row.Pass);
        var body = new StackPanel { Spacing = 2, Margin = new Thickness(6, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Ui.Text(item.Name, "medium"));
        var facts = new List<string> { Strings.SshFormatName(item.Format) };
        if (item.TypeText.Length > 0) facts.Add(item.TypeText);
        if (item.Fingerprint.Length > 0) facts.Add(SshText.ShortFingerprint(item.Fingerprint));
        if (item.Encrypted) facts.Add("需要口令");
        body.Children.Add(Ui.Text(string.Join("  ·  ", facts), "caption", "tertiary").With(t => t.TextTrimming = TextTrimming.CharacterEllipsis));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(row.Pick);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        // The badge is chosen in priority order: the status set by ImportAsync, then "already in
        // vault", then a scan problem shown as skipped, otherwise no badge.
        Badge? badge = row.Status.Length > 0 ? SshUi.Badge(row.Status, row.StatusKind)
            : item.InVaultAlready ? SshUi.Badge("已在密码库", "")
            : item.Problem.Length > 0 ? SshUi.Badge("跳过", "danger") : null;
        if (badge is not null) { Grid.SetColumn(badge, 2); grid.Children.Add(badge); }
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(grid);
        // Notes containing that marker text get the warning style; all other notes use tertiary.
        foreach (var note in SshMigration.Notes(item))
            stack.Children.Add(Ui.Text(note, "caption", note.Contains("直接") ? "warning" : "tertiary")
                .With(t => { t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(30, 0, 0, 0); }));
        // The passphrase box appears only for encrypted keys that can still be picked before
        // import.
        if (item.Encrypted && !_imported && row.Pick.IsEnabled)
            stack.Children.Add(row.Pass.With(p => { p.Margin = new Thickness(30, 0, 0, 0); p.HorizontalAlignment = HorizontalAlignment.Left; p.Width = 260; }));
        return SshUi.Block(stack, 10);
    }

    private async Task ImportAsync()
    {
        _error.IsOpen = false;
        // 写入库之前先备份；备份失败就放弃。
        var backup = await _shell.VaultCallAsync(a => a.BackupNow());
        if (!backup.Ok) { _error.Message = backup.Error; _error.IsOpen = true; return; }
        // If the agent cannot be started, the error is shown but the import still goes ahead.
        if (!_shell.SshState.Listening)
        {
            var failure = await _shell.SetSshAgentAsync(true);
            if (failure is not null) { _error.Message = failure; _error.IsOpen = true; }
        }
        // Duplicates count toward neither counter. With three checked rows, one new, one duplicate
        // and one failed, the summary reports ok=1 and skipped=1.
        var ok = 0;
        var skipped = 0;
        // Selection follows IsChecked alone, so a checked row is imported whether or not its
        // checkbox is enabled.
        foreach (var row in _rows.Where(r => r.Pick.IsChecked == true))
        {
            var item = row.Item;
            var pass = row.Pass.Text ?? "";
            var title = item.Comment.Length > 0 ? item.Comment : item.Name;
            var result = await _shell.SshCallAsync(a => a.Import(SshSource.File(item.Path), pass, title, "", true, item.Name, false));
            // A duplicate keeps going with the existing id. Any other failure clears the
            // passphrase, replaces a message longer than 18 characters with a short label that
            // fits the badge, and skips the .pub step.
            if (!result.Ok)
            {
                // 重复不算失败：密钥已经在库里，照常写 .pub。
                if (result.Code == "SSH_KEY_DUPLICATE") { row.ImportedId = result.DuplicateId; row.Status = "已在密码库"; row.StatusKind = ""; }
                else { row.Pass.Text = ""; row.Status = result.Error.Length > 18 ? "失败" : result.Error; row.StatusKind = "danger"; skipped++; continue; }
            }
            else
            {
                row.ImportedId = result.Value.Id;
                row.ImportedFp = result.Value.Fingerprint;
                row.Status = "已导入"; row.StatusKind = "success"; ok++;
            }
            // The passphrase is also cleared after a success or a duplicate, so no typed
            // passphrase remains once its row is handled.
            row.Pass.Text = "";
            // 把库里规范化过的公钥写进旁边的 .pub；失败不影响导入本身。
            var id = row.ImportedId;
            // The id is copied to a local before the lambda captures it. An empty PubState marks a
            // failed .pub write, and CanRecycle receives it.
            var pub = await _shell.SshCallAsync(a => a.WritePub(item.PubPath, id));
            row.PubState = pub.Ok ? pub.Value : "";
        }
        _imported = true;
        // Disabling every pick also stops the next Render from showing passphrase boxes.
        foreach (var row in _rows) row.Pick.IsEnabled = false;
        _summary.Text = Strings.SshMigrateDone(ok, skipped);
        UpdateButtons();
        await Task.Delay(400);
        var selfTest = await _shell.SshCallAsync(a => a.SelfTest());
        // If the self-test fails, no fingerprint counts as available to the agent.
        var available = selfTest.Ok ? selfTest.Value.Fingerprints : [];
        foreach (var row in _rows.Where(r => r.ImportedId.Length > 0))
        {
            // Duplicates never set ImportedFp, so they fall back to the fingerprint found during
            // the scan.
            var fingerprint = row.ImportedFp.Length > 0 ? row.ImportedFp : row.Item.Fingerprint;
            row.Recycle = SshMigration.CanRecycle(row.Item, fingerprint, row.PubState, available.ToHashSet());
        }
        Render();
        RenderRecycle();
        // After an import, the cancel button becomes the finish button.
        _close.Content = "完成";
        await _shell.RefreshSshStatusAsync();
    }

    private void RenderRecycle()
    {
        _recycle.Children.Clear();
        // Only rows that ImportAsync gave a decision appear, which means rows with an ImportedId.
        var candidates = _rows.Where(r => r.Recycle is not null).ToList();
        if (candidates.Count == 0) return;
        _recycle.Children.Add(Ui.Text("把可以安全删除的私钥文件移到回收站", "subtitle"));
        _recycle.Children.Add(Ui.Text("只列出通过全部检查的文件；回收站里还能还原。", "caption", "tertiary"));
        foreach (var row in candidates)
        {
            var panel = new StackPanel { Spacing = 2 };
            SshUi.Detach(row.RecyclePick);
            // An allowed file gets an unchecked box; a blocked file is listed as kept, with each
            // blocker on its own line.
            if (row.Recycle!.Allowed)
            {
                row.RecyclePick.IsChecked = false;
                // A TextBlock shows the path as it is; as plain content "_" would be an access-key mark.
                row.RecyclePick.Content = new TextBlock { Text = row.Item.Path };
                // The shared recycle button is enabled whenever any row's recycle box is checked.
                row.RecyclePick.IsCheckedChanged += (_, _) => _recycleButton.IsEnabled = _rows.Any(r => r.RecyclePick.IsChecked == true);
                panel.Children.Add(row.RecyclePick);
            }
            else
            {
                panel.Children.Add(Ui.Text(row.Item.Path + "  ·  保留", "medium"));
                foreach (var blocker in row.Recycle.Blockers)
                    panel.Children.Add(Ui.Text(blocker, "caption", "tertiary").With(t => { t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(12, 0, 0, 0); }));
            }
            _recycle.Children.Add(panel);
        }
        _recycle.IsVisible = true;
        // The button appears only if at least one file may be moved, and it starts disabled until
        // a box is checked.
        var any = candidates.Any(r => r.Recycle!.Allowed);
        _recycleButton.IsVisible = any;
        _recycleButton.IsEnabled = false;
        if (!any) _recycle.Children.Add(Ui.Text("没有可以安全移走的文件，私钥文件都保留在原处。", "caption", "secondary"));
    }

    private async Task RecycleAsync()
    {
        // The Allowed check is repeated here, so only files that passed the checks can be moved
        // even if other boxes were touched.
        var picked = _rows.Where(r => r.Recycle?.Allowed == true && r.RecyclePick.IsChecked == true).ToList();
        if (picked.Count == 0) return;
        // The confirmation lists the chosen paths one per line; declining leaves every file
        // untouched.
        if (!await VaultUi.ConfirmAsync(_window, string.Join("\n", picked.Select(r => r.Item.Path)),
            "把可以安全删除的私钥文件移到回收站", "把可以安全删除的私钥文件移到回收站", true)) return;
        var moved = 0;
        foreach (var row in picked)
        {
            var path = row.Item.Path;
            // Each move runs on a worker thread so the dialog stays responsive. A failed move
            // leaves its box enabled and checked, so it can be tried again.
            if (await Task.Run(() => RecycleBin.Move(path)))
            {
                moved++;
                row.RecyclePick.IsEnabled = false;
                row.RecyclePick.IsChecked = false;
            }
        }
        _recycleButton.IsEnabled = false;
        // The status is a warning if any move failed. For example, 2 moved out of 3 picked gives a
        // warning, and 3 of 3 gives success.
        _shell.ShowStatus(Strings.SshMigrateRecycled(moved), moved == picked.Count ? StatusKind.Success : StatusKind.Warning);
    }

    /// <summary>
    /// Holds one scanned key together with its controls and everything ImportAsync learns about it.
    /// The controls are created once per row, which is why rendering detaches them first.
    /// </summary>
    private sealed class Row
    {
        public required SshScanItem Item;
        public readonly CheckBox Pick = new() { VerticalAlignment = VerticalAlignment.Center };
        public readonly TextBox Pass = SshUi.Passphrase("口令");
        public string Status = "";
        public string StatusKind = "";
        public string ImportedId = "", ImportedFp = "", PubState = "";
        /// <summary>
        /// Stays null until ImportAsync decides it, and only rows with an ImportedId get a
        /// decision.
        /// </summary>
        public RecycleDecision? Recycle;
        public readonly CheckBox RecyclePick = new() { VerticalAlignment = VerticalAlignment.Center };
    }
}
