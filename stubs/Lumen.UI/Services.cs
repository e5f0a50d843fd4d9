// Stand-in for Lumen.UI's theme service (Lumen.UI.Services): switches Avalonia's theme variant and the
// accent colour that LumenTheme and the Fluent theme beneath it draw with.
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Lumen.UI.Services;

public enum ThemeMode { System, Light, Dark }

public static class ThemeManager
{
    internal static Color Accent { get; private set; } = Color.Parse("#2563EB");

    /// <summary>Raised after the mode or the accent changed.</summary>
    public static event EventHandler? Changed;

    /// <summary>System follows the platform's light or dark setting.</summary>
    public static void SetMode(ThemeMode mode)
    {
        if (Application.Current is { } app)
            app.RequestedThemeVariant = mode switch
            {
                ThemeMode.Light => ThemeVariant.Light,
                ThemeMode.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void SetAccent(Color accent)
    {
        Accent = accent;
        LumenTheme.Current?.ApplyAccent(accent);
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
