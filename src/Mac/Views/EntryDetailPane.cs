/*
 * Shows one vault entry in a scrollable pane: a title, the rows built by DetailRows, an optional
 * TOTP block, password strength, tags, dates, attachments and history. Render rebuilds the whole
 * tree from scratch whenever state changes. ShowAsync loads the entry and its history through the
 * shell's vault calls, then starts a one-second timer whose OnTick expires revealed values and
 * keeps the TOTP code and ring current. Each asynchronous path captures _generation before
 * awaiting and drops its result if Clear or a newer ShowAsync has bumped it meanwhile. Plaintext
 * lives in _revealed and the TOTP countdown, and ClearSecrets empties both on hide, clear and
 * change of entry.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>
/// One entry's detail. Rows come from <see cref="DetailRows"/>; a value is
/// fetched only when its row says it needs one.
/// </summary>
sealed class EntryDetailPane : Border
{
    /// <summary>
    /// Taken from MacController.Current at construction; all vault calls, copies, opens and status
    /// messages in this pane go through it.
    /// </summary>
    private readonly MacController _shell;
    private readonly StackPanel _root;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// A concealed row shows its plaintext only while this map holds its key and _reveal still
    /// counts the lease as live, so the two are written and removed together.
    /// </summary>
    private readonly Dictionary<string, string> _revealed; // field -> revealed text
    /// <summary>
    /// Holds when each row's reveal lease started; OnTick asks it for expired keys and removes
    /// those keys from _revealed.
    /// </summary>
    private readonly RevealState _reveal;
    private readonly TotpCountdown _totp;

    private EntryDetail? _detail;
    /// <summary>
    /// Rebuilt by DetailRows.Build from each loaded detail and read by Render; empty when no entry
    /// is loaded or the load failed.
    /// </summary>
    private IReadOnlyList<DetailRow> _rows;
    /// <summary>
    /// Versions of the shown entry; stays empty unless a history load succeeded.
    /// </summary>
    private IReadOnlyList<VersionInfo> _history;
    /// <summary>
    /// Read by OnTick through TotpActivityPolicy to decide whether a new code may be fetched.
    /// </summary>
    private DateTimeOffset _lastActivity;
    private int _autolockSeconds;
    /// <summary>
    /// Bumped by Clear and by every ShowAsync; async work that captured an older value discards its
    /// result, so a late reply for a previous entry never lands on the current one.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set while a TOTP fetch is in flight so repeated refresh requests from OnTick do not stack
    /// calls; RefreshTotpUi also reads it to keep the paused notice hidden during a fetch.
    /// </summary>
    private bool _totpBusy;
    /// <summary>
    /// Starts true so a ShowAsync that runs before any OnShown still starts the timer.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// These three point into the current render's TOTP block; Render nulls them and only BuildTotp
    /// sets them, so they are non-null only when the shown entry has TOTP.
    /// </summary>
    private TextBlock? _totpText;
    private TotpRing? _ring;
    private TextBlock? _totpPaused;

    /// <summary>A value moved, so the list's strength pill is stale.</summary>
    public event Action? DataChanged;

    public EntryDetailPane()
    {
        _shell = MacController.Current;
        _root = new StackPanel { Margin = new Avalonia.Thickness(14, 10, 14, 16) };
        // The one-second tick drives both reveal expiry and the TOTP countdown; ShowAsync and
        // OnShown start it, Clear and OnHidden stop it.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _revealed = new Dictionary<string, string>();
        _reveal = new RevealState();
        _totp = new TotpCountdown();
        _rows = Array.Empty<DetailRow>();
        _history = Array.Empty<VersionInfo>();
        _lastActivity = DateTimeOffset.UtcNow;
        // Idle window of 300 seconds until a caller sets AutolockSeconds.
        _autolockSeconds = 300;
        _shown = true;

        Child = new ScrollViewer { Content = _root };
        // Wired once here; the first Render shows the empty-selection prompt because _detail is
        // still null.
        _timer.Tick += (_, _) => OnTick();
        Render();
    }

    /// <summary>The entry currently shown.</summary>
    public string? CurrentId => _detail?.Id;

    /// <summary>Idle window after which TOTP polling stops.</summary>
    public int AutolockSeconds
    {
        get => _autolockSeconds;
        // Negative values clamp to zero, e.g. -5 is stored as 0.
        set => _autolockSeconds = Math.Max(0, value);
    }

    /// <summary>Real input resets the idle clock the TOTP polling reads.</summary>
    public void MarkActivity() => _lastActivity = DateTimeOffset.UtcNow;

    /// <summary>
    /// The timer runs only while the pane is shown.
    /// </summary>
    public void OnShown()
    {
        _shown = true;
        // Resume only what was running when the page was hidden: OnHidden
        // stopped the timer but KEPT _detail, so the pane has a countdown to
        // continue.
        if (_detail is not null) _timer.Start();
    }

    public void OnHidden()
    {
        _shown = false;
        // Stopping the timer and clearing secrets while hidden leaves no plaintext or code on
        // screen; _detail stays, so on return revealed rows come back concealed and the TOTP shows
        // dots until a later fetch lands.
        _timer.Stop();
        ClearSecrets();
        Render();
    }

    /// <summary>Before a vault search refreshes the list under the pane.</summary>
    public void Clear()
    {
        // Incrementing first invalidates any ShowAsync, reveal or TOTP fetch still awaiting, so
        // none of them can repopulate the pane after it is cleared.
        _generation++;
        ClearSecrets();
        _detail = null;
        _rows = Array.Empty<DetailRow>();
        _history = Array.Empty<VersionInfo>();
        _timer.Stop();
        Render();
    }


    /// <summary>
    /// Drops what the UI still shows: revealed secrets and the TOTP code.
    /// </summary>
    private void ClearSecrets()
    {
        _revealed.Clear();
        _reveal.Clear();
        _totp.Clear();
    }

    /// <summary>A newly selected entry cancels the previous one's calls.</summary>
    public async Task ShowAsync(string? id)
    {
        // Taken before any await; each later await compares against it.
        var gen = ++_generation;
        if (id is null)
        {
            Clear();
            return;
        }
        // Reloading the same entry keeps its current render and revealed values until fresh data
        // arrives; only a different entry blanks the pane with a loading message first.
        if (_detail?.Id != id)
        {
            ClearSecrets();
            _detail = null;
            Render("正在读取密码库…");
        }
        _reveal.SelectEntry(id);

        var result = await _shell.VaultCallAsync(a => a.Get(id));
        // A newer selection or Clear ran during the call, and its state must not be overwritten.
        if (gen != _generation) return;
        if (!result.Ok)
        {
            _detail = null;
            _rows = Array.Empty<DetailRow>();
            Render(result.Error);
            return;
        }

        _detail = result.Value;
        _rows = DetailRows.Build(_detail);
        _history = Array.Empty<VersionInfo>();

        // History is requested only when the entry reports a count above zero, sparing the call
        // otherwise.
        if (_detail.History > 0)
        {
            var versions = await _shell.VaultCallAsync(a => a.History(id));
            if (gen != _generation) return;
            // A failed history load leaves the list empty rather than erroring
            // - the entry itself is intact.
            if (versions.Ok) _history = versions.Value;
        }
        Render();
        if (_shown) _timer.Start(); // a code needs the countdown from the first frame

        if (_detail.Summary.HasTotp)
        {
            // Awaited after the first render, so the TOTP block appears with placeholder dots
            // until the code arrives.
            await FetchTotpAsync();
        }
    }

    // ---- TOTP ---------------------------------------------------------

    private void OnTick()
    {
        var now = DateTimeOffset.UtcNow;

        // Expired plaintext is dropped the instant it expires, not when the
        // next code lands.
        var expired = _reveal.Expired(now);
        // Render runs only when something actually expired, so an ordinary tick does not rebuild
        // the tree.
        if (expired.Count > 0)
        {
            foreach (var key in expired) _revealed.Remove(key);
            Render();
        }

        // _totpText is null when the entry has no TOTP or the render showed a message instead, and
        // then nothing is fetched or refreshed.
        if (_detail?.Summary?.HasTotp == true && _totpText is not null)
        {
            // When polling is refused, clearing the countdown replaces the last code with dots and
            // the paused notice instead of leaving it on screen.
            if (_totp.NeedsRefresh(now))
            {
                // No real input for one lock window: stop polling.
                if (TotpActivityPolicy.ShouldPoll(_lastActivity, now, _autolockSeconds))
                    _ = FetchTotpAsync();
                else
                    _totp.Clear();
            }
            // Runs every tick so the ring and seconds count down even when no new code was
            // fetched.
            RefreshTotpUi();
        }
    }

    private async Task FetchTotpAsync()
    {
        // Guards against overlapping fetches while OnTick keeps asking during the gap before a new
        // code lands, and against a cleared pane.
        if (_totpBusy || _detail is null) return;
        var id = _detail.Id;
        var gen = _generation;
        _totpBusy = true;
        try
        {
            var result = await _shell.VaultCallAsync(a => a.Totp(id));
            // A failed fetch leaves the countdown as it was; OnTick may request again on a later
            // tick.
            if (gen != _generation || !result.Ok) return;
            _totp.Update(result.Value, DateTimeOffset.UtcNow);
            RefreshTotpUi();
        }
        finally
        {
            // In finally so a thrown call does not leave the flag set and block every later fetch.
            _totpBusy = false;
        }
    }

    private void RefreshTotpUi()
    {
        // Returns when the current render has no TOTP block.
        if (_totpText is null || _ring is null || _totpPaused is null) return;
        var now = DateTimeOffset.UtcNow;
        // A code counts as live only while it has seconds left; a code with 0 seconds left shows
        // dots and hides the ring until a new one is stored.
        var live = _totp.HasCode && _totp.SecondsLeft(now) > 0;
        _totpText.Text = live ? TotpCountdown.Group(_totp.Code) : "······";
        _ring.IsVisible = live;
        // The paused notice shows when there is no live code and no fetch running, which covers
        // both the idle stop and a failed fetch.
        _totpPaused.IsVisible = !live && !_totpBusy;
        if (live) _ring.Set(_totp.Fraction(now), _totp.SecondsLeft(now));
    }

    // ---- render -------------------------------------------------------

    private static TextBlock Muted(string text, double size = 12) => new()
    {
        Text = text,
        Foreground = VaultUi.MutedBrush,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
    };

    private void Render(string? message = null)
    {
        // Each render rebuilds the whole tree, so references into the previous render are dropped
        // here and re-created only if BuildTotp runs.
        _root.Children.Clear();
        _totpText = null;
        _ring = null;
        _totpPaused = null;

        if (_detail is null)
        {
            // With no entry, a message is shown in the error brush and no message means nothing is
            // selected.
            _root.Children.Add(new TextBlock
            {
                Text = message ?? "在左边选择一个条目查看详情",
                Foreground = message is null ? VaultUi.MutedBrush : VaultUi.ErrorBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(0, 40, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return;
        }

        var entry = _detail;
        var titleRow = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 12) };
        titleRow.Children.Add(new TextBlock
        {
            Text = KindTemplate.GlyphFor(entry.Summary.Kind),
            FontSize = 24,
            Margin = new Avalonia.Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleRow.Children.Add(new TextBlock
        {
            Text = entry.Summary.Title.Length > 0 ? entry.Summary.Title : "（无标题）",
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        _root.Children.Add(titleRow);

        // Each row's revealed or concealed state is read at build time, which is why every reveal
        // change calls Render.
        foreach (var row in _rows) _root.Children.Add(BuildRow(row));

        if (entry.Summary.HasTotp) _root.Children.Add(BuildTotp());

        if (entry.HasPassword)
        {
            var bar = new StrengthBar { Margin = new Avalonia.Thickness(0, 2, 0, 0) };
            bar.Set(entry.Strength.Label, entry.Strength.Bits);
            _root.Children.Add(Block("密码强度", bar));
        }

        if (entry.Summary.Tags.Count > 0)
        {
            _root.Children.Add(Block("标签", new TextBlock
            {
                Text = string.Join("  ", entry.Summary.Tags.Select(t => "#" + t)),
                TextWrapping = TextWrapping.Wrap,
            }));
        }

        var dates = new StackPanel
        {
            Margin = new Avalonia.Thickness(0, 4, 0, 12),
        };
        // An entry past its expiry is the thing the user most needs to see
        // when reviewing it; "none" shows nothing.
        if (entry.Summary.ExpiresAt > 0)
        {
            // Expiry is judged against the clock at render time, so an entry crossing its deadline
            // changes colour only on a later render.
            var state = QuickFilters.Expiry(entry.Summary.ExpiresAt, DateTimeOffset.UtcNow);
            dates.Children.Add(new TextBlock
            {
                Text = "到期时间：" + StampText.DateOnly(entry.Summary.ExpiresAt)
                    + (state == ExpiryState.Expired ? "（已过期）"
                       : state == ExpiryState.Soon ? "（即将到期）" : ""),
                Foreground = state is ExpiryState.Expired or ExpiryState.Soon
                    ? VaultUi.WarnBrush : VaultUi.MutedBrush,
                FontSize = 12,
            });
        }
        dates.Children.Add(Muted("修改时间：" + StampText.Local(entry.Summary.ModifiedAt)));
        dates.Children.Add(Muted("创建时间：" + StampText.Local(entry.CreatedAt)));
        _root.Children.Add(dates);

        // An entry in the trash shows no attachment section; history CAN be restored.
        if (!entry.Summary.InTrash) _root.Children.Add(BuildAttachments());
        if (_history.Count > 0) _root.Children.Add(BuildHistory());

        RefreshTotpUi(); // the TOTP widgets only exist after this render
    }

    private static Control Block(string label, Control content)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        panel.Children.Add(Muted(label));
        panel.Children.Add(content);
        return panel;
    }

    private static Button SmallButton(string text) => new()
    {
        Content = text,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Avalonia.Thickness(4, 0, 0, 0),
    };

    private Control BuildRow(DetailRow row)
    {
        var now = DateTimeOffset.UtcNow;
        // A concealed row shows plaintext only if its lease is live and its value is stored;
        // either missing falls back to the masked form from DetailRows.Display.
        var shown = row.Concealed && _reveal.IsRevealed(row.Key, now) && _revealed.ContainsKey(row.Key);
        var text = DetailRows.Display(row, shown ? _revealed[row.Key] : null);

        var line = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(actions, Dock.Right);

        if (row.Concealed)
        {
            var reveal = SmallButton(shown ? "隐藏" : "显示");
            // Buttons are re-created on every render, so each handler captures the row from the
            // list that was current when it was drawn.
            reveal.Click += async (_, _) => await ToggleRevealAsync(row);
            actions.Children.Add(reveal);
        }
        if (row.Kind == DetailKind.Link)
        {
            var open = SmallButton("打开");
            open.Click += async (_, _) =>
            {
                var error = _shell.OpenWebUrl(row.KnownValue);
                if (error is not null) await VaultUi.ErrorAsync(this, error);
            };
            actions.Children.Add(open);
        }
        if (row.CanCopy)
        {
            var copy = SmallButton("复制");
            // Copy goes by RevealField rather than by the shown text, so it works while the row is
            // still concealed.
            copy.Click += async (_, _) => await CopyAsync(row.RevealField, row.Label);
            actions.Children.Add(copy);
        }
        line.Children.Add(actions);

        var value = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (row.Kind == DetailKind.Secret || (row.Concealed && shown)) value.FontFamily = VaultUi.Mono;
        // Links follow the theme accent.
        if (row.Kind == DetailKind.Link) value.Foreground = VaultUi.LinkBrush;
        line.Children.Add(value);

        return Block(row.Label, line);
    }

    private Control BuildTotp()
    {
        var body = new DockPanel();
        var copy = SmallButton("复制");
        copy.VerticalAlignment = VerticalAlignment.Center;
        // The code is copied through the shell by the field name "totp", not read from _totpText,
        // so the placeholder dots are never what gets copied.
        copy.Click += async (_, _) => await CopyAsync("totp", "一次性验证码");
        DockPanel.SetDock(copy, Dock.Right);
        body.Children.Add(copy);

        _ring = new TotpRing
        {
            Margin = new Avalonia.Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(_ring, Dock.Left);
        body.Children.Add(_ring);

        _totpText = new TextBlock
        {
            FontFamily = VaultUi.Mono,
            FontSize = 24,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        body.Children.Add(_totpText);

        _totpPaused = Muted("已暂停刷新（一段时间没有操作）。动一下鼠标继续。");
        // Hidden at first; RefreshTotpUi at the end of Render sets its visibility.
        _totpPaused.IsVisible = false;

        return Block("一次性验证码",
            Ui.Column(2, new Control[] { body, _totpPaused }));
    }

    // ---- attachments --------------------------------------------------

    private Control BuildAttachments()
    {
        var panel = new StackPanel { Spacing = 2 };
        // Only called from Render after its null check on _detail, so the non-null assertion holds
        // here.
        var entry = _detail!;
        // An empty list shows a note, and the add button below is still offered.
        if (entry.Attachments.Count == 0) panel.Children.Add(Muted("没有附件"));
        foreach (var att in entry.Attachments)
        {
            var line = new DockPanel();
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
            };
            DockPanel.SetDock(actions, Dock.Right);

            var open = SmallButton("打开");
            open.Click += async (_, _) => await OpenAttachmentAsync(att);
            var save = SmallButton("另存为…");
            save.Click += async (_, _) => await SaveAttachmentAsync(att);
            var remove = SmallButton("移除");
            remove.Click += async (_, _) => await RemoveAttachmentAsync(att);
            actions.Children.Add(open);
            actions.Children.Add(save);
            actions.Children.Add(remove);

            line.Children.Add(actions);
            line.Children.Add(new TextBlock
            {
                Text = "📎 " + att.Name + "  (" + Formatting.Bytes(att.Size) + ")",
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            });
            panel.Children.Add(line);
        }

        var add = new Button
        {
            Content = "添加附件…",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
        };
        add.Click += async (_, _) => await AddAttachmentAsync();
        panel.Children.Add(add);

        return Block("附件", panel);
    }

    // ---- history ------------------------------------------------------

    private Control BuildHistory()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Avalonia.Thickness(0, 4, 0, 0),
        };
        foreach (var v in _history.OrderByDescending(x => x.Index))
        {
            var line = new DockPanel();
            var restore = SmallButton("恢复到此版本");
            // Each button captures its own version, and RestoreVersionAsync sends that version's
            // Index.
            restore.Click += async (_, _) => await RestoreVersionAsync(v);
            DockPanel.SetDock(restore, Dock.Right);
            line.Children.Add(restore);
            line.Children.Add(new TextBlock
            {
                Text = StampText.Local(v.ModifiedAt) + "  ·  " + (v.Title.Length > 0 ? v.Title : "（无标题）")
                       + (v.Username.Length > 0 ? "  ·  " + v.Username : ""),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            });
            panel.Children.Add(line);
        }
        return new Expander
        {
            Header = $"历史版本 ({_history.Count})",
            Content = panel,
            Margin = new Avalonia.Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    // ---- reveal / copy ------------------------------------------------

    private Task Fail(string message) => VaultUi.ErrorAsync(this, message);

    private async Task ToggleRevealAsync(DetailRow row)
    {
        if (_detail is null) return;
        var now = DateTimeOffset.UtcNow;
        // A click on a revealed row hides it at once, with no vault call.
        if (_reveal.IsRevealed(row.Key, now))
        {
            _reveal.Hide(row.Key);
            _revealed.Remove(row.Key);
            Render();
            return;
        }

        string value;
        // Only rows that DetailRows marks as needing a fetch go to the vault; others reveal the
        // value the row already carries.
        if (DetailRows.NeedsFetch(row))
        {
            var id = _detail.Id;
            var gen = _generation;
            var result = await _shell.VaultCallAsync(a => a.Reveal(id, row.RevealField));
            // If the selection changed while waiting, the plaintext is dropped rather than stored
            // under the new entry.
            if (gen != _generation) return;
            if (!result.Ok) { await Fail(result.Error); return; }
            value = result.Value;
        }
        else
        {
            value = row.KnownValue;
        }
        // Value and lease are both set before Render, so BuildRow finds them together.
        _revealed[row.Key] = value;
        // Lease runs from the return, not the request.
        _reveal.Reveal(row.Key, DateTimeOffset.UtcNow);
        Render();
    }

    private async Task CopyAsync(string field, string label)
    {
        if (_detail is null) return;
        // The secret goes core-to-pasteboard; only outcomes reach C#.
        var error = await _shell.CopyVaultSecretAsync(_detail.Id, field, label);
        if (error is not null) await Fail(error);
    }

    // ---- attachments --------------------------------------------------

    private async Task AddAttachmentAsync()
    {
        if (_detail is null) return;
        var id = _detail.Id;
        var path = await VaultUi.PickOpenFileAsync(this, "添加附件…");
        // The picker is asynchronous: the selected entry may be gone by the
        // time one comes back.
        if (path is null || _detail?.Id != id) return;
        // The size is read from disk before the vault call, so an unreadable or oversized file is
        // refused without one.
        long length;
        try { length = new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { await Fail("无法读取这个文件。"); return; }
        // The limit is 5 × 1024 × 1024 = 5,242,880 bytes; a file of exactly that size passes, one
        // byte more is refused.
        if (length > 5L * 1024 * 1024)
        { await Fail("附件太大（单个文件上限 5 MiB）。"); return; }
        var name = Path.GetFileName(path);
        // Only the file name becomes the attachment name; the full path is passed for the content.
        var result = await _shell.VaultCallAsync(a => a.AttachAdd(id, name, path));
        if (!result.Ok) { await Fail(result.Error); return; }
        // Reloading the same id keeps the render until fresh data arrives and picks up the new
        // attachment list; DataChanged then tells the list its data moved.
        await ShowAsync(id);
        DataChanged?.Invoke();
    }

    private async Task OpenAttachmentAsync(AttachmentInfo att)
    {
        if (_detail is null) return;
        var error = await _shell.OpenVaultAttachmentAsync(_detail.Id, att.Name);
        if (error is not null) await Fail(error);
    }

    private async Task SaveAttachmentAsync(AttachmentInfo att)
    {
        if (_detail is null) return;
        var id = _detail.Id;
        // The id captured before the save dialog decides which entry's attachment is written.
        var chosen = await VaultUi.PickSaveFileAsync(this, "另存为…", att.Name);
        if (chosen is null) return;
        var result = await _shell.VaultCallAsync(a => a.AttachSave(id, att.Name, chosen));
        if (!result.Ok) { await Fail(result.Error); return; }
        // Success is reported in the shell's status line with the chosen path; the entry did not
        // change, so nothing is reloaded.
        _shell.ShowStatus("附件已保存：" + chosen);
    }

    private async Task RemoveAttachmentAsync(AttachmentInfo att)
    {
        if (_detail is null) return;
        var id = _detail.Id;
        if (!await VaultUi.ConfirmAsync(this, "从这个条目移除附件？\n" + att.Name, "LorbeLia", "移除", false)) return;
        // The confirm dialog awaited, and Clear or another selection may have run meanwhile, so
        // the selection is checked again: the removal goes only to the entry it was asked for.
        if (_detail?.Id != id) return;
        var result = await _shell.VaultCallAsync(a => a.AttachRemove(id, att.Name));
        if (!result.Ok) { await Fail(result.Error); return; }
        await ShowAsync(id);
        DataChanged?.Invoke();
    }

    private async Task RestoreVersionAsync(VersionInfo v)
    {
        if (_detail is null) return;
        var id = _detail.Id;
        if (!await VaultUi.ConfirmAsync(this, "把这个旧版本恢复为当前内容？当前内容会保存进历史。", "LorbeLia", "恢复到此版本", false)) return;
        // Same re-check as in RemoveAttachmentAsync: the selection can be cleared or move to
        // another entry while the dialog is open, and the version belongs to the entry asked for.
        if (_detail?.Id != id) return;
        var result = await _shell.VaultCallAsync(a => a.HistoryRestore(id, v.Index));
        if (!result.Ok) { await Fail(result.Error); return; }
        // Restored content can still carry a TOTP line and lands with a
        // fresh mtime - refresh against the restored state, like a save does.
        ClearSecrets();
        await ShowAsync(id);
        DataChanged?.Invoke();
        // Shown after the reload so the status follows the refreshed pane.
        _shell.ShowStatus("已恢复到旧版本");
    }
}
