/*
 * Imports sound level readings from a flat comma-separated text of key/value pairs, turning each
 * measurement block into stored measurements, calibrations and linked time histories. SetupImport
 * must run first to supply the core, the temporary file to read and the folder in which referenced
 * Leq files are looked up; DoImport then does all the work on a thread-pool thread. The text is
 * read and deleted, split into pairs, and grouped by each distinct MeasID. Each group is sorted
 * into acoustic values, basic fields and instrument details, and AddInstrument and AddMeasurement
 * then fill the shared calibrations, measurements and timeHistory lists. DoImport stores those
 * lists in a fixed order so calibrations can be linked per instrument and time histories repointed
 * at stored measurement ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;

namespace SolvoZo.Goldfish.Data.ImportExport
{
    /// <summary>
    /// Keeps the state of one import run in fields. The three result lists are replaced at the
    /// start of each DoImport, and status and progress are written from the worker thread while
    /// callers poll Progress, Status and Complete from elsewhere.
    /// </summary>
    public class DeafDefyImport : IDataImport
    {
        /// <summary>
        /// Stays empty until DoImport sets it once to the localised text for importing
        /// measurements; it is not changed again, even on failure.
        /// </summary>
        private string status = "";
        private GoldfishCore core;
        /// <summary>
        /// Used only as the label passed to AddRecentlyImported; it stays null when the properties
        /// carry no OriginalFileName entry.
        /// </summary>
        private string originalFileName;
        /// <summary>
        /// ReadThenDeleteTheFile reads this file and then deletes it, so a second run on the same
        /// instance finds no file and imports an empty text.
        /// </summary>
        private string tempFile;
        /// <summary>
        /// Kept as a float so IterateMeasIds can add fractional steps. It moves to 10, 15 and 20,
        /// then rises in steps toward 99 or 100, and DoImport's finally block always forces it to
        /// 100.
        /// </summary>
        private float progress;
        /// <summary>
        /// Handed to each LeqImport as its MeasurementId and incremented once per Leq file opened;
        /// it starts at 1 and nothing here resets it between runs.
        /// </summary>
        private int nextMeasId = 1;
        /// <summary>
        /// Filled by AddMeasurement and stored by DoImport after calibrations are linked. Until
        /// storing, a time history's MeasurementID holds the index of its parent in this list.
        /// </summary>
        private List<Measurement> measurements;
        /// <summary>
        /// Calibration records built by AddMeasurement; DoImport stores them before the
        /// measurements so that LinkCalibrations works against calibrations already in the
        /// database.
        /// </summary>
        private List<Measurement> calibrations;
        /// <summary>
        /// Time histories and audio markers read from Leq files, held here until their parent
        /// measurements have database ids.
        /// </summary>
        private List<Measurement> timeHistory;
        /// <summary>
        /// Folder in which LeqFile names from the text are resolved with Path.Combine; SetupImport
        /// falls back to the user's temp folder.
        /// </summary>
        private string path;

        /// <summary>
        /// Returns true only when the registry class key exists and the engine DLL is found in
        /// either the 32-bit or the native common program files folder. When the key is missing, no
        /// file is checked and the result is false.
        /// </summary>
        public static bool IsDatabaseEngineInstalled
        {
            get
            {
                var productKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Borland.Database_Engine.4");

                if (productKey != null)
                {
                    if (File.Exists(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86) +
                        @"\Borland Shared\BDE\IDAPI32.DLL"))
                        return true;
                    if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) +
                                    @"\Borland Shared\BDE\IDAPI32.DLL"))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The cast truncates toward zero, so 99.9 reports as 99, while Complete compares the
        /// unrounded float.
        /// </summary>
        public int Progress => (int)progress;
        public string Status => status;
        public string Name => "DeafDefier";
        public string FileExtension => "abs";
        /// <summary>
        /// SetupImport reads these two keys without checking for them; OriginalFileName and Path
        /// are optional extras it tests with Contains first.
        /// </summary>
        public string[] ImportProperties => new[] { "Core", "FileName" };
        public int CmdLineImportMaxArguments => 0;
        /// <summary>
        /// Turns true once progress reaches 100, which DoImport's finally block guarantees after a
        /// failure as well, so it marks the end of the run rather than a successful import.
        /// </summary>
        public bool Complete => progress >= 100;

        /// <summary>
        /// Must be called before DoImport. Core and FileName are cast directly, so a value of
        /// another type throws InvalidCastException here rather than later.
        /// </summary>
        public void SetupImport(System.Collections.IDictionary properties)
        {
            core = (GoldfishCore)properties["Core"];
            tempFile = (string)properties["FileName"];
            if (properties.Contains("OriginalFileName"))
                originalFileName = (string)properties["OriginalFileName"];

            // Without a Path entry, LeqFile names in the text are looked up in the temp folder.
            if (properties.Contains("Path"))
                path = (string)properties["Path"];
            else
                path = Path.GetTempPath();
        }

        /// <summary>
        /// Queues the whole import and returns at once. The callback runs on the worker thread
        /// after the database is disposed and progress is set to 100, whether or not the import
        /// threw. An exception inside the try is logged and skips every remaining step, so lists
        /// stored before the failure remain in the database and later ones are never stored.
        /// </summary>
        public void DoImport(Action callback)
        {
            ThreadPool.QueueUserWorkItem(a =>
            {
                // Taken before the try so the finally block can dispose it; every Store and
                // LinkCalibrations call below uses this same object.
                var ls5Database = core.MainDatabase;
                try
                {
                status = string.Format(SolvoZo.Goldfish.Languages.Language.Importing_,
                    SolvoZo.Squid.Languages.Language.Measurements);
                progress = 10;

                // Fresh lists per run, because AddMeasurement appends to these fields rather than
                // to locals.
                calibrations = new List<Measurement>();
                measurements = new List<Measurement>();
                timeHistory = new List<Measurement>();

                var csv = ReadThenDeleteTheFile(tempFile);

                var data = OrganiseData(csv);

                // All parsing and record building happens in memory up to here; nothing touches
                // the database until the Store calls that follow.
                IterateMeasIds(data, core);

                // Calibrations go into the database first so the per-instrument linking below can
                // find them.
                MeasurementManager.Store(ls5Database, calibrations, core, true);

                var linkedInst = new List<string>();

                // find out which instruments we have and link the appropriate calibrations
                foreach (var measurement in measurements)
                    foreach (var val in ((BasicMeasurement)measurement)
                        .BasicValues)
                        if (val.Name == "Instrument" && !linkedInst.Contains(val.Value))
                            linkedInst.Add(val.Value.ToString());
                // Each distinct non-blank instrument value gets one LinkCalibrations call with the
                // measurements whose first Instrument value matches it; blank values, as written
                // when a block has no instSerial, are skipped.
                foreach (var inst in linkedInst)
                    if (!string.IsNullOrWhiteSpace(inst))
                    {
                        var instMeasToLink = new List<BasicMeasurement>();
                        foreach (var measurement in measurements)
                            foreach (var val in ((BasicMeasurement)measurement)
                                .BasicValues)
                                if (val.Name == "Instrument")
                                {
                                    if (val.Value.ToString() == inst)
                                        instMeasToLink.Add((BasicMeasurement)measurement);
                                    // Stops at the first Instrument value of a measurement whether
                                    // or not it matched, so a measurement is only ever linked
                                    // under its first instrument.
                                    break;
                                }

                        MeasurementManager.LinkCalibrations(ls5Database, inst, instMeasToLink);
                    }

                // Store fills measIds through ref; it is then read using the list index that each
                // time history carries from AddMeasurement.
                var measIds = new Dictionary<int, int>();
                MeasurementManager.Store(ls5Database, measurements, core, true, ref measIds);

                var tempTimeHistories = new List<Measurement>();
                var tempMarkers = new List<Measurement>();

                for (var j = 0; j < timeHistory.Count; j++)
                {
                    // The indexer throws KeyNotFoundException when that index is absent, which
                    // ends the run through the catch below before any time history is stored.
                    var measId = measIds[timeHistory[j].MeasurementID];

                    // A non-positive id leaves this entry out of both lists, so it is never
                    // stored.
                    if (measId <= 0) continue;
                    // fix the link
                    if (timeHistory[j] is BasicMeasurement && ((BasicMeasurement)timeHistory[j]).Has("Measurement"))
                        ((BasicMeasurement)timeHistory[j]).Remove("Measurement");

                    // MeasurementID and the Measurement basic value both take the stored id; any
                    // older Measurement value was removed first so only one remains.
                    timeHistory[j].MeasurementID = measId;
                    if (timeHistory[j] is BasicMeasurement)
                        ((BasicMeasurement)timeHistory[j]).Add(new BasicValue("Measurement", measId));

                    // Only the TypeName values TimeHistory and THAudioMarker are kept; entries of
                    // any other type from the Leq import are dropped here.
                    if (timeHistory[j].TypeName == "TimeHistory")
                        tempTimeHistories.Add(timeHistory[j]);
                    else if (timeHistory[j].TypeName == "THAudioMarker")
                        tempMarkers.Add(timeHistory[j]);
                }

                // The recent-import entry receives every value in measIds, that is the ids Store
                // reported for the measurements, and is written before the time histories are
                // stored.
                core.AddRecentlyImported("DeafDefier", originalFileName, measIds.Values.ToArray());

                // Time histories are stored before markers; both now refer to real measurement
                // ids.
                MeasurementManager.Store(ls5Database, tempTimeHistories, core, true);
                MeasurementManager.Store(ls5Database, tempMarkers, core, true);
                }
                catch (Exception e)
                {
                    // Every failure ends here, including parse errors from the text; there is no
                    // retry and records stored earlier in the run stay in place.
                    SolvoZo.SMS.Error.Logger.Exception(e, "DeafDefy Import");
                }
                finally
                {
                    // Disposed on success and failure alike, before the callback runs.
                    ls5Database.Dispose();

                    // Set before the callback so a caller that checks Complete inside it already
                    // sees true.
                    progress = 100;

                    callback();
                }
            });
        }


        /// <summary>
        /// Returns the whole text and removes the file. A missing file gives an empty string, which
        /// later yields no pairs and no records; a read that throws does so before the delete,
        /// leaving the file in place.
        /// </summary>
        private string ReadThenDeleteTheFile(string path)
        {
            var contents = "";
            if (File.Exists(path))
            {
                contents = File.ReadAllText(path);
                File.Delete(path);
            }

            progress = 15;
            return contents;
        }

        /// <summary>
        /// Splits the text into (key, value) pairs in which fields strictly alternate key, value,
        /// key, value and a comma is the only separator; line breaks are ordinary characters that
        /// Trim later strips from the ends of a field. For example "MeasID,1,Leq,55.2" gives
        /// ("MeasID","1") and ("Leq","55.2"). There is no quoting, so a comma inside a value shifts
        /// every later field by one position.
        /// </summary>
        private List<Tuple<string, string>> OrganiseData(string csv)
        {
            var list = new List<Tuple<string, string>>();
            // Flips at each comma between filling the key and filling the value.
            var putIntoKey = true;
            var key = "";
            var value = "";

            for (var i = 0; i < csv.Length; i++)
                if (putIntoKey)
                {
                    if (csv[i] == ',')
                    {
                        putIntoKey = false;
                    }
                    else
                    {
                        key += csv[i];
                    }
                }
                else if (csv[i] == ',')
                {
                    // A comma in value mode closes the current pair, trims both halves and starts
                    // the next key.
                    putIntoKey = true;
                    list.Add(new Tuple<string, string>(key.Trim(), value.Trim()));

                    key = "";
                    value = "";
                }
                else if (i + 1 == csv.Length)
                {
                    // The last character has no trailing comma, so the pair is closed here. If the
                    // text ends while still in key mode, or right after the comma that ends a key,
                    // that last key is dropped.
                    value += csv[i];
                    list.Add(new Tuple<string, string>(key.Trim(), value.Trim()));
                }
                else
                {
                    value += csv[i];
                }

            progress = 20;
            return list;
        }

        /// <summary>
        /// For each MeasID value seen for the first time, in text order, builds that measurement
        /// from the whole pair list; later repeats of an id are skipped, so each id is processed
        /// once. Convert.ToInt32 throws FormatException on a non-numeric id, which aborts the
        /// import before anything is stored.
        /// </summary>
        private void IterateMeasIds(List<Tuple<string, string>> data, GoldfishCore core)
        {
            var ids = new List<int>();

            if (data.Count > 0)
            {
                // Spreads 80 points over all pairs, starting from the 20 set by OrganiseData; for
                // example 160 pairs give 0.5 per pair. A step that would take progress past 100
                // sets 99 instead.
                var step = 80.0f / data.Count;

                for (var i = 0; i < data.Count; i++)
                {
                    if (data[i].Item1 == "MeasID")
                    {
                        var id = Convert.ToInt32(data[i].Item2);
                        if (!ids.Contains(id))
                        {
                            ids.Add(id);
                            /*
                             * This has to be run every time we hit a new measurement ID
                             *  - Run ids through all the data set
                             */
                            FilterDataToJustCurrentMeasurement(data, id, core);
                        }
                    }

                    if (step + progress > 100)
                        progress = 99;
                    else
                        progress += step;
                }
            }
        }

        /// <summary>
        /// Collects every pair that follows a MeasID equal to measID, up to the next MeasID of any
        /// value, so separate blocks with the same id are merged. Pairs before the first MeasID and
        /// the MeasID pairs themselves are never included. For example MeasID 1, Leq, MeasID 2,
        /// Leq, MeasID 1, Notes gives the first Leq and the Notes pair.
        /// </summary>
        private void FilterDataToJustCurrentMeasurement(List<Tuple<string, string>> data, int measID, GoldfishCore core)
        {
            var getData = false;
            var just1Measurement = new List<Tuple<string, string>>();

            for (var i = 0; i < data.Count; i++)
                if (data[i].Item1 == "MeasID")
                {
                    if (Convert.ToInt32(data[i].Item2) == measID)
                        getData = true;
                    else
                        getData = false;
                }
                else if (getData)
                {
                    just1Measurement.Add(data[i]);
                }

            /*
             * Now this single measurement data has to return a Measurement
             * and have it added to the database, with proper relations
             */
            OrganisedSingleMeasurementData(just1Measurement, core);
        }

        /// <summary>
        /// Builds one measurement's values from its pairs in two passes and then hands them to
        /// AddInstrument and AddMeasurement. The first pass fixes the weighting, the Lmax time
        /// modifier, the overload flag and the Leq file, so names built in the second pass do not
        /// depend on where those keys sit in the block. For example FreqWgt "A" with SPLTime "Fast"
        /// names the Lmax value "LAFMax".
        /// </summary>
        private void OrganisedSingleMeasurementData(List<Tuple<string, string>> data, GoldfishCore core)
        {
            var valueList = new List<AcousticValue>();
            var instDetails = new List<Tuple<string, string>>();
            var basicData = new List<Tuple<string, string>>();
            var weighting = "";
            var modifier = "";
            var overload = false;

            // Holds the half of an Ln/N pair seen first, keyed by its index 1 to 5, until its
            // partner arrives.
            var ln = new List<Tuple<int, float>>();

            //Loop to find weighting so it can be appended to names per value
            foreach (var val in data)
                switch (val.Item1)
                {
                    case "FreqWgt":
                        weighting = val.Item2;
                        break;
                    case "Overload":
                        // Any text other than exactly "False" counts as overload, including
                        // "false" or an empty value.
                        overload = val.Item2 != "False";
                        break;
                    case "SPLTime":
                        switch (val.Item2)
                        {
                            case "Fast":
                                modifier = "F";
                                break;
                            case "Slow":
                                modifier = "S";
                                break;
                            // Any other SPLTime text gives I; when the block has no SPLTime key at
                            // all the modifier stays empty.
                            default:
                                modifier = "I";
                                break;
                        }

                        break;
                    case "LeqFile":
                    {
                        // A LeqFile entry is kept only when that file exists under path;
                        // AddMeasurement checks existence again before using it.
                        var leqFile = Path.Combine(path, val.Item2);
                        if (File.Exists(leqFile))
                        {
                            basicData.Add(val);
                        }

                        break;
                    }
                }

            // Second pass: known keys become AcousticValues with a group id or go to basicData or
            // instDetails, and unknown keys are ignored. When a key repeats, GetValue keeps the
            // first value for a name, while basicData keeps every copy and AddMeasurement ends up
            // with the last one.
            foreach (var val in data)
                switch (val.Item1)
                {
                    case "RunTime":
                        basicData.Add(val);
                        break;
                    case "Leq":
                        // Leq is group 1 and takes the weighting but no time modifier.
                        GetValue("L" + weighting + "eq", val.Item2, "dB", 1, valueList, overload);
                        break;
                    case "Lmax":
                        GetValue("L" + weighting + modifier + "Max", val.Item2, "dB", 1, valueList, overload);
                        break;
                    case "Peak":
                        GetValue("L" + weighting + "Peak", val.Item2, "dB", 1, valueList, overload);
                        break;
                    case "SEL":
                        // SEL is always named LAE whatever FreqWgt says.
                        GetValue("LAE", val.Item2, "dB", 1, valueList, overload);
                        break;
                    case "LeqI":
                        GetValue("L" + weighting + "eqI", val.Item2, "dB", 1, valueList, overload);
                        break;
                    // An Ln and its N may arrive in either order. The first stores its parsed
                    // number in ln under the shared index; the second finds it, emits one group 2
                    // value and removes the entry. The name is weighting, modifier and N, the
                    // value the Ln level: weighting A, modifier F, Ln1 "62.4" and N1 "10" give
                    // "LAF10" = 62.4.
                    case "Ln1":
                    {
                        var tuple = new Tuple<int, float>(1,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 1)
                            {
                                found = true;
                                tuple = t;
                                // Here t holds the N number parsed as a float, so its default
                                // ToString forms the name suffix, for example "10".
                                GetValue("L" + weighting + modifier + t.Item2, val.Item2, "dB", 2, valueList,
                                    overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    case "N1":
                    {
                        // An N of "0" is skipped before anything is stored, so a matching Ln1
                        // stays unused in ln and no value is produced for that index.
                        if (val.Item2 == "0") break;
                        var tuple = new Tuple<int, float>(1,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 1)
                            {
                                found = true;
                                tuple = t;
                                // Here the name uses the N text as written and the value is the
                                // stored Ln level, written back in the internal culture so
                                // GetValue can parse it again.
                                GetValue("L" + weighting + modifier + val.Item2, t.Item2.ToString(Converter.INTERNAL_CULTURE), "dB", 2,
                                    valueList, overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    // Same pairing as Ln1 and N1 under index 2; indexes 3 to 5 below repeat the
                    // pattern with their own keys.
                    case "Ln2":
                    {
                        var tuple = new Tuple<int, float>(2,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 2)
                            {
                                found = true;
                                tuple = t;
                                GetValue("L" + weighting + modifier + t.Item2, val.Item2, "dB", 2, valueList,
                                    overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    case "N2":
                    {
                        if (val.Item2 == "0") break;
                        var tuple = new Tuple<int, float>(2,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 2)
                            {
                                found = true;
                                tuple = t;
                                GetValue("L" + weighting + modifier + val.Item2, t.Item2.ToString(Converter.INTERNAL_CULTURE), "dB", 2,
                                    valueList, overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    case "Ln3":
                    {
                        var tuple = new Tuple<int, float>(3,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 3)
                            {
                                found = true;
                                tuple = t;
                                GetValue("L" + weighting + modifier + t.Item2, val.Item2, "dB", 2, valueList,
                                    overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    case "N3":
                    {
                        if (val.Item2 == "0") break;
                        var tuple = new Tuple<int, float>(3,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 3)
                            {
                                found = true;
                                tuple = t;
                                GetValue("L" + weighting + modifier + val.Item2, t.Item2.ToString(Converter.INTERNAL_CULTURE), "dB", 2,
                                    valueList, overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    case "Ln4":
                    {
                        var tuple = new Tuple<int, float>(4,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 4)
                            {
                                found = true;
                                tuple = t;
                                GetValue("L" + weighting + modifier + t.Item2, val.Item2, "dB", 2, valueList,
                                    overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    case "N4":
                    {
                        if (val.Item2 == "0") break;
                        var tuple = new Tuple<int, float>(4,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 4)
                            {
                                found = true;
                                tuple = t;
                                GetValue("L" + weighting + modifier + val.Item2, t.Item2.ToString(Converter.INTERNAL_CULTURE), "dB", 2,
                                    valueList, overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    case "Ln5":
                    {
                        var tuple = new Tuple<int, float>(5,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 5)
                            {
                                found = true;
                                tuple = t;
                                GetValue("L" + weighting + modifier + t.Item2, val.Item2, "dB", 2, valueList,
                                    overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    case "N5":
                    {
                        if (val.Item2 == "0") break;
                        var tuple = new Tuple<int, float>(5,
                            float.Parse(val.Item2, Converter.INTERNAL_CULTURE));
                        var found = false;
                        foreach (var t in ln)
                            if (t.Item1 == 5)
                            {
                                found = true;
                                tuple = t;
                                GetValue("L" + weighting + modifier + val.Item2, t.Item2.ToString(Converter.INTERNAL_CULTURE), "dB", 2,
                                    valueList, overload);
                                break;
                            }

                        if (found)
                            ln.Remove(tuple);
                        else
                            ln.Add(tuple);
                        break;
                    }
                    case "Ln6":
                        // Ln6 is not paired; it becomes the minimum level in group 1.
                        GetValue("L" + weighting + modifier + "Min", val.Item2, "dB", 1, valueList, overload);
                        break;
                    case "Range":
                        // GetRange turns the code into a band text; this value and the two below
                        // use the AcousticValue constructor without a group, unlike GetValue
                        // results, and bypass the sentinel, duplicate and overload checks.
                        valueList.Add(new AcousticValue("Range", GetRange(val.Item2), "dB"));
                        break;
                    case "CalTo":
                        // A CalTo value creates the "Level" value that AddMeasurement uses to
                        // treat a block as a calibration when RunTime is missing or malformed.
                        valueList.Add(new AcousticValue("Level",
                            Math.Round(float.Parse(val.Item2, Converter.INTERNAL_CULTURE), 1), "dB"));
                        break;
                    case "Offset":
                        valueList.Add(new AcousticValue("Offset",
                            Math.Round(float.Parse(val.Item2, Converter.INTERNAL_CULTURE), 1), "dB"));
                        break;
                    case "AcqDate":
                        basicData.Add(val);
                        break;
                    case "AcqTime":
                        basicData.Add(val);
                        break;
                    case "Type":
                        basicData.Add(val);
                        break;
                    case "Notes":
                        basicData.Add(val);
                        break;
                    case "InstType":
                        instDetails.Add(val);
                        break;
                    case "GUID":
                        instDetails.Add(val);
                        break;
                    case "instSerial":
                        // instSerial feeds both lists under the name Instrument: AddInstrument
                        // uses it as the instrument name and AddMeasurement writes it on every
                        // record.
                        instDetails.Add(new Tuple<string, string>("Instrument", val.Item2));
                        basicData.Add(new Tuple<string, string>("Instrument", val.Item2));
                        break;
                    case "instRecal":
                        // Renamed nextRecal; AddMeasurement parses it as day/month/year.
                        basicData.Add(new Tuple<string, string>("nextRecal", val.Item2));
                        break;
                    case "Location":
                        // The location text is replaced by the string form of whatever
                        // FindCreatePlace returns, so the core is called during parsing, before
                        // anything is stored.
                        basicData.Add(new Tuple<string, string>("Place", core.FindCreatePlace(val.Item2).ToString()));
                        break;
                    case "exposureTime":
                        basicData.Add(val);
                        break;

                    // Octave bands: levels go to group 4 with overload handling and times to group
                    // 5 in seconds, where a time of "0" is skipped.
                    case "OL31":
                        GetValue("31.5Hz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT31":
                        GetValue("31.5Time", val.Item2, "s", 5, valueList);
                        break;
                    case "OL63":
                        GetValue("63Hz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT63":
                        GetValue("63Time", val.Item2, "s", 5, valueList);
                        break;
                    case "OL125":
                        GetValue("125Hz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT125":
                        GetValue("125Time", val.Item2, "s", 5, valueList);
                        break;
                    case "OL250":
                        GetValue("250Hz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT250":
                        GetValue("250Time", val.Item2, "s", 5, valueList);
                        break;
                    case "OL500":
                        GetValue("500Hz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT500":
                        GetValue("500Time", val.Item2, "s", 5, valueList);
                        break;
                    case "OL1000":
                        GetValue("1KHz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT1000":
                        GetValue("1KTime", val.Item2, "s", 5, valueList);
                        break;
                    case "OL2000":
                        GetValue("2KHz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT2000":
                        GetValue("2KTime", val.Item2, "s", 5, valueList);
                        break;
                    case "OL4000":
                        GetValue("4KHz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT4000":
                        GetValue("4KTime", val.Item2, "s", 5, valueList);
                        break;
                    case "OL8000":
                        GetValue("8KHz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT8000":
                        GetValue("8KTime", val.Item2, "s", 5, valueList);
                        break;
                    case "OL16000":
                        GetValue("16KHz", val.Item2, "dB", 4, valueList, overload);
                        break;
                    case "OT16000":
                        GetValue("16KTime", val.Item2, "s", 5, valueList);
                        break;
                    // Overall weighted values of the octave set use groups 6 and 7.
                    case "OLAeq":
                        GetValue("LAeq", val.Item2, "dB", 6, valueList, overload);
                        break;
                    case "OTLAeq":
                        GetValue("LAeqTime", val.Item2, "s", 7, valueList);
                        break;
                    case "OLCeq":
                        GetValue("LCeq", val.Item2, "dB", 6, valueList, overload);
                        break;
                    case "OTLCeq":
                        GetValue("LCeqTime", val.Item2, "s", 7, valueList);
                        break;
                    case "OLZeq":
                        GetValue("LZeq", val.Item2, "dB", 6, valueList, overload);
                        break;
                    case "OTLZeq":
                        GetValue("LZeqTime", val.Item2, "s", 7, valueList);
                        break;
                    // Third-octave bands use group 8 for levels and group 9 for times, with names
                    // ending in 3.
                    case "L25":
                        GetValue("25Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T25":
                        GetValue("25Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L31":
                        GetValue("31.5Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T31":
                        GetValue("31.5Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L40":
                        GetValue("40Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T40":
                        GetValue("40Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L50":
                        GetValue("50Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T50":
                        GetValue("50Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L63":
                        GetValue("63Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T63":
                        GetValue("63Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L80":
                        GetValue("80Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T80":
                        GetValue("80Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L100":
                        GetValue("100Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T100":
                        GetValue("100Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L125":
                        GetValue("125Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T125":
                        GetValue("125Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L250":
                        GetValue("250Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T250":
                        GetValue("250Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L315":
                        GetValue("315Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T315":
                        GetValue("315Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L400":
                        GetValue("400Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T400":
                        GetValue("400Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L500":
                        GetValue("500Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T500":
                        GetValue("500Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L630":
                        GetValue("630Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T630":
                        GetValue("630Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L800":
                        GetValue("800Hz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T800":
                        GetValue("800Time3", val.Item2, "s", 9, valueList);
                        break;
                    case "L1000":
                        GetValue("1KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T1000":
                        GetValue("1KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L1250":
                        GetValue("1.25KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T1250":
                        GetValue("1.25KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L1600":
                        GetValue("1.6KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T1600":
                        GetValue("1.6KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L2000":
                        GetValue("2KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T2000":
                        GetValue("2KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L2500":
                        GetValue("2.5KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T2500":
                        GetValue("2.5KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L3150":
                        GetValue("3.15KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T3150":
                        GetValue("3.15KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L4000":
                        GetValue("4KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T4000":
                        GetValue("4KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L5000":
                        GetValue("5KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T5000":
                        GetValue("5KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L6300":
                        GetValue("6.3KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T6300":
                        GetValue("6.3KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L8000":
                        GetValue("8KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T8000":
                        GetValue("8KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L10000":
                        GetValue("10KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T10000":
                        GetValue("10KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L12500":
                        GetValue("12.5KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T12500":
                        GetValue("12.5KTime3", val.Item2, "s", 9, valueList);
                        break;
                    case "L16000":
                        GetValue("16KHz3", val.Item2, "dB", 8, valueList, overload);
                        break;
                    case "T16000":
                        GetValue("16KTime3", val.Item2, "s", 9, valueList);
                        break;
                    // Groups 10 and 11. OLAeq also produces the name LAeq, and GetValue skips
                    // names already present, so whichever of the two keys comes first in the block
                    // supplies LAeq; the same holds for LCeq and LZeq.
                    case "LAeq":
                        GetValue("LAeq", val.Item2, "dB", 10, valueList, overload);
                        break;
                    case "TLAeq":
                        GetValue("LAeqTime", val.Item2, "s", 11, valueList);
                        break;
                    case "LCeq":
                        GetValue("LCeq", val.Item2, "dB", 10, valueList, overload);
                        break;
                    case "TLCeq":
                        GetValue("LCeqTime", val.Item2, "s", 11, valueList);
                        break;
                    case "LZeq":
                        GetValue("LZeq", val.Item2, "dB", 10, valueList, overload);
                        break;
                    case "TLZeq":
                        GetValue("LZeqTime", val.Item2, "s", 11, valueList);
                        break;
                }

            // The instrument is registered before any record refers to it by name.
            AddInstrument(instDetails, core);

            AddMeasurement(basicData, valueList, core);
        }

        /// <summary>
        /// Adds one rounded value to av unless it is a sentinel or its name already exists. "999"
        /// in dB and "0" in seconds are matched as exact text, so "999.0" or "0.0" pass through.
        /// With overload set, a dB level above 200 loses 200: 215.37 becomes 15.37 and is rounded
        /// to 15.4. Text that does not parse in the internal culture throws FormatException.
        /// </summary>
        private static void GetValue(string name, string value, string type, int group, List<AcousticValue> av,
            bool overload = false)
        {
            if (type == "dB" && value == "999") return;
            if (type == "s" && value == "0") return;
            // The first value for a name wins; later values with the same name are dropped
            // silently.
            if (av.Any(x => x.Name == name)) return;

            var tempVal = float.Parse(value, Converter.INTERNAL_CULTURE);
            // The single & evaluates both sides but gives the same result as && here; seconds are
            // never adjusted.
            if (tempVal > 200 & overload)
                if (type == "dB")
                    tempVal = tempVal - 200;
            av.Add(new AcousticValue(name, Math.Round(tempVal, 1), type, group));
        }

        /// <summary>
        /// Maps range codes 0 to 6 to bands in ten-decibel steps, so 3 gives "40-110". Any other
        /// whole number gives "Invalid", and non-numeric text throws FormatException.
        /// </summary>
        private static string GetRange(string value)
        {
            var retVal = "Invalid";
            switch (Convert.ToInt32(value))
            {
                case 0:
                    retVal = "10-80";
                    break;
                case 1:
                    retVal = "20-90";
                    break;
                case 2:
                    retVal = "30-100";
                    break;
                case 3:
                    retVal = "40-110";
                    break;
                case 4:
                    retVal = "50-120";
                    break;
                case 5:
                    retVal = "60-130";
                    break;
                case 6:
                    retVal = "70-140";
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Registers an instrument only when both an Instrument name (from instSerial) and an
        /// InstType are present. GUID entries pass through the switch without effect, the serial
        /// number argument stays null, and when a key repeats the last value wins.
        /// </summary>
        public void AddInstrument(List<Tuple<string, string>> instDetails, GoldfishCore core)
        {
            string instName = null;
            string instType = null;
            string instSerialNumber = null;

            foreach (var data in instDetails)
                switch (data.Item1)
                {
                    case "Instrument":
                        instName = data.Item2;
                        break;
                    case "InstType":
                        instType = data.Item2;
                        break;
                }

            if (instName != null && instType != null)
                core.AddInstrument(instName, instType, instSerialNumber, false);
        }

        /// <summary>
        /// Turns one block's fields into records: a calibration when RunTime is unusable but a
        /// Level value exists, otherwise up to three measurements split by group id. Nothing is
        /// added when AcqDate lacks three slash-separated parts, or when RunTime lacks three parts
        /// and there is no Level value.
        /// </summary>
        public void AddMeasurement(List<Tuple<string, string>> basicData, List<AcousticValue> valueList, GoldfishCore core)
        {
            var isCalibration = false;
            BasicMeasurement measurement;

            var startTime = new DateTime();
            var endTime = new DateTime();
            var nextRecalTime = new DateTime();
            var runTime = new TimeSpan();

            string instName = "";
            string notes = "";
            string date = "";
            string time = "";
            string runTimeText = "";
            string recalDate = "";
            var leqFile = "";

            // Copy level only values to be added to the main measurement
            var levelOnlyValues = new List<AcousticValue>();
            // Values with GroupId 0 are set aside here so they can be added to the main
            // measurement below.
            foreach (var item in valueList)
            {
                if (item.GroupId == 0)
                    levelOnlyValues.Add(item);
            }

            foreach (var data in basicData)
                switch (data.Item1)
                {
                    case "Notes":
                        notes = data.Item2;
                        break;
                    case "Type":
                        break;
                    case "AcqDate":
                        date = data.Item2;
                        break;
                    case "AcqTime":
                        time = data.Item2;
                        break;
                    case "Instrument":
                        instName = data.Item2;
                        break;
                    case "RunTime":
                        runTimeText = data.Item2;
                        break;
                    case "Place":
                        var locationID = Convert.ToInt32(data.Item2);
                        break;
                    case "nextRecal":
                        recalDate = data.Item2;
                        break;
                    case "LeqFile":
                        // The file is checked again because it is opened later in this method.
                        var leqFileFullName = Path.Combine(path, data.Item2);
                        if (File.Exists(leqFileFullName))
                            leqFile = leqFileFullName;
                        break;
                }

            // parse date
            var dateParts = date.Split('/');
            if (dateParts.Length >= 3)
            {
                // Parts are read as day, month, year. Non-numeric parts throw FormatException and
                // an impossible day or month throws ArgumentOutOfRangeException, either of which
                // ends the whole import.
                var acqDate = new DateTime(int.Parse(dateParts[2]), int.Parse(dateParts[1]), int.Parse(dateParts[0]));
                // parse times
                if (dateParts.Length >= 3)
                {
                    // AcqTime must have hour, minute and second parts, or indexing throws
                    // IndexOutOfRangeException. The TimeSpan carries no milliseconds, and an hour
                    // of 24 or more spills into days, which Hours then drops.
                    var timeParts = time.Split(':');
                    var acqTimeDiff = new TimeSpan(int.Parse(timeParts[0]), int.Parse(timeParts[1]),
                        int.Parse(timeParts[2]));

                    startTime = new DateTime(acqDate.Year, acqDate.Month, acqDate.Day, acqTimeDiff.Hours,
                        acqTimeDiff.Minutes, acqTimeDiff.Seconds, acqTimeDiff.Milliseconds);
                    acqTimeDiff = new TimeSpan(0);
                }
            }
            else
            {
                return;
            }

            // RunTime "h:m:s" gives the end time as start plus duration; a start of 10:00:00 with
            // "01:30:00" ends at 11:30:00.
            dateParts = runTimeText.Split(':');
            if (dateParts.Length >= 3)
            {
                runTime = new TimeSpan(int.Parse(dateParts[0]), int.Parse(dateParts[1]), int.Parse(dateParts[2]));
                endTime = startTime + runTime;
            }
            else
            {
                // Without a usable RunTime, a block survives only as a calibration, which needs
                // the Level value made from CalTo.
                foreach (var valItem in valueList)
                    if (valItem.Name == "Level")
                    {
                        isCalibration = true;
                        break;
                    }

                if (!isCalibration) return;
            }

            // nextRecal is also day/month/year; when it is missing or short, nextRecalTime keeps
            // its default value.
            dateParts = recalDate.Split('/');
            if (dateParts.Length >= 3)
                nextRecalTime = new DateTime(int.Parse(dateParts[2]), int.Parse(dateParts[1]), int.Parse(dateParts[0]));

            if (!isCalibration)
            {
                // Main Measurement
                measurement = new BasicMeasurement();
                measurement.TypeName = "Measurement";
                measurement.Add(new BasicValue("Type", "Basic"));
                measurement.Add(new BasicValue("StartTime", startTime));
                measurement.Add(new BasicValue("EndTime", endTime));
                measurement.Add(new BasicValue("Instrument", instName));
                measurement.Add(new BasicValue("Notes", notes));
                // The main record takes groups 1 and 2 plus the GroupId 0 values collected
                // earlier.
                foreach (var item in valueList)
                    if (item.GroupId == 1 || item.GroupId == 2)
                        measurement.AcousticValues.Add(item);
                foreach (var item in levelOnlyValues)
                    measurement.AcousticValues.Add(item);
                // Only a main record with values is added, and only then is its Leq file imported.
                if (measurement.AcousticValues.Count > 0)
                {
                    measurements.Add(measurement);
                    if (leqFile != "")
                    {
                        var properties = new Hashtable();
                        properties.Add("Instrument", -1);
                        properties.Add("FileName", leqFile);
                        properties.Add("Database", core.MainDatabase);
                        // Each Leq import receives the next counter value as its id and -1 as its
                        // instrument.
                        properties.Add("MeasurementId", nextMeasId++);
                        var leqImporter = new LeqImport();
                        leqImporter.SetupImport(properties);
                        try
                        {
                            // Runs synchronously on the worker thread. A DBException is logged and
                            // the measurement is kept without time history; any other exception
                            // propagates to DoImport's catch and ends the run.
                            leqImporter.DoImport();
                            // Until the measurements are stored, a time history holds the position of its measurement.
                            foreach (var th in leqImporter.measurements)
                                th.MeasurementID = measurements.Count - 1;
                            timeHistory.AddRange(leqImporter.measurements);
                        }
                        catch (DBException e)
                        {
                            SolvoZo.SMS.Error.Logger.Exception(e, "DeafDefy Leq Import");
                        }
                    }
                }

                // SPL and 3rd Band
                measurement = new BasicMeasurement();
                measurement.TypeName = "Measurement";
                measurement.Add(new BasicValue("Type", "Basic"));
                measurement.Add(new BasicValue("StartTime", startTime));
                measurement.Add(new BasicValue("EndTime", endTime));
                measurement.Add(new BasicValue("Instrument", instName));
                measurement.Add(new BasicValue("Notes", notes));
                // The octave set, groups 4 to 7, becomes a second record with the same start and
                // end times.
                foreach (var item in valueList)
                    if (item.GroupId == 4 || item.GroupId == 5 || item.GroupId == 6 || item.GroupId == 7)
                        measurement.AcousticValues.Add(item);
                if (measurement.AcousticValues.Count > 0)
                    measurements.Add(measurement);

                // Summary
                measurement = new BasicMeasurement();
                measurement.TypeName = "Measurement";
                // The summary record carries only the Instrument and LastFactoryCal basic values,
                // no times, and takes groups 8 to 11.
                measurement.Add(new BasicValue("Instrument", instName));
                measurement.Add(new BasicValue("LastFactoryCal", instName));
                foreach (var item in valueList)
                    if (item.GroupId == 8 || item.GroupId == 9 || item.GroupId == 10 || item.GroupId == 11)
                        measurement.AcousticValues.Add(item);
                if (measurement.AcousticValues.Count > 0)
                    measurements.Add(measurement);
            }
            else
            {
                measurement = new BasicMeasurement();
                measurement.TypeName = "Calibration";
                measurement.Add(new BasicValue("Instrument", instName));
                // LastFactoryCal is taken as one year before nextRecal.
                measurement.Add(new BasicValue("LastFactoryCal", nextRecalTime.AddYears(-1)));
                measurement.Add(new BasicValue("Time", startTime));
                // Every collected value, whatever its group, goes onto the calibration record.
                foreach (var item in valueList)
                    measurement.Add(item);
                // The calibration is kept only when it ended up with acoustic values.
                if (measurement.AcousticValues.Count > 0)
                    calibrations.Add(measurement);
            }
        }
    }
}
