using System.Drawing;
using System.Windows.Forms;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Services;

/// <summary>
/// The notification-area icon (Windows Forms NotifyIcon) with its menu, state icon, tooltip and
/// balloons. Created on the UI thread, whose message loop also serves these windows; the events
/// are raised there.
/// </summary>
internal sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _lock = new("锁定密码库") { Enabled = false };
    private readonly ToolStripMenuItem _autoStart = new("开机自启");
    private Action? _balloonClick;

    public event Action? OpenRequested;
    public event Action? SettingsRequested;
    public event Action? LockVaultRequested;
    /// <summary>The wanted new state; the check mark follows only through SetAutoStartChecked.</summary>
    public event Action<bool>? AutoStartToggled;
    public event Action? CheckUpdateRequested;
    public event Action? ExitRequested;

    public TrayService()
    {
        _lock.Click += (_, _) => LockVaultRequested?.Invoke();
        _autoStart.Click += (_, _) => AutoStartToggled?.Invoke(!_autoStart.Checked);
        _menu.Items.Add(Item("打开 LorbeLia", () => OpenRequested?.Invoke()));
        _menu.Items.Add(Item("设置", () => SettingsRequested?.Invoke()));
        _menu.Items.Add(_lock);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_autoStart);
        _menu.Items.Add(Item("检查更新", () => CheckUpdateRequested?.Invoke()));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Item("退出 LorbeLia", () => ExitRequested?.Invoke()));

        // No tray art ships: the system's application and warning icons stand for the two states.
        _icon = new NotifyIcon { ContextMenuStrip = _menu, Icon = SystemIcons.Application, Text = "LorbeLia", Visible = true };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenRequested?.Invoke(); };
        // A balloon's action runs at most once, and only for the balloon it came with.
        _icon.BalloonTipClicked += (_, _) => { Action? click = _balloonClick; _balloonClick = null; click?.Invoke(); };
        _icon.BalloonTipClosed += (_, _) => _balloonClick = null;
    }

    public void SetState(TrayState state, string tooltip)
    {
        _icon.Icon = state == TrayState.Warning ? SystemIcons.Warning : SystemIcons.Application;
        _icon.Text = tooltip;
    }

    public void SetVaultUnlocked(bool unlocked) => _lock.Enabled = unlocked;

    public void SetAutoStartChecked(bool on) => _autoStart.Checked = on;

    public void ShowBalloon(string title, string text, Action? onClick)
    {
        _balloonClick = onClick;
        _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
    }

    // ── Snapshot mode only ──

    /// <summary>Opens the menu at a screen point and returns its bounds.</summary>
    public Rectangle ShowMenuForSnapshot(Point at)
    {
        _menu.Show(at);
        return _menu.Bounds;
    }

    public void DrawMenu(Bitmap target) =>
        _menu.DrawToBitmap(target, new Rectangle(0, 0, target.Width, target.Height));

    public void HideMenu() => _menu.Hide();

    public void Dispose()
    {
        // Hidden first, so no dead icon lingers in the notification area.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }

    private static ToolStripMenuItem Item(string text, Action onClick)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => onClick();
        return item;
    }
}
