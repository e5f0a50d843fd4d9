/*
 * Settings card that shows the vault auto-sync status and offers actions to create, join, approve,
 * sync, copy the recovery key and disconnect, each carried out through the shell's session calls.
 * The _enabled and _signedIn flags, taken from the last status read, decide which buttons are
 * visible and enabled, and _busy keeps a second operation from starting while one runs. Pairing
 * runs in a modal dialog that polls the pairing status on a two-second timer until it succeeds,
 * fails or is closed. The card listens to shell events only while it is attached to the visual
 * tree.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumen.UI.Controls;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

internal sealed class VaultSyncSettingsCard : Card
{
    private readonly ShellController _shell;
    private readonly TextBlock _state = Ui.Text("", "body");
    private readonly Button _create, _join, _approve, _restore, _sync, _key, _disconnect;
    /// <summary>
    /// _busy is checked by PairAsync and RunAsync; _enabled and _signedIn cache the results of the
    /// last status read that was kept.
    /// </summary>
    private bool _busy, _enabled, _signedIn;
    /// <summary>
    /// Refresh counter, so that only the most recent RefreshAsync applies its results.
    /// </summary>
    private int _refresh;

    public VaultSyncSettingsCard(ShellController shell)
    {
        _shell = shell;
        Header = "密码库自动同步";
        Description = "解锁时自动同步加密库。添加设备时，用同一 Harbor SSO 账号登录并核对 6 位码。";
        Classes.Add("flat");
        _state.TextWrapping = TextWrapping.Wrap;
        _create = Ui.TextButton("创建云端密码库", () => _ = SetUpAsync(false), "primary");
        _join = Ui.TextButton("用 6 位码连接", () => _ = PairAsync(true), "soft");
        _approve = Ui.TextButton("核对并批准新设备", () => _ = PairAsync(false), "soft");
        _restore = Ui.TextButton("使用应急恢复密钥", () => _ = SetUpAsync(true), "ghost");
        _sync = Ui.TextButton("立即同步", () => _ = RunAsync("sync.now"), "primary");
        _key = Ui.TextButton("复制应急恢复密钥", () => _ = RunAsync("sync.recovery_key"), "ghost");
        _disconnect = Ui.TextButton("断开此设备", () => _ = DisconnectAsync(), "ghost");
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { _create, _join, _approve, _sync, _restore, _key, _disconnect })
        {
            button.Margin = new Thickness(0, 0, 8, 6);
            actions.Children.Add(button);
        }
        Content = new StackPanel { Spacing = 10, Margin = new Thickness(0, 6, 0, 0), Children = { _state, actions } };
        RefreshButtons();
        // Every subscription made on attach is removed on detach, so handlers don't run for a
        // detached card; attaching also refreshes, so the status is current when shown.
        AttachedToVisualTree += (_, _) => { _shell.EventReceived += Changed; _shell.StateChanged += Refresh; Refresh(); };
        DetachedFromVisualTree += (_, _) => { _shell.EventReceived -= Changed; _shell.StateChanged -= Refresh; };
    }

    /// <summary>
    /// Only these three event types cause a status reread; all other events are ignored.
    /// </summary>
    private void Changed(CoreEvent ev) { if (ev.Type is "core.started" or "account.changed" or "sync.changed") Refresh(); }
    private void Refresh() => _ = RefreshAsync();

    private async Task RefreshAsync()
    {
        // Each refresh takes a new number; after both awaits, a result is dropped if a newer
        // refresh has started, e.g. request 3 returning after request 4 began is discarded.
        var request = ++_refresh;
        try
        {
            var account = await _shell.SessionCallAsync("account.status");
            var status = await _shell.SessionCallAsync("sync.status");
            if (request != _refresh) return;
            _signedIn = JsonRead.Str(account, "state") == "signed_in";
            _enabled = JsonRead.Bool(status, "enabled");
            var last = JsonRead.Long(status, "last_sync");
            var error = JsonRead.Str(status, "error");
            // Messages are chosen in priority order: not signed in, vault locked, a reported
            // error, not enabled, then the last sync time; a last_sync of 0 shows the
            // waiting-for-first-sync text.
            _state.Text = !_signedIn ? "请先登录 Harbor SSO。"
                : !_shell.VaultUnlocked ? "解锁密码库后同步。"
                : error.Length > 0 ? ErrorText(error)
                : !_enabled ? "还未连接云端密码库。"
                : last != 0 ? $"上次同步 {DateTimeOffset.FromUnixTimeSeconds(last).ToLocalTime():g}" : "已连接，等待首次同步。";
        }
        catch (CoreException) { if (request != _refresh) return; _state.Text = "无法读取同步状态。"; }
        // Stale results, including stale errors, return before this line, so button states follow
        // only the latest refresh.
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        // Setup actions show only while sync is off, and management actions only while it is on.
        _create.IsVisible = _join.IsVisible = _restore.IsVisible = !_enabled;
        _approve.IsVisible = _sync.IsVisible = _key.IsVisible = _disconnect.IsVisible = _enabled;
        // Account-bound actions need sign-in and an unlocked vault; copying the key needs only the
        // unlocked vault, and disconnect is available whenever no operation is running.
        _create.IsEnabled = _join.IsEnabled = _restore.IsEnabled = _approve.IsEnabled = _sync.IsEnabled = !_busy && _signedIn && _shell.VaultUnlocked;
        _key.IsEnabled = !_busy && _shell.VaultUnlocked;
        _disconnect.IsEnabled = !_busy;
    }

    /// <summary>
    /// With join set, asks for a recovery key in a modal dialog and sends mode "join" with it;
    /// otherwise sends mode "create" with an empty key.
    /// </summary>
    private async Task SetUpAsync(bool join)
    {
        var key = "";
        if (join)
        {
            var password = new TextBox { PasswordChar = '•', IsUndoEnabled = false, PlaceholderText = "应急恢复密钥" };
            var save = DialogKit.Btn("连接并合并", 100, "primary"); var cancel = DialogKit.Btn("取消", 88);
            var hint = Ui.Text("无法使用旧设备时，粘贴备份的应急恢复密钥。云端库会与本机库合并。", "caption");
            hint.TextWrapping = TextWrapping.Wrap;
            var window = DialogKit.Create(_shell, "使用应急恢复密钥", 465, new StackPanel { Spacing = 8, Children = { hint, password, DialogKit.ButtonRow(cancel, save) } });
            cancel.Click += (_, _) => window.Close(); save.Click += (_, _) => { key = password.Text?.Trim() ?? ""; window.Close(); };
            // The box is cleared once the dialog closes; cancelling, closing the window or
            // entering a blank key leaves key empty and stops before any call.
            await window.ShowModalAsync(VaultUi.OwnerOf(this)); password.Text = ""; if (key.Length == 0) return;
        }
        await RunAsync("sync.enable", new { mode = join ? "join" : "create", key });
    }

    /// <summary>
    /// With requester set, starts pairing from the new device; otherwise prepares approval on the
    /// existing device, the only side that shows the approve button.
    /// </summary>
    private async Task PairAsync(bool requester)
    {
        // _busy stays set for the whole dialog, so the other card actions stay disabled until
        // pairing ends.
        if (_busy) return;
        _busy = true;
        RefreshButtons();
        var note = Ui.Text("正在连接…", "body");
        note.TextWrapping = TextWrapping.Wrap;
        var code = Ui.Text("", "title");
        var approve = DialogKit.Btn("两台设备上的码一致，批准", 185, "primary");
        approve.IsVisible = !requester;
        approve.IsEnabled = false;
        var cancel = DialogKit.Btn("取消配对", 90);
        var window = DialogKit.Create(_shell, requester ? "用 6 位码连接" : "核对并批准新设备", 505,
            new StackPanel { Spacing = 10, Children = { note, code, DialogKit.ButtonRow(cancel, approve) } });
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // These locals are shared by Step and the window handlers: closed after the window closes,
        // complete once pairing succeeds, inFlight while a call is pending so ticks and clicks
        // don't overlap; compare holds the last received code.
        var closed = false;
        var complete = false;
        var inFlight = false;
        var compare = "";

        // Sends one call and acts on the returned state: connected or sent finishes, expired,
        // cancelled or idle stops polling, and any other state updates the note and restarts the
        // timer.
        async Task Step(string method)
        {
            if (closed || complete || inFlight) return;
            inFlight = true;
            approve.IsEnabled = false;
            try
            {
                // Only the approve call sends a pin, the last code received, so the approval is
                // tied to the code the user compared.
                var payload = await _shell.SessionCallAsync(method, method == "sync.pair_approve" ? new { pin = compare } : null);
                // A reply that arrives after the dialog has closed is ignored, so it never touches
                // a closed window.
                if (closed) return;
                var state = JsonRead.Str(payload, "state");
                compare = JsonRead.Str(payload, "code");
                code.Text = compare;
                var name = JsonRead.Str(payload, "device");
                if (state is "connected" or "sent")
                {
                    complete = true;
                    _shell.ShowStatus(state == "connected" ? "已连接云端密码库。" : "已批准新设备。", StatusKind.Success);
                    window.Close();
                    return;
                }
                if (state is "expired" or "cancelled" or "idle")
                {
                    timer.Stop();
                    note.Text = "配对已取消或过期。关闭后可重新发起。";
                    return;
                }
                note.Text = state == "compare"
                    ? requester ? "请在旧设备上核对这 6 位码并批准。" : "核对新设备「" + name + "」上显示的 6 位码。只有完全一致才批准。"
                    : requester ? "请在旧设备打开同步设置，点击「核对并批准新设备」。" : "正在等待新设备「" + name + "」显示 6 位码。";
                // Approve is clickable only on the approving device and only in the compare state;
                // every Step disables it at its start.
                approve.IsEnabled = !requester && state == "compare";
                timer.Start();
            }
            catch (CoreException e)
            {
                if (closed) return;
                code.Text = "";
                note.Text = ErrorText(e.Code);
                // A network error while polling status keeps the timer running so polling retries;
                // any other error, or any error from start, prepare or approve, stops it.
                if (method != "sync.pair_status" || e.Code != "SYNC_NETWORK") timer.Stop();
            }
            finally { inFlight = false; }
        }

        timer.Tick += (_, _) => _ = Step("sync.pair_status");
        approve.Click += (_, _) => _ = Step("sync.pair_approve");
        cancel.Click += (_, _) => window.Close();
        // Opening the window runs the first step; later steps come from timer ticks or the approve
        // button.
        window.Opened += (_, _) => _ = Step(requester ? "sync.pair_start" : "sync.pair_prepare");
        // However the window is closed, polling stops and the shown code is cleared.
        window.Closed += (_, _) => { closed = true; timer.Stop(); code.Text = ""; };
        await window.ShowModalAsync(VaultUi.OwnerOf(this));
        // If pairing didn't finish, a cancel call is sent, and its failure is swallowed so _busy
        // is still reset.
        if (!complete)
            try { await _shell.SessionCallAsync("sync.pair_cancel"); }
            catch (CoreException) { }
        _busy = false;
        await RefreshAsync();
    }

    private async Task DisconnectAsync()
    {
        if (await VaultUi.ConfirmAsync(this, "停止这台设备的自动同步。云端和本机密码库都会保留。", "断开此设备", "断开", false))
            await RunAsync("sync.disconnect");
    }

    /// <summary>
    /// Returns at once if an operation is already running; otherwise it marks the card busy and
    /// makes the call, and the finally block always clears busy and rereads the status.
    /// </summary>
    private async Task RunAsync(string method, object? parameters = null)
    {
        if (_busy) return;
        _busy = true;
        RefreshButtons();
        try
        {
            var result = await _shell.SessionCallAsync(method, parameters);
            // The key is copied only if the vault is still unlocked after the call; a non-null
            // result from the copy is shown as an error.
            if (method == "sync.recovery_key" && _shell.VaultUnlocked && await _shell.CopySensitiveTextAsync(JsonRead.Str(result, "key"), "应急恢复密钥", 30) is { } copyError)
                _shell.ShowStatus(copyError, StatusKind.Error);
            // A successful sync.enable call can still report an error field, so success is
            // announced only when that field is empty.
            if (method == "sync.enable" && JsonRead.Str(result, "error").Length == 0)
                _shell.ShowStatus("已连接。可备份应急恢复密钥。", StatusKind.Success);
        }
        catch (CoreException error) { _shell.ShowStatus(ErrorText(error.Code), StatusKind.Error); }
        finally { _busy = false; await RefreshAsync(); }
    }

    /// <summary>
    /// Maps core error codes to messages, and any unknown code falls back to a generic retry
    /// message.
    /// </summary>
    private static string ErrorText(string code) => code switch
    {
        "SYNC_SIGN_IN" => "请重新登录 Harbor SSO。",
        "SYNC_ACCOUNT" => "此密码库已连接到另一 Harbor SSO 账号。",
        "SYNC_EXISTS" => "该账号已有云端库，请使用 6 位码连接。",
        "SYNC_KEY" => "同步密钥无法解密云端密码库。",
        "SYNC_MISSING" => "没有找到此账号的云端密码库。",
        "SYNC_CONFLICT" => "其他设备刚更新了密码库，将自动重试。",
        "SYNC_DATA" => "云端密码库格式错误或超出大小限制。",
        "VAULT_LOCKED" => "解锁密码库后同步。",
        "PAIR_MISSING" => "没有等待中的配对。请先在新设备发起连接。",
        "PAIR_BUSY" => "近期已有配对请求，请等它的有效期结束后再试。",
        "PAIR_INVALID" or "PAIR_STATE" => "配对已失效，请重新发起。",
        "PAIR_CONFIRM" => "核对当前两台设备的 6 位码后再批准。",
        _ => "同步暂时失败，连接后将自动重试。",
    };
}
