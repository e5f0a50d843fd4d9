/*
 * Builds a dialog that asks the shell's vault for a random password or passphrase, plus a
 * navigation item that carries a page and a count badge. Every control change goes through
 * RegenerateAsync. Each request gets a generation number, so only the newest reply fills the
 * result box, strength bar and error bar. The _ready and _adjusting flags stop events raised
 * during construction, or by the dialog's own corrections, from starting extra requests. AskAsync
 * shows the dialog and returns the chosen text, or null. NavPage raises change notices for its
 * count and for the two values derived from it.
 */
#pragma warning disable AVP1000
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumen.UI;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using LumenControls = Lumen.UI.Controls;

namespace LorbeLia.Windows.Views;

/// <summary>The password generator dialog: random passwords or passphrases.</summary>
internal sealed class PasswordGenerator : StackPanel
{
    /// <summary>
    /// Source of VaultCallAsync, which performs the actual generation; the dialog itself never
    /// builds passwords.
    /// </summary>
    private readonly ShellController _shell;
    private readonly LumenControls.SegmentedControl _mode;
    private readonly Slider _length;
    private readonly Slider _words;
    private readonly TextBlock _lengthText;
    private readonly TextBlock _wordsText;
    private readonly CheckBox _lower;
    private readonly CheckBox _upper;
    private readonly CheckBox _digits;
    private readonly CheckBox _symbols;
    private readonly CheckBox _ambiguous;
    private readonly TextBox _separator;
    private readonly CheckBox _capitalize;
    private readonly CheckBox _number;
    private readonly TextBox _result;
    private readonly StrengthBar _bar;
    private readonly LumenControls.InfoBar _error;
    private readonly Button _use;
    private readonly StackPanel _passwordPane;
    private readonly StackPanel _passphrasePane;
    /// <summary>
    /// False until the constructor has wired every handler; handlers that check it return early, so
    /// setup does not fire requests.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set only while ClassChangedAsync re-ticks lowercase, so the IsCheckedChanged event that this
    /// raises does not regenerate a second time.
    /// </summary>
    private bool _adjusting;
    /// <summary>
    /// Raised by each request and by detaching; a reply whose number no longer matches is
    /// discarded.
    /// </summary>
    private int _generation;

