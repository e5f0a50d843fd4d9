using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using LorbeLia.Mac.Platform;
using LorbeLia.Windows;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Update;

namespace LorbeLia.Mac;

// Thin by design: the binary holds no merge, crypto, or lock logic — just
// transport (SerialQueue + Coalescer) and the UI-marshaling funnel.
internal sealed partial class MacController : IDisposable
{
    /// <summary>
    /// This is set in the constructor. Reading it before any MacController exists yields null
    /// despite the non-nullable type.
    /// </summary>
    public static MacController Current { get; private set; } = null!;

    public CoreApi Api { get; }
    public ShellPrefs Prefs { get; }
    public bool CoreRunning { get; private set; }
    /// <summary>
    /// FromJson(default) gives bindings a value before the first update.status reply.
    /// </summary>
    public UpdateInfo Update { get; private set; } = UpdateInfo.FromJson(default);
    public string DeviceName { get; private set; } = Environment.MachineName;

    // Fired once per decoded core event, on the UI thread — the main window's
    // sync viewmodel attaches here.
    public event Action<CoreEvent>? EventReceived;

    // Coarse "something on this page changed" pulse: fired after the lock /
    // sync / autostart / update state a page's scalar controls bind to. Content
    // lists never ride this - they reload on their own CoreEvent.
    public event Action? StateChanged;

    public event Action<string>? StatusMessage;
    public event Action<MainPage?>? ShowRequested;
    public event Action? ExitRequested;

    private readonly CoreHost _core = new();
    private readonly SerialQueue _clipQueue;
    private readonly Coalescer _updateProgressReload;
    private bool _disposed;
    private string _lastUpdateNotice = "";

    // ---- vault (Mac): the control panel owns the clipboard and the opened
    // attachments. Autolock *policy* is Rust's; this only feeds keepalives
    // while the pages are up and lets go when the window closes — the core
    // keeps running in the menu bar and its own timer is what locks on
    // timeout then.

    private VaultApi? _vault;
    private readonly ClipboardClearGuard _vaultClip = new();
    private readonly object _vaultClipGate = new();
    private DispatcherTimer? _vaultClipTimer;
    private DispatcherTimer? _keepAliveTimer;
    private MacSessionWatcher? _sessionWatcher;
    /// <summary>
    /// MinValue means nothing recorded yet. ShouldPing receives it as is.
    /// </summary>
    private DateTimeOffset _lastVaultActivity = DateTimeOffset.MinValue;
    private DateTimeOffset _lastKeepAlive = DateTimeOffset.MinValue;
    private bool _vaultPageVisible;

    private const UnixFileMode OwnerOnly =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    public VaultApi Vault => _vault ??= new VaultApi(_core);
    public int VaultAutolockSeconds { get; set; } = 300;
    public Window? Main { get; set; }

    // Fired after the core reports "vault.locked" (any reason): the open
    // vault page must drop its plaintext. UI thread.
    public event Action<VaultLockedEvent>? VaultLocked;

    // Fires after a vault-changing event - the open Vault page reloads from
    // its own pull when it comes back (cross-platform: a pull must not
    // clobber a half-typed form).
    public event Action? VaultChanged;

    public MacController()
    {
        Current = this;
        Api = new CoreApi(_core);
        Prefs = ShellPrefs.Load(MacPaths.DataDir);
        _updateProgressReload = new Coalescer(RefreshUpdateAsync);
        _clipQueue = new SerialQueue("lorbelia-clipboard", ex =>
            MacLog.Error("clipboard worker", ex));
    }

    // The single ingest path for every core event: the mailbox pump marshals
    // each one to the UI thread exactly once; everything else binds here. An
    // exception in a subscriber must not kill the rest of the ingest.
    private void OnPumpEvent(JsonElement raw)
    {
        CoreEvent ev;
        try
        {
            ev = CoreEventParser.Parse(raw);
        }
        catch (Exception ex)
        {
            // An unparseable event is dropped alone; the pump keeps delivering later ones.
            MacLog.Error("event parse", ex);
            return;
        }
        // Parsing stays on the pump thread, and handlers run on the UI thread. After disposal the
        // event is dropped.
        UiPost(() => Dispatch(ev));
    }

