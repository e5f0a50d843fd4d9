/*
 * Runs the tray-resident shell for the whole process. It loads the device key, starts the core,
 * owns the tray icon, and moves core events onto the UI thread, where the shell handles them
 * before passing them to subscribers. Pages reach the core through CallAsync, SshCallAsync and
 * VaultCallAsync, which run each call on the thread pool and return core errors as messages or
 * result objects. Vault protection combines a keep-alive timer, session and power events that lock
 * the vault, and a serial clipboard queue that runs every write and clear on the UI thread. The
 * constructor must run before StartAsync.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Update;
using LorbeLia.Windows.Views;

namespace LorbeLia.Windows.Services;

/// <summary>
/// 托盘模式的整体外壳。生命周期跟托盘图标一样长，跟主窗口是否打开无关（"关闭主窗口 = 托盘图标仍在"）。
/// </summary>
internal sealed class ShellController : IDisposable
{
    internal const string AgentEndpoint = "https://release.vault-agent.example/vault-agent/mcp";
    /// <summary>
    /// Value written to git's global core.sshCommand by FixGitSshAsync and recorded in Prefs, so
    /// UndoGitSshAsync removes the setting only while it still matches.
    /// </summary>
    private const string WindowsOpenSsh = "C:/Windows/System32/OpenSSH/ssh.exe";
    /// <summary>
    /// The constructor sets this to the newest instance so static callers can reach the shell; the
    /// setter is private.
    /// </summary>
    public static ShellController? Current { get; private set; }

    public CoreApi Api { get; }
    public ShellPrefs Prefs { get; private set; }
    /// <summary>
    /// Set to true only after the core's Start returns without throwing. It gates the banner, the
    /// tray state, the bridge, connector polling and locking on system events.
    /// </summary>
    public bool CoreRunning { get; private set; }
    /// <summary>
    /// Holds the key store's warning from StartAsync; null before that.
    /// </summary>
    public string? StartupWarning { get; private set; }

    /// <summary>显眼横幅：核心跑不起来时有文字，否则 null。</summary>
    public string? BannerWarning => CoreRunning ? null :
        "核心没有运行：密码库暂时不可用。请重启 LorbeLia；仍然不行的话，诊断页有日志文件夹。";

    /// <summary>
    /// Raised on the UI thread for every parsed core event, after Dispatch has run the shell's own
    /// handling.
    /// </summary>
    public event Action<CoreEvent>? EventReceived;
    public event Action? StateChanged;

    /// <summary>右下角的短消息（复制成功这类操作反馈）。</summary>
    public event Action<string, StatusKind>? StatusMessage;

    /// <summary>
    /// Single core host. Api, Ssh and Vault all wrap this same instance.
    /// </summary>
    private readonly CoreHost _core = new();
    private readonly ClipboardAccess _clip = new();
    private readonly ClipboardOwnerWindow _clipOwner = new();
    private readonly Dispatcher _ui;
    /// <summary>
    /// Serialises all clipboard jobs on a worker. The jobs then invoke the actual clipboard calls
    /// on the UI thread.
    /// </summary>
    private readonly SerialQueue _clipQueue;
    private readonly TrayService _tray;
    /// <summary>
    /// Every refresh of update status goes through this wrapper around RefreshUpdateAsync instead
    /// of calling it directly.
    /// </summary>
    private readonly Coalescer _updateProgressReload;
    private bool _disposed;
    /// <summary>
    /// Makes ExitApp act once. MarkExiting sets it without asking the lifetime to shut down.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// volatile because the clipboard worker reads it off the UI thread. Once the dispatcher starts
    /// shutting down, it blocks any further posts or invokes.
    /// </summary>
    private volatile bool _uiShutdown;
    private FirefoxBridge? _firefoxBridge;
    /// <summary>
    /// Last "type:version" key shown as an update balloon; an empty string means none yet.
    /// </summary>
    private string _lastUpdateNotice = "";

    /// <summary>当前更新状态。</summary>
    public UpdateInfo Update { get; private set; } = UpdateInfo.FromJson(default);

    /// <summary>设备名。</summary>
    public string DeviceName { get; private set; } = Environment.MachineName;

    /// <summary>当前 SSH 状态。</summary>
    public SshStatus SshState { get; private set; } = SshStatus.Unknown;
    /// <summary>
    /// Decides whether an SSH use or a key request gets a balloon. Its mode is copied from Prefs on
    /// each SSH event.
    /// </summary>
    private readonly SshNotifier _sshNotifier = new();

    /// <summary>SSH 密钥或状态变了。页面订阅它来刷新。</summary>
    public event Action? SshChanged;


    // ── 密码库 ──

    /// <summary>密码库是否已解锁。</summary>
    private bool _vaultUnlocked;
    /// <summary>
    /// Holds the clipboard sequence number recorded when a secret was written, so a later clear can
    /// tell whether the clipboard still holds that secret. Guarded by _vaultClipGate.
    /// </summary>
    private readonly ClipboardClearGuard _vaultClip = new();
    /// <summary>
    /// At most one pending auto-clear timer. Each new secret copy replaces it, and a lock stops it.
    /// </summary>
    private DispatcherTimer? _vaultClipTimer;
    private readonly object _vaultClipGate = new();

    /// <summary>自动锁定时长（秒）。核心的自动锁定要靠应用层保活，所以这里也要知道时长。</summary>
    public int VaultAutolockSeconds { get; set; } = 300;

    /// <summary>最近一次密码库操作。心跳据此判断空闲。</summary>
    private DateTimeOffset _lastVaultActivity = DateTimeOffset.MinValue;
    /// <summary>
    /// Time of the last keep-alive ping. IdleKeepAlive.ShouldPing reads it with _lastVaultActivity.
    /// </summary>
    private DateTimeOffset _lastKeepAlive = DateTimeOffset.MinValue;
    private DispatcherTimer? _keepAliveTimer;
    /// <summary>
    /// Lets DisposeVault detach the SystemEvents handlers only if InitVault attached them.
    /// </summary>
    private bool _systemEventsHooked;

    public ShellController(Dispatcher ui)
    {
        Current = this;
        _ui = ui;
        // The handler only sets a flag. UiPost and the clipboard worker check that flag before
        // touching the dispatcher.
        _ui.ShutdownStarted += (_, _) => _uiShutdown = true;
        Api = new CoreApi(_core);
        Prefs = ShellPrefs.Load(App.DataDir);
        _updateProgressReload = new Coalescer(RefreshUpdateAsync);
        // An exception in a queued clipboard job is logged rather than rethrown.
        _clipQueue = new SerialQueue("lorbelia-clipboard", ex => AppLog.Error("clipboard worker", ex));

        _tray = new TrayService();
        // Tray menu actions use the same entry points as the window. The async ones are started
        // without awaiting.
        _tray.OpenRequested += () => ShowMainWindow();
        _tray.SettingsRequested += () => ShowMainWindow(MainPage.Settings);
        _tray.AutoStartToggled += on => _ = SetAutoStartAsync(on);
        _tray.CheckUpdateRequested += () => _ = CheckUpdateFromTrayAsync();
        _tray.ExitRequested += ExitApp;
        // The checkbox starts from the registry, not from Prefs.
        _tray.SetAutoStartChecked(AutoStartRegistry.IsEnabled());

        // InitVault subscribes to the tray's lock request, so _tray must exist first. UpdateTray
        // then paints the not-running state, because CoreRunning is still false.
        InitVault();
        UpdateTray();
    }

    /// <summary>起核心、加载设备密钥。在 GUI 线程上调一次。</summary>
    public async Task StartAsync()
    {
        // Logging is initialised before anything below writes to the log.
        AppLog.Init();
        Directory.CreateDirectory(App.DataDir);

        // 密钥必须在核心起来之前解好。
        KeyLoadResult loaded = new DpapiKeyStore(new DpapiProtector()).LoadOrCreate(App.DataDir);
        AppLog.Write("key store: " + loaded.Source);
        // Kept for the UI to show; null when the key store reports no warning.
        StartupWarning = loaded.Warning;

        // Subscribing before Start means events raised during core startup already reach
        // OnPumpEvent.
        _core.EventReceived += OnPumpEvent;

        string keyB64 = loaded.KeyBase64;
        string deviceName = Environment.MachineName;
        // The agent executable is expected next to the application's own binaries.
        string agentPath = Path.Combine(AppContext.BaseDirectory, "lorbelia-ssh-agent.exe");
        long buildCode = BuildInfo.VersionCode;
        string buildName = BuildInfo.VersionName;
        string updateUrl = BuildInfo.UpdateUrl;
        // These member names are the keys handed to the core's Start. It receives the decoded
        // device key, so the key must be loaded before this point.
        var config = new
        {
            data_dir = App.DataDir,
            device_key = keyB64,
            device_name = deviceName,
            platform = "windows",
            ssh_agent_path = agentPath,
            version_code = buildCode,
            version_name = buildName,
            update_url = updateUrl,
        };
        // Start runs on the thread pool so the GUI thread stays responsive. If it throws,
        // CoreRunning stays false and the rest of this method is skipped.
        await Task.Run(() => _core.Start(config));
        CoreRunning = true;
        // The connector poll and the bridge both check CoreRunning, so they start only after it is
        // set.
        StartAgentPoll();
        RefreshFirefoxBridge();

        // 取一次初始状态。拿不到也不影响启动，界面各自按空状态画。
        await ReloadAllAsync();
        UpdateTray();
    }

    /// <summary>首次启动：什么都不做，只是标记首次引导走完了。</summary>
    public Task RunFirstRunIfNeededAsync(bool minimized)
    {
        // A minimized launch leaves FirstRunDone unset, so the next normal launch still counts as
        // the first run.
        if (Prefs.FirstRunDone || minimized) return Task.CompletedTask;
        Prefs.FirstRunDone = true;
        Prefs.Save(App.DataDir);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so the queued clipboard path returns early. DisposeVault
        // therefore clears the clipboard synchronously, and the core is disposed last.
        _disposed = true;
        _agentPoll?.Stop();
        _firefoxBridge?.Dispose();
        _tray.Dispose();
        DisposeVault();
        _clipOwner.Dispose();
        _clipQueue.Dispose();
        _core.Dispose();
    }

    /// <summary>
    /// Returns null on success or a user-facing message. Only the listed I/O, permission and state
    /// exceptions become that message; any other exception propagates.
    /// </summary>
    public string? SetFirefoxIntegration(bool enabled)
    {
        try
        {
            if (enabled) FirefoxBridge.Register();
            else FirefoxBridge.Unregister();
            // Brings the running bridge in line with the new registration, in either direction.
            RefreshFirefoxBridge();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            return "无法设置 Firefox 本机连接，请检查当前 Windows 用户是否已有其他 LorbeLia 安装启用了连接。";
        }
    }

    private void RefreshFirefoxBridge()
    {
        // Registration is the master switch: when it is absent, any running bridge is disposed and
        // cleared.
        if (!FirefoxBridge.IsRegistered)
        {
            _firefoxBridge?.Dispose();
            _firefoxBridge = null;
            return;
        }
        // Keeps at most one bridge, started only once the core runs. StartAsync calls this method
        // again after the core is up.
        if (CoreRunning && _firefoxBridge is null)
        {
            _firefoxBridge = new FirefoxBridge(this);
            _firefoxBridge.Start();
        }
    }

    // ════════════════════════════ 窗口 ════════════════════════════

    public MainWindow? Main => MainWindow.Instance;

    /// <summary>托盘服务。</summary>
    internal TrayService TrayForSnapshot => _tray;

    public void ShowMainWindow(MainPage? page = null)
    {
        if (_disposed) return;
        // Reuses the existing MainWindow instance when there is one; otherwise it builds a new one
        // bound to this shell.
        MainWindow? w = Main ?? new MainWindow(this);
        if (page.HasValue) w.ShowPage(page.Value);
        if (!w.IsVisible) w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        // Setting Topmost on and then off brings the window in front of other windows without
        // pinning it there.
        w.Topmost = true;
        w.Topmost = false;
        w.Focus();
    }

    public bool IsExiting => _exiting;

    public void MarkExiting() => _exiting = true;

    public void ExitApp()
    {
        // Repeated exit requests do nothing, and Shutdown is requested only when a classic desktop
        // lifetime is present.
        if (_exiting) return;
        _exiting = true;
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    // ════════════════════════════ 状态消息 ════════════════════════════

    public void ShowStatus(string text, StatusKind kind = StatusKind.Info)
    {
        // Empty text is dropped. Unlike Balloon, this ignores the notifications preference.
        if (_disposed || text.Length == 0) return;
        StatusMessage?.Invoke(text, kind);
    }

    public void Balloon(string title, string text, Action? onClick = null)
    {
        // Balloons are suppressed when the user has turned notifications off.
        if (_disposed || !Prefs.Notifications) return;
        _tray.ShowBalloon(title, text, onClick);
    }

    public void SetNotifications(bool on)
    {
        Prefs.Notifications = on;
        Prefs.Save(App.DataDir);
    }

    private void UiPost(Action action)
    {
        // Work is dropped once the shell is disposed or the dispatcher is shutting down, so late
        // core events never reach a closing UI.
        if (_disposed || _uiShutdown) return;
        _ui.Post(() =>
        {
            try { action(); }
            catch (Exception ex) { AppLog.Error("ui callback", ex); } // Avalonia 自有框架边界；保留行为并记录
        }, DispatcherPriority.Normal);
    }

    // ════════════════════════════ 事件（主泵线程）════════════════════════════

    private void OnPumpEvent(System.Text.Json.JsonElement raw)
    {
        CoreEvent ev;
        // An event that fails to parse is logged and dropped; subscribers never see it.
        try { ev = CoreEventParser.Parse(raw); }
        catch (Exception ex) { AppLog.Error("event parse", ex); return; }

        // Events arrive on the core's pump thread. Everything after parsing runs on the UI thread.
        UiPost(() => Dispatch(ev));
    }

    private void Dispatch(CoreEvent ev)
    {
        AppLog.Event(ev);
        // The shell's own handling and the subscriber notification sit in separate try blocks, so
        // one failing does not skip the other. Subscribers always run after the shell's state has
        // been updated.
        try
        {
            switch (ev)
            {
                case UpdateEvent u:
                    HandleUpdateEvent(u);
                    break;
                case VaultLockedEvent v:
                    // The unlocked flag is cleared before the lock handlers run, so VaultLocked
                    // subscribers already see the locked state.
                    SetVaultUnlocked(false);
                    OnVaultLockedEvent(v);
                    break;
                case VaultChangedEvent:
                    VaultChanged?.Invoke();
                    break;
                case SshUsedEvent or SshKeysNeededEvent or SshKeysEvent or SshAgentEvent:
                    HandleSshEvent(ev);
                    break;
            }
        }
        catch (Exception ex) { AppLog.Error("dispatch " + ev.Type, ex); }
        try { EventReceived?.Invoke(ev); }
        catch (Exception ex) { AppLog.Error("event subscriber " + ev.Type, ex); }
    }

    /// <summary>密码库是否解锁了。界面靠它知道该画"解锁"还是"钥匙柜"——这是两套完全不同的交互，不能只靠页面自己记。</summary>
    public void SetVaultUnlocked(bool unlocked)
    {
        // Does nothing when the value is unchanged, so the tray update and StateChanged happen
        // only on a real transition.
        if (_vaultUnlocked == unlocked) return;
        _vaultUnlocked = unlocked;
        UpdateTray();
        StateChanged?.Invoke();
    }

    public bool VaultUnlocked => _vaultUnlocked;

    private void UpdateTray()
    {
        // The tray state depends only on CoreRunning; the tooltip also reflects whether the vault
        // is unlocked.
        TrayState state = TrayModel.Compute(CoreRunning);
        _tray.SetState(state, TrayModel.Tooltip(state, _vaultUnlocked));
        _tray.SetVaultUnlocked(_vaultUnlocked);
    }

    // ════════════════════════════ 核心调用 ════════════════════════════

    public async Task<string?> CallAsync(Action<CoreApi> call)
    {
        // Returns null on success or a message mapped from the core error code. Exceptions other
        // than CoreException and the malformed-reply set propagate to the caller.
        try
        {
            await Task.Run(() => call(Api));
            return null;
        }
        catch (CoreException ex)
        {
            AppLog.Write("core call failed: " + ex.Code);
            return ErrorMessages.ForCode(ex.Code);
        }
        catch (Exception ex) when (IsMalformedReply(ex))
        {
            AppLog.Error("core reply", ex);
            return ErrorMessages.ForCode("INTERNAL");
        }
    }

    /// <summary>
    /// Exceptions read as a reply that did not have the expected shape; callers report all of them
    /// as INTERNAL.
    /// </summary>
    private static bool IsMalformedReply(Exception ex) =>
        ex is JsonException or KeyNotFoundException or InvalidOperationException;

    /// <summary>
    /// When Error is non-null, Value is default, so callers must check Error first.
    /// </summary>
    public async Task<(T Value, string? Error)> CallAsync<T>(Func<CoreApi, T> call)
    {
        try
        {
            T value = await Task.Run(() => call(Api));
            return (value, null);
        }
        catch (CoreException ex)
        {
            AppLog.Write("core call failed: " + ex.Code);
            return (default!, ErrorMessages.ForCode(ex.Code));
        }
        catch (Exception ex) when (IsMalformedReply(ex))
        {
            AppLog.Error("core reply", ex);
            return (default!, ErrorMessages.ForCode("INTERNAL"));
        }
    }

    /// <summary>
    /// Calls the core by method name with no error mapping, so a CoreException reaches the caller.
    /// </summary>
    public Task<JsonElement> SessionCallAsync(string method, object? parameters = null) =>
        Task.Run(() => _core.Call(method, parameters));

    // ════════════════════════════ 开机自启 ════════════════════════════

    public async Task<string?> SetAutoStartAsync(bool on)
    {
        if (App.IsDevInstance)
            return "开发实例（使用自定义数据目录）不会修改开机自启。";
        // The registry write runs off the UI thread. The checkbox is then re-read from the
        // registry, so it shows the real outcome even when the write fails.
        bool ok = await Task.Run(() => AutoStartRegistry.Set(on));
        _tray.SetAutoStartChecked(AutoStartRegistry.IsEnabled());
        StateChanged?.Invoke();
        return ok ? null : "无法写入开机自启设置。";
    }

    public bool AutoStartEnabled => AutoStartRegistry.IsEnabled();

    // ════════════════════════════ 更新 ════════════════════════════

    public async Task<string?> UpdateActionAsync(UpdateInfo.Action action)
    {
        string? error = null;
        try
        {
            // Only a CoreException becomes the returned message. Check and Download reload update
            // status afterwards; Install returns directly.
            switch (action)
            {
                case UpdateInfo.Action.Check:
                    ShowStatus("正在检查更新…");
                    await Task.Run(() => Api.UpdateCheck());
                    break;
                case UpdateInfo.Action.Download:
                    await Task.Run(() => Api.UpdateDownload());
                    break;
                case UpdateInfo.Action.Install:
                    return await InstallUpdateAsync();
            }
        }
        catch (CoreException ex)
        {
            error = ErrorMessages.ForCode(ex.Code);
        }
        await _updateProgressReload.RunAsync();
        return error;
    }

    public async Task<string?> SetAutoUpdateAsync(bool on)
    {
        string? error = await CallAsync(a => a.UpdateConfigAuto(on));
        await _updateProgressReload.RunAsync();
        return error;
    }

    private async Task<string?> InstallUpdateAsync()
    {
        try
        {
            // ReadyPath comes from the last status loaded into Update.
            string ready = Update.ReadyPath;
            // A trailing separator is trimmed, so "C:\App\" becomes "C:\App" before it is passed
            // as the install target.
            string target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            int pid = Environment.ProcessId;
            await Task.Run(() =>
            {
                // Staging happens before SSH is prepared, so a staging failure leaves SSH
                // untouched.
                string staged = UpdateApplier.Stage(ready, App.StagingDir);
                // Prepared for the update just before the launch, and set back to false if the
                // launch throws, so a failed launch does not leave SSH in the prepared state.
                Ssh.PrepareUpdate(true);
                try
                {
                    // The returned handle is disposed at once. The applier is started with the
                    // staged path, the target folder and this process id.
                    using (UpdateApplier.LaunchApplier(staged, target, pid)) { }
                }
                catch
                {
                    Ssh.PrepareUpdate(false);
                    throw;
                }
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            AppLog.Error("update install", ex);
            return Strings.UpdatePrepareFailed(ex.Message);
        }
        // The app exits only after a successful launch. On failure it keeps running and returns
        // the message.
        ExitApp();
        return null;
    }

    private void HandleUpdateEvent(UpdateEvent u)
    {
        // Progress events only trigger a status reload and never show a balloon.
        if (u.Type == "update.progress")
        {
            // 进度事件合并后再刷新状态。
            _updateProgressReload.RunAsync();
            return;
        }
        // update.available / ready / failed：刷新权威状态，再按转移补一次提示气泡。
        _updateProgressReload.RunAsync();
        if (u.Type is "update.available" or "update.ready")
        {
            // Deduplicates balloons. For example, "update.available:2.1" arriving twice shows one
            // balloon, while a later "update.ready:2.1" has a new key and shows again.
            string key = u.Type + ":" + u.VersionName;
            if (key == _lastUpdateNotice) return;
            _lastUpdateNotice = key;
            string text = u.Type == "update.ready"
                ? Strings.UpdateBannerReady(u.VersionName)
                : Strings.UpdateBannerAvailable(u.VersionName);
            if (u.Mandatory) text += "（必须更新）";
            Balloon("有新版本", text, () => ShowMainWindow(MainPage.Settings));
            // The taskbar flashes only when the main window is visible.
            if (Main is { IsVisible: true } w) TaskbarFlash.Flash(w);
        }
    }

    private async Task CheckUpdateFromTrayAsync()
    {
        // Opens the settings page first, so the check's progress and any error are shown there.
        ShowMainWindow(MainPage.Settings);
        string? error = await UpdateActionAsync(UpdateInfo.Action.Check);
        if (error is not null) ShowStatus(error);
    }

    // ════════════════════════════ 初始加载 / 轮询 ════════════════════════════

    /// <summary>把会显示的状态全拉一遍，一块加载。</summary>
    public async Task ReloadAllAsync()
    {
        // The three refreshes run concurrently and each catches its own core errors, so one
        // failure does not stop the others. The tray and StateChanged are updated once at the end.
        await Task.WhenAll(RefreshStatusAsync(), _updateProgressReload.RunAsync(), RefreshSshStatusAsync());
        UpdateTray();
        StateChanged?.Invoke();
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            JsonElement data = await Task.Run(() => Api.Status());
            // Keeps the previous device name when the field is missing.
            DeviceName = JsonRead.Str(data, "device_name", DeviceName);
            StateChanged?.Invoke();
        }
        catch (CoreException ex)
        {
            AppLog.Write("status failed: " + ex.Code);
        }
    }

    public async Task RefreshUpdateAsync()
    {
        try
        {
            JsonElement data = await Task.Run(() => Api.UpdateStatus());
            // Replaced as a whole from the core's status reply; on a core error the previous value
            // stays.
            Update = UpdateInfo.FromJson(data);
            StateChanged?.Invoke();
        }
        catch (CoreException ex)
        {
            AppLog.Write("update.status failed: " + ex.Code);
        }
    }


    // ════════════════════════════ SSH ════════════════════════════

    private SshApi? _ssh;

    /// <summary>
    /// Created lazily over the same core host as Api.
    /// </summary>
    public SshApi Ssh => _ssh ??= new SshApi(_core);

    /// <summary>
    /// On failure, returns the code, a message built from the code plus the "reason" and "wrong"
    /// entries in the details, and the raw details for the caller.
    /// </summary>
    public async Task<SshResult<T>> SshCallAsync<T>(Func<SshApi, T> call)
    {
        try
        {
            T value = await Task.Run(() => call(Ssh));
            return new SshResult<T>(true, value, "", "", default);
        }
        catch (CoreException ex)
        {
            AppLog.Write("ssh call failed: " + ex.Code);
            string reason = JsonRead.Str(ex.Details, "reason", "");
            bool wrong = JsonRead.Bool(ex.Details, "wrong", false);
            return new SshResult<T>(false, default!, ex.Code, ErrorMessages.ForSsh(ex.Code, reason, wrong), ex.Details);
        }
        catch (Exception ex) when (IsMalformedReply(ex))
        {
            AppLog.Error("ssh reply", ex);
            return new SshResult<T>(false, default!, "INTERNAL", ErrorMessages.ForCode("INTERNAL"), default);
        }
    }

    /// <summary>
    /// Wraps a void call so that success reports true.
    /// </summary>
    public Task<SshResult<bool>> SshCallAsync(Action<SshApi> call) =>
        SshCallAsync(api => { call(api); return true; });

    public async Task RefreshSshStatusAsync()
    {
        // On failure, SshState keeps its last value and SshChanged is not raised.
        SshResult<SshStatus> r = await SshCallAsync(a => a.Status());
        if (r.Ok)
        {
            SshState = r.Value!;
            SshChanged?.Invoke();
        }
    }

    public async Task<string?> SetSshAgentAsync(bool on)
    {
        // Status is refreshed whether or not the setting call succeeded.
        string? error = await CallAsync(a => a.SettingsSet("ssh_agent", on ? "on" : "off"));
        await RefreshSshStatusAsync();
        return error;
    }

    // ════════════════════════════ SSH · 询问 ════════════════════════════

    private void HandleSshEvent(CoreEvent ev)
    {
        // Copied on every event, so a preference change takes effect at the next SSH event.
        _sshNotifier.Mode = Prefs.SshNotify;
        DateTimeOffset now = DateTimeOffset.Now;
        switch (ev)
        {
            case SshUsedEvent used:
                // A null note means no balloon for this use; the page is still told to refresh.
                if (_sshNotifier.OnUse(used.Use, now) is { } useNote)
                    Balloon(useNote.Title, useNote.Body, () => ShowMainWindow(MainPage.Settings));
                SshChanged?.Invoke();
                break;
            case SshKeysNeededEvent needed:
                if (_sshNotifier.OnKeysNeeded(needed.Client, now) is { } neededNote)
                    Balloon(neededNote.Title, neededNote.Body, () => ShowMainWindow(MainPage.Vault));
                break;
            case SshKeysEvent or SshAgentEvent:
                // Key-list and agent events only trigger a status reload, started without
                // awaiting.
                _ = RefreshSshStatusAsync();
                break;
        }
    }

    // ════════════════════════════ SSH · Git ════════════════════════════

    public async Task<string?> FixGitSshAsync()
    {
        // Sets git's global core.sshCommand. On failure the message uses stderr, or "exit" plus
        // the exit code when stderr is empty.
        var (exit, _, err) = await SshEnvProbe.RunAsync("git",
            new[] { "config", "--global", "core.sshCommand", WindowsOpenSsh });
        if (exit != 0) return Strings.SshGitFailed(err.Length > 0 ? err : "exit " + exit);
        // Recorded so that later undo and ownership checks compare against this exact value.
        Prefs.GitSshCommandSet = WindowsOpenSsh;
        Prefs.Save(App.DataDir);
        return null;
    }

    public async Task<string?> UndoGitSshAsync()
    {
        string current = (await SshEnvProbe.RunAsync("git",
            new[] { "config", "--global", "--get", "core.sshCommand" })).StdOut;
        string? ours = Prefs.GitSshCommandSet;
        // Returns null without touching git when nothing was recorded, or when the current value
        // (trimmed) differs from the recorded one.
        if (ours is null || current.Trim() != ours) return null;
        var (exit, _, err) = await SshEnvProbe.RunAsync("git",
            new[] { "config", "--global", "--unset", "core.sshCommand" });
        if (exit != 0) return Strings.SshGitFailed(err.Length > 0 ? err : "exit " + exit);
        Prefs.GitSshCommandSet = null;
        Prefs.Save(App.DataDir);
        return null;
    }

    /// <summary>
    /// Uses the same trimmed comparison as UndoGitSshAsync.
    /// </summary>
    public bool GitSshIsOurs(SshEnvFacts f) =>
        Prefs.GitSshCommandSet is { } ours && f.GitSshCommand is { } current && current.Trim() == ours;

    // ════════════════════════════ SSH · Windows 自带的那个 ════════════════════════════

    /// <summary>关掉 Windows 自带的 ssh-agent 服务（需要提权），再打开我们的 agent。</summary>
    public async Task<string?> DisableWindowsSshAgentServiceAsync()
    {
        // Our agent is switched on only after the elevated service change reports success.
        if (!await Task.Run(() => SshEnvProbe.DisableServiceElevated())) return "出错了";
        return await SetSshAgentAsync(true);
    }


    // ════════════════════════════ 密码库 ════════════════════════════

    private VaultApi? _vault;

    /// <summary>
    /// Created lazily over the same core host as Api and Ssh.
    /// </summary>
    public VaultApi Vault => _vault ??= new VaultApi(_core);

    /// <summary>密码库被锁定。窗口关掉密钥链、外壳清掉剪贴板。</summary>
    public event Action<VaultLockedEvent>? VaultLocked;

    /// <summary>密码库有改动。页面订阅它刷新。</summary>
    public event Action? VaultChanged;

    public async Task<VaultResult<T>> VaultCallAsync<T>(Func<VaultApi, T> call)
    {
        try
        {
            return VaultResult<T>.Success(await Task.Run(() => call(Vault)));
        }
        catch (CoreException ex)
        {
            AppLog.Write("vault call failed: " + ex.Code);
            // Keeps the retry-after seconds from the core so callers can show a wait time.
            return VaultResult<T>.Fail(ex.Code, ex.RetryAfterSeconds);
        }
        catch (Exception ex) when (IsMalformedReply(ex))
        {
            AppLog.Error("vault reply", ex);
            return VaultResult<T>.Fail("INTERNAL", 0);
        }
    }

    public Task<VaultResult<bool>> VaultCallAsync(Action<VaultApi> call) =>
        VaultCallAsync(api => { call(api); return true; });

    private void InitVault()
    {
        _tray.LockVaultRequested += () => _ = LockVaultAsync();

        // Checks every 5 seconds whether a keep-alive ping is due.
        _keepAliveTimer = UiTimer.Start(TimeSpan.FromSeconds(5), KeepAliveTick);

        // 会话锁定（Win+L）、注销、睡眠等系统事件。
        try
        {
            // Attached inside a try so that a platform without these events still starts, with the
            // failure logged.
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
            _systemEventsHooked = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            AppLog.Error("system events", ex);
        }
    }

    /// <summary>记下一次密码库操作。</summary>
    public void NoteVaultActivity() => _lastVaultActivity = DateTimeOffset.UtcNow;

    private void KeepAliveTick()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // ShouldPing decides from the last activity, the last ping and the autolock length. When
        // it declines, the tick does nothing and _lastKeepAlive is unchanged.
        if (!IdleKeepAlive.ShouldPing(_lastVaultActivity, _lastKeepAlive, now, VaultAutolockSeconds)) return;
        _lastKeepAlive = now;
        // 后台线程，不阻塞界面；失败就算了——真的锁了下一次操作会自己拿到 VAULT_LOCKED。
        Task.Run(() =>
        {
            // A cheap vault read serves as the ping; a CoreException from it is ignored.
            try { Vault.Groups(); }
            catch (CoreException) { }
        });
    }

    private void DisposeVault()
    {
        _keepAliveTimer?.Stop();
        if (_systemEventsHooked)
        {
            Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _systemEventsHooked = false;
        }
        _vaultClipTimer?.Stop();
        // Runs the clear synchronously with lock semantics, because _disposed is already true and
        // the queued path would skip it. A failure is logged so the rest of Dispose still runs.
        try { ClearVaultClipboardNow(onLock: true); }
        catch (Exception ex) { AppLog.Error("clear clipboard on exit", ex); }
    }

    public async Task LockVaultAsync()
    {
        // VaultCallAsync returns a failure result instead of throwing, so the clipboard is cleared
        // even when the lock call fails.
        await VaultCallAsync(a => a.Lock("user"));
        ClearVaultClipboardForLock();
    }

    private void OnVaultLockedEvent(VaultLockedEvent ev)
    {
        // The clipboard is cleared before subscribers are notified, and a subscriber exception is
        // logged without stopping the shell.
        ClearVaultClipboardForLock();
        try { VaultLocked?.Invoke(ev); }
        catch (Exception ex) { AppLog.Error("vault locked subscriber", ex); }
    }

    // ── 系统锁定事件（锁定触发器）──

    private void OnSessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // Maps the session change to a trigger; reasons not listed become Other. Unlock is mapped
        // as well, and LockPolicy decides what each trigger does.
        LockTrigger trigger = e.Reason switch
        {
            Microsoft.Win32.SessionSwitchReason.SessionLock => LockTrigger.SessionLock,
            Microsoft.Win32.SessionSwitchReason.SessionLogoff => LockTrigger.SessionLogoff,
            Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect => LockTrigger.UserSwitch,
            Microsoft.Win32.SessionSwitchReason.RemoteDisconnect => LockTrigger.RemoteDisconnect,
            Microsoft.Win32.SessionSwitchReason.SessionUnlock => LockTrigger.SessionUnlock,
            _ => LockTrigger.Other
        };
        LockFromSystemEvent(trigger);
    }

    private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        LockTrigger trigger = e.Mode switch
        {
            Microsoft.Win32.PowerModes.Resume => LockTrigger.Resume,
            Microsoft.Win32.PowerModes.Suspend => LockTrigger.Suspend,
            _ => LockTrigger.Other
        };
        LockFromSystemEvent(trigger);
    }

    private void LockFromSystemEvent(LockTrigger trigger)
    {
        // LockPolicy.ShouldLock filters triggers, so a mapped trigger such as Resume or
        // SessionUnlock locks only if the policy says so.
        if (_disposed || !CoreRunning || !LockPolicy.ShouldLock(trigger)) return;
        try
        {
            // 就算钥匙柜没打开（界面没起来），核心里也要真锁住——密钥链留在核心里。
            Vault.Lock(LockPolicy.Reason(trigger));
        }
        catch (CoreException ex)
        {
            AppLog.Write("lock on session event failed: " + ex.Code);
        }
        // Posted rather than run inline, because this handler need not run on the UI thread. It
        // runs whether or not the lock call succeeded.
        UiPost(ClearVaultClipboardForLock);
    }

    // ════════════════════════════ 密码库 · 复制 ════════════════════════════

    public Task<bool> CopyTextAsync(string text)
    {
        // A plain copy: written with the non-sensitive flag and never armed for auto-clear. The
        // task yields false when the shell is shutting down or the UI thread does not finish
        // within three seconds.
        TaskCompletionSource<bool> tcs = new();
        _clipQueue.Post(() =>
        {
            bool ok = false;
            if (!_disposed && !_uiShutdown)
            {
                try
                {
                    _ui.Invoke(() => ok = _clip.WriteText(_clipOwner.Handle, ClipText.ToClipboard(text), false),
                        DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(3));
                }
                catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { }
            }
            // Always completes the task, so the caller's await cannot hang on this job.
            tcs.TrySetResult(ok);
        });
        return tcs.Task;
    }

    public async Task<string?> CopyVaultSecretAsync(string entryId, string field, string label)
    {
        // The core returns the secret together with the number of seconds after which it should be
        // cleared.
        VaultResult<CopyResult> r = await VaultCallAsync(a => a.Copy(entryId, field));
        if (!r.Ok) return r.Error;
        CopyResult c = r.Value!;
        // Only the "notes" field gets newline conversion.
        return await CopySensitiveTextAsync(c.Value, label, c.ClearAfterSeconds,
          convertNewlines: field == "notes");
    }

    public async Task<string?> CopySensitiveTextAsync(
        string value, string label, int clearAfterSeconds, bool convertNewlines = false)
    {
        TaskCompletionSource<bool> tcs = new();
        // Runs on the clipboard worker; the completion source carries its result back to this
        // async method.
        _clipQueue.Post(() => tcs.TrySetResult(WriteVaultSecretOnWorker(
            value, clearAfterSeconds, convertNewlines)));
        if (!await tcs.Task)
            return "无法写入剪贴板（可能被其他程序占用），请稍后重试。";
        ShowStatus(Strings.Copied(label, clearAfterSeconds));
        return null;
    }

    private bool WriteVaultSecretOnWorker(string value, int clearAfterSeconds, bool convertNewlines)
    {
        // Returns false once shutdown has begun, which the caller reports as a clipboard failure.
        if (_disposed || _uiShutdown)
            return false;

        string text = convertNewlines ? ClipText.ToClipboard(value) : value;
        bool written = false;
        // GUI 线程必须是剪贴板唯一写者，保证序列号判定原子。
        try
        {
            // The write, the sequence read and Arm all happen inside one UI-thread invoke. The
            // lock keeps ClearVaultClipboardNow from reading the guard while it is being armed.
            _ui.Invoke(() =>
            {
                if (!_clip.WriteText(_clipOwner.Handle, text, true)) return;
                // Read right after our write, so this number identifies our content on the
                // clipboard.
                uint seq = ClipboardAccess.SequenceNumber();
                lock (_vaultClipGate) _vaultClip.Arm(seq, clearAfterSeconds);
                written = true;
            }, DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(3));
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            return false;
        }

        // The timer is created on the UI thread because DispatcherTimer belongs to the dispatcher.
        if (written)
            UiPost(() => ScheduleVaultClipClear(clearAfterSeconds));
        return written;
    }

    private void ScheduleVaultClipClear(int seconds)
    {
        // A new copy replaces any earlier countdown.
        _vaultClipTimer?.Stop();
        _vaultClipTimer = null;
        // Zero or negative seconds starts no timer, which leaves clearing to the lock path.
        if (seconds <= 0 || _disposed) return;
        // For example, 30 seconds gives a one-shot timer: it stops itself after 30 seconds and
        // queues a timer clear (onLock false) on the worker.
        _vaultClipTimer = UiTimer.Start(TimeSpan.FromSeconds(seconds), () =>
        {
            _vaultClipTimer?.Stop();
            _vaultClipTimer = null;
            _clipQueue.Post(() => ClearVaultClipboardOnWorker(onLock: false));
        });
    }

    private void ClearVaultClipboardForLock()
    {
        // The timer is stopped on the UI thread, inline when already there.
        UiPostOrRun(() =>
        {
            _vaultClipTimer?.Stop();
            _vaultClipTimer = null;
        });
        // After Dispose the queued clear would be skipped anyway; Dispose clears directly instead.
        if (_disposed) return;
        _clipQueue.Post(() => ClearVaultClipboardOnWorker(onLock: true));
    }

    private void UiPostOrRun(Action action)
    {
        // Runs inline when already on the UI thread, so a caller on that thread sees the action
        // done before it returns.
        if (_ui.CheckAccess())
        {
            action();
            return;
        }
        UiPost(action);
    }

    private void ClearVaultClipboardOnWorker(bool onLock)
    {
        if (_disposed || _uiShutdown) return;
        try
        {
            // Invoked with a three-second timeout; a timeout or cancel simply drops this clear.
            _ui.Invoke(() => ClearVaultClipboardNow(onLock), DispatcherPriority.Send,
                CancellationToken.None, TimeSpan.FromSeconds(3));
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { }
    }

    private void ClearVaultClipboardNow(bool onLock)
    {
        ClearDecision decision;
        // The guard compares the current sequence number with the armed one to decide whether the
        // clipboard still holds our secret. It is disarmed either way, so a later timer or lock
        // does not act on the same secret again.
        lock (_vaultClipGate)
        {
            uint seq = ClipboardAccess.SequenceNumber();
            decision = onLock ? _vaultClip.OnLock(seq) : _vaultClip.OnTimer(seq);
            _vaultClip.Disarm();
        }
        if (decision != ClearDecision.Clear) return;

        bool cleared = false;
        // Up to 5 attempts with a 100 ms pause after each failure, all on the UI thread, so the
        // worst case blocks it for about half a second.
        for (int i = 0; i < 5 && !cleared; i++)
        {
            cleared = _clip.Clear(_clipOwner.Handle);
            if (!cleared) System.Threading.Thread.Sleep(100);
        }
        if (cleared)
        {
            // A lock clears the clipboard without a status message; only a timer clear reports it.
            if (!onLock) ShowStatus("剪贴板上的机密已清除");
        }
        else AppLog.Write("vault clipboard clear failed");
    }

    /// <summary>只按 http/https 打开，别把任意 URL 交给 shell。</summary>
    public string? OpenWebUrl(string url)
    {
        // UrlSafety returns null for anything that is not an http or https URL.
        Uri? uri = UrlSafety.TryGetWebUri(url);
        if (uri is null) return "只能打开 http 或 https 开头的网址。";
        return Launch(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    public string? OpenFolder(string dir)
    {
        try
        {
            // Creating the folder first means explorer always has an existing folder to open. An
            // I/O or permission error returns a message instead.
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "文件已不在原位置。";
        }
        // The path is quoted so explorer receives folders with spaces as a single argument.
        return Launch(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// The process handle is disposed immediately. Launch errors are logged and their message is
    /// returned.
    /// </summary>
    private static string? Launch(System.Diagnostics.ProcessStartInfo info)
    {
        try
        {
            using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(info);
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            AppLog.Error("launch", ex);
            return ex.Message;
        }
    }

    // ════════════════════════════ 截图排除 ════════════════════════════

    public bool PreventCapture => Prefs.PreventCapture;

    public void SetPreventCapture(bool on)
    {
        // Saved first, then applied to the main window straight away.
        Prefs.PreventCapture = on;
        Prefs.Save(App.DataDir);
        ApplyCaptureExclusion();
    }

    public void SetVaultPageVisible(bool visible)
    {
        // Does nothing when visibility is unchanged.
        if (_vaultPageVisible == visible) return;
        _vaultPageVisible = visible;
        ApplyCaptureExclusion();
    }

    public void ApplyCaptureExclusion()
    {
        // The main window is excluded only while the vault page is shown and the preference is on;
        // without a main window, nothing happens.
        if (Main is { } w) DisplayAffinity.Set(w, _vaultPageVisible && Prefs.PreventCapture);
    }

    /// <summary>对话框打开时按设置把它排除在截图之外。</summary>
    public void ProtectDialog(Window dialog) =>
        dialog.Opened += (_, _) => DisplayAffinity.Set(dialog, Prefs.PreventCapture);

    private bool _vaultPageVisible;

    // ════════════════════════════ AI 连接器请求 ════════════════════════════

    private DispatcherTimer? _agentPoll;
    /// <summary>
    /// Set while a poll is in progress, so an 8-second tick that arrives during a long approval
    /// dialog returns early.
    /// </summary>
    private bool _agentProcessing;

    public void SetAgentRequests(bool enabled)
    {
        Prefs.AgentRequests = enabled;
        Prefs.Save(App.DataDir);
        StateChanged?.Invoke();
    }

    private void StartAgentPoll()
    {
        // Started only from StartAsync, after the core is running.
        _agentPoll = UiTimer.Start(TimeSpan.FromSeconds(8), () => _ = PollAgentAsync());
    }

    private async Task PollAgentAsync()
    {
        // Polling is skipped unless the core runs, connector requests are enabled and the vault is
        // unlocked.
        if (_agentProcessing || !CoreRunning || !Prefs.AgentRequests || !VaultUnlocked) return;
        _agentProcessing = true;
        try
        {
            JsonElement pending = JsonRead.Obj(await SessionCallAsync(
                "agent.next", null), "request");
            // A missing or non-object request means nothing is pending. The conditions are checked
            // again because the await may have let state change.
            if (pending.ValueKind != JsonValueKind.Object || _disposed ||
                !VaultUnlocked || !Prefs.AgentRequests) return;
            string? chosen = await ApproveAgentRequestAsync(pending);
            if (_disposed) return;
            // A null choice, or a lock or preference change while the dialog was open, sends an
            // explicit deny.
            if (chosen is null || !VaultUnlocked || !Prefs.AgentRequests)
            {
                await SessionCallAsync("agent.deny", new { id = JsonRead.Str(pending, "id") });
                return;
            }
            JsonElement r = await SessionCallAsync(
                "agent.approve", new { id = JsonRead.Str(pending, "id"), credential_id = chosen });
            // Any state other than "done" is shown as a read failure.
            if (JsonRead.Str(r, "state", "") == "done")
                ShowStatus("已将仓库概要返回给连接器。", StatusKind.Success);
            else ShowStatus("读取失败，请检查 GitHub 令牌的仓库访问权限。", StatusKind.Error);
        }
        catch (CoreException ex) when (ex.Code is "AGENT_EXPIRED"
            or "SYNC_SIGN_IN" or "VAULT_LOCKED") { }
        catch (CoreException ex) { AppLog.Write("agent request failed: " + ex.Code); }
        catch (InvalidOperationException) when (_disposed) { }
        finally { _agentProcessing = false; }
    }

    /// <summary>
    /// Maps the two known client ids to display names. Any other id gives an empty string, which
    /// ApproveAgentRequestAsync answers with null, and the poll then denies the request.
    /// </summary>
    internal static string AgentClientName(string client) => client switch
    {
        "codex" => "Codex", "grok" => "Grok Bot", _ => ""
    };

    private sealed record AgentCredential(string Id, string Title)
    {
        /// <summary>
        /// The ComboBox shows each credential by its title.
        /// </summary>
        public override string ToString() => Title;
    }

    private async Task<string?> ApproveAgentRequestAsync(JsonElement request)
    {
        string client = AgentClientName(JsonRead.Str(request, "client", ""));
        string repository = JsonRead.Str(request, "repository", "");
        // Expiry is Unix seconds. A missing value reads as 0, which gives a negative ttl.
        DateTimeOffset expires = DateTimeOffset.FromUnixTimeSeconds(JsonRead.Long(request, "expires", 0));
        TimeSpan ttl = expires - DateTimeOffset.UtcNow;
        // Only requests that expire within the next three minutes are shown. For example, an
        // expiry 90 seconds ahead gives a 90-second ttl, and the dialog closes itself when it runs
        // out.
        if (client.Length == 0 || ttl <= TimeSpan.Zero || ttl > TimeSpan.FromMinutes(3)) return null;
        JsonElement credentials = await SessionCallAsync("agent.credentials");
        // Rechecked after the await; a lock or preference change returns null, and the poll then
        // denies.
        if (_disposed || !VaultUnlocked || !Prefs.AgentRequests) return null;
        AgentCredential[] choices = JsonRead.Arr(credentials, "entries")
            .Select(e => new AgentCredential(JsonRead.Str(e, "id", ""), JsonRead.Str(e, "title", ""))).ToArray();
        ComboBox pick = new() { ItemsSource = choices, PlaceholderText = "选择用于此次请求的 GitHub API 密钥" };
        Button deny = DialogKit.Btn("拒绝");
        Button allow = DialogKit.Btn("允许一次", 105, "primary");
        // Allow stays disabled until a credential is picked, so a click always has an item to
        // read.
        allow.IsEnabled = false;
        pick.SelectionChanged += (_, _) => allow.IsEnabled = pick.SelectedItem is AgentCredential;
        StackPanel body = new() { Spacing = 10 };
        body.Children.Add(Ui.Text(client + " 请求读取 GitHub 仓库概要", "title"));
        body.Children.Add(Ui.Text(repository, "mono"));
        body.Children.Add(Ui.Text(choices.Length == 0
            ? "请先在密码库添加一项 API 密钥，将网址设为 https://github.com 或 https://api.github.com。"
            : "完成后只返回仓库概要。此处选择的令牌仅用于本次 GitHub 请求。", "secondary"));
        body.Children.Add(pick);
        body.Children.Add(DialogKit.ButtonRow(deny, allow));
        VaultWindow dialog = DialogKit.Create(this, "批准 AI 连接器请求", 530, body);
        dialog.Topmost = true;
        string? selected = null;
        deny.Click += (_, _) => dialog.Close();
        allow.Click += (_, _) =>
        {
            // The unlock state and the preference are rechecked at click time, so a lock during
            // the dialog yields no selection.
            if (VaultUnlocked && Prefs.AgentRequests && pick.SelectedItem is AgentCredential a)
                selected = a.Id;
            dialog.Close();
        };
        using CancellationTokenSource expiration = new(ttl);
        using CancellationTokenRegistration registration = expiration.Token.Register(() =>
            Dispatcher.UIThread.Post(() => { if (dialog.IsVisible) dialog.Close(); }));
        // Shown modally over the main window if one exists; the expiry timer can close it from the
        // UI thread.
        await dialog.ShowModalAsync(Main);
        // Expiry wins: if the timer fired before the dialog returned, null is returned even when
        // Allow was clicked.
        return expiration.IsCancellationRequested ? null : selected;
    }
}