    private PasswordGenerator(ShellController shell)
    {
        _shell = shell;
        Spacing = 14;
        Width = 440;
        _mode = new LumenControls.SegmentedControl { Classes = { "block" } };
        _mode.Items.Add(new LumenControls.SegmentedItem { Content = "随机密码" });
        _mode.Items.Add(new LumenControls.SegmentedItem { Content = "口令短语" });
        _mode.SelectedIndex = 0;

        // Snapping to ticks of 1 keeps Value whole, so the (int) casts in Options and UpdateLabels
        // lose nothing.
        _length = new Slider { Minimum = GeneratorOptions.MinLength, Maximum = GeneratorOptions.MaxLength, Value = 20, TickFrequency = 1, IsSnapToTickEnabled = true, SmallChange = 1, LargeChange = 4 };
        _lengthText = Ui.Text("", "medium");
        var classes = new WrapPanel { Orientation = Orientation.Horizontal };
        _lower = new CheckBox { Content = "小写字母", IsChecked = true };
        _upper = new CheckBox { Content = "大写字母", IsChecked = true };
        _digits = new CheckBox { Content = "数字", IsChecked = true };
        _symbols = new CheckBox { Content = "符号", IsChecked = true };
        foreach (var c in new[] { _lower, _upper, _digits, _symbols })
        {
            c.Margin = new Thickness(0, 0, 16, 4);
            classes.Children.Add(c);
        }
        _ambiguous = new CheckBox { Content = "避免易混淆字符（0 O o 1 l I |）" };
        _passwordPane = new StackPanel { Spacing = 6 };
        _passwordPane.Children.Add(_lengthText);
        _passwordPane.Children.Add(_length);
        _passwordPane.Children.Add(classes);
        _passwordPane.Children.Add(_ambiguous);

        _words = new Slider { Minimum = GeneratorOptions.MinWords, Maximum = GeneratorOptions.MaxWords, Value = 6, TickFrequency = 1, IsSnapToTickEnabled = true, SmallChange = 1, LargeChange = 2 };
        _wordsText = Ui.Text("", "medium");
        _separator = new TextBox { Text = "-", Width = 60, MaxLength = 8 };
        _capitalize = new CheckBox { Content = "首字母大写", IsChecked = true };
        _number = new CheckBox { Content = "加一个数字" };
        // Starts hidden to match SelectedIndex 0, the password mode; ModeChangedAsync swaps
        // visibility afterwards.
        _passphrasePane = new StackPanel { Spacing = 6, IsVisible = false };
        _passphrasePane.Children.Add(_wordsText);
        _passphrasePane.Children.Add(_words);
        _passphrasePane.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Ui.Text("分隔符").With(t => t.VerticalAlignment = VerticalAlignment.Center), _separator } });
        _passphrasePane.Children.Add(_capitalize);
        _passphrasePane.Children.Add(_number);

        _result = new TextBox { IsReadOnly = true, FontSize = 16, TextWrapping = TextWrapping.Wrap, MinHeight = 44, IsUndoEnabled = false, Classes = { "mono" } };
        _bar = new StrengthBar(34);
        _error = new LumenControls.InfoBar { Severity = LumenControls.Severity.Error, IsOpen = false };

        // The task is discarded; errors surface through the result of RegenerateAsync rather than
        // to the button.
        var regenerate = Ui.Button(AppIcons.Of(Lumen.UI.Icons.IconKind.Refresh), "重新生成", () => _ = RegenerateAsync(), "ghost");
        var cancel = new Button { Content = "取消", MinWidth = 88, IsCancel = true };
        _use = new Button { Content = "使用", MinWidth = 96, IsDefault = true, Classes = { "primary" } };
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        footer.Children.Add(regenerate);
        Grid.SetColumn(cancel, 2);
        footer.Children.Add(cancel);
        _use.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_use, 3);
        footer.Children.Add(_use);

        Children.Add(Ui.Text("生成密码", "title"));
        Children.Add(_mode);
        Children.Add(_passwordPane);
        Children.Add(_passphrasePane);
        Children.Add(new StackPanel { Spacing = 8, Children = { _result, _bar } });
        Children.Add(_error);
        Children.Add(footer);

        _mode.SelectionChanged += async (_, _) => await ModeChangedAsync();
        _length.PropertyChanged += async (_, e) => { if (e.Property == RangeBase.ValueProperty) await OptionsChangedAsync(); };
        _words.PropertyChanged += async (_, e) => { if (e.Property == RangeBase.ValueProperty) await OptionsChangedAsync(); };
        foreach (var box in new[] { _lower, _upper, _digits, _symbols }) box.IsCheckedChanged += async (_, _) => await ClassChangedAsync();
        foreach (var box in new[] { _ambiguous, _capitalize, _number }) box.IsCheckedChanged += async (_, _) => await OptionsChangedAsync();
        _separator.TextChanged += async (_, _) => await OptionsChangedAsync();
        // Cancel closes with null, and Use closes with the current text; AskAsync maps both null
        // and empty to null.
        cancel.Click += (_, _) => LumenControls.Dialog.Close(this, null);
        _use.Click += (_, _) => LumenControls.Dialog.Close(this, _result.Text);
        // The first password is produced when the dialog is shown, not in the constructor; this
        // handler has no _ready check.
        AttachedToVisualTree += async (_, _) => await RegenerateAsync();
        // Never leave the secret in the control; the generation moves on so a late reply is dropped.
        DetachedFromVisualTree += (_, _) => { _generation++; _result.Text = ""; };
        // Labels are filled once here because OptionsChangedAsync, which normally refreshes them,
        // ignores changes until _ready.
        UpdateLabels();
        _ready = true;
    }

    public static async Task<string?> AskAsync(Visual anchor, ShellController shell)
    {
        var dialog = new PasswordGenerator(shell);
        // Any result that is not a non-empty string, such as the null from Cancel, yields null to
        // the caller.
        return await LumenControls.Dialog.ShowAsync(dialog, anchor) is string s && !string.IsNullOrEmpty(s) ? s : null;
    }

    /// <summary>
    /// Index 1 of the segmented control means passphrase mode; a null IsChecked counts as unticked
    /// and a null separator becomes an empty string.
    /// </summary>
    private GeneratorOptions Options() => new(
        _mode.SelectedIndex == 1,
        (int)_length.Value,
        _lower.IsChecked == true, _upper.IsChecked == true, _digits.IsChecked == true, _symbols.IsChecked == true,
        _ambiguous.IsChecked == true,
        (int)_words.Value,
        _separator.Text ?? "",
        _capitalize.IsChecked == true, _number.IsChecked == true);

    private void UpdateLabels()
    {
        _lengthText.Text = Strings.GenLength((int)_length.Value);
        _wordsText.Text = Strings.GenWords((int)_words.Value);
    }

    private async Task RegenerateAsync()
    {
        // For example, if the length moves twice quickly, the requests get numbers 5 and 6; when
        // reply 5 arrives after 6 has started, it fails the check below and is dropped.
        var gen = ++_generation;
        var options = Options();
        var r = await _shell.VaultCallAsync(a => a.Generate(options));
        if (gen != _generation) return; // a newer request has been started
        // On failure Use is disabled, so the button cannot return a result until a later request
        // succeeds; the previous text stays in the box.
        if (!r.Ok) { _error.Message = r.Error ?? ""; _error.IsOpen = true; _use.IsEnabled = false; return; }
        _error.IsOpen = false;
        _use.IsEnabled = true;
        // A successful reply is assumed to carry a value; its strength label and bits drive the
        // bar.
        _result.Text = r.Value!.Value;
        _bar.Set(r.Value.Strength.Label, r.Value.Strength.Bits);
    }

    private async Task ModeChangedAsync()
    {
        // Guards against selection events before construction finishes; visibility of the two
        // panes follows the mode.
        if (!_ready) return;
        var passphrase = _mode.SelectedIndex == 1;
        _passwordPane.IsVisible = !passphrase;
        _passphrasePane.IsVisible = passphrase;
        await RegenerateAsync();
    }

    private async Task OptionsChangedAsync()
    {
        // Labels update before the request so the slider text reflects the new value even while
        // the reply is pending.
        if (!_ready || _adjusting) return;
        UpdateLabels();
        await RegenerateAsync();
    }

    /// <summary>With every class unticked, lowercase is ticked again.</summary>
    private async Task ClassChangedAsync()
    {
        if (!_ready || _adjusting) return;
        // IsChecked != true treats null as unticked, so all four boxes off or indeterminate counts
        // as none selected.
        if (_lower.IsChecked != true && _upper.IsChecked != true && _digits.IsChecked != true && _symbols.IsChecked != true)
        {
            // Ticking lowercase raises ClassChangedAsync again; the flag makes that nested call
            // return, so only this outer call regenerates.
            _adjusting = true;
            _lower.IsChecked = true;
            _adjusting = false;
        }
        await RegenerateAsync();
    }
}

