using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;

namespace SolvoZo.Betta.GUI.Drawing
{
    /// <summary>
    /// The tooltip of the time-history chart: the time under the cursor, the value of each series
    /// there (beside a short line in the series' colour; marked "~" when worked out from several
    /// samples) and the tooltips of the markers there.
    /// </summary>
    public class GraphToolTip : UserControl
    {
        public GraphToolTip(string time, IList<SeriesBase> series, IList<AcousticValue> values, IList<MarkerToolTip> markers, bool approximate)
        {
            StackPanel panel = new StackPanel();
            if (!string.IsNullOrEmpty(time))
                panel.Children.Add(new TextBlock() { Text = time, Padding = new Thickness(0, 3, 0, 3) });
            if (series != null && values != null)
            {
                for (int i = 0; i < series.Count && i < values.Count; i++)
                {
                    StackPanel row = new StackPanel() { Orientation = Orientation.Horizontal };
                    row.Children.Add(new Line()
                    {
                        Stroke = new SolidColorBrush(Color.FromRgb(series[i].Colour.R, series[i].Colour.G, series[i].Colour.B)),
                        StrokeThickness = 3, X2 = 1, Stretch = Stretch.Fill, Width = 25, Margin = new Thickness(2)
                    });
                    AcousticValue av = values[i];
                    string text = av == null ? series[i].Label + ": ---"
                        : av.Name + ": " + ValueHelper.ToSingle(av).ToString("0.0#") + " " + av.Units + (approximate ? " ~" : "");
                    row.Children.Add(new TextBlock() { Text = text, Padding = new Thickness(2) });
                    panel.Children.Add(row);
                }
            }
            if (markers != null)
            {
                foreach (MarkerToolTip marker in markers)
                {
                    panel.Children.Add(new Separator());
                    panel.Children.Add(marker);
                }
            }
            Content = panel;
        }
    }
}
