/*
 * Shows a modal dialog with the differences between a backup and the current vault, grouped into
 * cards, and lets the user choose a restore mode and run it. A RestoreSelection built from the
 * preview supplies the summary, the groups and which entry ids are checked, and the checkboxes
 * write back into it. Refresh keeps the hint, the confirmation field, the button style and whether
 * the checkboxes are enabled in step with the chosen mode. The restore click checks the selection
 * and, for Replace, the typed confirmation, then calls Restore with the credentials it was given.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

// Diff preview + restore modes, for a backup currently in History. `creds` is the password the
// backup is encrypted with (usually the current one, but not if the master secret was changed
// since the backup was taken).
internal static class RestorePreviewWindow
{
    /// <returns>true if a restore ran.</returns>
    public static async Task<bool> ShowAsync(Avalonia.Controls.Window owner, ShellController shell,
                                             string backupName, VaultCreds? creds, RestorePreview preview)
    {
        VaultWindow w = null!;
        Dictionary<RestoreMode, RadioButton> radios = null!;
        TextBlock hint = null!;
        FormField confirmField = null!;
        Button restore = null!;
        var checks = new List<CheckBox>();
        StatusBar error = null!;
        TextBox confirmBox = null!;
        var selection = new RestoreSelection(preview);
        // The restore call last started; the window can close while it is still running.
        Task<VaultResult<MergeStats>>? running = null;

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(Ui.Text("恢复预览", "title"));
        content.Children.Add(Ui.Text(selection.Summary, "secondary"));

        if (selection.IsEmpty)
        {
            content.Children.Add(new InfoBar { Severity = Severity.Success,
                Message = "这份备份和当前库没有差别。" });
        }

        foreach (var group in selection.Groups())
        {
            var stack = new StackPanel { Spacing = 2 };
            foreach (var item in group.Items)
            {
                // Example: an empty title with ModifiedAt 0 gives just "（无标题）"; a positive
                // ModifiedAt appends a separator and the local time.
                string label = (item.Title.Length > 0 ? item.Title : "（无标题）")
                             + (item.ModifiedAt > 0 ? "  ·  " + StampText.Local(item.ModifiedAt) : "");
                // Groups that are not selectable are listed as plain bullet lines without
                // checkboxes.
                if (group.Selectable)
                {
                    var cb = new CheckBox { Content = label, IsChecked = selection.IsSelected(item.Id) };
                    // Each toggle updates the selection immediately, so SelectedIds is current
                    // when Restore reads it.
                    cb.IsCheckedChanged += (_, _) => selection.Set(item.Id, cb.IsChecked == true);
                    checks.Add(cb);
                    stack.Children.Add(cb);
                }
                else
                {
                    stack.Children.Add(Ui.Text("• " + label, "secondary"));
                }
            }
            var card = new Card
            {
                Header = group.Title + $" ({group.Items.Count})",
                Description = group.Hint,
                Content = stack
            };
            card.Classes.Add("flat");
            card.Classes.Add("compact");
            content.Children.Add(card);
        }

        content.Children.Add(Ui.Text("恢复方式", "medium").With(t => t.Margin = new(0, 8, 0, 0)));

        // Only the checkboxes above have any effect on a checklist restore.
        radios = new();
        hint = Ui.Text("", "caption", "tertiary");
        foreach (var mode in Enum.GetValues<RestoreMode>())
        {
            // Entries starts checked; the shared GroupName makes the radios mutually exclusive.
            var rb = new RadioButton { Content = RestoreModes.Label(mode), IsChecked = mode == RestoreMode.Entries,
                GroupName = "restore-mode" };
            radios[mode] = rb;
            content.Children.Add(rb);
        }
        content.Children.Add(hint);

        confirmBox = new TextBox { Width = 180 };
        // Shown only in Replace mode, which Refresh controls.
        confirmField = new FormField { Label = Strings.RestoreReplaceConfirm, Content = confirmBox, IsVisible = false };
        content.Children.Add(confirmField);

        content.Children.Add(new InfoBar { Severity = Severity.Info,
            Message = "恢复之前程序会先给当前库拍一张快照，所以恢复本身也可以撤销（在列表里选“恢复前”的那一张再恢复一次）。" });

        error = new StatusBar();
        content.Children.Add(error);

        restore = DialogKit.Btn("恢复", 90, "primary");
        var cancel = DialogKit.Btn("取消", 90);
        content.Children.Add(DialogKit.ButtonRow(cancel, restore));

        w = DialogKit.Create(shell, "恢复预览", 680, content, 600, scroll: true);

        cancel.Click += (_, _) => w.Close();

        RestoreMode SelectedMode() =>
            radios.FirstOrDefault(kv => kv.Value.IsChecked == true).Key;

        void Refresh()
        {
            var mode = SelectedMode();
            hint.Text = RestoreModes.Describe(mode);
            var replace = mode == RestoreMode.Replace;
            confirmField.IsVisible = replace;
            // Replace swaps the primary style for the danger style.
            restore.Classes.Set("primary", !replace);
            restore.Classes.Set("danger", replace);
            // Checkboxes are enabled only in Entries mode, because ids are sent only for that
            // mode.
            foreach (var cb in checks) cb.IsEnabled = mode == RestoreMode.Entries;
        }
        foreach (var rb in radios.Values) rb.IsCheckedChanged += (_, _) => Refresh();
        // Applies the state for the default Entries mode before the window is shown.
        Refresh();

        restore.Click += async (_, _) =>
        {
            var mode = SelectedMode();
            error.Hide();
            confirmField.Error = null;
            // CanRestore is checked whatever the mode, before the Replace confirmation.
            if (!selection.CanRestore(mode)) { error.Say("请至少勾选一个条目。", false); return; }
            if (mode == RestoreMode.Replace && !RestoreModes.ReplaceConfirmed(confirmBox.Text ?? ""))
            {
                confirmField.Error = "请输入确认字样。"; return;
            }
            // Disabled so that a second restore cannot start while one is running.
            restore.IsEnabled = false;
            // `ids` only matters for an entries restore (null otherwise).
            IReadOnlyList<string>? ids = mode == RestoreMode.Entries ? selection.SelectedIds : null;
            // The task is stored before it is awaited, so the final return can still see it if the
            // window is closed mid-call.
            running = shell.VaultCallAsync(a => a.Restore(backupName, RestoreModes.Wire(mode), ids, creds));
            var r = await running;
            // Re-enabled before the result is checked, so the user can retry after a failure.
            restore.IsEnabled = true;
            if (!r.Ok) { error.Say(r.Error ?? "密码库操作失败。", false); return; }
            shell.ShowStatus("恢复完成：" + StatsText.Describe(r.Value), StatusKind.Success);
            await VaultUi.InfoAsync(w, "恢复完成\n" + StatsText.Describe(r.Value), "LorbeLia");
            // Closes only on success; after a failure the dialog stays open with the error shown.
            w.Close();
        };

        await w.ShowModalAsync(owner);
        // The last restore started, finished or still running when the window was cancelled or
        // closed, tells the caller whether a restore ran, however the dialog was closed.
        return running is not null && (await running).Ok;
    }
}
