/*
 * Builds a modal dialog that writes a local SSH alias for a server and can optionally deploy a new
 * key to it. Opening the window loads the alias and key lists. Picking an existing alias copies
 * its settings into the fields. Save or deploy builds a form from the fields, calls the setup
 * service, then reloads the lists with the new alias selected. After a deploy that reports an old
 * key, the revoke button can remove that key once the user confirms. The _busy flag, set only
 * through SetBusy, gates the handlers and blocks closing while async work runs.
 */
using Lumen.UI.Controls;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

/// <summary>Reusable SSH dialog with a separate local SSH alias and optional key deployment.</summary>
internal sealed class SshHostSetupWindow
{
    readonly SshHostSetupService _setup;
    readonly VaultWindow _window;
    readonly TextBox _alias = new() { PlaceholderText = "例如 moon-admin" };
    readonly TextBox _host = new() { PlaceholderText = "域名或 IP 地址" };
    readonly TextBox _user = new() { PlaceholderText = "SSH 登录用户名" };
    readonly TextBox _port = new() { Text = "22" };
    readonly TextBox _jump = new() { PlaceholderText = "可留空，也可以填写已有跳板机别名" };
    readonly CheckBox _keepAlias = new() { Content = "迁移后沿用原别名", IsVisible = false };
    readonly ComboBox _existing = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly ComboBox _keys = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly InfoBar _info = new() { IsOpen = false, IsClosable = false };
    readonly Button _save = DialogKit.Btn("保存别名", 112);
    readonly Button _deploy = DialogKit.Btn("部署专属密钥", 134, "primary");
    readonly Button _revoke = DialogKit.Btn("移除旧授权", 105);
    readonly Button _close = DialogKit.Btn("取消", 88);
    readonly StackPanel _inputs;
    /// <summary>
    /// Existing alias used as the login source when provisioning. It is empty for a new or direct
    /// login, set by ChooseAsync, cleared by FillGit or the blank choice, and set to the saved
    /// alias after a successful run.
    /// </summary>
    string _bootstrap = "";
    /// <summary>
    /// Copied from the chosen alias's stored settings so that Form() passes it back unchanged on
    /// save or deploy.
    /// </summary>
    string _hostKeyAlias = "";
    bool _busy;
    /// <summary>
    /// Result of the last successful deploy in this dialog. RevokeAsync does nothing without it.
    /// </summary>
    SshProvisionedHost? _provisioned;