/// <summary>A navigation item that carries its page as tag.</summary>
internal sealed class NavPage : LumenControls.NavItem, System.ComponentModel.INotifyPropertyChanged
{
    private int _count;

    /// <summary>
    /// Tag and PageFactory both lead back to this item; the factory returns the same view instance
    /// on every call rather than a new one.
    /// </summary>
    public NavPage(MainPage page, string title, string iconKey, Control view)
    {
        Page = page;
        Title = title;
        IconKey = iconKey;
        Icon = iconKey;
        View = view;
        Tag = page;
        PageFactory = () => view;
    }

    /// <summary>
    /// Group headers have no page or view; IconKey is set to an empty string so it is never null.
    /// </summary>
    private NavPage(string header)
    {
        Title = header;
        IsHeader = true;
        IconKey = "";
    }

    public static NavPage Group(string title) => new(title);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public MainPage? Page { get; }
    public string IconKey { get; }
    public Control? View { get; }

    /// <summary>Counts above 99 show as "99+".</summary>
    public string CountText => _count > 99 ? "99+" : _count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A count of zero or below hides the badge.
    /// </summary>
    public bool HasCount => _count > 0;

    public int Count
    {
        get => _count;
        set
        {
            // Setting the same value raises no notifications.
            if (_count == value) return;
            _count = value;
            // CountText and HasCount are computed from _count and have no setters, so they are
            // announced here; for example, setting 150 makes CountText "99+" and HasCount true.
            PropertyChanged?.Invoke(this, new(nameof(Count)));
            PropertyChanged?.Invoke(this, new(nameof(CountText)));
            PropertyChanged?.Invoke(this, new(nameof(HasCount)));
        }
    }
}
