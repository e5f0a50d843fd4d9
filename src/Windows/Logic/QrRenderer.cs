using System;
using System.Collections.Generic;

namespace LorbeLia.Windows.Logic;

// 二维码矩阵（"0"/"1" 行）→ BGRA32 像素矩阵。
public static class QrRenderer
{
    /// <summary>
    /// Each module is drawn as at least this many pixels per side, even when that makes the image
    /// larger than requested.
    /// </summary>
    public const int MinModulePixels = 6;

    // Returns the boolean modules (true = dark module) for valid rows, null for bad shapes.
    public static bool[,]? Parse(IReadOnlyList<string>? rows, int size)
    {
        // Sizes outside 1 to 512, a null list or a row count that differs from size all give null
        // instead of throwing.
        if (rows == null || size < 1 || size > 512 || rows.Count != size)
        {
            return null;
        }
        var modules = new bool[size, size];
        for (var y = 0; y < size; y++)
        {
            var line = rows[y];
            // One row of the wrong length rejects the whole matrix.
            if (line.Length != size)
            {
                return null;
            }
            for (var x = 0; x < size; x++)
            {
                var ch = line[x];
                if (ch == '0')
                {
                    continue;
                }
                if (ch == '1')
                {
                    modules[y, x] = true;
                    continue;
                }
                return null; // fail closed
            }
        }
        return modules;
    }

    // Integer pixel scale for a (size x size) matrix, never below MinModulePixels.
    public static int ChooseScale(int size, int targetPixels)
    {
        // Example: size 25 with target 300 gives 12 pixels per module, while target 100 gives 4,
        // which is raised to 6.
        return Math.Max(MinModulePixels, size > 0 ? targetPixels / size : MinModulePixels);
    }

    // 渲染 BGRA32 像素矩阵：暗格 = 0x000000FF（不透明黑），亮格 = 0xFFFFFFFF。
    // 返回 {Width, Height, Bgra32}——Bgra32 按行主序。
    public sealed record Bitmap(int Width, int Height, byte[] Bgra32);

    public static Bitmap? Render(IReadOnlyList<string>? rows, int size, int targetPixels)
    {
        var modules = Parse(rows, size);
        if (modules == null)
        {
            return null;
        }
        var scale = ChooseScale(size, targetPixels);
        var dim = size * scale;
        // Four bytes per pixel: size 25 at scale 12 is 300 by 300, so 360000 bytes.
        var pixels = new byte[dim * dim * 4];
        for (var py = 0; py < dim; py++)
        {
            // Integer division maps each pixel back to its module, so every module becomes a scale
            // by scale block.
            var my = py / scale;
            for (var px = 0; px < dim; px++)
            {
                var mx = px / scale;
                var dark = modules[my, mx];
                var v = dark ? (byte)0 : (byte)255;
                var idx = (py * dim + px) * 4;
                pixels[idx] = v;       // B
                pixels[idx + 1] = v;   // G
                pixels[idx + 2] = v;   // R
                pixels[idx + 3] = 255; // A：不透明
            }
        }
        return new Bitmap(dim, dim, pixels);
    }
}
