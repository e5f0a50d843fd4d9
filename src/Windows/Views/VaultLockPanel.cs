/*
 * Shows one of two panes for a locked vault: one unlocks an existing vault and the other creates a
 * new one, and ShowLocked or ShowCreate picks which is visible. Both actions go through
 * ShellController.VaultCallAsync and raise Succeeded when they work, and a shared _busy flag stops
 * overlapping calls. When the vault reports a retry delay, a RateLimitCountdown and a one-second
 * timer disable the unlock button and count down. On the create pane, password strength is fetched
 * after a 250 ms pause in typing, and a generation counter drops replies that belong to an older
 * password.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumen.UI;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

/// The unlock pane and the create pane are two Lumen Cards; the advanced
/// options are a Lumen Expander.
internal sealed class VaultLockPanel : ScrollViewer
{
    private readonly ShellController _shell;
    /// <summary>
    /// Holds the retry deadline after a rate-limited unlock; IsBlocked and SecondsLeft are always
    /// asked with the current UTC time.
    /// </summary>
    private readonly RateLimitCountdown _rate = new();
    /// <summary>
    /// Drives the countdown shown on the unlock button. StartWait starts it, and OnTick or ClearAll
    /// stop it.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Debounce for strength checks: every password change restarts it, so the query runs only once
    /// typing has paused for 250 ms.
    /// </summary>
    private readonly DispatcherTimer _strengthTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Raised on every strength update so a reply can tell whether a newer update has begun since
    /// it was sent.
    /// </summary>
    private int _strengthGeneration;
    /// <summary>
    /// The last strength label received, or null while the password is empty or no reply has
    /// arrived; CreateVaultForm.Check reads it.
    /// </summary>
    private string? _strengthLabel;
    /// <summary>
    /// True while an unlock or create call is pending. Both panes share it, so neither action can
    /// start while the other runs.
    /// </summary>
    private bool _busy;
    private readonly Control _unlockPane;
    private readonly InfoBar _lockedNote;
    private readonly CredsBox _unlockCreds = new();
    private readonly Button _unlockButton;
    private readonly TextBlock _unlockStatus;
    private readonly Control _createPane;
    private readonly CredsBox _createCreds = new();
    private readonly CredsBox _createConfirm;
    private readonly StrengthBar _createStrength;
    private readonly TextBlock _createWeak;
    private readonly ComboBox _kdfBox;
    private readonly InfoBar _createError;
    private readonly Button _createButton;
    private readonly TextBlock _createStatus;

    /// Succeeded(true) = created, Succeeded(false) = unlocked.
    public event Action<bool>? Succeeded;

    /// <summary>
    /// Builds every control up front and leaves both panes hidden, so nothing shows until
    /// ShowLocked or ShowCreate is called.
    /// </summary>
    public VaultLockPanel(ShellController shell)
    {
        _shell = shell;

        _lockedNote = new InfoBar { Severity = Severity.Info, IsOpen = false };
        // No IsDefault: hidden with its pane it would still take Enter from the whole window;
        // Enter in the password box unlocks through CredsBox.Submit.
        _unlockButton = new Button { Content = "解锁", MinWidth = 120, Classes = { "primary", "block" } };
        _unlockStatus = Ui.Text("", "caption", "secondary");

        _createConfirm = new CredsBox { Caption = "再输入一次", ShowKeyFile = false };
        _createStrength = new StrengthBar(34) { Margin = new Thickness(0, 2, 0, 0) };
        _createWeak = Ui.Text(
            "这个密码比较弱，仍然可以使用，但建议换一个更长、更随机的密码。",
            "caption", "warning");

        // Preselects the second entry of KdfChoices. The items are the raw choice strings and the
        // template only displays KdfLabel text, so SelectedItem is still the raw string that
        // CreateAsync passes on.
        _kdfBox = new ComboBox { MinWidth = 320, ItemsSource = CreateVaultForm.KdfChoices, SelectedIndex = 1 };
        _kdfBox.ItemTemplate = Ui.Template<string>(k => new TextBlock { Text = CreateVaultForm.KdfLabel(k) });

        _createError = new InfoBar { Severity = Severity.Error, IsOpen = false };
        _createButton = new Button { Content = "创建密码库", MinWidth = 140, Classes = { "primary" } };
        _createStatus = Ui.Text("", "caption", "secondary").With(t => t.VerticalAlignment = VerticalAlignment.Center);

        // ── Unlock pane ──
        var logo = new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Icon { Kind = IconKind.Lock, Size = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Classes = { "tile", "accent" },
        };

        _unlockPane = new Border
        {
            Padding = new Thickness(28, 48, 28, 28),
            Child = new Card
            {
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Center,
                Content = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        logo,
                        Ui.Text("密码库已锁定", "title").With(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.TextAlignment = TextAlignment.Center; }),
                        Ui.Text("输入主密码解锁。主密码只在这台电脑上用来解开加密文件，不会发送给任何设备。", "secondary")
                            .With(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.TextAlignment = TextAlignment.Center; }),
                        _lockedNote,
                        _unlockCreds,
                        _unlockButton,
                        _unlockStatus.With(t => t.HorizontalAlignment = HorizontalAlignment.Center),
                    },
                },
            },
        };

        // ── Create pane ──
        var advanced = new Expander
        {
            Header = "高级选项",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new FormField { Label = "加密强度", Content = _kdfBox },
        };

        _createPane = new Border
        {
            Padding = new Thickness(28, 28, 28, 28),
            Child = new Card
            {
                MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Center,
                Header = "创建密码库",
                Description = "密码库保存在这台电脑上，使用标准的 KDBX 4 格式加密，KeePassXC 等软件也能打开。",
                Content = new StackPanel
                {
                    Spacing = 12,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        new InfoBar
                        {
                            Severity = Severity.Error,
                            Title = "请务必记住主密码",
                            Message = "主密码不会保存在任何地方，也没有“找回密码”功能。\n如果忘记主密码（以及你选用的密钥文件），密码库里的所有内容将永远无法打开，开发者和本程序都帮不上忙。\n建议创建后立刻导出一份加密备份，并把主密码记在安全的地方。",
                        },
                        _createCreds,
                        _createStrength,
                        _createWeak,
                        _createConfirm,
                        Ui.Text("如果选择了密钥文件，以后每次解锁都需要同一个文件；丢失它同样会让密码库永远无法打开。", "caption", "tertiary"),
                        advanced,
                        _createError,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            Children = { _createButton, _createStatus },
                        },
                    },
                },
            },
        };

        // Both panes sit in the same Panel cell; the Show methods switch IsVisible instead of
        // replacing Content.
        var host = new Panel { Children = { _unlockPane, _createPane } };
        _unlockPane.IsVisible = false;
        _createPane.IsVisible = false;
        Content = host;

        // ── Events ──
        _tick.Tick += (_, _) => OnTick();
        // The timer stops itself first, so each pause in typing produces one strength query.
        _strengthTimer.Tick += async (_, _) => { _strengthTimer.Stop(); await UpdateStrengthAsync(); };
        _unlockButton.Click += async (_, _) => await UnlockAsync();
        // The returned Task is discarded; the _busy guard inside UnlockAsync keeps a click and an
        // Enter from starting two unlocks.
        _unlockCreds.Submit += () => _ = UnlockAsync();
        _createButton.Click += async (_, _) => await CreateAsync();
        _createConfirm.Submit += () => _ = CreateAsync();
        // Enter in the first password box moves focus to the confirmation box instead of
        // submitting.
        _createCreds.Submit += () => _createConfirm.FocusPassword();
        // Stop and Start restart the 250 ms interval on every keystroke.
        _createCreds.PasswordChanged += () => { _strengthTimer.Stop(); _strengthTimer.Start(); };
    }

    public void ShowLocked(string note = "", int retryAfterSeconds = 0)
    {
        _createPane.IsVisible = false;
        _unlockPane.IsVisible = true;
        // ClearAll must come before StartWait below, because it stops _tick and clears _rate and
        // would cancel a countdown that had already started.
        ClearAll();
        _lockedNote.Message = note;
        _lockedNote.IsOpen = note.Length > 0;
        _unlockStatus.Text = "";
        _unlockCreds.ShowError(null);
        // Resets _busy; since _rate was just cleared, this also re-enables the unlock button.
        SetBusy(false);
        // Restores the label in case an earlier countdown left its wait text on the button.
        _unlockButton.Content = "解锁";
        if (retryAfterSeconds > 0) StartWait(retryAfterSeconds);
        _unlockCreds.FocusPassword();
    }

    public void ShowCreate()
    {
        _unlockPane.IsVisible = false;
        _createPane.IsVisible = true;
        // Passwords in both panes are wiped and any running countdown is cancelled before the
        // create form is reset.
        ClearAll();
        _createError.IsOpen = false;
        _createWeak.IsVisible = false;
        _createStatus.Text = "";
        _createStrength.Clear();
        _createButton.IsEnabled = true;
        _createCreds.FocusPassword();
    }

    /// <summary>
    /// Wipes the password boxes in both panes and stops any rate-limit countdown. The confirmation
    /// box hides its key-file picker, so only its password is cleared.
    /// </summary>
    public void ClearAll()
    {
        _unlockCreds.Clear();
        _createCreds.Clear();
        _createConfirm.Clear(keyFileToo: false);
        _tick.Stop();
        _rate.Clear();
    }

    private async Task UnlockAsync()
    {
        if (_busy || _rate.IsBlocked(DateTimeOffset.UtcNow)) return;
        // An empty password makes no vault call; it only returns focus to the box.
        if (_unlockCreds.Password.Length == 0) { _unlockCreds.FocusPassword(); return; }
        // The credentials are captured before the await, because the box is cleared as soon as the
        // call returns.
        VaultCreds creds = _unlockCreds.Creds;
        SetBusy(true);
        // Key derivation can take seconds — run off the UI thread.
        _unlockStatus.Text = "正在解锁…（密钥派生可能需要几秒钟）";
        _unlockCreds.ShowError(null);
        // The result value is compared against 3000 below, and the pane treats a larger value as a
        // slow unlock.
        VaultResult<long> result = await _shell.VaultCallAsync(a => a.Unlock(creds));
        // Erase the password; the key file stays selected for a retry.
        _unlockCreds.Clear(keyFileToo: false);
        SetBusy(false);
        if (result.Ok)
        {
            _unlockStatus.Text = "";
            bool slow = result.Value > 3000;
            // Clear with no argument, unlike the failure path above, which kept the key file for a
            // retry.
            _unlockCreds.Clear();           // success: erase completely
            Succeeded?.Invoke(false);
            if (slow) _shell.ShowStatus("这台电脑解锁较慢。可以在“设置”里改用较低的加密强度（更改主密码时选择）。", StatusKind.Info);
            return;
        }
        // A null error code is passed as an empty string. FromError supplies both the message and
        // any wait to enforce.
        var outcome = UnlockOutcome.FromError(result.ErrorCode ?? "", result.RetryAfterSeconds);
        _unlockStatus.Text = "";
        _unlockCreds.ShowError(outcome.Message);
        // A positive wait (for example 30) disables the button and starts the countdown; otherwise
        // focus returns to the password for another try.
        if (outcome.RetryAfterSeconds > 0) StartWait(outcome.RetryAfterSeconds);
        else _unlockCreds.FocusPassword();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Checking the rate limit here keeps the end of a busy period from re-enabling the button
        // while a countdown is still running.
        _unlockButton.IsEnabled = !busy && !_rate.IsBlocked(DateTimeOffset.UtcNow);
    }

    private void StartWait(int seconds)
    {
        // Sets the deadline to the given number of seconds from now. The label shows the full
        // count at once, and each tick then shows SecondsLeft, such as 30 and then 29.
        _rate.Start(seconds, DateTimeOffset.UtcNow);
        _unlockButton.IsEnabled = false;
        _unlockButton.Content = Strings.UnlockWait(seconds);
        _tick.Start();
    }

    private void OnTick()
    {
        // Reading time left from the deadline, rather than counting ticks, keeps the display right
        // even if ticks arrive late.
        int left = _rate.SecondsLeft(DateTimeOffset.UtcNow);
        if (left > 0)
        {
            _unlockButton.Content = Strings.UnlockWait(left);
            _unlockCreds.ShowError(Strings.ErrVaultRateLimited(left));
        }
        else
        {
            _tick.Stop();
            _unlockButton.Content = "解锁";
            // The button stays disabled if a call is still in flight when the wait ends.
            _unlockButton.IsEnabled = !_busy;
            _unlockCreds.ShowError(null);
            _unlockCreds.FocusPassword();
        }
    }

    private async Task UpdateStrengthAsync()
    {
        // The counter goes up before the empty check, so clearing the box also invalidates any
        // query still pending. Example: a query for "ab" takes generation 1; if typing "abc"
        // starts generation 2 before it returns, the older reply is dropped.
        int gen = ++_strengthGeneration;
        string password = _createCreds.Password;
        if (password.Length == 0)
        {
            _strengthLabel = null;
            _createStrength.Clear();
            _createWeak.IsVisible = false;
            return;
        }
        VaultResult<PasswordStrength> result = await _shell.VaultCallAsync(a => a.Strength(password));
        // A failed query keeps whatever strength was shown before.
        if (gen != _strengthGeneration || !result.Ok) return;   // stale
        _strengthLabel = result.Value!.Label;
        _createStrength.Set(result.Value.Label, result.Value.Bits);
        _createWeak.IsVisible = StrengthDisplay.IsWeak(result.Value.Label);
    }

    private async Task CreateAsync()
    {
        // Validation only uses the error text; a null error means both passwords passed the
        // checks.
        if (_busy) return;
        // _strengthLabel is null while the password is empty or before the first reply arrives.
        // Only the error text is used here.
        string? error = CreateVaultForm.Check(_createCreds.Password, _createConfirm.Password, _strengthLabel).Error;
        if (error is not null) { _createError.Message = error; _createError.IsOpen = true; return; }
        _createError.IsOpen = false;
        VaultCreds creds = _createCreds.Creds;
        // Falls back to "standard" when nothing is selected in the box.
        string kdf = _kdfBox.SelectedItem as string ?? "standard";
        // Sets _busy directly instead of calling SetBusy, so the hidden unlock button's state is
        // left alone.
        _busy = true;
        _createButton.IsEnabled = false;
        _createStatus.Text = "正在创建…";
        VaultResult<long> result = await _shell.VaultCallAsync(a => a.Create(creds, kdf));
        _busy = false;
        _createStatus.Text = "";
        _createButton.IsEnabled = true;
        // Uses a generic failure message when the result has no error text; the passwords stay in
        // place so the user can retry.
        if (!result.Ok) { _createError.Message = result.Error ?? "密码库操作失败。"; _createError.IsOpen = true; return; }
        // After a successful create, both password boxes are cleared before Succeeded(true) fires.
        _createCreds.Clear();
        _createConfirm.Clear(keyFileToo: false);
        Succeeded?.Invoke(true);
    }
}
