/*
 * Shows the calibration offsets of one instrument over a chosen date range, as a table and as a
 * line chart. Initialise must be called with the core before anything loads; until then the
 * loading flag makes every Refresh return at once. A change in either date picker asks for a fresh
 * query of all instruments' calibrations for the range, while a change of instrument only
 * re-filters the cached list. The query and the filtering run on a worker thread, and a refresh
 * counter throws away the result of any refresh that a newer one has overtaken. The horizontal
 * axis format follows the time span shown, both after a load and after zooming.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using SolvoZo.Betta.GUI.Helper;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Localisation;
using SolvoZo.Squid.Languages;
using SolvoZo.Betta.GUI;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for Calibrations.xaml
    /// </summary>
    public partial class Calibrations : UserControl
    {
        private GoldfishCore core;

        private BusyAdorner busyAdorner;

        /// <summary>
        /// Calibrations of every instrument for the last stored date range, filtered per instrument
        /// in Refresh; null until the first reload has been stored.
        /// </summary>
        private IList<Calibration> data;

        // Numbers each refresh; the ids of the latest requested reload and of the reload held in data.
        private int refreshCount;
        private int lastReloadId;
        private int dataReloadId;

        /// <summary>
        /// Starts true so that the selection events raised by the constructor and by filling the
        /// instrument list do nothing before Initialise; Refresh also sets it while resetting the
        /// pickers, to stop nested refreshes.
        /// </summary>
        private bool loading = true;

        public Calibrations()
        {
            InitializeComponent();

            // The default range is one month back to today. Setting these fires the picker
            // handlers, which return early because loading is still true.
            radDatePickerStart.SelectedDate = DateTime.Now.Date.AddMonths(-1);
            radDatePickerEnd.SelectedDate = DateTime.Now.Date;

            lblStartDate.Content = Squid.Languages.Language.StartDate;
            lblEndDate.Content = Squid.Languages.Language.EndDate;

            lblInstrument.Content = Squid.Languages.Language.Instrument;
            lstCalibrations.Columns[0].Header = Squid.Languages.Language.Time;
            lstCalibrations.Columns[1].Header = Squid.Languages.Language.Level;
            lstCalibrations.Columns[2].Header = Goldfish.Languages.Language.Offset;

            txtNoData.Text = Goldfish.Languages.Language.GraphNotEnoughData;

            CommonTasks.AddUpdateTask(GetType().Name, "", Goldfish.Languages.Language.TaskCalibrations, "", "calibration");
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            graphOffset.HorizontalAxis.Title = Squid.Languages.Language.Time;

            graphOffset.VerticalAxis.Title = Goldfish.Languages.Language.Offset_dB;
        }

        private void radDatePicker1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Refresh(true);
        }

        private void radDatePicker2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Refresh(true);
        }
        private void cmbInstrument_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An instrument change only needs the cached data re-filtered, because data already
            // holds every instrument for the range.
            Refresh(false);
        }

        public void Initialise(GoldfishCore core)
        {
            // Order matters here. The core must be set before the instrument list is read, and
            // loading is cleared only after the first instrument is selected, so that selection
            // does not start its own refresh; the single Refresh(true) then does the first load.
            this.core = core;

            RefreshInstrumentList();

            loading = false;
            Refresh(true);
        }

        /// <summary>
        /// Reloads the table and chart for the selected instrument. reloadData=true queries the
        /// core for the picked date range; false re-filters the cached data, reloading only when the
        /// cache is empty or a reload is still running. Returns early while loading is set or no instrument is
        /// chosen.
        /// </summary>
        public async void Refresh(bool reloadData)
        {
            if (loading || cmbInstrument.SelectedItem == null)
            {
                return;
            }

            // A cleared picker resets both pickers to the default month. The loading flag
            // suppresses the handlers fired by these assignments, and the recursive call reloads
            // with the restored range.
            if (radDatePickerStart.SelectedDate == null || radDatePickerEnd.SelectedDate == null)
            {
                loading = true;
                radDatePickerStart.SelectedDate = DateTime.Now.Date.AddMonths(-1);
                radDatePickerEnd.SelectedDate = DateTime.Now.Date;
                loading = false;
                Refresh(true);
                return;
            }

            DateTime start = radDatePickerStart.SelectedDate.Value.Date;
            DateTime end = radDatePickerEnd.SelectedDate.Value.Date;
            // Stretches the end to the last second of its day so that calibrations during the end
            // day are included; for example, an end pick of a day at 00:00 becomes 23:59:59 of
            // that same day.
            end = end.AddHours(23).AddMinutes(59).AddSeconds(59);
            string instrument = cmbInstrument.SelectedItem.ToString();

            // A start day later than the end day also falls back to the default range.
            if (end < start)
            {
                loading = true;
                radDatePickerStart.SelectedDate = DateTime.Now.Date.AddMonths(-1);
                radDatePickerEnd.SelectedDate = DateTime.Now.Date;
                loading = false;
                Refresh(true);
                return;
            }

            // Each call gets a new id. A reload is forced when nothing is cached, or when the last
            // requested reload has not yet been stored in data. For example, refresh 1 reloads and
            // sets lastReloadId to 1. Refresh 2 only filters, but starts while 1 is still running,
            // so it sees 1 != 0. Refresh 2 then reloads itself and sets lastReloadId to 2, and
            // refresh 1's result is dropped later.
            int refreshId = ++refreshCount;
            if (data == null || lastReloadId != dataReloadId)
            {
                reloadData = true;
            }
            if (reloadData)
            {
                lastReloadId = refreshId;
            }
            // Read on the UI thread, so the worker filters the cached list unless it replaces it
            // with a fresh load.
            IList<Calibration> source = data;

            Mouse.SetCursor(Cursors.Wait);
            ShowBusyAdorner(gridMain, gridMain);

            IEnumerable<Calibration> instrumentCal = null;
            List<DateValuePoint> chartData = null;

            // The bounds start inverted so the first calibration sets both of them.
            DateTime firstTime = DateTime.MaxValue;
            DateTime lastTime = DateTime.MinValue;

            await Task.Run(() =>
            {
                if (reloadData)
                {
                    // Loads the calibrations for all instruments; they replace the cache on the UI
                    // thread if this is still the latest refresh.
                    source = core.LoadCalibrations(start, end);
                }

                // This is a deferred query. The loop below enumerates it on the worker thread, and
                // the grid enumerates it again after it is bound.
                instrumentCal = source.Where(x => x.Instrument == instrument);

                chartData = new List<DateValuePoint>();
                foreach (Calibration cal in instrumentCal)
                {
                    chartData.Add(new DateValuePoint(cal.Time, (double)cal.Offset));

                    if (cal.Time < firstTime)
                    {
                        firstTime = cal.Time;
                    }

                    if (cal.Time > lastTime)
                    {
                        lastTime = cal.Time;
                    }
                }
            });

            // A newer refresh has started, so this one neither stores data nor touches the view.
            // The cursor and busy adorner are left for the newer refresh, which replaced the
            // adorner when it started, to remove.
            if (refreshId != refreshCount)
            {
                return;
            }
            if (reloadData)
            {
                data = source;
                dataReloadId = refreshId;
            }

            lstCalibrations.ItemsSource = instrumentCal;

            graphOffset.Series.Clear();
            graphOffset.LegendItems.Clear();
            // The chart needs at least two points spanning a non-zero time; otherwise it stays
            // empty after the clears above. For example, two calibrations at the same instant give
            // a zero range and no series.
            if (chartData.Count > 1)
            {
                TimeSpan range = lastTime - firstTime;

                if (range != new TimeSpan())
                {
                    LineSeries series = new LineSeries();
                    // Binds the series to DateValuePoint's Date and Value properties by name.
                    series.CategoryBinding = new PropertyNameDataPointBinding { PropertyName = "Date" };
                    series.ValueBinding = new PropertyNameDataPointBinding { PropertyName = "Value" };
                    series.ItemsSource = chartData;

                    graphOffset.Series.Add(series);
                    UpdateDateAxis(range);
                }
            }

            Mouse.SetCursor(Cursors.Arrow);
            RemoveBusyAdorner(gridMain);
        }

        private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
        {
            // Removes any current adorner first, so only one is shown at a time. If the parent has
            // no adorner layer, the new adorner is kept in the field but is not displayed.
            RemoveBusyAdorner(parent);
            busyAdorner = new BusyAdorner(adornedElement);
            busyAdorner.Margin = new Thickness(0, 25, 0, 0);
            var adornerLayer = AdornerLayer.GetAdornerLayer(parent);
            if (adornerLayer != null)
            {
                adornerLayer.Add(busyAdorner);
            }
        }

        private void RemoveBusyAdorner(Visual parent)
        {
            if (busyAdorner != null)
            {
                var adornerLayer = AdornerLayer.GetAdornerLayer(parent);
                if (adornerLayer != null)
                {
                    adornerLayer.Remove(busyAdorner);
                }

                busyAdorner = null;
            }
        }

        private void RefreshInstrumentList()
        {
            // Selecting the first instrument raises cmbInstrument_SelectionChanged; during
            // Initialise that does nothing because loading is still true. The combo box is
            // disabled when there is one instrument or none.
            cmbInstrument.ItemsSource = core.AllInstruments;

            if (core.AllInstruments.Length > 0)
            {
                cmbInstrument.SelectedIndex = 0;
            }

            if (core.AllInstruments.Length <= 1)
            {
                cmbInstrument.IsEnabled = false;
            }
        }

        private void mnuGridExportTable_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(lstCalibrations);
        }

        private void mnuExportGraph_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGraph((Grid)graphOffset.Parent);
        }

        private void UpdateDateAxis(TimeSpan range)
        {
            // Chooses the tick count and label pattern from the span shown. Above one day it uses
            // at most 4 ticks with the short date pattern; at one day or less, at most 3 ticks
            // with the full date and time pattern. For example, 2 days gives 4 short dates, and 2
            // hours gives 3 full timestamps.
            CultureInfo culture = LocalisationHelper.GetCurrentCulture();

            if (range > TimeSpan.FromDays(90))
            {
                axisHorChart.MaximumTicks = 4;
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            }
            else if (range > TimeSpan.FromDays(7))
            {
                axisHorChart.MaximumTicks = 4;
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            }
            else if (range > TimeSpan.FromDays(1))
            {
                axisHorChart.MaximumTicks = 4;
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            }
            else if (range > TimeSpan.FromHours(3))
            {
                axisHorChart.MaximumTicks = 3;
                axisHorChart.LabelFormat = culture.DateTimeFormat.FullDateTimePattern;
            }
            else
            {
                axisHorChart.MaximumTicks = 3;
                axisHorChart.LabelFormat = culture.DateTimeFormat.FullDateTimePattern;
            }
        }

        private void graphOffset_ZoomChanged(object sender, ChartZoomChangedEventArgs e)
        {
            // Uses the range visible after the zoom, so the labels switch to full date and time
            // once the view is zoomed to a day or less.
            TimeSpan range = axisHorChart.ActualVisibleRange.Maximum - axisHorChart.ActualVisibleRange.Minimum;

            UpdateDateAxis(range);
        }
    }
}
