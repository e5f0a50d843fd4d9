/*
 * Hosts two alternative forms, one to unlock an existing vault and one to create a new vault, and
 * sends both through MacController.VaultCallAsync. On success it raises Succeeded with true after
 * a create or false after an unlock. The host picks a form with ShowLocked or ShowCreate, and each
 * one first wipes both forms' credentials and any running retry countdown. A shared _busy flag
 * stops a second unlock or create from starting while one is still awaited. A one-second timer
 * counts down a retry wait on the unlock button, and a 250 ms debounce timer asks the core to rate
 * the new password.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorbeLia.Windows;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>解锁页与创建页。</summary>
internal sealed class VaultLockPanel : ScrollViewer
{
    private readonly MacController _shell;
    /// <summary>
    /// Holds the retry deadline; while it reports blocked, unlock attempts are ignored and the
    /// unlock button stays disabled.
    /// </summary>
    private readonly RateLimitCountdown _rate = new();
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Restarted on every password change, so the core is asked for a rating only once typing
    /// pauses for 250 ms.
    /// </summary>
    private readonly DispatcherTimer _strengthTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// Bumped on each strength request; a reply whose captured generation no longer matches is
    /// dropped, so a slow reply for an older password cannot overwrite the bar.
    /// </summary>
    private int _strengthGeneration;
    /// <summary>
    /// Last label returned by the core, passed to CreateVaultForm.Check; null while the password is
    /// empty or not yet rated.
    /// </summary>
    private string? _strengthLabel;
    /// <summary>
    /// Shared by unlock and create, so neither can start while the other's vault call is pending.
    /// </summary>
    private bool _busy;

    // 解锁页
    private readonly StackPanel _unlockPane = new()
    {
        MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 8, 0, 16),
    };
    private readonly TextBlock _lockedNote = DialogKit.Text("", VaultUi.WarnBrush, bottom: 10);
    private readonly CredsBox _unlockCreds = new();
    private readonly Button _unlockButton = new() { Content = "解锁", MinWidth = 110 };
    private readonly TextBlock _unlockStatus = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, MaxWidth = 320 };

    // 创建页
    private readonly StackPanel _createPane = new()
    {
        MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 8, 0, 16),
    };
    private readonly CredsBox _createCreds = new();
    /// <summary>
    /// The confirmation box has no key file picker; only its password is compared with the first
    /// box.
    /// </summary>
    private readonly CredsBox _createConfirm = new() { Caption = "再输入一次", ShowKeyFile = false, Margin = new Thickness(0, 12, 0, 0) };
    private readonly StrengthBar _createStrength = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _createWeak = DialogKit.Text("这个密码比较弱，仍然可以使用，但建议换一个更长、更随机的密码。", VaultUi.WarnBrush, top: 4);
    /// <summary>
    /// Index 1 preselects the second KdfChoices entry, and the template shows KdfLabel text instead
    /// of the raw choice string.
    /// </summary>
    private readonly ComboBox _kdfBox = new()
    {
        Width = 320,
        ItemsSource = CreateVaultForm.KdfChoices,
        SelectedIndex = 1,
        ItemTemplate = new FuncDataTemplate<string>((k, _) => new TextBlock { Text = CreateVaultForm.KdfLabel(k) }),
    };
    private readonly TextBlock _createError = DialogKit.Text("", VaultUi.ErrorBrush, top: 10);
    private readonly Button _createButton = new() { Content = "创建密码库", MinWidth = 130 };
    private readonly TextBlock _createStatus = new() { VerticalAlignment = VerticalAlignment.Center };

    public event Action<bool>? Succeeded;

    public VaultLockPanel()
    {
        _shell = MacController.Current;
        ConfigureUnlock();
        ConfigureCreate();
        // Both panes share one Panel and only visibility decides which shows; both stay hidden
        // until the host calls ShowLocked or ShowCreate.
        Content = new Panel { Children = { _unlockPane, _createPane } };
        _unlockPane.IsVisible = false;
        _createPane.IsVisible = false;

        _tick.Tick += (_, _) => OnTick();
        // Stopping first makes the timer fire once per pause instead of repeating every 250 ms.
        _strengthTimer.Tick += async (_, _) => { _strengthTimer.Stop(); await UpdateStrengthAsync(); };
        _unlockButton.Click += async (_, _) => await UnlockAsync();
        // The returned task is discarded; the _busy and rate checks inside UnlockAsync keep
        // repeated submits from overlapping.
        _unlockCreds.Submit += () => _ = UnlockAsync();
        _createButton.Click += async (_, _) => await CreateAsync();
        _createConfirm.Submit += () => _ = CreateAsync();
        // Submitting the first password box only moves focus to the confirmation box; creation
        // starts from the confirmation box or the button.
        _createCreds.Submit += () => _createConfirm.FocusPassword();
        // Stop then Start resets the 250 ms interval, so each keystroke postpones the strength
        // check.
        _createCreds.PasswordChanged += () => { _strengthTimer.Stop(); _strengthTimer.Start(); };
    }

    private void ConfigureUnlock()
    {
        _unlockPane.Children.Add(DialogKit.Text("密码库已锁定", size: 22, bold: true));
        _unlockPane.Children.Add(DialogKit.Text("输入主密码解锁。主密码只在这台电脑上用来解开加密文件，不会发送给任何设备。", VaultUi.MutedBrush, top: 6, bottom: 14));
        _unlockPane.Children.Add(_lockedNote);
        _unlockPane.Children.Add(_unlockCreds);
        _unlockPane.Children.Add(Ui.With(Ui.Row(_unlockButton, _unlockStatus), r => r.Margin = new Thickness(0, 14, 0, 0)));
    }

    private void ConfigureCreate()
    {
        _createPane.Children.Add(DialogKit.Text("创建密码库", size: 22, bold: true));
        _createPane.Children.Add(DialogKit.Text("密码库保存在这台电脑上，使用标准的 KDBX 4 格式加密，KeePassXC 等软件也能打开。", VaultUi.MutedBrush, top: 6, bottom: 12));

        var warning = new Border
        {
            BorderBrush = VaultUi.ErrorBrush,
            BorderThickness = new Thickness(2),
            CornerRadius = new global::Avalonia.CornerRadius(6),
            Padding = new Thickness(14, 10),
            Margin = new Thickness(0, 0, 0, 14),
            Background = VaultUi.Brush(0x1AC62828),
            Child = Ui.Column(6,
                DialogKit.Text("请务必记住主密码", VaultUi.ErrorBrush, bold: true, size: 16),
                DialogKit.Text(
                    "主密码不会保存在任何地方，也没有“找回密码”功能。\n" +
                    "如果忘记主密码（以及你选用的密钥文件），密码库里的所有内容将永远无法打开，开发者和本程序都帮不上忙。\n" +
                    "建议创建后立刻导出一份加密备份，并把主密码记在安全的地方。", VaultUi.ErrorBrush)),
        };
        _createPane.Children.Add(warning);
        _createPane.Children.Add(_createCreds);
        _createPane.Children.Add(_createStrength);
        _createPane.Children.Add(_createWeak);
        _createPane.Children.Add(_createConfirm);
        _createPane.Children.Add(DialogKit.Text("如果选择了密钥文件，以后每次解锁都需要同一个文件；丢失它同样会让密码库永远无法打开。", VaultUi.MutedBrush, size: 12, top: 6));
        _createPane.Children.Add(new Expander
        {
            Header = "高级选项", Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = Ui.Column(4, Ui.Text("加密强度"), _kdfBox),
        });
        _createPane.Children.Add(_createError);
        _createPane.Children.Add(Ui.With(Ui.Row(_createButton, _createStatus), r => r.Margin = new Thickness(0, 14, 0, 0)));
    }

    // MARK: - 页面切换

    // 从另一页进来必须清干净：状态是页面级的，缓存会让上一轮的锁定态和宽限期跑到新页里
    public void ShowLocked(string note = "", int retryAfterSeconds = 0)
    {
        _createPane.IsVisible = false;
        _unlockPane.IsVisible = true;
        ClearAll();
        _lockedNote.Text = note;
        _lockedNote.IsVisible = note.Length > 0;
        _unlockStatus.Text = "";
        _unlockCreds.ShowError(null);
        // Runs after ClearAll has cleared the rate limiter, so the button is re-enabled unless
        // StartWait below disables it again.
        SetBusy(false);
        _unlockButton.Content = "解锁";
        if (retryAfterSeconds > 0) StartWait(retryAfterSeconds);
        _unlockCreds.FocusPassword();
    }

    public void ShowCreate()
    {
        _unlockPane.IsVisible = false;
        _createPane.IsVisible = true;
        ClearAll();
        _createError.IsVisible = false;
        _createWeak.IsVisible = false;
        _createStatus.Text = "";
        _createStrength.Clear();
        _createButton.IsEnabled = true;
        _createCreds.FocusPassword();
    }

    public void ClearAll()
    {
        _unlockCreds.Clear();
        _createCreds.Clear();
        _createConfirm.Clear(forgetKeyFile: false);
        // Stopping the tick and clearing the limiter here is what lets a fresh page start with an
        // enabled unlock button.
        _tick.Stop();
        _rate.Clear();
    }

    // MARK: - 解锁

    private async Task UnlockAsync()
    {
        // Returns silently while a call is in flight or the retry wait has not passed.
        if (_busy || _rate.IsBlocked(DateTimeOffset.UtcNow)) return;
        if (_unlockCreds.Password.Length == 0) { _unlockCreds.FocusPassword(); return; }

        // Credentials are captured before the await so edits during the call cannot change what is
        // sent.
        var creds = _unlockCreds.Creds;
        SetBusy(true);
        _unlockStatus.Text = "正在解锁…（密钥派生可能需要几秒钟）";
        _unlockCreds.ShowError(null);

        var result = await _shell.VaultCallAsync(a => a.Unlock(creds));
        // The password is wiped whatever the outcome, but the key file choice is kept so a retry
        // only needs the password typed again.
        _unlockCreds.Clear(forgetKeyFile: false);
        SetBusy(false);

        if (result.Ok)
        {
            _unlockStatus.Text = "";
            // A Value above 3000 counts as a slow unlock; the hint is shown only after Succeeded
            // has been raised.
            var slow = result.Value > 3000;
            _unlockCreds.Clear();
            Succeeded?.Invoke(false);
            if (slow) _shell.ShowStatus("这台电脑解锁较慢。可以在“设置”里改用较低的加密强度（更改主密码时选择）。");
            return;
        }

        // A null ErrorCode becomes an empty string; the outcome supplies the message and any wait,
        // and a positive wait starts the countdown instead of refocusing.
        var outcome = UnlockOutcome.FromError(result.ErrorCode ?? "", result.RetryAfterSeconds);
        _unlockStatus.Text = "";
        _unlockCreds.ShowError(outcome.Message);
        if (outcome.RetryAfterSeconds > 0) StartWait(outcome.RetryAfterSeconds);
        else _unlockCreds.FocusPassword();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Even when not busy, the button stays disabled while the retry wait runs.
        _unlockButton.IsEnabled = !busy && !_rate.IsBlocked(DateTimeOffset.UtcNow);
    }

    private void StartWait(int seconds)
    {
        // For example, a 30 second wait shows UnlockWait(30) at once and the tick then updates it
        // each second.
        _rate.Start(seconds, DateTimeOffset.UtcNow);
        _unlockButton.IsEnabled = false;
        _unlockButton.Content = Strings.UnlockWait(seconds);
        _tick.Start();
    }

    private void OnTick()
    {
        // Recomputed from the clock rather than decremented, so late ticks do not drift; 12
        // seconds into a 30 second wait this gives 18.
        var left = _rate.SecondsLeft(DateTimeOffset.UtcNow);
        if (left > 0)
        {
            _unlockButton.Content = Strings.UnlockWait(left);
            _unlockCreds.ShowError(Strings.ErrVaultRateLimited(left));
        }
        else
        {
            _tick.Stop();
            _unlockButton.Content = "解锁";
            // Re-enabled only if no unlock call is still pending.
            _unlockButton.IsEnabled = !_busy;
            _unlockCreds.ShowError(null);
            _unlockCreds.FocusPassword();
        }
    }

    // MARK: - 创建

    private async Task UpdateStrengthAsync()
    {
        // The generation and password are taken together so the reply can be matched to exactly
        // this password.
        var gen = ++_strengthGeneration;
        var password = _createCreds.Password;
        // An empty password clears the rating locally without calling the core.
        if (password.Length == 0)
        {
            _strengthLabel = null;
            _createStrength.Clear();
            _createWeak.IsVisible = false;
            return;
        }
        var result = await _shell.VaultCallAsync(a => a.Strength(password));
        // Stale or failed replies leave the previous bar and label untouched.
        if (gen != _strengthGeneration || !result.Ok) return;
        _strengthLabel = result.Value!.Label;
        _createStrength.Set(result.Value!.Label, result.Value!.Bits);
        _createWeak.IsVisible = StrengthDisplay.IsWeak(result.Value!.Label);
    }

    private async Task CreateAsync()
    {
        if (_busy) return;
        // Gets both passwords and the latest strength label; only the error part of the result is
        // used, and any error stops creation.
        var (error, _) = CreateVaultForm.Check(_createCreds.Password, _createConfirm.Password, _strengthLabel);
        if (error is not null) { _createError.Text = error; _createError.IsVisible = true; return; }
        _createError.IsVisible = false;

        var creds = _createCreds.Creds;
        // Falls back to "standard" when nothing is selected.
        var kdf = _kdfBox.SelectedItem as string ?? "standard";
        // Set directly instead of through SetBusy, which would also change the unlock button.
        _busy = true;
        _createButton.IsEnabled = false;
        _createStatus.Text = "正在创建…";

        var result = await _shell.VaultCallAsync(a => a.Create(creds, kdf));
        _busy = false;
        _createStatus.Text = "";
        _createButton.IsEnabled = true;

        // On failure the typed passwords stay in place so the user can retry.
        if (!result.Ok) { _createError.Text = result.Error ?? "密码库操作失败。"; _createError.IsVisible = true; return; }
        _createCreds.Clear();
        _createConfirm.Clear(forgetKeyFile: false);
        Succeeded?.Invoke(true);
    }
}
