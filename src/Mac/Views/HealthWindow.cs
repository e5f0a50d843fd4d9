/*
 * Builds the modal health report dialog and returns the id of the entry whose 查看 button was
 * clicked. The window opens first with a loading line; its Opened handler then asks the vault for
 * the report through the shell and turns HealthView's groups into one card each, with a row per
 * entry. The chosen id lives in a local that the click handlers set, and it is read after the
 * modal await ends, so closing any other way returns null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LorbeLia.Windows;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>密码健康报告：本机统计弱密码、重复、很久没改和已过期的条目；「查看」跳到那个条目。</summary>
internal static class HealthWindow
{
    /// <summary>Returns the id of the entry the user picked, or null.</summary>
    public static async Task<string?> PickAsync(Window? owner, MacController shell)
    {
        string? picked = null;
        var summary = DialogKit.Text("正在读取密码库…", top: 8, bottom: 8);
        var list = new StackPanel { Spacing = 12 };
        var close = DialogKit.Btn("关闭", 90);
        close.IsDefault = true;
        var body = Ui.Column(0,
            DialogKit.Text("密码健康报告", size: 18, bold: true),
            DialogKit.Text("所有检查都只在本机完成，不联网，也不会查询泄露库。回收站和笔记不计入。", VaultUi.MutedBrush, 12, top: 4),
            summary,
            new ScrollViewer { Content = list, MaxHeight = 420 },
            DialogKit.ButtonRow(close));
        var w = DialogKit.Create(shell, "密码健康报告", 560, body);
        close.Click += (_, _) => w.Close();

        // The report is fetched only after the window has opened. An error reply replaces the
        // summary in the error colour and adds no cards.
        w.Opened += async (_, _) =>
        {
            var result = await shell.VaultCallAsync(a => a.Health());
            if (!result.Ok) { summary.Text = result.Error ?? "密码库操作失败。"; summary.Foreground = VaultUi.ErrorBrush; return; }
            var report = result.Value!;
            var groups = HealthView.Groups(report);
            // The warning colour shows when any group has entries; otherwise the ok colour shows.
            summary.Foreground = groups.Count > 0 ? VaultUi.WarnBrush : VaultUi.OkBrush;
            // The line for entries without TOTP is added only when that count is above zero.
            summary.Text = HealthView.Summary(report) + (report.WithoutTotp > 0 ? "\n" + Strings.HealthWithoutTotp(report.WithoutTotp) : "");
            foreach (var g in groups)
            {
                var rows = Ui.Column(2,
                    DialogKit.Text($"{g.Title} ({g.Items.Count})", bold: true),
                    DialogKit.Text(g.Hint, VaultUi.MutedBrush, 12, bottom: 4));
                foreach (var item in g.Items)
                {
                    var id = item.Id;
                    var row = new DockPanel();
                    var open = DialogKit.Btn("查看");
                    // picked is set before Close, so the awaited ShowModalAsync returns with it
                    // filled.
                    open.Click += (_, _) => { picked = id; w.Close(); };
                    DockPanel.SetDock(open, Dock.Right);
                    row.Children.Add(open);
                    row.Children.Add(new TextBlock
                    {
                        Text = item.Info.Length > 0 ? item.Title + "  ·  " + item.Info : item.Title,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                    rows.Children.Add(row);
                }
                list.Children.Add(Ui.Card(rows));
            }
        };
        await VaultUi.ShowModalAsync(w, owner);
        return picked;
    }
}
