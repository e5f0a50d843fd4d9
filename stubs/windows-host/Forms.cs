// Stands in for System.Windows.Forms (Windows Desktop) on Linux: the tray members TrayService and
// Snapshots use. The notification area is a plain small window (Avalonia) at the screen's bottom
// right, shown while the icon is visible, with a blank placeholder icon and the tooltip text: a left
// click raises MouseClick, a right click opens the menu's items, whose click raises the item's Click.
// A balloon is written to stderr and shown in a small window for its timeout; its click raises
// BalloonTipClicked, its closing BalloonTipClosed. For snapshots the menu lays itself out and draws
// into a Bitmap.
using System.Collections.ObjectModel;
using System.Drawing;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;

namespace System.Windows.Forms;

/// <summary>
/// Each popup's handlers first check that it is still the NotifyIcon's current window or balloon,
/// so a balloon closed after being replaced raises nothing, and the context menu is rebuilt from
/// Items every time it opens.
/// </summary>
public static class Application
{
    /// <summary>There is no Windows message queue here, so nothing is pending.</summary>
    public static void DoEvents() { }
}

public enum MouseButtons { None = 0, Left = 0x100000 }

public enum ToolTipIcon { None, Info }

public class MouseEventArgs(MouseButtons button) : EventArgs
{
    public MouseButtons Button { get; } = button;
}

public delegate void MouseEventHandler(object? sender, MouseEventArgs e);

public class NotifyIcon : IDisposable
{
    private string _text = "";
    private bool _visible;
    private Window? _window, _balloon;
    private TextBlock? _label;

    public ContextMenuStrip? ContextMenuStrip { get; set; }
    public Icon? Icon { get; set; }

    /// <summary>Shows or closes the notification-area window (and hides a balloon).</summary>
    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            if (value && _window is null)
            {
                var icon = new Border { Width = 24, Height = 24, Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new(1) };
                _label = new TextBlock { Text = _text, VerticalAlignment = VerticalAlignment.Center };
                Window window = _window = Corner("通知区域", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { icon, _label } }, 0);
                window.PointerReleased += (_, e) =>
                {
                    if (e.InitialPressMouseButton == MouseButton.Left) MouseClick?.Invoke(this, new MouseEventArgs(MouseButtons.Left));
                    else if (e.InitialPressMouseButton == MouseButton.Right) ContextMenuStrip?.Open(window);
                };
                window.Closed += (_, _) => _window = null;
                window.Show();
            }
            else if (!value)
            {
                _balloon?.Close();
                _window?.Close();
            }
        }
    }

    /// <summary>Windows refuses tooltips over 127 characters; so does this.</summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = value.Length <= 127 ? value : throw new ArgumentOutOfRangeException(nameof(value));
            if (_label is not null) _label.Text = value;
        }
    }

    public event MouseEventHandler? MouseClick;
    public event EventHandler? BalloonTipClicked;
    public event EventHandler? BalloonTipClosed;

    /// <summary>A new balloon replaces the one shown, which then closes without BalloonTipClosed.</summary>
    public void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon)
    {
        // WinForms throws ArgumentOutOfRangeException for a negative timeout and ArgumentException
        // for a null or empty tipText; this stub checks neither.
        if (!Visible) return;
        Console.Error.WriteLine($"[tray] {tipTitle}: {tipText}");
        Window? previous = _balloon;
        _balloon = null;
        previous?.Close();
        var text = new StackPanel
        {
            MaxWidth = 320,
            Children = { new TextBlock { Text = tipTitle, FontWeight = FontWeight.Bold }, new TextBlock { Text = tipText, TextWrapping = TextWrapping.Wrap } },
        };
        Window balloon = _balloon = Corner(tipTitle, text, (int)((_window?.Bounds.Height ?? 0) * (_window?.RenderScaling ?? 1)) + 16);
        balloon.PointerReleased += (_, _) =>
        {
            if (_balloon != balloon) return;
            _balloon = null;
            balloon.Close();
            BalloonTipClicked?.Invoke(this, EventArgs.Empty);
        };
        balloon.Closed += (_, _) =>
        {
            if (_balloon != balloon) return;
            _balloon = null;
            BalloonTipClosed?.Invoke(this, EventArgs.Empty);
        };
        DispatcherTimer.RunOnce(() => { if (_balloon == balloon) balloon.Close(); }, TimeSpan.FromMilliseconds(timeout));
        balloon.Show();
    }

    /// <summary>A small window that keeps to the screen's bottom right, <paramref name="above"/> pixels up.</summary>
    private static Window Corner(string title, Control content, int above)
    {
        var window = new Window
        {
            Title = title, Content = new Border { Padding = new(10), Child = content }, SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false, ShowInTaskbar = false, ShowActivated = false, Topmost = true,
        };
        window.SizeChanged += (_, _) =>
        {
            if (window.Screens.ScreenFromWindow(window) is not { } screen) return;
            Avalonia.PixelSize size = Avalonia.PixelSize.FromSize(window.ClientSize, screen.Scaling);
            window.Position = new(screen.WorkingArea.Right - size.Width - 8, screen.WorkingArea.Bottom - size.Height - 8 - above);
        };
        return window;
    }

    public void Dispose() => Visible = false;
}

