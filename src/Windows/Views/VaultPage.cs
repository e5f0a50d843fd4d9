/*
 * Shows a vault page that stacks a loading spinner, a lock/create panel and a main panel in one
 * container, making one visible at a time for the current screen state. Each time the page is
 * shown, it asks the shell for the vault status and maps the result to a screen. The main panel
 * gets a full unlocked load the first time and only reloads after that. Shell events for lock and
 * vault change, plus lock-panel success and main-panel lock detection, move the page between
 * screens. The _screen and _mainLoaded fields carry state across these paths.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using System;
using System.Threading.Tasks;

namespace LorbeLia.Windows.Views;

internal sealed class VaultPage : UserControl, ISearchablePage
{
    private readonly ShellController _shell;
    private readonly StackPanel _loading;
    private readonly TextBlock _loadingText;
    private readonly VaultLockPanel _lockPanel;
    private readonly VaultMainPanel _mainPanel;

    private VaultScreen _screen;
    /// <summary>
    /// True once the main panel has received OnUnlockedAsync since its last Reset; this decides
    /// whether a later refresh does a full load or only a reload.
    /// </summary>
    private bool _mainLoaded;

    public VaultPage(ShellController shell)
    {
        _loadingText = Ui.Text("正在读取密码库…", "secondary");

        _shell = shell;
        _lockPanel = new VaultLockPanel(shell);
        _mainPanel = new VaultMainPanel(shell);

        _loading = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Spinner { Size = 24, HorizontalAlignment = HorizontalAlignment.Center },
                _loadingText,
            },
        };

        Content = new Panel
        {
            Children = { _loading, _lockPanel, _mainPanel },
        };

        // Starts on Loading so only the spinner shows until the first refresh decides the real
        // screen.
        SetScreen(VaultScreen.Loading);

        shell.VaultLocked += OnVaultLocked;
        // Changes are applied only while the unlocked data is loaded; in any other state, the next
        // unlock or refresh reads fresh data anyway.
        shell.VaultChanged += () =>
        {
            if (_screen == VaultScreen.Unlocked && _mainLoaded)
            {
                _ = _mainPanel.ReloadAsync();
            }
        };

        _lockPanel.Succeeded += async created => await OnSucceededAsync(created);
        _mainPanel.LockedDetected += () => ShowLocked();
    }

    public async void OnShown()
    {
        _shell.SetVaultPageVisible(true);
        _mainPanel.OnShown();
        await RefreshAsync();
    }

    public void OnHidden()
    {
        _shell.SetVaultPageVisible(false);
        _mainPanel.OnHidden();
    }

    public void FocusSearch()
    {
        if (_screen == VaultScreen.Unlocked)
        {
            _mainPanel.FocusSearch();
        }
    }

    /// <summary>
    /// On failure, neither path changes _screen; they only rewrite the loading text, which is
    /// visible only while the screen is still Loading.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!_shell.CoreRunning)
        {
            _loadingText.Text = "核心还没有启动。";
            return;
        }

        VaultResult<VaultStatus> r = await _shell.VaultCallAsync(a => a.Status());
        if (!r.Ok)
        {
            _loadingText.Text = r.Error ?? "密码库操作失败。";
            return;
        }

        VaultStatus status = r.Value;
        switch (VaultScreens.From(status))
        {
            case VaultScreen.Create:
                // The guard keeps repeated refreshes on the same screen from resetting the lock
                // panel and discarding what the user has typed.
                if (_screen != VaultScreen.Create)
                {
                    _mainPanel.Reset();
                    _mainLoaded = false;
                    _lockPanel.ShowCreate();
                }

                SetScreen(VaultScreen.Create);
                break;

            case VaultScreen.Locked:
                if (_screen != VaultScreen.Locked)
                {
                    _mainPanel.Reset();
                    _mainLoaded = false;
                    // No note is passed here; any retry delay comes from the status itself.
                    _lockPanel.ShowLocked("", status.RetryAfterS);
                }

                SetScreen(VaultScreen.Locked);
                break;

            default:
                SetScreen(VaultScreen.Unlocked);
                if (_mainLoaded)
                {
                    await _mainPanel.ReloadAsync();
                }
                else
                {
                    _mainLoaded = true;
                    await _mainPanel.OnUnlockedAsync(status);
                }

                break;
        }
    }

    /// <summary>
    /// Keeps panel visibility and the shell's unlocked flag in step: Loading shows the spinner,
    /// Create and Locked share the lock panel, and Unlocked shows the main panel.
    /// </summary>
    private void SetScreen(VaultScreen screen)
    {
        _screen = screen;
        _loading.IsVisible = screen == VaultScreen.Loading;
        _lockPanel.IsVisible = screen is VaultScreen.Create or VaultScreen.Locked;
        _mainPanel.IsVisible = screen == VaultScreen.Unlocked;
        _shell.SetVaultUnlocked(screen == VaultScreen.Unlocked);
    }

    private async Task OnSucceededAsync(bool created)
    {
        // 解锁/创建成功后重读一次状态，再刷数据。
        VaultResult<VaultStatus> r = await _shell.VaultCallAsync(a => a.Status());
        // If the status cannot be read, the lock panel stays visible and the error goes to the
        // shell status bar instead.
        if (!r.Ok)
        {
            _shell.ShowStatus(r.Error ?? "密码库操作失败。", StatusKind.Error);
            return;
        }

        SetScreen(VaultScreen.Unlocked);
        _mainLoaded = true;
        await _mainPanel.OnUnlockedAsync(r.Value);

        // The prompt for a newly created vault opens only after the main panel has finished
        // loading.
        if (created)
        {
            await CreatedPrompt.ShowAsync(VaultUi.OwnerOf(this), _shell);
        }
    }

    private void ShowLocked(string note = "", int retryAfterSeconds = 0)
    {
        // Open vault dialogs are closed before the data is reset, so none is left showing cleared
        // content.
        VaultUi.CloseAll();
        _mainPanel.Reset();
        _mainLoaded = false;
        _lockPanel.ShowLocked(note, retryAfterSeconds);
        SetScreen(VaultScreen.Locked);
    }

    private void OnVaultLocked(VaultLockedEvent ev)
    {
        ShowLocked(VaultScreens.LockedNote(ev.Reason));
        _shell.ShowStatus("密码库已锁定", StatusKind.Info);
    }
}
