/*
 * Shows a modal dialog that builds a password or passphrase from on-screen settings, asks the
 * vault through the shell controller to generate it, and shows the result with its strength. Every
 * control change ends in RegenerateAsync, which reads all settings through Options, awaits the
 * vault call and drops any reply whose generation number is stale. The _ready and _adjusting flags
 * keep handlers quiet during construction and while ClassChangedAsync re-checks a box itself.
 * AskAsync shows the window modally and returns the value only if Use was pressed.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LorbeLia.Windows;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>密码生成器：模式、长度/词数、字符类、歧义、结果、强度。</summary>
internal sealed class PasswordGeneratorWindow : Window
{
    private readonly MacController _shell;
    private readonly RadioButton _modePassword, _modePassphrase;
    private readonly Slider _length, _words;
    private readonly TextBlock _lengthText, _wordsText;
    private readonly CheckBox _lower, _upper, _digits, _symbols, _ambiguous;
    private readonly TextBox _separator;
    private readonly CheckBox _capitalize, _number;
    private readonly TextBox _result;
    private readonly StrengthBar _bar;
    private readonly TextBlock _error;
    private readonly Button _use;
    private readonly StackPanel _passwordPane, _passphrasePane;
    /// <summary>
    /// _ready stays false until the constructor ends, so events raised while controls are set up do
    /// not start generation; _adjusting mutes handlers while code flips a checkbox.
    /// </summary>
    private bool _ready, _adjusting;
    /// <summary>
    /// Raised by each request and on close; a reply is applied only if this still equals the number
    /// taken when the request was sent.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set only by the Use button, so cancelling or closing the window leaves it null.
    /// </summary>
    private string? _chosen;

    private PasswordGeneratorWindow(MacController shell)
    {
        _shell = shell;
        Title = "生成密码";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _modePassword = new RadioButton { Content = "随机密码", IsChecked = true, GroupName = "gen-mode" };
        _modePassphrase = new RadioButton { Content = "口令短语", GroupName = "gen-mode" };
        // Snapping to ticks of 1 keeps the value whole, so the (int) casts in Options and
        // UpdateLabels lose nothing.
        _length = new Slider { Minimum = GeneratorOptions.MinLength, Maximum = GeneratorOptions.MaxLength, Value = 20, TickFrequency = 1, IsSnapToTickEnabled = true, SmallChange = 1, LargeChange = 4 };
        _words = new Slider { Minimum = GeneratorOptions.MinWords, Maximum = GeneratorOptions.MaxWords, Value = 6, TickFrequency = 1, IsSnapToTickEnabled = true, SmallChange = 1, LargeChange = 2 };
        _lengthText = new TextBlock();
        _wordsText = new TextBlock();
        _lower = new CheckBox { Content = "小写字母", IsChecked = true };
        _upper = new CheckBox { Content = "大写字母", IsChecked = true };
        _digits = new CheckBox { Content = "数字", IsChecked = true };
        _symbols = new CheckBox { Content = "符号", IsChecked = true };
        _ambiguous = new CheckBox { Content = "避免易混淆字符（0 O o 1 l I |）" };
        _separator = new TextBox { Text = "-", Width = 50, MaxLength = 8 };
        _capitalize = new CheckBox { Content = "首字母大写", IsChecked = true };
        _number = new CheckBox { Content = "加一个数字" };
        _result = new TextBox
        {
            IsReadOnly = true,
            FontFamily = VaultUi.Mono,
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 42,
            IsUndoEnabled = false,
        };
        _bar = new StrengthBar { Margin = new Thickness(0, 8, 0, 0) };
        _error = DialogKit.Text("", VaultUi.ErrorBrush);
        _use = new Button { Content = "使用", MinWidth = 80, IsDefault = true };

        var classes = new WrapPanel { ItemSpacing = 16, LineSpacing = 4, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var box in new[] { _lower, _upper, _digits, _symbols })
        {
            classes.Children.Add(box);
        }

        _passwordPane = Ui.With(Ui.Column(4, _lengthText, _length, classes, _ambiguous), p => p.Margin = new Thickness(0, 12, 0, 0));
        // Starts hidden because the password radio starts checked; ModeChangedAsync swaps the two
        // panes.
        _passphrasePane = Ui.With(Ui.Column(4, _wordsText, _words, Ui.Row(new[] { (Control)new TextBlock { Text = "分隔符", VerticalAlignment = VerticalAlignment.Center }, _separator }), _capitalize, _number),
            p => { p.Margin = new Thickness(0, 12, 0, 0); p.IsVisible = false; });

        var regenerate = new Button { Content = "重新生成" };
        var cancel = new Button { Content = "取消", MinWidth = 80, IsCancel = true };
        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                Ui.With(Ui.Row(_modePassword, _modePassphrase), r => r.Spacing = 18),
                _passwordPane,
                _passphrasePane,
                Ui.With(_result, r => r.Margin = new Thickness(0, 14, 0, 0)),
                _bar,
                _error,
                DialogKit.ButtonRow(regenerate, cancel, _use),
            },
        };
        shell.ProtectDialog(this);
        VaultUi.Track(this);
        DialogKit.WireActivity(this, shell);

        // Only this radio is wired: both share a group, so switching either way changes its
        // IsChecked, and ModeChangedAsync reads the passphrase radio to pick the mode.
        _modePassword.IsCheckedChanged += async (_, _) => await ModeChangedAsync();
        // PropertyChanged fires for every property, so only Value changes lead to regeneration.
        _length.PropertyChanged += async (_, e) => { if (e.Property == Slider.ValueProperty) await OptionsChangedAsync(); };
        _words.PropertyChanged += async (_, e) => { if (e.Property == Slider.ValueProperty) await OptionsChangedAsync(); };
        foreach (var box in new[] { _lower, _upper, _digits, _symbols })
        {
            // Character classes go through ClassChangedAsync so that at least one stays selected.
            box.IsCheckedChanged += async (_, _) => await ClassChangedAsync();
        }

        foreach (var box in new[] { _ambiguous, _capitalize, _number })
        {
            box.IsCheckedChanged += async (_, _) => await OptionsChangedAsync();
        }

        // Every keystroke regenerates; older replies still on their way are dropped by the
        // generation check.
        _separator.TextChanged += async (_, _) => await OptionsChangedAsync();
        regenerate.Click += async (_, _) => await RegenerateAsync();
        cancel.Click += (_, _) => Close();
        _use.Click += (_, _) =>
        {
            // Use is enabled only after a successful generation, so this copies a value the vault
            // returned.
            _chosen = _result.Text;
            Close();
        };
        // The first value is requested when the window opens, not in the constructor.
        Opened += async (_, _) => await RegenerateAsync();
        // The generated value is cleared from the box once the dialog closes; the generation is
        // moved on too, so a reply still on its way is dropped rather than written back.
        Closed += (_, _) => { _generation++; _result.Text = ""; };

        // Labels are filled before _ready is set, since OptionsChangedAsync would not run yet.
        UpdateLabels();
        _ready = true;
    }

    /// <summary>打开生成器并在 Use 被选中时返回结果。</summary>
    public static async Task<string?> AskAsync(Window owner, MacController shell)
    {
        var window = new PasswordGeneratorWindow(shell);
        await VaultUi.ShowModalAsync(window, owner);
        // An empty result, as after cancel or a close before any value arrived, is reported as
        // null.
        return string.IsNullOrEmpty(window._chosen) ? null : window._chosen;
    }

    private GeneratorOptions Options() => new(
        Passphrase: _modePassphrase.IsChecked == true,
        Length: (int)_length.Value,
        Lower: _lower.IsChecked == true,
        Upper: _upper.IsChecked == true,
        Digits: _digits.IsChecked == true,
        Symbols: _symbols.IsChecked == true,
        ExcludeAmbiguous: _ambiguous.IsChecked == true,
        Words: (int)_words.Value,
        Separator: _separator.Text ?? "",
        Capitalize: _capitalize.IsChecked == true,
        Number: _number.IsChecked == true);

    private void UpdateLabels()
    {
        _lengthText.Text = Strings.GenLength((int)_length.Value);
        _wordsText.Text = Strings.GenWords((int)_words.Value);
    }

    private async Task RegenerateAsync()
    {
        // Example: two quick slider moves send requests 5 and 6; if reply 5 comes back after 6 was
        // sent, 5 no longer equals _generation and it is ignored.
        var gen = ++_generation;
        var options = Options();
        var result = await _shell.VaultCallAsync(a => a.Generate(options));
        // Also drops replies that arrive after the window closed, since Closed raises the number.
        if (gen != _generation)
        {
            return;
        }

        if (!result.Ok)
        {
            // On failure the box keeps its last value but Use is disabled, so it cannot be taken.
            _error.Text = result.Error ?? "";
            _use.IsEnabled = false;
            return;
        }

        _error.Text = "";
        _use.IsEnabled = true;
        _result.Text = result.Value!.Value;
        _bar.Set(result.Value.Strength.Label, result.Value.Strength.Bits);
    }

    private async Task ModeChangedAsync()
    {
        if (!_ready)
        {
            return;
        }

        var passphrase = _modePassphrase.IsChecked == true;
        _passwordPane.IsVisible = !passphrase;
        _passphrasePane.IsVisible = passphrase;
        await RegenerateAsync();
    }

    private async Task OptionsChangedAsync()
    {
        if (!_ready || _adjusting)
        {
            return;
        }

        // Labels are refreshed here because sliders reach the vault only through this method.
        UpdateLabels();
        await RegenerateAsync();
    }

    /// <summary>清空全部字符类会让生成器无可用字符：保留小写。</summary>
    private async Task ClassChangedAsync()
    {
        if (!_ready || _adjusting)
        {
            return;
        }

        // Example: unchecking digits while it is the only class leaves all four off, so lowercase
        // is turned back on.
        if (_lower.IsChecked != true && _upper.IsChecked != true && _digits.IsChecked != true && _symbols.IsChecked != true)
        {
            _adjusting = true;
            // Setting this raises ClassChangedAsync again, which returns at once because
            // _adjusting is set, so only the call below regenerates.
            _lower.IsChecked = true;
            _adjusting = false;
        }

        await RegenerateAsync();
    }
}
