/*
 * Hosts the unlocked vault view. A toolbar row sits above three resizable columns: quick filters
 * and an indented group list, then a search box with the entry list, then an entry detail card.
 * Selection changes, the debounced search box and every toolbar or menu action end in ReloadAsync.
 * It fetches entries and groups through the shell, drops stale results by generation number, and
 * hands off to ApplyListAsync, which filters locally, rebuilds rows, restores the selection and
 * syncs the detail pane and toolbar. The _suppress flag is raised around programmatic selection
 * and text changes so their handlers do not start further reloads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorbeLia.Windows;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>
/// 已解锁后的内嵌主界面：左侧分组，中间搜索与条目清单，右侧详情。
/// </summary>
internal sealed class VaultMainPanel : Grid
{
    /// <summary>
    /// Taken from MacController.Current when the panel is built; every vault call, status message,
    /// lock request and autolock setting goes through it.
    /// </summary>
    private readonly MacController _shell;
    /// <summary>
    /// Debounce for the search box: each keystroke restarts the 250 ms interval, so a reload
    /// happens only after typing pauses for 250 ms.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// Last successful list result for the current filter and search; ApplyListAsync narrows it
    /// further by group scope without calling the vault again.
    /// </summary>
    private IReadOnlyList<EntrySummary> _entries = Array.Empty<EntrySummary>();
    /// <summary>
    /// Group data from the last successful reload, used to build the group tree, compute group
    /// scope, feed the entry editor and check whether a group has children.
    /// </summary>
    private IReadOnlyList<GroupInfo> _groups = Array.Empty<GroupInfo>();
    private QuickFilter _filter = QuickFilter.All;
    /// <summary>
    /// Empty means no group is selected; otherwise the list is limited to this group and its
    /// descendants.
    /// </summary>
    private string _groupId = "";
    /// <summary>
    /// Incremented by each ReloadAsync and by Reset. A reload compares its captured number after
    /// its awaits and discards its results if another reload or a Reset happened meanwhile. For
    /// example, typing starts generation 5 and a filter click starts 6, so when 5 finishes it is
    /// dropped.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// True while the code itself changes selections, item sources or search text, so the
    /// SelectionChanged and TextChanged handlers return early instead of reloading.
    /// </summary>
    private bool _suppress;

    private readonly ListBox _filterList;
    private readonly ListBox _groupList;
    private readonly ListBox _entryList;
    private readonly TextBox _searchBox;
    private readonly TextBlock _countText;
    private readonly TextBlock _emptyText;
    private readonly EntryDetailPane _detail;

    private readonly Button _newButton;
    private readonly Button _editButton;
    private readonly Button _deleteButton;
    private readonly Button _restoreButton;
    private readonly Button _emptyTrashButton;
    private readonly Button _renameGroupButton;
    private readonly Button _deleteGroupButton;

    /// <summary>
    /// Raised when a reload's list call fails with the VAULT_LOCKED error code, in place of showing
    /// a status message.
    /// </summary>
    public event Action? LockedDetected;

    public VaultMainPanel()
    {
        _shell = MacController.Current;
        // ResetFilters and GroupChangedAsync pair SelectedIndex 0 with QuickFilter.All, so the
        // first item of QuickFilters.All is expected to be All.
        _filterList = new ListBox { ItemsSource = QuickFilters.All };
        _groupList = new ListBox();
        _entryList = new ListBox();
        _searchBox = new TextBox { PlaceholderText = "搜索标题、用户名、网址、备注…", MaxLength = 200 };
        _countText = DialogKit.Text("", VaultUi.MutedBrush, 12, bold: false, top: 6, bottom: 4);
        _emptyText = new TextBlock { Foreground = VaultUi.MutedBrush, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), IsVisible = false };
        _detail = new EntryDetailPane();

        _newButton = DialogKit.Btn("新建");
        _editButton = DialogKit.Btn("编辑");
        _deleteButton = DialogKit.Btn("删除");
        _restoreButton = DialogKit.Btn("还原");
        _emptyTrashButton = DialogKit.Btn("清空回收站");
        _renameGroupButton = DialogKit.Btn("重命名");
        _deleteGroupButton = DialogKit.Btn("删除分组");

        RowDefinitions = new RowDefinitions("Auto,*");

        // 工具栏
        var audit = DialogKit.Btn("健康报告");
        var backups = DialogKit.Btn("备份与恢复");
        var more = DialogKit.Btn("更多 ▾");
        var lockNow = DialogKit.Btn("立即锁定");
        var moreMenu = new MenuFlyout();
        moreMenu.Items.Add(MenuItem("导入…", () => ImportAsync()));
        moreMenu.Items.Add(MenuItem("导出…", () => ExportWindow.ShowAsync(Owner, _shell)));
        moreMenu.Items.Add(new Separator());
        moreMenu.Items.Add(MenuItem("更改主密码…", () => ChangeMasterWindow.ShowAsync(Owner, _shell)));
        moreMenu.Items.Add(MenuItem("密码库设置…", () => SettingsAsync()));
        more.Flyout = moreMenu;
        var toolbar = new WrapPanel { ItemSpacing = 6, LineSpacing = 4, Margin = new Thickness(0, 0, 0, 8) };
        foreach (Control c in new Control[] { _newButton, _editButton, _deleteButton, _restoreButton, _emptyTrashButton,
                                              Spacer(), audit, backups, more, Spacer(), lockNow })
        {
            toolbar.Children.Add(c);
        }
        Children.Add(toolbar);

        // 左栏：快捷筛选 + 分组树
        _filterList.ItemTemplate = new FuncDataTemplate<QuickFilter>((f, _) => new TextBlock { Text = QuickFilters.Label(f) });
        // Set before the SelectionChanged handlers are attached, so this initial selection does
        // not start a reload.
        _filterList.SelectedIndex = 0;
        _groupList.ItemTemplate = new FuncDataTemplate<GroupNode>((n, _) =>
        {
            // A container being recycled when the list is emptied is built with no item.
            if (n is null) return new Panel();
            // The flattened tree is shown as a flat list, indented 12 pixels per depth level.
            return new TextBlock { Text = n.Name, Margin = new Thickness(n.Depth * 12, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        });
        var groupButtons = new WrapPanel { ItemSpacing = 4, LineSpacing = 4, Margin = new Thickness(0, 0, 0, 4) };
        var addGroup = DialogKit.Btn("新建分组");
        groupButtons.Children.Add(addGroup);
        groupButtons.Children.Add(_renameGroupButton);
        groupButtons.Children.Add(_deleteGroupButton);
        var leftColumn = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
        leftColumn.Children.Add(_filterList);
        leftColumn.Children.Add(Ui.With(DialogKit.Text("分组", VaultUi.MutedBrush, bold: true, top: 14, bottom: 4), t => Grid.SetRow(t, 1)));
        leftColumn.Children.Add(Ui.With(groupButtons, g => Grid.SetRow(g, 2)));
        leftColumn.Children.Add(Ui.With(_groupList, g => Grid.SetRow(g, 3)));

        // 中栏：搜索 + 清单
        _entryList.ItemTemplate = new FuncDataTemplate<EntryRow>((row, _) => row is null ? new Panel() : EntryRowView(row));
        // With horizontal scrolling off, rows are bounded by the list width, which makes the title
        // and subtitle ellipsis trimming take effect.
        ScrollViewer.SetHorizontalScrollBarVisibility(_entryList, ScrollBarVisibility.Disabled);
        var middle = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        middle.Children.Add(_searchBox);
        middle.Children.Add(Ui.With(_countText, t => Grid.SetRow(t, 1)));
        middle.Children.Add(Ui.With(_entryList, l => Grid.SetRow(l, 2)));
        // Shares row 2 with the entry list and overlays it; ApplyListAsync shows it only when
        // there are no rows.
        middle.Children.Add(Ui.With(_emptyText, t => Grid.SetRow(t, 2)));

        var rightCard = new Border { BorderBrush = VaultUi.Brush(0x40808080), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = _detail };

        // 三栏
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("150,6,250,6,*") };
        split.ColumnDefinitions[0].MinWidth = 110;
        split.ColumnDefinitions[2].MinWidth = 180;
        split.ColumnDefinitions[4].MinWidth = 220;
        split.Children.Add(leftColumn);
        split.Children.Add(Ui.With(new GridSplitter { Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Columns }, s => Grid.SetColumn(s, 1)));
        split.Children.Add(Ui.With(middle, m => Grid.SetColumn(m, 2)));
        split.Children.Add(Ui.With(new GridSplitter { Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Columns }, s => Grid.SetColumn(s, 3)));
        split.Children.Add(Ui.With(rightCard, r => Grid.SetColumn(r, 4)));
        Grid.SetRow(split, 1);
        Children.Add(split);

        _newButton.Click += async (_, _) => await NewAsync();
        _editButton.Click += async (_, _) => await EditAsync();
        _deleteButton.Click += async (_, _) => await DeleteAsync();
        _restoreButton.Click += async (_, _) => await RestoreEntryAsync();
        _emptyTrashButton.Click += async (_, _) => await EmptyTrashAsync();
        audit.Click += async (_, _) => await HealthAsync();
        backups.Click += async (_, _) => await BackupsAsync();
        lockNow.Click += async (_, _) => await _shell.LockVaultAsync();
        addGroup.Click += async (_, _) => await NewGroupAsync();
        _renameGroupButton.Click += async (_, _) => await RenameGroupAsync();
        _deleteGroupButton.Click += async (_, _) => await DeleteGroupAsync();

        _filterList.SelectionChanged += async (_, _) => await FilterChangedAsync();
        _groupList.SelectionChanged += async (_, _) => await GroupChangedAsync();
        _entryList.SelectionChanged += async (_, _) => await EntryChangedAsync();
        // Double-clicking a row edits it; EditAsync itself ignores this while viewing the trash.
        _entryList.DoubleTapped += async (_, _) => await EditAsync();
        // Programmatic clears of the search text happen under _suppress, so they do not schedule a
        // reload.
        _searchBox.TextChanged += (_, _) => { if (_suppress) return; _searchTimer.Stop(); _searchTimer.Start(); };
        // Stopping first makes the timer one-shot per pause in typing.
        _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await ReloadAsync(); };
        // Edits made inside the detail pane refresh the list; the reload task is discarded rather
        // than awaited.
        _detail.DataChanged += () => _ = ReloadAsync();

        // 活动计时：任何交互都记一次
        AddHandler(PointerMovedEvent, (_, _) => NoteActivity(), RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerPressedEvent, (_, _) => NoteActivity(), RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(KeyDownEvent, (_, _) => NoteActivity(), RoutingStrategies.Tunnel, handledEventsToo: true);

        // Initial state: All filter and no selection, so Restore and Empty trash are hidden and
        // Edit and Delete follow ToolbarState for no selection.
        UpdateToolbar();
    }

    /// <summary>
    /// Fixed 12 px gap that splits the toolbar buttons into visual groups.
    /// </summary>
    private static Control Spacer() => new Border { Width = 12 };

    private static MenuItem MenuItem(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) => await action();
        return item;
    }

    /// <summary>
    /// Builds one list row: glyph on the left, title with an optional muted subtitle in the middle,
    /// and right-aligned badges. Any badge whose text is empty is left out.
    /// </summary>
    private static Control EntryRowView(EntryRow row)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(2, 3) };
        grid.Children.Add(new TextBlock { Text = row.Glyph, FontSize = 18, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = row.Title, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (row.Subtitle.Length > 0)
        {
            titles.Children.Add(new TextBlock { Text = row.Subtitle, Foreground = VaultUi.MutedBrush,
                FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
        }
        Grid.SetColumn(titles, 1);
        grid.Children.Add(titles);

        var badges = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(6, 0, 0, 0) };
        if (row.TotpBadge.Length > 0) badges.Children.Add(new TextBlock { Text = row.TotpBadge, Foreground = VaultUi.LinkBrush, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right });
        // The expiry badge colour comes from the row's own ARGB value.
        if (row.ExpiryBadge.Length > 0) badges.Children.Add(new TextBlock { Text = row.ExpiryBadge, Foreground = VaultUi.Brush(row.ExpiryBrushArgb), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right });
        if (row.AttachBadge.Length > 0) badges.Children.Add(new TextBlock { Text = row.AttachBadge, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(badges, 2);
        grid.Children.Add(badges);
        return grid;
    }

    /// <summary>
    /// May be null when the panel is not in a window; AskGroupNameAsync gives up in that case.
    /// </summary>
    private Window? Owner => VaultUi.OwnerOf(this);

    /// <summary>
    /// Reports activity both to the detail pane and to the shell.
    /// </summary>
    private void NoteActivity()
    {
        _detail.MarkActivity();
        _shell.NoteVaultActivity();
    }

    /// <summary>
    /// Called after unlock. It passes the vault's autolock seconds to both the detail pane and the
    /// shell, and resets filters before the first load so that load uses the All filter and an
    /// empty search.
    /// </summary>
    public async Task OnUnlockedAsync(VaultStatus status)
    {
        _detail.AutolockSeconds = status.AutolockS;
        _shell.VaultAutolockSeconds = status.AutolockS;
        ResetFilters();
        await ReloadAsync();
    }

    public void OnShown() { _detail.OnShown(); }

    public void OnHidden() { _detail.OnHidden(); }

    /// <summary>
    /// Called on lock. Bumping the generation first makes any reload still in flight discard its
    /// results, and stopping the timer cancels a pending search reload.
    /// </summary>
    public void Reset()
    {
        _loadGeneration++;
        _searchTimer.Stop();
        _detail.Clear();
        _entries = Array.Empty<EntrySummary>();
        _groups = Array.Empty<GroupInfo>();
        // Suppressed so that clearing the lists and the search text does not fire handlers that
        // would reload.
        _suppress = true;
        _entryList.ItemsSource = null;
        _groupList.ItemsSource = null;
        _searchBox.Text = "";
        _suppress = false;
        ResetFilters();
        _countText.Text = "";
        _emptyText.IsVisible = false;
        UpdateToolbar();
    }

    /// <summary>
    /// Returns to the All filter, no group and empty search without reloading; callers follow it
    /// with ReloadAsync.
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
    /// The search text is normalized on every read, so the vault query and the local filter use the
    /// same form.
    /// </summary>
    private string SearchText => SearchInput.Normalize(_searchBox.Text);

    /// <summary>
    /// Both vault calls start before either is awaited, so they run at the same time. If the list
    /// call fails, the UI is left unchanged. If only the groups call fails, the previous groups
    /// stay in place.
    /// </summary>
    public async Task ReloadAsync(string? selectId = null)
    {
        int gen = ++_loadGeneration;
        VaultQuery query = QuickFilters.ToQuery(_filter, SearchText);
        Task<VaultResult<IReadOnlyList<EntrySummary>>> listTask =
            _shell.VaultCallAsync(a => a.List(query));
        Task<VaultResult<IReadOnlyList<GroupInfo>>> groupsTask = _shell.VaultCallAsync(a => a.Groups());
        VaultResult<IReadOnlyList<EntrySummary>> list = await listTask;
        VaultResult<IReadOnlyList<GroupInfo>> groups = await groupsTask;
        if (gen != _loadGeneration) return;

        if (!list.Ok)
        {
            if (list.ErrorCode == "VAULT_LOCKED") LockedDetected?.Invoke();
            else _shell.ShowStatus(list.Error ?? "密码库操作失败。");
            return;
        }
        _entries = list.Value!;
        if (groups.Ok)
        {
            _groups = groups.Value!;
            _suppress = true;
            IReadOnlyList<GroupNode> nodes = GroupTree.Flatten(_groups);
            _groupList.ItemsSource = nodes;
            // After the item source is replaced, the group is reselected by id. If no node
            // matches, the selection becomes null while _groupId keeps its value.
            _groupList.SelectedItem = nodes.FirstOrDefault(n => n.Id == _groupId);
            _suppress = false;
        }
        // Without an explicit id, the entry currently shown in the detail pane stays selected
        // across the reload.
        await ApplyListAsync(selectId ?? _detail.CurrentId);
    }

    /// <summary>
    /// Reapplies the filter, group scope and search to the cached list. One 'now' value serves both
    /// the filtering and the row badges, so they agree. The matched row is selected and scrolled
    /// into view, and the counters and empty message are updated. The detail pane is cleared when
    /// nothing matches.
    /// </summary>
    private async Task ApplyListAsync(string? selectId)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        ISet<string>? groupScope = _groupId.Length == 0 ? null : GroupTree.WithDescendants(_groups, _groupId);
        IReadOnlyList<EntrySummary> filtered = QuickFilters.Apply(_entries, _filter, groupScope, SearchText, now);

        IReadOnlyList<EntryRow> rows = EntryRow.From(filtered, now);
        _suppress = true;
        _entryList.ItemsSource = rows;
        // Null when no id was requested or the requested entry is not among the filtered rows.
        EntryRow? matched = selectId == null ? null : rows.FirstOrDefault(r => r.Id == selectId);
        _entryList.SelectedItem = matched;
        _suppress = false;
        if (matched != null) _entryList.ScrollIntoView(matched);

        _countText.Text = ListTexts.Count(rows.Count);
        _emptyText.Text = ListTexts.Empty(_filter, SearchText.Length > 0);
        _emptyText.IsVisible = rows.Count == 0;

        UpdateToolbar();
        // The pane is asked to show an entry only when it differs from what it already shows.
        if (matched == null) await _detail.ShowAsync(null);
        else if (_detail.CurrentId != matched.Id) await _detail.ShowAsync(matched.Id);
    }

    private string? SelectedId => (_entryList.SelectedItem as EntryRow)?.Id;

    /// <summary>
    /// Restore and Empty trash appear only in the trash view, and New is disabled there. Rename and
    /// Delete group need a group selected in the list.
    /// </summary>
    private void UpdateToolbar()
    {
        ToolbarState state = ToolbarState.For(_filter, SelectedId != null);
        _editButton.IsEnabled = state.CanEdit;
        _deleteButton.IsEnabled = state.CanDelete;
        _deleteButton.Content = state.DeleteLabel;
        _restoreButton.IsEnabled = state.CanRestore;
        _restoreButton.IsVisible = _filter == QuickFilter.Trash;
        _emptyTrashButton.IsVisible = _filter == QuickFilter.Trash;
        _emptyTrashButton.IsEnabled = state.CanEmptyTrash;
        _newButton.IsEnabled = _filter != QuickFilter.Trash;

        bool haveGroup = _groupList.SelectedItem is GroupNode;
        _renameGroupButton.IsEnabled = haveGroup;
        _deleteGroupButton.IsEnabled = haveGroup;
    }

    /// <summary>
    /// Clears filters and search before reloading so the target entry is not hidden by the current
    /// view, then asks for it to be selected.
    /// </summary>
    public async Task JumpToAsync(string id)
    {
        ResetFilters();
        await ReloadAsync(id);
    }

    // ---------- 选择变化 ----------

    private async Task FilterChangedAsync()
    {
        // A quick filter and a group selection are exclusive: choosing a filter clears the group.
        if (_suppress || _filterList.SelectedItem is not QuickFilter f) return;
        _filter = f;
        _groupId = "";
        _suppress = true;
        _groupList.SelectedItem = null;
        _suppress = false;
        await ReloadAsync();
    }

    /// <summary>
    /// Clearing the group selection only refreshes the toolbar. Choosing a group switches the
    /// filter back to All and reloads.
    /// </summary>
    private async Task GroupChangedAsync()
    {
        if (_suppress) return;
        if (_groupList.SelectedItem is not GroupNode node)
        {
            UpdateToolbar();
            return;
        }
        _groupId = node.Id;
        _filter = QuickFilter.All;
        _suppress = true;
        _filterList.SelectedIndex = 0;
        _suppress = false;
        await ReloadAsync();
    }

    private async Task EntryChangedAsync()
    {
        if (_suppress) return;
        UpdateToolbar();
        await _detail.ShowAsync(SelectedId);
    }

    // ---------- 条目操作 ----------

    private async Task NewAsync()
    {
        // A new entry defaults to the current group and to the kind implied by the current filter.
        if (_filter == QuickFilter.Trash) return;
        string? id = await EntryEditorWindow.ShowAsync(Owner, _shell, _groups, editId: "", defaultGroupId: _groupId, defaultKind: QuickFilters.KindOf(_filter));
        if (id == null) return;
        await JumpToAsync(id);
        _shell.ShowStatus("已保存");
    }

    private async Task EditAsync()
    {
        if (_filter == QuickFilter.Trash) return;
        string? id = SelectedId;
        if (id == null) { _shell.ShowStatus("请先选择一个条目。"); return; }
        // An edit passes empty defaults. The detail pane is cleared before reloading, and
        // ApplyListAsync calls ShowAsync only when the pane's CurrentId differs from the match.
        string? saved = await EntryEditorWindow.ShowAsync(Owner, _shell, _groups, editId: id, defaultGroupId: "", defaultKind: "");
        if (saved == null) return;
        _detail.Clear();
        await ReloadAsync(saved);
        _shell.ShowStatus("已保存");
    }

    private async Task DeleteAsync()
    {
        string? id = SelectedId;
        if (id == null) { _shell.ShowStatus("请先选择一个条目。"); return; }
        // In the trash view the delete is permanent, and the confirmation is styled as a warning.
        // The boolean result chooses the status text.
        bool permanent = _filter == QuickFilter.Trash;
        bool ok = await VaultUi.ConfirmAsync(this,
            permanent ? "永久删除这个条目？这无法撤销（只有备份里还留有旧文件）。" : "把这个条目移入回收站？之后还可以从回收站还原。",
            "LorbeLia", permanent ? "永久删除" : "删除", warning: permanent);
        if (!ok) return;
        VaultResult<bool> result = await _shell.VaultCallAsync(a => a.Delete(id));
        if (!result.Ok) { await VaultUi.ErrorAsync(this, result.Error, "LorbeLia"); return; }
        _detail.Clear();
        await ReloadAsync();
        _shell.ShowStatus(result.Value ? "已永久删除" : "已移入回收站");
    }

    private async Task RestoreEntryAsync()
    {
        string? id = SelectedId;
        if (id == null) { _shell.ShowStatus("请先选择一个条目。"); return; }
        VaultResult<bool> result = await _shell.VaultCallAsync(a => a.RestoreEntry(id));
        if (!result.Ok) { await VaultUi.ErrorAsync(this, result.Error, "LorbeLia"); return; }
        _detail.Clear();
        await ReloadAsync();
        _shell.ShowStatus("已还原");
    }

    private async Task EmptyTrashAsync()
    {
        // Counts the trash with a separate list call so the confirmation can state a number. If
        // that call fails, the current list size is used instead, and a count of zero stops before
        // asking.
        VaultResult<IReadOnlyList<EntrySummary>> trash = await _shell.VaultCallAsync(
            a => a.List(new VaultQuery("", "", "", "", true, false)));
        int count = trash.Ok ? trash.Value!.Count : _entries.Count;
        if (count == 0) { _shell.ShowStatus("回收站已经是空的。"); return; }
        bool ok = await VaultUi.ConfirmAsync(this, Strings.EmptyTrashConfirm(count), "LorbeLia",
            "清空回收站", warning: true);
        if (!ok) return;
        VaultResult<int> result = await _shell.VaultCallAsync(a => a.EmptyTrash());
        if (!result.Ok) { await VaultUi.ErrorAsync(this, result.Error, "LorbeLia"); return; }
        _detail.Clear();
        await ReloadAsync();
        _shell.ShowStatus(Strings.TrashEmptied(result.Value));
    }

    // ---------- 分组操作 ----------

    private async Task<string?> AskGroupNameAsync(string title, string initial)
    {
        Window? window = Owner;
        if (window == null) return null;
        string value = initial;
        while (true)
        {
            string? input = await Ui.PromptAsync(window, title, "分组名称：", value);
            if (input == null) return null;
            string? normalized = GroupNames.Normalize(input);
            if (normalized != null) return normalized;
            value = input;
        }
    }

    private async Task NewGroupAsync()
    {
        string? name = await AskGroupNameAsync("新建分组", "");
        if (name == null) return;
        // The new group's parent is the current _groupId, which is empty when no group is
        // selected.
        string parent = _groupId;
        VaultResult<string> result = await _shell.VaultCallAsync(a => a.GroupAdd(parent, name));
        if (!result.Ok) { await VaultUi.ErrorAsync(this, result.Error, "LorbeLia"); return; }
        await ReloadAsync();
    }

    private async Task RenameGroupAsync()
    {
        if (_groupList.SelectedItem is not GroupNode node) return;
        string? name = await AskGroupNameAsync("重命名", node.Name);
        if (name == null) return;
        VaultResult<bool> result = await _shell.VaultCallAsync(a => a.GroupRename(node.Id, name));
        if (!result.Ok) { await VaultUi.ErrorAsync(this, result.Error, "LorbeLia"); return; }
        await ReloadAsync();
    }

    private async Task DeleteGroupAsync()
    {
        if (_groupList.SelectedItem is not GroupNode node) return;
        // Only groups with no entries and no child groups can be deleted; anything else gets an
        // explanation instead.
        if (node.Entries > 0 || _groups.Any(g => g.ParentId == node.Id))
        {
            await VaultUi.InfoAsync(this, "只能删除空分组。请先把里面的条目删除（进入回收站）。", "LorbeLia");
            return;
        }
        bool ok = await VaultUi.ConfirmAsync(this, "删除分组：" + node.Name + "？", "LorbeLia", "删除分组", warning: false);
        if (!ok) return;
        VaultResult<bool> result = await _shell.VaultCallAsync(a => a.GroupDelete(node.Id));
        if (!result.Ok) { await VaultUi.ErrorAsync(this, result.Error, "LorbeLia"); return; }
        // Cleared before reloading so the deleted group is no longer used for scope or
        // reselection.
        _groupId = "";
        await ReloadAsync();
    }

    // ---------- 打开子窗口 ----------

    private async Task HealthAsync()
    {
        // The health report can return an entry id, which is then opened through JumpToAsync.
        string? target = await HealthWindow.PickAsync(Owner, _shell);
        if (target != null) await JumpToAsync(target);
    }

    private async Task BackupsAsync()
    {
        // The list is reloaded only when the backups window reports a change.
        bool changed = await BackupsWindow.ShowAsync(Owner, _shell);
        if (!changed) return;
        _detail.Clear();
        await ReloadAsync();
    }

    private async Task ImportAsync()
    {
        bool imported = await ImportWindow.ShowAsync(Owner, _shell);
        if (!imported) return;
        _detail.Clear();
        await ReloadAsync();
    }

    private async Task SettingsAsync()
    {
        // After the settings window closes, the status is read again and the autolock seconds are
        // passed to the detail pane and the shell, whether or not anything was saved.
        await VaultSettingsWindow.ShowAsync(Owner, _shell);
        VaultResult<VaultStatus> status = await _shell.VaultCallAsync(a => a.Status());
        if (status.Ok)
        {
            _detail.AutolockSeconds = status.Value!.AutolockS;
            _shell.VaultAutolockSeconds = status.Value.AutolockS;
        }
    }
}
