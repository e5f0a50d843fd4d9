using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using LorbeLia.Windows;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>备份与恢复：自动快照的时间线、立即备份、验证，以及带差异预览的恢复。</summary>
internal static class BackupsWindow
{
    private const string UndoNote = "恢复之前程序会先给当前库拍一张快照，所以恢复本身也可以撤销（在列表里选“恢复之前”的那一张再恢复一次）。";

    /// <summary>True when a restore ran.</summary>
    public static async Task<bool> ShowAsync(Window? owner, MacController shell)
    {
        var restored = false;
        var list = new ListBox { Height = 260 };
        list.ItemTemplate = new FuncDataTemplate<BackupRow>((row, _) =>
            row is null ? new Panel() : Columns(row.TimeText, row.ReasonText, row.SizeText, false));
        var empty = DialogKit.Text("还没有备份。", VaultUi.MutedBrush, top: 8);
        empty.IsVisible = false;
        var status = DialogKit.Text("", top: 8);
        var now = DialogKit.Btn("立即备份");
        var verify = DialogKit.Btn("验证");
        var preview = DialogKit.Btn("预览差异");
        var close = DialogKit.Btn("关闭", 90);
        var body = Ui.Column(0,
            DialogKit.Text("备份与恢复", size: 18, bold: true),
            DialogKit.Text("每次保存、删除、导入、恢复或改主密码之前，程序都会自动拍一张加密快照（保留最近 20 张，加上每天、每周各一张）。快照用拍摄当时的主密码加密。", VaultUi.MutedBrush, 12, top: 4),
            DialogKit.Text(UndoNote, VaultUi.NoteBrush, 12, top: 6, bottom: 10),
            Ui.With(Ui.Row(now, verify, preview), r => r.Spacing = 8),
            Ui.With(Columns("时间", "原因", "大小", true), c => c.Margin = new Thickness(8, 10, 8, 4)),
            list, empty, status,
            DialogKit.ButtonRow(close));
        var w = DialogKit.Create(shell, "备份与恢复", 600, body);
        close.Click += (_, _) => w.Close();

        void Say(string text, bool ok) { status.Text = text; status.Foreground = ok ? VaultUi.OkBrush : VaultUi.ErrorBrush; }
        async Task LoadAsync()
        {
            var r = await shell.VaultCallAsync(a => a.BackupList());
            if (!r.Ok) { Say(r.Error ?? "密码库操作失败。", false); return; }
            var rows = r.Value!.Select(b => BackupRow.From(b, DateTimeOffset.UtcNow)).ToList();
            list.ItemsSource = rows;
            empty.IsVisible = rows.Count == 0;
        }
        BackupRow? Selected()
        {
            if (list.SelectedItem is BackupRow row) return row;
            Say("请先在列表中选择一个备份。", false);
            return null;
        }

        w.Opened += async (_, _) => await LoadAsync();
        now.Click += async (_, _) =>
        {
            now.IsEnabled = false;
            var r = await shell.VaultCallAsync(a => a.BackupNow());
            now.IsEnabled = true;
            if (!r.Ok) { Say(r.Error ?? "密码库操作失败。", false); return; }
            Say("已创建备份", true);
            await LoadAsync();
        };
        verify.Click += async (_, _) =>
        {
            if (Selected() is not { } row) return;
            var creds = await AskCredsAsync(w, shell, "验证备份",
                "验证需要这份备份拍摄时用的主密码。没改过主密码的话就是现在的主密码；改过的话请填旧的。", "主密码", allowEmpty: false);
            if (creds == null) return;
            Say("请稍候…", true);
            var r = await shell.VaultCallAsync(a => a.BackupVerify(row.Name, creds));
            if (!r.Ok) { Say(r.Error ?? "密码库操作失败。", false); return; }
            var verified = r.Value!;
            Say(Strings.BackupVerified(verified.Entries, verified.Groups, verified.InTrash, StampText.Local(verified.ModifiedAt)), true);
        };
        preview.Click += async (_, _) =>
        {
            if (Selected() is not { } row) return;
            var creds = await AskCredsAsync(w, shell, "恢复预览",
                "预览会用当前的主密码打开这份备份。如果它是用别的主密码做的（比如改主密码之前），请在下面填那个密码；留空就是用当前的。",
                "这份备份的主密码（留空 = 当前主密码）", allowEmpty: true);
            if (creds == null) return;
            // Nothing typed and no key file means the current master credentials; the same value
            // goes on to the restore.
            var backupCreds = creds.Password.Length == 0 && creds.KeyFile is null ? null : creds;
            Say("请稍候…", true);
            var r = await shell.VaultCallAsync(a => a.PreviewRestore(row.Name, backupCreds));
            if (!r.Ok) { Say(r.Error ?? "密码库操作失败。", false); return; }
            status.Text = "";
            if (await RestoreAsync(w, shell, row.Name, backupCreds, r.Value!))
            {
                restored = true;
                await LoadAsync();
            }
        };

        await VaultUi.ShowModalAsync(w, owner);
        return restored;
    }

