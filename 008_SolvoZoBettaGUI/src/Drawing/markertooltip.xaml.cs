/*
 * Builds the content of a tooltip for a chart marker: a name line, an optional wrapped description
 * and a time line, then one row per displayed series that pairs a short swatch in the series
 * colour with that series' value. The full constructor first runs the parameterless one so that
 * the XAML panels pnlContent and pnlValues exist before children are added to them.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Drawing;
using SolvoZo.GUILibrary;
using SolvoZo.Localisation;

namespace SolvoZo.Betta.GUI.Drawing
{
    /// <summary>
    /// Interaction logic for MarkerToolTip.xaml
    /// </summary>
    public partial class MarkerToolTip : UserControl
    {
        public MarkerToolTip()
            : base()
        {
            InitializeComponent();
        }

        public MarkerToolTip(string name,string description, string time, IList<SeriesBase> series, IList<AcousticValue> values)
            : this()
        {
            pnlContent.Children.Add(new TextBlock() { Text = name, Padding = new System.Windows.Thickness(0, 3, 0, 3) });
            if (!string.IsNullOrEmpty(description)){
                pnlContent.Children.Add(new TextBlock() { Text = description, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 400, Padding = new System.Windows.Thickness(0, 0, 0, 2) });
            }
            pnlContent.Children.Add(new TextBlock() { Text = time, Padding = new System.Windows.Thickness(0, 3, 0, 3) });
            // If either list is null, the tooltip shows only the text lines and no value rows.
            if (values == null || series == null) { return; }
            int viewValuesIndex = 0;
            foreach (SeriesBase sb in series)
            {
                // The filter keeps every series that is not an OverallSeries, and keeps an
                // OverallSeries only if its label is an Ln type, a takt-max type or "LAE"; a label
                // with a comma is skipped, as Graph.GetMarkerSummaryValues skips it. Skipped
                // series do not advance viewValuesIndex, so values must hold one entry per kept
                // series, in series order.
                if (sb.Label != null && sb.Label.Contains(",")) { continue; }
                if (!(!(sb is OverallSeries) || CalcHelper.IsLnType(sb.Label) || CalcHelper.IsTaktMaxType(sb.Label) || sb.Label == "LAE")) { continue; }
                AcousticValue av = values[viewValuesIndex];

                // A null entry still uses up its slot, so later values stay matched to their
                // series, but it produces no row.
                if (av == null) { viewValuesIndex++; continue; }

                StackPanel pnl = new StackPanel();
                pnl.Orientation = Orientation.Horizontal;

                Line l = new Line();
                // Only the RGB parts of the series colour are copied, so the swatch is always
                // fully opaque.
                l.Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(sb.Colour.R, sb.Colour.G, sb.Colour.B));
                l.StrokeThickness = 3;
                // X2 = 1 draws a horizontal line from (0,0) to (1,0), and Stretch.Fill scales it
                // to the 25-pixel width, so it looks like a legend swatch.
                l.X2 = 1;
                l.Stretch = Stretch.Fill;
                l.Margin = new System.Windows.Thickness(2);
                l.Width = 25;
                if (sb is OverallSeries)
                {
                    // Dash lengths are multiples of the stroke thickness, so at thickness 3 this
                    // gives 6-pixel dashes with 3-pixel gaps.
                    l.StrokeDashArray.Add(2);
                    l.StrokeDashArray.Add(1);
                }
                pnl.Children.Add(l);
                ValueDisplay vd = new ValueDisplay();
                vd.ValueName = StringManager.GetString(av.Name);
                // A NaN value is shown as "---" with a blank unit.
                if (float.IsNaN(ValueHelper.ToSingle(av)))
                {
                    vd.Value = "---";
                    vd.Units = " ";
                }
                else
                {
                    // Shows one to two decimals, so 62 becomes "62.0" and 62.456 becomes "62.46".
                    vd.Value = ValueHelper.ToSingle(av).ToString("0.0#");
                    vd.Units = av.Units;
                }
                vd.TextPadding = 2;
                pnl.Children.Add(vd);
                pnlValues.Children.Add(pnl);
                viewValuesIndex++;
            }
        }
    }
}