    SshHostSetupWindow(ShellController shell)
    {
        _setup = SshHostSetupService.ForUser(shell.Ssh);
        _inputs = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Field("已有别名", _existing), _keepAlias, Field("SSH 别名", _alias),
                Field("服务器地址", _host), Field("SSH 用户", _user), Field("端口", _port),
                Field("跳板机", _jump), Field("关联 Agent 密钥（可选）", _keys),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { Ui.TextButton("GitHub", () => FillGit("github.com"), "soft", "sm"), Ui.TextButton("Codeberg", () => FillGit("codeberg.org"), "soft", "sm") }
                },
                DialogKit.Text("普通服务器可自动部署公钥。GitHub / Codeberg 请在网页设置中添加公钥，再保存本机别名。", "caption", "secondary").With(t => t.TextWrapping = TextWrapping.Wrap)
            }
        };
        _revoke.IsVisible = false;
        var buttons = DialogKit.ButtonRow(_close, _revoke, _save, _deploy);
        Grid.SetRow(buttons, 1);
        _window = DialogKit.Create(shell, "配置 SSH 主机", 620, new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children = { new ScrollViewer { Content = new StackPanel { Spacing = 12, Children = { _inputs, _info } }, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }, buttons }
        }, 680);
        // Cancels closing while an operation is in flight, so the user cannot dismiss the dialog
        // mid-deploy.
        _window.Closing += (_, e) => e.Cancel = _busy;
        _window.Opened += async (_, _) => await RefreshAsync();
        _close.Click += (_, _) => _window.Close();
        _revoke.Click += async (_, _) => await RevokeAsync();
        _save.Click += async (_, _) => await RunAsync(false);
        _deploy.Click += async (_, _) => await RunAsync(true);
        // Setting SelectedItem inside LoadChoicesAsync also raises this event. Refresh and run
        // hold _busy at that point, so ChooseAsync returns early and leaves the freshly saved
        // fields alone.
        _existing.SelectionChanged += async (_, _) => await ChooseAsync();
        _keepAlias.IsCheckedChanged += (_, _) =>
        {
            // Applies only to an unmanaged existing alias. Checked locks the field to the original
            // alias; unchecked restores the derived new name.
            if (_existing.SelectedItem is HostChoice { Alias.Length: > 0 } existing && !existing.Managed)
            {
                _alias.IsReadOnly = _keepAlias.IsChecked == true;
                _alias.Text = _alias.IsReadOnly ? existing.Alias : NewName(existing.Alias);
            }
            RefreshButtons();
        };
        _host.TextChanged += (_, _) => RefreshButtons();
    }

    public static async Task ShowAsync(Window owner, ShellController shell) => await new SshHostSetupWindow(shell)._window.ShowModalAsync(owner);
    /// <summary>
    /// An empty alias stands for the "new entry" choice. An unmanaged alias is labelled as a login
    /// source.
    /// </summary>
    sealed record HostChoice(string Alias, bool Managed) { public override string ToString() => Alias.Length == 0 ? "新建或直接登录" : Managed ? Alias : Alias + "（作为登录来源）"; }
    /// <summary>
    /// A null key means the alias keeps its current key setting when saved.
    /// </summary>
    sealed record KeyChoice(SshKeyInfo? Key) { public override string ToString() => Key is null ? "保留当前设置" : Key.Title + " · " + Key.Fingerprint; }
    static FormField Field(string label, Control control) => new() { Label = label, Content = control };

    async Task RefreshAsync()
    {
        SetBusy(true);
        try { await LoadChoicesAsync(); }
        catch (Exception ex) when (Expected(ex)) { Say(ex.Message, Severity.Error); }
        finally { SetBusy(false); }
    }

    async Task LoadChoicesAsync(string selected = "")
    {
        var aliases = await _setup.HostsAsync();
        // The blank choice always comes first, so index 0 means a new entry.
        var choices = new[] { new HostChoice("", false) }.Concat(aliases.Select(a => new HostChoice(a.Alias, a.Managed))).ToArray();
        _existing.ItemsSource = choices;
        // Reselects the requested alias case-insensitively, for example "Moon" matches "moon". If
        // nothing matches, it falls back to the blank choice.
        _existing.SelectedItem = choices.FirstOrDefault(a => a.Alias.Equals(selected, StringComparison.OrdinalIgnoreCase)) ?? choices[0];
        var keys = await _setup.KeysAsync();
        // Only keys that are both agent-held and usable are offered, after the null "keep current"
        // entry.
        _keys.ItemsSource = new[] { new KeyChoice(null) }.Concat(keys.Keys.Where(k => k.Agent && k.Usable).Select(k => new KeyChoice(k))).ToArray();
        _keys.SelectedIndex = 0;
    }

    async Task ChooseAsync()
    {
        // Skips work while busy, which covers selection changes raised by LoadChoicesAsync.
        if (_busy || _existing.SelectedItem is not HostChoice choice) return;
        _keepAlias.IsChecked = false;
        _keepAlias.IsVisible = false;
        if (choice.Alias.Length == 0)
        {
            _bootstrap = ""; _hostKeyAlias = ""; _alias.IsReadOnly = false; return;
        }
        SetBusy(true);
        try
        {
            var form = await _setup.ReadAliasAsync(choice.Alias);
            _bootstrap = choice.Alias;
            _hostKeyAlias = form.HostKeyAlias;
            // A managed alias is edited in place under its own name. An unmanaged one gets a
            // derived name and the option to keep its original alias.
            _alias.IsReadOnly = choice.Managed;
            _alias.Text = choice.Managed ? choice.Alias : NewName(choice.Alias);
            _keepAlias.IsVisible = !choice.Managed;
            _host.Text = form.Host;
            _user.Text = form.User;
            _port.Text = form.Port.ToString();
            _jump.Text = form.Jump;
            _keys.SelectedIndex = 0;
        }
        catch (Exception ex) when (Expected(ex)) { Say(ex.Message, Severity.Error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Appends a suffix after cutting the alias to at most 60 characters, so the result is at most
    /// 63: "prod" becomes "prod-mp".
    /// </summary>
    static string NewName(string alias) => alias[..Math.Min(alias.Length, 60)] + "-mp";

    void FillGit(string domain)
    {
        // Selecting index 0 also triggers ChooseAsync with the blank choice, and these resets make
        // the form a fresh entry either way.
        _existing.SelectedIndex = 0; _keepAlias.IsChecked = false; _keepAlias.IsVisible = false; _bootstrap = _hostKeyAlias = ""; _alias.IsReadOnly = false;
        _alias.Text = domain; _host.Text = domain; _user.Text = "git"; _port.Text = "22"; _jump.Text = "";
        Say("每个平台使用一把密钥。把公钥加到账户的 SSH 密钥设置里，然后在这里关联对应的 Agent 密钥。", Severity.Info);
    }

    /// <summary>
    /// Trims each text field and treats null as empty. A port that is not a number, such as "abc"
    /// or "", becomes 0.
    /// </summary>
    SshHostForm Form() => new(_alias.Text?.Trim() ?? "", _host.Text?.Trim() ?? "", _user.Text?.Trim() ?? "",
        int.TryParse(_port.Text, out var p) ? p : 0, _jump.Text?.Trim() ?? "", _hostKeyAlias);

    async Task RunAsync(bool deploy)
    {
        if (_busy) return;
        _revoke.IsVisible = false;
        SetBusy(true);
        try
        {
            var form = Form();
            if (deploy)
            {
                // Progress messages from the service are shown in the info bar as they arrive.
                var result = _provisioned = await _setup.ProvisionAsync(form, _bootstrap, text => Say(text, Severity.Info), _keepAlias.IsChecked == true);
                // Revoke is offered only when the deploy reports a previous key.
                _revoke.IsVisible = result.OldKey.Length > 0;
                var backup = result.BackupFolder.Length == 0 ? "" : "\n配置备份：" + result.BackupFolder;
                Say($"部署并验证成功。可在终端运行 ssh {form.Alias}。\n新密钥指纹 {result.NewKey}\n原登录授权已保留。{backup}", Severity.Success);
            }
            else
            {
                // Passes the chosen agent key, or null to keep the current key setting.
                await _setup.SaveAliasAsync(form, (_keys.SelectedItem as KeyChoice)?.Key);
                Say("已保存，可在终端运行 ssh " + form.Alias + "。", Severity.Success);
            }
            // On success the saved alias becomes the login source and is reselected after reload.
            // The alias field is then locked.
            _bootstrap = form.Alias;
            await LoadChoicesAsync(form.Alias);
            _keepAlias.IsVisible = false; _keepAlias.IsChecked = false; _alias.IsReadOnly = true;
        }
        catch (Exception ex) when (Expected(ex)) { Say(ex.Message, Severity.Error); }
        finally { SetBusy(false); }
    }

    async Task RevokeAsync()
    {
        // Works only after a deploy in this dialog has recorded a provisioned host.
        if (_busy || _provisioned is not { } provisioned) return;
        var target = provisioned.Form;
        if (!await VaultUi.ConfirmAsync(_window,
            $"从 {target.User}@{target.Host}:{target.Port} 移除旧公钥 {provisioned.OldKey} 的授权？\n仍使用旧公钥连接这台机器的客户端将需要改用新密钥。",
            "移除旧 SSH 授权", "移除这把旧公钥", true)) return;
        SetBusy(true);
        // The button is hidden only after the removal succeeds. On failure it stays so the user
        // can try again.
        try { await _setup.RevokePreviousAsync(provisioned); _revoke.IsVisible = false; Say("已从此账号的授权文件移除旧公钥。仍可运行 ssh " + target.Alias + "。", Severity.Success); }
        catch (Exception ex) when (Expected(ex)) { Say(ex.Message, Severity.Error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Only these exception types are caught and shown in the info bar; any other exception passes
    /// out of the handlers.
    /// </summary>
    static bool Expected(Exception ex) => ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException or Interop.CoreException or System.ComponentModel.Win32Exception;

    void SetBusy(bool value)
    {
        _busy = value;
        _inputs.IsEnabled = !value;
        // Close and revoke follow busy directly. Save and deploy also depend on form state, so
        // RefreshButtons sets them.
        _close.IsEnabled = _revoke.IsEnabled = !value;
        RefreshButtons();
    }

    void RefreshButtons()
    {
        // Save is blocked while keep-alias is checked. Deploy is blocked for hosts the service
        // treats as hosted git, and this is rechecked whenever the host text changes.
        _save.IsEnabled = !_busy && _keepAlias.IsChecked != true;
        _deploy.IsEnabled = !_busy && !SshHostSetupService.IsHostedGit(Form());
    }

    /// <summary>
    /// Replaces any earlier message, so only the latest status stays visible.
    /// </summary>
    void Say(string text, Severity severity) { _info.Severity = severity; _info.Message = text; _info.IsOpen = true; }
}
