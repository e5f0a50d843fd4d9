/*
 * Builds and shows a modal dialog that lists the vault's backups with their time, reason and size,
 * and lets the user take a backup now, verify a selected one, or preview it and restore from it.
 * The controls are declared first as locals so that the nested functions and click handlers below
 * can share them. LoadAsync fills the list once the window has opened, and again after a backup or
 * a restore. Every vault call goes through shell.VaultCallAsync, and failures are reported in the
 * status bar. The result is true only if the restore preview dialog reported a restore during this
 * session.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

// The per-device automatic backup history (rotated daily/weekly/recent), and restoring from one.
internal static class BackupsWindow
{
    /// <returns>true if a restore actually ran.</returns>
    public static async Task<bool> ShowAsync(Avalonia.Controls.Window owner, ShellController shell)
    {
        // These start as null! so that lambdas declared later can capture them; each one is
        // assigned before the window is shown.
        VaultWindow w = null!;
        StatusBar status = null!;
        ListBox list = null!;
        EmptyState empty = null!;
        Button now = null!;
        Button verify = null!;
        Button preview = null!;
        bool restored = false;

        // No fixed height; a min keeps a few rows visible.
        list = new ListBox { MinHeight = 200};
        // Row cells use the same "160,*,90" columns as the header grid, so time, reason and size
        // sit under their captions; change both together.
        list.ItemTemplate = Ui.Template<BackupRow>(row =>
        {
            var g = new Grid { ColumnDefinitions = new("160,*,90") };
            g.Children.Add(new TextBlock { Text = row.TimeText });
            g.Children.Add(new TextBlock { Text = row.ReasonText, TextTrimming = TextTrimming.CharacterEllipsis }
                .With(t => Grid.SetColumn(t, 1)));
            g.Children.Add(new TextBlock { Text = row.SizeText, HorizontalAlignment = HorizontalAlignment.Right }
                .With(t => Grid.SetColumn(t, 2)));
            return g;
        });

        var header = new Grid { ColumnDefinitions = new("160,*,90"), Margin = new(12, 0, 12, 4) };
        header.Children.Add(Ui.Text("时间", "caption", "tertiary"));
        header.Children.Add(Ui.Text("原因", "caption", "tertiary").With(t => Grid.SetColumn(t, 1)));
        header.Children.Add(Ui.Text("大小", "caption", "tertiary").With(t => { Grid.SetColumn(t, 2); t.HorizontalAlignment = HorizontalAlignment.Right; }));

        status = new StatusBar { Margin = new(0, 8, 0, 0) };
        // Hidden until LoadAsync finds zero rows.
        empty = new EmptyState { Icon = IconKind.History, Title = "还没有备份。", IsVisible = false };

        var close = DialogKit.Btn("关闭", 90);

        // The three action buttons are created here with no-op callbacks; their real behaviour is
        // attached through the Click handlers further down.
        var help = new StackPanel { Spacing = 8, Margin = new(0, 0, 0, 8),
            Children =
            {
                Ui.Text("备份与恢复", "title"),
                Ui.Text("每次保存、删除、导入、恢复或改主密码之前，程序都会自动拍一张加密快照（保留最近 20 张，加上每天、每周各一张）。快照用拍摄当时的主密码加密。", "caption", "tertiary"),
                new InfoBar { Severity = Severity.Info, Message = "恢复之前程序会先给当前库拍一张快照，所以恢复本身也可以撤销（在列表里选“恢复前”的那一张再恢复一次）。" },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { (now = Ui.Button("save", "立即备份", () => { }, "primary")),
                        (verify = Ui.Button("shield-check", "验证", () => { })),
                        (preview = Ui.Button(AppIcons.Of(IconKind.Eye), "预览差异", () => { })) }},
                header,
            }};

        var footer = new StackPanel
        {
            Children =
            {
                status,
                DialogKit.ButtonRow(close)
            }
        };
        var dock = new DockPanel();
        DockPanel.SetDock(help, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(help);
        dock.Children.Add(footer);
        // The list and the empty state share one Panel, so the empty state takes the list's place.
        // It is added last so that the DockPanel gives it the space left between the top help
        // block and the bottom footer.
        dock.Children.Add(new Panel { Children = { list, empty } });

        w = DialogKit.Create(shell, "备份与恢复", 600, dock,
            640);

        close.Click += (_, _) => w.Close();

        async Task LoadAsync()
        {
            // On failure the previously shown rows stay in the list.
            var r = await shell.VaultCallAsync(a => a.BackupList());
            if (!r.Ok) { status.Say(r.Error ?? "密码库操作失败。", false); return; }
            var rows = r.Value.Select(b => BackupRow.From(b, DateTimeOffset.UtcNow)).ToList();
            list.ItemsSource = rows;
            empty.IsVisible = rows.Count == 0;
        }
        BackupRow? Selected() => list.SelectedItem as BackupRow;

        // Loading waits for Opened, so the list is filled only after the window exists.
        w.Opened += async (_, _) => await LoadAsync();

        now.Click += async (_, _) =>
        {
            // Disabling the button stops a double click from starting a second backup. It is
            // re-enabled before the result is checked, so it stays usable after a failure.
            now.IsEnabled = false;
            var r = await shell.VaultCallAsync(a => a.BackupNow());
            now.IsEnabled = true;
            if (!r.Ok) { status.Say(r.Error ?? "密码库操作失败。", false); return; }
            status.Say("已创建备份", true);
            // Reloads so the new backup shows up in the list.
            await LoadAsync();
        };

        // Verifying needs the password the backup is encrypted with (the one in effect when it was
        // taken — usually the current one, but not if the master secret was changed since).
        async Task<VaultCreds?> AskPassword(string actionHint)
        {
            // The final false differs from the preview path, which passes true and accepts a blank
            // password as meaning the current one.
            return await AskCredsDialog.AskAsync(w, shell, "验证备份", actionHint,
                                                 "主密码", false);
        }

        verify.Click += async (_, _) =>
        {
            var row = Selected();
            if (row == null) { status.Say("请先在列表中选择一个备份。", false); return; }
            var creds = await AskPassword("验证需要这份备份拍摄时用的主密码。没改过主密码的话就是现在的主密码；改过的话请填旧的。");
            // Null means the user cancelled, so the status bar is left as it was.
            if (creds == null) return;
            // The busy state stays until Say replaces it with the outcome.
            status.Busy("请稍候…");
            var r = await shell.VaultCallAsync(a => a.BackupVerify(row.Name, creds));
            if (!r.Ok) { status.Say(r.Error ?? "密码库操作失败。", false); return; }
            var verified = r.Value;
            status.Say(Strings.BackupVerified(verified.Entries, verified.Groups, verified.InTrash, StampText.Local(verified.ModifiedAt)), true);
        };

        preview.Click += async (_, _) =>
        {
            var row = Selected();
            if (row == null) { status.Say("请先在列表中选择一个备份。", false); return; }
            var creds = await AskCredsDialog.AskAsync(w, shell, "恢复预览",
                "预览会用当前的主密码打开这份备份。如果它是用别的主密码做的（比如改主密码之前），请在下面填那个密码；留空就是用当前的。",
                "这份备份的主密码（留空 = 当前主密码）", true);
            if (creds == null) return;
            // An empty password with no key file becomes null, meaning the current master
            // credentials. The same value goes on to the restore, so preview and restore open the
            // backup the same way.
            var real = creds.Password.Length == 0 && creds.KeyFile is not { Length: > 0 } ? null : creds;
            status.Busy("请稍候…");
            var r = await shell.VaultCallAsync(a => a.PreviewRestore(row.Name, real));
            if (!r.Ok) { status.Say(r.Error ?? "密码库操作失败。", false); return; }
            // Clears the busy state before the nested dialog opens.
            status.Hide();
            // After a restore the list is reloaded so that any snapshot taken by the restore
            // appears in it.
            if (await RestorePreviewWindow.ShowAsync(w, shell, row.Name, real, r.Value))
            {
                restored = true;
                await LoadAsync();
            }
        };

        // Returns only after the window closes; restored stays true if any restore ran while it
        // was open.
        await w.ShowModalAsync(owner);
        return restored;
    }
}
