// Stand-in for Devolutions.AvaloniaTheme.MacOS.DevolutionsMacOsTheme (the Devolutions macOS theme
// package): Avalonia's Fluent theme in macOS colours, sizes and corners (DevolutionsMacOsTheme.axaml).
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Devolutions.AvaloniaTheme.MacOS;

public class DevolutionsMacOsTheme : Styles
{
    public DevolutionsMacOsTheme() => AvaloniaXamlLoader.Load(this);
}
