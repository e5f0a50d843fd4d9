/*
 * Shows one vault entry at a time. It loads the entry through the shell controller and rebuilds
 * the whole control tree on every Render: fields, live TOTP code, metadata, attachments, history
 * and SSH-key controls. ShowAsync and Clear bump a generation counter, and each awaited call
 * checks that counter so a load or reset that happened meanwhile makes its result be discarded.
 * Revealed plaintext is stored per row while RevealState decides when each reveal expires. A
 * one-second DispatcherTimer removes expired reveals and drives the TOTP countdown and refetch.
 * Many actions end by reloading the entry with ShowAsync and raising DataChanged for listeners.
 */
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using A = Avalonia.Controls;

namespace LorbeLia.Windows.Views;

/// <summary>The detail pane: fetch the selected entry and show its fields, reveal-on-demand,
/// copy, live TOTP, history restore, attachments and the SSH-key management pane
/// (agent, hosts, public key file, export).</summary>
internal sealed class EntryDetailPane : Border
{
    /// <summary>
    /// Every vault and SSH call goes through the shell, as do status messages, clipboard copies,
    /// URL opening and the SSH agent state.
    /// </summary>
    private readonly ShellController _shell;
    /// <summary>
    /// Emptied and refilled on each Render; all visible content lives here inside the ScrollViewer.
    /// </summary>
    private readonly StackPanel _root;
    /// <summary>
    /// Ticks once a second while an entry is loaded and the pane is visible. ShowAsync and OnShown
    /// start it; OnHidden and Clear stop it.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Plaintext per row key. A row shows it only while _reveal also reports that key as revealed,
    /// so the two are always cleared together in ClearSecrets.
    /// </summary>
    private readonly Dictionary<string, string> _revealed = new();
    private readonly RevealState _reveal = new();
    /// <summary>
    /// Holds the current one-time code and its period; OnTick and RefreshTotpUi move the countdown
    /// locally between fetches.
    /// </summary>
    private readonly TotpCountdown _totp = new();
    /// <summary>
    /// Null means the pane shows the empty, loading or error state instead of an entry.
    /// </summary>
    private EntryDetail? _detail;
    private IReadOnlyList<DetailRow> _rows = Array.Empty<DetailRow>();
    private IReadOnlyList<VersionInfo> _history = Array.Empty<VersionInfo>();
    private IReadOnlyList<SshUse> _sshRecent = Array.Empty<SshUse>();
    /// <summary>
    /// Compared by TotpActivityPolicy with the autolock interval to decide whether TOTP codes keep
    /// being fetched.
    /// </summary>
    private DateTimeOffset _lastActivity = DateTimeOffset.UtcNow;
    private int _autolockSeconds = 300;
    /// <summary>
    /// Incremented by ShowAsync and Clear. Async methods capture it before awaiting and give up if
    /// it changed. Example: loading entry "a" captures 5, the user picks "b" and it becomes 6; when
    /// a's Get returns, 5 != 6, so _detail is left alone.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Stops overlapping TOTP fetches, for example a tick firing while a fetch is still awaited. It
    /// also hides the paused hint during a fetch.
    /// </summary>
    private bool _totpBusy;
    private bool _shown = true;
    /// <summary>
    /// The three TOTP controls are assigned by BuildTotp and nulled at the start of Render, so
    /// OnTick and RefreshTotpUi do nothing when the current tree has no TOTP block.
    /// </summary>
    private TextBlock? _totpText;
    private TotpRing? _ring;
    private TextBlock? _totpPaused;

    /// <summary>
    /// Raised after the stored entry itself changes: passphrase removal, attachment add or remove,
    /// and version restore.
    /// </summary>
    public event Action? DataChanged;
    /// <summary>The shell asks the surface layer to open the edit dialog.</summary>
    public event Action? EditRequested;

    public EntryDetailPane(ShellController shell)
    {
        _shell = shell;
        _root = new StackPanel { Margin = new Thickness(20, 18, 20, 20), Spacing = 14 };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        Child = new ScrollViewer { Content = _root };
        _timer.Tick += (_, _) => OnTick();
        // Reloads only a visible pane showing an SSH key, so agent state and badges stay current;
        // non-SSH entries ignore the event.
        shell.SshChanged += () =>
        {
            if (_shown && _detail?.Ssh != null) _ = ShowAsync(_detail.Id);
        };
        // First render with no entry, which shows the empty-state prompt.
        Render();
    }

    /// <summary>The id of the entry currently shown, null when empty.</summary>
    public string? CurrentId => _detail?.Id;
    /// <summary>
    /// Negative values are clamped to 0; the value feeds the TOTP polling policy.
    /// </summary>
    public int AutolockSeconds { get => _autolockSeconds; set => _autolockSeconds = Math.Max(0, value); }

    /// <summary>Record local user intent used by the background TOTP polling policy.</summary>
    public void MarkActivity() => _lastActivity = DateTimeOffset.UtcNow;

