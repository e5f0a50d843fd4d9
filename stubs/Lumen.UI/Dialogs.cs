// Stand-in for Lumen.UI's in-window dialogs and toasts (Lumen.UI.Controls): DialogHost draws dialogs
// over its content, Dialog asks through the host around an anchor, ToastHost and Toast show short
// notices that go away by themselves.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Lumen.UI.Controls;

/// <summary>Shows dialogs on a dimmed layer over its content, newest on top.</summary>
public class DialogHost : ContentControl
{
    public static readonly StyledProperty<bool> CloseOnClickAwayProperty =
        AvaloniaProperty.Register<DialogHost, bool>(nameof(CloseOnClickAway), true);
    public static readonly StyledProperty<double> DialogMaxWidthProperty =
        AvaloniaProperty.Register<DialogHost, double>(nameof(DialogMaxWidth), 560);

    private readonly Panel _layer = new() { IsVisible = false };
    private readonly List<Open> _open = new();

    private sealed record Open(Control Content, Border Card, Panel Frame, TaskCompletionSource<object?> Done);

    /// <summary>Whether a click on the dimmed area closes the top dialog (with a null result).</summary>
    public bool CloseOnClickAway { get => GetValue(CloseOnClickAwayProperty); set => SetValue(CloseOnClickAwayProperty, value); }
    public double DialogMaxWidth { get => GetValue(DialogMaxWidthProperty); set => SetValue(DialogMaxWidthProperty, value); }

    /// <summary>The host around the visual, or else the first one in its window.</summary>
    public static DialogHost? FindFor(Visual visual) =>
        visual.GetSelfAndVisualAncestors().OfType<DialogHost>().FirstOrDefault()
        ?? TopLevel.GetTopLevel(visual)?.GetVisualDescendants().OfType<DialogHost>().FirstOrDefault();

    /// <summary>Closes every open dialog, newest first; each one's caller gets <paramref name="result"/>.</summary>
    public void Close(object? result)
    {
        for (var i = _open.Count - 1; i >= 0; i--)
            if (i < _open.Count) Finish(_open[i], result);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        (_layer.Parent as Panel)?.Children.Remove(_layer);
        e.NameScope.Find<Panel>("PART_Root")?.Children.Add(_layer);
    }

    internal Task<object?> Show(Control content)
    {
        var backdrop = new Border { Classes = { "lumen-backdrop" } };
        var card = new Border { Classes = { "lumen-dialog" }, MaxWidth = DialogMaxWidth, Child = content };
        var entry = new Open(content, card, new Panel { Children = { backdrop, card } }, new TaskCompletionSource<object?>());
        backdrop.PointerPressed += (_, _) => { if (CloseOnClickAway) Finish(entry, null); };
        _open.Add(entry);
        // Visible before the frame goes in, so content can take the focus when it is attached.
        _layer.IsVisible = true;
        _layer.Children.Add(entry.Frame);
        return entry.Done.Task;
    }

    /// <summary>Closes the open dialog that is or holds <paramref name="visual"/>; false if none does.</summary>
    internal bool CloseFor(Visual visual, object? result)
    {
        foreach (var entry in _open)
            if (entry.Content == visual || entry.Content.IsVisualAncestorOf(visual))
            {
                Finish(entry, result);
                return true;
            }
        return false;
    }

    private void Finish(Open entry, object? result)
    {
        if (!_open.Remove(entry)) return;
        _layer.Children.Remove(entry.Frame);
        // The content leaves its frame so the caller may show it again.
        entry.Card.Child = null;
        _layer.IsVisible = _open.Count > 0;
        entry.Done.TrySetResult(result);
    }
}

/// <summary>Dialogs drawn in the DialogHost of the anchor's window.</summary>
public static class Dialog
{
    /// <summary>Shows <paramref name="content"/> until <see cref="Close"/> is called for it; returns the result given there.</summary>
    public static Task<object?> ShowAsync(Control content, Visual? anchor)
    {
        var host = anchor is null ? null : DialogHost.FindFor(anchor);
        return host is null
            ? throw new InvalidOperationException("No DialogHost around or inside the anchor's window.")
            : host.Show(content);
    }

    /// <summary>Closes the dialog that is or holds <paramref name="content"/>.</summary>
    public static void Close(Visual content, object? result)
    {
        foreach (var host in content.GetVisualAncestors().OfType<DialogHost>())
            if (host.CloseFor(content, result)) return;
    }

    /// <summary>True when the confirm button was chosen; <paramref name="danger"/> draws it as a destructive action.</summary>
    public static async Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText,
        bool danger, Visual? anchor)
    {
        var cancel = new Button { Content = cancelText, IsCancel = true, MinWidth = 88 };
        var confirm = new Button { Content = confirmText, IsDefault = true, MinWidth = 88, Classes = { danger ? "danger" : "primary" } };
        var body = Body(title, message, cancel, confirm);
        cancel.Click += (_, _) => Close(body, false);
        confirm.Click += (_, _) => Close(body, true);
        return await ShowAsync(body, anchor) is true;
    }

    public static async Task AlertAsync(string title, string message, string okText, Visual? anchor)
    {
        var ok = new Button { Content = okText, IsDefault = true, IsCancel = true, MinWidth = 88, Classes = { "primary" } };
        var body = Body(title, message, ok);
        ok.Click += (_, _) => Close(body, null);
        await ShowAsync(body, anchor);
    }

    private static StackPanel Body(string title, string message, params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in buttons)
        {
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            row.Children.Add(button);
        }
        // The last button is the main one and takes the focus.
        buttons[^1].AttachedToVisualTree += (s, _) => Dispatcher.UIThread.Post(() => ((Button)s!).Focus());
        return new StackPanel
        {
            Spacing = 14,
            MinWidth = 320,
            Children =
            {
                new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Classes = { "title" } },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                row,
            },
        };
    }
}

/// <summary>Where Toast.Show draws in a window: a stack at the bottom centre over the content.</summary>
public class ToastHost : StackPanel
{
    public ToastHost()
    {
        Spacing = 8;
        Margin = new Thickness(16, 0, 16, 20);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
    }
}

public static class Toast
{
    /// <summary>Shows a notice in the first ToastHost of <paramref name="host"/> for <paramref name="duration"/>
    /// (4 s when null); a click dismisses it earlier. Without a ToastHost nothing is shown.</summary>
    public static void Show(string message, string? title, Severity severity, TimeSpan? duration, TopLevel? host)
    {
        if (host?.GetVisualDescendants().OfType<ToastHost>().FirstOrDefault() is not { } target) return;
        var text = new StackPanel { Spacing = 2 };
        if (!string.IsNullOrEmpty(title))
            text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Classes = { "strong" } });
        text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        var icon = new Icon { Kind = InfoBar.IconOf(severity), Size = 16, Margin = new Thickness(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(icon, Dock.Left);
        var toast = new Border
        {
            Classes = { "lumen-toast", InfoBar.ClassOf(severity) },
            Child = new DockPanel { Children = { icon, text } },
        };
        toast.PointerPressed += (_, _) => target.Children.Remove(toast);
        target.Children.Add(toast);
        DispatcherTimer.RunOnce(() => target.Children.Remove(toast), duration ?? TimeSpan.FromSeconds(4));
    }
}
