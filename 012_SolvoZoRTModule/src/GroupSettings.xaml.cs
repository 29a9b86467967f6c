/*
 * Provides a settings dialog for a group of measurements, and a holder that renders reverberation
 * charts into images for a report. GroupSettings shows the group's measurements and counts, and
 * switches which controls are visible between impulse and interrupted mode. On OK it writes the
 * choices back into the GroupTabContent, calling UpdateFromSettingsChange only when something
 * counted as changed. ImpulseReverberationReportData's data-taking constructors sort a tab's
 * GraphData into third-octave, octave and broadband lists, then use CopyGraph to load each list
 * into a shared chart, render it to a bitmap and put the chart back. Results go into static
 * properties, which the parameterless constructor copies into instance properties, so that
 * constructor must run after a data-taking one.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Charting;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.RTModule
{
    /// <summary>
    /// Interaction logic for GroupSettings.xaml
    /// </summary>
    public partial class GroupSettings : Window
    {
        /// <summary>
        /// Stays false until the Loaded handler has filled in the controls; the radio-button
        /// handlers check it so the IsChecked assignments made while loading do not rerun their
        /// visibility changes.
        /// </summary>
        bool loaded = false;

        /// <summary>
        /// Sets localized text on the labels and buttons and keeps the group; the grid columns and
        /// values are filled in later by the Loaded handler, once the window is shown.
        /// </summary>
        public GroupSettings(GroupTabContent group)
        {
            InitializeComponent();
            Impulse.Content = RTModule.Language.Impluse;
            Interrupted.Content = RTModule.Language.Interrupted;
            btnOK.Content = RTModule.Language.Update;
            lobf.Content = RTModule.Language.LineOfBestFit;
            nlobf.Content = RTModule.Language.NotLineOfBestFit;
            txtNumebrOfSources.Text = RTModule.Language.NumberOfSources;
            txtNumebrOfRepeasts.Text = RTModule.Language.RepeatAmountAtMicPositions;
            txtNumebrOfMicsPositions.Text = RTModule.Language.NumberOfMicPositions;
            this.group = group;

            this.Loaded += GroupSettings_Loaded;
            this.Closed += GroupSettings_Closed;
            this.Title = (RTModule.Language.Settings);
        }


        private void GroupSettings_Closed(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// The group being edited; read when the window loads and written back on OK.
        /// </summary>
        GroupTabContent group;

        /// <summary>
        /// Rebuilds the measurement grid from scratch with four bound columns, then shows the
        /// group's current state. group.measurements must hold an item at groupData.ImpulseIndex,
        /// since that item is selected directly by index.
        /// </summary>
        private void GroupSettings_Loaded(object sender, RoutedEventArgs e)
        {
            lstMeasurements.Columns.Clear();
            lstMeasurements.SortDescriptors.Clear();
            lstMeasurements.ItemsSource = null;

            lstMeasurements.Columns.Add(new GridViewDataColumn { Header = RTModule.Language.Name, DataMemberBinding = new System.Windows.Data.Binding("Name") });
            lstMeasurements.Columns.Add(new GridViewDataColumn { Header = RTModule.Language.StartTime, DataMemberBinding = new System.Windows.Data.Binding("StartTime") });
            lstMeasurements.Columns.Add(new GridViewDataColumn { Header = RTModule.Language.EndTime, DataMemberBinding = new System.Windows.Data.Binding("EndTime") });
            lstMeasurements.Columns.Add(new GridViewDataColumn { Header = RTModule.Language.Description, DataMemberBinding = new System.Windows.Data.Binding("Description") });

            lstMeasurements.ItemsSource = group.measurements;
            lstMeasurements.SelectedItem = group.measurements[group.groupData.ImpulseIndex];
            if (group.lineofBestFit)
            {
                lobf.IsChecked = true;
            }
            else
            {
                nlobf.IsChecked = true;
            }

            NumebrOfSources.Value = group.groupData.NumberOfSourcePosition;
            NumebrOfRepeasts.Value = group.groupData.NumberOfDecaysInEachPosition;
            NumebrOfMicsPositions.Value = group.groupData.NumberOfMicPosition;

            // Impulse mode hides the best-fit choice and the source and repeat counts, and shows
            // the measurement list for picking the impulse; interrupted mode does the reverse. The
            // mic-position count stays visible in both modes.
            if (group.impulse)
            {
                Impulse.IsChecked = true;
                bestFit.Visibility = Visibility.Collapsed;
                NumebrOfSources.Visibility = Visibility.Collapsed;
                NumebrOfRepeasts.Visibility = Visibility.Collapsed;
                txtNumebrOfSources.Visibility = Visibility.Collapsed;
                txtNumebrOfRepeasts.Visibility = Visibility.Collapsed;
                lstMeasurements.Visibility = Visibility.Visible;

            }
            else
            {
                Interrupted.IsChecked = true;
                bestFit.Visibility = Visibility.Visible;
                NumebrOfSources.Visibility = Visibility.Visible;
                NumebrOfRepeasts.Visibility = Visibility.Visible;
                txtNumebrOfSources.Visibility = Visibility.Visible;
                txtNumebrOfRepeasts.Visibility = Visibility.Visible;
                lstMeasurements.Visibility = Visibility.Collapsed;

            }

            // Set last so the Checked handlers only react to the user from here on.
            loaded = true;

        }

        /// <summary>
        /// Applies the same visibility as the impulse branch of the Loaded handler.
        /// </summary>
        private void Impulse_Checked(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }


            bestFit.Visibility = Visibility.Collapsed;
            NumebrOfSources.Visibility = Visibility.Collapsed;
            NumebrOfRepeasts.Visibility = Visibility.Collapsed;
            txtNumebrOfSources.Visibility = Visibility.Collapsed;
            txtNumebrOfRepeasts.Visibility = Visibility.Collapsed;
            lstMeasurements.Visibility = Visibility.Visible;


        }

        /// <summary>
        /// Applies the same visibility as the interrupted branch of the Loaded handler.
        /// </summary>
        private void Interrupted_Checked(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            bestFit.Visibility = Visibility.Visible;
            NumebrOfSources.Visibility = Visibility.Visible;
            NumebrOfRepeasts.Visibility = Visibility.Visible;
            txtNumebrOfSources.Visibility = Visibility.Visible;
            txtNumebrOfRepeasts.Visibility = Visibility.Visible;
            lstMeasurements.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Applies the dialog to the group and closes it; if any numeric box is empty, it returns
        /// without closing.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (!NumebrOfSources.Value.HasValue || !NumebrOfRepeasts.Value.HasValue || !NumebrOfMicsPositions.Value.HasValue)
                return;

            bool changed = false;

            // In impulse mode, only a switch into impulse mode or a new impulse selection marks
            // the group as changed; the counts and the line-of-best-fit choice are stored but do
            // not by themselves trigger a refresh.
            if (Impulse.IsChecked.Value)
            {
                if (!group.impulse)
                {
                    group.impulse = true;
                    changed = true;
                }

                if (lstMeasurements.SelectedItem != null)
                {
                    int newIndex = -1;
                    // IndexOf gives -1 if the selected item is not in the group's list, and then
                    // ImpulseIndex is kept.
                    newIndex = group.measurements.IndexOf((GoldfishMeasurement)lstMeasurements.SelectedItem);
                    if (newIndex != -1 && group.groupData.ImpulseIndex != newIndex)
                    {
                        group.groupData.ImpulseIndex = newIndex;
                        changed = true;
                    }
                }

                // A numeric box cleared to null keeps the dialog open (checked above). Minimum="1" keeps
                // entered values at 1 or more, and the cast drops any fraction.
                group.groupData.NumberOfSourcePosition = (int)NumebrOfSources.Value.Value;
                group.groupData.NumberOfDecaysInEachPosition = (int)NumebrOfRepeasts.Value.Value;
                group.groupData.NumberOfMicPosition = (int)NumebrOfMicsPositions.Value.Value;

                group.lineofBestFit = lobf.IsChecked.Value;
            }
            else
            {
                // In interrupted mode it is the other way round: the mode switch, each count and
                // the line-of-best-fit choice mark a change when they differ, while a new impulse
                // selection is stored without marking one.
                if (group.impulse)
                {
                    group.impulse = false;
                    changed = true;
                }

                if (lstMeasurements.SelectedItem != null)
                {
                    int newIndex = -1;
                    newIndex = group.measurements.IndexOf((GoldfishMeasurement)lstMeasurements.SelectedItem);
                    if (newIndex != -1 && group.groupData.ImpulseIndex != newIndex)
                    {
                        group.groupData.ImpulseIndex = newIndex;
                    }
                }

                // E.g. a stored count of 3 and a box value of 4 stores 4 and sets changed.
                if (group.groupData.NumberOfSourcePosition != (int)NumebrOfSources.Value.Value)
                {
                    group.groupData.NumberOfSourcePosition = (int)NumebrOfSources.Value.Value;
                    changed = true;
                }
                if (group.groupData.NumberOfDecaysInEachPosition != (int)NumebrOfRepeasts.Value.Value)
                {
                    group.groupData.NumberOfDecaysInEachPosition = (int)NumebrOfRepeasts.Value.Value;
                    changed = true;
                }
                if (group.groupData.NumberOfMicPosition != (int)NumebrOfMicsPositions.Value.Value)
                {
                    group.groupData.NumberOfMicPosition = (int)NumebrOfMicsPositions.Value.Value;
                    changed = true;
                }
                if (group.lineofBestFit != lobf.IsChecked.Value)
                {
                    group.lineofBestFit = lobf.IsChecked.Value;
                    changed = true;
                }
            }

            // UpdateFromSettingsChange runs at most once, after all values are stored, so it sees
            // the full new settings.
            if (changed)
            {
                group.UpdateFromSettingsChange();
            }
            Close();
        }
    }
    /// <summary>
    /// Holds the images and data for a reverberation report. Each value exists twice: as a static
    /// property written by the data-taking constructors and the Add methods, and as an instance
    /// property that only the parameterless constructor fills by copying the static one. Every
    /// instance made that way therefore shares the latest rendered set.
    /// </summary>
    public class ImpulseReverberationReportData
    {
        public System.Drawing.Image thirdT20Graph { get; set; } // Drawing 2.
        public System.Drawing.Image thirdT30Graph { get; set; } // Drawing 3.

        public System.Drawing.Image octaveT20Graph { get; set; } // Drawing 4.
        public System.Drawing.Image octaveT30Graph { get; set; } // Drawing 5.

        public System.Drawing.Image broadbandT20Graph { get; set; } // Drawing 6.
        public System.Drawing.Image broadbandT30Graph { get; set; } //Drawing 7.

        public static System.Drawing.Image ThirdT20Graph { get; set; }
        public static System.Drawing.Image ThirdT30Graph { get; set; }

        public static System.Drawing.Image OctaveT20Graph { get; set; }
        public static System.Drawing.Image OctaveT30Graph { get; set; }

        public static System.Drawing.Image BroadbandT20Graph { get; set; }
        public static System.Drawing.Image BroadbandT30Graph { get; set; }

        public float sourceLength { get; set; }
        public float backgroundLength { get; set; }

        public List<GraphData> broadbandValues { get; set; }
        public List<GraphData> ocatveValues { get; set; }
        public List<GraphData> thirdValues { get; set; }
        public GoldfishMeasurement measurement { get; set; }

        public static float SourceLength { get; set; }
        public static float BackgroundLength { get; set; }

        public static List<GraphData> BroadbandValues { get; set; }
        public static List<GraphData> OcatveValues { get; set; }
        public static List<GraphData> ThirdValues { get; set; }
        public static GoldfishMeasurement Measurement { get; set; }

        /// <summary>
        /// Snapshots the current statics; if no data-taking constructor has run yet, the references
        /// are null and the lengths 0.
        /// </summary>
        public ImpulseReverberationReportData()
        {
            sourceLength = SourceLength;
            backgroundLength = BackgroundLength;

            broadbandValues = BroadbandValues;
            ocatveValues = OcatveValues;
            thirdValues = ThirdValues;
            measurement = Measurement;

            thirdT20Graph = ThirdT20Graph;
            thirdT30Graph = ThirdT30Graph;

            octaveT20Graph = OctaveT20Graph;
            octaveT30Graph = OctaveT30Graph;

            broadbandT20Graph = BroadbandT20Graph;
            broadbandT30Graph = BroadbandT30Graph;
        }

        /// <summary>
        /// Fills the statics from one measurement tab and renders all six graphs on t20, which must
        /// be a live, laid-out chart on the UI thread since it is changed and rendered in place.
        /// </summary>
        public ImpulseReverberationReportData(MeasurementTabContent meas, RadCartesianChart t20)
        {
            Measurement = meas.measurement;
            SourceLength = (float)meas.sourceLength;
            BackgroundLength = (float)meas.backgroundDuration;

            BroadbandValues = new List<GraphData>();
            OcatveValues = new List<GraphData>();
            ThirdValues = new List<GraphData>();

            foreach (GraphData item in meas.data)
            {
                // Hz3 is checked first because any name containing Hz3 also contains Hz; a name
                // containing Hz3 goes to ThirdValues, one with Hz but no Hz3 to OcatveValues, and
                // any other to BroadbandValues.
                if (item.Name.Contains("Hz3"))
                {
                    ThirdValues.Add(item);
                }
                else if (item.Name.Contains("Hz"))
                {
                    OcatveValues.Add(item);
                }
                else
                {
                    BroadbandValues.Add(item);
                }
            }

            // All six graphs are rendered, the dispatcher is pumped at render priority, and then
            // all six are rendered again; the second round's images overwrite the first in the
            // statics.
            AddThird(t20);
            AddBroadband(t20);
            AddOctave(t20);
            AllowUIToUpdate();

            AddThird(t20);
            AddBroadband(t20);
            AddOctave(t20);
            AllowUIToUpdate();
        }

        /// <summary>
        /// Works like the measurement-tab constructor, but takes the impulse measurement at
        /// groupData.impulseIndex and the group's combined data.
        /// </summary>
        public ImpulseReverberationReportData(GroupTabContent group, RadCartesianChart t20)
        {
            Measurement = group.measurements[group.groupData.impulseIndex];
            SourceLength = (float)group.sourceLength;
            BackgroundLength = (float)group.backgroundLength;

            BroadbandValues = new List<GraphData>();
            OcatveValues = new List<GraphData>();
            ThirdValues = new List<GraphData>();

            foreach (GraphData item in group.data)
            {
                if (item.Name.Contains("Hz3"))
                {
                    ThirdValues.Add(item);
                }
                else if (item.Name.Contains("Hz"))
                {
                    OcatveValues.Add(item);
                }
                else
                {
                    BroadbandValues.Add(item);
                }
            }

            AddThird(t20);
            AddBroadband(t20);
            AddOctave(t20);
            AllowUIToUpdate();

            AddThird(t20);
            AddBroadband(t20);
            AddOctave(t20);
            AllowUIToUpdate();
        }

        /// <summary>
        /// Renders ThirdValues twice on the chart, as the T20 image and then the T30 image, and
        /// stores both in the statics; AddOctave and AddBroadband do the same for their lists.
        /// </summary>
        public void AddThird(RadCartesianChart t20)
        {
            System.Drawing.Image T20Graph = null;
            CopyGraph(out T20Graph, ThirdValues, true, t20);
            ThirdT20Graph = T20Graph;

            T20Graph = null;
            CopyGraph(out T20Graph, ThirdValues, false, t20);
            ThirdT30Graph = T20Graph;
        }

        public void AddOctave(RadCartesianChart t20)
        {
            System.Drawing.Image T20Graph = null;
            CopyGraph(out T20Graph, OcatveValues, true, t20);
            OctaveT20Graph = T20Graph;

            T20Graph = null;
            CopyGraph(out T20Graph, OcatveValues, false, t20);
            OctaveT30Graph = T20Graph;
        }

        public void AddBroadband(RadCartesianChart t20)
        {
            System.Drawing.Image T20Graph = null;
            CopyGraph(out T20Graph, BroadbandValues, true, t20);
            BroadbandT20Graph = T20Graph;

            T20Graph = null;
            CopyGraph(out T20Graph, BroadbandValues, false, t20);
            BroadbandT30Graph = T20Graph;
        }



        /// <summary>
        /// Swaps the chart's series for one line series per GraphData in data, built from its T20
        /// or T30 points, and fits the axes to those points. It then renders the chart into a GDI
        /// bitmap and restores the saved series and behaviors. The chart must already be laid out,
        /// since ActualWidth and ActualHeight set the image size.
        /// </summary>
        public void CopyGraph(out System.Drawing.Image graphImg, List<GraphData> data, bool T20, RadCartesianChart t)
        {
            //T20 = == true for t20 graph, or t30 if == false
            List<CartesianSeries> originalSeries = new List<CartesianSeries>();
            // Series objects are kept by reference, so the same instances go back in at the end.
            foreach (CartesianSeries item in t.Series) //we need to keep a record of the data that is in the chart before we change it
            {
                originalSeries.Add(item);
            }

            double ScaleX = 1;
            double ScaleY = 1;



            double BaseWidth = t.ActualWidth;
            double BaseHeight = t.ActualHeight;
            // BaseWidth was just read from ActualWidth, so ScaleX comes to 1 and the image is
            // rendered at 96 dpi.
            ScaleX = BaseWidth / t.ActualWidth;

            // Text grows with the chart width, e.g. 800 px wide gives 12 + 8 = 20.
            t.FontSize = 12 + (BaseWidth/100);
            // No layout pass runs between reading BaseHeight and this line, so ActualHeight is
            // unchanged and ScaleY is also 1.
            ScaleY = BaseHeight / t.ActualHeight;

            t.Series.Clear();
            // minimum tracks the lowest Y value below 100, truncated to int, and maxFreq the
            // largest finite X value, across all series; both set the axis limits below.
            int minimum = 100;
            float maxFreq = 0;
            foreach (GraphData thing in data) //get the data for either the t20 or t30 graph ready
            {
                ScatterLineSeries newSeries = new ScatterLineSeries();
                newSeries.Stroke = (Brush)thing.Colour;
                newSeries.StrokeThickness = 1;
                if (T20 == true)
                {
                    if (thing.T20 == null){//incase we hav apbe trying to export a group which doesn't have the impulse length calculated
                        continue;
                    }
                    for (int i = 0; i < thing.T20.DataPoints.Count; i++)
                    {
                        ScatterDataPoint newPoint = new ScatterDataPoint();
                        newPoint.XValue = thing.T20.DataPoints[i].XValue;
                        newPoint.YValue = thing.T20.DataPoints[i].YValue;
                        // Points with a null Y are still added, but they do not affect the
                        // minimum.
                        if (thing.T20.DataPoints[i].YValue < (double)minimum && thing.T20.DataPoints[i].YValue != null)
                        {
                            minimum = (int)thing.T20.DataPoints[i].YValue;

                        }
                        // Infinite X values are left out so the axis maximum stays finite.
                        if (maxFreq < thing.T20.DataPoints[i].XValue && !double.IsInfinity(thing.T20.DataPoints[i].XValue))
                        {
                            maxFreq = (float)thing.T20.DataPoints[i].XValue;
                        }
                        newSeries.DataPoints.Add(newPoint);
                    }
                }
                else
                {
                    if (thing.T30 == null) //incase we hav apbe trying to export a group which doesn't have the impulse length calculated
                    {
                        continue;
                    }
                    for (int i = 0; i < thing.T30.DataPoints.Count; i++)
                    {
                        ScatterDataPoint newPoint = new ScatterDataPoint();
                        newPoint.XValue = thing.T30.DataPoints[i].XValue;
                        newPoint.YValue = thing.T30.DataPoints[i].YValue;
                        if (thing.T30.DataPoints[i].YValue < (double)minimum && thing.T30.DataPoints[i].YValue != null)
                        {
                            minimum = (int)thing.T30.DataPoints[i].YValue;

                        }
                        if (maxFreq < thing.T30.DataPoints[i].XValue && !double.IsInfinity(thing.T30.DataPoints[i].XValue))
                        {
                            maxFreq = (float)thing.T30.DataPoints[i].XValue;
                        }
                        newSeries.DataPoints.Add(newPoint);
                    }
                }
                // A series is added only for items that have the chosen T20 or T30 data; skipped
                // items leave no empty series.
                t.Series.Add(newSeries);
            }
            int newMin = 0;

            
            // Finds the largest multiple of 10 below the minimum. E.g. 47 steps down to 37, 27, 17
            // and 7, giving newMin 4 and an axis minimum of 40. If no Y fell below 100, the start
            // value of 100 gives 90; a minimum of 10 or less gives 0.
            while(minimum > 10)
            {
                minimum -= 10;
                newMin += 1;
            }

            List<ChartBehavior> behaviors = new List<ChartBehavior>(t.Behaviors); //the maximum amount of points allowed in the chart is changed from within the zoom controller. wee also need to copy the behaviours in the chart for this graph
            t.Behaviors.Clear();
            ((LinearAxis)t.VerticalAxis).Minimum = (double)(10*newMin);
            
            // newMin is reused as a step count for the horizontal axis, starting at 1.
            newMin = 1;
            
            // Rounds the largest X up to the next step of 0.1. E.g. 0.35 goes to 0.25, 0.15 and
            // 0.05, giving 4 steps and a maximum of about 0.4. With no points maxFreq stays 0,
            // giving 0.1. Float subtraction can put values near an exact multiple on either side.
            while (maxFreq > 0.1)
            {
                maxFreq -= 0.1f;
                newMin += 1;
            }
            
            ((LinearAxis)t.HorizontalAxis).Maximum = 0.1f * newMin;
            // Layout and a render-priority dispatcher pass run before capture, so the bitmap shows
            // the new series and axis limits rather than the previous ones.
            t.UpdateLayout();
            AllowUIToUpdate();
            // Renders at the size the chart had on entry, in premultiplied BGRA.
            System.Windows.Media.Imaging.RenderTargetBitmap ICSharpCode_renderTargetBitMap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)BaseWidth, (int)BaseHeight, 96 * ScaleX, 96 * ScaleY, System.Windows.Media.PixelFormats.Pbgra32);
            ICSharpCode_renderTargetBitMap.Render(t);
            // The GDI bitmap uses the matching premultiplied 32-bit format, so the pixels can be
            // copied byte for byte; Int32Rect.Empty copies the whole source into the locked buffer
            // of Stride times Height bytes.
            System.Drawing.Bitmap ICSharpCode_bitmap = new System.Drawing.Bitmap(ICSharpCode_renderTargetBitMap.PixelWidth, ICSharpCode_renderTargetBitMap.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            System.Drawing.Imaging.BitmapData data2 = ICSharpCode_bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, ICSharpCode_bitmap.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, ICSharpCode_bitmap.PixelFormat);
            ICSharpCode_renderTargetBitMap.CopyPixels(Int32Rect.Empty, data2.Scan0, data2.Stride * data2.Height, data2.Stride); ICSharpCode_bitmap.UnlockBits(data2);
            // graphImg is a new Bitmap on each call; callers keep it in the static properties.
            graphImg = ICSharpCode_bitmap;

            // Puts back the saved series and behaviors, then resets the axes and font to fixed
            // values (vertical minimum 0, horizontal maximum positive infinity, font size 12), not
            // to the values read on entry.
            t.Series.Clear();
            foreach (CartesianSeries series in originalSeries)
            {
                t.Series.Add(series);
            }
            foreach (ChartBehavior item in behaviors)
            {
                t.Behaviors.Add(item);
            }

            ((LinearAxis)t.VerticalAxis).Minimum = 0;
            ((LinearAxis)t.HorizontalAxis).Maximum = double.PositiveInfinity;
            t.FontSize = 12;
        }

        /// <summary>
        /// Pushes a nested dispatcher frame that ends when a callback queued at Render priority
        /// runs, so all pending work at that priority or higher is processed first. It uses the
        /// calling thread's dispatcher, so it only pumps the chart's work when called on the
        /// chart's thread.
        /// </summary>
        private void AllowUIToUpdate()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Render,
              new DispatcherOperationCallback(delegate (object parameter)
              {
                  frame.Continue = false;
                  return null;
              }), null);
            Dispatcher.PushFrame(frame);
        }
    }
}
