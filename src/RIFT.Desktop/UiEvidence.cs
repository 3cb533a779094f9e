/*
 * Saves a WPF window or element as a PNG at 96 DPI after letting the dispatcher go idle, so
 * pending layout and theme changes show in the image. The element variant also returns the frozen
 * bitmap for callers to inspect.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RIFT.Desktop;

internal static class UiEvidence
{
    public static async Task<BitmapSource> CaptureElementAsync(FrameworkElement element, string path)
    {
        // Waiting at ApplicationIdle priority lets queued layout, binding and render work run
        // before the capture.
        await element.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        element.UpdateLayout();
        // Sizes are rounded up and kept at least 1 pixel, so a 0.4-wide element still yields a
        // 1-pixel bitmap.
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(element.ActualWidth)),
            Math.Max(1, (int)Math.Ceiling(element.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        // Freezing lets the bitmap be read by the thread-pool task that encodes the PNG.
        bitmap.Freeze();
        await Task.Run(() =>
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(path);
            encoder.Save(stream);
        });
        return bitmap;
    }

    public static async Task CaptureAsync(Window window, string path)
    {
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
        // Unlike the element variant, this truncates the window size and has no minimum.
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        bitmap.Freeze();
        await Task.Run(() =>
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(path);
            encoder.Save(stream);
        });
    }
}
