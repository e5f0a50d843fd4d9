/*
 * Builds and shows a modal dialog that collects the current master password, a new one and its
 * confirmation, then asks the vault to re-encrypt under the new credentials. Typing in the
 * new-password box restarts a 250 ms timer whose tick asks the vault for a strength rating and
 * updates the bar and the weak-password hint. Submitting runs a local form check, then a
 * confirmation prompt, then the vault call. All three boxes are cleared after that call and again
 * when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

/// <summary>
/// 更改主密码对话框：整个库用新的主密码重新加密。
/// </summary>
internal static class ChangeMasterWindow
{
    public static async Task ShowAsync(Window owner, ShellController shell)
    {
        var current = new CredsBox { Caption = "当前主密码" };
        var next = new CredsBox { Caption = "新的主密码" };
        var confirm = new CredsBox { Caption = "再输入一次", ShowKeyFile = false };
        var strength = new StrengthBar(34);
        var weak = Ui.Text("这个密码比较弱，仍然可以使用，但建议换一个更长、更随机的密码。", "caption", "warning");
        weak.IsVisible = false;
        var error = new InfoBar { Severity = Severity.Error, IsOpen = false };
        var ok = DialogKit.Btn("更改", 90, "primary");
        ok.IsDefault = true;
        var cancel = DialogKit.Btn("取消", 90);

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Ui.Text("更改主密码", "title"));
        stack.Children.Add(new InfoBar
        {
            Severity = Severity.Warning,
            Message = "整个库会用新的主密码重新加密。注意：已有的旧备份仍然需要旧的主密码才能打开，" +
                      "请把旧密码保留到你确认不再需要旧备份为止。",
        });
        stack.Children.Add(current);
        stack.Children.Add(new Separator());
        stack.Children.Add(next);
        stack.Children.Add(strength);
        stack.Children.Add(weak);
        stack.Children.Add(confirm);
        stack.Children.Add(error);
        stack.Children.Add(DialogKit.ButtonRow(cancel, ok));

        var w = DialogKit.Create(shell, "更改主密码", 520, stack);

        // 强度评估
        var generation = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += async (_, _) =>
        {
            // Stopping on the first tick makes the timer one-shot: it fires once, 250 ms after the
            // last change.
            timer.Stop();
            var gen = ++generation;
            var pw = next.Password;
            // An empty password clears the bar and hides the hint without calling the vault.
            if (pw.Length == 0)
            {
                strength.Clear();
                weak.IsVisible = false;
                return;
            }
            var r = await shell.VaultCallAsync(api => api.Strength(pw));
            // A failed strength call leaves the previous rating on screen.
            if (gen != generation || !r.Ok)
            {
                return;
            }
            strength.Set(r.Value.Label, r.Value.Bits);
            weak.IsVisible = StrengthDisplay.IsWeak(r.Value.Label);
        };
        next.PasswordChanged += () =>
        {
            // Stop then Start resets the interval, so steady typing produces a single request
            // after the user pauses.
            timer.Stop();
            timer.Start();
        };

        current.Submit += () => next.FocusPassword();
        next.Submit += () => confirm.FocusPassword();
        var busy = false;

        async Task DoAsync()
        {
            // Both the OK click and the confirm box's Submit lead here, so this flag keeps a
            // second change from starting while the vault call is awaited.
            if (busy)
            {
                return;
            }
            // Check returns a message to show, or null when the form may proceed.
            var complaint = ChangeMasterForm.Check(current.Password, next.Password, confirm.Password);
            if (complaint is not null)
            {
                error.Message = complaint;
                error.IsOpen = true;
                return;
            }
            const string note = "整个库会用新的主密码重新加密。注意：已有的旧备份仍然需要旧的主密码才能打开，" +
                                "请把旧密码保留到你确认不再需要旧备份为止。";
            if (!await VaultUi.ConfirmAsync(w, note, "更改主密码", "更改", warning: true))
            {
                return;
            }
            busy = true;
            ok.IsEnabled = false;
            error.IsOpen = false;
            // The credentials are captured before the call because the boxes are cleared as soon
            // as it returns.
            var currentC = current.Creds;
            var nextC = next.Creds;
            // note 显式传 ""。
            var r = await shell.VaultCallAsync(api => api.ChangeMaster(currentC, nextC, ""));
            // Clearing happens on failure as well as success, so a failed attempt means typing
            // everything again.
            current.Clear();
            next.Clear();
            confirm.Clear(false);
            busy = false;
            ok.IsEnabled = true;
            if (!r.Ok)
            {
                error.Message = r.Error ?? "密码库操作失败。";
                error.IsOpen = true;
                return;
            }
            shell.ShowStatus("主密码已更改", StatusKind.Success);
            await VaultUi.InfoAsync(w, "主密码已更改", "LorbeLia");
            w.Close();
        }

        ok.Click += async (_, _) => await DoAsync();
        confirm.Submit += () => _ = DoAsync();
        cancel.Click += (_, _) => w.Close();
        w.Opened += (_, _) => current.FocusPassword();
        // Stopping the timer here keeps a pending tick from calling the vault after the dialog is
        // gone.
        w.Closed += (_, _) =>
        {
            timer.Stop();
            current.Clear();
            next.Clear();
            confirm.Clear(false);
        };

        await w.ShowModalAsync(owner);
    }
}
