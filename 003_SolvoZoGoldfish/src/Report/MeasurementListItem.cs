/*
 * Presents one measurement to a report template. It provides its identity and timing, calibration
 * records, a fixed set of named acoustic values, up to ten configurable summary slots, up to four
 * integrator panels and a time-history chart image. The constructor turns the summary options into
 * a flat list of value names, expanding integrator-aware options once per non-Leq integrator. The
 * summary slot properties then index that list. Every value lookup goes through GetDetailsValue,
 * which returns -500 when the measurement lacks the value. Callers and the summary filters rely on
 * that sentinel. The chart is drawn on first access from the supplied series and markers, then
 * cached.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using static SolvoZo.Betta.Data.SummaryViewInfo.Panel;
using SolvoZo.Betta.Drawing;
using SolvoZo.Goldfish.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SolvoZo.Goldfish.Report
{
    public class MeasurementListItem
    {
        /// <summary>
        /// Source of every value. Properties read from it on each access, apart from the graph
        /// image.
        /// </summary>
        private GoldfishMeasurement measurement;
        /// <summary>
        /// Flat list of value names built by the constructor. The slot properties index into it.
        /// </summary>
        private IList<string> summaryTable;
        /// <summary>
        /// Cached chart bitmap. It stays null until TimeHistoryGraph is first read.
        /// </summary>
        private Image graphImg;
        private IList<Marker> markers;
        private IList<SeriesBase> series;
        /// <summary>
        /// Read without bounds checks by SummaryVisible1 to SummaryVisible10, so it must hold at
        /// least ten entries if those properties are used.
        /// </summary>
        private IList<bool> summaryVisible;

        /// <summary>
        /// The series, markers and visibility lists are stored as given. Only the summary table is
        /// transformed here, using allIntegrators for the expansion.
        /// </summary>
        public MeasurementListItem(
            GoldfishMeasurement measurement, 
            IList<OptionalDataType> summaryTable, 
            IList<SeriesBase> series, 
            IList<Marker> markers,
            IList<Integrator> allIntegrators,
            IList<bool> summaryVisible)
        {
            this.measurement = measurement;
            this.series = series;
            this.markers = markers;
            this.summaryVisible = summaryVisible;

            // Get relevant data for each option in summary table
            List<string> tmpSummaryTable = new List<string>();
            foreach (OptionalDataType option in summaryTable)
            {
                // Check for culture conditions
                if (option.CultureCondition==null || option.CultureCondition=="")
                {
                    // These names can be provided with an integrator, so need to check that there
                    // is one before using them, and apply to all
                    if ((option.Primary == "Lavg" || option.Primary == "Dose" ||
                        option.Primary == "EstDose" || option.Primary == "TWA"))
                    {
                        // For example, a Primary of "Dose" with two non-Leq integrators adds
                        // "Dose" followed by each integrator's AppendTypeString. Leq integrators
                        // add nothing, so an option can vanish from the table entirely.
                        foreach (Integrator integrator in allIntegrators)
                        {
                            // Can't add leq types
                            if (!integrator.IsLeqIntegrator)
                            {
                                string itemName = option.Primary + integrator.AppendTypeString;
                                tmpSummaryTable.Add(itemName);
                            }
                        }
                    }
                    else
                    {
                        tmpSummaryTable.Add(option.Primary);
                    }
                }
                else
                {
                    if (option.CheckCultureCondition())
                    {
                        if ((option.Primary == "Lavg" || option.Primary == "Dose" ||
                            option.Primary == "EstDose" || option.Primary == "TWA"))
                        {
                            foreach (Integrator integrator in allIntegrators)
                            {
                                // Can't add leq types
                                if (!integrator.IsLeqIntegrator)
                                {
                                    string itemName = option.Primary + integrator.AppendTypeString;
                                    tmpSummaryTable.Add(itemName);
                                }
                            }
                        }
                        else
                        {
                            tmpSummaryTable.Add(option.Primary);
                        }
                    }
                }
            }
            // Only the expanded names are kept. The original option objects are not retained.
            this.summaryTable = tmpSummaryTable;
        }

        public string Name
        {
            get { return measurement.Name; }
        }

        public string Instrument
        {
            get { return measurement.Instrument; }
        }

        public string Instrument2
        {
            get { return measurement.Instrument2; }
        }

        public DateTime StartTime
        {
            get { return measurement.StartTime; }
        }

        public DateTime EndTime
        {
            get { return measurement.EndTime; }
        }

        public TimeSpan Duration
        {
            get { return measurement.Duration; }
        }

        public bool Overload
        {
            get { return measurement.Overload; }
        }

        /// <summary>
        /// Drawn once on first read, at 500 by 250 with grid lines but no strips, and reused on
        /// every later read.
        /// </summary>
        public Image TimeHistoryGraph
        {
            get
            {
                if (graphImg == null)
                {
                    using (Graph graph = new Graph(500, 250))
                    {
                        graph.ShowGridStrips = false;
                        graph.ShowGrid = true;

                        if (markers != null)
                        {
                            // The markers are placed in a new list, so the graph does not hold the
                            // caller's list itself.
                            graph.Markers = new List<Marker>(markers);
                        }

                        if (series != null)
                        {
                            foreach (SeriesBase serie in series)
                            {
                                // Each supplied series is recoloured from the graph palette before
                                // it is added. This changes the series objects themselves, and the
                                // colour depends on the order they are added in.
                                serie.ChangeColour(graph.GetNextPalletteColour());
                                graph.Series.Add(serie);
                            }
                        }

                        // The bitmap is produced inside the using block, and only the bitmap is
                        // kept after the graph is disposed.
                        graphImg = graph.DrawBitmap(300);
                    }
                }
                return graphImg;
            }
        }

        public Calibration CalibrationBefore
        {
            get { return measurement.CalibrationBeforeObject; }
        }

        public Calibration CalibrationAfter
        {
            get { return measurement.CalibrationAfterObject; }
        }

        /// <summary>
        /// Each fixed value property below returns -500 when the measurement lacks that value.
        /// </summary>
        public float LAeq
        {
            get { return GetDetailsValue("LAeq"); }
        }

        public float LCeq
        {
            get { return GetDetailsValue("LCeq"); }
        }

        public float LZeq
        {
            get { return GetDetailsValue("LZeq"); }
        }

        public float LAPeak
        {
            get { return GetDetailsValue("LAPeak"); }
        }

        public float LCPeak
        {
            get { return GetDetailsValue("LCPeak"); }
        }

        public float LZPeak
        {
            get { return GetDetailsValue("LZPeak"); }
        }

        public float LASMax
        {
            get { return GetDetailsValue("LASMax"); }
        }

        public float LAFMax
        {
            get { return GetDetailsValue("LAFMax"); }
        }

        public float LAIMax
        {
            get { return GetDetailsValue("LAIMax"); }
        }

        public float LCSMax
        {
            get { return GetDetailsValue("LCSMax"); }
        }

        public float LCFMax
        {
            get { return GetDetailsValue("LCFMax"); }
        }

        public float LCIMax
        {
            get { return GetDetailsValue("LCIMax"); }
        }

        public float LZSMax
        {
            get { return GetDetailsValue("LZSMax"); }
        }

        public float LZFMax
        {
            get { return GetDetailsValue("LZFMax"); }
        }

        public float LZIMax
        {
            get { return GetDetailsValue("LZIMax"); }
        }

        public float LAF1
        {
            get { return GetDetailsValue("LAF1"); }
        }

        public float LAF5
        {
            get { return GetDetailsValue("LAF5"); }
        }

        public float LAF10
        {
            get { return GetDetailsValue("LAF10"); }
        }

        public float LAF50
        {
            get { return GetDetailsValue("LAF50"); }
        }

        public float LAF90
        {
            get { return GetDetailsValue("LAF90"); }
        }

        public float LAF95
        {
            get { return GetDetailsValue("LAF95"); }
        }

        public float LAF99
        {
            get { return GetDetailsValue("LAF99"); }
        }

        public float SummaryValue1
        {
            get
            {
                // If there are n values in the summary, this function
                // returns the nth value
                return GetSummaryValue(0);
            }
        }

        /// <summary>
        /// Slots are one-based in their names but zero-based in the summary table. A slot past the
        /// end of the table returns -500.
        /// </summary>
        public float SummaryValue2
        {
            get
            {
                return GetSummaryValue(1);
            }
        }

        public float SummaryValue3
        {
            get
            {
                return GetSummaryValue(2);
            }
        }

        public float SummaryValue4
        {
            get
            {
                return GetSummaryValue(3);
            }
        }

        public float SummaryValue5
        {
            get
            {
                return GetSummaryValue(4);
            }
        }

        public float SummaryValue6
        {
            get
            {
                return GetSummaryValue(5);
            }
        }

        public float SummaryValue7
        {
            get
            {
                return GetSummaryValue(6);
            }
        }

        public float SummaryValue8
        {
            get
            {
                return GetSummaryValue(7);
            }
        }

        public float SummaryValue9
        {
            get
            {
                return GetSummaryValue(8);
            }
        }

        public float SummaryValue10
        {
            get
            {
                return GetSummaryValue(9);
            }
        }

        /// <summary>
        /// A slot past the end of the table gets an empty name, so an unused slot has a blank label
        /// and the -500 value.
        /// </summary>
        public string SummaryValue1Name
        {
            get
            {
                // If there are n values in the summary, this function
                // returns the name of the n value
                return GetSummaryValueName(0); ;
            }
        }

        public string SummaryValue2Name
        {
            get
            {
                return GetSummaryValueName(1); ;
            }
        }

        public string SummaryValue3Name
        {
            get
            {
                return GetSummaryValueName(2); ;
            }
        }

        public string SummaryValue4Name
        {
            get
            {
                return GetSummaryValueName(3); ;
            }
        }

        public string SummaryValue5Name
        {
            get
            {
                return GetSummaryValueName(4); ;
            }
        }

        public string SummaryValue6Name
        {
            get
            {
                return GetSummaryValueName(5); ;
            }
        }

        public string SummaryValue7Name
        {
            get
            {
                return GetSummaryValueName(6); ;
            }
        }

        public string SummaryValue8Name
        {
            get
            {
                return GetSummaryValueName(7); ;
            }
        }

        public string SummaryValue9Name
        {
            get
            {
                return GetSummaryValueName(8); ;
            }
        }

        public string SummaryValue10Name
        {
            get
            {
                return GetSummaryValueName(9); ;
            }
        }

        #region SummaryVisible properties

        /// <summary>
        /// Each flag reads the entry at the slot number minus one from the list supplied to the
        /// constructor.
        /// </summary>
        public bool SummaryVisible1 { get { return summaryVisible[0]; } }
        public bool SummaryVisible2 { get { return summaryVisible[1]; } }
        public bool SummaryVisible3 { get { return summaryVisible[2]; } }
        public bool SummaryVisible4 { get { return summaryVisible[3]; } }
        public bool SummaryVisible5 { get { return summaryVisible[4]; } }
        public bool SummaryVisible6 { get { return summaryVisible[5]; } }
        public bool SummaryVisible7 { get { return summaryVisible[6]; } }
        public bool SummaryVisible8 { get { return summaryVisible[7]; } }
        public bool SummaryVisible9 { get { return summaryVisible[8]; } }
        public bool SummaryVisible10 { get { return summaryVisible[9]; } }

        #endregion

        /// <summary>
        /// Skips any value equal to 0 or to the -500 sentinel, so missing values are left out, and
        /// so is a value that is exactly zero. Names keep summary-table order. Unlike the numbered
        /// slots, this list has no ten-entry limit.
        /// </summary>
        public List<SummaryValue> SummaryValueList
        {
            get
            {
                List<SummaryValue> returnValues = new List<SummaryValue>();

                foreach (string name in summaryTable)
                {
                    float value = GetDetailsValue(name);
                    if (value != 0 && value != -500)
                    {
                        returnValues.Add(new SummaryValue(name, value));
                    }
                }
                
                return returnValues;
            }
        }

        /// <summary>
        /// Returns null when the measurement has no integrator with this number. Otherwise it
        /// creates a new IntegratorData on each read. Integrator2 to Integrator4 behave the same
        /// way for their numbers.
        /// </summary>
        public IntegratorData Integrator1
        {
            get
            {
                Integrator integrator =
                    Integrator.GetIntegratorByNumber(1, measurement.Integrators);

                if (integrator != null)
                {
                    return new IntegratorData(measurement, 1, integrator);
                }

                return null;
            }
        }

        public IntegratorData Integrator2
        {
            get
            {
                Integrator integrator =
                    Integrator.GetIntegratorByNumber(2, measurement.Integrators);

                if (integrator != null)
                {
                    return new IntegratorData(measurement, 2, integrator);
                }

                return null;
            }
        }

        public IntegratorData Integrator3
        {
            get
            {
                Integrator integrator =
                    Integrator.GetIntegratorByNumber(3, measurement.Integrators);

                if (integrator != null)
                {
                    return new IntegratorData(measurement, 3, integrator);
                }

                return null;
            }
        }

        public IntegratorData Integrator4
        {
            get
            {
                Integrator integrator =
                    Integrator.GetIntegratorByNumber(4, measurement.Integrators);

                if (integrator != null)
                {
                    return new IntegratorData(measurement, 4, integrator);
                }

                return null;
            }
        }

        /// <summary>
        /// A missing integrator is passed on as null, and BuildIntegratorList then returns the
        /// general four-value panel instead of an empty list.
        /// </summary>
        public List<IntegratorItem> Integrator1List
        {
            get
            {
                Integrator integrator =
                    Integrator.GetIntegratorByNumber(1, measurement.Integrators);

                return BuildIntegratorList(integrator);
            }
        }

        public List<IntegratorItem> Integrator2List
        {
            get
            {
                Integrator integrator =
                    Integrator.GetIntegratorByNumber(2, measurement.Integrators);

                return BuildIntegratorList(integrator);
            }
        }

        public List<IntegratorItem> Integrator3List
        {
            get
            {
                Integrator integrator =
                    Integrator.GetIntegratorByNumber(3, measurement.Integrators);

                return BuildIntegratorList(integrator);
            }
        }

        public List<IntegratorItem> Integrator4List
        {
            get
            {
                Integrator integrator =
                    Integrator.GetIntegratorByNumber(4, measurement.Integrators);

                return BuildIntegratorList(integrator);
            }
        }

        /// <summary>
        /// Always returns four label and text pairs. An Lavg integrator gets its own values, looked
        /// up with its AppendTypeString suffix. A null or non-Lavg integrator gets the
        /// measurement-wide values.
        /// </summary>
        private List<IntegratorItem> BuildIntegratorList(Integrator integrator)
        {
            List<IntegratorItem> returnValues = new List<IntegratorItem>();

            if (integrator != null && integrator.IsLavgIntegrator)
            {
                returnValues.Add(new IntegratorItem()
                {
                    Name = Languages.Language.Lavg,
                    Value = GetDetailsValue("Lavg" + integrator.AppendTypeString).ToString("0.0") + " dB"
                });

                returnValues.Add(new IntegratorItem()
                {
                    Name = Languages.Language.TWA,
                    Value = GetDetailsValue("TWA" + integrator.AppendTypeString).ToString("0.0") + " dB"
                });

                returnValues.Add(new IntegratorItem()
                {
                    Name = Languages.Language.Dose,
                    Value = GetDetailsValue("Dose" + integrator.AppendTypeString).ToString("0.0") + " %"
                });

                returnValues.Add(new IntegratorItem()
                {
                    Name = Languages.Language.EstDose,
                    Value = GetDetailsValue("EstDose" + integrator.AppendTypeString).ToString("0.0") + " %"
                });
            }
            else
            {
                // This branch ignores the integrator entirely and looks up names without a suffix.
                returnValues.Add(new IntegratorItem()
                {
                    Name = "LAeq",
                    Value = GetDetailsValue("LAeq").ToString("0.0") + " dB"
                });

                returnValues.Add(new IntegratorItem()
                {
                    Name = Languages.Language.LEPd,
                    Value = GetDetailsValue("LEPd").ToString("0.0") + " dB"
                });

                returnValues.Add(new IntegratorItem()
                {
                    Name = Languages.Language.Dose,
                    Value = GetDetailsValue("Dose").ToString("0.0") + " %"
                });

                returnValues.Add(new IntegratorItem()
                {
                    Name = "LAE",
                    Value = GetDetailsValue("LAE").ToString("0.0") + " dB"
                });
            }

            return returnValues;
        }

        /// <summary>
        /// Single lookup used by every value property. A value the measurement does not hold
        /// becomes -500 rather than null. The summary properties and SummaryValueList depend on
        /// this sentinel.
        /// </summary>
        private float GetDetailsValue(string name)
        {
            AcousticValue detailsDataItem = measurement.GetValue(name);
            if (detailsDataItem != null)
            {
                return ValueHelper.ToSingle(detailsDataItem);
            }
            return -500;
        }


        /// <summary>
        /// Guards only the upper bound of the index. The callers always pass a fixed index from 0
        /// to 9.
        /// </summary>
        private float GetSummaryValue(int index)
        {
            if (index >= summaryTable.Count)
            {
                return -500;
            }
            else
            {
                string name = summaryTable[index];
                return GetDetailsValue(name);
            }
        }

        private string GetSummaryValueName(int index)
        {
            if (index >= summaryTable.Count)
            {
                return "";
            }
            else
            {
                return summaryTable[index];
            }
        }
    }

    /// <summary>
    /// Class used to provide summary values to the report template.
    /// Contains a name and a value.
    /// </summary>
    public class SummaryValue
    {
        public string Name { get; set; }
        /// <summary>
        /// Holds a float read from the measurement, widened to double.
        /// </summary>
        public double Value { get; set; }

        public SummaryValue(string name, double value)
        {
            Name = name;
            Value = value;
        }
    }
}
