/*
 * Builds a modal form for creating or editing one vault entry and returns the saved entry's id.
 * ShowAsync either fills the form with a default draft or, when editing, loads the entry once the
 * window has opened. Fill pushes a draft into the controls and snapshots it. Collect reads the
 * controls back into a draft, which drives section visibility, the unsaved-changes check and
 * saving. Password edits trigger a debounced strength check, and closing asks before discarding
 * changes. Secret fields are wiped when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>
/// 条目编辑窗体：按条目类型显示相应字段、强度条、密码生成、自定义字段、
/// 保存前校验，以及有未保存修改时的关闭确认。
/// </summary>
internal sealed class EntryEditorWindow : Window
{
    /// <summary>
    /// The 12-unit top margin separates each labelled field from the control above it.
    /// </summary>
    private static TextBlock Label(string text)
    {
        return new TextBlock { Text = text, Margin = new Thickness(0, 12, 0, 4) };
    }

    /// <summary>
    /// Wraps a label and its controls in one panel, so UpdateSections can show or hide the whole
    /// field with a single IsVisible.
    /// </summary>
    private static StackPanel Section(params Control[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    private readonly MacController _shell;
    /// <summary>
    /// Lists the custom-field rows in the same order as their lines in _fieldsPanel; Collect reads
    /// the rows from here, so adding and removing a row must update both.
    /// </summary>
    private readonly List<FieldRow> _rows = new();
    /// <summary>
    /// Each password keystroke restarts this timer, so the strength request goes out only after 250
    /// ms without typing.
    /// </summary>
    private readonly DispatcherTimer _strengthTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly string _editId;
    private readonly IReadOnlyList<GroupNode> _groupChoices;
    /// <summary>
    /// The snapshot taken at the end of Fill; IsDirty and the group-change check in SaveAsync
    /// compare against it.
    /// </summary>
    private EntryDraft _original = new();
    /// <summary>
    /// The raw stored expiry value, so Collect can keep it unchanged when the picked day still
    /// matches it.
    /// </summary>
    private long _originalExpiry;
    /// <summary>
    /// Increases on every strength request, so a slower, older reply cannot overwrite a newer one.
    /// </summary>
    private int _strengthGeneration;
    /// <summary>
    /// True while an existing entry is being read; it blocks saving and makes IsDirty report false.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set after a successful save, a failed load or the Track callback, so OnClosing closes
    /// without prompting.
    /// </summary>
    private bool _saved;
    private bool _discardConfirmed;
    /// <summary>
    /// False while Fill is setting the controls, so kind-box selection changes do not rebuild the
    /// sections halfway through a fill.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Stays null unless a save succeeds; ShowAsync returns this value.
    /// </summary>
    private string? _savedId;

    private readonly StackPanel _form;
    private readonly ComboBox _kindBox;
    private readonly ComboBox _groupBox;
    private readonly TextBox _titleBox;
    private readonly TextBox _userBox;
    private readonly SecretBox _pwdBox;
    private readonly StrengthBar _pwdStrength;
    private readonly TextBox _urlBox;
    private readonly SecretBox _totpBox;
    private readonly CalendarDatePicker _expiryPicker;
    private readonly TextBox _tagsBox;
    private readonly TextBox _notesBox;
    private readonly StackPanel _fieldsPanel;
    private readonly WrapPanel _suggestionPanel;
    private readonly TextBlock _pwdLabel;
    private readonly TextBlock _urlLabel;
    private readonly TextBlock _errorText;
    private readonly TextBlock _warnText;
    private readonly TextBlock _loadingText;
    private readonly Button _saveButton;
    private readonly StackPanel _userSection;
    private readonly StackPanel _pwdSection;
    private readonly StackPanel _urlSection;
    private readonly StackPanel _totpSection;
    private readonly StackPanel _expirySection;
    private readonly StackPanel _tagsSection;
    private readonly StackPanel _notesSection;
    private readonly StackPanel _fieldsSection;

    /// <summary>
    /// Builds every control and adds the sections in display order, then wires the handlers and
    /// sets _ready last. The kind box has no selection until Fill runs, so the window is only
    /// usable through ShowAsync.
    /// </summary>
    private EntryEditorWindow(MacController shell, IReadOnlyList<GroupInfo> groups, string editId)
    {
        _shell = shell;
        _editId = editId;
        _groupChoices = GroupTree.Choices(groups);

        Title = "新建条目";
        Width = 560;
        Height = 720;
        MinWidth = 480;
        MinHeight = 460;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _form = new StackPanel { Margin = new Thickness(18, 14, 18, 8) };

        // Each kind is shown as its template glyph followed by its label.
        _kindBox = new ComboBox
        {
            ItemsSource = EntryKinds.All,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<string>((k, _) =>
                new TextBlock { Text = KindTemplate.For(k!).Glyph + "  " + KindTemplate.For(k!).Label }),
        };
        _groupBox = new ComboBox
        {
            ItemsSource = _groupChoices,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            // The box builds its template with no item while the window loads.
            ItemTemplate = new FuncDataTemplate<GroupNode>((n, _) => n is null ? new Panel() :
                new TextBlock { Text = n.Name, Margin = new Thickness(n.Depth * 12, 0, 0, 0) }),
        };
        // The kind column is a fixed 170 units wide, and the group box takes the remaining width.
        var topRow = new Grid { ColumnDefinitions = new ColumnDefinitions("170,*") };
        topRow.Children.Add(Ui.With(Section(new TextBlock { Text = "类型", Margin = new Thickness(0, 0, 0, 4) }, _kindBox),
            s => s.Margin = new Thickness(0, 0, 12, 0)));
        topRow.Children.Add(Ui.With(Section(new TextBlock { Text = "分组", Margin = new Thickness(0, 0, 0, 4) }, _groupBox),
            s => Grid.SetColumn(s, 1)));
        _form.Children.Add(topRow);

        _form.Children.Add(Label("标题"));
        _titleBox = new TextBox { MaxLength = 2000 };
        _form.Children.Add(_titleBox);

        _userBox = new TextBox();
        _userSection = Section(Label("用户名"), _userBox);

        _pwdLabel = Label("密码");
        _pwdBox = new SecretBox();
        _pwdStrength = new StrengthBar { Margin = new Thickness(0, 6, 0, 0) };
        var generateButton = new Button
        {
            Content = "生成…",
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var pwdRow = new DockPanel();
        DockPanel.SetDock(generateButton, Dock.Right);
        pwdRow.Children.Add(generateButton);
        pwdRow.Children.Add(_pwdBox);
        _pwdSection = Section(_pwdLabel, pwdRow, _pwdStrength);

        _urlLabel = Label("网址");
        _urlBox = new TextBox();
        _urlSection = Section(_urlLabel, _urlBox);

        _totpBox = new SecretBox();
        _totpSection = Section(Label("一次性验证码（TOTP）"), _totpBox);

        _expiryPicker = new CalendarDatePicker { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        _expirySection = Section(Label("到期日期"), _expiryPicker);

        _tagsBox = new TextBox();
        _tagsSection = Section(Label("标签（用逗号分隔）"), _tagsBox);

        _notesBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 90,
            MaxHeight = 260,
            IsUndoEnabled = false,
        };
        _notesSection = Section(Label("备注"), _notesBox);

        _fieldsPanel = new StackPanel { Spacing = 4 };
        _suggestionPanel = new WrapPanel
        {
            ItemSpacing = 4,
            LineSpacing = 4,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var addFieldButton = new Button
        {
            Content = "添加字段",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _fieldsSection = Section(
            new TextBlock { Text = "自定义字段", Margin = new Thickness(0, 14, 0, 4), FontWeight = FontWeight.SemiBold },
            _fieldsPanel,
            _suggestionPanel,
            addFieldButton);

        // The order of this array is the order of the sections on screen, below the title.
        foreach (var section in new[]
        {
            _userSection, _pwdSection, _urlSection, _totpSection, _expirySection,
            _tagsSection, _notesSection, _fieldsSection,
        })
        {
            _form.Children.Add(section);
        }

        // Both texts start empty; SaveAsync fills them with validation errors and warnings, one
        // message per line.
        _errorText = DialogKit.Text("", VaultUi.ErrorBrush, topMargin: 14);
        _warnText = DialogKit.Text("", VaultUi.WarnBrush, topMargin: 4);
        _form.Children.Add(_errorText);
        _form.Children.Add(_warnText);

        _loadingText = new TextBlock { Text = "正在读取条目…", Foreground = VaultUi.MutedBrush, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        _saveButton = new Button { Content = "保存", MinWidth = 90, IsDefault = true };
        var cancelButton = new Button { Content = "取消", MinWidth = 90 };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancelButton, _saveButton },
        };
        var footer = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(_loadingText);

        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        root.Children.Add(new ScrollViewer { Content = _form });
        root.Children.Add(Ui.With(new Border
        {
            Padding = new Thickness(18, 10),
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = VaultUi.Brush(0x40808080),
            Child = footer,
        }, b => Grid.SetRow(b, 1)));
        Content = root;

        shell.ProtectDialog(this);
        // When this callback runs, _saved is set first so the close goes through without the
        // discard prompt.
        VaultUi.Track(this, () =>
        {
            _saved = true;
            Close();
        });
        DialogKit.WireActivity(this, shell, true);

        // Re-evaluates which sections are visible whenever the user changes the kind.
        _kindBox.SelectionChanged += (_, _) =>
        {
            if (_ready)
            {
                UpdateSections();
            }
        };
        _pwdBox.TextChanged += () =>
        {
            _strengthTimer.Stop();
            _strengthTimer.Start();
        };
        // Stopping the timer first makes it fire once per pause in typing instead of repeating.
        _strengthTimer.Tick += async (_, _) =>
        {
            _strengthTimer.Stop();
            await UpdateStrengthAsync();
        };
        generateButton.Click += async (_, _) =>
        {
            // A null result means the generator was cancelled, and the current password is kept.
            var generated = await PasswordGeneratorWindow.AskAsync(this, _shell);
            if (generated != null)
            {
                _pwdBox.Text = generated;
            }
        };
        addFieldButton.Click += (_, _) => AddFieldRow(new DraftField());
        _saveButton.Click += async (_, _) => await SaveAsync();
        cancelButton.Click += (_, _) => Close();
        Closing += OnClosing;
        // Stops any pending strength check, then clears the secret controls once the window is
        // gone.
        Closed += (_, _) =>
        {
            _strengthTimer.Stop();
            WipeSecrets();
        };
        _ready = true;
    }

    /// <summary>打开编辑器窗体；返回保存的条目 id，取消则返回 null。</summary>
    public static async Task<string?> ShowAsync(Window owner, MacController shell,
        IReadOnlyList<GroupInfo> groups, string editId, string defaultGroupId, string defaultKind)
    {
        // For a new entry, a kind that cannot be created falls back to "login". For an edit, the
        // form stays disabled and the load starts only after the window opens.
        var window = new EntryEditorWindow(shell, groups, editId);
        if (editId.Length == 0)
        {
            window.Fill(new EntryDraft
            {
                Kind = EntryKinds.IsCreatable(defaultKind) ? defaultKind : "login",
                GroupId = defaultGroupId,
            });
        }
        else
        {
            window.Title = "编辑条目";
            window.SetLoading(true);
            window.Opened += async (_, _) => await window.LoadAsync();
        }
        await VaultUi.ShowModalAsync(window, owner);
        // Null when the dialog closed without a successful save.
        return window._savedId;
    }

    /// <summary>
    /// Disables the whole form and the save button and shows the loading note while loading is
    /// true.
    /// </summary>
    private void SetLoading(bool loading)
    {
        _loading = loading;
        _form.IsEnabled = !loading;
        _saveButton.IsEnabled = !loading;
        _loadingText.IsVisible = loading;
    }

    /// <summary>
    /// On a failed load, _saved is set before closing so no discard prompt appears. On success, the
    /// form is filled and only then enabled.
    /// </summary>
    private async Task LoadAsync()
    {
        var gotten = await _shell.VaultCallAsync(api => EntryDraftLoader.Load(api, _editId));
        if (!gotten.Ok)
        {
            _saved = true;
            await VaultUi.ErrorAsync(this, gotten.Error, "LorbeLia");
            Close();
            return;
        }
        Fill(gotten.Value!);
        SetLoading(false);
    }

    /// <summary>
    /// The kind is normalized first. A kind that cannot be created is appended to the choices so it
    /// can still be displayed, and the kind box is locked for it. The group falls back to the first
    /// choice when the draft's group is not found. _original is taken from the controls after they
    /// are set, so a freshly filled form is never dirty. The strength check is started without
    /// awaiting it.
    /// </summary>
    private void Fill(EntryDraft d)
    {
        _ready = false;
        _originalExpiry = d.ExpiresAt;
        _titleBox.Text = d.Title;
        _userBox.Text = d.Username;
        _pwdBox.Text = d.Password;
        _urlBox.Text = d.Url;
        _totpBox.Text = d.Totp;
        _notesBox.Text = d.Notes;
        _tagsBox.Text = d.TagsText;
        _expiryPicker.SelectedDate = ExpiryDates.ToDate(d.ExpiresAt);
        _fieldsPanel.Children.Clear();
        _rows.Clear();
        foreach (var f in d.Fields)
        {
            AddFieldRow(f);
        }

        var kind = EntryKinds.Normalize(d.Kind);
        _kindBox.ItemsSource = EntryKinds.IsCreatable(kind)
            ? EntryKinds.All
            : EntryKinds.All.Append(kind).ToList();
        _kindBox.SelectedItem = kind;
        _kindBox.IsEnabled = EntryKinds.IsCreatable(kind);

        _groupBox.SelectedItem = _groupChoices.FirstOrDefault(g => g.Id == d.GroupId) ?? _groupChoices.FirstOrDefault();
        _ready = true;
        _original = Collect();
        UpdateSections();
        UpdateStrengthAsync();
    }

    /// <summary>
    /// Custom rows whose trimmed name is empty and whose value is empty are dropped. For example,
    /// name "  " with value "" is omitted, while name "" with value "x" is kept.
    /// </summary>
    private EntryDraft Collect()
    {
        var draft = new EntryDraft
        {
            Id = _editId,
            GroupId = (_groupBox.SelectedItem as GroupNode)?.Id ?? "",
            Kind = _kindBox.SelectedItem as string ?? "login",
            Title = _titleBox.Text ?? "",
            Username = _userBox.Text ?? "",
            Password = _pwdBox.Text,
            Url = _urlBox.Text ?? "",
            Totp = _totpBox.Text,
            Notes = _notesBox.Text ?? "",
            TagsText = _tagsBox.Text ?? "",
            Fields = _rows.Select(r => r.ToDraft()).Where(f => f.Name.Trim().Length > 0 || f.Value.Length > 0).ToList(),
        };
        // No picked date gives 0. If the picked day equals the day of the original expiry, the
        // exact original value is kept; otherwise the date is converted with FromDate.
        var date = _expiryPicker.SelectedDate;
        draft.ExpiresAt = date.HasValue
            ? ((_originalExpiry > 0 && ExpiryDates.ToDate(_originalExpiry) == date.Value.Date)
                ? _originalExpiry
                : ExpiryDates.FromDate(date))
            : 0;
        return draft;
    }

    /// <summary>
    /// Compares the current form content with the snapshot taken in Fill.
    /// </summary>
    private bool IsDirty()
    {
        return !_loading && !Collect().SameContentAs(_original);
    }

    /// <summary>
    /// Empties the password, the TOTP, every custom value and the notes, and drops the snapshot
    /// that held copies of them.
    /// </summary>
    private void WipeSecrets()
    {
        _pwdBox.Clear();
        _totpBox.Clear();
        foreach (var row in _rows)
        {
            row.Value.Clear();
        }
        _notesBox.Text = "";
        _original = new EntryDraft();
    }

    /// <summary>
    /// Visibility is computed from the whole collected draft, not from the kind alone. The labels
    /// and the suggestion chips come from the kind's template, and the chips are rebuilt on every
    /// call.
    /// </summary>
    private void UpdateSections()
    {
        var d = Collect();
        var tpl = KindTemplate.For(d.Kind);
        var vis = FormVisibility.For(d);

        _userSection.IsVisible = vis.Username;
        _pwdSection.IsVisible = vis.Password;
        _urlSection.IsVisible = vis.Url;
        _totpSection.IsVisible = vis.Totp;
        _expirySection.IsVisible = vis.Expiry;
        _tagsSection.IsVisible = vis.Tags;
        _notesSection.IsVisible = vis.Notes;
        _fieldsSection.IsVisible = vis.CustomFields;

        _pwdLabel.Text = tpl.PasswordLabel;
        _urlLabel.Text = tpl.UrlLabel;

        _suggestionPanel.Children.Clear();
        if (tpl.FieldSuggestions.Count > 0)
        {
            _suggestionPanel.Children.Add(new TextBlock
            {
                Text = "常用字段：",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = VaultUi.MutedBrush,
            });
            foreach (var suggestion in tpl.FieldSuggestions)
            {
                var chip = new Button { Content = suggestion };
                chip.Click += (_, _) =>
                {
                    // A chip adds a row only when no existing row has the same trimmed name,
                    // ignoring case. For example, an existing row named "PIN " blocks the chip
                    // "pin".
                    if (!_rows.Any(r => string.Equals((r.Name.Text ?? "").Trim(), suggestion, StringComparison.OrdinalIgnoreCase)))
                    {
                        AddFieldRow(new DraftField { Name = suggestion });
                    }
                };
                _suggestionPanel.Children.Add(chip);
            }
        }
    }

    /// <summary>
    /// Both right-docked controls are added before the name, so the remove button sits outermost.
    /// The value box is added last and fills the remaining width.
    /// </summary>
    private void AddFieldRow(DraftField f)
    {
        var name = new TextBox { Text = f.Name, Width = 150, Margin = new Thickness(0, 0, 6, 0), PlaceholderText = "名称" };
        var value = new SecretBox { Masked = f.Protected, Text = f.Value };
        var prot = new CheckBox { Content = "保护（遮盖）", IsChecked = f.Protected, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // Toggling the checkbox masks or reveals the value immediately; ToDraft reads the checkbox
        // state at collection time.
        prot.IsCheckedChanged += (_, _) => value.Masked = prot.IsChecked ?? false;
        var remove = new Button { Content = "移除", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var line = new DockPanel();
        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(prot, Dock.Right);
        DockPanel.SetDock(name, Dock.Left);
        line.Children.Add(remove);
        line.Children.Add(prot);
        line.Children.Add(name);
        line.Children.Add(value);

        var row = new FieldRow { Name = name, Value = value, Protected = prot, Root = line };
        // Clears the value before detaching the row, then removes it from both the row list and
        // the panel.
        remove.Click += (_, _) =>
        {
            value.Clear();
            _rows.Remove(row);
            _fieldsPanel.Children.Remove(line);
        };
        _rows.Add(row);
        _fieldsPanel.Children.Add(line);
    }

    private async Task UpdateStrengthAsync()
    {
        // The generation is taken before the await. If calls 1 and 2 overlap and reply 1 arrives
        // after call 2 began, 1 ≠ 2 and reply 1 is ignored.
        var gen = ++_strengthGeneration;
        var password = _pwdBox.Text;
        // An empty password clears the bar at once; the incremented generation also discards any
        // reply still pending.
        if (password.Length == 0)
        {
            _pwdStrength.Clear();
            return;
        }
        var measured = await _shell.VaultCallAsync(api => api.Strength(password));
        // A failed strength call leaves the bar as it was.
        if (gen == _strengthGeneration && measured.Ok)
        {
            _pwdStrength.Set(measured.Value!.Label, measured.Value.Bits);
        }
    }

    private async Task SaveAsync()
    {
        // Ignored while an existing entry is still loading.
        if (_loading)
        {
            return;
        }
        var draft = Collect();
        IReadOnlyList<ValidationIssue> issues = EntryValidator.Validate(draft);
        _errorText.Text = string.Join("\n", issues.Where(i => i.IsError).Select(i => i.Message));
        _warnText.Text = string.Join("\n", issues.Where(i => !i.IsError).Select(i => i.Message));
        // Warnings are shown but do not block the save; only errors stop it here.
        if (EntryValidator.HasErrors(issues))
        {
            return;
        }

        _saveButton.IsEnabled = false;
        // The id and the group-change flag are computed before the vault call. For an edit, the
        // entry is updated first and moved only when its group differs from the snapshot.
        var editId = _editId;
        var groupChanged = editId.Length > 0 && draft.GroupId != _original.GroupId;
        var result = await _shell.VaultCallAsync(api =>
        {
            if (editId.Length == 0)
            {
                return api.Add(draft);
            }
            api.Update(editId, draft);
            if (groupChanged)
            {
                api.Move(editId, draft.GroupId);
            }
            return editId;
        });
        // The button is re-enabled after either outcome, so a failed save can be retried.
        _saveButton.IsEnabled = true;
        if (!result.Ok)
        {
            // Falls back to a generic failure message when the result carries no error text.
            _errorText.Text = result.Error ?? "密码库操作失败。";
            return;
        }
        _saved = true;
        _savedId = result.Value;
        Close();
    }

    /// <summary>
    /// A close handler cannot wait for a dialog, so a dirty close is cancelled and the confirmation
    /// is posted to run later. Confirming sets _discardConfirmed and closes again, which then
    /// passes the first check.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_saved || _discardConfirmed || !IsDirty())
        {
            return;
        }
        e.Cancel = true;
        Dispatcher.UIThread.Post(async () =>
        {
            var discard = await VaultUi.ConfirmAsync(this, "这个条目有尚未保存的修改，确定放弃吗？",
                title: "放弃修改？");
            if (!discard)
            {
                return;
            }
            _discardConfirmed = true;
            Close();
        });
    }

    /// <summary>
    /// Holds the controls of one custom-field line; ToDraft reads their current values, treating a
    /// null name or unchecked state as "" and false.
    /// </summary>
    private sealed class FieldRow
    {
        public required TextBox Name { get; init; }
        public required SecretBox Value { get; init; }
        public required CheckBox Protected { get; init; }
        public required Control Root { get; init; }

        public DraftField ToDraft()
        {
            return new DraftField
            {
                Name = Name.Text ?? "",
                Value = Value.Text,
                Protected = Protected.IsChecked ?? false,
            };
        }
    }
}