    /// <summary>Re-arm the timer when the pane is shown again.</summary>
    public void OnShown()
    {
        _shown = true;
        // The timer is re-armed only when an entry is loaded; an empty pane has nothing to tick.
        if (_detail != null) _timer.Start();
        // SshChanged skips a hidden pane, so an SSH entry is reloaded to show agent changes made meanwhile.
        if (_detail?.Ssh != null) _ = ShowAsync(_detail.Id);
    }

    /// <summary>The pane is hidden: stop the timer and drop revealed plaintext and codes.</summary>
    public void OnHidden()
    {
        _shown = false;
        _timer.Stop();
        // Secrets are cleared before Render so the rebuilt tree contains no plaintext or code
        // while hidden.
        ClearSecrets();
        Render();
    }

    /// <summary>Full reset: bump the generation so in-flight loads discard.</summary>
    public void Clear()
    {
        _generation++;
        ClearSecrets();
        _detail = null;
        _rows = Array.Empty<DetailRow>();
        _history = Array.Empty<VersionInfo>();
        _timer.Stop();
        Render();
    }

    private void ClearSecrets()
    {
        _revealed.Clear();
        _reveal.Clear();
        _totp.Clear();
    }

    /// <summary>Loads and renders the entry.</summary>
    public async Task ShowAsync(string? id)
    {
        // The generation is captured before any await; a null id then goes through Clear, which
        // bumps it again.
        int gen = ++_generation;
        if (id == null)
        {
            Clear();
            return;
        }
        // Reloading the same id keeps the current detail and revealed values on screen during the
        // refresh; only a different id blanks the pane and shows the spinner.
        if (_detail?.Id != id)
        {
            ClearSecrets();
            _detail = null; // never show another entry's loading frame
            Render(loading: true);
        }
        // Called on every load, same id or not, before the entry is fetched.
        _reveal.SelectEntry(id);
        var r = await _shell.VaultCallAsync(a => a.Get(id));
        if (gen != _generation) return;
        // On failure the error bar replaces all content. _history and _sshRecent keep older
        // values, but Render returns early while _detail is null, so they are not shown.
        if (!r.Ok)
        {
            _detail = null;
            _rows = Array.Empty<DetailRow>();
            Render(error: r.Error);
            return;
        }
        _detail = r.Value!;
        _rows = DetailRows.Build(_detail);
        // Reset before the conditional fetches so an entry without history or SSH data never shows
        // the previous entry's lists.
        _history = Array.Empty<VersionInfo>();
        _sshRecent = Array.Empty<SshUse>();
        if (_detail.Ssh != null)
        {
            // Up to 100 recent agent uses, later filtered by fingerprint in BuildHosts for host
            // suggestions; a failed call leaves the list empty.
            var recent = await _shell.SshCallAsync(a => a.Recent(100));
            if (gen != _generation) return;
            if (recent.Ok) _sshRecent = recent.Value!;
        }
        // History is fetched only when the entry reports at least one version; a failed call
        // leaves the list empty and hides the section.
        if (_detail.History > 0)
        {
            var history = await _shell.VaultCallAsync(a => a.History(id));
            if (gen != _generation) return;
            if (history.Ok) _history = history.Value!;
        }
        // Renders before the TOTP fetch, so the code shows the placeholder until FetchTotpAsync
        // fills it in.
        Render();
        if (_shown) _timer.Start();
        if (_detail.Summary.HasTotp) await FetchTotpAsync();
    }

    private void OnTick()
    {
        // Expired reveal keys have their plaintext dropped. Render runs only when something
        // expired, because it rebuilds the whole tree.
        var now = DateTimeOffset.UtcNow;
        var expired = _reveal.Expired(now);
        if (expired.Count > 0)
        {
            foreach (var key in expired) _revealed.Remove(key);
            Render();
        }
        // TOTP work runs only for entries with a code whose block exists in the current tree.
        if (_detail?.Summary is { HasTotp: true } && _totpText != null)
        {
            if (_totp.NeedsRefresh(now))
            {
                // When a new code is due, it is fetched only after recent activity. Otherwise the
                // code is cleared, so the placeholder and paused hint show until MarkActivity lets
                // a later tick fetch again.
                if (TotpActivityPolicy.ShouldPoll(_lastActivity, now, _autolockSeconds))
                    _ = FetchTotpAsync();
                else
                    _totp.Clear();
            }
            // Runs every tick so the ring and the seconds left advance without a vault call.
            RefreshTotpUi();
        }
    }

    /// <summary>Fetches the current code; the countdown ring and digits move locally in between.</summary>
    private async Task FetchTotpAsync()
    {
        if (_totpBusy || _detail == null) return;
        string id = _detail.Id;
        // Captured without incrementing, so a TOTP fetch never cancels a pending load but is
        // itself dropped if one starts.
        int gen = _generation;
        _totpBusy = true;
        try
        {
            var r = await _shell.VaultCallAsync(a => a.Totp(id));
            // A failed call changes nothing in the countdown state and reports no error.
            if (gen != _generation || !r.Ok) return;
            _totp.Update(r.Value!, DateTimeOffset.UtcNow);
            RefreshTotpUi();
        }
        finally { _totpBusy = false; }
    }

