using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Live
{
    /// <summary>
    /// The history of live values (the instrument's live data window): each sample set handed in
    /// through DataList is kept, and reloaded() draws one line per value type over the kept
    /// samples, 0 to 140 dB from bottom to top.
    /// </summary>
    public class Graph : Canvas
    {
        private const int MaxSamples = 600;
        private static readonly Brush[] Colours = { Brushes.Blue, Brushes.Red, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Brown };
        private readonly Dictionary<string, List<float>> history = new Dictionary<string, List<float>>();
        private IList<AcousticValue> dataList;

        public Graph()
        {
            ClipToBounds = true;
            Background = Brushes.White;
        }

        /// <summary>
        /// The latest sample set; each setting adds one sample to each type's history.
        /// </summary>
        public IList<AcousticValue> DataList
        {
            get { return dataList; }
            set
            {
                dataList = value;
                if (value == null)
                    return;
                foreach (AcousticValue v in value.Where(x => x != null))
                {
                    List<float> samples;
                    if (!history.TryGetValue(v.Name, out samples))
                        history[v.Name] = samples = new List<float>();
                    samples.Add(v.ToSingle());
                    if (samples.Count > MaxSamples)
                        samples.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Forgets the history (the chosen types changed).
        /// </summary>
        public void Clear()
        {
            history.Clear();
            dataList = null;
            Children.Clear();
        }

        /// <summary>
        /// Draws the kept history.
        /// </summary>
        public void reloaded()
        {
            Children.Clear();
            double width = ActualWidth, height = ActualHeight;
            if (width <= 0 || height <= 0)
                return;
            int colour = 0;
            foreach (KeyValuePair<string, List<float>> type in history)
            {
                Polyline line = new Polyline { Stroke = Colours[colour++ % Colours.Length], StrokeThickness = 1.5 };
                for (int i = 0; i < type.Value.Count; i++)
                {
                    float level = float.IsNaN(type.Value[i]) ? 0 : Math.Max(0, Math.Min(140, type.Value[i]));
                    line.Points.Add(new Point(width * i / MaxSamples, height - height * level / 140));
                }
                Children.Add(line);
                TextBlock label = new TextBlock { Text = type.Key, Foreground = line.Stroke };
                SetLeft(label, 4);
                SetTop(label, 4 + 16 * (colour - 1));
                Children.Add(label);
            }
        }
    }
}
