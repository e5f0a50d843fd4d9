/*
 * Builds the modal dialogs for the vault on Avalonia: a reusable credential panel (master password
 * plus optional key file), a confirm dialog around it, a health report that can hand back one item
 * id, and a settings dialog for two timeouts. Each dialog is built through DialogKit.Create, and
 * its button handlers write a captured local and close the window. The method awaits
 * ShowModalAsync and then returns that local. Vault data is fetched in each window's Opened
 * handler, so the window shows first and fills in when the call completes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using FormField = Lumen.UI.Controls.FormField;
using Orientation = Avalonia.Layout.Orientation;

namespace LorbeLia.Windows.Views;

/// <summary>The credential step: master password plus an optional key file, assembled into <see cref="VaultCreds"/>. Enter in the password field raises Submit.</summary>
internal sealed class CredsBox : StackPanel
{
    private readonly FormField _field = new();
    /// <summary>
    /// Undo is disabled so the field keeps no undo history of typed password text.
    /// </summary>
    private readonly TextBox _password = new() { PasswordChar = '•', IsUndoEnabled = false };
    private readonly TextBlock _keyName = Ui.Text("", "caption", "tertiary").With(t => { t.VerticalAlignment = VerticalAlignment.Center; t.TextWrapping = TextWrapping.NoWrap; t.TextTrimming = TextTrimming.CharacterEllipsis; t.MaxWidth = 240; });
    private readonly Button _pick, _drop;
    private readonly StackPanel _keyRow = new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Raw key file bytes, or null when none is chosen; only SetKeyFile changes it, which keeps the
    /// label and the drop button in step.
    /// </summary>
    private byte[]? _keyFile;

    /// <summary>Raised when Enter is pressed in the password field.</summary>
    public event Action? Submit;
    /// <summary>
    /// Raised on every text change, after the error-clearing check has run.
    /// </summary>
    public event Action? PasswordChanged;

    public CredsBox()
    {
        _field.Content = _password;
        Children.Add(_field);
        _pick = Ui.Button("key", "选择密钥文件…", () => PickKeyFileAsync(), "ghost", "sm");
        _drop = Ui.TextButton("不使用", () => SetKeyFile(null, null), "ghost", "sm");
        _drop.IsVisible = false;
        _keyRow.Children.Add(_pick);
        _keyRow.Children.Add(_drop);
        _keyRow.Children.Add(_keyName);
        Children.Add(_keyRow);
        Caption = "主密码";
        _keyName.Text = "未选择密钥文件";

        // Tunnel routing lets this handler see Enter before the TextBox does. Marking it handled
        // stops later handlers on the route from also acting on the same key press.
        _password.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Submit?.Invoke(); }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Typing clears the error so a stale message doesn't stay under new input. TextChanged
        // arrives after the change, so the clear that follows a failed attempt must not drop the
        // error shown for it.
        _password.TextChanged += (_, _) =>
        {
            // For example, Clear() after a failed attempt sets the text to "" and the error stays;
            // typing "a" then gives length 1 and removes it.
            if (_password.Text?.Length > 0) _field.Error = null;
            PasswordChanged?.Invoke();
        };
    }

    public string Caption { get => _field.Label ?? ""; set => _field.Label = value; }
    public bool ShowKeyFile { get => _keyRow.IsVisible; set => _keyRow.IsVisible = value; }
    public string Password => _password.Text ?? "";
    public byte[]? KeyFile => _keyFile;
    /// <summary>
    /// Builds a new VaultCreds on each read from the current password text and key file bytes.
    /// </summary>
    public VaultCreds Creds => new(Password, _keyFile);

    public void FocusPassword() => _password.Focus();
    /// <summary>
    /// By default the chosen key file stays selected; passing true also drops it and resets the
    /// label.
    /// </summary>
    public void Clear(bool keyFileToo = false)
    {
        _password.Text = "";
        if (keyFileToo) SetKeyFile(null, null);
    }
    /// <summary>
    /// An empty message is treated like null, so the field shows no error.
    /// </summary>
    public void ShowError(string? message) => _field.Error = string.IsNullOrEmpty(message) ? null : message;

    /// <summary>
    /// Cancelling the picker changes nothing. A failed load shows the error and keeps any
    /// previously chosen key file. A successful load clears the error and stores the bytes under
    /// the file name.
    /// </summary>
    private async Task PickKeyFileAsync()
    {
        var path = await VaultUi.PickOpenFileAsync(this, "密钥文件（可选）");
        if (path is null) return;
        var (bytes, error) = KeyFileRules.Load(path);
        if (bytes is null) { ShowError(error); return; }
        ShowError(null);
        SetKeyFile(bytes, System.IO.Path.GetFileName(path));
    }

    private void SetKeyFile(byte[]? bytes, string? name)
    {
        _keyFile = bytes;
        // A null name still produces a label, built from an empty name.
        _keyName.Text = bytes is null ? "未选择密钥文件" : Strings.KeyFileChosen(name ?? "");
        _drop.IsVisible = bytes is not null;
    }
}

/// <summary>Generic confirm dialog collecting credentials.</summary>
internal static class AskCredsDialog
{
    /// <summary>
    /// Returns null when the dialog is cancelled or closed any other way. When allowEmpty is false,
    /// both the OK button and Enter refuse an empty password and show an error instead of closing.
    /// </summary>
    public static async Task<VaultCreds?> AskAsync(Window owner, ShellController shell,
        string title, string prompt, string caption, bool allowEmpty)
    {
        var box = new CredsBox { Caption = caption };
        VaultCreds? result = null;
        var ok = DialogKit.Btn("确定", 90, "primary");
        ok.IsDefault = true;
        var cancel = DialogKit.Btn("取消", 90);
        var body = new StackPanel { Spacing = 12 }.With(p =>
        {
            p.Children.Add(Ui.Text(title, "subtitle"));
            p.Children.Add(Ui.Text(prompt, "secondary"));
            p.Children.Add(box);
            p.Children.Add(DialogKit.ButtonRow(cancel, ok));
        });
        var w = DialogKit.Create(shell, title, 460, body);
        ok.Click += (_, _) =>
        {
            if (box.Password.Length == 0 && !allowEmpty) { box.ShowError("请输入当前的主密码。"); return; }
            result = box.Creds; w.Close();
        };
        cancel.Click += (_, _) => w.Close();
        // Enter in the password field takes the same path as the OK click, so the two ways to
        // confirm behave alike.
        box.Submit += () => { if (box.Password.Length == 0 && !allowEmpty) box.ShowError("请输入当前的主密码。"); else { result = box.Creds; w.Close(); } };
        w.Opened += (_, _) => box.FocusPassword();
        await w.ShowModalAsync(owner);
        // Once the dialog is closed, the panel's password and key file are wiped; result already
        // holds its own VaultCreds built before closing.
        box.Clear(true);
        return result;
    }
}

/// <summary>密码健康报告。用于完全本机的统计（不联网、不碰泄露库），每组只是把结果摆出来而已。</summary>
internal static class HealthWindow
{
    /// <summary>Returns the id of an item the user asked to inspect, or null.</summary>
    public static async Task<string?> PickAsync(Window owner, ShellController shell)
    {
        // Stays null unless a row's view button is pressed; closing any other way returns null.
        string? picked = null;
        var summary = new InfoBar { Severity = Severity.Info, Message = "正在读取密码库…" };
        var list = new StackPanel { Spacing = 10 };
        var close = DialogKit.Btn("关闭", 90);
        var buttons = DialogKit.ButtonRow(close);
        var w = DialogKit.Create(shell, "密码健康报告", 600, new DockPanel().With(p =>
        {
            DockPanel.SetDock(buttons, Dock.Bottom);
            p.Children.Add(buttons);
            p.Children.Add(new StackPanel { Spacing = 10 }.With(c =>
            {
                c.Margin = new Thickness(0, 0, 0, 10);
                DockPanel.SetDock(c, Dock.Top);
                c.Children.Add(Ui.Text("密码健康报告", "title"));
                c.Children.Add(Ui.Text("所有检查都只在本机完成，不联网，也不会查询泄露库。回收站和笔记不计入。", "caption", "tertiary"));
                c.Children.Add(summary);
            }));
            p.Children.Add(new ScrollViewer { Content = list });
        }), 600);
        close.Click += (_, _) => w.Close();

        w.Opened += async (_, _) =>
        {
            // Runs after the window is shown. On failure the summary turns into an error and the
            // list stays empty.
            var r = await shell.VaultCallAsync(a => a.Health());
            if (!r.Ok) { summary.Severity = Severity.Error; summary.Message = r.Error ?? "密码库操作失败。"; return; }
            var h = r.Value;
            var groups = HealthView.Groups(h).ToList();
            // Warning if at least one group has items; success only when every group is empty.
            summary.Severity = groups.Any(g => g.Items.Count > 0) ? Severity.Warning : Severity.Success;
            // A second line is added for the count of entries without TOTP, but only when that
            // count is above zero.
            summary.Message = HealthView.Summary(h) + (h.WithoutTotp > 0 ? "\n" + Strings.HealthWithoutTotp(h.WithoutTotp) : "");
            foreach (var g in groups)
            {
                var rows = new StackPanel { Spacing = 0 };
                foreach (var it in g.Items)
                {
                    // The id is copied per row so that each view button's lambda captures its own
                    // item.
                    var id = it.Id;
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 3) };
                    // The separator and info text are appended only when the info is non-empty.
                    row.Children.Add(new TextBlock { Text = it.Info.Length > 0 ? it.Title + "  ·  " + it.Info : it.Title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                    // Sets picked and closes the window, so PickAsync returns this id.
                    var open = Ui.TextButton("查看", () => { picked = id; w.Close(); }, "ghost", "sm");
                    Grid.SetColumn(open, 1); row.Children.Add(open);
                    rows.Children.Add(row);
                }
                // The header carries the item count, e.g. a group with three items reads "Title
                // (3)".
                list.Children.Add(new Card { Header = g.Title + " (" + g.Items.Count + ")", Description = g.Hint, Content = rows }.With(c => { c.Classes.Add("flat"); c.Classes.Add("compact"); }));
            }
        };
        await w.ShowModalAsync(owner);
        return picked;
    }
}

/// <summary>Vault preferences, read from and written back to core settings.</summary>
internal static class VaultSettingsWindow
{
    public static async Task ShowAsync(Window owner, ShellController shell)
    {
        // Invariant culture keeps the numbers free of locale-specific formatting, both when
        // filling the fields and when saving.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var autolock = new TextBox { Width = 120 };
        var clip = new TextBox { Width = 120 };
        var autolockField = new FormField { Label = "无操作多少秒后自动锁定（0 = 永不）", Content = autolock };
        var clipField = new FormField { Label = "复制的机密多少秒后清除剪贴板（0 = 不清除）", Content = clip };
        var kdf = Ui.Text("", "caption", "tertiary");
        var result = new InfoBar { IsOpen = false };
        var save = DialogKit.Btn("保存", 90, "primary");
        save.IsDefault = true;
        var close = DialogKit.Btn("关闭", 90);
        var body = new StackPanel { Spacing = 14 }.With(p =>
        {
            p.Children.Add(Ui.Text("密码库设置", "title"));
            p.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20 }.With(r => { r.Children.Add(autolockField); r.Children.Add(clipField); }));
            p.Children.Add(kdf);
            p.Children.Add(result);
            p.Children.Add(DialogKit.ButtonRow(close, save));
        });
        var w = DialogKit.Create(shell, "密码库设置", 520, body);

        w.Opened += async (_, _) =>
        {
            // On open, the current values are loaded from the vault status. On failure only the
            // error bar is shown and both fields stay empty.
            var st = await shell.VaultCallAsync(a => a.Status());
            if (!st.Ok) { result.Severity = Severity.Error; result.Message = st.Error ?? ""; result.IsOpen = true; return; }
            autolock.Text = st.Value.AutolockS.ToString(inv);
            clip.Text = st.Value.ClipClearS.ToString(inv);
            // The KDF line is filled only when the status reports a non-empty KDF.
            if (st.Value.Kdf.Length > 0) kdf.Text = Strings.VaultKdfInfo(st.Value.Kdf);
        };

        save.Click += async (_, _) =>
        {
            // Both fields are parsed before anything is checked, so both errors can show at once;
            // a null error clears a stale one.
            var (auto, autoError) = VaultSettingsForm.ParseAutolock(autolock.Text ?? "");
            var (clear, clearError) = VaultSettingsForm.ParseClipClear(clip.Text ?? "");
            autolockField.Error = autoError;
            clipField.Error = clearError;
            if (auto is null || clear is null) return;
            // The ?? chain sends the clipboard setting only when the first call returned no error.
            // If the autolock save fails, its error is shown and the second call is never made.
            var error = await shell.CallAsync(h => h.SettingsSet("vault_autolock_s", auto.Value.ToString(inv)))
                        ?? await shell.CallAsync(h => h.SettingsSet("vault_clip_clear_s", clear.Value.ToString(inv)));
            // The shell's in-memory autolock value is updated only when both calls succeeded.
            if (error is null) shell.VaultAutolockSeconds = auto.Value;
            result.Severity = error is null ? Severity.Success : Severity.Error;
            result.Message = error ?? "已保存";
            result.IsOpen = true;
        };
        close.Click += (_, _) => w.Close();
        // Saving leaves the dialog open; only the close button or closing the window ends this
        // await.
        await w.ShowModalAsync(owner);
    }
}
