using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SolvoZo.Betta.GUI.Helper;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    /// <summary>
    /// Written for the plug-in: what the two ISO 9612 result pages share: the busy overlay, the
    /// levels of a chosen marker, c1u1 of Table C.4, the instrument uncertainty and the cover page text.
    /// </summary>
    public static class ISO9612ResultsHelper
    {
        /// <summary>
        /// Standard uncertainty of the instrumentation (ISO 9612, Table C.5): a class 1 sound level
        /// meter gives 0.7 dB, a class 2 one 1.5 dB.
        /// </summary>
        public const double CLASS1_UNCERTAINTY = 0.7;
        public const double CLASS2_UNCERTAINTY = 1.5;

        /// <summary>
        /// ISO 9612, Table C.4: the numbers of samples N of its rows and the standard uncertainties
        /// u1 (dB) of its columns, and c1u1 (dB) for each. Rows N = 3 and N = 4 are for full-day
        /// measurements only.
        /// </summary>
        private static readonly int[] C4_N = { 3, 4, 5, 6, 7, 8, 9, 10, 12, 14, 16, 18, 20, 25, 30 };
        private static readonly double[] C4_U1 = { 0.5, 1.0, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0, 4.5, 5.0, 5.5, 6.0 };
        private static readonly double[,] C4_C1U1 =
        {
            { 0.6, 1.6, 3.1, 5.2, 8.0, 11.5, 15.7, 20.6, 26.1, 32.2, 39.0, 46.5 },
            { 0.4, 0.9, 1.6, 2.5, 3.6, 5.0, 6.7, 8.6, 10.9, 13.4, 16.1, 19.2 },
            { 0.3, 0.7, 1.2, 1.7, 2.4, 3.3, 4.4, 5.6, 6.9, 8.5, 10.2, 12.1 },
            { 0.3, 0.6, 0.9, 1.4, 1.9, 2.6, 3.3, 4.2, 5.2, 6.3, 7.6, 8.9 },
            { 0.2, 0.5, 0.8, 1.2, 1.6, 2.2, 2.8, 3.5, 4.3, 5.1, 6.1, 7.2 },
            { 0.2, 0.5, 0.7, 1.1, 1.4, 1.9, 2.4, 3.0, 3.6, 4.4, 5.2, 6.1 },
            { 0.2, 0.4, 0.7, 1.0, 1.3, 1.7, 2.1, 2.6, 3.2, 3.9, 4.6, 5.4 },
            { 0.2, 0.4, 0.6, 0.9, 1.2, 1.5, 1.9, 2.4, 2.9, 3.5, 4.1, 4.8 },
            { 0.2, 0.3, 0.5, 0.8, 1.0, 1.3, 1.7, 2.0, 2.5, 2.9, 3.5, 4.0 },
            { 0.1, 0.3, 0.5, 0.7, 0.9, 1.2, 1.5, 1.8, 2.2, 2.6, 3.0, 3.5 },
            { 0.1, 0.3, 0.5, 0.6, 0.8, 1.1, 1.3, 1.6, 2.0, 2.3, 2.7, 3.2 },
            { 0.1, 0.3, 0.4, 0.6, 0.8, 1.0, 1.2, 1.5, 1.8, 2.1, 2.5, 2.9 },
            { 0.1, 0.3, 0.4, 0.5, 0.7, 0.9, 1.1, 1.4, 1.7, 2.0, 2.3, 2.6 },
            { 0.1, 0.2, 0.3, 0.5, 0.6, 0.8, 1.0, 1.2, 1.4, 1.7, 2.0, 2.3 },
            { 0.1, 0.2, 0.3, 0.4, 0.6, 0.7, 0.9, 1.1, 1.3, 1.5, 1.7, 2.0 },
        };

        /// <summary>
        /// The uncertainty contribution c1u1 (dB) of N samples whose levels have the standard
        /// uncertainty u1 (ISO 9612, Table C.4). Between the table's values it is interpolated
        /// linearly, in u1 from 0 dB at u1 = 0 and in N between rows; outside the table its edge
        /// is taken.
        /// </summary>
        public static double GetUncertaintyFromNandU1(int N, double u1)
        {
            int last = C4_N.Length - 1;
            int row = 0;
            while (row < last - 1 && N > C4_N[row + 1])
            {
                row++;
            }
            double fraction = Math.Max(0, Math.Min(1, (double)(N - C4_N[row]) / (C4_N[row + 1] - C4_N[row])));
            return (1 - fraction) * C1U1InRow(row, u1) + fraction * C1U1InRow(row + 1, u1);
        }

        /// <summary>
        /// c1u1 of one row of Table C.4 at u1, linear between its columns and from 0 dB at u1 = 0.
        /// </summary>
        private static double C1U1InRow(int row, double u1)
        {
            if (u1 <= 0)
            {
                return 0;
            }
            int last = C4_U1.Length - 1;
            if (u1 >= C4_U1[last])
            {
                return C4_C1U1[row, last];
            }
            int column = 0;
            while (u1 > C4_U1[column])
            {
                column++;
            }
            double lowU1 = column == 0 ? 0 : C4_U1[column - 1];
            double lowC1U1 = column == 0 ? 0 : C4_C1U1[row, column - 1];
            return lowC1U1 + (u1 - lowU1) / (C4_U1[column] - lowU1) * (C4_C1U1[row, column] - lowC1U1);
        }

        /// <summary>
        /// Lays a new busy overlay over the element and returns it; one still shown is removed first.
        /// </summary>
        public static BusyAdorner ShowBusyAdorner(UIElement adornedElement, Visual parent, BusyAdorner busyAdorner)
        {
            RemoveBusyAdorner(parent, busyAdorner);
            busyAdorner = new BusyAdorner(adornedElement);
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(parent);
            if (adornerLayer != null)
            {
                adornerLayer.Add(busyAdorner);
            }
            return busyAdorner;
        }

        public static void RemoveBusyAdorner(Visual parent, BusyAdorner busyAdorner)
        {
            if (busyAdorner != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(parent);
                if (adornerLayer != null)
                {
                    adornerLayer.Remove(busyAdorner);
                }
            }
        }

        /// <summary>
        /// Sets the marker's LAeq (the energy average) and LCPeak (the highest peak) from the
        /// measurement's time history between the marker's start and end. Without a time history
        /// both stay 0, so the calculations leave the marker out.
        /// </summary>
        public static void SetLAeqAndLCPeakOfMarkerFromMarkerAndMeasurement(MarkerAndMeasurement item, DataManager dataManager)
        {
            double rate;
            IList<float> laeq = Slice(dataManager.GetTimeHistory(item.Measurement, "LAeq", out rate), rate, item);
            item.LAeq = laeq.Count > 0 ? dataManager.CalculateLeq(laeq) : 0f;
            IList<float> lcpeak = Slice(dataManager.GetTimeHistory(item.Measurement, "LCPeak", out rate), rate, item);
            item.LCPeak = lcpeak.Count > 0 ? lcpeak.Max() : 0f;
        }

        /// <summary>
        /// The samples of a time history (sample 0 at the measurement's start, rate samples a
        /// second) that lie within the marker.
        /// </summary>
        private static IList<float> Slice(IList<float> timeHistory, double rate, MarkerAndMeasurement item)
        {
            if (timeHistory == null || rate <= 0)
            {
                return new List<float>();
            }
            int start = Math.Max(0, (int)Math.Round((item.Marker.Start - item.Measurement.StartTime).TotalSeconds * rate));
            int end = Math.Min(timeHistory.Count, (int)Math.Round((item.Marker.End - item.Measurement.StartTime).TotalSeconds * rate));
            return timeHistory.Skip(start).Take(Math.Max(0, end - start)).ToList();
        }

        /// <summary>
        /// The instrument uncertainty of a set of measurements: the largest of their instruments'
        /// (class 2 where any was taken on a class 2 meter), 0 for none.
        /// </summary>
        public static double getInstrumentUncertaintyFromMeasurements(List<GoldfishMeasurement> measurements, DataManager dataManager)
        {
            if (measurements.Count == 0)
            {
                return 0;
            }
            return measurements.Any(x => dataManager.UsedClass2Optimus(x)) ? CLASS2_UNCERTAINTY : CLASS1_UNCERTAINTY;
        }

        /// <summary>
        /// Fills the cover page placeholders the cover page dialog offers: {ReportName} (the report's
        /// name), {ReportTitle} (the strategy), {ReportDescription}, the dates and the product name.
        /// </summary>
        public static string ProcessCoverPageText(string text, Telerik.Reporting.Report report, string reportTitle, string reportDescription)
        {
            if (text == null)
            {
                return null;
            }
            return text.Replace("{ReportName}", report.DocumentName)
                .Replace("{ReportTitle}", reportTitle)
                .Replace("{ReportDescription}", reportDescription)
                .Replace("{NoiseTools}", "Northwind Acoustics NoiseTools")
                .Replace("{AnalyzerPlus}", "Northwind Acoustics SoundSuite")
                .Replace("{TextDate}", DateTime.Now.ToString("dddd dd MMMM yyyy"))
                .Replace("{ShortDate}", DateTime.Now.ToShortDateString())
                .Replace("{LongDate}", DateTime.Now.ToLongDateString());
        }
    }
}
