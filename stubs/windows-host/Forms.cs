// Stands in for System.Windows.Forms (Windows Desktop) on Linux: the tray members TrayService and
// Snapshots use. There is no notification area here, so nothing clicks the icon, a menu item or a
// balloon, and balloons are written to stderr; the menu lays itself out and draws into a Bitmap.
using System.Collections.ObjectModel;
using System.Drawing;
using SkiaSharp;

namespace System.Windows.Forms;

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

    public ContextMenuStrip? ContextMenuStrip { get; set; }
    public Icon? Icon { get; set; }
    public bool Visible { get; set; }

    /// <summary>Windows refuses tooltips over 127 characters; so does this.</summary>
    public string Text
    {
        get => _text;
        set => _text = value.Length <= 127 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public event MouseEventHandler? MouseClick { add { } remove { } }
    public event EventHandler? BalloonTipClicked { add { } remove { } }
    public event EventHandler? BalloonTipClosed { add { } remove { } }

    public void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon)
    {
        if (Visible) Console.Error.WriteLine($"[tray] {tipTitle}: {tipText}");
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

    public event EventHandler? Click { add { } remove { } }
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
        get
        {
            using var font = new SKFont(Face, 12);
            float text = Items.Select(i => font.MeasureText(i.Text)).DefaultIfEmpty(0).Max();
            return new Rectangle(_location, new Size(CheckColumn + (int)Math.Ceiling(text) + RightMargin,
                Items.Sum(i => i.Height) + 2 * Padding));
        }
    }

    public void Show(Point position) => _location = position;

    public void Hide() { }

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
