/*
 * When --snapshot is among the arguments, waits for the window content to load, renders it to a
 * bitmap, writes that as a PNG and exits the app.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;

namespace GarriLia.Anonymizer;

/// <summary>--snapshot [file.png]: the window is drawn to a PNG, then the app ends.</summary>
internal static class Snapshot
{
    public static bool Requested(string[] args) => args.Contains("--snapshot");

    public static void Run(MainWindow window, string[] args)
    {
        var next = Array.IndexOf(args, "--snapshot") + 1;
        // The argument after --snapshot is the path. When --snapshot is the last argument,
        // anonymizer-snapshot.png in the temp folder is used.
        var path = next < args.Length ? args[next] : Path.Combine(Path.GetTempPath(), "anonymizer-snapshot.png");
        var content = (FrameworkElement)window.Content;
        // Rendering waits for Loaded, because content that is not yet laid out has nothing to
        // draw.
        content.Loaded += async (_, _) =>
        {
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(content);
            var pixels = await bitmap.GetPixelsAsync();
            using (var file = File.Create(path))
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, file.AsRandomAccessStream());
                // The pixels are BGRA with premultiplied alpha, as RenderTargetBitmap returns
                // them, and are written at 96 DPI.
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
                await encoder.FlushAsync();
            }
            Application.Current.Exit();
        };
    }
}
