/*
 * Import and export dialogs for the vault. Each one builds its controls with the DialogKit and Ui
 * helpers and shows the pane for the chosen format. It checks the input locally, then runs the
 * vault operation through shell.VaultCallAsync. The credentials the user typed are cleared after
 * each vault call and again when the window closes. ShowModalAsync keeps the caller waiting until
 * the dialog closes; ImportWindow then reports whether an import succeeded, while ExportWindow
 * stays open after a successful export so the user can export again.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LorbeLia.Windows;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

// The Mac port's import and export windows.

/// <summary>Import a KeePassXC/KeePass KDBX file or a browser/Bitwarden CSV file.</summary>
internal static class ImportWindow
{
    /// <summary>Returns whether the user imported something.</summary>
    public static async Task<bool> ShowAsync(Window owner, MacController shell)
    {
        // The controls are declared up front so that the local ShowPane function and the click
        // handlers can capture them; the handlers share the `path` and `done` variables through
        // these closures.
        Window dialog = null!;
        RadioButton kdbx = null!, csv;
        CredsBox creds = null!;
        TextBlock csvNote = null!, error;
        string? path = null;
        TextBlock pathText = null!;
        Button go;

        kdbx = new RadioButton { Content = "KDBX 文件（KeePassXC / KeePass）", IsChecked = true, GroupName = "import-kind" };
        csv = new RadioButton { Content = "CSV 文件（浏览器、Bitwarden、1Password、LastPass…）", GroupName = "import-kind",
            Margin = new Thickness(0, 4, 0, 0) };
        pathText = DialogKit.Text("还没有选择文件", VaultUi.MutedBrush, 0, false, 4, 0);
        var choose = DialogKit.Btn("选择文件…");
        choose.Margin = new Thickness(0, 8, 0, 0);
        creds = new CredsBox { Caption = "这个文件的主密码", Margin = new Thickness(0, 10, 0, 0) };
        csvNote = DialogKit.Text("CSV 是明文文件。导入完成后建议把它安全删除。", VaultUi.WarnBrush, 12, false, 10, 0);
        // The note starts hidden and the credentials box starts visible, which matches the
        // preselected KDBX option without calling ShowPane first.
        csvNote.IsVisible = false;
        error = DialogKit.Text("", VaultUi.ErrorBrush, 0, false, 8, 0);
        go = DialogKit.Btn("导入", 90);
        go.IsDefault = true;
        var close = DialogKit.Btn("取消", 90);

        var body = Ui.Column(0, kdbx, csv, choose, pathText, creds, csvNote, error, DialogKit.ButtonRow(close, go));
        dialog = DialogKit.Create(shell, "导入", 520, body);

        // Both radio handlers call this, so switching formats updates both visibilities at once:
        // the credentials box only for KDBX, and the plaintext warning only for CSV.
        void ShowPane()
        {
            var isKdbx = kdbx.IsChecked == true;
            creds.IsVisible = isKdbx;
            csvNote.IsVisible = !isKdbx;
        }

        bool done = false;

        close.Click += (_, _) => dialog.Close();
        kdbx.IsCheckedChanged += (_, _) => ShowPane();
        csv.IsCheckedChanged += (_, _) => ShowPane();
        choose.Click += async (_, _) =>
        {
            // The filter follows the format selected right now; PickOpenFileAsync also adds an
            // all-files choice. Cancelling leaves the previously chosen path in place.
            var picked = await VaultUi.PickOpenFileAsync(dialog, "导入", kdbx.IsChecked == true ? VaultUi.KdbxType : VaultUi.CsvType);
            if (picked is null) return;
            path = picked;
            pathText.Text = picked;
        };
        go.Click += async (_, _) =>
        {
            error.Text = "";
            if (path is null) { error.Text = "还没有选择文件"; return; }
            var file = path; // The picker can change `path` while the import runs.
            var isKdbx = kdbx.IsChecked == true;
            // A CSV import needs no password, but a KDBX import with an empty password is stopped
            // here, before any vault call.
            if (isKdbx && creds.Password.Length == 0) { error.Text = "请输入密码。"; return; }

            // The button stays disabled while the call is in flight, so a second click can't start
            // a parallel import. Both branches enable it again before checking the result, so it
            // comes back on failure too.
            go.IsEnabled = false;
            string resultText;
            if (isKdbx)
            {
                // The credentials are read into a local before the call. The box is cleared right
                // after the call whatever the outcome, so a failed attempt means retyping the
                // password.
                var credentials = creds.Creds;
                var attempt = await shell.VaultCallAsync(api => api.ImportFile(file, credentials));
                creds.Clear(true);
                go.IsEnabled = true;
                if (!attempt.Ok) { error.Text = attempt.Error ?? "密码库操作失败。"; return; }
                resultText = $"导入完成\n{StatsText.Describe(attempt.Value!)}";
            }
            else
            {
                var attempt = await shell.VaultCallAsync(api => api.ImportCsv(file));
                go.IsEnabled = true;
                if (!attempt.Ok) { error.Text = attempt.Error ?? "密码库操作失败。"; return; }
                resultText = Strings.ImportedCsv(attempt.Value.LoginEntries, attempt.Value.NoteEntries);
            }
            // `done` turns true only on a successful import. Closing with Cancel or after a
            // failure leaves it false, and that value is returned below.
            done = true;
            // The status bar gets only the first line, for example "导入完成" for a KDBX import; the
            // full text goes to the info dialog.
            shell.ShowStatus(resultText.Split('\n')[0]);
            await VaultUi.InfoAsync(dialog, resultText);
            dialog.Close();
        };
        // Releases the password from memory.
        dialog.Closed += (_, _) => creds.Clear(true);

        await VaultUi.ShowModalAsync(dialog, owner);
        return done;
    }
}

/// <summary>Export the vault as an encrypted KDBX file, or a CSV file with typed confirmation.</summary>
internal static class ExportWindow
{
    /// <summary>
    /// Export the vault. `startWithKdbx` preselects the format when it comes from File ▸
    /// Export ▸ 加密 KDBX — the item says a KDBX export is wanted, so the dialog shouldn't
    /// force the reader to re-choose. Defaults to the dialog's own default (KDBX).
    /// </summary>
    public static async Task ShowAsync(Window owner, MacController shell, bool startWithKdbx = true)
    {
        Window dialog = null!;
        RadioButton kdbx = null!, csv;
        StackPanel kdbxPane = null!, csvPane = null!;
        TextBlock error = null!;
        CredsBox master = null!, filePw = null!, filePwConfirm = null!;
        TextBox confirmWord = null!;
        Button go;

        // The two radios take opposite values of startWithKdbx, and the ShowPane call below
        // applies the matching pane visibility.
        kdbx = new RadioButton { Content = "加密的 KDBX 文件（推荐）", IsChecked = startWithKdbx, GroupName = "export-kind" };
        csv = new RadioButton { Content = "CSV 文件（明文，不安全）", IsChecked = !startWithKdbx, GroupName = "export-kind",
            Margin = new Thickness(0, 4, 0, 0) };
        master = new CredsBox { Caption = "当前主密码（再次确认）", Margin = new Thickness(0, 12, 0, 0) };
        filePw = new CredsBox { Caption = "导出文件的新密码" };
        // The key-file picker is hidden on the confirmation box because only filePw's Creds are
        // passed to the export; this box takes part only in the password check.
        filePwConfirm = new CredsBox { Caption = "再输入一次", ShowKeyFile = false, Margin = new Thickness(0, 8, 0, 0) };

        kdbxPane = Ui.With(Ui.Column(0,
            DialogKit.Text("导出文件用这个密码加密，建议和主密码不同。需要时可再选一个密钥文件。", VaultUi.MutedBrush, 12, false, 0, 6),
            filePw, filePwConfirm),
            p => p.Margin = new Thickness(0, 12, 0, 0));

        var warning = new Border
        {
            Background = VaultUi.Brush(0x1AC62828), // The error red at about 10% opacity.
            BorderBrush = VaultUi.ErrorBrush,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8),
            Child = Ui.Column(4,
                DialogKit.Text("警告：CSV 导出是明文", VaultUi.ErrorBrush, 15, true),
                DialogKit.Text(
                    "CSV 文件里的所有密码、API 密钥和笔记都是没有加密的明文。\n" +
                    "任何能拿到这个文件的人（包括云盘、备份软件、恶意程序）都能直接看到全部内容。\n" +
                    "只在必须迁移到别的软件时使用，导出后请立刻导入并安全删除这个文件。",
                    VaultUi.ErrorBrush)),
        };
        confirmWord = new TextBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        csvPane = Ui.With(Ui.Column(0,
            warning,
            DialogKit.Text(Strings.ExportCsvConfirmPrompt, VaultUi.ErrorBrush, 0, false, 10, 4),
            confirmWord),
            p => p.Margin = new Thickness(0, 12, 0, 0));

        error = DialogKit.Text("", VaultUi.ErrorBrush, 0, false, 10, 0);
        go = DialogKit.Btn("导出…", 90);
        var close = DialogKit.Btn("关闭", 90);

        var body = Ui.Column(0, kdbx, csv, master, kdbxPane, csvPane, error, DialogKit.ButtonRow(close, go));
        dialog = DialogKit.Create(shell, "导出", 540, body, 640, true);

        void ShowPane()
        {
            var isKdbx = kdbx.IsChecked == true;
            kdbxPane.IsVisible = isKdbx;
            csvPane.IsVisible = !isKdbx;
            error.Text = "";
        }
        // Runs after every export attempt, whether it succeeded or failed, and again on close, so
        // typed passwords never outlive a single try.
        void Wipe()
        {
            master.Clear(true);
            filePw.Clear(true);
            filePwConfirm.Clear(false);
        }

        close.Click += (_, _) => dialog.Close();
        kdbx.IsCheckedChanged += (_, _) => ShowPane();
        csv.IsCheckedChanged += (_, _) => ShowPane();
        ShowPane(); // honours startWithKdbx
        go.Click += async (_, _) =>
        {
            error.Text = "";

            // Validate the inputs first, then ask one yes/no question for CSV.
            var isKdbx = kdbx.IsChecked == true;
            // Only the first failing check is shown. Because of `??`, the CSV confirmation word is
            // checked only after the master password passes CheckCsv.
            var invalid = isKdbx
                ? ExportForm.CheckKdbx(master.Password, filePw.Password, filePwConfirm.Password)
                : (ExportForm.CheckCsv(master.Password)
                    ?? (ExportForm.CsvConfirmed(confirmWord.Text ?? "") ? null : "请输入确认字样。"));
            if (invalid is not null) { error.Text = invalid; return; }
            // CSV takes a second, modal yes/no step after the typed confirmation. Saying no
            // returns with every input still filled in.
            if (!isKdbx && !await VaultUi.ConfirmAsync(dialog,
                    "CSV 文件里的所有密码、API 密钥和笔记都是没有加密的明文。\n" +
                    "任何能拿到这个文件的人（包括云盘、备份软件、恶意程序）都能直接看到全部内容。\n" +
                    "只在必须迁移到别的软件时使用，导出后请立刻导入并安全删除这个文件。\n\n" +
                    "真的要导出没有加密的 CSV 文件吗？",
                    title: "警告：CSV 导出是明文", yes: "导出…", warning: true))
                return;

            // The suggested name is built from the extension and the current time.
            // PickSaveFileAsync returns a free name instead of an existing file's path, or null on
            // cancel, which leaves the inputs untouched.
            var path = await VaultUi.PickSaveFileAsync(dialog, "导出",
                ExportForm.DefaultFileName(isKdbx ? "kdbx" : "csv", DateTimeOffset.Now),
                isKdbx ? VaultUi.KdbxType : VaultUi.CsvType);
            if (path is null) return;

            go.IsEnabled = false;
            // The credentials are captured before the call so the lambda doesn't read the boxes,
            // which Wipe clears straight afterwards.
            var masterCreds = master.Creds;
            var fileCreds = filePw.Creds;
            var attempt = isKdbx
                ? await shell.VaultCallAsync(api => api.ExportFile(path, masterCreds, fileCreds))
                : await shell.VaultCallAsync(api => api.ExportCsv(path, masterCreds));
            Wipe();
            go.IsEnabled = true;
            // A failure keeps the confirmation word. A success clears it, so another CSV export
            // from this same open dialog needs it typed again.
            if (!attempt.Ok) { error.Text = attempt.Error ?? "密码库操作失败。"; return; }
            confirmWord.Text = "";

            shell.ShowStatus("导出完成");
            // The dialog is not closed after a successful export. The user can export again, but
            // must re-enter the passwords, because Wipe has already run.
            await VaultUi.InfoAsync(dialog, Strings.ExportDoneAt(path), title: "导出完成");
        };
        // Wipes the typed passwords however the window is closed.
        dialog.Closed += (_, _) => Wipe();

        await VaultUi.ShowModalAsync(dialog, owner);
    }
}
