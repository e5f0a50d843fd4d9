/*
 * Builds the unlocked vault screen as an Avalonia grid with a toolbar, a left rail of quick
 * filters and a group tree, a searchable entry list and an entry detail pane, and sends every
 * vault operation through the shell controller. Each change of filter, group, search text or data
 * funnels into ReloadAsync. ReloadAsync fetches entries and groups from the core and hands them to
 * ApplyListAsync, which filters locally, builds rows, restores selection and sets toolbar state. A
 * load generation counter drops results that a newer reload or a Reset has overtaken, and a
 * suppress flag keeps programmatic selection and text changes from re-entering the change
 * handlers. Actions open dialogs or call the core, then usually clear the detail pane and reload,
 * while pointer and key input anywhere in the panel is reported as activity for the autolock
 * countdown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumen.UI.Icons;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

/// <summary>The unlocked main window: quick filters, groups, entries, detail, health & backups.</summary>
internal sealed class VaultMainPanel : Grid
{
    /// <summary>
    /// Shared controller used for every core call (VaultCallAsync), for status messages, for
    /// locking and for autolock bookkeeping.
    /// </summary>
    private readonly ShellController _shell;
    private readonly EntryDetailPane _detail;
    /// <summary>
    /// Debounce timer for search: each keystroke restarts it, so a reload runs only after 250 ms
    /// without typing.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    private readonly ListBox _filterList;
    private readonly ListBox _groupList;
    private readonly ListBox _entryList;
    private readonly Lumen.UI.Controls.SearchBox _searchBox;
    private readonly TextBlock _countText;
    private readonly Lumen.UI.Controls.EmptyState _empty;
    private readonly Button _newButton;
    private readonly Button _deleteButton;
    private readonly Button _restoreButton;
    private readonly Button _emptyTrashButton;
    private readonly Button _renameGroupButton;
    private readonly Button _deleteGroupButton;

    /// <summary>
    /// Last entry list returned by the core for the current query; group scope and search are
    /// applied to it locally in ApplyListAsync.
    /// </summary>
    private IReadOnlyList<EntrySummary> _entries = Array.Empty<EntrySummary>();
    /// <summary>
    /// Group list from the core, flattened into GroupNode rows for display and also used to compute
    /// a group's scope and to check for child groups.
    /// </summary>
    private IReadOnlyList<GroupInfo> _groups = Array.Empty<GroupInfo>();
    /// <summary>
    /// Quick filter and group id replace each other: choosing a filter clears the group, and
    /// choosing a group sets the filter back to All. An empty group id means no group scope.
    /// </summary>
    private QuickFilter _filter = QuickFilter.All;
    private string _groupId = "";
    /// <summary>
    /// Incremented by every ReloadAsync and by Reset; a reload whose captured number no longer
    /// matches after its awaits discards its results.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Selection target of a reload still in flight, kept so that a later plain reload can inherit
    /// it instead of losing the jump.
    /// </summary>
    private string? _pendingSelect;
    /// <summary>
    /// Set around programmatic changes to selections, item sources and search text so the
    /// SelectionChanged handlers ignore them and start no extra reloads.
    /// </summary>
    private bool _suppress;

    /// <summary>Raised once when a reload discovers the vault locked (e.g. autolock fired).</summary>
    public event Action? LockedDetected;

    /// <summary>
    /// Builds the whole control tree once and wires its events; the lists stay empty until
    /// OnUnlockedAsync or another reload fills them.
    /// </summary>
    public VaultMainPanel(ShellController shell)
    {
        _shell = shell;
        _detail = new EntryDetailPane(shell);
        Margin = new Thickness(28, 18, 28, 22);
        RowDefinitions = new RowDefinitions("Auto,*");

        _filterList = new ListBox { ItemsSource = QuickFilters.All };
        _groupList = new ListBox();
        _entryList = new ListBox();
        _searchBox = new Lumen.UI.Controls.SearchBox
        {
            PlaceholderText = "搜索标题、用户名、网址、备注…",
            MaxLength = 200,
        };
        _countText = Ui.Text("", "caption", "tertiary");
        // Starts hidden; ApplyListAsync shows it only when the filtered list has no rows.
        _empty = new Lumen.UI.Controls.EmptyState { Icon = IconKind.SearchX, IsVisible = false };

        // Top toolbar ---------------------------------------------------------
        _newButton = Ui.Button(AppIcons.Of(IconKind.Add), "新建", () => NewAsync(), "primary");
        _deleteButton = Ui.Button(AppIcons.Of(IconKind.Delete), "删除", () => DeleteAsync(), "ghost");
        _restoreButton = Ui.Button("rotate-ccw", "还原", () => RestoreEntryAsync(), "soft");
        _emptyTrashButton = Ui.Button(AppIcons.Of(IconKind.Delete), "清空回收站", () => EmptyTrashAsync(), "danger-soft");

        var healthButton = Ui.Button("shield-check", "健康报告", () => HealthAsync(), "ghost");
        var backupsButton = Ui.Button("history", "备份与恢复", () => BackupsAsync(), "ghost");
        var moreButton = Ui.IconButton(AppIcons.Of(IconKind.More), "更多 ▾", () => { });
        var moreMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        moreMenu.Items.Add(MenuItem("导入…", () => ImportAsync()));
        moreMenu.Items.Add(MenuItem("导出…", () => ExportWindow.ShowAsync(Owner, _shell, true)));
        // A new OTP entry goes into the current group, or gets an empty group id in the Trash
        // view; on success the detail is cleared and the lists reload.
        moreMenu.Items.Add(MenuItem("添加验证码（OTP）", async () =>
        {
            if (await OtpTransferWindow.ImportAsync(Owner, _shell, _filter == QuickFilter.Trash ? "" : _groupId))
            {
                _detail.Clear();
                await ReloadAsync();
            }
        }));
        moreMenu.Items.Add(MenuItem("导出与迁移验证码", () => OtpTransferWindow.ExportAsync(Owner, _shell)));
        moreMenu.Items.Add(new Separator());
        moreMenu.Items.Add(MenuItem("导入 SSH 密钥…", () => ImportSshAsync()));
        moreMenu.Items.Add(MenuItem("生成 SSH 密钥…", () => GenerateSshAsync()));
        moreMenu.Items.Add(MenuItem("查看 SSH 主机和迁移密钥…", () => MigrateSshAsync()));
        moreMenu.Items.Add(new Separator());
        moreMenu.Items.Add(MenuItem("更改主密码…", () => ChangeMasterWindow.ShowAsync(Owner, _shell)));
        moreMenu.Items.Add(MenuItem("密码库设置…", () => SettingsAsync()));
        moreButton.Flyout = moreMenu;
        var lockButton = Ui.Button(AppIcons.Of(IconKind.Lock), "立即锁定", () => _shell.LockVaultAsync());

        // Three columns: left-hand entry actions, a stretching gap, and the right-aligned tools.
        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 14) };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        left.Children.Add(_newButton);
        left.Children.Add(_restoreButton);
        left.Children.Add(_emptyTrashButton);
        left.Children.Add(_deleteButton);
        toolbar.Children.Add(left);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        right.Children.Add(healthButton);
        right.Children.Add(backupsButton);
        right.Children.Add(moreButton);
        right.Children.Add(lockButton);
        lockButton.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(right, 2);
        toolbar.Children.Add(right);
        Children.Add(toolbar);

        // Left rail -----------------------------------------------------------
        _filterList.ItemTemplate = Ui.Template<QuickFilter>(f =>
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(Ui.Icon(FilterIcon(f), 15));
            row.Children.Add(new TextBlock { Text = QuickFilters.Label(f), VerticalAlignment = VerticalAlignment.Center });
            return row;
        });
        // Set before the SelectionChanged handler is attached, so this initial selection starts no
        // reload.
        _filterList.SelectedIndex = 0;

        _groupList.ItemTemplate = Ui.Template<GroupNode>(n =>
        {
            // Indents each group row by 14 pixels per depth level, so a depth-2 node starts 28
            // pixels in and the flat list reads as a tree.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(n.Depth * 14, 0, 0, 0) };
            row.Children.Add(Ui.Icon(AppIcons.Of(IconKind.Folders), 14));
            row.Children.Add(new TextBlock { Text = n.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            return row;
        });
        var newGroup = Ui.IconButton(AppIcons.Of(IconKind.Add), "新建分组", () => NewGroupAsync(), "sm");
        _renameGroupButton = Ui.IconButton(AppIcons.Of(IconKind.Rename), "重命名", () => RenameGroupAsync(), "sm");
        _deleteGroupButton = Ui.IconButton(AppIcons.Of(IconKind.Delete), "删除分组", () => DeleteGroupAsync(), "sm");
        var groupHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 16, 0, 4),
        };
        groupHeader.Children.Add(Ui.Text("分组", "overline").With(t => t.VerticalAlignment = VerticalAlignment.Center));
        var groupButtons = new StackPanel { Orientation = Orientation.Horizontal };
        groupButtons.Children.Add(newGroup);
        groupButtons.Children.Add(_renameGroupButton);
        groupButtons.Children.Add(_deleteGroupButton);
        Grid.SetColumn(groupButtons, 1);
        groupHeader.Children.Add(groupButtons);

        // Rail rows hold the filter list, then the group header, then the group list filling the
        // remaining height.
        var rail = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        rail.Children.Add(_filterList);
        rail.Children.Add(groupHeader.With(g => Grid.SetRow(g, 1)));
        rail.Children.Add(_groupList.With(g => Grid.SetRow(g, 2)));

        // Middle column --------------------------------------------------------
        _entryList.ItemTemplate = Ui.Template<EntryRow>(row => EntryRowView(row));
        // With horizontal scrolling disabled, rows take the column width, so long titles trim with
        // an ellipsis instead of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(_entryList, ScrollBarVisibility.Disabled);
        _countText.Margin = new Thickness(4, 8, 0, 4);
        var middle = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        middle.Children.Add(_searchBox);
        middle.Children.Add(_countText.With(t => Grid.SetRow(t, 1)));
        middle.Children.Add(_entryList.With(l => Grid.SetRow(l, 2)));
        middle.Children.Add(_empty.With(t => Grid.SetRow(t, 2)));

        // Detail ---------------------------------------------------------------
        var detailCard = new Lumen.UI.Controls.Card
        {
            Padding = new Thickness(0),
            Content = _detail,
            ClipToBounds = true,
        };
        detailCard.Classes.Add("flat");

        // Five columns: rail, splitter, entry list, splitter, detail. The splitters sit in their
        // own narrow columns, the detail column takes the rest, and the minimum widths stop any
        // pane from being dragged too small.
        var split = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("190,12,280,16,*"),
        };
        split.ColumnDefinitions[0].MinWidth = 150;
        split.ColumnDefinitions[2].MinWidth = 220;
        split.ColumnDefinitions[4].MinWidth = 260;
        split.Children.Add(rail);
        split.Children.Add(new GridSplitter { Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Columns }
            .With(s => Grid.SetColumn(s, 1)));
        split.Children.Add(middle.With(m => Grid.SetColumn(m, 2)));
        split.Children.Add(new GridSplitter { Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Columns }
            .With(s => Grid.SetColumn(s, 3)));
        split.Children.Add(detailCard.With(r => Grid.SetColumn(r, 4)));
        Grid.SetRow(split, 1);
        Children.Add(split);

        // Wiring ---------------------------------------------------------------
        _filterList.SelectionChanged += async (_, _) => await FilterChangedAsync();
        _groupList.SelectionChanged += async (_, _) => await GroupChangedAsync();
        _entryList.SelectionChanged += async (_, _) => await EntryChangedAsync();
        _entryList.DoubleTapped += async (_, _) => await EditAsync();
        // Registered with handledEventsToo so Enter and Delete still arrive even when the ListBox
        // has already marked the key handled; Enter edits the selected entry and Delete deletes
        // it.
        _entryList.AddHandler(KeyDownEvent, async (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) { e.Handled = true; await EditAsync(); }
            else if (e.Key == Avalonia.Input.Key.Delete) { e.Handled = true; await DeleteAsync(); }
        }, handledEventsToo: true);
        // TextChanged is raised after the change, outside _suppress: a clear by Reset arrives once
        // the panel is hidden (locked or no vault yet) and must not schedule a reload.
        _searchBox.TextChanged += (_, _) =>
        {
            if (_suppress || !IsVisible) return;
            _searchTimer.Stop();
            _searchTimer.Start();
        };
        _searchTimer.Tick += async (_, _) =>
        {
            // The timer is stopped first so it fires once per pause in typing instead of every 250
            // ms.
            _searchTimer.Stop();
            await ReloadAsync();
        };
        // The detail pane reports edits made inside it; the reload keeps that entry selected
        // because ApplyListAsync falls back to the pane's CurrentId.
        _detail.DataChanged += () => ReloadAsync();
        _detail.EditRequested += () => EditAsync();

        // Any activity on the main page resets the autolock countdown.
        AddHandler(PointerMovedEvent, (_, _) => NoteActivity(), RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerPressedEvent, (_, _) => NoteActivity(), RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(KeyDownEvent, (_, _) => NoteActivity(), RoutingStrategies.Tunnel, handledEventsToo: true);

        // Sets the initial toolbar for the All filter with nothing selected.
        UpdateToolbar();
    }

    /// <summary>Records entry-detail activity (reveal/copy/edit) as main-page activity too.</summary>
    private void NoteActivity()
    {
        _detail.MarkActivity();
        _shell.NoteVaultActivity();
    }

    /// <summary>
    /// Window hosting this panel, passed to every dialog as its owner; it may be null.
    /// </summary>
    private Window? Owner => VaultUi.OwnerOf(this);

    /// <summary>
    /// Selecting the existing text lets new typing replace the previous query.
    /// </summary>
    public void FocusSearch()
    {
        _searchBox.Focus();
        _searchBox.SelectAll();
    }

    // Loading -------------------------------------------------------------------

    public async Task OnUnlockedAsync(VaultStatus status)
    {
        // The autolock interval goes to both the detail pane and the shell before the first load.
        _detail.AutolockSeconds = status.AutolockS;
        _shell.VaultAutolockSeconds = status.AutolockS;
        // Each unlocked session starts with the All filter, no group and an empty search.
        ResetFilters();
        await ReloadAsync();
    }

    public void OnShown() => _detail.OnShown();
    public void OnHidden() => _detail.OnHidden();

    /// <summary>Drops every result so stale secrets can't reappear after re-unlocking.</summary>
    public void Reset()
    {
        // Bumping the generation makes any reload still waiting on the core drop its results
        // instead of refilling the lists.
        _loadGeneration++;
        _pendingSelect = null;
        _searchTimer.Stop();
        _detail.Clear();
        _entries = Array.Empty<EntrySummary>();
        _groups = Array.Empty<GroupInfo>();
        _suppress = true;
        _entryList.ItemsSource = null;
        _groupList.ItemsSource = null;
        _searchBox.Text = "";
        _suppress = false;
        ResetFilters();
        _countText.Text = "";
        _empty.IsVisible = false;
        UpdateToolbar();
    }

    /// <summary>
    /// Returns the filter state to All, no group and empty search without starting a reload;
    /// callers reload afterwards if they need to.
    /// </summary>
    private void ResetFilters()
    {
        _filter = QuickFilter.All;
        _groupId = "";
        _suppress = true;
        _filterList.SelectedIndex = 0;
        _groupList.SelectedItem = null;
        _searchBox.Text = "";
        _suppress = false;
    }

    /// <summary>
    /// Normalized search text, used for both the core query and local filtering; its length also
    /// picks the empty-state title and icon.
    /// </summary>
    private string SearchText => SearchInput.Normalize(_searchBox.Text);

    /// <summary>Reloads the entry list and group tree from the core, keeping the current filter and search.</summary>
    public async Task ReloadAsync(string? selectId = null)
    {
        // The generation is captured before any await so the method can tell afterwards whether it
        // is still the newest reload.
        int gen = ++_loadGeneration;
        // A plain reload (vault.changed) that overtakes one meant to select an entry, such as the
        // jump to a just-saved entry, keeps that entry as its target.
        selectId ??= _pendingSelect;
        _pendingSelect = selectId;
        var query = QuickFilters.ToQuery(_filter, SearchText);
        // Both calls start before either is awaited, so the list and group requests run
        // concurrently.
        var listTask = _shell.VaultCallAsync(a => a.List(query));
        var groupsTask = _shell.VaultCallAsync(a => a.Groups());
        var list = await listTask;
        var groups = await groupsTask;
        if (gen != _loadGeneration) return; // a newer reload superseded this one
        _pendingSelect = null;
        // A failed list leaves the current rows as they are. A locked vault raises LockedDetected;
        // any other failure shows the core's error or a default message.
        if (!list.Ok)
        {
            if (list.ErrorCode == "VAULT_LOCKED")
                LockedDetected?.Invoke();
            else
                _shell.ShowStatus(list.Error ?? "密码库操作失败。", StatusKind.Error);
            return;
        }
        _entries = list.Value!;
        // If only the group call fails, the old group tree stays while the entries still refresh.
        if (groups.Ok)
        {
            _groups = groups.Value!;
            _suppress = true;
            var nodes = GroupTree.Flatten(_groups);
            _groupList.ItemsSource = nodes;
            // The nodes are new objects on each load, so selection is restored by matching the
            // stored group id; with an empty id no node matches and no group is selected.
            _groupList.SelectedItem = nodes.FirstOrDefault(n => n.Id == _groupId);
            _suppress = false;
        }
        // Without an explicit target, the entry already shown in the detail pane stays selected if
        // it is still in the list.
        await ApplyListAsync(selectId ?? _detail.CurrentId);
    }

    /// <summary>
    /// Narrows the loaded entries and rebuilds the visible rows. A single time value feeds both
    /// filtering and row building so that both use the same moment.
    /// </summary>
    private async Task ApplyListAsync(string? selectId)
    {
        var now = DateTimeOffset.UtcNow;
        // The scope comes from GroupTree.WithDescendants for the selected group; with no group
        // selected it is null and no group narrowing is passed on.
        var scope = _groupId.Length > 0 ? GroupTree.WithDescendants(_groups, _groupId) : null;
        var filtered = QuickFilters.Apply(_entries, _filter, scope, SearchText, now);
        var rows = EntryRow.From(filtered, now);

        _suppress = true;
        _entryList.ItemsSource = rows;
        // A target absent from the filtered rows, for instance one hidden by the search, leaves
        // nothing selected.
        var target = selectId is null ? null : rows.FirstOrDefault(r => r.Id == selectId);
        _entryList.SelectedItem = target;
        _suppress = false;
        // Scrolling runs only when a matching row was found.
        if (target is not null) _entryList.ScrollIntoView(target);

        _countText.Text = ListTexts.Count(rows.Count);
        _empty.Title = ListTexts.Empty(_filter, SearchText.Length > 0);
        // Any search text gives the SearchX icon; otherwise the Trash filter gives Delete and
        // every other filter gives Lock.
        _empty.Icon = SearchText.Length > 0 ? IconKind.SearchX
            : _filter == QuickFilter.Trash ? IconKind.Delete : IconKind.Lock;
        _empty.IsVisible = rows.Count == 0;
        UpdateToolbar();

        // If nothing ended up selected, make sure _detail is cleared — otherwise its
        // countdown timer keeps ticking and eventually locks the vault out from under us.
        if (target is null) await _detail.ShowAsync(null);
        else if (_detail.CurrentId != target.Id) await _detail.ShowAsync(target.Id);
    }

    /// <summary>
    /// Id of the selected row, or null when no row is selected.
    /// </summary>
    private string? SelectedId => (_entryList.SelectedItem as EntryRow)?.Id;

    /// <summary>
    /// Recomputes button state from the filter and from whether a row is selected; it runs after
    /// each list rebuild and each selection change.
    /// </summary>
    private void UpdateToolbar()
    {
        var toolbar = ToolbarState.For(_filter, SelectedId is not null);
        _deleteButton.IsEnabled = toolbar.CanDelete;
        // The delete label is replaced only when the button content is a two-child StackPanel
        // whose second child is a TextBlock; any other content keeps its label.
        if (_deleteButton.Content is StackPanel { Children.Count: 2 } deleteContent && deleteContent.Children[1] is TextBlock deleteLabel)
            deleteLabel.Text = toolbar.DeleteLabel;
        _restoreButton.IsEnabled = toolbar.CanRestore;
        // Restore and Empty Trash appear only in the Trash view, and New appears only outside it.
        _restoreButton.IsVisible = _filter == QuickFilter.Trash;
        _emptyTrashButton.IsVisible = _filter == QuickFilter.Trash;
        _emptyTrashButton.IsEnabled = toolbar.CanEmptyTrash;
        _newButton.IsVisible = _filter != QuickFilter.Trash;
        // Renaming and deleting a group both need a group row selected.
        var groupSelected = _groupList.SelectedItem is GroupNode;
        _renameGroupButton.IsEnabled = groupSelected;
        _deleteGroupButton.IsEnabled = groupSelected;
    }

    /// <summary>Selects one entry after clearing every filter, so a search hit or a freshly saved entry is always revealed.</summary>
    public async Task JumpToAsync(string id)
    {
        ResetFilters();
        await ReloadAsync(id);
    }

    // Filters / groups / selection -----------------------------------------------

    private async Task FilterChangedAsync()
    {
        // A null selection, which occurs when a group is picked, is ignored.
        if (_suppress || _filterList.SelectedItem is not QuickFilter filter) return;
        _filter = filter;
        // Picking a quick filter drops the group scope, and the group list is cleared under
        // suppression so GroupChangedAsync does not react.
        _groupId = "";
        _suppress = true;
        _groupList.SelectedItem = null;
        _suppress = false;
        await ReloadAsync();
    }

    private async Task GroupChangedAsync()
    {
        if (_suppress) return;
        // Clearing the group selection only refreshes the toolbar; it neither changes the filter
        // nor reloads.
        if (_groupList.SelectedItem is not GroupNode group) { UpdateToolbar(); return; }
        _groupId = group.Id;
        // Picking a group resets the filter to All and clears the filter list selection, so the
        // group alone scopes the list.
        _filter = QuickFilter.All;
        _suppress = true;
        _filterList.SelectedItem = null;
        _suppress = false;
        await ReloadAsync();
    }

    private async Task EntryChangedAsync()
    {
        if (_suppress) return;
        // A selection change updates only the toolbar and the detail pane, so no reload is needed.
        UpdateToolbar();
        await _detail.ShowAsync(SelectedId);
    }

    // Actions -------------------------------------------------------------------

    private async Task NewAsync()
    {
        // Nothing is created while the Trash view is shown.
        if (_filter == QuickFilter.Trash) return;
        // In the SSH view, New opens a menu at the New button with the SSH import, generate and
        // migrate actions instead of the entry editor.
        if (_filter == QuickFilter.Ssh)
        {
            var ssh = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            ssh.Items.Add(MenuItem("导入 SSH 密钥…", () => ImportSshAsync()));
            ssh.Items.Add(MenuItem("生成 SSH 密钥…", () => GenerateSshAsync()));
            ssh.Items.Add(MenuItem("查看 SSH 主机和迁移密钥…", () => MigrateSshAsync()));
            ssh.ShowAt(_newButton);
            return;
        }
        // An empty id opens the editor for a new entry in the current group, with the kind mapped
        // from the current filter; the result is the saved id, or null when nothing was saved.
        var saved = await EntryEditorWindow.ShowAsync(Owner, _shell, _groups, "", _groupId, QuickFilters.KindOf(_filter));
        if (saved is not null)
        {
            // Jumping resets the filters, so the new entry shows even if the previous search or
            // filter would have hidden it.
            await JumpToAsync(saved);
            _shell.ShowStatus("已保存", StatusKind.Success);
        }
    }

    private async Task ImportSshAsync()
    {
        // The list reloads only when the dialog reports more than zero imported keys, and the
        // current selection is kept.
        if (await SshImportWindow.ShowAsync(Owner, _shell, _groupId) > 0)
            await ReloadAsync(SelectedId);
    }

    private async Task GenerateSshAsync()
    {
        var id = await SshGenerateWindow.ShowAsync(Owner, _shell, _groupId);
        if (id is not null) await JumpToAsync(id);
    }

    private async Task MigrateSshAsync()
    {
        await SshMigrateWindow.ShowAsync(Owner, _shell);
        // The list reloads after the dialog whatever its outcome.
        await ReloadAsync(SelectedId);
    }

    private async Task EditAsync()
    {
        // Entries in the Trash cannot be edited, so double-click and Enter do nothing there.
        if (_filter == QuickFilter.Trash) return;
        if (SelectedId is not { } id) { _shell.ShowStatus("请先选择一个条目。", StatusKind.Info); return; }
        // Passing the existing id with a null group and an empty kind opens the editor on the
        // stored entry.
        var saved = await EntryEditorWindow.ShowAsync(Owner, _shell, _groups, id, null, "");
        if (saved is not null)
        {
            // ApplyListAsync skips ShowAsync when the pane's CurrentId already equals the target,
            // so the pane is cleared before the reload that selects the saved entry.
            _detail.Clear();
            await ReloadAsync(saved);
            _shell.ShowStatus("已保存", StatusKind.Success);
        }
    }

    private async Task DeleteAsync()
    {
        if (SelectedId is not { } id) { _shell.ShowStatus("请先选择一个条目。", StatusKind.Info); return; }
        // Deleting from the Trash view purges the entry; elsewhere the prompt speaks of moving it
        // to the trash. The Value returned by Delete chooses between the two success messages.
        bool purge = _filter == QuickFilter.Trash;
        if (!await VaultUi.ConfirmAsync(this,
            purge ? "永久删除这个条目？这无法撤销（只有备份里还留有旧文件）。"
                : "把这个条目移入回收站？之后还可以从回收站还原。",
            "请确认", purge ? "永久删除" : "删除", warning: true)) return;
        var r = await _shell.VaultCallAsync(a => a.Delete(id));
        if (!r.Ok) { await VaultUi.ErrorAsync(this, r.Error); return; }
        _detail.Clear();
        await ReloadAsync();
        _shell.ShowStatus(r.Value ? "已永久删除" : "已移入回收站", StatusKind.Success);
    }

    private async Task RestoreEntryAsync()
    {
        if (SelectedId is not { } id) { _shell.ShowStatus("请先选择一个条目。", StatusKind.Info); return; }
        var r = await _shell.VaultCallAsync(a => a.RestoreEntry(id));
        if (!r.Ok) { await VaultUi.ErrorAsync(this, r.Error); return; }
        _detail.Clear();
        await ReloadAsync();
        _shell.ShowStatus("已还原", StatusKind.Success);
    }

    private async Task EmptyTrashAsync()
    {
        // Trash entries are counted with a separate List call using these query fields; if that
        // call fails, the count of currently loaded entries is used instead.
        var trash = await _shell.VaultCallAsync(a => a.List(new VaultQuery("", "", "", "", true, false)));
        int count = trash.Ok ? trash.Value!.Count : _entries.Count;
        // With a count of zero the method shows an info message and asks for no confirmation.
        if (count == 0)
        {
            _shell.ShowStatus("回收站已经是空的。", StatusKind.Info);
            return;
        }
        if (!await VaultUi.ConfirmAsync(this, Strings.EmptyTrashConfirm(count), "请确认", "清空回收站", warning: true))
            return;
        var r = await _shell.VaultCallAsync(a => a.EmptyTrash());
        if (!r.Ok) { await VaultUi.ErrorAsync(this, r.Error); return; }
        _detail.Clear();
        await ReloadAsync();
        // The value returned by EmptyTrash goes into the success message.
        _shell.ShowStatus(Strings.TrashEmptied(r.Value), StatusKind.Success);
    }

    // Groups ----------------------------------------------------------------------

    private Task<string?> AskGroupNameAsync(string title, string initial) =>
        Ui.PromptAsync(this, title, "分组名称：", initial, GroupNames.Normalize, "分组名不能为空，且不能超过 128 字节。", "确定");

    private async Task NewGroupAsync()
    {
        var name = await AskGroupNameAsync("新建分组", "");
        if (name is null) return;
        // New groups use the selected group as parent, or an empty parent id when no group is
        // selected.
        var parent = _groupId;
        var r = await _shell.VaultCallAsync(a => a.GroupAdd(parent, name));
        if (!r.Ok) { await VaultUi.ErrorAsync(this, r.Error); return; }
        await ReloadAsync();
    }

    private async Task RenameGroupAsync()
    {
        // Returns early when no group row is selected; the prompt validates the new name with
        // GroupNames.Normalize and returns null on cancel, which aborts the rename.
        if (_groupList.SelectedItem is not GroupNode node) return;
        var name = await AskGroupNameAsync("重命名", node.Name);
        if (name is null) return;
        var r = await _shell.VaultCallAsync(a => a.GroupRename(node.Id, name));
        if (!r.Ok) { await VaultUi.ErrorAsync(this, r.Error); return; }
        await ReloadAsync();
    }

    private async Task DeleteGroupAsync()
    {
        if (_groupList.SelectedItem is not GroupNode node) return;
        // Only empty groups can be deleted: a group with entries of its own or with any child
        // group is refused with an info box.
        if (node.Entries > 0 || _groups.Any(g => g.ParentId == node.Id))
        {
            await VaultUi.InfoAsync(this, "只能删除空分组。请先把里面的条目删除（进入回收站）。", "LorbeLia");
            return;
        }
        if (!await VaultUi.ConfirmAsync(this, "删除分组：" + node.Name + "？", "请确认", "删除分组", warning: true)) return;
        var r = await _shell.VaultCallAsync(a => a.GroupDelete(node.Id));
        if (!r.Ok) { await VaultUi.ErrorAsync(this, r.Error); return; }
        // The group scope is dropped before reloading, so the list is not filtered by a group id
        // that was just deleted, and no group row matches afterwards.
        _groupId = "";
        await ReloadAsync();
    }

    // Health / backups / import / settings ------------------------------------------

    private async Task HealthAsync()
    {
        // The health report returns an entry id to open, or null; a picked entry is revealed
        // through JumpToAsync.
        if (await HealthWindow.PickAsync(Owner, _shell) is { } id) await JumpToAsync(id);
    }

    private async Task BackupsAsync()
    {
        // The backups dialog and the import dialog each return true when the lists need a refresh,
        // and only then are the detail cleared and the lists reloaded.
        if (await BackupsWindow.ShowAsync(Owner, _shell)) { _detail.Clear(); await ReloadAsync(); }
    }

    private async Task ImportAsync()
    {
        if (await ImportWindow.ShowAsync(Owner, _shell)) { _detail.Clear(); await ReloadAsync(); }
    }

    private async Task SettingsAsync()
    {
        // Status is read back after the dialog, and when that succeeds its autolock interval is
        // copied to the detail pane and the shell.
        await VaultSettingsWindow.ShowAsync(Owner, _shell);
        var s = await _shell.VaultCallAsync(api => api.Status());
        if (s.Ok) { _detail.AutolockSeconds = s.Value!.AutolockS; _shell.VaultAutolockSeconds = s.Value.AutolockS; }
    }

    /// <summary>
    /// Icon for each quick filter; any filter not listed here, All included, falls back to the
    /// search icon.
    /// </summary>
    private static string FilterIcon(QuickFilter f) => f switch
    {
        QuickFilter.Logins => AppIcons.Of(IconKind.User),
        QuickFilter.ApiKeys => "key",
        QuickFilter.Secrets => "shield",
        QuickFilter.Notes => AppIcons.Of(IconKind.Note),
        QuickFilter.Ssh => "terminal",
        QuickFilter.Expiring => AppIcons.Of(IconKind.Alert),
        QuickFilter.Trash => AppIcons.Of(IconKind.Delete),
        _ => AppIcons.Of(IconKind.Search),
    };

    /// <summary>
    /// Adapts an async action to a menu click handler that awaits the returned task.
    /// </summary>
    private static MenuItem MenuItem(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) => await action();
        return item;
    }

    // Entry row template ------------------------------------------------------------

    private static Control EntryRowView(EntryRow row)
    {
        // Each row has three columns: a kind icon tile, the title with an optional subtitle, and
        // the badges.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 2) };
        var tile = new Border { Width = 32, Height = 32, Child = new Lumen.UI.Controls.Icon
        {
            NameKey = VaultUi.KindIcon(row.Summary.Kind),
            Size = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        } };
        tile.Classes.Add("tile");
        grid.Children.Add(tile);

        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0), Spacing = 1 };
        middle.Children.Add(new TextBlock { Text = row.Title, FontWeight = FontWeight.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
        // The subtitle line is added only when it has text, so rows without one show a single
        // line.
        if (row.Subtitle.Length > 0)
            middle.Children.Add(Ui.Text(row.Subtitle, "caption", "tertiary").With(t =>
            {
                t.TextWrapping = TextWrapping.NoWrap;
                t.TextTrimming = TextTrimming.CharacterEllipsis;
            }));
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        var badges = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        // Badges are added only for non-empty texts, in the order OTP, expiry, attachment.
        if (row.TotpBadge.Length > 0)
        {
            var totpBadge = new Lumen.UI.Controls.Badge { Content = row.TotpBadge };
            totpBadge.Classes.Add("info");
            badges.Children.Add(totpBadge);
        }
        if (row.ExpiryBadge.Length > 0)
        {
            var expiryBadge = new Lumen.UI.Controls.Badge { Content = row.ExpiryBadge };
            // The expiry badge gets the "danger" class only when ExpiryBrushArgb equals this exact
            // value; any other value gives "warning".
            expiryBadge.Classes.Add(row.ExpiryBrushArgb == 0xFFD93025u ? "danger" : "warning");
            badges.Children.Add(expiryBadge);
        }
        // Attachments are marked with a paperclip icon; the badge text itself is not shown.
        if (row.AttachBadge.Length > 0)
            badges.Children.Add(Ui.Icon("paperclip", 13));
        Grid.SetColumn(badges, 2);
        grid.Children.Add(badges);
        return grid;
    }
}
