using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using LorbeLia.Windows.Logic;
using Lumen.UI.Controls;
using Lumen.UI.Icons;

namespace LorbeLia.Windows.Views;

/// <summary>One masked or revealed secret, with its eye. Reveal is requested and never
/// remembered: setting <see cref="Masked"/> or clearing the box hides it again.</summary>
internal sealed class SecretBox : UserControl
{
    /// <summary>
    /// Undo off, so Ctrl+Z cannot bring back a secret that has been replaced or cleared.
    /// </summary>
    private readonly TextBox _box = new() { PasswordChar = '•', IsUndoEnabled = false, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Lumen.UI.Controls.Icon _eye = new() { Size = 14 };
    private readonly Button _toggle;
    /// <summary>
    /// _masked says the field holds a secret; _shown is a reveal request that is dropped whenever
    /// the field is cleared or its mode is set.
    /// </summary>
    private bool _masked = true, _shown;

    public SecretBox()
    {
        // A bare 28×28 toggle with no padding, sitting inside the box on its right.
        _toggle = new Button
        {
            Content = _eye, Width = 28, Height = 28, MinHeight = 0,
            Padding = new Thickness(0), Margin = new Thickness(0, 0, 4, 0),
            Focusable = false,
        };
        _toggle.Classes.Add("ghost");
        _toggle.Classes.Add("icon");
        _toggle.Classes.Add("sm");
        _box.InnerRightContent = _toggle;
        Content = _box;
        // Only the reveal request flips; whether the field is a secret stays as set.
        _toggle.Click += (_, _) => { _shown = !_shown; Apply(); };
        _box.TextChanged += (_, _) => TextChanged?.Invoke();
        Apply();
    }

    public event Action? TextChanged;
    public string Text { get => _box.Text ?? ""; set => _box.Text = value; }
    /// <summary>
    /// Setting Masked, even to its current value, hides a revealed secret again.
    /// </summary>
    public bool Masked { get => _masked; set { _masked = value; _shown = false; Apply(); } }
    public string Placeholder { get => _box.PlaceholderText; set => _box.PlaceholderText = value; }
    public void FocusBox() => _box.Focus();
    /// <summary>
    /// The reveal is dropped before the text is emptied, so whatever is typed next starts hidden.
    /// </summary>
    public void Clear() { _shown = false; Text = ""; Apply(); }

    private void Apply()
    {
        // Text shows when the field holds no secret, or when a masked field has been revealed.
        var show = !_masked || _shown;
        // '\0' sets no mask character for a field that holds no secret.
        _box.PasswordChar = _masked ? '•' : '\0';
        _box.RevealPassword = show;
        _box.Classes.Set("mono", _masked);
        // No eye on an unmasked field, since there is nothing to reveal.
        _toggle.IsVisible = _masked;
        _eye.NameKey = _shown ? "eye-off" : AppIcons.Of(IconKind.ViewShow);
        ToolTip.SetTip(_toggle, _shown ? "隐藏" : "显示");
    }
}

/// <summary>The strength bar: five segments, as many lit and tinted as the strength label
/// earns, the rest on the track brush, with the label and bit estimate beside them.</summary>
internal sealed class StrengthBar : Border
{
    private readonly Border[] _segments;
    private readonly TextBlock _text;

    /// <summary>segmentWidth is the width of each of the five segments.</summary>
    public StrengthBar(double segmentWidth = 34)
    {
        _segments = new Border[5];
        _text = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < _segments.Length; i++)
        {
            _segments[i] = new Border { Width = segmentWidth, Height = 6, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(_segments[i]);
        }
        var inline = new WrapPanel { Orientation = Orientation.Horizontal };
        inline.Children.Add(row);
        inline.Children.Add(_text);
        Child = inline;
        HorizontalAlignment = HorizontalAlignment.Left;
        Clear();
    }

    /// <summary>
    /// Bound to the theme resource rather than given a fixed brush, so unlit segments follow a
    /// theme change; Set binds a lit segment to its tint in place of it (a plain value would be
    /// overwritten when the resource binding next produces).
    /// </summary>
    private static void Track(Border segment) =>
        segment[!Border.BackgroundProperty] = segment.GetResourceObservable("Lumen.Brush.Track").ToBinding();

    public void Set(string label, double bits = 0)
    {
        var lit = StrengthDisplay.Segments(label);
        var tint = VaultUi.Brush(StrengthDisplay.Color(label));
        for (var i = 0; i < _segments.Length; i++)
            if (i < lit) _segments[i][!Border.BackgroundProperty] = new Avalonia.Data.Binding { Source = tint }; else Track(_segments[i]);
        var estimate = StrengthDisplay.Bits(bits);
        // An empty estimate drops the separator, giving the label alone; otherwise "label  ·
        // estimate".
        _text.Text = StrengthDisplay.Text(label) + (estimate.Length > 0 ? "  ·  " + estimate : "");
        _text.Foreground = tint;
    }

    public void Clear()
    {
        foreach (var segment in _segments) Track(segment);
        _text.Text = "";
    }
}

/// <summary>The countdown ring beside a TOTP code: an arc from twelve o'clock sweeping the
/// fraction of the period given, with the seconds left in its centre, both tinted by the
/// colour the countdown picks for them.</summary>
internal sealed class TotpRing : Grid
{
    private const double Size = 34;
    private readonly Avalonia.Controls.Shapes.Arc _arc;
    private readonly TextBlock _label;

    public TotpRing()
    {
        _arc = new Avalonia.Controls.Shapes.Arc { Width = Size, Height = Size, StrokeThickness = 3.5, StartAngle = -90, StrokeLineCap = PenLineCap.Round };
        _label = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 11, FontWeight = FontWeight.SemiBold };
        Width = Height = Size;
        // The faint full ring beneath the arc.
        var track = new Ellipse { Width = Size, Height = Size, StrokeThickness = 3.5 };
        track[!Shape.StrokeProperty] = track.GetResourceObservable("Lumen.Brush.Track").ToBinding();
        Children.Add(track);
        // Children draw in order: the track under the arc, the seconds on top.
        Children.Add(_arc);
        Children.Add(_label);
    }

    public void Set(double fraction, int secondsLeft)
    {
        var color = VaultUi.Brush(TotpCountdown.ColorArgb(secondsLeft));
        _arc.Stroke = color;
        // StartAngle -90 puts the start at twelve o'clock; a fraction of 0.25 sweeps 90 degrees,
        // and values outside 0..1 are clamped, so 1.2 draws the full ring.
        _arc.SweepAngle = 360 * Math.Clamp(fraction, 0, 1);
        // Invariant culture keeps the seconds in plain digits whatever the user's culture.
        _label.Text = secondsLeft.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _label.Foreground = color;
    }
}
