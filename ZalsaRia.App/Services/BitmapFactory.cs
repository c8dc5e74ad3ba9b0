/*
 * Turns a rendered page's raw BGRA pixel buffer into a frozen WPF bitmap, rotated when asked;
 * missing or empty input yields a placeholder image instead of an exception.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalsaRia.Core.Models;

namespace ZalsaRia.App.Services;

public static class BitmapFactory
{
    public static BitmapSource Create(RenderedPage? page, int rotation)
    {
        if (page is null || page.Width <= 0 || page.Height <= 0 || page.Pixels is null || page.Pixels.Length == 0)
        {
            // A 1x1 image whose four zero bytes make one fully transparent pixel.
            var empty = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
            empty.Freeze();
            return empty;
        }

        BitmapSource bitmap = BitmapSource.Create(
            page.Width,
            page.Height,
            96,
            96,
            PixelFormats.Bgra32,
            palette: null,
            pixels: page.Pixels,
            stride: page.Stride);

        // Rotation is in degrees; zero skips the extra transform wrapper.
        if (rotation != 0)
        {
            bitmap = new TransformedBitmap(bitmap, new RotateTransform(rotation));
        }

        bitmap.Freeze();
        return bitmap;
    }
}
