/*
 * Builds report data for an interrupted-reverberation measurement, taken from a single measurement
 * or from a group. A populating constructor writes counts, timings and measurements into static
 * properties. It sorts the graph data by name into third-octave, octave and broadband lists, then
 * renders a T20 and a T30 image of each list. It renders by temporarily swapping the series on the
 * supplied chart, then restoring them. The parameterless constructor copies those static values
 * into instance properties, so it reflects whichever populating constructor ran last.
 * AllowUIToUpdate pumps the dispatcher so layout finishes before each render.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls.ChartView;
using System.Windows.Media;
using System.Windows.Forms;
using System.Windows.Media.Media3D;

namespace SolvoZo.RTModule
{
    /// <summary>
    /// Holds the data to be passed to the report(s).
    /// </summary>
    public class InterruptedReverberationReportData
    {
        /// <summary>
        /// Interupted Reverberation report data T20 thrid octave image
        /// </summary>
        public static System.Drawing.Image ThirdT20Graph { get; set; }
        /// <summary>
        /// Interupted Reverberation report data T30 thrid octave image
        /// </summary>
        public static System.Drawing.Image ThirdT30Graph { get; set; }
        /// <summary>
        /// Interupted Reverberation report data T20 octave image
        /// </summary>
        public static System.Drawing.Image OctaveT20Graph { get; set; }
        /// <summary>
        /// Interupted Reverberation report data T30 octave image
        /// </summary>
        public static System.Drawing.Image OctaveT30Graph { get; set; }
        /// <summary>
        /// Interupted Reverberation report data T20 broadband image
        /// </summary>
        public static System.Drawing.Image BroadbandT20Graph { get; set; }
        /// <summary>
        /// Interupted Reverberation report data T30 broadband image
        /// </summary>
        public static System.Drawing.Image BroadbandT30Graph { get; set; }

        /// <summary>
        /// Interupted Reverberation report data of number of source position
        /// </summary>
        public static int SourcePoints { get; set; }
        /// <summary>
        /// Interupted Reverberation report data of number of mic position
        /// </summary>
        public static int MicPoints { get; set; }
        /// <summary>
        /// Interupted Reverberation report data of number of revbetation curve's at each position
        /// </summary>
        public static int NumberOfTimesAtPoint { get; set; }
        /// <summary>
        /// Interupted Reverberation report data of the length of a single source
        /// </summary>
        public static float SourceLength { get; set; }
        /// <summary>
        /// Interupted Reverberation report data of the backgorudn start time
        /// </summary>
        public static float BackgroundStart { get; set; }
        /// <summary>
        /// Interupted Reverberation report data length of the background noise interval
        /// </summary>
        public static float BackgroundLength { get; set; }

        /// <summary>
        /// Interupted Reverberation report data contains all broadband types
        /// </summary>
        public static List<GraphData> BroadbandValues { get; set; }
        /// <summary>
        /// Interupted Reverberation report data contains all octave types
        /// </summary>
        public static List<GraphData> OcatveValues{ get; set; }
        /// <summary>
        /// Interupted Reverberation report data contains all third octave types
        /// </summary>
        public static List<GraphData> ThirdValues { get; set; }
        /// <summary>
        /// Interupted Reverberation report data contains all the measuremnts for report
        /// </summary>
        public static List<GoldfishMeasurement> Measurements{ get; set; }

        /// <summary>
        /// returns the correct string format
        /// 0.00
        /// 0.0
        /// </summary>
        public static string DecimalFormat
        {
            get
            {
                // The core setting picks two decimal places; otherwise one is used.
                if (Betta.Core.CurrentCore.Show2DecimalPlaces)
                    return "0.00";

                return "0.0";
            }
        }

        /// <summary>
        /// Instance copies of the static report values, filled only by the parameterless
        /// constructor.
        /// </summary>
        public System.Drawing.Image thirdT20Graph { get; set; }
        public System.Drawing.Image thirdT30Graph { get; set; }
        public System.Drawing.Image octaveT20Graph { get; set; }
        public System.Drawing.Image octaveT30Graph { get; set; }
        public System.Drawing.Image broadbandT20Graph { get; set; }
        public System.Drawing.Image broadbandT30Graph { get; set; }

        public int sourcePoints { get; set; }
        public int micPoints { get; set; }
        public int numberOfTimesAtPoint { get; set; }
        public float sourceLength { get; set; }
        public float backgroundStart { get; set; }
        public float backgroundLength { get; set; }

        public List<GraphData> broadbandValues { get; set; }
        public List<GraphData> ocatveValues { get; set; }
        public List<GraphData> thirdValues { get; set; }
        public List<GoldfishMeasurement> measurements { get; set; }

        /// <summary>
        /// Default Constractor
        /// </summary>
        public InterruptedReverberationReportData()
        {
            // Lists and images are reference types, so this instance shares the same list and
            // image objects as the static properties at this moment. Later reassigning a static
            // property does not change these values, but changing the contents of a shared list
            // does.
            sourcePoints = SourcePoints;
            micPoints = MicPoints;
            numberOfTimesAtPoint = NumberOfTimesAtPoint;
            sourceLength = SourceLength;
            backgroundLength = BackgroundLength;
            backgroundStart = BackgroundStart;
            broadbandValues = BroadbandValues;
            ocatveValues = OcatveValues;
            thirdValues = ThirdValues;
            measurements = Measurements;

            thirdT20Graph = ThirdT20Graph;
            thirdT30Graph = ThirdT30Graph;
            octaveT20Graph = OctaveT20Graph;
            octaveT30Graph = OctaveT30Graph;
            broadbandT20Graph = BroadbandT20Graph;
            broadbandT30Graph = BroadbandT30Graph;
        }


        /// <summary>
        /// Funtion to Populate the report data from a single measurement
        /// </summary>
        /// <param name="meas">The measuremnt tab object being passed</param>
        /// <param name="t20">The graph object being passed</param>
        public InterruptedReverberationReportData(MeasurementTabContent meas, Telerik.Windows.Controls.RadCartesianChart t20)
        {
            // Writing static properties here overwrites whatever an earlier report stored.
            SourcePoints = meas.sourcePoints;
            // A single measurement is reported as one mic position with one decay.
            MicPoints = 1;
            NumberOfTimesAtPoint = 1;
            Measurements = new List<GoldfishMeasurement>();
            Measurements.Add(meas.measurement);
            SourceLength = (float)meas.sourceLength;
            BackgroundStart = (float)meas.backgroundStart;
            BackgroundLength = (float)meas.backgroundDuration;

            BroadbandValues = new List<GraphData>();
            OcatveValues = new List<GraphData>();
            ThirdValues = new List<GraphData>();

            // The "Hz3" test must come before the "Hz" test, because every name containing "Hz3"
            // also contains "Hz". For example, "500Hz3" goes to third, "500Hz" goes to octave, and
            // a name without "Hz" goes to broadband.
            foreach (var item in meas.data)
            {
                if (item.Name.Contains("Hz3"))
                {
                    ThirdValues.Add(item);
                    continue;
                }

                if (item.Name.Contains("Hz"))
                {
                    OcatveValues.Add(item);
                    continue;
                }

                BroadbandValues.Add(item);
            }


            // Each Add call renders two images on the same chart, and CopyGraph restores the chart
            // after each render, so the three calls do not affect each other.
            AddThird(t20);
            AddBroadband(t20);
            AddOctave(t20);

            // Pumps the dispatcher once more so the chart redraws with its restored series before
            // control returns.
            AllowUIToUpdate();
        }

        /// <summary>
        /// Renders the T20 image and then the T30 image from the static ThirdValues list, so a
        /// populating constructor must fill that list first.
        /// </summary>
        public void AddThird(Telerik.Windows.Controls.RadCartesianChart t20)
        {
            System.Drawing.Image newImage = null;
            CopyGraph(out newImage, ThirdValues, true, t20);
            ThirdT20Graph = newImage;

            newImage = null;
            CopyGraph(out newImage, ThirdValues, false, t20);
            ThirdT30Graph = newImage;
        }

        public void AddOctave(Telerik.Windows.Controls.RadCartesianChart t20)
        {
            System.Drawing.Image newImage = null;
            CopyGraph(out newImage, OcatveValues, true, t20);
            OctaveT20Graph = newImage;

            newImage = null;
            CopyGraph(out newImage, OcatveValues, false, t20);
            OctaveT30Graph = newImage;
        }

        public void AddBroadband(Telerik.Windows.Controls.RadCartesianChart t20)
        {
            System.Drawing.Image newImage = null;
            CopyGraph(out newImage, BroadbandValues, true, t20);
            BroadbandT20Graph = newImage;

            newImage = null;
            CopyGraph(out newImage, BroadbandValues, false, t20);
            BroadbandT30Graph = newImage;
        }

        /// <summary>
        /// creates a copy of the graph and set the graph on correct size
        /// </summary>
        /// <param name="graphImg"></param>
        /// <param name="data"></param>
        /// <param name="T20"></param>
        /// <param name="t"></param>
        public void CopyGraph(out System.Drawing.Image graphImg, List<GraphData> data, bool T20, Telerik.Windows.Controls.RadCartesianChart t)
        {
            // Save existing series
            List<CartesianSeries> seriesCopy = new List<CartesianSeries>();
            // Series references are collected before the chart's series are cleared, so the
            // originals can be re-added afterwards.
            foreach (var series in t.Series)
            {
                seriesCopy.Add(series);
            }

            // Save layout setings
            t.UpdateLayout();
            // Lets the layout pass run, so ActualWidth and ActualHeight hold current sizes.
            AllowUIToUpdate();

            double heightScale = 1;
            double widthScale = 1;
            double width = t.ActualWidth;
            double height = t.ActualHeight;

            // Width and height are read from the same Actual values, so both scales come out as 1
            // when the chart has a nonzero size.
            widthScale = width / t.ActualWidth;
            // The font grows with chart width; for example, 800 px wide gives 12 + 8 = 20.
            t.FontSize = 12 + (width / 100);
            heightScale = height / t.ActualHeight;

            // Replace all series
            t.Series.Clear();
            // max starts at 100 and is lowered to the smallest Y value seen, truncated to int. The
            // vertical minimum is therefore never based on a value above 100. maxX tracks the
            // largest X value.
            int max = 100;
            float maxX = 0;

            // Each GraphData becomes one scatter-line series in its own colour. Entries whose T20
            // or T30 curve is null are skipped and add no series.
            foreach (var d in data)
            {
                ScatterLineSeries temp = new ScatterLineSeries();
                {
                    temp.Stroke = d.Colour;
                    temp.StrokeThickness = 1;
                }

                if (T20)
                {
                    if (d.T20 == null) continue;

                    for (int i = 0; i < d.T20.DataPoints.Count; i++)
                    {
                        Telerik.Charting.ScatterDataPoint data1 = new Telerik.Charting.ScatterDataPoint();
                        {
                            data1.XValue = d.T20.DataPoints[i].XValue;
                            data1.YValue = d.T20.DataPoints[i].YValue;
                        }

                        // Keeps the lowest Y value across all series, which later sets the
                        // vertical axis minimum.
                        if (d.T20.DataPoints[i].YValue < max)
                        {
                            max = (int)d.T20.DataPoints[i].YValue;
                        }

                        if (maxX < d.T20.DataPoints[i].XValue)
                        {
                            maxX = (float)d.T20.DataPoints[i].XValue;
                        }
                        temp.DataPoints.Add(data1);
                    }
                }
                else
                {
                    if (d.T30 == null) continue;

                    for (int i = 0; i < d.T30.DataPoints.Count; i++)
                    {
                        Telerik.Charting.ScatterDataPoint data1 = new Telerik.Charting.ScatterDataPoint();
                        {
                            data1.XValue = d.T30.DataPoints[i].XValue;
                            data1.YValue = d.T30.DataPoints[i].YValue;
                        }


                        if (d.T30.DataPoints[i].YValue < max)
                        {
                            max = (int)d.T30.DataPoints[i].YValue;
                        }

                        if (maxX < d.T30.DataPoints[i].XValue)
                        {
                            maxX = (float)d.T30.DataPoints[i].XValue;
                        }
                        temp.DataPoints.Add(data1);
                    }
                }

                t.Series.Add(temp);
            }

            // Counts how many tens the lowest value lies above 10. For example, 37 becomes 27,
            // then 17, then 7, giving num 3 and an axis minimum of 30. A lowest value of 10 or
            // less gives a minimum of 0.
            int num = 0;
            while (max > 10)
            {
                max -= 10;
                num++;
            }
            // The chart's behaviors are saved and cleared for the render, then re-added after it.
            var temBehavior = t.Behaviors.ToList();

            //Restore layout settings
            t.Behaviors.Clear();
            ((LinearAxis)t.VerticalAxis).Minimum = 10 * num; 

            // Rounds maxX up to a multiple of 0.1 with a floor of 0.1. For example, 0.25 goes to
            // 0.15 and then 0.05, giving num 3 and an axis maximum of 0.3. A maxX of 0 gives 0.1.
            num = 1;
            while (maxX > 0.1)
            {
                maxX -= 0.1f;
                num++;
            }

            ((LinearAxis)t.HorizontalAxis).Maximum = 0.1f * num;
            // The axis and series changes must be laid out before rendering, or the bitmap would
            // show the old state.
            t.UpdateLayout();
            AllowUIToUpdate();

            // If rendering or copying throws, the exception is swallowed and graphImg stays null.
            // The matching report image is then null.
            graphImg = null;
            try
            {
                // Renders at the chart's actual pixel size. Pbgra32 matches Format32bppPArgb, so
                // the pixels can be copied straight across without conversion.
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap((int)width, (int)height, 96d * widthScale, 82d * heightScale, System.Windows.Media.PixelFormats.Pbgra32);
                renderBitmap.Render(t);

                #region Clean up
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(renderBitmap.PixelWidth, renderBitmap.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                System.Drawing.Imaging.BitmapData data1 = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
                // Int32Rect.Empty copies the whole bitmap into the locked buffer, which is stride
                // times height bytes.
                renderBitmap.CopyPixels(System.Windows.Int32Rect.Empty, data1.Scan0, data1.Stride * data1.Height, data1.Stride);
                bitmap.UnlockBits(data1);

                graphImg = bitmap;
                #endregion
            }
            catch (Exception)
            {


            }

            // Restore existing series
            t.Series.Clear();

            // Re-adds the saved series and behaviors. The axis limits and font size are then set
            // to fixed values (minimum 0, maximum infinity, size 12), not to whatever the chart
            // had before.
            foreach (var series in seriesCopy)
            {
                t.Series.Add(series);
            }

            foreach (var item in temBehavior)
            {
                t.Behaviors.Add(item);
            }

            ((LinearAxis)t.VerticalAxis).Minimum = 0;
            ((LinearAxis)t.HorizontalAxis).Maximum = double.PositiveInfinity;
             t.FontSize = 12;
        }

        /// <summary>
        /// UI update thread
        /// </summary>
        private void AllowUIToUpdate()
        {
            // Pushes a nested dispatcher frame that ends when a Render-priority callback runs.
            // Queued work at higher priority, such as layout, runs first. The call blocks until
            // then and must run on the chart's UI thread.
            System.Windows.Threading.DispatcherFrame frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
            new System.Windows.Threading.DispatcherOperationCallback(delegate (object parameter) {
                frame.Continue = false;
                return null;
            }), null);

            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Funtion to Populate the report data from a a groupe
        /// </summary>
        /// <param name="group">The group tab object being passed</param>
        /// <param name="t20">The graph object being passed</param>
        public InterruptedReverberationReportData(GroupTabContent group, Telerik.Windows.Controls.RadCartesianChart t20)
        {
            // Counts come from the group's settings rather than being fixed at 1.
            SourcePoints = group.groupData.NumberOfSourcePosition;
            MicPoints = group.groupData.NumberOfMicPosition;
            NumberOfTimesAtPoint = group.groupData.NumberOfDecaysInEachPosition;
            // ToList copies the group's measurements into a new list, so later changes to the
            // group's collection do not alter this list.
            Measurements = group.measurements.ToList();
            SourceLength = group.sourceLength;
            BackgroundLength = group.backgroundLength;
            // The background start is set to -1 rather than read from the group.
            BackgroundStart = -1;

            BroadbandValues = new List<GraphData>();
            OcatveValues = new List<GraphData>();
            ThirdValues = new List<GraphData>();

            foreach (var item in group.data)
            {
                if (item.Name.Contains("Hz3"))
                {
                    ThirdValues.Add(item);
                    continue;
                }

                if (item.Name.Contains("Hz"))
                {
                    OcatveValues.Add(item);
                    continue;
                }

                BroadbandValues.Add(item);
            }

            // Same render sequence as the single-measurement constructor, ending with a dispatcher
            // pump so the restored chart redraws.
            AddThird(t20);
            AddBroadband(t20);
            AddOctave(t20);
            AllowUIToUpdate();
        }
    }
}