    private void RefreshTotpUi()
    {
        if (_totpText == null || _ring == null || _totpPaused == null) return;
        var now = DateTimeOffset.UtcNow;
        // A code counts as live only while seconds remain; at 0 seconds the placeholder replaces
        // the digits and the ring hides.
        bool live = _totp.HasCode && _totp.SecondsLeft(now) > 0;
        _totpText.Text = live ? TotpCountdown.Group(_totp.Code) : "··· ···";
        _ring.IsVisible = live;
        // The paused hint shows only when no code is live and no fetch is running, so it does not
        // flash during a normal refetch.
        _totpPaused.IsVisible = !live && !_totpBusy;
        if (live) _ring.Set(_totp.Fraction(now), _totp.SecondsLeft(now));
    }

    // ----- Rendering ------------------------------------------------------

    private void Render(bool loading = false, string? error = null)
    {
        // The whole tree is discarded, so the TOTP references are nulled until BuildTotp recreates
        // them.
        _root.Children.Clear();
        _totpText = null;
        _ring = null;
        _totpPaused = null;
        // Without an entry, loading takes priority over an error, and an error takes priority over
        // the empty prompt.
        if (_detail == null)
        {
            if (loading)
                _root.Children.Add(new Spinner { Size = 22, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 0) });
            else if (error != null)
                _root.Children.Add(new InfoBar { Severity = Severity.Error, Message = error });
            else
                _root.Children.Add(new EmptyState { Icon = IconKind.ContactCard, Title = "选择一个条目", Description = "在左边选择一个条目查看详情", Margin = new Thickness(0, 30, 0, 0) });
            return;
        }
        var d = _detail;

