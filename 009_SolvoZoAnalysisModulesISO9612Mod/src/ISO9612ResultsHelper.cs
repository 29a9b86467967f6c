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
    /// Written for issue 15: what the two ISO 9612 result pages share: the busy overlay, the levels
    /// of a chosen marker, the instrument uncertainty and the cover page text.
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