    private static Grid Columns(string time, string reason, string size, bool header)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*,90") };
        var cells = new[] { time, reason, size }.Select(t => header ? DialogKit.Text(t, VaultUi.MutedBrush, 12) : new TextBlock { Text = t, TextTrimming = TextTrimming.CharacterEllipsis }).ToArray();
        for (var i = 0; i < cells.Length; i++) Grid.SetColumn(cells[i], i);
        cells[2].HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.AddRange(cells);
        return grid;
    }

    /// <summary>The diff of one backup against the vault, the restore mode, and the restore itself.
    /// True when a restore ran.</summary>
    private static async Task<bool> RestoreAsync(Window owner, MacController shell, string backupName, VaultCreds? creds, RestorePreview preview)
    {
        var selection = new RestoreSelection(preview);
        // The restore call last started; the window can close while it is still running.
        Task<VaultResult<MergeStats>>? running = null;
        var checks = new List<CheckBox>();
        var content = Ui.Column(6,
            DialogKit.Text("恢复预览", size: 18, bold: true),
            DialogKit.Text(selection.Summary, VaultUi.MutedBrush));
        if (selection.IsEmpty) content.Children.Add(DialogKit.Text("这份备份和当前库没有差别。", VaultUi.OkBrush));
        foreach (var group in selection.Groups())
        {
            var items = Ui.Column(2,
                DialogKit.Text($"{group.Title} ({group.Items.Count})", bold: true),
                DialogKit.Text(group.Hint, VaultUi.MutedBrush, 12));
            foreach (var item in group.Items)
            {
                var label = (item.Title.Length > 0 ? item.Title : "（无标题）")
                            + (StampText.Local(item.ModifiedAt) is { } when ? "  ·  " + when : "");
                if (!group.Selectable) { items.Children.Add(DialogKit.Text("• " + label)); continue; }
                var id = item.Id;
                var check = new CheckBox { Content = label, IsChecked = selection.IsSelected(id) };
                check.IsCheckedChanged += (_, _) => selection.Set(id, check.IsChecked == true);
                checks.Add(check);
                items.Children.Add(check);
            }
            content.Children.Add(Ui.Card(items));
        }

        content.Children.Add(DialogKit.Text("恢复方式", bold: true, top: 8));
        var radios = Enum.GetValues<RestoreMode>().ToDictionary(m => m,
            m => new RadioButton { Content = RestoreModes.Label(m), GroupName = "restore-mode", IsChecked = m == RestoreMode.Entries });
        content.Children.AddRange(radios.Values);
        var hint = DialogKit.Text("", VaultUi.MutedBrush, 12);
        var confirmBox = new TextBox { Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
        var confirmPane = Ui.Column(4, DialogKit.Text(Strings.RestoreReplaceConfirm, VaultUi.ErrorBrush), confirmBox);
        var error = DialogKit.Text("", VaultUi.ErrorBrush);
        var restore = DialogKit.Btn("恢复", 90);
        restore.IsDefault = true;
        var cancel = DialogKit.Btn("取消", 90);
        content.Children.AddRange([hint, confirmPane, DialogKit.Text(UndoNote, VaultUi.NoteBrush, 12, top: 6), error, DialogKit.ButtonRow(cancel, restore)]);
        var w = DialogKit.Create(shell, "恢复预览", 620, content, 640, scroll: true);
        cancel.Click += (_, _) => w.Close();

        // While one radio takes over from another, both can be briefly unchecked.
        RestoreMode Mode() => radios.FirstOrDefault(kv => kv.Value.IsChecked == true).Key;
        void Refresh()
        {
            var mode = Mode();
            hint.Text = RestoreModes.Describe(mode);
            confirmPane.IsVisible = mode == RestoreMode.Replace;
            foreach (var check in checks) check.IsEnabled = mode == RestoreMode.Entries;
        }
        foreach (var radio in radios.Values) radio.IsCheckedChanged += (_, _) => Refresh();
        Refresh();

        restore.Click += async (_, _) =>
        {
            var mode = Mode();
            error.Text = "";
            if (!selection.CanRestore(mode)) { error.Text = "请至少勾选一个条目。"; return; }
            if (mode == RestoreMode.Replace && !RestoreModes.ReplaceConfirmed(confirmBox.Text ?? "")) { error.Text = "请输入确认字样。"; return; }
            restore.IsEnabled = false;
            IReadOnlyList<string>? ids = mode == RestoreMode.Entries ? selection.SelectedIds : null;
            running = shell.VaultCallAsync(a => a.Restore(backupName, RestoreModes.Wire(mode), ids, creds));
            var r = await running;
            restore.IsEnabled = true;
            if (!r.Ok) { error.Text = r.Error ?? "密码库操作失败。"; return; }
            var stats = StatsText.Describe(r.Value!);
            shell.ShowStatus("恢复完成：" + stats);
            await VaultUi.InfoAsync(w, "恢复完成\n" + stats);
            w.Close();
        };
        await VaultUi.ShowModalAsync(w, owner);
        // The last restore started, finished or still running when the window was cancelled or
        // closed, tells the caller whether a restore ran, however the dialog was closed.
        return running is not null && (await running).Ok;
    }

    /// <summary>Asks for the credentials a backup was taken with; null when cancelled.</summary>
    private static async Task<VaultCreds?> AskCredsAsync(Window owner, MacController shell, string title, string prompt, string caption, bool allowEmpty)
    {
        VaultCreds? result = null;
        var box = new CredsBox { Caption = caption };
        var ok = DialogKit.Btn("确定", 90);
        ok.IsDefault = true;
        var cancel = DialogKit.Btn("取消", 90);
        var w = DialogKit.Create(shell, title, 460, Ui.Column(10, DialogKit.Text(prompt, VaultUi.MutedBrush), box, DialogKit.ButtonRow(cancel, ok)));
        void Accept()
        {
            if (box.Password.Length == 0 && !allowEmpty) { box.ShowError("请输入主密码。"); return; }
            result = box.Creds;
            w.Close();
        }
        ok.Click += (_, _) => Accept();
        box.Submit += Accept;
        cancel.Click += (_, _) => w.Close();
        w.Opened += (_, _) => box.FocusPassword();
        w.Closed += (_, _) => box.Clear();
        await VaultUi.ShowModalAsync(w, owner);
        return result;
    }
}