        // Header: icon, title/kind, edit action.
        var avatar = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
            Child = new Lumen.UI.Controls.Icon
            {
                NameKey = VaultUi.KindIcon(d.Summary.Kind), Size = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        avatar.Classes.Add("tile");
        avatar.Classes.Add("accent");
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2, Margin = new Thickness(12, 0, 8, 0) };
        // An empty title falls back to a "no title" placeholder.
        titles.Children.Add(Ui.Text(d.Summary.Title.Length > 0 ? d.Summary.Title : "（无标题）", "subtitle"));
        titles.Children.Add(Ui.Text(KindTemplate.For(d.Summary.Kind).Label + (d.Summary.InTrash ? "  ·  在回收站中" : ""), "caption", "tertiary"));
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        header.Children.Add(avatar);
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);
        // Trashed entries get no edit button.
        if (!d.Summary.InTrash)
        {
            var edit = Ui.Button(AppIcons.Of(IconKind.Edit), "编辑", () => EditRequested?.Invoke(), "soft", "sm");
            Grid.SetColumn(edit, 2);
            header.Children.Add(edit);
        }
        _root.Children.Add(header);

        var ssh = d.Ssh;
        // The SSH section goes above the ordinary fields.
        if (ssh != null) _root.Children.Add(BuildSsh(ssh, d.Summary.InTrash));

        var fields = new StackPanel { Spacing = 0 };
        foreach (var row in _rows) fields.Children.Add(BuildRow(row));
        if (d.Summary.HasTotp) fields.Children.Add(BuildTotp());
        // The strength bar appears only for entries that carry a password.
        if (d.HasPassword)
        {
            var bar = new StrengthBar(22) { Margin = new Thickness(0, 2, 0, 0) };
            bar.Set(d.Strength.Label, d.Strength.Bits);
            fields.Children.Add(FieldBlock("密码强度", bar, null));
        }
        if (d.Summary.Tags.Count > 0)
        {
            var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var tag in d.Summary.Tags)
                wrap.Children.Add(new Badge { Content = "#" + tag, Margin = new Thickness(0, 2, 6, 2) });
            fields.Children.Add(FieldBlock("标签", wrap, null));
        }
        // The bordered section is added only when at least one field, code, strength bar or tag
        // was produced.
        if (fields.Children.Count > 0) _root.Children.Add(Section(fields));

        var meta = new StackPanel { Spacing = 3 };
        // An ExpiresAt of 0 or less means no expiry. Otherwise the date gets an expired or
        // expiring-soon suffix and the warning style.
        if (d.Summary.ExpiresAt > 0)
        {
            var exp = QuickFilters.Expiry(d.Summary.ExpiresAt, DateTimeOffset.UtcNow);
            var expText = "到期时间：" + StampText.DateOnly(d.Summary.ExpiresAt)
                + (exp == ExpiryState.Expired ? "（已过期）" : exp == ExpiryState.Soon ? "（即将到期）" : "");
            meta.Children.Add(Ui.Text(expText, "caption",
                exp is ExpiryState.Expired or ExpiryState.Soon ? "warning" : "tertiary"));
        }
        meta.Children.Add(Ui.Text("修改时间：" + StampText.Local(d.Summary.ModifiedAt), "caption", "tertiary"));
        meta.Children.Add(Ui.Text("创建时间：" + StampText.Local(d.CreatedAt), "caption", "tertiary"));
        _root.Children.Add(meta);

        // Attachments cannot be managed for trashed entries.
        if (!d.Summary.InTrash) _root.Children.Add(BuildAttachments());
        // History is never shown for SSH entries, even when it was fetched.
        if (_history.Count > 0 && d.Ssh == null) _root.Children.Add(BuildHistory());
        // Fills the freshly built TOTP controls with the current code straight away instead of
        // waiting for the next tick.
        RefreshTotpUi();
    }

    private static Border Section(Control content)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 4),
            Child = content,
        };
        // The border brush is bound to the resource observable, so it follows resource changes
        // such as a theme switch.
        border[!Border.BorderBrushProperty] = border.GetResourceObservable("Lumen.Brush.Border").ToBinding();
        return border;
    }

    private static Control FieldBlock(string label, Control value, Control? actions)
    {
        // The label and value stack on the left; the optional actions sit in the Auto column on
        // the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 8) };
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
        left.Children.Add(Ui.Text(label, "caption", "tertiary"));
        left.Children.Add(value);
        grid.Children.Add(left);
        if (actions != null)
        {
            actions.VerticalAlignment = VerticalAlignment.Center;
            // The negative right margin pulls the icon buttons toward the pane edge.
            actions.Margin = new Thickness(8, 0, -6, 0);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
        }
        return grid;
    }

    private Control BuildRow(DetailRow row)
    {
        var now = DateTimeOffset.UtcNow;
        // Three checks are needed. Between a reveal expiring and the next tick removing it, the
        // tracker already says hidden, so the row is masked even though the plaintext is still
        // stored.
        bool revealed = row.Concealed && _reveal.IsRevealed(row.Key, now) && _revealed.ContainsKey(row.Key);
        // Passing null asks DetailRows for the masked or known display text.
        string display = DetailRows.Display(row, revealed ? _revealed[row.Key] : null);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        if (row.Concealed)
            actions.Children.Add(Ui.IconButton(
                revealed ? "eye-off" : AppIcons.Of(IconKind.ViewShow),
                revealed ? "隐藏" : "显示",
                () => _ = ToggleRevealAsync(row), "sm"));
        if (row.Kind == DetailKind.Link)
        {
            actions.Children.Add(Ui.IconButton(AppIcons.Of(IconKind.ExternalLink), "打开", () =>
            {
                string? error = _shell.OpenWebUrl(row.KnownValue);
                if (error != null) _ = VaultUi.ErrorAsync(this, error, "出错了");
            }, "sm"));
        }
        // Copy works from the RevealField through the shell, so a value can be copied without
        // being revealed.
        if (row.CanCopy)
            actions.Children.Add(Ui.IconButton(AppIcons.Of(IconKind.Copy), "复制", () => _ = CopyAsync(row.RevealField, row.Label), "sm"));
        var value = new SelectableTextBlock { Text = display, TextWrapping = TextWrapping.Wrap };
        // Secret rows and revealed concealed values use the monospace style.
        if (row.Kind == DetailKind.Secret || (row.Concealed && revealed)) value.Classes.Add("mono");
        if (row.Kind == DetailKind.Link)
            value[!TextBlock.ForegroundProperty] = value.GetResourceObservable("Lumen.Brush.AccentText").ToBinding();
        return FieldBlock(row.Label, value, actions.Children.Count > 0 ? actions : null);
    }

    private Control BuildTotp()
    {
        // These assignments are what OnTick and RefreshTotpUi later update in place.
        _ring = new TotpRing { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        _totpText = new TextBlock { FontSize = 22, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, LetterSpacing = 1 };
        _totpText.Classes.Add("mono");
        _totpPaused = Ui.Text("已暂停刷新（一段时间没有操作）。动一下鼠标继续。", "caption", "tertiary");
        _totpPaused.IsVisible = false;
        var left = new StackPanel { Spacing = 2 };
        var codeRow = new StackPanel { Orientation = Orientation.Horizontal };
        codeRow.Children.Add(_ring);
        codeRow.Children.Add(_totpText);
        left.Children.Add(codeRow);
        left.Children.Add(_totpPaused);
        var copy = Ui.IconButton(AppIcons.Of(IconKind.Copy), "复制", () => _ = CopyAsync("totp", "一次性验证码"), "sm");
        var transfer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        transfer.Children.Add(copy);
        // Captured so the export button acts on the entry shown when this tree was built.
        var detail = _detail;
        // Export and transfer are offered only for entries outside the trash.
        if (detail is { Summary: { InTrash: false } })
        {
            transfer.Children.Add(Ui.IconButton("qr-code", "导出与迁移验证码", () =>
            {
                _ = OtpTransferWindow.ExportAsync(VaultUi.OwnerOf(this), _shell, detail.Summary.Id);
            }, "sm"));
        }
        return FieldBlock("一次性验证码", left, transfer);
    }

    private Control BuildAttachments()
    {
        var box = new StackPanel { Spacing = 6 };
        box.Children.Add(Ui.Text("附件", "caption", "strong", "secondary"));
        // Only called from Render after the null check, so the entry is present.
        var d = _detail!;
        if (d.OtherAttachments.Count == 0) box.Children.Add(Ui.Text("没有附件", "caption", "tertiary"));
        foreach (var att in d.OtherAttachments)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Children.Add(Ui.Icon("paperclip", 14).With(i =>
            {
                i.Margin = new Thickness(0, 0, 8, 0);
                i.VerticalAlignment = VerticalAlignment.Center;
            }));
            // Long names are trimmed with an ellipsis; the size is formatted after the name.
            var name = new TextBlock { Text = att.Name + "  ·  " + Formatting.Bytes(att.Size), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            actions.Children.Add(Ui.IconButton("save", "另存为…", () => _ = SaveAttachmentAsync(att), "sm"));
            actions.Children.Add(Ui.IconButton(AppIcons.Of(IconKind.Minus), "移除", () => _ = RemoveAttachmentAsync(att), "sm"));
            Grid.SetColumn(actions, 2);
            row.Children.Add(actions);
            box.Children.Add(row);
        }
        box.Children.Add(Ui.Button(AppIcons.Of(IconKind.Upload), "添加附件…", () => _ = AddAttachmentAsync(), "ghost", "sm"));
        return box;
    }

    private Control BuildSsh(SshKeyInfo k, bool inTrash)
    {
        var panel = new StackPanel { Spacing = 10 };
        // A non-empty problem text shows a warning. For "needs_passphrase" outside the trash, a
        // shortcut opens the passphrase prompt.
        var problem = SshText.Problem(k.Problem, k.Reason);
        if (problem is { Length: > 0 })
        {
            panel.Children.Add(new InfoBar { Severity = Severity.Warning, IsOpen = true, IsClosable = false, Message = problem });
            if (k.Problem == "needs_passphrase" && !inTrash)
                panel.Children.Add(Ui.TextButton("去掉口令…", () => _ = NormalizeAsync(k, true), "soft", "sm"));
        }
        var facts = new StackPanel { Spacing = 0 };
        if (k.TypeText.Length > 0)
            facts.Children.Add(FieldBlock("类型",
                Ui.Text(k.TypeText + "  ·  " + Strings.SshFormatName(k.SourceFormat)), null));
        if (k.Fingerprint.Length > 0)
            facts.Children.Add(FieldBlock("指纹", SshUi.Mono(k.Fingerprint)
                .With(t => t.TextTrimming = TextTrimming.CharacterEllipsis),
                Ui.IconButton(AppIcons.Of(IconKind.Copy), "复制", () => _ = SshUi.CopyAsync(_shell, k.Fingerprint, "已复制"), "sm")));
        if (k.Comment.Length > 0)
            facts.Children.Add(FieldBlock("注释", new SelectableTextBlock { Text = k.Comment, TextWrapping = TextWrapping.Wrap }, null));
        if (k.PublicKey.Length > 0)
            facts.Children.Add(FieldBlock("公钥", SshUi.Mono(k.PublicKey, wrap: true).With(t => t.MaxLines = 4),
                Ui.IconButton(AppIcons.Of(IconKind.Copy), "复制公钥", () => _ = SshUi.CopyAsync(_shell, k.PublicKey, "公钥已复制"), "sm")));
        if (facts.Children.Count > 0) panel.Children.Add(Section(facts));

        // Trashed keys show only the problem and the facts, with no agent, host or export
        // controls.
        if (inTrash) return panel;

        // IsChecked is set in the initializer before the handler is attached, so building the tree
        // raises no SetAgentAsync call. Unusable keys get a disabled switch.
        var toggle = new ToggleSwitch { IsChecked = k.Agent, IsEnabled = k.Usable, VerticalAlignment = VerticalAlignment.Center };
        toggle.IsCheckedChanged += (_, _) => _ = SetAgentAsync(k, toggle.IsChecked == true);
        var state = _shell.SshState;
        // Badge choice: agent off gives the off badge; loaded during the grace period gives a
        // warning with the expiry time, read as Unix seconds; otherwise loaded or not loaded.
        var badge = !k.Agent
            ? SshUi.Badge("代理已关", "")
            : k.Loaded && state.InGrace
                ? SshUi.Badge(Strings.SshBadgeGrace(DateTimeOffset.FromUnixTimeSeconds(state.ExpiresAt)), "warning")
                : k.Loaded ? SshUi.Badge("已加载", "success") : SshUi.Badge("未加载", "");
        var agent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            Ui.Text("提供给 SSH 代理", "medium"),
            badge,
        }};
        var agentLabel = new StackPanel { Spacing = 3, Children =
        {
            agent,
            Ui.Text("打开后，ssh、git 等程序能直接用这把钥匙登录，私钥不出密码库。", "caption", "tertiary").With(t => t.TextWrapping = TextWrapping.Wrap),
            Ui.Text(k.LastUsedAt > 0 ? Strings.SshLastUsed(StampText.Local(k.LastUsedAt)!) : "还没有被使用过", "caption", "tertiary"),
        }};
        var agentRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 8) };
        agentRow.Children.Add(agentLabel);
        Grid.SetColumn(toggle, 1);
        agentRow.Children.Add(toggle);
        var agentPanel = new StackPanel { Spacing = 6, Children = { agentRow } };
        // Warns when the key is offered to the agent and the agent is supported but not listening,
        // and offers a button to start it.
        if (k.Agent && state.Supported && !state.Listening)
        {
            agentPanel.Children.Add(new InfoBar { Severity = Severity.Info, IsOpen = true, IsClosable = false, Message = "SSH 代理还没开启，这把钥匙暂时不会提供给 ssh。" });
            agentPanel.Children.Add(Ui.TextButton("开启 SSH 代理", () => _ = EnableAgentAsync(), "soft", "sm")
                .With(b => b.Margin = new Thickness(0, 0, 0, 8)));
        }
        if (k.Usable) agentPanel.Children.Add(BuildHosts(k));
        panel.Children.Add(Section(agentPanel));

        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        if (k.Usable)
        {
            // Local helper so every action button gets the same margin inside the wrap panel.
            void add(Button b) { b.Margin = new Thickness(0, 0, 8, 6); actions.Children.Add(b); }
            add(Ui.Button("save", "写入 .pub 文件…", () => _ = WritePubAsync(k), "soft", "sm"));
            add(Ui.Button("key", "导出私钥…", () => _ = ExportAsync(k), "soft", "sm"));
            // This path uses the confirm dialog instead of the passphrase prompt, since
            // needsPassphrase is false.
            if (k.Encrypted) add(Ui.Button("shield", "去掉口令…", () => _ = NormalizeAsync(k, false), "soft", "sm"));
        }
        if (actions.Children.Count > 0) panel.Children.Add(actions);
        return panel;
    }

    private Control BuildHosts(SshKeyInfo k)
    {
        var box = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 8) };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new StackPanel { Spacing = 2, Children =
        {
            Ui.Text("限定主机", "medium"),
            Ui.Text("只在 ssh 连接这些服务器时提供这把钥匙；钥匙多时可避免服务器因尝试次数过多而拒绝登录。", "caption", "tertiary").With(t => t.TextWrapping = TextWrapping.Wrap),
        }});
        var edit = Ui.TextButton("设置…", () => _ = EditHostsAsync(k), "soft", "sm")
            .With(b => b.VerticalAlignment = VerticalAlignment.Top);
        edit.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(edit, 1);
        header.Children.Add(edit);
        box.Children.Add(header);

        var badges = new WrapPanel { Orientation = Orientation.Horizontal };
        // An empty host list is shown as an "any host" badge.
        if (k.Hosts.Count == 0)
            badges.Children.Add(new Badge { Content = "任何主机", Margin = new Thickness(0, 2, 6, 2) });
        foreach (string host in k.Hosts)
            badges.Children.Add(new Badge { Content = SshHosts.Display(host), Margin = new Thickness(0, 2, 6, 2) }
                .With(b => { b.Classes.Add("accent"); ToolTip.SetTip(b, host); }));
        box.Children.Add(badges);

        // Suggestions come from recent uses of this fingerprint. A host is dropped if listed as is
        // (case-sensitive) or as a "known_hosts:" entry (case-insensitive). Example: with Hosts
        // ["known_hosts:Web1"], a suggestion "web1" is excluded.
        var seen = SshHosts.Suggestions(_sshRecent, k.Fingerprint)
            .Where(h => !k.Hosts.Contains(h) && !k.Hosts.Contains("known_hosts:" + h, StringComparer.OrdinalIgnoreCase)).ToList();
        if (seen.Count > 0)
        {
            // Existing hosts plus suggestions, fixed at render time; with no hosts yet it is just
            // the suggestions.
            var merged = k.Hosts.Count == 0 ? seen : k.Hosts.Concat(seen).ToList();
            box.Children.Add(Ui.Text(Strings.SshHostsSuggest(seen), "caption", "secondary").With(t => t.TextWrapping = TextWrapping.Wrap));
            box.Children.Add(Ui.TextButton("只用于这些主机", () => _ = SaveHostsAsync(k, merged), "ghost", "sm"));
        }
        else if (k.Hosts.Count == 0)
            box.Children.Add(Ui.Text("没有限定时，任何服务器都可能被依次尝试这把钥匙。", "caption", "tertiary").With(t => t.TextWrapping = TextWrapping.Wrap));
        return box;
    }

    private async Task EditHostsAsync(SshKeyInfo k)
    {
        // A null result means the dialog was cancelled and nothing is saved.
        var result = await SshHostsWindow.ShowAsync(VaultUi.OwnerOf(this), _shell, k.Hosts);
        if (result != null) await SaveHostsAsync(k, result);
    }

    private async Task SaveHostsAsync(SshKeyInfo k, IReadOnlyList<string> hosts)
    {
        string id = k.EntryId;
        var r = await _shell.SshCallAsync(a => a.SetHosts(id, hosts));
        if (!r.Ok) { await Fail(r.Error!); return; }
        _shell.ShowStatus("已更新限定主机", StatusKind.Success);
        // Reloads only if the same entry is still shown; the status message appears either way.
        if (_detail?.Id == id) await ShowAsync(id);
    }

    private async Task SetAgentAsync(SshKeyInfo k, bool on)
    {
        // No call is made when the switch already matches the stored state.
        if (on == k.Agent) return;
        string id = k.EntryId;
        var r = await _shell.SshCallAsync(a => a.SetAgent(id, on));
        if (!r.Ok) await Fail(r.Error!);
        // Reloads even after a failure, so the switch is rebuilt from the stored state.
        if (_detail?.Id == id) await ShowAsync(id);
    }

    private async Task EnableAgentAsync()
    {
        string? failed = await _shell.SetSshAgentAsync(true);
        if (failed != null) { await Fail(failed); return; }
        if (_detail != null) await ShowAsync(_detail.Id);
    }

    private async Task WritePubAsync(SshKeyInfo k)
    {
        // The suggested name is the key attachment name, or "id_key" when empty, plus ".pub".
        string suggested = (k.KeyAttachment.Length > 0 ? k.KeyAttachment : "id_key") + ".pub";
        string? path = await Ui.PickSaveFileAsync(this, "写入 .pub 文件…", suggested, SshUi.SshDir, "pub");
        if (path == null) return;
        string id = k.EntryId;
        var r = await _shell.SshCallAsync(a => a.WritePub(path, id));
        if (!r.Ok) { await Fail(r.Error!); return; }
        // "created" and "same" are the two success results; any other value is reported as an
        // existing different file left untouched.
        switch (r.Value)
        {
            case "created": _shell.ShowStatus(Strings.SshPubWritten(path), StatusKind.Success); break;
            case "same": _shell.ShowStatus("那个 .pub 文件已经是这把钥匙的公钥。", StatusKind.Info); break;
            default: await Fail("那里已有一个不同的 .pub 文件，没有覆盖。"); break;
        }
    }

    private async Task ExportAsync(SshKeyInfo k)
    {
        var status = await _shell.VaultCallAsync(a => a.Status());
        // If the status call fails, the export window is told there is no key file.
        await SshExportWindow.ShowAsync(VaultUi.OwnerOf(this), _shell, k, status.Ok && status.Value!.KeyFile);
    }

    private async Task NormalizeAsync(SshKeyInfo k, bool needsPassphrase)
    {
        string id = k.EntryId;
        // Stays empty on the confirm path, where the key has no passphrase to enter.
        string passphrase = "";
        if (needsPassphrase)
        {
            // The validator maps empty input to null; a null result from the prompt means it was
            // cancelled.
            var entered = await Ui.PromptAsync(this, "去掉密钥的口令", "口令", "",
                v => string.IsNullOrEmpty(v) ? null : v,
                "这把密钥有口令，请输入。", "去掉口令…", false);
            if (entered == null) return;
            passphrase = entered;
        }
        else if (!await VaultUi.ConfirmAsync(this, "密码库本身已加密。去掉密钥自己的口令后，SSH 代理就能直接使用它；导出时可以重新加口令。", "去掉密钥的口令", "去掉口令…", false))
            return;
        var r = await _shell.SshCallAsync(a => a.Normalize(id, passphrase));
        if (!r.Ok) { await Fail(r.Error!); return; }
        _shell.ShowStatus("已去掉口令", StatusKind.Success);
        if (_detail?.Id == id) await ShowAsync(id);
        DataChanged?.Invoke();
    }

    // ----- History --------------------------------------------------------

    private Control BuildHistory()
    {
        var list = new StackPanel { Spacing = 4 };
        // Versions are listed with the highest index first.
        foreach (var v in _history.OrderByDescending(x => x.Index))
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var text = new TextBlock
            {
                Text = StampText.Local(v.ModifiedAt) + "  ·  " + (v.Title.Length > 0 ? v.Title : "（无标题）") + (v.Username.Length > 0 ? "  ·  " + v.Username : ""),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12,
            };
            row.Children.Add(text);
            var restore = Ui.TextButton("恢复到此版本", () => _ = RestoreVersionAsync(v), "ghost", "sm");
            Grid.SetColumn(restore, 1);
            row.Children.Add(restore);
            list.Children.Add(row);
        }
        return new Expander
        {
            Header = "历史版本 (" + _history.Count + ")",
            Content = list,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    // ----- Actions --------------------------------------------------------

    private Task Fail(string message) => VaultUi.ErrorAsync(this, message, "出错了");

    private async Task ToggleRevealAsync(DetailRow row)
    {
        if (_detail == null) return;
        var now = DateTimeOffset.UtcNow;
        // A second click hides the value and drops its plaintext without any vault call.
        if (_reveal.IsRevealed(row.Key, now))
        {
            _reveal.Hide(row.Key);
            _revealed.Remove(row.Key);
            Render();
            return;
        }
        string value;
        // Rows needing a fetch ask the vault for the plaintext; the others already carry their
        // value.
        if (DetailRows.NeedsFetch(row))
        {
            string id = _detail.Id;
            int gen = _generation;
            var r = await _shell.VaultCallAsync(a => a.Reveal(id, row.RevealField));
            // If the entry changed during the fetch, the value is dropped instead of being stored
            // under the new entry.
            if (gen != _generation) return;
            if (!r.Ok) { await Fail(r.Error!); return; }
            value = r.Value!;
        }
        else value = row.KnownValue;
        _revealed[row.Key] = value;
        // The reveal time is taken after the fetch, so the expiry counts from when the value
        // arrived.
        _reveal.Reveal(row.Key, DateTimeOffset.UtcNow);
        Render();
    }

    private async Task CopyAsync(string field, string label)
    {
        if (_detail == null) return;
        string? failed = await _shell.CopyVaultSecretAsync(_detail.Id, field, label);
        if (failed != null) await Fail(failed);
    }

    private async Task AddAttachmentAsync()
    {
        if (_detail == null) return;
        string id = _detail.Id;
        string? path = await VaultUi.PickOpenFileAsync(this, "添加附件…");
        // The file picker is awaited, so the shown entry is checked again before attaching.
        if (path == null || _detail?.Id != id) return;
        long length;
        try { length = new System.IO.FileInfo(path).Length; }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        { await Fail("无法读取这个文件。"); return; }
        // 5 MiB is 5,242,880 bytes; larger files are refused before any vault call.
        if (length > 5L * 1024 * 1024)
        { await Fail("附件太大（单个文件上限 5 MiB）。"); return; }
        string name = System.IO.Path.GetFileName(path);
        var r = await _shell.VaultCallAsync(a => a.AttachAdd(id, name, path));
        if (!r.Ok) { await Fail(r.Error!); return; }
        await ShowAsync(id);
        DataChanged?.Invoke();
    }

    private async Task SaveAttachmentAsync(AttachmentInfo att)
    {
        if (_detail == null) return;
        string id = _detail.Id;
        string? chosen = await VaultUi.PickSaveFileAsync(this, "另存为…", att.Name);
        if (chosen == null) return;
        var r = await _shell.VaultCallAsync(a => a.AttachSave(id, att.Name, chosen));
        if (!r.Ok) { await Fail(r.Error!); return; }
        _shell.ShowStatus("附件已保存：" + chosen, StatusKind.Success);
    }

    private async Task RemoveAttachmentAsync(AttachmentInfo att)
    {
        if (_detail == null) return;
        string id = _detail.Id;
        // The dialog is marked as destructive for a removal.
        if (!await VaultUi.ConfirmAsync(this, "从这个条目移除附件？\n" + att.Name, "请确认", "移除", true)) return;
        // The confirmation dialog is awaited, and the pane may be cleared or show another entry
        // meanwhile, so the detail is checked again against the entry the removal was asked for.
        if (_detail?.Id != id) return;
        var r = await _shell.VaultCallAsync(a => a.AttachRemove(id, att.Name));
        if (!r.Ok) { await Fail(r.Error!); return; }
        await ShowAsync(id);
        DataChanged?.Invoke();
    }

    private async Task RestoreVersionAsync(VersionInfo v)
    {
        if (_detail == null) return;
        string id = _detail.Id;
        if (!await VaultUi.ConfirmAsync(this, "把这个旧版本恢复为当前内容？当前内容会保存进历史。", "请确认", "恢复到此版本", false)) return;
        // Rechecked after the confirmation dialog, as in attachment removal.
        if (_detail?.Id != id) return;
        var r = await _shell.VaultCallAsync(a => a.HistoryRestore(id, v.Index));
        if (!r.Ok) { await Fail(r.Error!); return; }
        // A same-id reload keeps revealed values, so they are cleared first; the restored content
        // may differ.
        ClearSecrets();
        await ShowAsync(id);
        DataChanged?.Invoke();
        // The status message is shown only after the reload and the DataChanged listeners have
        // finished.
        _shell.ShowStatus("已恢复到旧版本", StatusKind.Success);
    }
}
