/*
 * Stores one point with a double X and a nullable Y, so a point may have an X but no Y value.
 */
using System.ComponentModel;

namespace SolvoZo.GUILibrary.Graphs
{
    public class XYDataPoint : INotifyPropertyChanged
    {
        public double X { get; set; }
        public double? Y { get; set; }
        public XYDataPoint() { }
        public XYDataPoint(double x, double? y)
        {
            this.X = x;
            this.Y = y;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
