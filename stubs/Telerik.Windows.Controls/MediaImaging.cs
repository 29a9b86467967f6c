// Stand-in for Telerik.Windows.Media.Imaging (exporting an element as a picture): renders the element
// with WPF's RenderTargetBitmap and writes it with the given encoder.
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telerik.Windows.Media.Imaging
{
    public static class ExportExtensions
    {
        public static void ExportToImage(FrameworkElement element, Stream stream, BitmapEncoder encoder)
        {
            ExportToImage(element, stream, 96, 96, encoder);
        }

        public static void ExportToImage(FrameworkElement element, Stream stream, double dpiX, double dpiY, BitmapEncoder encoder)
        {
            int width = (int)System.Math.Ceiling(element.ActualWidth * dpiX / 96);
            int height = (int)System.Math.Ceiling(element.ActualHeight * dpiY / 96);
            RenderTargetBitmap bitmap = new RenderTargetBitmap(System.Math.Max(1, width), System.Math.Max(1, height), dpiX, dpiY, PixelFormats.Pbgra32);
            bitmap.Render(element);
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }
    }
}
