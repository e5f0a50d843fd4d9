/*
 * Runs the modal export dialog, which writes the vault either as an encrypted KDBX file or as
 * plaintext CSV. A segmented control picks the format, switches which pane is visible and styles
 * the go button as danger or primary. On click, ExportForm validates the input, and CSV also needs
 * a typed confirmation word and a second confirm dialog. A save path is then picked and the export
 * runs through shell.VaultCallAsync. Password boxes are wiped after each attempt and when the
 * window closes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using System;
using System.Threading.Tasks;

namespace LorbeLia.Windows.Views;

internal static class ExportWindow
{
    public static async Task ShowAsync(Window owner, ShellController shell, bool startWithKdbx = true)
    {
        var kind = new SegmentedControl { Classes = { "block" } };
        kind.Items.Add(new SegmentedItem { Content = "加密的 KDBX 文件（推荐）" });
        kind.Items.Add(new SegmentedItem { Content = "CSV 文件（明文，不安全）" });
        // Index 0 is KDBX and index 1 is CSV; IsKdbx relies on this order to choose the pane, the
        // file type and the export call.
        kind.SelectedIndex = startWithKdbx ? 0 : 1;
        var master = new CredsBox { Caption = "当前主密码（再次确认）" };
        var filePw = new CredsBox { Caption = "导出文件的新密码" };
        // The confirmation box hides the key-file option because only its Password is compared,
        // while filePw.Creds supplies the file credentials.
        var filePwConfirm = new CredsBox { Caption = "再输入一次", ShowKeyFile = false };

        var kdbxPane = new StackPanel
        {
            Spacing = 10,
            Children = { Ui.Text("导出文件用这个密码加密，建议和主密码不同。需要时可再选一个密钥文件。", "caption", "tertiary"), filePw, filePwConfirm },
        };
        var confirmWord = new TextBox { Width = 180 };
        var csvPane = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new InfoBar
                {
                    Severity = Severity.Error,
                    Title = "警告：CSV 导出是明文",
                    Message = "CSV 文件里的所有密码、API 密钥和笔记都是没有加密的明文。\n任何能拿到这个文件的人（包括云盘、备份软件、恶意程序）都能直接看到全部内容。\n只在必须迁移到别的软件时使用，导出后请立刻导入并安全删除这个文件。",
                },
                new FormField { Label = Strings.ExportCsvConfirmPrompt, Content = confirmWord },
            },
        };
        var error = new StatusBar();
        var go = DialogKit.Btn("导出…", 90, "primary");
        var close = DialogKit.Btn("关闭", 90);
        var content = new StackPanel
        {
            Spacing = 14,
            Children = { Ui.Text("导出", "title"), kind, master, new Separator(), kdbxPane, csvPane, error, DialogKit.ButtonRow(close, go) },
        };
        var window = DialogKit.Create(shell, "导出", 560, content, 680, true);
        close.Click += (_, _) => window.Close();

        bool IsKdbx() => kind.SelectedIndex == 0;

        void UpdateKind()
        {
            kdbxPane.IsVisible = IsKdbx();
            csvPane.IsVisible = !IsKdbx();
            // Both classes are set on every change, so switching formats back and forth never
            // leaves both styles on the button.
            go.Classes.Set("danger", !IsKdbx());
            go.Classes.Set("primary", IsKdbx());
            error.Hide();
        }
        kind.SelectionChanged += (_, _) => UpdateKind();
        UpdateKind();

        void ClearCredentials()
        {
            master.Clear(true);
            filePw.Clear(true);
            filePwConfirm.Clear(false);
        }

        go.Click += async (_, _) =>
        {
            error.Hide();
            bool isKdbx = IsKdbx();
            // In the CSV branch the ?? chain reports a master-password problem first, and the
            // typed confirmation word is checked only when that passes.
            string? problem = isKdbx
                ? ExportForm.CheckKdbx(master.Password, filePw.Password, filePwConfirm.Password)
                : ExportForm.CheckCsv(master.Password) ?? (ExportForm.CsvConfirmed(confirmWord.Text ?? "") ? null : "请输入确认字样。");
            if (problem != null) { error.Say(problem, false); return; }

            if (!isKdbx)
            {
                bool confirmed = await VaultUi.ConfirmAsync(window,
                    "CSV 文件里的所有密码、API 密钥和笔记都是没有加密的明文。\n任何能拿到这个文件的人（包括云盘、备份软件、恶意程序）都能直接看到全部内容。\n只在必须迁移到别的软件时使用，导出后请立刻导入并安全删除这个文件。\n\n真的要导出没有加密的 CSV 文件吗？", "警告：CSV 导出是明文", "导出…", true);
                if (!confirmed) return;
            }
            var type = isKdbx ? VaultUi.KdbxType : VaultUi.CsvType;
            string? path = await VaultUi.PickSaveFileAsync(window, "导出", ExportForm.DefaultFileName(isKdbx ? "kdbx" : "csv", DateTimeOffset.Now), type);
            if (path is null) return;

            // Disabling go during the vault call stops repeated clicks from starting a second
            // export at the same time.
            go.IsEnabled = false;
            var credentials = master.Creds;
            var fileCredentials = filePw.Creds;
            var result = isKdbx
                ? await shell.VaultCallAsync(api => api.ExportFile(path, credentials, fileCredentials, ""))
                : await shell.VaultCallAsync(api => api.ExportCsv(path, credentials));
            // Credentials are cleared whether the call succeeded or failed, so a retry needs them
            // entered again.
            ClearCredentials();
            go.IsEnabled = true;
            if (!result.Ok) { error.Say(result.Error ?? "密码库操作失败。", false); return; }
            confirmWord.Text = "";
            shell.ShowStatus("导出完成", StatusKind.Success);
            await VaultUi.InfoAsync(window, Strings.ExportDoneAt(path), "导出完成");
        };
        window.Closed += (_, _) => ClearCredentials();
        await window.ShowModalAsync(owner);
    }
}
