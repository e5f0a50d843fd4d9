/*
 * Shows the SSO sign-in state next to one button whose action follows that state. RefreshAsync
 * asks the core session for "account.status", turns the reply into a label and a button caption,
 * and keeps the state in _status. ActAsync reads _status to log out, cancel or log in, then
 * refreshes. Refreshes run when the card joins the visual tree and on core start or account-change
 * events, and a counter discards stale replies.
 */
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using Lumen.UI.Controls;

namespace LorbeLia.Windows.Views;

/// Settings section for the Moon SSO identity.
internal sealed class AccountSettingsCard : Card
{
    private readonly ShellController _shell;
    private readonly TextBlock _state = Ui.Text("正在读取账号状态…", "body");
    private readonly Button _action;
    /// <summary>
    /// Last known state from the core, plus the local value "clear_session". It decides both the
    /// button caption and what ActAsync sends.
    /// </summary>
    private string _status = "";
    private bool _busy;
    /// <summary>
    /// Every RefreshAsync call increments this, and a reply is applied only if no later refresh
    /// began while it was awaited. Example: refreshes 1 and 2 are both pending, and reply 1 arrives
    /// last; it sees _refresh at 2 and is dropped.
    /// </summary>
    private int _refresh;

    public AccountSettingsCard(ShellController shell)
    {
        _shell = shell;
        Header = "Moon SSO 账号";
        Description = "在系统浏览器中授权 LorbeLia。密码库仍用主密码解锁。";
        Classes.Add("flat");
        _state.TextWrapping = TextWrapping.Wrap;
        _action = Ui.TextButton("使用 Moon SSO 登录", () => _ = ActAsync(), "primary");
        // The button stays disabled until the first refresh reports a state it can act on.
        _action.IsEnabled = false;
        _state.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_action, 1);
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Margin = new global::Avalonia.Thickness(0, 6, 0, 0),
            Children =
            {
                _state,
                _action,
            },
        };
        // Subscribing on attach and unsubscribing on detach means account events are handled only
        // while the card is in the visual tree.
        AttachedToVisualTree += (_, _) =>
        {
            shell.EventReceived += AccountChanged;
            _ = RefreshAsync();
        };
        DetachedFromVisualTree += (_, _) => shell.EventReceived -= AccountChanged;
    }

    private void AccountChanged(CoreEvent ev)
    {
        if (ev.Type is "core.started" or "account.changed") _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        var request = ++_refresh;
        try
        {
            var payload = await _shell.SessionCallAsync("account.status");
            if (request != _refresh) return;
            _status = JsonRead.Str(payload, "state");
            var name = JsonRead.Str(payload, "name");
            var username = JsonRead.Str(payload, "username");
            var error = JsonRead.Str(payload, "error");
            _state.Text = _status switch
            {
                "signed_in" when name.Length > 0 && username.Length > 0 && name != username => $"已登录 {name}（{username}）",
                "signed_in" => "已登录 " + (name.Length > 0 ? name : username),
                "authorizing" => "请在浏览器内完成授权。",
                "unavailable" => "此版本尚未配置 Moon SSO。",
                _ when error == "session_storage" => "无法读取本机登录会话，可清除它后重试。",
                _ => error == "authorization_failed" ? "授权未完成，可以重新登录。" : "未登录",
            };
            // A session-storage error becomes "clear_session" so the button offers to clear it.
            // ActAsync handles that state like signed_in, by logging out.
            if (error == "session_storage") _status = "clear_session";
            _action.Content = _status switch
            {
                "signed_in" => "退出登录",
                "authorizing" => "取消授权",
                "clear_session" => "清除登录会话",
                _ => "使用 Moon SSO 登录",
            };
        }
        catch (CoreException)
        {
            if (request != _refresh) return;
            _status = "unavailable";
            _state.Text = "无法读取账号状态。";
        }
        // The "is ... or ..." pattern binds before &&, so the button is enabled only when idle and
        // in one of these four states. "unavailable" and unknown states keep it disabled.
        _action.IsEnabled = !_busy && _status is "signed_out" or "authorizing" or "signed_in" or "clear_session";
    }

    private async Task ActAsync()
    {
        // The busy flag ignores repeated clicks while a call is in flight.
        if (_busy) return;
        _busy = true;
        _action.IsEnabled = false;
        try
        {
            switch (_status)
            {
                case "signed_in":
                case "clear_session":
                    await _shell.SessionCallAsync("account.logout");
                    break;
                case "authorizing":
                    await _shell.SessionCallAsync("account.cancel");
                    break;
                case "signed_out":
                    var payload = await _shell.SessionCallAsync("account.login");
                    var url = JsonRead.Str(payload, "authorization_url");
                    // The authorization URL opens only if it is absolute https, on the one
                    // expected host, at the default port, with no user info, and OpenWebUrl
                    // returns null, which this code treats as success. Otherwise the pending
                    // authorization is cancelled and an error is shown.
                    if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                        && uri.Scheme == Uri.UriSchemeHttps
                        && uri.IdnHost.Equals("sso.lunar-auth.example", StringComparison.OrdinalIgnoreCase)
                        && uri.IsDefaultPort
                        && uri.UserInfo.Length == 0
                        && _shell.OpenWebUrl(uri.AbsoluteUri) is null)
                    {
                        break;
                    }
                    await _shell.SessionCallAsync("account.cancel");
                    _shell.ShowStatus("无法打开 Moon SSO 授权页。", StatusKind.Error);
                    break;
            }
        }
        catch (CoreException)
        {
            _shell.ShowStatus("Moon SSO 操作失败，请重试。", StatusKind.Error);
        }
        finally
        {
            // Busy is cleared before the refresh so the refresh can re-enable the button. This
            // also runs after failures.
            _busy = false;
            await RefreshAsync();
        }
    }
}
