/*
 * Base for small dialogs that fixes the width, sizes the height to the content unless resizable,
 * and closes on an unhandled Escape. Subclasses call SetBody to place one control and a toast
 * layer inside a dialog host, then ShowNearMain to open the window centred over the main window
 * when it is visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Lumen.UI.Controls;

namespace LorbeLia.Windows.Views;

/// A minimal dialog hosting one piece of content.
internal class SmallWindow : Window
{
    private readonly Panel _root = new();

    protected SmallWindow(double width, bool resizable = false)
    {
        Width = width;
        SizeToContent = resizable ? SizeToContent.Manual : SizeToContent.Height;
        CanResize = resizable;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = AppIconImage.Create();

        Content = new DialogHost { Content = _root };
        KeyDown += (_, e) =>
        {
            // Only an unhandled Escape closes the window, so a child control that consumed the key
            // keeps the dialog open.
            if (e.Key == Key.Escape && !e.Handled)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    protected void SetBody(Control body, Thickness? padding = null)
    {
        _root.Children.Clear();
        _root.Children.Add(new Avalonia.Controls.Border { Padding = padding ?? new Thickness(24, 22), Child = body });
        _root.Children.Add(new ToastHost());
    }

    protected void ShowNearMain()
    {
        var main = MainWindow.Instance;
        if (main is { IsVisible: true })
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Show(main);
        }
        else
        {
            Show();
        }
        Activate();
    }
}