    private void Dispatch(CoreEvent ev)
    {
        MacLog.Event(ev);
        try
        {
            // Internal handlers and EventReceived sit in separate try blocks, so a failing handler
            // still lets subscribers see the event.
            switch (ev)
            {
                case UpdateEvent u: HandleUpdateEvent(u); break;
                case VaultLockedEvent l: OnVaultLockedEvent(l); break;
                case VaultChangedEvent: VaultChanged?.Invoke(); break;
            }
        }
        catch (Exception ex)
        {
            MacLog.Error($"dispatch {ev.Type}", ex);
        }
        try
        {
            EventReceived?.Invoke(ev);
        }
        catch (Exception ex)
        {
            MacLog.Error($"event subscriber {ev.Type}", ex);
        }
    }

    // Service lifecycle: start the engine, pull initial state. Called once
    // after the tray icon is up.
    public async Task StartAsync()
    {
        Directory.CreateDirectory(MacPaths.DataDir);
        var keyHex = await Task.Run(() => MacKeyStore.LoadOrCreate(MacPaths.DataDir));
        // The handler is attached before Start, so events the core raises while starting reach
        // OnPumpEvent.
        _core.EventReceived += OnPumpEvent;
        var config = new
        {
            data_dir = MacPaths.DataDir,
            sync_key_hex = keyHex,
            device_name = Environment.MachineName,
            platform = "macos",
            version_code = BuildInfo.VersionCode,
            version_name = BuildInfo.VersionName,
            update_url = BuildInfo.UpdateUrl,
        };
        await Task.Run(() => _core.Start(config));
        // CoreRunning turns true only after Start returns. LockFromSystemEvent refuses to lock
        // until then, and InitVault starts the session watcher after this point.
        CoreRunning = true;
        InitVault();
        await ReloadAllAsync();
    }

    public void Dispose()
    {
        // Dispose is idempotent.
        if (_disposed) return;
        _disposed = true;
        // DisposeVault calls the clear directly: once _disposed is set, posting to the worker is
        // skipped. Vault cleanup runs before the queue and the core are disposed.
        DisposeVault();
        _clipQueue.Dispose();
        _core.Dispose();
    }

    public void ShowMain(MainPage? page = null) => ShowRequested?.Invoke(page);
    public void Exit() => ExitRequested?.Invoke();

    // Feedback channel for the page nobody is looking at: the overlay sits on
    // whatever page is current at that moment.
    public void ShowStatus(string text)
    {
        if (!_disposed) StatusMessage?.Invoke(text);
    }

    public void Notify(string title, string text)
    {
        if (Prefs.Notifications) MacNotifier.Show(title, text);
    }

    public void SetNotifications(bool on)
    {
        Prefs.Notifications = on;
        Prefs.Save(MacPaths.DataDir);
        StateChanged?.Invoke();
    }

