/*
 * Builds and runs a modal or modeless form for creating or editing one vault entry. An empty id
 * means create. ShowAsync builds the window, then either fills it from a default draft or, for an
 * edit, loads the draft through the shell once the window opens. Fill writes a draft into the
 * controls and snapshots it as _original. Collect reads the controls back into a draft, which is
 * used for section visibility, the dirty check and saving. Kind changes re-run UpdateSections, and
 * password edits are debounced into a strength lookup. SaveAsync validates the draft and then adds
 * it, or updates and possibly moves it, while OnClosing asks before unsaved edits are discarded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace LorbeLia.Windows.Views;

/// Add / edit a single entry.
///
/// One window serves creating and editing an entry (an empty id means create).
/// Changing the type swaps which sections are shown (see FormVisibility).
internal sealed class EntryEditorWindow : SmallWindow
{
    /// <summary>
    /// Every vault call made by this window goes through the shell, including loading, strength
    /// scoring and saving.
    /// </summary>
    private readonly ShellController _shell;
    /// <summary>
    /// Holds the custom-field rows in the same order as the children of _fieldsPanel. Collect reads
    /// values from this list, so a row's remove button has to drop it from both places.
    /// </summary>
    private readonly List<FieldRow> _rows = new List<FieldRow>();
    /// <summary>
    /// Debounces strength scoring: each keystroke stops and restarts the timer, so one lookup runs
    /// only after a 250 ms pause in typing.
    /// </summary>
    private readonly DispatcherTimer _strengthTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(250) };
    private readonly StackPanel _form = new StackPanel { Spacing = 14, Margin = new Thickness(0, 0, 14, 8) };
    private readonly SegmentedControl _kindBox = new SegmentedControl { Classes = { "block" } };
    private readonly ComboBox _groupBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _titleBox = new TextBox { MaxLength = 2000 };
    private readonly TextBox _userBox = new TextBox();
    private readonly SecretBox _pwdBox = new SecretBox();
    private readonly StrengthBar _pwdStrength = new StrengthBar(34) { Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBox _urlBox = new TextBox { PlaceholderText = "https://" };
    private readonly SecretBox _totpBox = new SecretBox { Placeholder = "otpauth://… / Base32" };
    private readonly CalendarDatePicker _expiryPicker = new CalendarDatePicker { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _tagsBox = new TextBox();
    private readonly TextBox _notesBox = new TextBox
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        MinHeight = 96, MaxHeight = 260, IsUndoEnabled = false,
    };
    private readonly StackPanel _fieldsPanel = new StackPanel { Spacing = 6 };
    private readonly WrapPanel _suggestionPanel = new WrapPanel { Orientation = Orientation.Horizontal };
    private readonly FormField _pwdField = new FormField { Label = "密码" };
    private readonly FormField _urlField = new FormField { Label = "网址" };
    private readonly InfoBar _errorBar = new InfoBar { Severity = Severity.Error, IsOpen = false };
    private readonly InfoBar _warnBar = new InfoBar { Severity = Severity.Warning, IsOpen = false };
    /// <summary>
    /// Shown in the footer only while an existing entry is being read.
    /// </summary>
    private readonly StackPanel _loadingRow;
    private readonly Button _saveButton = new Button { Content = "保存", MinWidth = 96, IsDefault = true, Classes = { "primary" } };
    /// <summary>
    /// Each section is built once in the constructor and added to the form; UpdateSections only
    /// toggles its visibility.
    /// </summary>
    private readonly Control _userSection;
    private readonly Control _pwdSection;
    private readonly Control _urlSection;
    private readonly Control _totpSection;
    private readonly Control _expirySection;
    private readonly Control _tagsSection;
    private readonly Control _notesSection;
    private readonly Control _fieldsSection;
    /// <summary>
    /// Empty when creating; SaveAsync uses it to choose between Add and Update.
    /// </summary>
    private readonly string _editId;
    /// <summary>
    /// A flattened list of the group tree; each node's Depth drives its indent in the drop-down.
    /// </summary>
    private readonly IReadOnlyList<GroupNode> _groupChoices;
    /// <summary>
    /// Snapshot taken by Fill right after the controls are populated. IsDirty compares against it,
    /// and SaveAsync uses its GroupId to detect a move.
    /// </summary>
    private EntryDraft _original = new EntryDraft();
    /// <summary>
    /// Raw stored expiry, kept so Collect can return it unchanged when the picked calendar day has
    /// not changed.
    /// </summary>
    private long _originalExpiry;
    /// <summary>
    /// Incremented on every strength request, so an older lookup that finishes late cannot
    /// overwrite a newer result.
    /// </summary>
    private int _strengthGeneration;
    /// <summary>
    /// True while an existing entry is loading; it blocks saving and makes IsDirty report false.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set after a successful save, a failed load, or the Track callback, so OnClosing lets the
    /// window close without prompting.
    /// </summary>
    private bool _saved;
    private bool _discardConfirmed;
    /// <summary>
    /// False while Fill sets the kind, so the SelectionChanged handler does not run UpdateSections
    /// on a half-filled form.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Stays null unless a save succeeds; ShowAsync returns it.
    /// </summary>
    private string _savedId;

    private EntryEditorWindow(ShellController shell, IReadOnlyList<GroupInfo> groups, string editId) : base(600, true)
    {
        _shell = shell;
        _editId = editId;
        _groupChoices = GroupTree.Choices(groups);
        Title = "新建条目";
        Height = 740;
        MinWidth = 500;
        MinHeight = 480;
        ShowInTaskbar = false;

        // ---- kind --------------------------------------------------------------
        foreach (string kind in EntryKinds.All)
        {
            KindTemplate t = KindTemplate.For(kind);
            _kindBox.Items.Add(new SegmentedItem
            {
                Tag = kind,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    Children = { Ui.Icon(VaultUi.KindIcon(kind)), new TextBlock { Text = t.Label } },
                },
            });
        }

        // ---- group -------------------------------------------------------------
        _groupBox.ItemsSource       = _groupChoices;
        // Indents 12 px per depth level, so a node at depth 2 gets a 24 px left margin.
        _groupBox.ItemTemplate      = Ui.Template<GroupNode>(n => new TextBlock { Text = n.Name, Margin = new Thickness(n.Depth * 12, 0, 0, 0) });

        // The title column stretches, a 14 px gap follows, and the group picker has a fixed 180 px
        // width.
        var top = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,14,180"),
            Children =
            {
                new FormField { Label = "标题", IsRequired = true, Content = _titleBox },
                Ui.At(new FormField { Label = "分组", Content = _groupBox }, 2),
            },
        };
        _form.Children.Add(new FormField { Label = "类型", Content = _kindBox });
        _form.Children.Add(top);

        // ---- the shared per-kind sections --------------------------------------
        _userSection = new FormField { Label = "用户名", Content = _userBox };
        // Fire-and-forget: the generator dialog runs on its own, and its result is applied in
        // GenerateAsync.
        var genButton = Ui.Button("shuffle", "生成…", () => _ = GenerateAsync());
        genButton.Margin = new Thickness(8, 0, 0, 0);
        var pwdLine = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        pwdLine.Children.Add(_pwdBox);
        pwdLine.Children.Add(Ui.At(genButton, 1));
        _pwdField.Content = new StackPanel { Children = { pwdLine, _pwdStrength } };
        _pwdSection = _pwdField;
        _urlField.Content = _urlBox;
        _urlSection = _urlField;
        // A scanned QR code's link is written straight into the TOTP box.
        Button scanTotp = Ui.Button("qr-code", "扫描二维码图片", () =>
            OtpTransferWindow.AddQrToEntryAsync(this, link => _totpBox.Text = link));
        _totpSection = new FormField
        {
            Label = "一次性验证码（TOTP）",
            Content = new StackPanel { Spacing = 6, Children = { _totpBox, scanTotp } },
        };
        _expirySection = new FormField { Label = "到期日期", Content = _expiryPicker };
        _tagsSection   = new FormField { Label = "标签（用逗号分隔）", Content = _tagsBox };
        _notesSection  = new FormField { Label = "备注", Content = _notesBox };

        // Adds a blank row. Collect drops rows whose trimmed name and value are both empty, so an
        // untouched blank row is never saved.
        var addField = Ui.Button(AppIcons.Of(IconKind.Plus), "添加字段",
            () => AddFieldRow(new DraftField()), "ghost", "sm");
        _fieldsSection = new StackPanel
        {
            Spacing = 6,
            Children = { Ui.Text("自定义字段", "medium"), _fieldsPanel, _suggestionPanel, addField },
        };

        // Fixes the top-to-bottom order of the form. The error and warning bars come last, just
        // above the footer.
        foreach (Control section in new Control[]
        {
            _userSection, _pwdSection, _urlSection, _totpSection,
            _expirySection, _tagsSection, _notesSection, _fieldsSection, _errorBar, _warnBar,
        })
        {
            _form.Children.Add(section);
        }

        // ---- footer ------------------------------------------------------------
        var cancel = new Button { Content = "取消", MinWidth = 88 };
        // Sits in the star column, left of the Cancel and Save buttons.
        _loadingRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center, IsVisible = false,
            Children = { new Spinner { Size = 14, Thickness = 2 }, Ui.Text("正在读取条目…", "caption", "secondary") },
        };
        _saveButton.Margin = new Thickness(8, 0, 0, 0);
        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 14, 0, 0),
            Children =
            {
                _loadingRow,
                Ui.At(cancel, 1),
                Ui.At(_saveButton, 2),
            },
        };
        var body = new DockPanel
        {
            Children =
            {
                Ui.Dock(buttons, Dock.Bottom),
                new ScrollViewer { Content = _form },
            },
        };

        SetBody(body, new Thickness(22, 20, 8, 18));
        shell.ProtectDialog(this);
        // The Track callback marks the window as saved before closing, so OnClosing skips the
        // discard prompt.
        VaultUi.Track(this, () => { _saved = true; Close(); });
        DialogKit.WireActivity(this, shell);

        // Ignores selection changes until construction finishes and while Fill runs.
        _kindBox.SelectionChanged += (_, _) => { if (_ready) UpdateSections(); };
        _pwdBox.TextChanged       += () => { _strengthTimer.Stop(); _strengthTimer.Start(); };
        // Stopping first makes each pause fire exactly one lookup.
        _strengthTimer.Tick       += async (_, _) => { _strengthTimer.Stop(); await UpdateStrengthAsync(); };
        _saveButton.Click         += async (_, _) => await SaveAsync();
        cancel.Click              += (_, _) => Close();
        Closing += OnClosing;
        // Secrets are cleared only after the window has actually closed, not when the close is
        // cancelled.
        Closed  += (_, _) => { _strengthTimer.Stop(); WipeSecrets(); };
        // Set only after all handlers are wired, so later kind changes refresh the sections.
        _ready = true;
    }

    // ============================================================ load / fill

    public static async Task<string?> ShowAsync(Window owner, ShellController shell,
        IReadOnlyList<GroupInfo> groups, string? editId, string? defaultGroupId, string defaultKind)
    {
        // A null id asks for a new entry, the same as an empty one.
        editId ??= "";
        var w = new EntryEditorWindow(shell, groups, editId);
        // Create path: a default kind that is not creatable falls back to "login".
        if (editId.Length == 0)
        {
            w.Fill(new EntryDraft
            {
                Kind    = EntryKinds.IsCreatable(defaultKind) ? defaultKind : "login",
                GroupId = defaultGroupId,
            });
            w.Opened += (_, _) => w._titleBox.Focus();
        }
        else
        {
            w.Title = "编辑条目";
            // Disables the form and shows the spinner until LoadAsync fills it.
            w.SetLoading(true);
            // Loading starts only once the window is open.
            w.Opened += async (_, _) => await w.LoadAsync();
        }
        // With a visible owner the window is shown as a modal dialog. Otherwise it is shown
        // modeless, and the TaskCompletionSource holds the await until Closed fires, so both paths
        // return after closing.
        if (owner != null && owner.IsVisible)
        {
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            await w.ShowDialog(owner);
        }
        else
        {
            var done = new TaskCompletionSource();
            w.Closed += (_, _) => done.TrySetResult();
            w.Show();
            await done.Task;
        }
        // Null after cancel, discard or a failed load.
        return w._savedId;
    }

    private void SetLoading(bool loading)
    {
        _loading = loading;
        // The Save button sits outside _form, so it must be disabled separately.
        _form.IsEnabled = !loading;
        _saveButton.IsEnabled = !loading;
        _loadingRow.IsVisible = loading;
    }

    private async Task LoadAsync()
    {
        // The loaded draft may come back as a failed result rather than an exception; the check
        // below handles that case.
        VaultResult<EntryDraft> r = await _shell.VaultCallAsync(a => EntryDraftLoader.Load(a, _editId!));
        if (!r.Ok)
        {
            // Marked as saved so the Close that follows the error message closes without a discard
            // prompt.
            _saved = true;
            await VaultUi.ErrorAsync(this, r.Error, "出错了");
            Close();
            return;
        }
        Fill(r.Value);
        SetLoading(false);
        _titleBox.Focus();
    }

    /// The selected kind id; an unknown on-disk kind appears as a one-off item.
    private string SelectedKind => (_kindBox.SelectedItem as SegmentedItem)?.Tag as string ?? "login";

    private void Fill(EntryDraft d)
    {
        // Cleared first so setting the kind below does not trigger UpdateSections early.
        _ready = false;
        _originalExpiry = d.ExpiresAt;
        _titleBox.Text = d.Title;
        _userBox.Text  = d.Username;
        _pwdBox.Text   = d.Password;
        _urlBox.Text   = d.Url;
        _totpBox.Text  = d.Totp;
        _notesBox.Text = d.Notes;
        _tagsBox.Text  = d.TagsText;
        _expiryPicker.SelectedDate = ExpiryDates.ToDate(d.ExpiresAt);

        _fieldsPanel.Children.Clear();
        _rows.Clear();
        // Rebuilds the rows from scratch; Clear on both collections keeps them in step.
        foreach (DraftField f in d.Fields) AddFieldRow(f);

        string kind = EntryKinds.Normalize(d.Kind);
        SegmentedItem? found = _kindBox.Items.OfType<SegmentedItem>().FirstOrDefault(i => (string?)i.Tag == kind);
        if (found == null)
        {
            // An unknown kind from an older build: show it rather than losing it.
            string label = EntryKinds.Known.Contains(kind) ? KindTemplate.For(kind).Label : kind;
            found = new SegmentedItem
            {
                Tag = kind,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    Children = { Ui.Icon(VaultUi.KindIcon(kind)), new TextBlock { Text = label } },
                },
            };
            _kindBox.Items.Add(found);
        }
        _kindBox.SelectedItem = found;
        // Entries of a kind that cannot be created keep their kind; the selector is locked.
        _kindBox.IsEnabled = EntryKinds.IsCreatable(kind);
        // Falls back to the first group choice. With no choices the selection is null and Collect
        // stores an empty GroupId.
        _groupBox.SelectedItem = _groupChoices.FirstOrDefault(g => g.Id == d.GroupId) ?? _groupChoices.FirstOrDefault();
        _ready = true;
        // Snapshotted only after every control is set, so an untouched form compares as clean.
        _original = Collect();
        UpdateSections();
        // Scores the loaded password without waiting for the debounce timer.
        _ = UpdateStrengthAsync();
    }

    /// Read the form back into a draft.
    private EntryDraft Collect()
    {
        // A field row survives only if its trimmed name or its value is non-empty. For example,
        // name "  " with value "" is dropped, while name "" with value "x" is kept.
        var d = new EntryDraft
        {
            Id        = _editId ?? "",
            GroupId   = (_groupBox.SelectedItem as GroupNode)?.Id ?? "",
            Kind      = SelectedKind,
            Title     = _titleBox.Text ?? "",
            Username  = _userBox.Text ?? "",
            Password  = _pwdBox.Text,
            Url       = _urlBox.Text ?? "",
            Totp      = _totpBox.Text,
            Notes     = _notesBox.Text ?? "",
            TagsText  = _tagsBox.Text ?? "",
            Fields    = _rows.Select(r => r.ToDraft()).Where(f => f.Name.Trim().Length > 0 || f.Value.Length > 0).ToList(),
        };
        // With the picker cleared the expiry is 0. If the original is set and falls on the picked
        // day, the original instant is reused. Any other picked day goes through FromDate.
        DateTime? picked = _expiryPicker.SelectedDate;
        // Keeping the same calendar day keeps the original instant: the picker
        // has no time part and must not invent midnight.
        d.ExpiresAt = !picked.HasValue ? 0
            : _originalExpiry > 0 && ExpiryDates.ToDate(_originalExpiry) == picked.Value.Date
                ? _originalExpiry
                : ExpiryDates.FromDate(picked);
        return d;
    }

    /// Unsaved edits? Compares content fields only — never the internal bookkeeping.
    private bool IsDirty() => !_loading && !Collect().SameContentAs(_original);

    /// Clear the secret-bearing editors on close, so no secret from this form
    /// lingers until GC.
    private void WipeSecrets()
    {
        // Custom-field values are secrets too, so each row's value box is cleared.
        _pwdBox.Clear();
        _totpBox.Clear();
        foreach (var r in _rows) r.Value.Clear();
        _notesBox.Text = "";
        // Replaces the snapshot so it no longer holds the old field values.
        _original = new EntryDraft();
    }

    // ============================================================ dynamic face

    /// Which sections are shown follows FormVisibility.
    private void UpdateSections()
    {
        // Visibility is computed from the whole current draft, not only the kind, so it can depend
        // on what has been entered.
        EntryDraft d = Collect();
        KindTemplate tpl = KindTemplate.For(d.Kind);
        FormVisibility vis = FormVisibility.For(d);

        _userSection.IsVisible   = vis.Username;
        _pwdSection.IsVisible    = vis.Password;
        _urlSection.IsVisible    = vis.Url;
        _totpSection.IsVisible   = vis.Totp;
        _expirySection.IsVisible = vis.Expiry;
        _tagsSection.IsVisible   = vis.Tags;
        _notesSection.IsVisible  = vis.Notes;
        _fieldsSection.IsVisible = vis.CustomFields;
        // Some kinds rename the password and URL fields through their template.
        _pwdField.Label          = tpl.PasswordLabel;
        _urlField.Label          = tpl.UrlLabel;

        // Suggestion buttons are rebuilt on every refresh to match the selected kind.
        _suggestionPanel.Children.Clear();
        if (tpl.FieldSuggestions.Count > 0)
        {
            _suggestionPanel.Children.Add(Ui.Text("常用字段：", "caption", "tertiary").With(x =>
            {
                x.VerticalAlignment = VerticalAlignment.Center;
                x.Margin = new Thickness(0, 0, 6, 0);
            }));
            foreach (string name in tpl.FieldSuggestions)
            {
                var b = Ui.TextButton("+ " + name, () =>
                {
                    // Never two rows with the same name.
                    if (_rows.Any(r => string.Equals((r.Name.Text ?? "").Trim(), name, System.StringComparison.OrdinalIgnoreCase)))
                        return;
                    AddFieldRow(new DraftField { Name = name });
                }, "soft", "sm");
                b.Margin = new Thickness(0, 0, 6, 6);
                _suggestionPanel.Children.Add(b);
            }
        }
    }

    private void AddFieldRow(DraftField f)
    {
        var name = new TextBox { Text = f.Name, Width = 150, PlaceholderText = "字段名" };
        var value = new SecretBox { Masked = f.Protected, Text = f.Value };
        var prot = new CheckBox { Content = "保护（遮盖）", IsChecked = f.Protected, VerticalAlignment = VerticalAlignment.Center };
        // Masking follows the checkbox live; ToDraft reads the checkbox, not the box.
        prot.IsCheckedChanged += (_, _) => value.Masked = prot.IsChecked == true;
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,8,*,10,Auto,Auto") };
        line.Children.Add(name);
        line.Children.Add(Ui.At(value, 2));
        line.Children.Add(Ui.At(prot, 4));
        // Declared before the remove callback so the lambda can capture it; it is assigned below,
        // before the button can be clicked.
        FieldRow? row = null;
        var rm = Ui.IconButton(AppIcons.Of(IconKind.Trash), "移除", () =>
        {
            // The value is cleared before the row is dropped, matching WipeSecrets.
            value.Clear();
            if (row != null) _rows.Remove(row);
            _fieldsPanel.Children.Remove(line);
        }, "sm");
        line.Children.Add(Ui.At(rm, 5));
        // Keeps the controls themselves, so ToDraft reads the current text at collect time.
        row = new FieldRow { Name = name, Value = value, Protected = prot, Root = line };
        _rows.Add(row);
        _fieldsPanel.Children.Add(line);
    }

    private sealed class FieldRow
    {
        public required TextBox Name { get; init; }
        public required SecretBox Value { get; init; }
        public required CheckBox Protected { get; init; }
        public required Control Root { get; init; }

        public DraftField ToDraft() => new DraftField
        {
            Name = Name.Text ?? "", Value = Value.Text, Protected = Protected.IsChecked == true,
        };
    }

    private async Task UpdateStrengthAsync()
    {
        // Taken before the await, so a result is applied only if no newer call started in the
        // meantime.
        int gen = ++_strengthGeneration;
        string pw = _pwdBox.Text;
        // An empty password clears the bar without a vault call. It still bumps the generation, so
        // a pending older result is discarded.
        if (pw.Length == 0) { _pwdStrength.Clear(); return; }
        VaultResult<PasswordStrength> r = await _shell.VaultCallAsync(a => a.Strength(pw));
        // A failed lookup leaves the previous bar untouched.
        if (gen != _strengthGeneration || !r.Ok) return; // a newer value won
        _pwdStrength.Set(r.Value.Label, r.Value.Bits);
    }

    private async Task GenerateAsync()
    {
        string? pw = await PasswordGenerator.AskAsync(this, _shell);
        // Null means the generator was cancelled. Setting Text raises TextChanged, which runs the
        // debounced strength update.
        if (pw != null) _pwdBox.Text = pw;
    }

    // ============================================================ save

    private async Task SaveAsync()
    {
        // Blocks saving while an existing entry is still loading.
        if (_loading) return;
        EntryDraft draft = Collect();
        System.Collections.Generic.IReadOnlyList<ValidationIssue> issues = EntryValidator.Validate(draft);
        // Errors and warnings are each joined one per line. Only errors stop the save; warnings
        // stay visible and the save goes ahead.
        string errors = string.Join("\n", issues.Where(i => i.IsError).Select(i => i.Message));
        string warnings = string.Join("\n", issues.Where(i => !i.IsError).Select(i => i.Message));
        _errorBar.Message = errors;   _errorBar.IsOpen = errors.Length > 0;
        _warnBar.Message  = warnings; _warnBar.IsOpen  = warnings.Length > 0;
        if (EntryValidator.HasErrors(issues)) return;

        // Prevents a second click from starting a parallel save.
        _saveButton.IsEnabled = false;
        string? editId = _editId;
        // A move is needed only for an edit whose group differs from the loaded snapshot.
        bool groupChanged = editId.Length > 0 && draft.GroupId != _original.GroupId;
        // Add returns the new id. An edit updates first, moves if needed, and returns the existing
        // id.
        VaultResult<string> r = await _shell.VaultCallAsync(a =>
        {
            if (editId.Length == 0)
                return a.Add(draft);
            a.Update(editId, draft);
            if (groupChanged)
                a.Move(editId, draft.GroupId);
            return editId;
        });
        // Re-enabled even after a failure, so the user can correct the form and retry.
        _saveButton.IsEnabled = true;
        if (!r.Ok)
        {
            // Falls back to a generic message when the result carries no error text.
            _errorBar.Message = r.Error ?? "密码库操作失败。";
            _errorBar.IsOpen = true;
            return;
        }
        _saved = true;
        _savedId = r.Value;
        Close();
    }

    /// Closing with unsaved changes asks first; a save or a confirmed discard
    /// closes freely. Deferred with Post: the prompt is itself a dialog, and
    /// opening one from inside Closing does not work.
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Close freely once saved, once discard is confirmed, or when nothing differs from the
        // snapshot.
        if (_saved || _discardConfirmed || !IsDirty()) return;
        // Always cancels this close; the deferred prompt closes again if the user agrees.
        e.Cancel = true;
        Dispatcher.UIThread.Post(async () =>
        {
            if (!await VaultUi.ConfirmAsync(this, "这个条目有尚未保存的修改，确定放弃吗？",
                    "放弃修改？", "放弃更改", warning: true))
                return;
            // The flag lets the repeated Close pass straight through the check above.
            _discardConfirmed = true;
            Close();
        });
    }
}
