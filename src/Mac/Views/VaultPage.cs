/*
 * Stacks a loading line, the lock panel and the main panel in one Grid, and SetScreen makes
 * exactly one of them visible for the current _screen. Each time the page is shown, RefreshAsync
 * reads vault status from the core and maps it to Create, Locked or Unlocked. The lock panel is
 * reset only on a change of screen, so a form already on display keeps its input and countdown.
 * _mainLoaded tracks whether the main panel got OnUnlockedAsync since its last reset, which
 * decides between a first load and a reload. Lock events from the controller or the main panel
 * reset the main panel and show the unlock form.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>密码库页。</summary>
internal sealed class VaultPage : Grid
{
    private readonly MacController _shell = MacController.Current;

    private readonly TextBlock _loading = Ui.With(
        Ui.Dim("正在读取密码库…"),
        t => t.Margin = new global::Avalonia.Thickness(0, 8));

    private readonly VaultLockPanel _lockPanel = new();
    private readonly VaultMainPanel _mainPanel = new();

    private VaultScreen _screen;
    private bool _mainLoaded;

    public VaultPage()
    {
        Children.Add(_loading);
        Children.Add(_lockPanel);
        Children.Add(_mainPanel);
        SetScreen(VaultScreen.Loading);

        _shell.VaultLocked += OnVaultLocked;
        _shell.VaultChanged += () =>
        {
            // Outside change notices reload the list only while unlocked and already loaded;
            // notices while locked are ignored.
            if (_screen == VaultScreen.Unlocked && _mainLoaded) _ = _mainPanel.ReloadAsync();
        };
        _lockPanel.Succeeded += async created => await OnSucceededAsync(created);
        // Acts only from the unlocked screen, so a repeated detection cannot wipe an unlock form
        // already in use.
        _mainPanel.LockedDetected += () => { if (_screen == VaultScreen.Unlocked) ShowLocked("", 0); };
    }

    /// <summary>这一页轮到时调用。</summary>
    public async Task OnShownAsync()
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

    private async Task RefreshAsync()
    {
        // Only the loading text changes here; the current screen is left as it was.
        if (!_shell.CoreRunning) { _loading.Text = "核心还没有启动。"; return; }

        var status = await _shell.VaultCallAsync(a => a.Status());
        if (!status.Ok) { _loading.Text = status.Error ?? "密码库操作失败。"; return; }

        switch (VaultScreens.From(status.Value!))
        {
            case VaultScreen.Create:
                // The form is reset only when arriving from another screen; a repeat refresh keeps
                // what was typed.
                if (_screen != VaultScreen.Create) { _mainPanel.Reset(); _mainLoaded = false; _lockPanel.ShowCreate(); }
                SetScreen(VaultScreen.Create);
                break;
            case VaultScreen.Locked:
                if (_screen != VaultScreen.Locked) { _mainPanel.Reset(); _mainLoaded = false; _lockPanel.ShowLocked(retryAfterSeconds: status.Value!.RetryAfterS); }
                SetScreen(VaultScreen.Locked);
                break;
            default:
                SetScreen(VaultScreen.Unlocked);
                // A first load passes the status to OnUnlockedAsync; later refreshes only reload.
                if (_mainLoaded) await _mainPanel.ReloadAsync();
                else { _mainLoaded = true; await _mainPanel.OnUnlockedAsync(status.Value!); }
                break;
        }
    }

    private void SetScreen(VaultScreen screen)
    {
        _screen = screen;
        _loading.IsVisible = screen == VaultScreen.Loading;
        _lockPanel.IsVisible = screen is VaultScreen.Create or VaultScreen.Locked;
        _mainPanel.IsVisible = screen == VaultScreen.Unlocked;
    }

    private async Task OnSucceededAsync(bool created)
    {
        // Fresh status is fetched after success because the main panel needs it to load.
        var status = await _shell.VaultCallAsync(a => a.Status());
        if (!status.Ok) { _shell.ShowStatus(status.Error ?? "密码库操作失败。"); return; }
        SetScreen(VaultScreen.Unlocked);
        _mainLoaded = true;
        await _mainPanel.OnUnlockedAsync(status.Value!);
        // The post-create prompt appears only after the main panel has loaded the new vault.
        if (created)
            await CreatedPrompt.ShowAsync(VaultUi.OwnerOf(this)!, _shell);
    }

    private void ShowLocked(string note, int retryAfterSeconds)
    {
        // Open dialogs are closed before the vault contents are dropped.
        VaultUi.CloseAll();
        _mainPanel.Reset();
        _mainLoaded = false;
        _lockPanel.ShowLocked(note, retryAfterSeconds);
        SetScreen(VaultScreen.Locked);
    }

    private void OnVaultLocked(VaultLockedEvent ev)
    {
        ShowLocked(VaultScreens.LockedNote(ev.Reason), 0);
        _shell.ShowStatus("密码库已锁定");
    }
}
