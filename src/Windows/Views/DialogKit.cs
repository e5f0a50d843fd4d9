using System;
using Lumen.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

/// <summary>The window frame every small screen shares, and the controls they build with.</summary>
internal static class DialogKit
{
    /// <summary>Text carrying its style classes rather than a colour of its own.</summary>
    public static TextBlock Text(string text, params string[] classes) => Ui.Text(text, classes);

    /// <summary>One button with its style classes, vertically centred.</summary>
    public static Button Btn(string text, double minWidth = 0, params string[] classes)
    {
        // A minWidth of 0 sets no minimum.
        var button = new Button { Content = text, MinWidth = minWidth, VerticalAlignment = VerticalAlignment.Center };
        foreach (var c in classes) button.Classes.Add(c);
        return button;
    }

    /// <summary>The bottom row of a small window's frame: right-aligned, 8 apart.</summary>
    public static StackPanel ButtonRow(params Control[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0),
        };
        // Buttons keep the order given, so the last one given sits at the far right.
        foreach (var b in buttons) row.Children.Add(b);
        return row;
    }

    /// <summary>One small window, sized the way they all are, its body optionally scrolling.</summary>
    public static VaultWindow Create(ShellController shell, string title, double width,
                                     Control body, double height = 0, bool scroll = false)
    {
        var window = new VaultWindow(shell, title, width, height);
        // With scroll set, the body is wrapped so content taller than a fixed height can still be
        // reached.
        window.SetContent(scroll ? new ScrollViewer { Content = body } : body);
        return window;
    }

    /// <summary>Keeps the vault timer awake while someone is typing, pointing or moving the
    /// pointer anywhere inside <paramref name="root"/>.</summary>
    public static void WireActivity(Control root, ShellController shell)
    {
        // Tunnel routing with handledEventsToo set runs these before any child and even when a
        // child handles the event, so typing in a text box or clicking a button still counts as
        // activity.
        root.AddHandler(InputElement.KeyDownEvent, (_, _) => shell.NoteVaultActivity(), RoutingStrategies.Tunnel, true);
        root.AddHandler(InputElement.PointerPressedEvent, (_, _) => shell.NoteVaultActivity(), RoutingStrategies.Tunnel, true);
        root.AddHandler(InputElement.PointerMovedEvent, (_, _) => shell.NoteVaultActivity(), RoutingStrategies.Tunnel, true);
    }
}

/// <summary>A small dialog window: protected by the shell, tracked so that lock closes it,
/// with the vault timer woken by any use of it.</summary>
internal sealed class VaultWindow : SmallWindow
{
    private readonly ShellController _shell;

    /// <summary>
    /// The second base argument says whether a fixed height was given; a height of zero or less
    /// leaves Height unset.
    /// </summary>
    public VaultWindow(ShellController shell, string title, double width, double height)
        : base(width, height > 0)
    {
        _shell = shell;
        Title = title;
        ShowInTaskbar = false;
        if (height > 0) Height = height;
        shell.ProtectDialog(this);
        // Tracked with no close action of its own, so a lock closes it with plain Close.
        VaultUi.Track(this);
    }

    /// <summary>Fill the frame with its content, with 22/20 padding and the activity tap.</summary>
    public void SetContent(Control body)
    {
        SetBody(body, new Thickness(22, 20));
        // Wired on the window itself, so input anywhere in it, frame included, wakes the timer.
        DialogKit.WireActivity(this, _shell);
    }

    /// <summary>Shows as a modal dialog of the owner when the owner is visible, centred on
    /// it, and otherwise on its own in the middle of the screen; either way it completes
    /// when the window closes.</summary>
    public async System.Threading.Tasks.Task ShowModalAsync(Avalonia.Controls.Window? owner)
    {
        if (owner?.IsVisible == true)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            await ShowDialog(owner);
            return;
        }
        var done = new System.Threading.Tasks.TaskCompletionSource();
        // Subscribed before Show so no close is missed; TrySetResult leaves the task completed
        // once even if Closed fires again.
        Closed += (_, _) => done.TrySetResult();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Show();
        await done.Task;
    }
}
