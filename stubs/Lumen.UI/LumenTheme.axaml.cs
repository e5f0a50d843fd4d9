// Stand-in for Lumen.UI's theme and start-up hook (namespace Lumen.UI): LumenTheme is the Fluent theme
// plus the Lumen.* resources (light and dark), the control templates and the style classes.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using Lumen.UI.Services;

namespace Lumen.UI;

public class LumenTheme : Styles
{
    /// <summary>The theme that ThemeManager.SetAccent recolours (the last one created).</summary>
    internal static LumenTheme? Current { get; private set; }

    private readonly FluentTheme _fluent;

    public LumenTheme()
    {
        AvaloniaXamlLoader.Load(this);
        _fluent = this.OfType<FluentTheme>().First();
        // NavList keeps Fluent's ListBox look; its own theme key lets App styles target lc|NavList.
        if (_fluent.TryGetResource(typeof(ListBox), null, out var listBox) && listBox is ControlTheme basis)
            Resources[typeof(NavList)] = new ControlTheme(typeof(NavList)) { BasedOn = basis };
        ApplyAccent(ThemeManager.Accent);
        Current = this;
    }

    /// <summary>Sets the accent brushes of both variants and Fluent's accent palette.</summary>
    internal void ApplyAccent(Color accent)
    {
        foreach (var (variant, dark) in new[] { (ThemeVariant.Light, false), (ThemeVariant.Dark, true) })
        {
            var dict = (IResourceDictionary)Resources.ThemeDictionaries[variant];
            dict["Lumen.Brush.Accent"] = new SolidColorBrush(accent);
            dict["Lumen.Brush.AccentHover"] = new SolidColorBrush(Mix(accent, dark ? Colors.White : Colors.Black, 0.14));
            dict["Lumen.Brush.AccentSubtle"] = new SolidColorBrush(Color.FromArgb(dark ? (byte)0x38 : (byte)0x1C, accent.R, accent.G, accent.B));
            dict["Lumen.Brush.AccentText"] = new SolidColorBrush(Mix(accent, dark ? Colors.White : Colors.Black, dark ? 0.4 : 0.2));
            if (!_fluent.Palettes.TryGetValue(variant, out var palette))
                _fluent.Palettes[variant] = palette = new ColorPaletteResources();
            palette.Accent = accent;
        }
    }

    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
}

public static class LumenAppBuilderExtensions
{
    /// <summary>Registers the library's named icons ("lock", "alert-circle", …) before the app starts.</summary>
    public static AppBuilder UseLumen(this AppBuilder builder)
    {
        LumenIcons.RegisterBuiltIns();
        return builder;
    }
}