public class ToolStripItem
{
    public string Text { get; set; } = "";
    public bool Enabled { get; set; } = true;
    internal virtual int Height => 24;
}

public class ToolStripSeparator : ToolStripItem
{
    internal override int Height => 7;
}

public class ToolStripMenuItem : ToolStripItem
{
    public ToolStripMenuItem(string text) => Text = text;

    public bool Checked { get; set; }

    public event EventHandler? Click;

    /// <summary>
    /// Raises Click even for a disabled item, unlike WinForms, whose PerformClick does nothing
    /// unless the item is enabled and available.
    /// </summary>
    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class ToolStripItemCollection : Collection<ToolStripItem>
{
    public new int Add(ToolStripItem value)
    {
        base.Add(value);
        return Count - 1;
    }
}

public class ContextMenuStrip : IDisposable
{
    private const int CheckColumn = 30, Padding = 2, RightMargin = 36;
    private static readonly SKTypeface Face = SKFontManager.Default.MatchCharacter('锁') ?? SKTypeface.Default;
    private Point _location;

    public ToolStripItemCollection Items { get; } = new();

    public Rectangle Bounds
    {
        // WinForms takes Bounds from the rendered menu; here it is computed from fixed numbers.
        // Width is 30, plus the widest text at size 12 rounded up, plus 36. Height is 24 per item
        // and 7 per separator, plus 4, so two items and a separator give 59.
        get
        {
            using var font = new SKFont(Face, 12);
            float text = Items.Select(i => font.MeasureText(i.Text)).DefaultIfEmpty(0).Max();
            return new Rectangle(_location, new Size(CheckColumn + (int)Math.Ceiling(text) + RightMargin,
                Items.Sum(i => i.Height) + 2 * Padding));
        }
    }

    /// <summary>
    /// In this stub Show only records the location that Bounds reports, and Hide does nothing,
    /// unlike WinForms, where they display and close the menu.
    /// </summary>
    public void Show(Point position) => _location = position;

    public void Hide() { }

    /// <summary>Opens the items at the pointer over <paramref name="target"/>, as they are now.</summary>
    internal void Open(Control target)
    {
        var menu = new ContextMenu();
        foreach (ToolStripItem item in Items)
        {
            if (item is ToolStripSeparator)
            {
                menu.Items.Add(new Separator());
                continue;
            }
            var entry = new MenuItem { Header = item.Text, IsEnabled = item.Enabled };
            if (item is ToolStripMenuItem menuItem)
            {
                entry.ToggleType = MenuItemToggleType.CheckBox;
                entry.IsChecked = menuItem.Checked;
                entry.Click += (_, _) => menuItem.PerformClick();
            }
            menu.Items.Add(entry);
        }
        menu.Open(target);
    }

    /// <summary>Draws the menu, laid out as Windows' light menu, into <paramref name="targetBounds"/>.</summary>
    public void DrawToBitmap(Bitmap bitmap, Rectangle targetBounds)
    {
        using var canvas = new SKCanvas(bitmap.Pixels);
        canvas.ClipRect(SKRect.Create(targetBounds.X, targetBounds.Y, targetBounds.Width, targetBounds.Height));
        canvas.Translate(targetBounds.X, targetBounds.Y);
        using var font = new SKFont(Face, 12);
        using var fill = new SKPaint { IsAntialias = true, Color = new SKColor(0xF2, 0xF2, 0xF2) };
        using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = new SKColor(0xCC, 0xCC, 0xCC) };
        canvas.DrawRect(0, 0, targetBounds.Width, targetBounds.Height, fill);
        canvas.DrawRect(0.5f, 0.5f, targetBounds.Width - 1, targetBounds.Height - 1, line);
        float y = Padding;
        foreach (ToolStripItem item in Items)
        {
            if (item is ToolStripSeparator)
            {
                line.Color = new SKColor(0xD7, 0xD7, 0xD7);
                canvas.DrawLine(CheckColumn, y + item.Height / 2f, targetBounds.Width - Padding, y + item.Height / 2f, line);
            }
            else
            {
                fill.Color = line.Color = item.Enabled ? SKColors.Black : new SKColor(0x6D, 0x6D, 0x6D);
                if (item is ToolStripMenuItem { Checked: true })
                {
                    using var check = new SKPath();
                    check.MoveTo(10, y + 12);
                    check.LineTo(14, y + 16);
                    check.LineTo(21, y + 8);
                    line.StrokeWidth = 1.5f;
                    canvas.DrawPath(check, line);
                    line.StrokeWidth = 1;
                }
                canvas.DrawText(item.Text, CheckColumn, y + 16, SKTextAlign.Left, font, fill);
            }
            y += item.Height;
        }
    }

    public void Dispose() { }
}
