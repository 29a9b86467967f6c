using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// A battery symbol filled to Level percent (green from 50, orange from 20, red below), with a
    /// '+' while charging.
    /// </summary>
    public class BatteryMeter : UserControl
    {
        private readonly Rectangle fill = new Rectangle { HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBlock charging = new TextBlock { Text = "+", FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        private readonly Grid body = new Grid();
        private int level;
        private bool isCharging;

        public BatteryMeter()
        {
            Border outline = new Border { BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1), Padding = new Thickness(1), Child = body };
            body.Children.Add(fill);
            body.Children.Add(charging);
            Border tip = new Border { Background = Brushes.DimGray, Width = 3, Height = 8, VerticalAlignment = VerticalAlignment.Center };
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(tip, Dock.Right);
            panel.Children.Add(tip);
            panel.Children.Add(outline);
            Content = panel;
            body.SizeChanged += (s, e) => Refresh();
        }

        /// <summary>Charge in percent; values outside 0 to 100 are drawn as the nearest end.</summary>
        public int Level
        {
            get { return level; }
            set { level = value; Refresh(); }
        }

        public bool IsCharging
        {
            get { return isCharging; }
            set { isCharging = value; charging.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        private void Refresh()
        {
            int shown = Math.Max(0, Math.Min(100, level));
            fill.Width = body.ActualWidth * shown / 100.0;
            fill.Fill = shown >= 50 ? Brushes.LimeGreen : shown >= 20 ? Brushes.Orange : Brushes.Red;
            ToolTip = shown + "%";
        }
    }
}
