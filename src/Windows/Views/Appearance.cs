using Avalonia.Media;
using LorbeLia.Windows.Logic;
using Lumen.UI.Services;

namespace LorbeLia.Windows.Views;

/// Maps the persisted theme/accent preferences onto the Lumen theme engine.
internal static class Appearance
{
    /// Default accent color.
    public const string DefaultAccent = "#2563EB";

    public static void Apply(ShellPrefs prefs)
    {
        ThemeManager.SetMode(ToMode(prefs.Theme));
        // A null accent falls back to DefaultAccent. A stored value that is not a valid colour
        // makes Color.Parse throw.
        ThemeManager.SetAccent(Color.Parse(prefs.Accent ?? DefaultAccent));
    }

    /// <summary>
    /// Any unrecognised or empty value maps to System, so FromMode(ToMode(x)) turns unknown strings
    /// into "system".
    /// </summary>
    public static ThemeMode ToMode(string theme) => theme switch
    {
        "light" => ThemeMode.Light,
        "dark" => ThemeMode.Dark,
        _ => ThemeMode.System,
    };

    public static string FromMode(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => "light",
        ThemeMode.Dark => "dark",
        _ => "system",
    };

    /// Hex accent currently in effect, falling back to the default when no
    /// preference is set.
    public static string CurrentAccentHex(ShellPrefs prefs) => prefs.Accent ?? DefaultAccent;

    /// Accent color palette exposed as label+hex pairs.
    public static readonly IReadOnlyList<(string Label, string Hex)> Accents =
    [
        ("蓝", "#2563EB"),
        ("靛", "#4F46E5"),
        ("天蓝", "#0284C7"),
        ("青", "#0D9488"),
        ("绿", "#059669"),
        ("琥珀", "#D97706"),
        ("玫红", "#E11D48"),
        ("紫", "#7C3AED"),
        ("石板灰", "#475569"),
    ];
}
