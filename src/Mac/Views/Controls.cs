using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorbeLia.Windows;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>The credential step: master password plus an optional key file, given as
/// <see cref="VaultCreds"/>. Return in the password field raises Submit.</summary>
internal sealed class CredsBox : StackPanel
{
    private readonly TextBlock _caption = new() { Margin = new Thickness(0, 0, 0, 4) };
    // Undo off, so a cleared password cannot come back.
    private readonly TextBox _password = new() { PasswordChar = '•', IsUndoEnabled = false };
    private readonly TextBlock _error = DialogKit.Text("", VaultUi.ErrorBrush, 12, top: 4);
    private readonly TextBlock _keyName = DialogKit.Text("", VaultUi.MutedBrush, 12);
    private readonly Button _drop = DialogKit.Btn("不使用");
    private readonly StackPanel _keyRow;
    private byte[]? _keyFile;

    public event Action? Submit;
    public event Action? PasswordChanged;

    public CredsBox()
    {
        var pick = DialogKit.Btn("选择密钥文件…");
        _keyName.VerticalAlignment = VerticalAlignment.Center;
        _keyName.TextWrapping = TextWrapping.NoWrap;
        _keyName.TextTrimming = TextTrimming.CharacterEllipsis;
        _keyName.MaxWidth = 240;
        _keyRow = Ui.With(Ui.Row(pick, _drop, _keyName), r => { r.Spacing = 8; r.Margin = new Thickness(0, 8, 0, 0); });
        Children.Add(_caption);
        Children.Add(_password);
        Children.Add(_error);
        Children.Add(_keyRow);
        Caption = "主密码";
        SetKeyFile(null, null);
        ShowError(null);

        pick.Click += async (_, _) => await PickKeyFileAsync();
        _drop.Click += (_, _) => SetKeyFile(null, null);
        _password.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Submit?.Invoke();
        }, RoutingStrategies.Tunnel);
        _password.TextChanged += (_, _) =>
        {
            // Typing clears a stale error. The event also comes (later) when code empties the box,
            // which must not hide the error shown after a failed attempt.
            if (Password.Length > 0) ShowError(null);
            PasswordChanged?.Invoke();
        };
    }

    public string Caption { get => _caption.Text ?? ""; set => _caption.Text = value; }
    public bool ShowKeyFile { get => _keyRow.IsVisible; set => _keyRow.IsVisible = value; }
    public string Password => _password.Text ?? "";
    public VaultCreds Creds => new(Password, _keyFile);

    // Posted, so it also works right after the box has been made visible.
    public void FocusPassword() => Dispatcher.UIThread.Post(() => _password.Focus(), DispatcherPriority.Background);

    public void ShowError(string? message)
    {
        _error.Text = message ?? "";
        _error.IsVisible = !string.IsNullOrEmpty(message);
    }

    /// <summary>Empties the password; with forgetKeyFile (the default) the key file is forgotten too, leaving
    /// the box blank. A failed unlock passes false so only the password has to be typed again.</summary>
    public void Clear(bool forgetKeyFile = true)
    {
        _password.Text = "";
        if (forgetKeyFile) SetKeyFile(null, null);
    }

    private async Task PickKeyFileAsync()
    {
        var path = await VaultUi.PickOpenFileAsync(this, "密钥文件（可选）");
        if (path is null) return;
        var (bytes, error) = KeyFileRules.Load(path);
        // A file that cannot be used keeps the earlier choice.
        if (bytes is null) { ShowError(error); return; }
        ShowError(null);
        SetKeyFile(bytes, System.IO.Path.GetFileName(path));
    }

    private void SetKeyFile(byte[]? bytes, string? name)
    {
        _keyFile = bytes;
        _keyName.Text = bytes is null ? "未选择密钥文件" : Strings.KeyFileChosen(name ?? "");
        _drop.IsVisible = bytes is not null;
    }
}

/// <summary>A text box for a secret: masked with a 显示/隐藏 button, or plain when Masked is false.</summary>
internal sealed class SecretBox : UserControl
{
    private readonly TextBox _box = new() { IsUndoEnabled = false, FontFamily = VaultUi.Mono };
    private readonly Button _toggle = new() { Content = "显示", Margin = new Thickness(6, 0, 0, 0), Focusable = false };
    // _shown is a reveal request, dropped whenever the box is cleared or its mode is set.
    private bool _masked = true, _shown;

    public event Action? TextChanged;

    public SecretBox()
    {
        DockPanel.SetDock(_toggle, Dock.Right);
        Content = new DockPanel { Children = { _toggle, _box } };
        _toggle.Click += (_, _) => { _shown = !_shown; Apply(); };
        _box.TextChanged += (_, _) => TextChanged?.Invoke();
        Apply();
    }

    public string Text { get => _box.Text ?? ""; set => _box.Text = value; }

    public bool Masked { get => _masked; set { _masked = value; _shown = false; Apply(); } }

    public void Clear()
    {
        _shown = false;
        Text = "";
        Apply();
    }

    private void Apply()
    {
        _box.PasswordChar = _masked ? '•' : '\0';
        _box.RevealPassword = !_masked || _shown;
        _toggle.IsVisible = _masked;
        _toggle.Content = _shown ? "隐藏" : "显示";
    }
}

/// <summary>Five segments, as many lit in the label's colour as the strength earns, with the label
/// and the bit estimate beside them.</summary>
internal sealed class StrengthBar : Border
{
    private static readonly IBrush TrackBrush = VaultUi.Brush(0x33808080);
    private readonly Border[] _segments = new Border[5];
    private readonly TextBlock _text = new() { FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    public StrengthBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < _segments.Length; i++)
            row.Children.Add(_segments[i] = new Border { Width = 30, Height = 5, CornerRadius = new CornerRadius(2.5) });
        Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { row, _text } };
        HorizontalAlignment = HorizontalAlignment.Left;
        Clear();
    }

    public void Set(string label, double bits = 0)
    {
        var lit = StrengthDisplay.Segments(label);
        var tint = VaultUi.Brush(StrengthDisplay.Color(label));
        for (var i = 0; i < _segments.Length; i++) _segments[i].Background = i < lit ? tint : TrackBrush;
        var estimate = StrengthDisplay.Bits(bits);
        _text.Text = StrengthDisplay.Text(label) + (estimate.Length > 0 ? "  ·  " + estimate : "");
        _text.Foreground = tint;
    }

    public void Clear()
    {
        foreach (var segment in _segments) segment.Background = TrackBrush;
        _text.Text = "";
    }
}

/// <summary>The countdown ring beside a TOTP code: an arc from twelve o'clock over the part of the
/// period left, with the seconds in its centre.</summary>
internal sealed class TotpRing : Grid
{
    private const double Size = 32;
    private readonly Arc _arc = new() { Width = Size, Height = Size, StrokeThickness = 3, StartAngle = -90, StrokeLineCap = PenLineCap.Round };
    private readonly TextBlock _label = new() { FontSize = 11, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    public TotpRing()
    {
        Width = Height = Size;
        Children.Add(new Ellipse { Width = Size, Height = Size, StrokeThickness = 3, Stroke = VaultUi.Brush(0x33808080) });
        Children.Add(_arc);
        Children.Add(_label);
    }

    public void Set(double fraction, int secondsLeft)
    {
        var color = VaultUi.Brush(TotpCountdown.ColorArgb(secondsLeft));
        _arc.Stroke = color;
        _arc.SweepAngle = 360 * Math.Clamp(fraction, 0, 1);
        _label.Text = secondsLeft.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _label.Foreground = color;
    }
}