    private void UiPost(Action action)
    {
        if (_disposed) return;
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MacLog.Error("ui callback", ex);
            }
        });
    }

    // ---- clipboard: one write per user action, on the clipboard worker.
    public Task<bool> CopyTextAsync(string text)
    {
        var tcs = new TaskCompletionSource<bool>();
        _clipQueue.Post(() => tcs.TrySetResult(WriteClipboardOnWorker(text, 20)));
        return tcs.Task;
    }

    // ---- core calls off the UI thread (each ~10ms pipe round trip) ----

    public async Task<string?> CallAsync(Action<CoreApi> call)
    {
        // Returns null on success, or user-facing text. Only CoreException and the three
        // reply-shape exceptions are mapped; anything else propagates.
        try
        {
            await Task.Run(() => call(Api));
            return null;
        }
        catch (CoreException ex)
        {
            MacLog.Write($"core call failed: {ex.Code}");
            return ErrorMessages.ForCode(ex.Code);
        }
        // Malformed or unexpected reply.
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            MacLog.Error("core reply", ex);
            return ErrorMessages.ForCode("INTERNAL");
        }
    }

    public async Task<(T? Value, string? Error)> CallAsync<T>(Func<CoreApi, T> call)
    {
        try
        {
            // Value is default whenever Error is non-null.
            return (await Task.Run(() => call(Api)), null);
        }
        catch (CoreException ex)
        {
            MacLog.Write($"core call failed: {ex.Code}");
            return (default, ErrorMessages.ForCode(ex.Code));
        }
        // Malformed or unexpected reply.
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            MacLog.Error("core reply", ex);
            return (default, ErrorMessages.ForCode("INTERNAL"));
        }
    }

    // ---- autostart ----

    public bool AutoStartEnabled => MacAutoStart.IsEnabled();

    public async Task<string?> SetAutoStartAsync(bool on)
    {
        var ok = await Task.Run(() => MacAutoStart.Set(on));
        // This fires whether or not Set succeeded, so the bound toggle re-reads AutoStartEnabled.
        StateChanged?.Invoke();
        return ok ? null : "无法设置登录时启动（请从“应用程序”文件夹里的 LorbeLia 启动后再试）。";
    }

    // ---- updates ----
    //
    // Version facts are Rust's: core.version / update.status / update.check /
    // update.download / config.set.update_auto. UpdateDialog renders the
    // Windows-shared model.

    public async Task ReloadAllAsync()
    {
        // Both refreshes run concurrently. Each fires StateChanged itself, and this fires once
        // more after both finish.
        await Task.WhenAll(RefreshStatusAsync(), RefreshUpdateAsync());
        StateChanged?.Invoke();
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            var status = await Task.Run(() => Api.Status());
            // The current name is passed as the fallback for the reply field.
            DeviceName = JsonRead.Str(status, "device_name", DeviceName);
            StateChanged?.Invoke();
        }
        catch (CoreException ex)
        {
            // Only CoreException is caught; other failures propagate to ReloadAllAsync and
            // StartAsync.
            MacLog.Write($"status failed: {ex.Code}");
        }
    }

    public async Task RefreshUpdateAsync()
    {
        try
        {
            var document = await Task.Run(() => Api.UpdateStatus());
            Update = UpdateInfo.FromJson(document);
            StateChanged?.Invoke();
        }
        catch (CoreException ex)
        {
            MacLog.Write($"update.status failed: {ex.Code}");
        }
    }

    private void HandleUpdateEvent(UpdateEvent update)
    {
        if (update.Type == "update.progress")
        {
            // Progress events go through the coalescer instead of each calling RefreshUpdateAsync
            // directly.
            _ = _updateProgressReload.RunAsync();
            return;
        }
        _ = RefreshUpdateAsync();
        if (update.Type is not ("update.available" or "update.ready")) return;
        // The dedupe key is type plus version. "update.available:2.1" and then "update.ready:2.1"
        // both notify, but a second "update.ready:2.1" does not. Only the last key is kept.
        var notice = update.Type + ":" + update.VersionName;
        if (notice == _lastUpdateNotice) return;
        _lastUpdateNotice = notice;
        var text = update.Type == "update.ready"
            ? Strings.UpdateBannerReady(update.VersionName)
            : Strings.UpdateBannerAvailable(update.VersionName);
        if (update.Mandatory) text += "（必须更新）";
        Notify("有新版本", text);
    }

    // One entry point for the shared dialog's Secondary/Primary: check, start
    // a download, or prepare an install. A core update.error arrives as an
    // event and refreshes the dialog; a failure happening right now is
    // returned and then shows through that same Status line.
    public async Task<string?> UpdateActionAsync(UpdateInfo.Action action)
    {
        string? error = null;
        try
        {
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
                    // Install returns here and skips the refresh below. Check and Download refresh
                    // even when they fail.
                    return await InstallUpdateAsync();
            }
        }
        catch (CoreException ex)
        {
            error = ErrorMessages.ForCode(ex.Code);
        }
        await RefreshUpdateAsync();
        return error;
    }

    // The update.error arrives as a core event and refreshes the dialog; only
    // a failure happening right at the toggle is returned. Non-null always
    // means "did not happen".
    public async Task<string?> SetAutoUpdateAsync(bool on)
    {
        // The refresh runs on either outcome, so the toggle shows what the core actually stored.
        var error = await CallAsync(a => a.UpdateConfigAuto(on));
        await RefreshUpdateAsync();
        return error;
    }

    // Stage the ready update and hand the process over to the swap helper.
    private async Task<string?> InstallUpdateAsync()
    {
        var target = MacPaths.BundlePath;
        // A null BundlePath returns before anything is staged.
        if (target == null) return "开发版不能自动安装更新，请手动下载安装包。";
        try
        {
            // ReadyPath and the pid are captured before Task.Run, so a refresh that replaces
            // Update meanwhile cannot change what gets staged.
            var ready = Update.ReadyPath;
            var pid = Environment.ProcessId;
            await Task.Run(() =>
                MacUpdateApplier.LaunchSwap(
                    MacUpdateApplier.Stage(ready, MacPaths.StagingDir), target, pid));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MacLog.Error("update install", ex);
            return Strings.UpdatePrepareFailed(ex.Message);
        }
        // Exit is reached only when Stage and LaunchSwap completed. Exception types other than
        // those caught propagate to UpdateActionAsync, which catches only CoreException.
        Exit();
        return null;
    }

    // ---- vault ----
    //
    // Bridge isolation: account existence, recovery, password rules, every
    // code -> text decision and reveal policy are LorbeLia.Windows.Logic —
    // one implementation shared by both platforms. Method names match the
    // cross-platform contract.
    //
    // VaultApi errors carry codes on the wire; VaultCallAsync<T>
    // converts exactly here so the pages never see CoreException.

    public async Task<VaultResult<T>> VaultCallAsync<T>(Func<VaultApi, T> call)
    {
        try
        {
            return VaultResult<T>.Success(await Task.Run(() => call(Vault)));
        }
        catch (CoreException ex)
        {
            MacLog.Write($"vault call failed: {ex.Code}");
            // The retry delay from the core is passed through to the page.
            return VaultResult<T>.Fail(ex.Code, ex.RetryAfterSeconds);
        }
        // Malformed or unexpected reply.
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            MacLog.Error("vault reply", ex);
            return VaultResult<T>.Fail("INTERNAL", 0);
        }
    }

    /// <summary>
    /// Yields true on success, so action calls share the typed path.
    /// </summary>
    public async Task<VaultResult<bool>> VaultCallAsync(Action<VaultApi> call)
        => await VaultCallAsync(api =>
        {
            call(api);
            return true;
        });

    // ---- vault lifecycle: keepalives, idle/lock/background, shutdown ----

    private void InitVault()
    {
        // Clears leftovers before anything new is opened.
        PurgeOpenedAttachments(); // orphan dirs from a crash are swept on launch
        // ShouldPing decides whether a ping goes out. The 5 s tick only sets how often that is
        // asked.
        _keepAliveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _keepAliveTimer.Tick += (_, _) => KeepAliveTick();
        _keepAliveTimer.Start();
        // Logoff/sleep/screensaver lock.
        _sessionWatcher = new MacSessionWatcher();
        _sessionWatcher.Triggered += LockFromSystemEvent;
        _sessionWatcher.Start();
    }

    // Any vault interaction (including the daemon's CRUD echoing through
    // vault.changed) resets the autolock idleness Rust measures.
    public void NoteVaultActivity() => _lastVaultActivity = DateTimeOffset.UtcNow;

    private void KeepAliveTick()
    {
        var now = DateTimeOffset.UtcNow;
        if (_disposed || !IdleKeepAlive.ShouldPing(
            _lastVaultActivity, _lastKeepAlive, now, VaultAutolockSeconds)) return;
        // This is stamped before the ping's outcome is known, so a failed ping still counts as
        // sent.
        _lastKeepAlive = now;
        _ = Task.Run(() =>
        {
            try
            {
                Vault.Groups(); // touch_activity on the Rust side; errors harmless
            }
            catch (CoreException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        });
    }

    private void DisposeVault()
    {
        // Timers stop first, so no tick can post a clear onto a queue that is about to be
        // disposed.
        _keepAliveTimer?.Stop();
        _sessionWatcher?.Dispose();
        _vaultClipTimer?.Stop();
        _vaultClipTimer = null;
        try
        {
            ClearVaultClipboardNow(onLock: true);
        }
        catch (Exception ex)
        {
            MacLog.Error("clear clipboard on exit", ex);
        }
        PurgeOpenedAttachments();
    }

    public async Task LockVaultAsync()
    {
        // The result is discarded. The clipboard and attachments are cleared even if the lock call
        // fails. The later vault.locked event repeats both; the disarmed guard and the missing dir
        // make that repeat a no-op.
        _ = await VaultCallAsync(a => a.Lock("user"));
        ClearVaultClipboardForLock();
        PurgeOpenedAttachments();
        // The open vault page reacts to the vault.locked event the core emits.
    }

    // Single ingest of core vault.locked (user lock, idle autolock, system
    // lock path, explicit) — the open page always learns about it.
    private void OnVaultLockedEvent(VaultLockedEvent locked)
    {
        // Cleanup runs before subscribers, so a throwing subscriber cannot skip it.
        ClearVaultClipboardForLock();
        PurgeOpenedAttachments();
        try
        {
            VaultLocked?.Invoke(locked);
        }
        catch (Exception ex)
        {
            MacLog.Error("vault locked subscriber", ex);
        }
    }

    // Session events the lock policy accepts lock the vault off the UI
    // thread; a refused lock is only logged and the clipboard is cleared
    // either way.
    private void LockFromSystemEvent(LockTrigger trigger)
    {
        if (_disposed || !CoreRunning || !LockPolicy.ShouldLock(trigger)) return;
        _ = Task.Run(() =>
        {
            try
            {
                Vault.Lock(LockPolicy.Reason(trigger));
            }
            catch (CoreException ex)
            {
                MacLog.Write($"lock on session event failed: {ex.Code}");
            }
            catch (InvalidOperationException)
            {
            }
            UiPost(ClearVaultClipboardForLock);
        });
    }

    // ---- vault clipboard (NSPasteboard, seconds timer, changeCount guard) ----

    // Post to the dedicated clipboard worker and wait for the result, keeping
    // the NSPasteboard I/O off the UI thread. Notes are copied with
    // normalized newlines.
    public async Task<string?> CopyVaultSecretAsync(string entryId, string field, string label)
    {
        var reply = await this.VaultCallAsync(a => a.Copy(entryId, field));
        if (!reply.Ok) return reply.Error;
        var copy = reply.Value;
        // RunContinuationsAsynchronously keeps the awaiting code below from running on the
        // clipboard worker inside TrySetResult, where it would hold up the next queued pasteboard
        // job.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This is checked after the core call, because disposal may have happened during the
        // await.
        if (_disposed) return "无法写入剪贴板（可能被其他程序占用），请稍后重试。";
        _clipQueue.Post(() => tcs.TrySetResult(
            WriteVaultSecretOnWorker(copy.Value, copy.ClearAfterSeconds, field == "notes")));
        if (!await tcs.Task)
            return "无法写入剪贴板（可能被其他程序占用），请稍后重试。";
        // The status is shown only after the worker reports a successful write.
        ShowStatus(Strings.Copied(label, copy.ClearAfterSeconds));
        return null;
    }

    // Busy/empty writes report false without side effects; a failed write
    // must not show a success flash.
    private bool WriteVaultSecretOnWorker(string value, int clearAfterSeconds, bool normalizeNewlines)
    {
        if (_disposed) return false;
        var text = normalizeNewlines ? ClipText.ToCore(value) : value;
        uint myCount;
        try
        {
            var written = MacPasteboard.WriteText(text, concealed: true);
            // A null count means nothing was written. Returning here leaves the guard unarmed.
            if (written == null) return false;
            myCount = written.Value;
        }
        catch (Exception ex)
        {
            MacLog.Error("vault clipboard write", ex);
            return false;
        }
        // The guard is armed before the timer is scheduled, so a tick always finds it armed. The
        // gate is needed because DisposeVault runs the clear on its own thread, not the worker.
        lock (_vaultClipGate) _vaultClip.Arm(myCount, clearAfterSeconds);
        UiPost(() => ScheduleVaultClipClear(clearAfterSeconds));
        return true;
    }

    private void ScheduleVaultClipClear(int seconds)
    {
        _vaultClipTimer?.Stop();
        _vaultClipTimer = null;
        // With 0 or less, no new timer starts, but the older countdown is still stopped. The guard
        // stays armed, so a lock still clears this copy.
        if (seconds <= 0 || _disposed) return; // 0 = never auto-clear
        // A new copy replaces the old arming, so its own fresh seconds-timer
        // governs.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The field is cleared only if no newer copy has already replaced this timer.
            if (ReferenceEquals(_vaultClipTimer, timer)) _vaultClipTimer = null;
            if (!_disposed) _clipQueue.Post(() => ClearVaultClipboardNow(onLock: false));
        };
        _vaultClipTimer = timer;
        timer.Start();
    }

    // Stop our timer on the UI thread, then clear on the clipboard worker
    // whatever our last write still represents.
    private void ClearVaultClipboardForLock()
    {
        // Callers may be on or off the UI thread. DispatcherTimer must be touched on the UI
        // thread.
        if (Dispatcher.UIThread.CheckAccess()) StopClipTimer();
        else UiPost(StopClipTimer);
        if (!_disposed) _clipQueue.Post(() => ClearVaultClipboardNow(onLock: true));
        void StopClipTimer()
        {
            _vaultClipTimer?.Stop();
            _vaultClipTimer = null;
        }
    }

    // Runs on the clipboard worker: the guard decides against the current
    // changeCount whether the pasteboard still holds our write.
    private void ClearVaultClipboardNow(bool onLock)
    {
        ClearDecision decision;
        lock (_vaultClipGate)
        {
            // The Armed check and Disarm happen under one lock, so when the timer and a lock both
            // reach here only the first acts and the other returns.
            if (!_vaultClip.Armed) return; // the other site already handled it
            var current = MacPasteboard.ChangeCount();
            // The decision compares the pasteboard's current changeCount with the count recorded
            // when we wrote.
            decision = onLock ? _vaultClip.OnLock(current) : _vaultClip.OnTimer(current);
            // The guard is disarmed whatever the decision, so each write is judged at most once.
            _vaultClip.Disarm();
        }
        if (decision != ClearDecision.Clear) return;
        try
        {
            MacPasteboard.Clear();
            // Only the timer path reports the clear. A lock clears silently.
            if (!onLock)
                UiPost(() => ShowStatus("剪贴板上的机密已清除"));
        }
        catch (Exception ex)
        {
            MacLog.Error("vault clipboard clear", ex);
        }
    }

    // ---- vault attachments: opened files go to a per-process owner-only
    // temp dir and never touch the app data dir.

    // Open in this Mac's default app. Only http(s) links — file:// straight
    // into LaunchServices would execute arbitrary local apps.
    // UI thread, no core account involved.
    public string? OpenWebUrl(string url)
    {
        var uri = UrlSafety.TryGetWebUri(url);
        // The normalized AbsoluteUri is opened, not the raw input.
        return uri == null ? "只能打开 http 或 https 开头的网址。" : MacOpen.File(uri.AbsoluteUri);
    }

    /// <summary>
    /// The fixed name under the temp dir lets a launch purge what an earlier process left.
    /// </summary>
    private static string OpenedAttachmentsRoot =>
        Path.Combine(Path.GetTempPath(), "LorbeLia-vault-open");

    private static void PurgeOpenedAttachments()
    {
        try
        {
            if (Directory.Exists(OpenedAttachmentsRoot))
                Directory.Delete(OpenedAttachmentsRoot, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MacLog.Error("attachment temp cleanup", ex);
        }
    }

    // ---- screen-capture exclusion ----
    //
    // Window privacy switch: while the main window is on the vault page,
    // screen capture shows it as a blank surface — the plaintext never
    // reaches a recording or screenshot. Vault-page scoped: the exclusion
    // starts when the vault page is shown and ends when the window leaves
    // that page.

    public bool PreventCapture => Prefs.PreventCapture;

    public void SetPreventCapture(bool on)
    {
        Prefs.PreventCapture = on;
        Prefs.Save(MacPaths.DataDir);
        ApplyCaptureExclusion();
    }

    // The page that owns the exclusion reports its visibility: on the vault
    // page only, off when it leaves.
    public void SetVaultPageVisible(bool visible)
    {
        // Repeated reports of the same visibility are ignored.
        if (_vaultPageVisible == visible) return;
        _vaultPageVisible = visible;
        ApplyCaptureExclusion();
    }

    private void ApplyCaptureExclusion()
    {
        // With no Main window, nothing is applied until the next visibility or preference change.
        if (Main != null)
            MacWindowPrivacy.Apply(Main, _vaultPageVisible && Prefs.PreventCapture);
    }

    // A dialog that reveals a secret is protected itself, independent of the
    // caller's scoping.
    public void ProtectDialog(Window dialog)
    {
        // This reads the preference when the dialog opens, regardless of vault page visibility.
        dialog.Opened += (_, _) => MacWindowPrivacy.Apply(dialog, Prefs.PreventCapture);
    }
}
