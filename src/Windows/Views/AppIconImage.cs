/*
 * Draws the application icon once into a 64×64 bitmap, a rounded gradient square with the brand
 * mark filled on top. The icon is kept in a static field, so later calls return the same
 * WindowIcon. Mark turns the BrandMark point arrays into a scaled, offset geometry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Views;

/// The window-decoration (title-bar/taskbar) icon, rendered from
/// BrandMark paths.
/// Cached: rendering per window is wasted work.
internal static class AppIconImage
{
    private static WindowIcon? _icon;

    public static WindowIcon Create()
    {
        if (_icon is not null) return _icon;
        // At 96 DPI one drawing unit is one pixel, so the 60×60 square drawn at 2,2 leaves a
        // 2-pixel margin on every side.
        var bitmap = new RenderTargetBitmap(new PixelSize(64, 64), new Vector(96, 96));
        using (var ctx = bitmap.CreateDrawingContext())
        {
            ctx.DrawRectangle(new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#312E81"), 0),
                    new GradientStop(Color.Parse("#1E1B4B"), 1),
                },
            }, null, new RoundedRect(new Rect(2, 2, 60, 60), 14));
            // Each mark coordinate c is drawn at c × 1.8333 + 10, so 0 lands at 10 and 12 lands at
            // 32.
            ctx.DrawGeometry(new SolidColorBrush(Color.Parse("#F8F4E3")), null, Mark(1.8333333333333333, 10));
        }
        _icon = new WindowIcon(bitmap);
        return _icon;
    }

    internal static Geometry Mark(double scale, double offset)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Even-odd filling leaves any region covered by both figures unfilled.
            ctx.SetFillRule(FillRule.EvenOdd);
            foreach (var path in new[] { BrandMark.Crescent, BrandMark.Keyhole })
            {
                // Each path is a flat list of x,y pairs. The first pair starts a closed, filled
                // figure, and each later pair adds a straight line.
                ctx.BeginFigure(new Point(path[0] * scale + offset, path[1] * scale + offset), true);
                for (var i = 2; i < path.Length; i += 2)
                    ctx.LineTo(new Point(path[i] * scale + offset, path[i + 1] * scale + offset));
                ctx.EndFigure(true);
            }
        }
        return geometry;
    }
}
