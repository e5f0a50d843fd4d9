/*
 * Runs the modal import dialog for KeePass KDBX, CSV or Bitwarden JSON files and returns whether
 * an import succeeded. The selected format controls whether credentials are shown, the plaintext
 * warning text and the file-type filter, and changing it discards any chosen path. The go handler
 * checks the path and password, then dispatches to ImportFile, ImportBitwardenJson or ImportCsv
 * through shell.VaultCallAsync. It builds a summary, sets done and closes the window.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Lumen.UI.Icons;
using Avalonia.Platform.Storage;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using System;
using System.Threading.Tasks;

namespace LorbeLia.Windows.Views;

internal static class ImportWindow
{
    public static async Task<bool> ShowAsync(Window owner, ShellController shell)
    {
        bool done = false;
        string? path = null;
        var kind = new SegmentedControl { Classes = { "block" } };
        kind.Items.Add(new SegmentedItem { Content = "KeePass KDBX" });
        kind.Items.Add(new SegmentedItem { Content = "CSV 文件" });
        kind.Items.Add(new SegmentedItem { Content = "Bitwarden JSON" });
        kind.SelectedIndex = 0;

        var pathBox = new TextBox { IsReadOnly = true, PlaceholderText = "还没有选择文件" };
        // The button is created with an empty action; its real work is attached to Click further
        // down.
        var chooseButton = Ui.Button(AppIcons.Of(IconKind.FolderOpen), "选择文件…", () => { });
        chooseButton.Margin = new Thickness(8, 0, 0, 0);
        var pathRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        pathRow.Children.Add(pathBox);
        Grid.SetColumn(chooseButton, 1);
        pathRow.Children.Add(chooseButton);
        var fileField = new FormField { Label = "文件", Content = pathRow };
        var creds = new CredsBox { Caption = "这个文件的主密码" };
        var plaintextNote = new InfoBar { Severity = Severity.Warning, Message = "CSV 是明文文件。导入完成后建议把它安全删除。", IsOpen = false };
        var error = new StatusBar();
        var go = DialogKit.Btn("导入", 90, "primary");
        go.IsDefault = true;
        var close = DialogKit.Btn("取消", 90);

        var content = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                Ui.Text("导入", "title"), kind, fileField, creds, plaintextNote, error, DialogKit.ButtonRow(close, go),
            },
        };
        var window = DialogKit.Create(shell, "导入", 540, content);
        close.Click += (_, _) => window.Close();

        // Only index 0 (KDBX) takes a password; indices 1 and 2, CSV and Bitwarden JSON, are read
        // without credentials.
        bool UseKdbx() => kind.SelectedIndex == 0;

        void UpdateFormat()
        {
            creds.IsVisible = UseKdbx();
            plaintextNote.IsOpen = !UseKdbx();
            plaintextNote.Message = kind.SelectedIndex == 2 ? "请选择 Bitwarden 导出的未加密 .json 文件。导入并核对后请删除明文文件。" : "CSV 是明文文件。导入完成后建议把它安全删除。";
            // A path picked under another format is dropped, so a CSV file can't reach the KDBX
            // importer after a format switch.
            path = null;
            pathBox.Text = null;
            fileField.Error = null;
        }

        kind.SelectionChanged += (_, _) => UpdateFormat();
        chooseButton.Click += async (_, _) =>
        {
            // The format is recorded before the picker opens. If the user switches format while
            // the picker is up, the check after the await discards the selection instead of
            // pairing it with the wrong importer.
            var format = kind.SelectedIndex;
            FilePickerFileType type = UseKdbx() ? VaultUi.KdbxType : kind.SelectedIndex == 2 ? VaultUi.BitwardenType : VaultUi.CsvType;
            var selected = await VaultUi.PickOpenFileAsync(window, "导入", type);
            if (selected is null || format != kind.SelectedIndex) return;
            path = selected;
            pathBox.Text = selected;
            fileField.Error = null;
        };

        go.Click += async (_, _) =>
        {
            error.Hide();
            if (path is null)
            {
                fileField.Error = "还没有选择文件";
                return;
            }
            // Copying path into a local fixes the file for the lambda even if the field changes
            // during the await.
            string file = path;
            bool isKdbx = UseKdbx();
            if (isKdbx && creds.Password.Length == 0)
            {
                creds.ShowError("请输入密码。");
                return;
            }
            go.IsEnabled = false;
            string message;
            if (isKdbx)
            {
                var credentials = creds.Creds;
                var result = await shell.VaultCallAsync(api => api.ImportFile(file, credentials));
                // Only the KDBX branch has credentials to wipe, and they are cleared right after
                // the call, success or not.
                creds.Clear(true);
                go.IsEnabled = true;
                if (!result.Ok) { error.Say(result.Error ?? "密码库操作失败。", false); return; }
                message = "导入完成\n" + StatsText.Describe(result.Value!);
            }
            else if (kind.SelectedIndex == 2)
            {
                var result = await shell.VaultCallAsync(api => api.ImportBitwardenJson(file));
                go.IsEnabled = true;
                if (!result.Ok) { error.Say(result.Error ?? "密码库操作失败。", false); return; }
                message = Strings.ImportedBitwarden(result.Value.Imported, result.Value.Updated, result.Value.Skipped);
            }
            else
            {
                var result = await shell.VaultCallAsync(api => api.ImportCsv(file));
                go.IsEnabled = true;
                if (!result.Ok) { error.Say(result.Error ?? "密码库操作失败。", false); return; }
                message = Strings.ImportedCsv(result.Value.LoginEntries, result.Value.NoteEntries);
            }
            done = true;
            // The status bar shows only the first line; for KDBX that is the heading before the
            // statistics, while the full text goes to the info dialog.
            shell.ShowStatus(message.Split('\n')[0], StatusKind.Success);
            await VaultUi.InfoAsync(window, message, "LorbeLia");
            window.Close();
        };
        window.Closed += (_, _) => creds.Clear(true);
        await window.ShowModalAsync(owner);
        // done is true only after a successful import, however the window was closed afterwards.
        return done;
    }
}
