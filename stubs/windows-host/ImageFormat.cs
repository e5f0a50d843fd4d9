// Stands in for System.Drawing.Imaging.ImageFormat (Windows Desktop) on Linux: the PNG format.
using SkiaSharp;

namespace System.Drawing.Imaging;

public sealed class ImageFormat
{
    private ImageFormat(SKEncodedImageFormat encoding) => Encoding = encoding;

    public static ImageFormat Png { get; } = new(SKEncodedImageFormat.Png);

    internal SKEncodedImageFormat Encoding { get; }
}
