/*
 * Copies a QR renderer's packed BGRA pixel buffer into a new 96-DPI, premultiplied-alpha
 * WriteableBitmap that Avalonia can display.
 */
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Views;

/// <summary>Bridge from the renderer's neutral bitmap to an Avalonia-owned WriteableBitmap.</summary>
internal static class BitmapExtensions
{
    public static WriteableBitmap ToAvalonia(this QrRenderer.Bitmap source)
    {
        var image = new WriteableBitmap(new Avalonia.PixelSize(source.Width, source.Height),
            new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var frame = image.Lock();
        int rowBytes = source.Width * 4;
        // Rows are copied one at a time because the locked frame's stride can exceed the packed
        // source width; a 10-pixel row is 40 source bytes.
        for (int y = 0; y < source.Height; y++)
            Marshal.Copy(source.Bgra32, y * rowBytes, frame.Address + y * frame.RowBytes, rowBytes);
        return image;
    }
}
