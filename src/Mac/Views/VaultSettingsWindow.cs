/*
 * Builds two modal vault dialogs for the Mac shell. The settings dialog fills its boxes from the
 * vault status when it opens, validates edits with the form parsers, writes each setting through
 * the shell and reapplies capture privacy to itself. The change-master dialog debounces strength
 * checks of the new password, validates all three fields, asks for confirmation and then calls the
 * vault. It clears every field after that call and again on close. All state lives in local
 * closures and ends when the modal closes.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using LorbeLia.Mac;
using LorbeLia.Windows;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>
/// 密码库设置。
/// </summary>
internal static class VaultSettingsWindow
{
    public static async Task ShowAsync(Window owner, MacController shell)
    {
        var inv = CultureInfo.InvariantCulture;
        var autolock = new TextBox { Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        var clip = new TextBox { Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        var capture = new CheckBox
        {
            Content = "防止截屏和录屏（密码库页面显示期间）",
            IsChecked = shell.PreventCapture,
            Margin = new Thickness(0, 14, 0, 0),
        };
        var result = DialogKit.Text("");
        var kdf = DialogKit.Text("", VaultUi.MutedBrush, 12, false, 10, 0);
        var ok = DialogKit.Btn("保存");
        ok.IsDefault = true;
        var close = DialogKit.Btn("关闭");

        // Runs on each Opened event. On a failed status call it shows the error and leaves both
        // boxes empty. The key-derivation line is set only when Kdf is non-empty, so otherwise it
        // stays blank.
        var load = new Func<Task>(async () =>
        {
            var status = await shell.VaultCallAsync(api => api.Status());
            if (!status.Ok)
            {
                result.Text = status.Error ?? "";
                result.Foreground = VaultUi.ErrorBrush;
                return;
            }
            autolock.Text = status.Value.AutolockS.ToString(inv);
            clip.Text = status.Value.ClipClearS.ToString(inv);
            if (status.Value.Kdf.Length > 0) kdf.Text = Strings.VaultKdfInfo(status.Value.Kdf);
        });

        var w = DialogKit.Create(shell, "密码库设置", 500, Ui.Column(0,
            DialogKit.Text("无操作多少秒后自动锁定（0 = 永不）", null, 0, false, 0, 4),
            autolock,
            DialogKit.Text("复制的机密多少秒后清除剪贴板（0 = 不清除）", null, 0, false, 12, 4),
            clip,
            capture,
            DialogKit.Text("使用 macOS 的窗口共享设置：截屏和录屏里这些窗口会是空白。较新的 macOS 上部分录屏或投屏工具可能不受此限制。", VaultUi.MutedBrush, 12, false, 2, 0),
            kdf,
            result,
            DialogKit.ButtonRow(close, ok)), 440, true);

        w.Opened += async (_, _) => await load();
        ok.Click += async (_, _) =>
        {
            // Both parsers run before the check so either field can block saving. When both fail,
            // the autolock error is shown because ?? takes the first non-null message.
            var (auto, autoError) = VaultSettingsForm.ParseAutolock(autolock.Text ?? "");
            var (clear, clipError) = VaultSettingsForm.ParseClipClear(clip.Text ?? "");
            if (auto == null || clear == null)
            {
                result.Foreground = VaultUi.ErrorBrush;
                result.Text = autoError ?? clipError ?? "";
                return;
            }
            // The ?? chain sends the clip-clear setting only when the autolock call returned null.
            // If the first write fails, the second is never attempted and its error is reported
            // instead.
            var error = await shell.CallAsync(x => x.SettingsSet("vault_autolock_s", auto.Value.ToString(inv)))
                        ?? await shell.CallAsync(x => x.SettingsSet("vault_clip_clear_s", clear.Value.ToString(inv)));
            // The capture preference is stored and applied even when a settings write above
            // failed.
            shell.SetPreventCapture(capture.IsChecked == true);
            // Reapplies privacy to this dialog right away, so turning the checkbox on or off
            // affects the open window itself.
            MacWindowPrivacyRefresh(w, shell);
            if (error == null)
            {
                result.Foreground = VaultUi.OkBrush;
                result.Text = "已保存";
            }
            else
            {
                result.Foreground = VaultUi.ErrorBrush;
                result.Text = error;
            }
        };
        close.Click += (_, _) => w.Close();
        await VaultUi.ShowModalAsync(w, owner);
    }

    private static void MacWindowPrivacyRefresh(Window w, MacController shell)
    {
        Platform.MacWindowPrivacy.Apply(w, shell.PreventCapture);
    }
}

/// <summary>更改主密码。</summary>
internal static class ChangeMasterWindow
{
    public static async Task ShowAsync(Window owner, MacController shell)
    {
        var current = new CredsBox { Caption = "当前主密码" };
        var next = new CredsBox { Caption = "新的主密码" };
        var confirm = new CredsBox { Caption = "再输入一次", ShowKeyFile = false };
        var strength = new StrengthBar { Margin = new Thickness(0, 6, 0, 0) };
        var weak = DialogKit.Text("这个密码比较弱，仍然可以使用，但建议换一个更长、更随机的密码。", VaultUi.WarnBrush, 12, false, 4, 0);
        weak.IsVisible = false;
        var error = DialogKit.Text("", VaultUi.ErrorBrush, 0, false, 10, 0);
        var ok = DialogKit.Btn("更改");
        ok.IsDefault = true;
        var cancel = DialogKit.Btn("取消");

        var w = DialogKit.Create(shell, "更改主密码", 500, Ui.Column(0,
            DialogKit.Text("整个库会用新的主密码重新加密。注意：已有的旧备份仍然需要旧的主密码才能打开，请把旧密码保留到你确认不再需要旧备份为止。", VaultUi.MutedBrush, 12, false, 0, 10),
            current,
            new Border { Height = 12 },
            next,
            strength,
            weak,
            new Border { Height = 12 },
            confirm,
            error,
            DialogKit.ButtonRow(cancel, ok)));

        // Each evaluation takes a new generation number, and a reply is dropped if a newer
        // evaluation has started since. For example, if the reply for "ab" (gen 1) arrives after
        // "abc" started (gen 2), then 1 != 2 and it is ignored.
        int generation = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        var evaluate = new Action(async () =>
        {
            timer.Stop();
            var gen = ++generation;
            var pw = next.Password;
            // An empty password clears the bar without calling the vault. Because the generation
            // was already bumped, any reply still pending is discarded too.
            if (pw.Length == 0)
            {
                strength.Clear();
                weak.IsVisible = false;
                return;
            }
            var eval = await shell.VaultCallAsync(api => api.Strength(pw));
            if (gen != generation || !eval.Ok) return;
            strength.Set(eval.Value.Label, eval.Value.Bits);
            weak.IsVisible = StrengthDisplay.IsWeak(eval.Value.Label);
        });
        timer.Tick += (_, _) => evaluate();
        // Restarting the timer on every change debounces input, so evaluation runs 250 ms after
        // the last keystroke. Evaluate stops the timer, so each pause triggers it once.
        next.PasswordChanged += () => { timer.Stop(); timer.Start(); };
        current.Submit += () => next.FocusPassword();
        next.Submit += () => confirm.FocusPassword();

        // Guards against a second submit from the button or Enter in the confirm box while
        // ChangeMaster is still pending.
        bool busy = false;
        var doChange = new Func<Task>(async () =>
        {
            if (busy) return;
            var formError = ChangeMasterForm.Check(current.Password, next.Password, confirm.Password);
            if (formError != null) { error.Text = formError; return; }

            // Declining returns before busy is set, so the form stays usable.
            if (!await VaultUi.ConfirmAsync(w,
                    "整个库会用新的主密码重新加密。注意：已有的旧备份仍然需要旧的主密码才能打开，请把旧密码保留到你确认不再需要旧备份为止。",
                    "更改主密码", "更改", true))
                return;

            busy = true;
            ok.IsEnabled = false;
            error.Text = "";
            // The credentials are read before the boxes are cleared below.
            var currentCreds = current.Creds;
            var nextCreds = next.Creds;
            var result = await shell.VaultCallAsync(api => api.ChangeMaster(currentCreds, nextCreds, ""));
            // All three boxes are cleared whether or not the call succeeded, so after a failure
            // the user must type everything again.
            current.Clear(true);
            next.Clear(true);
            confirm.Clear(false);
            busy = false;
            ok.IsEnabled = true;
            if (!result.Ok)
            {
                error.Text = result.Error ?? "密码库操作失败。";
                return;
            }
            shell.ShowStatus("主密码已更改");
            await VaultUi.InfoAsync(w, "主密码已更改", "LorbeLia");
            w.Close();
        });
        ok.Click += async (_, _) => await doChange();
        confirm.Submit += () => _ = doChange();
        cancel.Click += (_, _) => w.Close();

        w.Opened += (_, _) => current.FocusPassword();
        // Stopping the timer keeps a pending tick from evaluating after close. The fields are
        // wiped however the dialog was closed.
        w.Closed += (_, _) => { timer.Stop(); current.Clear(true); next.Clear(true); confirm.Clear(false); };
        await VaultUi.ShowModalAsync(w, owner);
    }
}
