// Stands in for the System.Drawing types of Windows Desktop (System.Drawing.Common) that the base
// framework lacks, on Linux: a 32-bit ARGB bitmap (SkiaSharp underneath) and the stock icons the
// tray uses (placeholders: no Windows icon art here). Point, Size and Rectangle are the base
// framework's own.
using SkiaSharp;

namespace System.Drawing;

public sealed class Bitmap : IDisposable
{
    public Bitmap(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("Parameter is not valid.");
        Pixels = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        Pixels.Erase(SKColors.Transparent);
    }

    internal SKBitmap Pixels { get; }
    public int Width => Pixels.Width;
    public int Height => Pixels.Height;

    public void Save(string filename, Imaging.ImageFormat format)
    {
        using SKData data = Pixels.Encode(format.Encoding, 100);
        File.WriteAllBytes(filename, data.ToArray());
    }

    public void Dispose() => Pixels.Dispose();
}

public sealed class Icon
{
    internal Icon() { }
}

public static class SystemIcons
{
    public static Icon Application { get; } = new();
    public static Icon Warning { get; } = new();
}
