using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

/// <summary>Imports SSH private key files, or a pasted key, into the vault (ssh.inspect, then ssh.import).</summary>
internal sealed class SshImportWindow
{
    private readonly ShellController _shell;
    private readonly string _groupId;
    private readonly VaultWindow _window;
    private readonly StackPanel _list = new() { Spacing = 8 };
    private readonly TextBox _paste = new()
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MinHeight = 72, MaxHeight = 140, FontSize = 12,
        PlaceholderText = "也可以把私钥文本粘贴到这里（-----BEGIN … PRIVATE KEY-----）", Classes = { "mono" },
    };
    private readonly CheckBox _agent = new() { Content = "导入后提供给 SSH 代理", IsChecked = true };
    private readonly TextBlock _summary = Ui.Text("选择私钥文件，或粘贴私钥文本。", "secondary");
    private readonly InfoBar _error = new() { Severity = Severity.Error, IsOpen = false };
    private readonly Button _import, _close;
    private readonly List<Row> _rows = [];
    private int _importedCount;

    private SshImportWindow(ShellController shell, string groupId)
    {
        _shell = shell;
        _groupId = groupId;
        _import = DialogKit.Btn("导入", 96, "primary");
        _import.Click += (_, _) => Ui.Busy(_import, ImportAsync);
        _close = DialogKit.Btn("取消", 88);
        _close.IsCancel = true;
        var pick = Ui.Button(AppIcons.Of(Lumen.UI.Icons.IconKind.FilesFolder), "选择私钥文件…", () => _ = PickAsync(), "soft");

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(DialogKit.Text("私钥会加密保存在密码库里，原文件不会被改动或删除。", "caption", "secondary"));
        body.Children.Add(pick);
        body.Children.Add(_summary);
        body.Children.Add(_list);
        body.Children.Add(_paste);
        body.Children.Add(_agent);
        body.Children.Add(_error);
        var dock = new DockPanel();
        var buttons = DialogKit.ButtonRow(_close, _import);
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(buttons);
        dock.Children.Add(new ScrollViewer { Content = body, Padding = new Thickness(0, 0, 8, 0) });
        _window = DialogKit.Create(shell, "导入 SSH 密钥", 600, dock, 560);
        _close.Click += (_, _) => _window.Close();
        // Passphrases are wiped as soon as the window closes.
        _window.Closed += (_, _) => { foreach (var r in _rows) r.Pass.Text = ""; _paste.Text = ""; };
    }

    /// <summary>Returns how many keys were imported; <paramref name="paths"/> pre-fills the file list.</summary>
    public static async Task<int> ShowAsync(Window? owner, ShellController shell, string groupId, IReadOnlyList<string>? paths = null)
    {
        var w = new SshImportWindow(shell, groupId);
        w._window.Opened += async (_, _) =>
        {
            foreach (var path in paths ?? []) await w.AddAsync(SshSource.File(path), Path.GetFileName(path));
        };
        await w._window.ShowModalAsync(owner);
        return w._importedCount;
    }

    private async Task PickAsync()
    {
        foreach (var path in await Ui.PickFilesAsync(_window, "选择 SSH 私钥文件"))
            if (!_rows.Any(r => r.Source.Path == path)) await AddAsync(SshSource.File(path), Path.GetFileName(path));
    }

    private async Task AddAsync(SshSource source, string name)
    {
        var row = new Row { Source = source, Name = name };
        var r = await _shell.SshCallAsync(a => a.Inspect(source));
        if (r.Ok) row.Info = r.Value;
        else { row.Status = r.Error; row.StatusKind = "danger"; }
        _rows.Add(row);
        Render();
    }

    private void Render()
    {
        _list.Children.Clear();
        foreach (var row in _rows) _list.Children.Add(RenderRow(row));
        _summary.Text = _rows.Count == 0 ? "选择私钥文件，或粘贴私钥文本。" : $"共 {_rows.Count} 把私钥。";
    }

    private Control RenderRow(Row row)
    {
        SshUi.Detach(row.Pass);
        var facts = new List<string>();
        if (row.Info is { } i)
        {
            facts.Add(Strings.SshFormatName(i.Format));
            if (i.TypeText.Length > 0) facts.Add(i.TypeText);
            if (i.Fingerprint.Length > 0) facts.Add(SshText.ShortFingerprint(i.Fingerprint));
            if (i.Comment.Length > 0) facts.Add(i.Comment);
        }
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(row.Name, "medium"));
        if (facts.Count > 0)
            text.Children.Add(Ui.Text(string.Join("  ·  ", facts), "caption", "tertiary").With(t => t.TextTrimming = TextTrimming.CharacterEllipsis));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(text);
        // A result from this window comes first, then a key that is already in the vault.
        var badge = row.Done ? SshUi.Badge(row.Status, row.StatusKind)
            : row.Info?.InVault.Count > 0 ? SshUi.Badge("已在密码库", "") : null;
        if (badge is not null) { Grid.SetColumn(badge, 1); grid.Children.Add(badge); }
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(grid);
        if (!row.Done && row.Status.Length > 0)
            stack.Children.Add(Ui.Text(row.Status, "caption", row.StatusKind));
        // The passphrase box shows for encrypted keys until they are imported.
        if (row.Info is { NeedsPassphrase: true } && !row.Done)
            stack.Children.Add(row.Pass.With(p => { p.HorizontalAlignment = HorizontalAlignment.Left; p.Width = 260; }));
        return SshUi.Block(stack, 10);
    }

    private async Task ImportAsync()
    {
        _error.IsOpen = false;
        var pasted = (_paste.Text ?? "").Trim();
        if (pasted.Length > 0)
        {
            // Pasted text becomes a row of its own, so an encrypted one can be given its passphrase.
            await AddAsync(SshSource.Pasted(pasted), "粘贴的私钥");
            _paste.Text = "";
            if (_rows[^1].Info is { NeedsPassphrase: true }) return;
        }
        var todo = _rows.Where(r => !r.Done && r.Info is not null && r.Info.InVault.Count == 0).ToList();
        if (todo.Count == 0) { _error.Message = "没有可以导入的私钥。"; _error.IsOpen = true; return; }
        var agent = _agent.IsChecked == true;
        int failed = 0;
        foreach (var row in todo)
        {
            var pass = row.Pass.Text ?? "";
            if (row.Info!.NeedsPassphrase && pass.Length == 0) { row.Status = "请输入这把密钥的口令。"; row.StatusKind = "warning"; failed++; continue; }
            var title = row.Info.Comment.Length > 0 ? row.Info.Comment : row.Source.Path.Length > 0 ? row.Name : "SSH 密钥";
            var attachment = row.Source.Path.Length > 0 ? row.Name : "";
            var r = await _shell.SshCallAsync(a => a.Import(row.Source, pass, title, _groupId, agent, attachment));
            if (r.Ok) { row.Done = true; row.Status = "已导入"; row.StatusKind = "success"; row.Pass.Text = ""; _importedCount++; }
            else if (r.Code == "SSH_KEY_DUPLICATE") { row.Done = true; row.Status = "已在密码库"; row.StatusKind = ""; }
            else { row.Status = r.Error; row.StatusKind = "danger"; failed++; }
        }
        Render();
        _summary.Text = Strings.SshMigrateDone(_importedCount, failed);
        if (_importedCount > 0) await _shell.RefreshSshStatusAsync();
        if (_importedCount > 0) _close.Content = "完成";
    }

    /// <summary>One key file or pasted key; its passphrase box lives as long as the window.</summary>
    private sealed class Row
    {
        public required SshSource Source;
        public required string Name;
        public SshInspect? Info;
        public readonly TextBox Pass = SshUi.Passphrase("口令");
        public string Status = "", StatusKind = "";
        public bool Done;
    }
}
