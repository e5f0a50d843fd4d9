/*
 * Shows a modal dialog for exporting a stored SSH private key to a file. The user picks a format,
 * an optional file passphrase and the master credentials. The constructor builds the controls and
 * wires their events, and ShowAsync opens the dialog with focus in the master password box.
 * ExportAsync checks the password, asks for a save path, and passes a snapshot of the inputs to
 * the shell's SSH call. Both secret inputs are cleared when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

/// <summary>Writes the private key to a file the user picks.</summary>
internal sealed class SshExportWindow
{
    private readonly ShellController _shell;
    private readonly string _id;
    private readonly string _suggested;
    private readonly VaultWindow _window;

    private readonly ComboBox _format = new() { MinWidth = 200 };
    private readonly SecretBox _pass = new() { Placeholder = "给文件加口令（可留空）" };
    private readonly CredsBox _master = new() { Caption = "主密码" };
    private readonly InfoBar _error = new() { Severity = Severity.Error, IsOpen = false };

    private SshExportWindow(ShellController shell, string id, string suggestedName, bool rsaOrEcdsa, bool keyFile)
    {
        _shell = shell;
        _id = id;
        _suggested = suggestedName;

        _format.Items.Add(new ComboBoxItem { Content = "OpenSSH（推荐）", Tag = "openssh" });
        _format.Items.Add(new ComboBoxItem { Content = "PKCS#8", Tag = "pkcs8" });
        if (rsaOrEcdsa)
        {
            _format.Items.Add(new ComboBoxItem { Content = "PEM（RSA / ECDSA）", Tag = "pem" });
        }

        _format.SelectedIndex = 0;
        // The passphrase box is disabled for PEM because ExportAsync sends an empty passphrase for
        // that format whatever the box holds.
        _format.SelectionChanged += (_, _) => _pass.IsEnabled = Format != "pem";

        _master.ShowKeyFile = keyFile;

        var go = DialogKit.Btn("导出…", 96, "primary");
        go.Click += (_, _) => Ui.Busy(go, ExportAsync);
        // Submitting from the credentials box runs the same export as the button, with the same
        // busy handling on `go`.
        _master.Submit += () => Ui.Busy(go, ExportAsync);

        var cancel = DialogKit.Btn("取消");
        cancel.IsCancel = true;

        var d = new StackPanel { Spacing = 14 };
        d.Children.Add(new InfoBar
        {
            Severity = Severity.Warning,
            IsOpen = true,
            IsClosable = false,
            Message = "导出的文件就是私钥本身，拿到它的人能以你的身份登录。只在确实需要时导出，用完删除。",
        });
        d.Children.Add(new FormField { Label = "格式", Content = _format });
        d.Children.Add(new FormField { Label = "给文件加口令（可留空）", Content = _pass });
        d.Children.Add(_master);
        d.Children.Add(_error);
        d.Children.Add(DialogKit.ButtonRow(cancel, go));

        _window = DialogKit.Create(shell, "导出私钥", 520, d);
        cancel.Click += (_, _) => _window.Close();
        // This runs on every close (cancel, success or the title bar), so no typed secret stays in
        // the controls afterwards.
        _window.Closed += (_, _) =>
        {
            _pass.Clear(); _master.Clear();
        };
    }

    /// <summary>
    /// Falls back to "openssh" when nothing is selected or the tag is not a string.
    /// </summary>
    private string Format => _format.SelectedItem as ComboBoxItem is { } s ? s.Tag as string ?? "openssh" : "openssh";

    public static async Task ShowAsync(Window owner, ShellController shell, SshKeyInfo key, bool keyFile)
    {
        // An empty attachment name becomes "id_key". Every algorithm other than "ssh-ed25519" gets
        // the PEM option; for example "ssh-rsa" shows three formats.
        var w = new SshExportWindow(shell, key.EntryId,
            key.KeyAttachment.Length > 0 ? key.KeyAttachment : "id_key",
            key.Algo is not "ssh-ed25519", keyFile);

        w._window.Opened += (_, _) => w._master.FocusPassword();

        await w._window.ShowModalAsync(owner);
    }

    private async Task ExportAsync()
    {
        _error.IsOpen = false;
        // An empty master password stops the export before the file picker opens.
        if (_master.Password.Length == 0)
        {
            _master.ShowError("请输入主密码。"); return;
        }

        var path = await Ui.PickSaveFileAsync(_window, "导出私钥", _suggested, SshUi.SshDir, null);
        // A null path means the picker was cancelled, so the method does nothing.
        if (path is null)
        {
            return;
        }

        // The control values are read into locals here, so the lambda below captures plain values
        // instead of the controls.
        var format = Format;
        var pass = format == "pem" ? "" : _pass.Text;
        var creds = _master.Creds;
        var id = _id;

        var r = await _shell.SshCallAsync(a => a.Export(id, format, pass, path, creds));
        if (!r.Ok)
        {
            // Wrong credentials are shown under the master password box. Any other failure goes to
            // the dialog's error bar.
            if (r.Code == "VAULT_WRONG_CREDENTIALS")
            {
                _master.ShowError(r.Error);
            }
            else
            {
                _error.Message = r.Error; _error.IsOpen = true;
            }

            return;
        }

        _shell.ShowStatus(Strings.SshExported(path), StatusKind.Success);
        // Closing also triggers the Closed handler, which clears both secret boxes.
        _window.Close();
    }
}
