/*
 * Lets the user switch AI connector requests on or off and manage a connection token for each of
 * the two clients, "codex" and "grok". Each client row has generate and revoke buttons that go
 * through ChangeAsync. ChangeAsync confirms with the user, calls the core session and, after a
 * successful generation, opens ShowConnectionAsync. That modal dialog copies the token in the form
 * the client needs.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using Lumen.UI.Controls;

namespace LorbeLia.Windows.Views;

/// Settings for AI connector requests and per-client connection tokens.
internal sealed class AgentSettingsCard : Card
{
    private readonly ShellController _shell;
    private readonly StackPanel _actions = new() { Spacing = 10 };

    public AgentSettingsCard(ShellController shell)
    {
        _shell = shell;
        Header = "AI 连接器";
        Classes.Add("flat");
        // The switch starts from the stored preference and pushes each change through
        // SetAgentRequests.
        var toggle = new ToggleSwitch { IsChecked = shell.Prefs.AgentRequests };
        global::Avalonia.Automation.AutomationProperties.SetName(toggle, "接收 AI 请求");
        toggle.IsCheckedChanged += (_, _) => shell.SetAgentRequests(toggle.IsChecked == true);
        var url = new SelectableTextBlock { Text = "https://release.lunar-auth.example/vault-agent/mcp", TextWrapping = TextWrapping.Wrap };
        Content = new StackPanel
        {
            Spacing = 10,
            Margin = new global::Avalonia.Thickness(0, 6, 0, 0),
            Children =
            {
                SettingRows.SettingRow("接收 AI 请求", "在密码库解锁期间接收 Codex 和 Grok Bot 的请求，每次由你决定是否批准。", toggle),
                url,
                _actions,
            },
        };
        foreach (var client in new[] { "codex", "grok" })
        {
            var name = ShellController.AgentClientName(client);
            var make = DialogKit.Btn("生成连接令牌");
            var revoke = DialogKit.Btn("撤销连接");
            // foreach gives each iteration its own client variable, so each pair of buttons acts
            // on its own client.
            make.Click += async (_, _) => await ChangeAsync(client, true);
            revoke.Click += async (_, _) => await ChangeAsync(client, false);
            _actions.Children.Add(SettingRows.SettingRow(name, null, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { make, revoke },
            }));
        }
    }

    private async Task ChangeAsync(string client, bool make)
    {
        var name = ShellController.AgentClientName(client);
        // Only generation needs an unlocked vault; revoking is allowed while locked.
        if (make && !_shell.VaultUnlocked)
        {
            _shell.ShowStatus("请先解锁密码库。", StatusKind.Error);
            return;
        }
        if (!await VaultUi.ConfirmAsync(
            this,
            make
                ? "新令牌有效期为 30 天。生成时会替换此设备上该客户端的旧令牌。"
                : "撤销后，此客户端的旧令牌和待批准请求立即失效。",
            make ? $"生成 {name} 连接令牌" : $"撤销 {name} 连接",
            make ? "生成" : "撤销",
            false)) return;
        // Disabling the whole button list prevents overlapping requests. The finally block
        // re-enables it after success, an early return or an error.
        _actions.IsEnabled = false;
        try
        {
            var payload = await _shell.SessionCallAsync(make ? "agent.connect" : "agent.revoke", new { client });
            if (!make)
            {
                _shell.ShowStatus($"{name} 已撤销。", StatusKind.Success);
                return;
            }
            var token = JsonRead.Str(payload, "token");
            // An empty token, or a vault that was locked while the call was pending, ends quietly
            // without showing the token.
            if (token.Length == 0 || !_shell.VaultUnlocked) return;
            await ShowConnectionAsync(name, token, client == "grok");
        }
        catch (CoreException e)
        {
            // Core error codes map to a sign-in message, an unlock message or a generic message.
            _shell.ShowStatus(e.Code switch
            {
                "SYNC_SIGN_IN" or "SYNC_ACCOUNT" => "请先登录 Moon SSO。",
                "VAULT_LOCKED" => "请先解锁密码库。",
                _ => "暂时无法连接 LorbeLia 服务。",
            }, StatusKind.Error);
        }
        finally { _actions.IsEnabled = true; }
    }

    private async Task ShowConnectionAsync(string name, string token, bool grok)
    {
        // Grok receives the token as a full Authorization header value, "Bearer " plus the token.
        // Codex receives the bare token.
        var copy = DialogKit.Btn(grok ? "复制 HTTP 标头值" : "复制连接令牌", 130, "primary");
        var close = DialogKit.Btn("完成");
        var hint = grok
            ? "添加远程 HTTPS 连接器，服务器 URL 使用上面的地址。HTTP 标头名称填 Authorization，再粘贴复制的值。客户端 ID 留空。"
            : "添加远程 MCP 服务器，服务器 URL 使用上面的地址。把复制的令牌用作 Bearer token。";
        var status = Ui.Text("", "caption", "secondary");
        var dialog = DialogKit.Create(_shell, $"{name} 连接令牌", 510, new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Ui.Text($"{name} 连接令牌", "title"),
                Ui.Text(hint, "secondary"),
                status,
                DialogKit.ButtonRow(close, copy),
            },
        });
        copy.Click += async (_, _) =>
        {
            // Copying is refused if the vault was locked while the dialog stayed open.
            if (!_shell.VaultUnlocked) return;
            // A non-null result from CopySensitiveTextAsync is shown as the status. Null shows a
            // note that the copy clears in 30 seconds, matching the 30 passed here.
            status.Text = await _shell.CopySensitiveTextAsync(grok ? $"Bearer {token}" : token, $"{name} 连接令牌", 30, false)
                ?? "已复制，30 秒后自动清除。";
        };
        close.Click += (_, _) => dialog.Close();
        await dialog.ShowModalAsync(VaultUi.OwnerOf(this));
    }
}
