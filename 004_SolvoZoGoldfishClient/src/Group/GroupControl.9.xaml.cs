using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GUI;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Graphs;
using Color = System.Drawing.Color;

namespace SolvoZo.Goldfish.Client.Group
{
    /// <summary>
    /// The members of GroupControl that its other parts call and no part held: the busy overlay,
    /// the comparison graphs, small screen mode and closing.
    /// </summary>
    public partial class GroupControl : UserControl
    {
        /// <summary>
        /// Narrows the tab headers (small icons, captions hidden) when Main is in small screen mode.
        /// A header TextBlock with a Tag (the current summary's name) stays visible.
        /// </summary>
        public bool SmallScreenMode
        {
            set
            {
                foreach (object o in tabGroup.Items)
                {
                    TabItem ti = o as TabItem;
                    StackPanel sp = ti == null ? null : ti.Header as StackPanel;
                    if (sp == null)
                        continue;
                    foreach (object child in sp.Children)
                    {
                        if (child is Image)
                        {
                            ((Image)child).Width = value ? 32d : 48d;
                            ((Image)child).Height = value ? 32d : 48d;
                        }
                        else if (child is TextBlock)
                        {
                            TextBlock txt = (TextBlock)child;
                            txt.Visibility = value && txt.Tag == null ? Visibility.Collapsed : Visibility.Visible;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Releases the timer, the event hooks on Main and the graphs when the tab is closed.
        /// </summary>
        internal void Close()
        {
            if (hideTimeHistoryTimer != null)
            {
                hideTimeHistoryTimer.Stop();
                hideTimeHistoryTimer.Dispose();
                hideTimeHistoryTimer = null;
            }
            mainWindow.GroupSummaryViews.CollectionChanged -= GroupSummaryViews_CollectionChanged;
            graphTimeHistories.ZoomPanChanged -= graph_ZoomPanChanged;
            graphTimeHistories.Dispose();
            graphCompare.Dispose();
        }

        private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
        {
            RemoveBusyAdorner(parent);
            busyAdorner = new SolvoZo.Betta.GUI.Helper.BusyAdorner(adornedElement);
            AdornerLayer al = AdornerLayer.GetAdornerLayer(parent);
            if (al != null)
            {
                al.Add(busyAdorner);
            }
        }

        private void RemoveBusyAdorner(Visual parent)
        {
            if (busyAdorner != null)
            {
                AdornerLayer al = AdornerLayer.GetAdornerLayer(parent);
                if (al != null)
                {
                    al.Remove(busyAdorner);
                }
                busyAdorner = null;
            }
        }

        /// <summary>
        /// The integrators of all the group's measurements, each once, in first-seen order.
        /// </summary>
        private IList<Integrator> GetAllIntegrators()
        {
            IList<Integrator> allIntegrators = new List<Integrator>();
            foreach (GoldfishMeasurement gm in measurements)
            {
                foreach (Integrator integrator in gm.Integrators)
                {
                    if (!allIntegrators.Contains(integrator, new Integrator.CompleteEqualityComparer()))
                    {
                        allIntegrators.Add(integrator);
                    }
                }
            }
            return allIntegrators;
        }

        /// <summary>
        /// Draws the time histories chosen on the time history tab for each compared measurement,
        /// one colour of the palette per measurement.
        /// </summary>
        private void ShowCompareTimeHistory(IList<GoldfishMeasurement> compared, Color[] palette)
        {
            graphCompare.Clear();
            if (timeHistorySelected == null)
                return;
            for (int i = 0; i < compared.Count; i++)
            {
                GoldfishMeasurement m = compared[i];
                foreach (TimeHistoryGraphDataType thType in timeHistorySelected.Where(t => t.ShowTimeHistory))
                {
                    GraphApproximationType approxType;
                    GraphRecalculationType recalcType;
                    GetSerieTypesFromName(thType.DataType, out approxType, out recalcType);
                    var series = new TimeHistorySeries(m.Name + ", " + thType.DisplayName, GraphLineStyle.Line, Graph.LineWidthTimeHistory,
                        palette[i % palette.Length], approxType, recalcType);
                    double interval;
                    foreach (Tuple<DateTime, IList<float>> ts in core.GetTimeHistory(m, thType.DataType, out interval, new Marker[] { }))
                    {
                        series.AddBlock(ts.Item1, interval, ts.Item2);
                    }
                    graphCompare.Series.Add(series);
                }
            }
            graphCompare.Draw();
        }

        /// <summary>
        /// Fills the spectrum comparison chart with the 1/1 or 1/3 octave bands of each compared
        /// measurement, one bar series per measurement; a band without a value is a zero bar.
        /// </summary>
        private void ShowCompareTwoSpectrum(IList<GoldfishMeasurement> compared, bool use11, Color[] palette)
        {
            comparisonData.Clear();
            OctaveHelper.OctaveBand[] bands = use11 ? OctaveHelper.GetOctaveBands() : OctaveHelper.GetThirdOctaveBands();
            for (int i = 0; i < compared.Count; i++)
            {
                var item = new NameValueTypeSeriesItem(typeof(Telerik.Windows.Controls.ChartView.BarSeries)) { Name = compared[i].Name };
                foreach (OctaveHelper.OctaveBand band in bands)
                {
                    AcousticValue v = compared[i].GetValue(band.StorageName);
                    item.DataPoints.Add(new NameValueBarDataPoint(band.ShortName, v != null ? ValueHelper.ToSingle(v) : 0,
                        palette[i % palette.Length], Color.Black, 1));
                }
                comparisonData.Add(item);
            }
        }

        private void mnuExportChart_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGraph((FrameworkElement)chartSpectrumComp.Parent);
        }
    }
}
