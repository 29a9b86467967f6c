using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Live
{
    /// <summary>
    /// A meter of one live value (the instrument's live data window shows one for each chosen
    /// type): the value's name above its level and units.
    /// </summary>
    public class Gauge : Border
    {
        private readonly TextBlock name = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 16 };
        private readonly TextBlock level = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 40, FontWeight = FontWeights.Bold };
        private AcousticValue data;

        public Gauge()
        {
            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(2);
            CornerRadius = new CornerRadius(125);
            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(name);
            panel.Children.Add(level);
            Child = panel;
        }

        /// <summary>
        /// The value shown; null shows nothing.
        /// </summary>
        public AcousticValue Data
        {
            get { return data; }
            set
            {
                data = value;
                name.Text = value == null ? "" : value.Name;
                level.Text = value == null ? "" : value.Value + " " + value.Units;
            }
        }
    }
}
