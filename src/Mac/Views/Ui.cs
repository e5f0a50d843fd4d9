using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace LorbeLia.Mac.Views;

/// <summary>Layout helpers for the plain Avalonia controls the Mac windows are built from.</summary>
internal static class Ui
{
    public static T With<T>(T control, Action<T> set)
    {
        set(control);
        return control;
    }

    public static StackPanel Column(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    public static StackPanel Row(params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>Wrapping text; the default is the 13 px system text.</summary>
    public static TextBlock Text(string text, double size = 13, FontWeight? weight = null, double opacity = 1) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? FontWeight.Normal,
        Opacity = opacity,
        TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Dim(string text) => With(Text(text, 12), t => t.Foreground = VaultUi.MutedBrush);

    public static TextBlock Heading(string text) => Text(text, 22, FontWeight.SemiBold);

    public static Border Card(Control content) => new()
    {
        Child = content,
        Padding = new Thickness(14, 12),
        CornerRadius = new CornerRadius(10),
        BorderThickness = new Thickness(1),
        BorderBrush = VaultUi.Brush(0x40808080),
        Background = VaultUi.Brush(0x0D808080),
    };

    /// <summary>A primary button carries Fluent's accent class (macOS blue in the theme).</summary>
    public static Button Button(string text, Action onClick, bool primary = false)
    {
        var button = new Button { Content = text, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (primary) button.Classes.Add("accent");
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Asks for one line of text; null when cancelled.</summary>
    public static async Task<string?> PromptAsync(Window owner, string title, string prompt, string value)
    {
        string? result = null;
        var box = new TextBox { Text = value, MaxLength = 500 };
        var ok = DialogKit.Btn("确定", 80);
        ok.IsDefault = true;
        var cancel = DialogKit.Btn("取消", 80);
        cancel.IsCancel = true;
        var dialog = new Window
        {
            Title = title, Width = 380, SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = With(Column(8, Text(prompt), box, DialogKit.ButtonRow(cancel, ok)), p => p.Margin = new Thickness(20)),
        };
        ok.Click += (_, _) => { result = box.Text ?? ""; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        VaultUi.Track(dialog);
        await VaultUi.ShowModalAsync(dialog, owner);
        return result;
    }
}

/// <summary>The small-window kit of the vault dialogs: text, buttons, button rows and the tracked,
/// capture-protected dialog window.</summary>
internal static class DialogKit
{
    /// <summary>size 0 keeps the default size; top and bottom are margins (topMargin is the same as
    /// top, the spelling EntryEditorWindow uses).</summary>
    public static TextBlock Text(string text, IBrush? brush = null, double size = 0, bool bold = false,
        double top = 0, double bottom = 0, double topMargin = 0)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top + topMargin, 0, bottom),
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        };
        if (brush != null) block.Foreground = brush;
        if (size > 0) block.FontSize = size;
        return block;
    }

    public static Button Btn(string text, double minWidth = 0) =>
        new() { Content = text, MinWidth = minWidth, HorizontalContentAlignment = HorizontalAlignment.Center };

    public static StackPanel ButtonRow(params Control[] buttons) => Ui.With(Ui.Row(buttons), r =>
    {
        r.Spacing = 8;
        r.HorizontalAlignment = HorizontalAlignment.Right;
        r.Margin = new Thickness(0, 16, 0, 0);
    });

    /// <summary>height 0 sizes the window to its content; scroll puts the body in a scroll viewer.
    /// The window is tracked (closed by Quit and on lock), capture-protected while the preference
    /// is on, and counts as vault activity.</summary>
    public static Window Create(MacController shell, string title, double width, Control body, double height = 0, bool scroll = false)
    {
        body.Margin = new Thickness(20);
        var window = new Window
        {
            Title = title,
            Width = width,
            CanResize = scroll,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = scroll ? new ScrollViewer { Content = body } : body,
        };
        if (height > 0) window.Height = height;
        else window.SizeToContent = SizeToContent.Height;
        shell.ProtectDialog(window);
        VaultUi.Track(window);
        WireActivity(window, shell);
        return window;
    }

    /// <summary>Pointer and key input under root counts as vault activity (keeps autolock away);
    /// tunnel sees it before the controls handle it.</summary>
    public static void WireActivity(Control root, MacController shell, bool tunnel = false)
    {
        var routes = tunnel ? RoutingStrategies.Tunnel : RoutingStrategies.Bubble;
        root.AddHandler(InputElement.PointerPressedEvent, (_, _) => shell.NoteVaultActivity(), routes, handledEventsToo: true);
        root.AddHandler(InputElement.PointerMovedEvent, (_, _) => shell.NoteVaultActivity(), routes, handledEventsToo: true);
        root.AddHandler(InputElement.KeyDownEvent, (_, _) => shell.NoteVaultActivity(), routes, handledEventsToo: true);
    }
}
