/*
 * Builds one settings row as a two-column grid. The title and an optional description sit on the
 * left, and the caller's control sits on the right.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace LorbeLia.Windows.Views;

/// <summary>设置窗体的行：控件在右，说明写在下。</summary>
internal static class SettingRows
{
    internal static Grid SettingRow(string title, string description, Control control)
    {
        // Column 0 is star-sized and takes the leftover width, while column 1 sizes to the
        // control, so wrapping text shrinks instead of pushing the control out.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Classes = { "setting" } };
        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
            Spacing = 2,
        };
        text.Children.Add(Ui.Text(title, "medium"));
        // A null or empty description adds no caption line, so the title alone is centred beside
        // the control.
        if (!string.IsNullOrEmpty(description))
            text.Children.Add(Ui.Text(description, "caption", "tertiary"));
        grid.Children.Add(text);

        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }
}
