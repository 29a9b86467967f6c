/*
 * Holds the data for a time history report of one measurement and shapes it for report bindings:
 * two cached graph images, marker and group marker rows, legend rows and fixed numbered columns.
 * The reportId constructor copies a stored instance fetched from ReportDataManager and works out
 * whether any marker is excluded. Markers, GroupMarkers and Legend each fetch the stored instance
 * again by reportId and read from it rather than from this object. ReportMarkerInfo wraps one
 * marker with up to ten values, a count and a duration for a report row. LegendOverallItem pairs a
 * series label and colour with one level.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Localisation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Telerik.Reporting.Drawing;

namespace SolvoZo.Goldfish.Report
{
    public class MeasurementTimeHistoryReportData : ReportData
    {
        public GoldfishMeasurement Measurement { get; set; }

        public IList<SeriesBase> Series { get; set; }

        public Image graphImg { get; set; }

        private Image largeGraphImg;

        public List<Marker> markers { get; set; }

        /// <summary>
        /// Keyed by marker. Markers looks up each shown marker here, so every marker of a shown
        /// type needs an entry. GetMarkerValueName reads the column names from one entry of this
        /// dictionary.
        /// </summary>
        public Dictionary<Marker, List<AcousticValue>> markerValues { get; set; }

        /// <summary>
        /// thStart and thEnd bound the window used for shifting the graphs, for legend values and
        /// for IsApproximating.
        /// </summary>
        public DateTime thEnd { get; set; }

        public DateTime thStart { get; set; }

        public bool showUserMarkers { get; set; }

        public bool showAudioMarkers { get; set; }

        public bool showTriggerMarkers { get; set; }

        /// <summary>
        /// remainder and total hold text for up to ten columns, read by position through Remainder1
        /// to Remainder10 and Total1 to Total10.
        /// </summary>
        public List<string> remainder { get; set; }

        public List<string> total { get; set; }

        public List<Annotation> annotations { get; set; }

        public bool excluded { get; set; }

        public List<Marker> groupMarkers { get; set; }

        /// <summary>
        /// Each tuple holds a group marker, its values, a count and a duration in seconds.
        /// GroupMarkers matches Item1 against groupMarkers to build rows.
        /// </summary>
        public List<Tuple<Marker, IList<AcousticValue>, Int32, Int32>> groupMarkerValues { get; set; }

        public MeasurementTimeHistoryReportData()
        {
        }

        /// <summary>
        /// excluded is derived, not copied: it becomes true as soon as one marker has Exclude set.
        /// For example, three markers with only the second excluded stop the loop at the second.
        /// The image fields are not copied, so each new instance draws its own graphs on first
        /// read. The lists are shared by reference with the stored instance.
        /// </summary>
        public MeasurementTimeHistoryReportData(Int32 reportId)
        {
            MeasurementTimeHistoryReportData data = ReportDataManager.Get<MeasurementTimeHistoryReportData>(reportId);

            CopyFrom(data);
            this.Measurement = data.Measurement;
            this.markers = data.markers;
            this.excluded = false;
            foreach(Marker marker in this.markers)
            {
                if(marker.Exclude == true)
                {
                    this.excluded = true;
                    break;
                }
            }
            this.markerValues = data.markerValues;
            this.thStart = data.thStart;
            this.thEnd = data.thEnd;
            this.showUserMarkers = data.showUserMarkers;
            this.showAudioMarkers = data.showAudioMarkers;
            this.showTriggerMarkers = data.showTriggerMarkers;
            this.remainder = data.remainder;
            this.total = data.total;
            this.groupMarkers = data.groupMarkers;
            this.groupMarkerValues = data.groupMarkerValues;

            this.Series = data.Series;
            this.annotations = data.annotations;
        }

        /// <summary>
        /// Reads the instance stored under reportId, not this one. Since &amp;&amp; binds tighter
        /// than ||, the condition pairs each marker type with its own show flag: an audio marker is
        /// kept only when showAudioMarkers is set, and so on. Markers of any other type are
        /// dropped.
        /// </summary>
        public List<ReportMarkerInfo> Markers(int reportId)
        {
            MeasurementTimeHistoryReportData data = ReportDataManager.Get<MeasurementTimeHistoryReportData>(reportId);
            List<ReportMarkerInfo> result = new List<ReportMarkerInfo>();

            foreach (Marker marker in data.markers)
            {
                if (marker.MarkerType == Marker.Type.Audio && data.showAudioMarkers == true || marker.MarkerType == Marker.Type.Trigger && data.showTriggerMarkers == true || marker.MarkerType == Marker.Type.User && data.showUserMarkers == true)
                {
                    // The indexer throws KeyNotFoundException when a shown marker has no entry in
                    // markerValues.
                    result.Add(new ReportMarkerInfo(marker, data.markerValues[marker], marker.Exclude));
                }
            }

            return result;
        }

        /// <summary>
        /// Applies the same type filtering as Markers, but to groupMarkers. For each kept marker,
        /// the tuples are scanned in order and the first with a matching Item1 supplies the values,
        /// count and duration. A marker with no tuple produces no row, and the cost grows with the
        /// product of the two list lengths.
        /// </summary>
        public IList<ReportMarkerInfo> GroupMarkers(int reportId)
        {
            MeasurementTimeHistoryReportData data = ReportDataManager.Get<MeasurementTimeHistoryReportData>(reportId);
            List<ReportMarkerInfo> result = new List<ReportMarkerInfo>();

            foreach (Marker marker in data.groupMarkers)
            {
                if (marker.MarkerType == Marker.Type.Audio && data.showAudioMarkers == true || marker.MarkerType == Marker.Type.Trigger && data.showTriggerMarkers == true || marker.MarkerType == Marker.Type.User && data.showUserMarkers == true)
                {
                    foreach(Tuple<Marker, IList<AcousticValue>, Int32, Int32> tuple in data.groupMarkerValues)
                    {
                        if(tuple.Item1 == marker)
                        {
                            result.Add(new ReportMarkerInfo(marker, tuple.Item2, tuple.Item3, tuple.Item4));
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one row per series, in series order. A time history series gets a level
        /// recalculated over thStart to thEnd, with NaN passed in and the approximating flag
        /// discarded. An overall series takes the value of its first block. Any other series gets
        /// null, which LegendOverallItem turns into NaN.
        /// </summary>
        public List<LegendOverallItem> Legend(int reportId)
        {
            MeasurementTimeHistoryReportData data = ReportDataManager.Get<MeasurementTimeHistoryReportData>(reportId);
            List<LegendOverallItem> result = new List<LegendOverallItem>();

            foreach (SeriesBase seriesItem in data.Series)
            {
                float? value = null;

                if (seriesItem is TimeHistorySeries)
                {
                    bool isApproximating = false;
                    value = Graph.GetRecalculatedValue((TimeHistorySeries)seriesItem, data.thStart, data.thEnd, float.NaN, ref isApproximating);
                }
                else if (seriesItem is OverallSeries)
                {
                    // Needs at least one block; an empty Blocks list throws here.
                    value = ((OverallSeries)seriesItem).Blocks[0].Value;
                }

                result.Add(new LegendOverallItem(seriesItem, value));
            }

            return result;
        }

        public DateTime TimeHistoryStart
        {
            get
            {
                return this.thStart;
            }
        }

        public DateTime TimeHistoryEnd
        {
            get
            {
                return this.thEnd;
            }
        }

        /// <summary>
        /// Recomputed on every read. It is true once any time history series has a block in the
        /// report window marked as approximating; other kinds of series never count.
        /// </summary>
        public bool IsApproximating
        {
            get
            {
                Boolean result = false;

                foreach (SeriesBase seriesItem in Series)
                {
                    if (seriesItem is TimeHistorySeries && ((TimeHistorySeries)seriesItem).FindBlocks(this.TimeHistoryStart, this.TimeHistoryEnd).Any(x => x.IsApproximating == true))
                    {
                        result = true;
                        break;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Drawn once and cached in graphImg. LargeGraph keeps its own image.
        /// </summary>
        public Image MainGraph
        {
            get
            {
                if (this.graphImg == null)
                {
                    using (Graph graph = new Graph(700, 350))
                    {
                        graph.ShowGridStrips = false;
                        graph.ShowGrid = true;
                        graph.ShowUserMarkers = this.showUserMarkers;
                        graph.ShowAudioMarkers = this.showAudioMarkers;
                        graph.ShowTriggerMarkers = this.showTriggerMarkers;
                        graph.ShowLegend = false;
                        graph.Markers = this.markers;

                        // LargeGraph recolours these same series objects, so the colours left on
                        // them are those of whichever graph was drawn last.
                        foreach (SeriesBase seriesItem in this.Series)
                        {
                            seriesItem.ChangeColour(graph.GetNextPalletteColour());
                            graph.Series.Add(seriesItem);
                        }

                        // Comes after the series are added and before DrawBitmap. Moved after
                        // DrawBitmap, it could no longer affect the image already drawn.
                        graph.Shift(TimeHistoryStart, TimeHistoryEnd, false);

                        this.graphImg = graph.DrawBitmap(300);
                    }
                }

                return this.graphImg;
            }
        }

        /// <summary>
        /// A larger version of MainGraph that also carries the annotations. It is cached separately
        /// in largeGraphImg, so each of the two images is drawn at most once per instance.
        /// </summary>
        public Image LargeGraph
        {
            get
            {
                if (this.largeGraphImg == null)
                {
                    using (Graph graph = new Graph(1000, 500))
                    {
                        graph.ShowGridStrips = false;
                        graph.ShowGrid = true;
                        graph.ShowUserMarkers = this.showUserMarkers;
                        graph.ShowAudioMarkers = this.showAudioMarkers;
                        graph.ShowTriggerMarkers = this.showTriggerMarkers;
                        graph.ShowLegend = false;
                        graph.Annotations = this.annotations;
                        graph.Markers = this.markers;

                        foreach (SeriesBase seriesItem in this.Series)
                        {
                            seriesItem.ChangeColour(graph.GetNextPalletteColour());
                            graph.Series.Add(seriesItem);
                        }

                        graph.Shift(TimeHistoryStart, TimeHistoryEnd, false);
                        
                        this.largeGraphImg = graph.DrawBitmap(300);
                    }
                }

                return this.largeGraphImg;
            }
        }

        /// <summary>
        /// Value1Name to Value10Name give the column headers for Value1 to Value10 of
        /// ReportMarkerInfo, matched by position.
        /// </summary>
        public String Value1Name
        {
            get
            {
                return GetMarkerValueName(0);
            }
        }
        public String Value2Name
        {
            get
            {
                return GetMarkerValueName(1);
            }
        }
        public String Value3Name
        {
            get
            {
                return GetMarkerValueName(2);
            }
        }
        public String Value4Name
        {
            get
            {
                return GetMarkerValueName(3);
            }
        }
        public String Value5Name
        {
            get
            {
                return GetMarkerValueName(4);
            }
        }
        public String Value6Name
        {
            get
            {
                return GetMarkerValueName(5);
            }
        }
        public String Value7Name
        {
            get
            {
                return GetMarkerValueName(6);
            }
        }
        public String Value8Name
        {
            get
            {
                return GetMarkerValueName(7);
            }
        }
        public String Value9Name
        {
            get
            {
                return GetMarkerValueName(8);
            }
        }
        public String Value10Name
        {
            get
            {
                return GetMarkerValueName(9);
            }
        }

        /// <summary>
        /// Remainder1 to Remainder10 and Total1 to Total10 return the entry at that position, or an
        /// empty string past the end of the list.
        /// </summary>
        public String Remainder1
        {
            get
            {
                return GetRemainder(0);
            }
        }
        public String Remainder2
        {
            get
            {
                return GetRemainder(1);
            }
        }
        public String Remainder3
        {
            get
            {
                return GetRemainder(2);
            }
        }
        public String Remainder4
        {
            get
            {
                return GetRemainder(3);
            }
        }
        public String Remainder5
        {
            get
            {
                return GetRemainder(4);
            }
        }
        public String Remainder6
        {
            get
            {
                return GetRemainder(5);
            }
        }
        public String Remainder7
        {
            get
            {
                return GetRemainder(6);
            }
        }
        public String Remainder8
        {
            get
            {
                return GetRemainder(7);
            }
        }
        public String Remainder9
        {
            get
            {
                return GetRemainder(8);
            }
        }
        public String Remainder10
        {
            get
            {
                return GetRemainder(9);
            }
        }

        public String Total1
        {
            get
            {
                return GetTotal(0);
            }
        }
        public String Total2
        {
            get
            {
                return GetTotal(1);
            }
        }
        public String Total3
        {
            get
            {
                return GetTotal(2);
            }
        }
        public String Total4
        {
            get
            {
                return GetTotal(3);
            }
        }
        public String Total5
        {
            get
            {
                return GetTotal(4);
            }
        }
        public String Total6
        {
            get
            {
                return GetTotal(5);
            }
        }
        public String Total7
        {
            get
            {
                return GetTotal(6);
            }
        }
        public String Total8
        {
            get
            {
                return GetTotal(7);
            }
        }
        public String Total9
        {
            get
            {
                return GetTotal(8);
            }
        }
        public String Total10
        {
            get
            {
                return GetTotal(9);
            }
        }
        /// <summary>
        /// Set at construction to true when any marker was flagged Exclude. It is not recomputed if
        /// markers changes later.
        /// </summary>
        public Boolean Exclude
        {
            get
            {
                return this.excluded;
            }
        }

        /// <summary>
        /// The names come from the value list of whichever entry the dictionary enumerates first.
        /// An empty dictionary makes First throw InvalidOperationException, which is caught, so the
        /// header becomes an empty string. An index past the list end, e.g. 5 with four values,
        /// also gives an empty string.
        /// </summary>
        private String GetMarkerValueName(Int32 index)
        {
            try
            {
                List<AcousticValue> item = this.markerValues.First().Value;

                if (index < item.Count)
                {
                    return item[index].Name;
                }
            }
            catch (InvalidOperationException)
            {
            }
            return "";
        }

        /// <summary>
        /// A list of three gives its entries for indexes 0 to 2 and empty strings for 3 to 9.
        /// </summary>
        String GetTotal(Int32 index)
        {
            if (index < this.total.Count)
            {
                return this.total[index];
            }
            return "";
        }

        String GetRemainder(Int32 index)
        {
            if (index < this.remainder.Count)
            {
                return this.remainder[index];
            }
            return "";
        }
    }

    /// <summary>
    /// Row model for one marker or group marker. The marker is held by reference, so Start, End,
    /// Name, Description and Colour read its current values.
    /// </summary>
    public class ReportMarkerInfo
    {
        private Marker marker;
        private IList<AcousticValue> values;
        private Int32 count;
        private Int32 duration;
        private Boolean exclude;

        /// <summary>
        /// values stays null, and count and exclude keep their defaults; only the marker and its
        /// truncated duration are set.
        /// </summary>
        public ReportMarkerInfo(Marker marker)
        {
            this.marker = marker;
            // The cast truncates toward zero, e.g. a 90.7 second marker stores 90.
            this.duration = (Int32)this.marker.Duration.TotalSeconds;

        }

        public ReportMarkerInfo(Marker marker, IList<AcousticValue> values, Boolean excluded)
        {
            this.marker = marker;
            this.values = values;
            this.duration = (Int32)this.marker.Duration.TotalSeconds;
            this.exclude = excluded;

        }

        /// <summary>
        /// Used for group markers: count and duration come from the caller instead of the marker,
        /// with the duration in whole seconds, and exclude stays false.
        /// </summary>
        public ReportMarkerInfo(Marker marker, IList<AcousticValue> values, Int32 count, Int32 duration)
        {
            this.marker = marker;
            this.values = values;
            this.count = count;
            this.duration = duration;
        }

        public Boolean Exclude
        {
            get
            {
                return this.exclude;
            }
        }

        public Int32 Count
        {
            get
            {
                return this.count;
            }
        }

        public DateTime Start
        {
            get
            {
                return this.marker.Start;
            }
        }
        public DateTime End
        {
            get
            {
                return this.marker.End;
            }
        }

        public String Name
        {
            get
            {
                return this.marker.Name;
            }
        }

        public String Description
        {
            get
            {
                return this.marker.Description;
            }
        }

        public Color Colour
        {
            get
            {
                // An explicit cast, so marker.Colour must convert to System.Drawing.Color.
                return (Color)this.marker.Colour;
            }
        }

        /// <summary>
        /// Value1 to Value10 give the level at that position, widened from single to double, or
        /// null past the end. With three values, Value1 to Value3 have levels and Value4 to Value10
        /// are null.
        /// </summary>
        public Double? Value1
        {
            get
            {
                if (this.values.Count > 0)
                {
                    return ValueHelper.ToSingle(this.values[0]);
                }
                return null;
            }
        }
        public Double? Value2
        {
            get
            {
                if (this.values.Count > 1)
                {
                    return ValueHelper.ToSingle(this.values[1]);
                }
                return null;
            }
        }
        public Double? Value3
        {
            get
            {
                if (this.values.Count > 2)
                {
                    return ValueHelper.ToSingle(this.values[2]);
                }
                return null;
            }
        }
        public Double? Value4
        {
            get
            {
                if (this.values.Count > 3)
                {
                    return ValueHelper.ToSingle(this.values[3]);
                }
                return null;
            }
        }
        public Double? Value5
        {
            get
            {
                if (this.values.Count > 4)
                {
                    return ValueHelper.ToSingle(this.values[4]);
                }
                return null;
            }
        }
        public Double? Value6
        {
            get
            {
                if (this.values.Count > 5)
                {
                    return ValueHelper.ToSingle(this.values[5]);
                }
                return null;
            }
        }
        public Double? Value7
        {
            get
            {
                if (this.values.Count > 6)
                {
                    return ValueHelper.ToSingle(this.values[6]);
                }
                return null;
            }
        }
        public Double? Value8
        {
            get
            {
                if (this.values.Count > 7)
                {
                    return ValueHelper.ToSingle(this.values[7]);
                }
                return null;
            }
        }
        public Double? Value9
        {
            get
            {
                if (this.values.Count > 8)
                {
                    return ValueHelper.ToSingle(this.values[8]);
                }
                return null;
            }
        }
        public Double? Value10
        {
            get
            {
                if (this.values.Count > 9)
                {
                    return ValueHelper.ToSingle(this.values[9]);
                }
                return null;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                // The seconds are normalised into hours and minutes, e.g. 3725 becomes 1:02:05.
                return new TimeSpan(0, 0, this.duration);
            }
        }
    }

    /// <summary>
    /// Legend row for one series. Name and Colour are copied from the series when the row is built,
    /// so recolouring the series later does not change the row.
    /// </summary>
    public class LegendOverallItem
    {
        public String Name { get; set; }
        public Color Colour { get; set; }
        public Single Value { get; set; }

        public LegendOverallItem(SeriesBase series, Single? value)
        {
            this.Name = series.Label;
            this.Colour = series.Colour;
            // NaN marks a missing value, e.g. for a series that is neither a time history series
            // nor an overall series.
            this.Value = Single.NaN;
            if (value != null)
            {
                this.Value = (Single)value;
            }
        }
    }
}
