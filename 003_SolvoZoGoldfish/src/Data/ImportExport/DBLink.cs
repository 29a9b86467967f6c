/*
 * Turns a parsed reader report into measurements, calibrations and instruments. SetupImport stores
 * a core and a file name, and DoImport then runs ImportdBLink with them on a thread-pool thread.
 * ImportdBLink reads one dictionary per recorded session. For each one it builds a measurement
 * with acoustic values for up to two integrator channels, links calibrations that share a time,
 * and collects time-history records. When the core is null, results are kept in the public list
 * properties; otherwise they go to the core and to DoseBadgeDataHelper. Helpers normalise dotted
 * time strings, parse integrator settings text, drop duplicate audio markers and run an external
 * converter program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Error;

namespace SolvoZo.Goldfish.Data.ImportExport
{
    /// <summary>
    /// Import plug-in for files with the "crdbm" extension. SetupImport must run before DoImport,
    /// because DoImport passes the core and fileName fields it sets to ImportdBLink.
    /// </summary>
    public class DBLink : IDataImport
    {
        /// <summary>
        /// Filled only when ImportdBLink runs with a null core. It receives each record's
        /// measurement, then that record's time-history entries, and finally all calibrations.
        /// Entries are appended, so repeated imports accumulate here.
        /// </summary>
        public List<Measurement> MeasurementsProperty { get; set; }
        /// <summary>
        /// Filled only when the core is null. Each successful record adds a reader and a badge
        /// instrument, so a serial that occurs in several records appears several times.
        /// </summary>
        public List<MtpInfo.Instrument> InstrumentsProperty { get; set; }

        /// <summary>
        /// Collects the failed-record message when the core is null; with a core, the same text is
        /// shown in a message box instead.
        /// </summary>
        public List<string> ErrorMessages { get; set; }

        const string LOGGER_CATEGORY_ERROR = "Error.DBLink";
        /// <summary>
        /// Folder under the user's local application data, ending in a separator so that a file
        /// name can be appended directly, as DoImport does with "converted.xml".
        /// </summary>
        public static readonly string CACHE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar
                        + "Sample Acoustics" + Path.DirectorySeparatorChar
                        + "doseBadge" + Path.DirectorySeparatorChar;

        /// <summary>
        /// Starts all three lists empty, so callers can read them without null checks even if no
        /// import has run.
        /// </summary>
        public DBLink()
        {
            MeasurementsProperty = new List<Measurement>();
            InstrumentsProperty = new List<MtpInfo.Instrument>();
            ErrorMessages = new List<string>();
        }

        /// <summary>
        /// Set by SetupImport. A null value switches ImportdBLink into the mode that fills the
        /// public lists instead of the core.
        /// </summary>
        private GoldfishCore core;
        /// <summary>
        /// Path of the report file passed to the parser; also inserted into the failed-record
        /// message.
        /// </summary>
        private string fileName;

        /// <summary>
        /// Reading Progress or Status throws NotSupportedException, so nothing may poll them during
        /// DoImport.
        /// </summary>
        public int Progress { get { throw new NotSupportedException(); } }
        public string Status { get { throw new NotSupportedException(); } }
        public string Name { get { return "dBLink3"; } }
        public string FileExtension { get { return "crdbm"; } }
        /// <summary>
        /// The property keys SetupImport reads. Their values must be a GoldfishCore (or null) and a
        /// string, or the casts in SetupImport throw.
        /// </summary>
        public string[] ImportProperties { get { return new string[] { "Core", "FileName" }; } }


        public void SetupImport(System.Collections.IDictionary properties)
        {
            // The explicit cast accepts null, which is how a caller requests list output rather
            // than core storage.
            core = (GoldfishCore)properties["Core"];
            fileName = (String)properties["FileName"];
        }

        public void DoImport(Action callback)
        {
            // Work runs on a pool thread so that DoImport returns at once. The callback also runs
            // on that pool thread, not on the caller's thread.
            ThreadPool.QueueUserWorkItem(__ =>
            {
                try
                {
                    string uncompressedXML = CACHE_PATH + "converted.xml";
                    // The directory is created first because File.Delete throws when the directory
                    // is missing, but not when only the file is absent.
                    Directory.CreateDirectory(CACHE_PATH);
                    File.Delete(uncompressedXML);

                    ImportdBLink(core, fileName);
                
                }
                catch (Exception e)
                {
                    // Every exception is logged and swallowed here, so the callback below is still
                    // reached after a failed import.
                    Logger.Error(e, LOGGER_CATEGORY_ERROR, "Import Failed");
                }

                // Called after both success and failure. It gets no result, so the caller must
                // inspect the core or the public lists.
                callback();


            });
        }

        /// <summary>
        /// Parses every record in the file and keeps the ones that parse. A null core means
        /// instruments and measurements go to the public lists. A non-null nextUniqueID makes
        /// calibrations and sequence numbers use IDs from it, and makes calibration links hold IDs
        /// instead of times.
        /// </summary>
        public void ImportdBLink(GoldfishCore core, string filename, Func<int> nextUniqueID = null)
        {
            bool createNewInstruments = core == null;

            List<Dictionary<string, string>> rawData = new List<Dictionary<string, string>>();
            List<BasicMeasurement> cals = new List<BasicMeasurement>();
            ConverterHelper conv = new ConverterHelper();
            // Parsing happens outside the try below. A parser exception therefore leaves this
            // method and reaches DoImport's catch.
            rawData = conv.parsedBlink(filename);

            
            List<string> failedEntries = new List<string>();
            try
            {
                List<DoseBadgeDataHelper.DoseBadgeMeasurement> doseBadgeMeasurements = new List<DoseBadgeDataHelper.DoseBadgeMeasurement>();
                // One-based record counter. It is incremented before any parsing, so a failed
                // record reports the same number that a good one would use as its Name.
                int index = 0;
                foreach (Dictionary<string, string> dict in rawData)
                {
                    try
                    {
                        index++;
                        List<Measurement> timeHistory = new List<Measurement>();
                        
                        // Set the device type (CR:110A or CR:112A) and instrument type
                        string deviceType = "CR:110A";
                        // Defaults suit an RC:110A reader. An RC:112A reader switches both types.
                        // Otherwise an RC:110L reader, or a Peak value of three space-separated
                        // tokens whose third is "dB(L)", selects CR:110AL.
                        string instType = "RC:110A";
                        if (conv.getDictValue(dict, "ReaderType") == "RC:112A")
                        {
                            deviceType = "CR:112A";
                            instType = "RC:112A";
                        }
                        else
                            // some instrument types can be RC:110L and then have an extra modifier; i.e. 94.0 dB(L)
                            if (conv.getDictValue(dict, "Peak").Split(' ').Count() > 2 || conv.getDictValue(dict, "ReaderType") == "RC:110L")
                            {
                                // Checked again because the outer test also passes for any
                                // three-token peak; a three-token peak ending in "dB(C)" keeps the
                                // default types.
                                if (conv.getDictValue(dict, "ReaderType") == "RC:110L" || conv.getDictValue(dict, "Peak").Split(' ')[2] == "dB(L)")
                                {
                                    deviceType = "CR:110AL";
                                    instType = "RC:110L";
                                }
                            }
                        // calculate start time and run times
                        DateTime startTime;
                        String meastime = conv.getDictValue(dict, "Meas.Time");
                        // A record with no measurement time is listed as failed and skipped
                        // without throwing. Its index still counts toward later records' numbers.
                        if (!String.IsNullOrWhiteSpace(meastime))
                        {
                            // Windows doesn't appear to parse the "." between the time and date correctly, change the format to ":"
                            meastime = FixTimeFormat(meastime.Trim());

                            // Set the start time
                            startTime = DateTime.Parse(meastime, Converter.INTERNAL_CULTURE);
                        }
                        else
                        {
                            failedEntries.Add(index.ToString());
                            continue;
                        }
                        // "Run Time" must have exactly three colon-separated parts. For example,
                        // "08:00:00" gives 8 hours. A non-numeric part throws FormatException and
                        // the record fails.
                        string[] tempTime = conv.getDictValue(dict, "Run Time").Split(':');
                        TimeSpan runningTime;
                        if (tempTime.Count() == 3)
                        {
                            int hours = Int32.Parse(tempTime[0]);
                            int minutes = Int32.Parse(tempTime[1]);
                            int secs = Int32.Parse(tempTime[2]);
                            runningTime = new TimeSpan(hours, minutes, secs);
                        }
                        else
                        {
                            // THERE IS NO RUN TIME
                            int hours = 0;
                            int minutes = 0;
                            // Any other shape gives a one-second run. The end time then stays
                            // after the start, and the later divisions by runningTime.TotalSeconds
                            // never divide by zero.
                            int secs = 1;
                            runningTime = new TimeSpan(hours, minutes, secs);
                        }


                        // The end time is derived as start plus run time, not read from the file.
                        DateTime endTime = startTime.Add(runningTime);
                        
                        // Create a basic measurement and set the values from the file
                        var m = new BasicMeasurement();
                        m.TypeName = "Measurement";
                        // The record number doubles as the measurement name.
                        m.Add(new BasicValue("Name", index.ToString())); 
                        m.Add(new BasicValue("StartTime", startTime));
                        m.Add(new BasicValue("EndTime", endTime));
                        m.Add(new BasicValue("Type", "doseBadge"));
                        DateTime ReaderRecalDate;
                        // "Recal Due" is optional here: an unparsable value just leaves out
                        // LastFactoryCal. The calibration code below parses the same field
                        // strictly.
                        if (DateTime.TryParse(conv.getDictValue(dict, "Recal Due"), Converter.INTERNAL_CULTURE, System.Globalization.DateTimeStyles.None, out ReaderRecalDate))
                        {
                            m.Add(new BasicValue("LastFactoryCal", ReaderRecalDate));
                        }
                        m.Add(new BasicValue("Instrument", conv.getDictValue(dict, "doseBadge")));
                        m.Add(new BasicValue("Instrument2", conv.getDictValue(dict, "ReaderSerial")));
                        m.Add(new BasicValue("Notes", conv.getDictValue(dict, "Notes")));
                        // Stamped with the import time, not the measurement time.
                        m.Add(new BasicValue("LastUsed", DateTime.Now));
                        // Flags are appended to a fixed prefix. Any Overload or Battery text other
                        // than exactly "ok", including an empty one, adds a flag. For example,
                        // Battery "low" with Overload "ok" gives "NoOL;DLFinalised;LowBattery".
                        m.ParameterData = "NoOL;DLFinalised";
                        if (conv.getDictValue(dict, "Overload") != "ok")
                        {
                            m.ParameterData += ";Overload";
                        }
                        if (conv.getDictValue(dict, "Battery") != "ok")
                        {
                            m.ParameterData += ";LowBattery";
                        }

                        // Determine and store integrators
                        Integrator integrator; 
                        Integrator MSHAIntegrator;

                        // RC:112A readers always use the two fixed MSHA integrators and ignore the
                        // Settings columns. Other readers parse "Settings" and optionally
                        // "Settings Ch2", and fall back to ISO_LAEQ for an empty second channel.
                        if (conv.getDictValue(dict, "ReaderType") == "RC:112A")
                        {
                            
                            integrator = Integrator.MSHA_HC;
                            MSHAIntegrator = Integrator.MSHA_PEL;
                        }
                        else
                        { 
                            // GetIntegratorObject returns ISO_LAEQ for text it cannot parse, so
                            // channel 1 always receives an integrator.
                            integrator = GetIntegratorObject(conv.getDictValue(dict, "Settings"));
                            if (conv.getDictValue(dict, "Settings Ch2") != "")
                            {
                                MSHAIntegrator = GetIntegratorObject(conv.getDictValue(dict, "Settings Ch2"));
                            }
                            else
                            {
                                MSHAIntegrator = Integrator.ISO_LAEQ;
                            }
                        }

                        // Get q-level/exchange rate 
                        string suffix = "";
                        // The suffix picks the column variant that carries the exchange rate. For
                        // example, if ToBigQ gives 3, the key read below becomes "Lavg dBA(Q=3)".
                        // If the conversion throws, the "(Q=5)" columns are used.
                        try {
                            if (integrator != null)
                                suffix = "(Q=" + integrator.exchangeRate.ToBigQ().ToString() + ")";
                        }
                        catch
                        {
                            suffix = "(Q=5)";
                        }


                        // Peak
                        string peakType = "LCPeak";
                        
                        // With three tokens, token 1 is the number and token 2 is the unit.
                        // float.Parse here uses the current culture, and a bad number throws
                        // FormatException, which fails the whole record.
                        if (conv.getDictValue(dict, "Peak").Split(' ').Count() == 3)
                        {
                            string lastString = conv.getDictValue(dict, "Peak").Split(' ')[2];
                            if (lastString == "dB(C)")
                            {
                                peakType = "LCPeak";
                            }
                            else if (lastString == "dB(L)")
                            {
                                peakType = "LLinPeak";
                            }
                            conv.getDictValue(dict, "Peak").Split(' ');
                            m.Add(new AcousticValue(peakType, float.Parse(conv.getDictValue(dict, "Peak").Split(' ')[1]), "dB", 4));
                        }
                        else if (conv.getDictValue(dict, "Peak").Split(' ').Count() == 2)
                        {
                            
                            // With two tokens, only letters and parentheses are kept from token 1
                            // for the unit, and only digits, '.' and ',' are kept from token 0 for
                            // the number. For example, "137.2 dB(C)" gives 137.2 and "dB(C)". If
                            // the number does not parse, no peak value is added but the record
                            // continues.
                            string databaseType = new string(conv.getDictValue(dict, "Peak").Split(' ')[1].Where(c => (Char.IsLetter(c) || c == '(' || c == ')')).ToArray());
                            float dummyFloat;
                            if (float.TryParse(new string(conv.getDictValue(dict, "Peak").Split(' ')[0].Where(c => (Char.IsDigit(c) || (c == '.') || (c == ',')) ).ToArray()), out dummyFloat))
                            {
                                if (databaseType == "dB(C)" || databaseType == "db(c)")
                                {
                                    peakType = "LCPeak";
                                }
                                else if (databaseType == "dB(L)")
                                {
                                    peakType = "LLinPeak";
                                }
                                m.Add(new AcousticValue(peakType, dummyFloat, "dB", 4));
                            }
                        }

                        // Channel 1 is hidden when channel 2 is the ISO_LAEQ integrator, has a
                        // "2Leq dBA" value, and channel 1 is a different Leq-type integrator.
                        // Hiding skips both the channel-1 values and the THCh1 history below.
                        bool showIntegrator1 = true;
                        if (MSHAIntegrator == Integrator.ISO_LAEQ && conv.getDictValue(dict, "2Leq dBA") != "" && integrator != Integrator.ISO_LAEQ && integrator.IsLeqIntegrator)
                            showIntegrator1 = false;

                        float dummy;
                        if (showIntegrator1)
                        {
                            // Each channel-1 value is added only if its column is non-empty and
                            // parses as a float; anything else is silently left out. Leq and Lavg
                            // are both stored under the integrator's LeqTypeString.
                            if (conv.getDictValue(dict, "Leq dBA") != "")
                                if (float.TryParse(conv.getDictValue(dict, "Leq dBA"), out dummy))
                                {
                                    AcousticValue leq = new AcousticValue(integrator.LeqTypeString, dummy, "dB", integrator.ToDBParamData(), 1);
                                    m.Add(leq);
                                }
                            if (conv.getDictValue(dict, "Lavg dBA" + suffix) != "")
                                if (float.TryParse(conv.getDictValue(dict, "Lavg dBA" + suffix), out dummy))
                                {

                                    var avg = new AcousticValue(integrator.LeqTypeString, dummy, "dB", integrator.ToDBParamData(), 1);
                                    m.Add(avg);
                                }
                            if (conv.getDictValue(dict, "Lepd dBA") != "")
                                if (float.TryParse(conv.getDictValue(dict, "Lepd dBA"), out dummy))
                                {
                                    m.Add(new AcousticValue("LEPd" + integrator.AppendTypeString, dummy, "dB", integrator.ToDBParamData(), 1));

                                }
                            if (conv.getDictValue(dict, "TWA dBA" + suffix) != "")
                                if (float.TryParse(conv.getDictValue(dict, "TWA dBA" + suffix), out dummy))
                                {
                                    m.Add(new AcousticValue("TWA" + integrator.AppendTypeString, dummy, "dB",integrator.ToDBParamData(), 1));
                                }
                            if (conv.getDictValue(dict, "LAE dBA") != "")
                                if (float.TryParse(conv.getDictValue(dict, "LAE dBA"), out dummy))
                                {
                                    m.Add(new AcousticValue("LAE" + integrator.AppendTypeString, dummy, "dB", integrator.ToDBParamData(), 1));
                                }
                            if (conv.getDictValue(dict, "Exp. Pa2h") != "")
                                if (float.TryParse(conv.getDictValue(dict, "Exp. Pa2h"), out dummy))
                                {
                                    m.Add(new AcousticValue("Exposure" + integrator.AppendTypeString, dummy, "Pa2h", 3));
                                }
                            if (conv.getDictValue(dict, "Dose %") != "")
                                if (float.TryParse(conv.getDictValue(dict, "Dose %"), out dummy))
                                {
                                    m.Add(new AcousticValue("Dose" + integrator.AppendTypeString, dummy, "%", 2));
                                }
                            // A reported estimate above 100000 is replaced by a value derived from
                            // "Dose %". For example, Dose 50 with criterionTime 28800 and a
                            // 14400-second run gives 50 × 28800 / 14400 = 100. The result is
                            // rounded up with Math.Ceiling.
                            if (conv.getDictValue(dict, "Est.Dose %") != "" && conv.getDictValue(dict, "Est.Dose %").Length > 0 && float.TryParse(conv.getDictValue(dict, "Est.Dose %"), out dummy))
                            {
                                try
                                {
                                    float estimatedDose = dummy;
                                    if (estimatedDose > 100000 && conv.getDictValue(dict, "Dose %") != "" && float.TryParse(conv.getDictValue(dict, "Dose %"), out dummy))
                                    {
                                        estimatedDose = float.Parse(conv.getDictValue(dict, "Dose %"), Converter.INTERNAL_CULTURE) * integrator.criterionTime / (float)runningTime.TotalSeconds;
                                        estimatedDose = (float)Math.Ceiling(estimatedDose);
                                    }
                                    m.Add(new AcousticValue("EstDose" + integrator.AppendTypeString, estimatedDose, "%", 2));
                                }
                                catch (FormatException) { }

                            }
                            else if (conv.getDictValue(dict, "Dose %") != "" && float.TryParse(conv.getDictValue(dict, "Dose %"), out dummy))
                            {
                                dummy = float.Parse(conv.getDictValue(dict, "Dose %"), Converter.INTERNAL_CULTURE) * integrator.criterionTime / (float)runningTime.TotalSeconds;
                                dummy = (float)Math.Ceiling(dummy);
                                m.Add(new AcousticValue("EstDose" + integrator.AppendTypeString, dummy, "%", 2));

                            }
                            // The "(Q=5)" columns are stored under the same Dose and EstDose type
                            // names as the plain columns, so a file with both adds both values.
                            if (conv.getDictValue(dict, "Dose %(Q=5)") != "")
                                if (float.TryParse(conv.getDictValue(dict, "Dose %(Q=5)"), out dummy))
                                {
                                    m.Add(new AcousticValue("Dose" + integrator.AppendTypeString, dummy, "%", 2));
                                }
                            if (conv.getDictValue(dict, "Est.Dose %(Q=5)") != "" && float.TryParse(conv.getDictValue(dict, "Est.Dose %(Q=5)"), out dummy))
                            {
                                try
                                {
                                    float estimatedDose = dummy;
                                    if (estimatedDose > 100000 && conv.getDictValue(dict, "Dose %(Q=5)") != "" && float.TryParse(conv.getDictValue(dict, "Dose %(Q=5)"), out dummy))
                                    {
                                        estimatedDose = float.Parse(conv.getDictValue(dict, "Dose %(Q=5)"), Converter.INTERNAL_CULTURE) * integrator.criterionTime / (float)runningTime.TotalSeconds;
                                        estimatedDose = (float)Math.Ceiling(estimatedDose);
                                    }
                                    m.Add(new AcousticValue("EstDose" + integrator.AppendTypeString, estimatedDose, "%", 2));
                                }
                                catch (FormatException) { }
                            }
                            else if (conv.getDictValue(dict, "Dose %(Q=5)") != "" && float.TryParse(conv.getDictValue(dict, "Dose %(Q=5)"), out dummy))
                            {
                                dummy = float.Parse(conv.getDictValue(dict, "Dose %(Q=5)"), Converter.INTERNAL_CULTURE) * integrator.criterionTime / (float)runningTime.TotalSeconds;
                                dummy = (float)Math.Ceiling(dummy);
                                m.Add(new AcousticValue("EstDose" + integrator.AppendTypeString, dummy, "%", 2));
                            }
                            // Estimated exposure follows the same rule as estimated dose. A
                            // reported value above 100000 is rescaled from "Exp. Pa2h"; a missing
                            // estimate is derived from it, rounded up.
                            if (conv.getDictValue(dict, "Est.Exp Pa2h") != "" && float.TryParse(conv.getDictValue(dict, "Est.Exp Pa2h"), out dummy))
                            {
                                float est = float.Parse(conv.getDictValue(dict, "Est.Exp Pa2h"));
                                if (est > 100000 && float.TryParse(conv.getDictValue(dict, "Exp. Pa2h"), out dummy))
                                {
                                    est = float.Parse(conv.getDictValue(dict, "Exp. Pa2h")) * integrator.criterionTime / (float)runningTime.TotalSeconds;
                                    est = (float)Math.Ceiling(est);
                                }
                                m.Add(new AcousticValue("EstExposure" + integrator.AppendTypeString, est, "Pa2h", 3));

                            }
                            else
                                if (conv.getDictValue(dict, "Exp. Pa2h") != "" && float.TryParse(conv.getDictValue(dict, "Exp. Pa2h"), out dummy))
                                {
                                    float est = float.Parse(conv.getDictValue(dict, "Exp. Pa2h")) * integrator.criterionTime / (float)runningTime.TotalSeconds;
                                    est = (float)Math.Ceiling(est);
                                    m.Add(new AcousticValue("EstExposure" + integrator.AppendTypeString, est, "Pa2h", 3));
                                }
                        }
                        // Channel 2 is read only when its integrator compares unequal to channel
                        // 1's. Its columns carry a leading "2", and the values are stored with the
                        // trailing arguments 5, 6 and 7 rather than channel 1's 1 to 4.
                        if (MSHAIntegrator != integrator)
                        {
                            suffix = "";
                            // Same suffix rule as for channel 1, but built from the second
                            // integrator, so each channel can read a different "(Q=n)" column.
                            try {
                                if (MSHAIntegrator != null)
                                    suffix = "(Q=" + MSHAIntegrator.exchangeRate.ToBigQ().ToString() + ")";
                            }
                            catch
                            {
                                suffix = "(Q=5)";
                            }
                            
                            if (conv.getDictValue(dict, "2Leq dBA") != "")
                                if (float.TryParse(conv.getDictValue(dict, "2Leq dBA"), out dummy))
                                {
                                    AcousticValue leq = new AcousticValue(MSHAIntegrator.LeqTypeString, dummy, "dB", MSHAIntegrator.ToDBParamData(), 5);
                                    m.Add(leq);
                                }
                            if (conv.getDictValue(dict, "2Lavg dBA" + suffix) != "")
                                if (float.TryParse(conv.getDictValue(dict, "2Lavg dBA" + suffix), out dummy))
                                {
                                    var avg = new AcousticValue(MSHAIntegrator.LeqTypeString, dummy, "dB", MSHAIntegrator.ToDBParamData(), 5);
                                    m.Add(avg);
                                }
                            if (conv.getDictValue(dict, "2Lepd dBA") != "")
                                if (float.TryParse(conv.getDictValue(dict, "2Lepd dBA"), out dummy))
                                {
                                    m.Add(new AcousticValue("LEPd" + MSHAIntegrator.AppendTypeString, dummy, "dB", MSHAIntegrator.ToDBParamData(), 5));
                                }
                            if (conv.getDictValue(dict, "2TWA dBA" + suffix) != "")
                                if (float.TryParse(conv.getDictValue(dict, "2TWA dBA" + suffix), out dummy))
                                {
                                    m.Add(new AcousticValue("TWA" + MSHAIntegrator.AppendTypeString, dummy, "dB", MSHAIntegrator.ToDBParamData(), 5));
                                }
                            if (conv.getDictValue(dict, "2LAE dBA") != "")
                                if (float.TryParse(conv.getDictValue(dict, "2LAE dBA"), out dummy))
                                {
                                    m.Add(new AcousticValue("LAE" + MSHAIntegrator.AppendTypeString, dummy, "dB", MSHAIntegrator.ToDBParamData(), 5));
                                }
                            if (conv.getDictValue(dict, "2Exp. Pa2h") != "")
                                if (float.TryParse(conv.getDictValue(dict, "2Exp. Pa2h"), out dummy))
                                {
                                    m.Add(new AcousticValue("Exposure" + MSHAIntegrator.AppendTypeString, dummy, "Pa2h", 7));
                                }
                            if (conv.getDictValue(dict, "2Dose %") != "")
                                if (float.TryParse(conv.getDictValue(dict, "2Dose %"), out dummy))
                                {
                                    m.Add(new AcousticValue("Dose" + MSHAIntegrator.AppendTypeString, dummy, "%", 6));
                                }
                            if (conv.getDictValue(dict, "2Dose %(Q=5)") != "")
                                if (float.TryParse(conv.getDictValue(dict, "2Dose %(Q=5)"), out dummy))
                                {
                                    m.Add(new AcousticValue("Dose" + MSHAIntegrator.AppendTypeString, dummy, "%", 6));
                                }
                            // Unlike channel 1, an estimate is stored only when the "2Est.Dose %"
                            // column is present. An estimate above 100000 is rescaled from "2Dose
                            // %" using the second integrator's criterionTime.
                            if (conv.getDictValue(dict, "2Est.Dose %") != "")
                                if (float.TryParse(conv.getDictValue(dict, "2Est.Dose %"), out dummy))
                                {
                                    try
                                    {
                                        float estimatedDose = float.Parse(conv.getDictValue(dict, "2Est.Dose %"), Converter.INTERNAL_CULTURE);
                                        if (estimatedDose > 100000 && float.TryParse(conv.getDictValue(dict, "2Dose %"), out dummy))
                                        {
                                            estimatedDose = float.Parse(conv.getDictValue(dict, "2Dose %"), Converter.INTERNAL_CULTURE) * MSHAIntegrator.criterionTime / (float)runningTime.TotalSeconds;
                                            estimatedDose = (float)Math.Ceiling(estimatedDose);
                                        }
                                        m.Add(new AcousticValue("EstDose" + MSHAIntegrator.AppendTypeString, estimatedDose, "%", 6));
                                    }
                                    catch (FormatException) { }
                                }
                            if (conv.getDictValue(dict, "2Est.Dose %(Q=5)") != "")
                                if (float.TryParse(conv.getDictValue(dict, "2Est.Dose %(Q=5)"), out dummy))
                                {
                                    try
                                    {
                                        float estimatedDose = float.Parse(conv.getDictValue(dict, "2Est.Dose %(Q=5)"));
                                        if (estimatedDose > 100000 && float.TryParse(conv.getDictValue(dict, "2Dose %(Q=5)"), out dummy))
                                        {
                                            estimatedDose = float.Parse(conv.getDictValue(dict, "2Dose %(Q=5)"), Converter.INTERNAL_CULTURE) * MSHAIntegrator.criterionTime / (float)runningTime.TotalSeconds;
                                            estimatedDose = (float)Math.Ceiling(estimatedDose);
                                        }
                                        m.Add(new AcousticValue("EstDose" + MSHAIntegrator.AppendTypeString, estimatedDose, "%", 6));
                                    }
                                    catch (FormatException) { }
                                }
                            // The second channel's exposure estimate is stored only when reported.
                            // An estimate above 100000 is rescaled from "2Exp. Pa2h" and rounded
                            // up.
                            if (conv.getDictValue(dict, "2Est.Exp. Pa2h") != "" && float.TryParse(conv.getDictValue(dict, "2Est.Exp. Pa2h"), out dummy))
                            {
                                float est = float.Parse(conv.getDictValue(dict, "2Est.Exp. Pa2h"));
                                if (est > 100000 && float.TryParse(conv.getDictValue(dict, "2Exp. Pa2h"), out dummy))
                                {
                                    est = float.Parse(conv.getDictValue(dict, "2Exp. Pa2h")) * MSHAIntegrator.criterionTime / (float)runningTime.TotalSeconds;
                                    est = (float)Math.Ceiling(est);
                                }
                                m.Add(new AcousticValue("EstExposure" + MSHAIntegrator.AppendTypeString, est, "Pa2h", 7));
                            }
                        }

                        // Determine whether the LFMAx exceeded 115dBA from the report
                        float thisup;
                        // "yes" and "no" are matched without regard to case. A number above zero
                        // means exceeded, a number at or below zero adds nothing, and any other
                        // text or an empty field records false.
                        if (conv.getDictValue(dict, "115dBA LFMax") != "")
                        {
                            if (conv.getDictValue(dict, "115dBA LFMax").ToLower() == "yes")
                            {
                                m.Add(new AcousticValue("LAFMax115Exceeded", true, ""));
                            }
                            else if (conv.getDictValue(dict, "115dBA LFMax").ToLower() == "no")
                            {
                                m.Add(new AcousticValue("LAFMax115Exceeded", false, ""));
                            }
                            else
                                if (float.TryParse(conv.getDictValue(dict, "115dBA LFMax"), out thisup))
                                {
                                    if (thisup > 0)
                                    {
                                        m.Add(new AcousticValue("LAFMax115Exceeded", true, ""));
                                    }
                                }
                                else
                                {
                                    m.Add(new AcousticValue("LAFMax115Exceeded", false, ""));
                                }

                        }
                        else
                        {
                            m.Add(new AcousticValue("LAFMax115Exceeded", false, ""));
                        }

                        // Set reset time and date when present in report
                        if (conv.getDictValue(dict, "Reset Time") != "")
                        {
                            // The reset time is stored as text in the internal culture. A value
                            // that does not parse throws FormatException, which fails the whole
                            // record.
                            DateTime ResetTime = DateTime.Parse(FixTimeFormat(conv.getDictValue(dict, "Reset Time").Trim()), Converter.INTERNAL_CULTURE);
                            m.Add(new AcousticValue("ResetTime", ResetTime.ToString(Converter.INTERNAL_CULTURE), ""));
                        }

                        // Set reader calibration date when present in report
                        DateTime ReaderRecalDateMisc;
                        // The field is checked with the current culture but parsed with the
                        // internal culture. The stored value is the date one year before the given
                        // date, written as text.
                        if (conv.getDictValue(dict, "ReaderRecal") != "" && DateTime.TryParse(conv.getDictValue(dict, "ReaderRecal"), out ReaderRecalDateMisc))
                        {
                            m.Add(new AcousticValue("ReaderLastFactoryCal", DateTime.Parse(conv.getDictValue(dict, "ReaderRecal"), Converter.INTERNAL_CULTURE).AddYears(-1).Date.ToString(Converter.INTERNAL_CULTURE), ""));
                        }

                        // Bundles the measurement with its calibration links and time history
                        // until all records are parsed, because sequence numbers and IDs are
                        // assigned only afterwards.
                        DoseBadgeDataHelper.DoseBadgeMeasurement doseBadgeMeasurement = new DoseBadgeDataHelper.DoseBadgeMeasurement();
                        doseBadgeMeasurement.measurement = m;

                        // Get the calibrations from the header.  There will be at most two of
                        // the form "Meas.Level,Time".
                        if (conv.getDictValue(dict, "1st Cal dB") != "" && conv.getDictValue(dict, "1st Cal Time") != "")
                        {
                            try {
                                DateTime calTime = DateTime.Parse(FixTimeFormat(conv.getDictValue(dict, "1st Cal Time").Trim()), Converter.INTERNAL_CULTURE);
                                
                                bool thisTime = false;
                                foreach (BasicMeasurement cal in cals)
                                {
                                    if (MeasurementManager.GetTime(cal) == calTime)
                                    {
                                        doseBadgeMeasurement.cal1 = cal;
                                        thisTime = true;
                                        break;
                                    }
                                }
                                if (!thisTime)
                                {
                                    // New calibrations get a fixed 114 dB level, the offset text
                                    // from the file, and a factory-cal date one year before "Recal
                                    // Due". A FormatException from any of these parses drops only
                                    // this calibration, not the record.
                                    var cal = new BasicMeasurement();
                                    cal.TypeName = "Calibration";
                                    
                                    // Each new calibration consumes one ID from nextUniqueID,
                                    // before any measurement draws its own.
                                    if (nextUniqueID != null)
                                    {
                                        cal.MeasurementID = nextUniqueID();
                                    }

                                    cal.Add(new BasicValue("Time", calTime));
                                    cal.Add(new BasicValue("Instrument", conv.getDictValue(dict, "doseBadge")));
                                    cal.Add(new BasicValue("LastFactoryCal", DateTime.Parse(conv.getDictValue(dict, "Recal Due"), Converter.INTERNAL_CULTURE).AddYears(-1).Date));
                                    cal.Add(new AcousticValue("Offset", conv.getDictValue(dict, "1st Cal dB"), "dB"));
                                    cal.Add(new AcousticValue("Level", 114, "dB"));
                                    cals.Add(cal);
                                    doseBadgeMeasurement.cal1 = cal;
                                }
                            }
                            catch (FormatException) {}
                        }
                        // The closing calibration uses the same lookup-or-create rule and the same
                        // shared list, so one calibration can be cal2 of one record and cal1 of
                        // the next.
                        if (conv.getDictValue(dict, "Last Cal dB") != "" && conv.getDictValue(dict, "Last Cal Time") != "")
                        {
                            try { 
                                DateTime calTime = DateTime.Parse(FixTimeFormat(conv.getDictValue(dict, "Last Cal Time").Trim()), Converter.INTERNAL_CULTURE);
                                bool thisTime = false;
                                foreach (BasicMeasurement cal in cals)
                                {
                                    if (MeasurementManager.GetTime(cal) == calTime)
                                    {
                                        doseBadgeMeasurement.cal2 = cal;
                                        thisTime = true;
                                        break;
                                    }
                                }
                                if (!thisTime)
                                {
                                    var cal = new BasicMeasurement();
                                    cal.TypeName = "Calibration";

                                    if (nextUniqueID != null)
                                    {
                                        cal.MeasurementID = nextUniqueID();
                                    }

                                    cal.Add(new BasicValue("Time", calTime));
                                    cal.Add(new BasicValue("Instrument", conv.getDictValue(dict, "doseBadge")));
                                    cal.Add(new BasicValue("LastFactoryCal", DateTime.Parse(conv.getDictValue(dict, "Recal Due"), Converter.INTERNAL_CULTURE).AddYears(-1).Date));
                                    cal.Add(new AcousticValue("Offset", conv.getDictValue(dict, "Last Cal dB"), "dB"));
                                    cal.Add(new AcousticValue("Level", 114, "dB"));
                                    cals.Add(cal);
                                    doseBadgeMeasurement.cal2 = cal;
                                }
                            }
                            catch (FormatException) { }
                        }
                       
                        // Time history is read only when the flag is exactly "yes". The amplitude
                        // adjustment flag is set only for CR:110A badges with a 5 dB exchange
                        // rate, and only the channel-1 call passes it.
                        if (conv.getDictValue(dict, "Time Hist.") == "yes")
                        {
                            bool amplitudeFix = false;
                            
                            if (deviceType == "CR:110A" && integrator.exchangeRate == ExchangeRate.Five_dB)
                            {
                                amplitudeFix = true;
                            }

                            if (conv.getDictValue(dict, "THCh1") != "" && showIntegrator1)
                            {
                                DoseBadgeDataHelper.TimeHistory(conv.getDictValue(dict, "THCh1"), timeHistory, null,integrator, MSHAIntegrator, amplitudeFix);
                            }
                            if (MSHAIntegrator != integrator && conv.getDictValue(dict, "THCh2") != "")
                            {
                                DoseBadgeDataHelper.TimeHistory(conv.getDictValue(dict, "THCh2"), timeHistory, null, integrator, MSHAIntegrator);
                            }
                            if (conv.getDictValue(dict, "THPeak") != "")
                            {
                                // The peak history is passed the value token of Peak as its
                                // reference value.
                                string[] peakTokens = conv.getDictValue(dict, "Peak").Split(' ');
                                // The peak history gets the peak number as its reference: token 1
                                // for three-token peak text, otherwise token 0 parsed as it
                                // stands. A parse failure throws before the record is added to the
                                // list, so the whole record is dropped.
                                DoseBadgeDataHelper.TimeHistory(conv.getDictValue(dict, "THPeak"), timeHistory, peakType, null, null, false, float.Parse(peakTokens[peakTokens.Length == 3 ? 1 : 0]));
                            }
                        }
                        
                        // Audio marker entries repeated across the channel histories are collapsed
                        // to their first occurrence.
                        timeHistory = RemoveDuplicateMarkers(timeHistory);
                        
                        doseBadgeMeasurement.timeHistory = timeHistory;

                        // A record reaches the list only after every step above has succeeded.
                        doseBadgeMeasurements.Add(doseBadgeMeasurement);

                        // Set up the instruments
                        if (createNewInstruments)
                        {
                            var readerInstrument = new MtpInfo.Instrument();
                            readerInstrument.Serial = conv.getDictValue(dict, "ReaderSerial");
                            readerInstrument.Type = instType;
                            MtpInfo.Instrument doseInstrument = new MtpInfo.Instrument();
                            doseInstrument.Serial = conv.getDictValue(dict, "doseBadge");
                            doseInstrument.Type = deviceType;

                            InstrumentsProperty.Add(readerInstrument);
                            InstrumentsProperty.Add(doseInstrument);
                        }
                        else
                        {
                            core.AddInstrument(conv.getDictValue(dict, "doseBadge"), deviceType);
                            core.AddInstrument(conv.getDictValue(dict, "ReaderSerial"), instType);
                        }
                    }
                    catch (ArgumentException)
                    {
                        failedEntries.Add(index.ToString());
                    }
                    catch (FormatException)
                    {
                        failedEntries.Add(index.ToString());
                    }
                }

                string s;

                // The message has the failed numbers joined with commas as its first argument and
                // the file name as its second. For example, records 2 and 5 give "2,5" with the
                // plural text.
                if (failedEntries.Count > 1)
                {
                    s = String.Format(Language.DblinkImportErrorMessagePlural, String.Join(",", failedEntries), filename);
                }
                else
                {
                    s = String.Format(Language.DblinkImportErrorMessageSingular, String.Join(",", failedEntries), filename);
                }

                if (failedEntries.Count > 0)
                {
                    // With a core, a warning box shows the message. DefaultDesktopOnly is set
                    // because this code may run on a pool thread with no owner window. Without a
                    // core, the message is left in ErrorMessages for the caller.
                    if (core != null)
                    {
                        MessageBox.Show(s, "NoiseTools", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    else
                    {
                        ErrorMessages.Add(s);
                    }
                }

                // We've imported a .crdbm file from the application through
                // the usual import widget path.  Behave as before.
                if (createNewInstruments)
                {
                    // Builds the output list in record order, each measurement followed by its
                    // time history. Time-history entries take the record's sequence number as
                    // their MeasurementID, which ties them to their measurement.
                    List<Measurement> theseMeasurements = new List<Measurement>();
                    int num = 1;
                    
                    // Without an ID source, calibrations are referenced by their times and
                    // sequence numbers count from 1. For example, three records get 1, 2 and 3.
                    if (nextUniqueID == null)
                    {
                        foreach (DoseBadgeDataHelper.DoseBadgeMeasurement doseBadgeMeasurement in doseBadgeMeasurements)
                        {
                            if (doseBadgeMeasurement.cal1 != null)
                            {
                                doseBadgeMeasurement.measurement.Add(new BasicValue("CalibrationBefore", doseBadgeMeasurement.cal1.Get<BasicValue>("Time").Value));
                            }
                            if (doseBadgeMeasurement.cal2 != null)
                            {
                                doseBadgeMeasurement.measurement.Add(new BasicValue("CalibrationAfter", doseBadgeMeasurement.cal2.Get<BasicValue>("Time").Value));
                            }
                            
                            doseBadgeMeasurement.measurement.Add(new BasicValue("SequenceNum", num));
                            theseMeasurements.Add(doseBadgeMeasurement.measurement);
                            foreach (Measurement thMeasure in doseBadgeMeasurement.timeHistory)
                            {
                                thMeasure.MeasurementID = num;
                            }
                            theseMeasurements.AddRange(doseBadgeMeasurement.timeHistory);

                            num++;
                        }
                    }
                    else
                    {
                        // With an ID source, each record draws one ID after all calibrations have
                        // drawn theirs. One more ID is drawn after the last record. For example,
                        // two calibrations taking 10 and 11 leave the records with 12 and 13, and
                        // 14 is drawn at the end.
                        int nnum = nextUniqueID();
                        foreach (DoseBadgeDataHelper.DoseBadgeMeasurement doseBadgeMeasurement in doseBadgeMeasurements)
                        {
                            if (doseBadgeMeasurement.cal1 != null)
                            {
                                // These links hold the calibration IDs set when the calibrations
                                // were created, which is why IDs must already be assigned there.
                                doseBadgeMeasurement.measurement.Add(new BasicValue("CalibrationBefore", doseBadgeMeasurement.cal1.MeasurementID));
                            }
                            if (doseBadgeMeasurement.cal2 != null)
                            {
                                doseBadgeMeasurement.measurement.Add(new BasicValue("CalibrationAfter", doseBadgeMeasurement.cal2.MeasurementID));
                            }

                            doseBadgeMeasurement.measurement.Add(new BasicValue("SequenceNum", nnum));
                            theseMeasurements.Add(doseBadgeMeasurement.measurement);
                            foreach (Measurement thMeasure in doseBadgeMeasurement.timeHistory)
                            {
                                thMeasure.MeasurementID = nnum;
                            }
                            theseMeasurements.AddRange(doseBadgeMeasurement.timeHistory);
                            nnum = nextUniqueID();
                        }
                    }

                    // Calibrations are appended once each after all records, however many records
                    // refer to them.
                    theseMeasurements.AddRange(cals);
                    MeasurementsProperty.AddRange(theseMeasurements);
                }
                else
                {
                    // We're operating on a library archive.  Store the data.
                    DoseBadgeDataHelper.StoreDoseBadgeMeasurements(core, doseBadgeMeasurements, filename);
                }
            }
            catch (InvalidOperationException e) 
            { 
            // These two exception types abort the rest of the import, including the failure
            // message. They are logged but not rethrown, so DoImport treats the run as finished.
            Logger.Exception(e,LOGGER_CATEGORY_ERROR); 
             }
            catch (IOException e) { 
            Logger.Exception(e,LOGGER_CATEGORY_ERROR); }
        }


        /// <summary>
        /// Only a string containing a dot is rewritten. It is split on spaces: dots in the first
        /// token become colons and dots in the second become slashes, so "hh.mm.ss aa.bb.cc"
        /// becomes "hh:mm:ss aa/bb/cc". Tokens after the second are dropped, and a dotted string
        /// with no space throws IndexOutOfRangeException.
        /// </summary>
        private static string FixTimeFormat(string tempTime)
        {
            if (tempTime.Contains("."))
            {
                string[] times = tempTime.Split(' ');
                string newTime = times[0];
                string newDate = times[1];
                newTime = newTime.Replace('.', ':');
                newDate = newDate.Replace('.', '/');
                tempTime = newTime + " " + newDate;
            }
            return tempTime;
        }

        /// <summary>
        /// Splits the settings on colons and spaces, ignoring empty pieces. Tokens 0, 1 and 2 are
        /// the criterion level, criterion time and threshold, token 5 is the exchange rate and
        /// token 6 is the time weighting; tokens 3 and 4 are not read. Fewer than seven tokens, a
        /// bad number or an unknown weighting name all return ISO_LAEQ itself.
        /// </summary>
        public static Integrator GetIntegratorObject(string settings)
        {
            try
            {
                Integrator i = new Integrator(Integrator.ISO_LAEQ);
                i.name = "Unknown";
                string[] tempInt = settings.Split(new char[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                i.criterionLevel = float.Parse(tempInt[0], Converter.INTERNAL_CULTURE);
                i.criterionTime = Int32.Parse(tempInt[1], Converter.INTERNAL_CULTURE);
                i.threshold = float.Parse(tempInt[2], Converter.INTERNAL_CULTURE);
                // Parentheses are removed, so "(Q=5)" and "Q5" both select 5 dB. An unrecognised
                // rate leaves whatever rate the new Integrator started with.
                string enumconverter = tempInt[5].Replace("(", "").Replace(")", "");
                if (enumconverter == "Q=3" || enumconverter == "Q3")
                {
                    i.exchangeRate = ExchangeRate.Three_dB;
                }
                else if (enumconverter == "Q=4" || enumconverter == "Q4")
                {
                    i.exchangeRate = ExchangeRate.Four_dB;
                }
                else if (enumconverter == "Q=5" || enumconverter == "Q5")
                {
                    i.exchangeRate = ExchangeRate.Five_dB;
                }


                enumconverter = tempInt[6].Replace("(", "").Replace(")", "");
                // Enum.Parse matches the TimeWeighting names case-sensitively and throws
                // ArgumentException for any other text, which selects the default.
                i.timeWeighting = (TimeWeighting)Enum.Parse(typeof(TimeWeighting), enumconverter);
                Integrator.CheckPredefinedIntegrators(i);
                return i;
            }
            catch (FormatException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (IndexOutOfRangeException)
            {
            }

            // The shared ISO_LAEQ instance is returned, so callers comparing against
            // Integrator.ISO_LAEQ match this fallback.
            return Integrator.ISO_LAEQ; // default
        }

        /// <summary>
        /// Treats two measurements as duplicates only if both are "THAudioMarker" entries with
        /// equal StartTime, EndTime, Type and Exclude values. Entries of any other type never match
        /// anything, so Distinct keeps all of them.
        /// </summary>
        public class MarkerDuplicateComparer : IEqualityComparer<Measurement>
        {
            public bool Equals(Measurement x, Measurement y)
            {
                // Casting both arguments selects the BasicMeasurement overload below. A marker
                // that is not a BasicMeasurement throws InvalidCastException.
                return x.TypeName == "THAudioMarker" && y.TypeName == "THAudioMarker" && this.Equals((BasicMeasurement)x, (BasicMeasurement)y);
            }

            public bool Equals(BasicMeasurement x, BasicMeasurement y)
            {
                // Compares the four values through their own Equals. Each marker must carry all
                // four values, or the Get lookups fail.
                if (x.Get<BasicValue>("StartTime").Value.Equals(y.Get<BasicValue>("StartTime").Value))
                {
                    if (x.Get<BasicValue>("EndTime").Value.Equals(y.Get<BasicValue>("EndTime").Value)
                        && x.Get<BasicValue>("Type").Value.Equals(y.Get<BasicValue>("Type").Value))
                    {
                        return x.Get<BasicValue>("Exclude").Value.Equals(y.Get<BasicValue>("Exclude").Value);
                    }
                }
                return false;
            }

            public int GetHashCode(Measurement obj)
            {
                if (obj.TypeName == "THAudioMarker")
                {
                    // Combines the same four values that Equals compares, seeded with 17 and
                    // multiplied by 23 at each step. Equal markers therefore share a hash bucket,
                    // which Distinct relies on.
                    return (((17 * 23 + ((BasicMeasurement)obj).Get<BasicValue>("StartTime").Value.GetHashCode()) * 23
                         + ((BasicMeasurement)obj).Get<BasicValue>("EndTime").Value.GetHashCode()) * 23
                         + ((BasicMeasurement)obj).Get<BasicValue>("Type").Value.GetHashCode()) * 23
                         + ((BasicMeasurement)obj).Get<BasicValue>("Exclude").Value.GetHashCode();
                }
                // Non-markers use their own hash, consistent with their never matching another
                // entry.
                return obj.GetHashCode();
            }
        }

        public static List<Measurement> RemoveDuplicateMarkers(List<Measurement> THandMarkers)
        {
            MarkerDuplicateComparer comparer = new MarkerDuplicateComparer();
            // Distinct keeps the first of each duplicate group and preserves the input order, so
            // time-history ordering survives.
            return THandMarkers.Distinct(comparer).ToList();
        }

        /// <summary>
        /// Runs "doseBadgeConverter.exe" from the application's startup folder, passing the input
        /// and output paths in quotes, and waits for it to exit. The first output line is skipped;
        /// the second must start with "OK", or an Exception carrying that line is thrown. A
        /// Win32Exception, raised for example when the program cannot be started, is swallowed, and
        /// the method returns with no error.
        /// </summary>
        public static void Convert(string downloadFileName, string xmlFileName)
            {
            try
            {
                System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo();
                p.FileName = System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar + "doseBadgeConverter.exe";
                p.Arguments = "\"" + downloadFileName + "\" \"" + xmlFileName + "\"";
                p.CreateNoWindow = true;
                p.RedirectStandardOutput = true;
                // UseShellExecute must be false for RedirectStandardOutput to be allowed, and
                // redirection is needed to read the status line.
                p.UseShellExecute = false;
                var process = System.Diagnostics.Process.Start(p);
                process.WaitForExit();

                process.StandardOutput.ReadLine();

                string r = process.StandardOutput.ReadLine();
                if (!r.StartsWith("OK"))
                {
                    throw new Exception(r);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        /// <summary>
        /// Reading this throws NotSupportedException, so this importer offers no command-line
        /// argument limit.
        /// </summary>
        public int CmdLineImportMaxArguments
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Reading this throws NotSupportedException. Completion is signalled only through the
        /// DoImport callback.
        /// </summary>
        public bool Complete
        {
            get { throw new NotSupportedException(); }
        }
    }
}
