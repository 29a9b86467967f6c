/*
 * Extends XYDataPoint with a WPF media colour, converting System.Drawing colours channel by
 * channel.
 */
using System.Windows.Media;

namespace SolvoZo.GUILibrary.Graphs
{
    public class XYColorDataPoint : XYDataPoint
    {
        public Color Color { get; set; }
        public XYColorDataPoint() : base() { }

        public XYColorDataPoint(double x, double? y, Color color) : base(x, y)
        {
            Color = color;
        }
        public XYColorDataPoint(double x, double y, System.Drawing.Color color) : base(x, y)
        {
            // Copies the A, R, G and B bytes unchanged, so System.Drawing (255,255,0,0) becomes
            // opaque red.
            Color = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
