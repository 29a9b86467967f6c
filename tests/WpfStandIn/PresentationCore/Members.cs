// The members of the PresentationCore stand-in that the program's types implement or the tests reach.

namespace System.Windows
{
    public partial struct DpiScale
    {
        public DpiScale(double dpiScaleX, double dpiScaleY)
        {
            DpiScaleX = dpiScaleX;
            DpiScaleY = dpiScaleY;
        }

        public double DpiScaleX { get; }
        public double DpiScaleY { get; }
        public double PixelsPerDip { get { return DpiScaleY; } }
    }
}

namespace System.Windows.Media
{
    public partial class VisualTreeHelper
    {
        /// <summary>No scaling (96 dpi): the images ImageManager loads are the plain ones.</summary>
        public static DpiScale GetDpi(Visual visual)
        {
            return new DpiScale(1, 1);
        }
    }
}
