/*
 * Holds the data for a measurement summary report and turns it into report-ready pieces: two
 * cached graph images and a list of peak and maximum rows. The reportId constructor fetches a
 * stored instance through ReportDataManager and copies its measurement, series, markers and peak
 * counters onto the new one. The images are not copied, so each new instance draws its own on
 * first read. SummaryGraph and MainGraph add the same Series objects to their own Graph and
 * recolour them, so whichever graph is drawn last leaves its colours on those series. PeakMaxList
 * builds its rows from Measurement.Detail and the three peak counters.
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
using System.Text;
using Telerik.Reporting.Drawing;

namespace SolvoZo.Goldfish.Report
{
    public class MeasurementSummaryTimeHistoryReportData : ReportData
    {
        public GoldfishMeasurement Measurement { get; set; }

        public IList<SeriesBase> Series { get; set; }

        /// <summary>
        /// Passed to MainGraph only; SummaryGraph draws no markers.
        /// </summary>
        public List<Marker> markers { get; set; }

        public Image graphImg { get; set; }

        private Image mainGraphImg;

        /// <summary>
        /// PeakMaxList shows these counts as extra rows under the first peak label found, and a
        /// count of zero hides its row. Each counter feeds the row whose range matches its name,
        /// e.g. peak137Count goes under "(&gt;137 dB)".
        /// </summary>
        public int peak135_137Count = 0;
        public int peak137Count = 0;
        public int peak140Count = 0;

        public MeasurementSummaryTimeHistoryReportData()
        {
        }

        /// <summary>
        /// Copies by reference: Series and markers are the same list objects as the stored
        /// instance's, so recolouring series here also changes the series seen there. graphImg and
        /// mainGraphImg stay null until first read.
        /// </summary>
        public MeasurementSummaryTimeHistoryReportData(Int32 reportId)
        {
            MeasurementSummaryTimeHistoryReportData data = ReportDataManager.Get<MeasurementSummaryTimeHistoryReportData>(reportId);

            CopyFrom(data);
            this.Measurement = data.Measurement;
            this.Series = data.Series;
            this.markers = data.markers;
            this.peak135_137Count = data.peak135_137Count;
            this.peak137Count = data.peak137Count;
            this.peak140Count = data.peak140Count;
        }
        /// <summary>
        /// Drawn once and cached in graphImg. MainGraph caches its own image separately.
        /// </summary>
        public Image SummaryGraph
        {
            get
            {
                if (this.graphImg == null)
                {
                    using (Graph graph = new Graph(500, 250))
                    {
                        graph.ShowGridStrips = false;
                        graph.ShowGrid = true;
                        graph.AxisScaling = Graph.AxisScalingMode.OnlyShowMaxMin;
                        // The dose badge flag is checked before the second dose badge flag, so a
                        // type carrying both gets the 70 to 150 range. Types with neither flag use
                        // 20 to 140.
                        if(Measurement.Type.HasFlag(GoldfishMeasurementType.doseBadgeFlag) == true) // doseBadge
                        {
                            graph.MinimumLevel = 70;
                            graph.MaximumLevel = 150;
                        }
                        else if(Measurement.Type.HasFlag(GoldfishMeasurementType.doseBadge2Flag) == true) // doseBadge2
                        {
                            graph.MinimumLevel = 60;
                            graph.MaximumLevel = 150;
                        }
                        else
                        {
                            graph.MinimumLevel = 20;
                            graph.MaximumLevel = 140;
                        }

                        // Every read that draws a graph gives each series a new palette colour.
                        // Because graphImg is cached, this only happens once per instance for this graph.
                        foreach (SeriesBase seriesItem in this.Series)
                        {
                            seriesItem.ChangeColour(graph.GetNextPalletteColour());
                            graph.Series.Add(seriesItem);
                        }

                        // The bitmap is taken inside the using block, before the Graph is
                        // disposed. It is kept in graphImg so later reads skip drawing.
                        this.graphImg = graph.DrawBitmap(300);
                    }
                }

                return this.graphImg;
            }
        }

        /// <summary>
        /// Larger than SummaryGraph and drawn with the markers. Only the two dose badge types get
        /// fixed levels and max/min axis scaling; for every other type, scaling and levels are left
        /// as the Graph sets them. Cached in mainGraphImg, so it is drawn at most once per
        /// instance.
        /// </summary>
        public Image MainGraph
        {
            get
            {
                if (this.mainGraphImg == null)
                {
                    using (Graph graph = new Graph(700, 350))
                    {
                        graph.ShowGridStrips = false;
                        graph.ShowGrid = true;
                        graph.Markers = this.markers;

                        if (Measurement.Type.HasFlag(GoldfishMeasurementType.doseBadgeFlag) == true) // doseBadge
                        {
                            graph.AxisScaling = Graph.AxisScalingMode.OnlyShowMaxMin;
                            graph.MinimumLevel = 70;
                            graph.MaximumLevel = 150;
                        }
                        else if (Measurement.Type.HasFlag(GoldfishMeasurementType.doseBadge2Flag) == true) // doseBadge2
                        {
                            graph.AxisScaling = Graph.AxisScalingMode.OnlyShowMaxMin;
                            graph.MinimumLevel = 60;
                            graph.MaximumLevel = 150;
                        }

                        foreach (SeriesBase seriesItem in this.Series)
                        {
                            seriesItem.ChangeColour(graph.GetNextPalletteColour());
                            graph.Series.Add(seriesItem);
                        }

                        this.mainGraphImg = graph.DrawBitmap(300);
                    }
                }

                return this.mainGraphImg;
            }
        }

        /// <summary>
        /// Builds a fresh list on every read. The rows come in this order: each of LCPeak, LZPeak
        /// and LLinPeak present in Measurement.Detail, then the peak count rows, then LAFMax and
        /// LASMax, then the LAFMax115Exceeded flag. Levels are formatted to one decimal with a dB
        /// suffix, e.g. 123.46 becomes "123.5 dB".
        /// </summary>
        public List<IntegratorItem> PeakMaxList
        {
            get
            {
                List<IntegratorItem> result = new List<IntegratorItem>();
                // Ends up as the key of the first peak value found, checked in LC, LZ, LLin order,
                // and labels the count rows. If LZPeak and LLinPeak exist but LCPeak does not, the
                // count rows read as the localised LZPeak name followed by the range.
                string text = null;

                if (Measurement.Detail.ContainsKey("LCPeak"))
                {
                    if (text == null)
                    {
                        text = "LCPeak";
                    }
                    result.Add(new IntegratorItem()
                    {
                        Name = StringManager.GetString("LCPeak"),
                        Value = ValueHelper.ToSingle(Measurement.GetValue("LCPeak")).ToString("0.0") + " dB"
                    });
                }
                if (Measurement.Detail.ContainsKey("LZPeak"))
                {
                    if (text == null)
                    {
                        text = "LZPeak";
                    }
                    result.Add(new IntegratorItem()
                    {
                        Name = StringManager.GetString("LZPeak"),
                        Value = ValueHelper.ToSingle(Measurement.GetValue("LZPeak")).ToString("0.0") + " dB"
                    });
                }
                if (Measurement.Detail.ContainsKey("LLinPeak"))
                {
                    if (text == null)
                    {
                        text = "LLinPeak";
                    }
                    result.Add(new IntegratorItem()
                    {
                        Name = StringManager.GetString("LLinPeak"),
                        Value = ValueHelper.ToSingle(Measurement.GetValue("LLinPeak")).ToString("0.0") + " dB"
                    });
                }
                // Count rows appear only when some peak value exists. With no peak key present,
                // the counters are not shown even when above zero.
                if (text != null)
                {
                    string label = StringManager.GetString(text);
                    // The culture is matched by exact name, so only en-AU takes this branch. Every
                    // other culture, including other English ones, gets the two range rows and
                    // never the >140 row.
                    if(LocalisationHelper.GetCurrentCulture().Name == "en-AU") // Australia does not report range
                    {                       
                        if(peak140Count > 0)
                        {
                            result.Add(new IntegratorItem()
                            {
                                Name = label + " (>140 dB)",
                                Value = peak140Count.ToString()
                            });
                        }
                    }
                    else
                    {
                        if (peak135_137Count > 0)
                        {
                            result.Add(new IntegratorItem()
                            {
                                Name = label + " (135-137 dB)",
                                Value = peak135_137Count.ToString()
                            });
                        }
                        if (peak137Count > 0)
                        {
                            result.Add(new IntegratorItem()
                            {
                                Name = label + " (>137 dB)",
                                Value = peak137Count.ToString()
                            });
                        }
                    }
                }
                if (Measurement.Detail.ContainsKey("LAFMax"))
                {
                    result.Add(new IntegratorItem()
                    {
                        Name = StringManager.GetString("LAFMax"),
                        Value = ValueHelper.ToSingle(Measurement.GetValue("LAFMax")).ToString("0.0") + " dB"
                    });
                }
                if (Measurement.Detail.ContainsKey("LASMax"))
                {
                    result.Add(new IntegratorItem()
                    {
                        Name = StringManager.GetString("LASMax"),
                        Value = ValueHelper.ToSingle(Measurement.GetValue("LASMax")).ToString("0.0") + " dB"
                    });
                }
                // A missing value adds no row. The stored value is turned into text and parsed, so
                // it must read as True or False in any letter case; any other text makes
                // bool.Parse throw FormatException.
                AcousticValue acousticValue = Measurement.GetValue("LAFMax115Exceeded");
                if (acousticValue != null)
                {
                    if (bool.Parse(acousticValue.Value.ToString()))
                    {
                        result.Add(new IntegratorItem()
                        {
                            Name = Language.LAFMax115Exceeded,
                            Value = Language.Yes
                        });
                    }
                    else
                    {
                        result.Add(new IntegratorItem()
                        {
                            Name = Language.LAFMax115Exceeded,
                            Value = Language.No
                        });
                    }
                }
                return result;
            }
        }
    }
}
