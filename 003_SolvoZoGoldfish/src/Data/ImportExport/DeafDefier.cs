/*
 * Imports semicolon-separated measurement exports into the main database: broadband readings,
 * octave and third-octave band spectra, and calibration records. Each public method reads the
 * whole file first, gluing a line that splits into one or two fields onto the last field of the
 * previous record. It then builds a BasicMeasurement for each record from fixed column positions,
 * dropping any record whose parsing throws a FormatException. Only after the reader is closed is
 * core.MainDatabase opened, each kept measurement stored with MeasurementManager.QuickStore, and
 * the connection closed. Broadband import also looks beside the file for a .leq file named after
 * each start time, and imports it after the measurement is stored so the time history can carry
 * the new ID.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections;

using SolvoZo.Betta.Database;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;

namespace SolvoZo.Goldfish.Data.ImportExport
{
    /// <summary>
    /// All members are static and the class keeps no state; each import opens and disposes its own
    /// reader and its own database connection.
    /// </summary>
    public class DeafDefier
    {
        #region nested types

        /// <summary>
        /// Pairs a parsed broadband measurement with the path of its matching .leq file, so the leq
        /// import can wait until the measurement has been stored and has an ID.
        /// </summary>
        class BroadMeasAndLeqFile
        {
            /// <summary>
            /// Set only for records that parsed; records that fail are never added to the list.
            /// </summary>
            public Measurement measurement;
            /// <summary>
            /// Stays null when no .leq file with the expected name exists beside the imported file.
            /// </summary>
            public String leqFile;
        }

        #endregion

        /// <summary>
        /// When skip is true, the first line of the file is dropped before any record is collected.
        /// If the file does not exist nothing is parsed, but the database connection is still
        /// opened and closed.
        /// </summary>
        public static void ImportBroadband(GoldfishCore core, String filename, Boolean skip)
        {
            // read the measurement file,
            // store all the broadband measurements

            // also read any existing leq files,
            // and import/assign these to the broadband measurements.



            List<BroadMeasAndLeqFile> ml = new List<BroadMeasAndLeqFile>();

            if (File.Exists(filename))
            {
                // The reader is closed and disposed only after every record has been turned into a
                // measurement.
                StreamReader sr = File.OpenText(filename);

                //records can span more than 1 line....
                List<String[]> stuff = new List<String[]>();

                while (!sr.EndOfStream)
                {
                    String[] line = sr.ReadLine().Split(new char[] { ';' });

                    // skip is cleared on the first pass, so only one line is ever dropped.
                    if (skip)
                    {
                        skip = false;
                    }
                    else
                        if (line.Length == 1 || line.Length == 2)
                        {
                            //cocktail field
                            String[] last = stuff[stuff.Count - 1];
                            // Only the first field of a continuation line is kept, joined with a
                            // newline, so text after a ';' on a two-field line is lost.
                            last[last.Length - 1] += Environment.NewLine + line[0];
                        }
                        else
                            {
                                // Any other line starts a broadband record: 34 fields when it
                                // ends with ';', 33 when its notes go on over the next lines.
                                stuff.Add(line);
                            }
                }

                foreach (String[] entry in stuff)
                {
                    BroadMeasAndLeqFile blf = new BroadMeasAndLeqFile();
                    BasicMeasurement mr = new BasicMeasurement();
                    mr.TypeName = "Measurement";
                    mr.Add(new BasicValue("Type", "Basic"));

                    Boolean parseFail = false;

                    try
                    {
                        // The date in column 0 and the time of day in column 1 are parsed
                        // separately and added to form the start time.
                        DateTime start = DateTime.Parse(Trim(entry[0])).Add(TimeSpan.Parse(Trim(entry[1])));

                        mr.Add(new BasicValue("StartTime", start));
                        // Column 2 holds the duration, so EndTime is the start plus that span.
                        mr.Add(new BasicValue("EndTime", start.Add(TimeSpan.Parse(Trim(entry[2])))));
                        mr.Add(new BasicValue("RecalDue", DateTime.Parse(Trim(entry[26]))));
                        mr.Add(new BasicValue("Instrument", Trim(entry[27])));

                        // Notes come from column 32, the last field, which is where continuation
                        // lines were appended.
                        mr.Add(new BasicValue("Notes", Trim(entry[32])));
                        String place = Trim(entry[31]);
                        if (place.Length > 0)
                        {
                            mr.Add(new BasicValue("Place", core.FindCreatePlace(place)));
                        }

                        // A one-character value in column 22 is used as it is, and FAST or SLOW in
                        // any case maps to F or S. Any other text leaves the default F.
                        String indicator = "F";
                        String ind_att = Trim(entry[22]);
                        if (ind_att.Length == 1)
                        {
                            indicator = ind_att;
                        }
                        else
                            if (ind_att.ToUpper() == "FAST")
                            {
                                indicator = "F";
                            }
                            else
                                if (ind_att.ToUpper() == "SLOW")
                                {
                                    indicator = "S";
                                }

                        // Column 23 is put into the value names as it stands. With "A" here and
                        // indicator F the names become LAeq and LAFMax.
                        String value = Trim(entry[23]);

                        mr.Add(new AcousticValue("LEPd", Trim(entry[3]), "dB"));
                        mr.Add(new AcousticValue("L" + value + "eq", Trim(entry[4]), "dB"));
                        mr.Add(new AcousticValue("L" + value + indicator + "Max", Trim(entry[5]), "dB"));
                        mr.Add(new AcousticValue("Peak", Trim(entry[6]), "dB"));
                        mr.Add(new AcousticValue("LAE", Trim(entry[7]), "dB"));

                        //for percentiles!
                        for (Int32 j = 10; j <= 18; j += 2)
                        {
                            // Columns 10, 12, 14, 16 and 18 hold levels and the column after each
                            // holds its percentile. With value "A", indicator F and "90" in column
                            // 11, the level in column 10 is stored as LAF90. If conversion throws
                            // ConversionException, only that percentile is left out.
                            try
                            {
                                mr.Add(new AcousticValue("L" + value + indicator + Converter.StringToFloat(Trim(entry[j + 1])).ToString(), Trim(entry[j]), "dB", 1));
                            }
                            catch (ConversionException)
                            {
                            }
                        }

                        mr.Add(new AcousticValue("Lmin", Trim(entry[20]), "dB"));

                        // Only the text before the first space is kept, so "30-110 dB" is stored
                        // as "30-110".
                        mr.Add(new AcousticValue("Range", Trim(entry[25]).Split(new Char[] { ' ' })[0], "dB"));

                        // An Overload value is added only when column 24 reads TRUE in any case;
                        // otherwise there is no Overload entry at all.
                        if (Trim(entry[24]).ToUpper() == "TRUE")
                        {
                            mr.Add(new AcousticValue("Overload", "True", "dB"));
                        }

                        //see if leq file exists!
                        String leqfile = null; ;

                        String folder = Path.GetDirectoryName(filename);
                        // The expected name is the start time as day, month, two-digit year, a
                        // space, then hours, minutes and seconds, plus ".leq", in the folder of
                        // the imported file.
                        leqfile = folder + Path.DirectorySeparatorChar + start.ToString("ddMMyy HHmmss") + ".leq";
                        if (File.Exists(leqfile))
                        {

                            blf.leqFile = leqfile;
                        }

                        // The broadband import is the only one that passes a model, from column
                        // 28; the others pass "Unknown".
                        core.AddInstrument(Trim(entry[27]), Trim(entry[28]), null);
                    }
                    catch (FormatException)
                    {
                        // A bad date, time or duration drops the whole record, but places already
                        // created by FindCreatePlace for it remain.
                        parseFail = true;
                        continue;
                    }

                    if (!parseFail)
                    {
                        blf.measurement = mr;
                        ml.Add(blf);
                    }
                }

                sr.Close();
                sr.Dispose();
            }

            // All parsing is done before this point, so the connection is held only while storing.
            DBConnection dbc = core.MainDatabase;
            dbc.Open();

            foreach (BroadMeasAndLeqFile blf in ml)
            {
                // The third argument is true only here; the octave, third-octave, calibration and
                // time-history stores pass false.
                MeasurementManager.QuickStore(blf.measurement, dbc, true);

                // The ID is read only after QuickStore has stored the measurement, and the leq
                // import and its time histories are tied to it.
                Int32 measid = blf.measurement.MeasurementID;

                //if file exists, import it now!
                if (blf.leqFile != null)
                {
                    // LeqImport takes its settings by these keys. The target measurement ID is
                    // passed in, and the instrument is given as -1.
                    Hashtable ht = new Hashtable();
                    ht.Add("Instrument", -1);
                    ht.Add("FileName", blf.leqFile);
                    ht.Add("Database", dbc);
                    ht.Add("MeasurementId", measid);

                    LeqImport li = new LeqImport();
                    li.SetupImport(ht);
                    li.DoImport();
                    // The import only collects the time history; it is stored with the measurement.
                    foreach (Measurement th in li.measurements)
                    {
                        // Each time history gets the broadband measurement's ID before it is
                        // stored, so both share one ID.
                        th.MeasurementID = measid;
                        MeasurementManager.QuickStore(th, dbc, false);
                    }
                }
            }

            dbc.Close();
            dbc.Dispose();
        }

        /// <summary>
        /// The header, continuation and database handling match the broadband import. The columns
        /// are laid out differently, and no leq files are looked for.
        /// </summary>
        public static void ImportOctave(GoldfishCore core, String filename, Boolean skip)
        {
            // read the measurement file,
            // store all the octave measurements

            List<Measurement> ml = new List<Measurement>();

            if (File.Exists(filename))
            {
                StreamReader sr = File.OpenText(filename);

                //records can span more than 1 line....
                List<String[]> stuff = new List<String[]>();

                while (!sr.EndOfStream)
                {
                    String[] line = sr.ReadLine().Split(new char[] { ';' });

                    if (skip)
                    {
                        skip = false;
                    }
                    else
                        if (line.Length == 1 || line.Length == 2)
                        {
                            //cocktail field
                            String[] last = stuff[stuff.Count - 1];
                            last[last.Length - 1] += Environment.NewLine + line[0];
                        }
                        else
                        {
                            stuff.Add(line);
                        }
                }

                foreach (String[] entry in stuff)
                {
                    BasicMeasurement mr = new BasicMeasurement();
                    mr.TypeName = "Measurement";
                    mr.Add(new BasicValue("Type", "Octave"));

                    Boolean parseFail = false;

                    try
                    {
                        // The date and time are in columns 45 and 46 here, near the end of the
                        // record, and the duration is in column 0.
                        DateTime start = DateTime.Parse(Trim(entry[45])).Add(TimeSpan.Parse(Trim(entry[46])));

                        mr.Add(new BasicValue("StartTime", start));
                        mr.Add(new BasicValue("EndTime", start.Add(TimeSpan.Parse(Trim(entry[0])))));
                        mr.Add(new BasicValue("RecalDue", DateTime.Parse(Trim(entry[43]))));
                        mr.Add(new BasicValue("Instrument", Trim(entry[44])));

                        // Notes come from column 48 and place from column 47, both after the band
                        // data.
                        mr.Add(new BasicValue("Notes", Trim(entry[48])));
                        String place = Trim(entry[47]);
                        if (place.Length > 0)
                        {
                            mr.Add(new BasicValue("Place", core.FindCreatePlace(place)));
                        }

                        //fast values
                        StringBuilder val = new StringBuilder();
                        // Columns 1 to 30 hold ten bands as triplets of fast, slow and impulse.
                        // Starting at 1 and stepping by 3 reads 1, 4, … 28, the ten fast values.
                        for (int j = 1; j <= 28; j += 3)
                        {
                            val.Append(Trim(entry[j]));
                            val.Append(';');
                        }
                        // Removes the trailing ';' left by the loop, so ten values give
                        // "v1;…;v10", matching the ten names in the key.
                        val.Length -= 1;
                        // The fast values are stored under the band names, the slow and impulse values under
                        // the band names with S and I.
                        mr.Add(new AcousticValue("31.5Hz;63Hz;125Hz;250Hz;500Hz;1KHz;2KHz;4KHz;8KHz;16KHz", val.ToString(), "dB"));
                        //slowvalues
                        StringBuilder s_val = new StringBuilder();
                        // Starts one column later than the fast loop, so it reads 2, 5, … 29, the
                        // second value of each triplet.
                        for (int j = 2; j <= 29; j += 3)
                        {
                            s_val.Append(Trim(entry[j]));
                            s_val.Append(';');
                        }
                        s_val.Length -= 1;
                        mr.Add(new AcousticValue("31.5HzS;63HzS;125HzS;250HzS;500HzS;1KHzS;2KHzS;4KHzS;8KHzS;16KHzS", s_val.ToString(), "dB"));
                        //impulsevalues
                        StringBuilder i_val = new StringBuilder();
                        // Starts two columns later, reading 3, 6, … 30, the third value of each
                        // triplet.
                        for (int j = 3; j <= 30; j += 3)
                        {
                            i_val.Append(Trim(entry[j]));
                            i_val.Append(';');
                        }
                        i_val.Length -= 1;
                        mr.Add(new AcousticValue("31.5HzI;63HzI;125HzI;250HzI;500HzI;1KHzI;2KHzI;4KHzI;8KHzI;16KHzI", i_val.ToString(), "dB"));

                        // Range is in column 42 and keeps only its text before the first space, as
                        // in the broadband import.
                        mr.Add(new AcousticValue("Range", Trim(entry[42]).Split(new Char[] { ' ' })[0], "dB"));

                        // The instrument comes from column 44, the same column stored as
                        // Instrument above.
                        core.AddInstrument(Trim(entry[44]), "Unknown", null);
                    }
                    catch (FormatException)
                    {
                        parseFail = true;
                        continue;
                    }

                    if (!parseFail)
                    {
                        ml.Add(mr);
                    }
                }

                sr.Close();
                sr.Dispose();
            }

            DBConnection dbc = core.MainDatabase;
            dbc.Open();

            foreach (Measurement mr in ml)
            {
                MeasurementManager.QuickStore(mr, dbc, false);
            }

            dbc.Close();
            dbc.Dispose();
        }

        /// <summary>
        /// Follows the octave import, but each record holds 31 bands as triplets in columns 1 to
        /// 93. The values are stored as six strings: fast, slow and impulse, each split into bands
        /// below 1 kHz and bands from 1 kHz up.
        /// </summary>
        public static void ImportThirdOctave(GoldfishCore core, String filename, Boolean skip)
        {
            // read the measurement file,
            // store all the third octave measurements

            List<Measurement> ml = new List<Measurement>();

            if (File.Exists(filename))
            {
                StreamReader sr = File.OpenText(filename);

                //records can span more than 1 line....
                List<String[]> stuff = new List<String[]>();

                while (!sr.EndOfStream)
                {
                    String[] line = sr.ReadLine().Split(new char[] { ';' });

                    if (skip)
                    {
                        skip = false;
                    }
                    else
                        if (line.Length == 1 || line.Length == 2)
                        {
                            //cocktail field
                            String[] last = stuff[stuff.Count - 1];
                            last[last.Length - 1] += Environment.NewLine + line[0];
                        }
                        else
                        {
                            stuff.Add(line);
                        }
                }

                foreach (String[] entry in stuff)
                {
                    BasicMeasurement mr = new BasicMeasurement();
                    mr.TypeName = "Measurement";
                    mr.Add(new BasicValue("Type", "Octave"));

                    Boolean parseFail = false;

                    try
                    {
                        // The date and time are in columns 106 and 107, and the duration is again
                        // in column 0.
                        DateTime start = DateTime.Parse(Trim(entry[106])).Add(TimeSpan.Parse(Trim(entry[107])));

                        mr.Add(new BasicValue("StartTime", start));
                        mr.Add(new BasicValue("EndTime", start.Add(TimeSpan.Parse(Trim(entry[0])))));
                        mr.Add(new BasicValue("RecalDue", DateTime.Parse(Trim(entry[104]))));
                        mr.Add(new BasicValue("Instrument", Trim(entry[105])));

                        mr.Add(new BasicValue("Notes", Trim(entry[109])));
                        String place = Trim(entry[108]);
                        if (place.Length > 0)
                        {
                            mr.Add(new BasicValue("Place", core.FindCreatePlace(place)));
                        }

                        //fast values
                        StringBuilder val = new StringBuilder();
                        // Reads columns 1, 4, … 49, the first value of the 17 triplets from 20 Hz
                        // to 800 Hz.
                        for (int j = 1; j <= 49; j += 3)
                        {
                            val.Append(Trim(entry[j]));
                            val.Append(';');
                        }
                        val.Length -= 1;
                        // The fast values are stored under the band names, the slow and impulse values under
                        // the band names with S and I.
                        mr.Add(new AcousticValue("20Hz3;25Hz3;31.5Hz3;40Hz3;50Hz3;63Hz3;80Hz3;100Hz3;125Hz3;160Hz3;200Hz3;250Hz3;315Hz3;400Hz3;500Hz3;630Hz3;800Hz3", val.ToString(), "dB"));
                        //fast values of the bands from 1 kHz
                        StringBuilder s_val = new StringBuilder();
                        // Reads columns 52, 55, … 91 for the 14 bands from 1 kHz up. At 70 (the
                        // 4KHz3 band) and 76 (6.3KHz3) it takes the next column instead, 71 and
                        // 77.
                        for (int j = 52; j <= 91; j += 3)
                        {
                            if (j == 70 || j == 76)
                            {
                                s_val.Append(Trim(entry[j + 1]));
                            }
                            else
                            {
                                s_val.Append(Trim(entry[j]));
                            }
                            s_val.Append(';');
                        }
                        s_val.Length -= 1;
                        mr.Add(new AcousticValue("1KHz3;1.25KHz3;1.6KHz3;2KHz3;2.5KHz3;3.15KHz3;4KHz3;5KHz3;6.3KHz3;8KHz3;10KHz3;12.5KHz3;16KHz3;20KHz3", s_val.ToString(), "dB"));
                        //slowvalues
                        StringBuilder s2_val = new StringBuilder();
                        for (int j = 2; j <= 50; j += 3)
                        {
                            s2_val.Append(Trim(entry[j]));
                            s2_val.Append(';');
                        }
                        s2_val.Length -= 1;
                        mr.Add(new AcousticValue("20Hz3S;25Hz3S;31.5Hz3S;40Hz3S;50Hz3S;63Hz3S;80Hz3S;100Hz3S;125Hz3S;160Hz3S;200Hz3S;250Hz3S;315Hz3S;400Hz3S;500Hz3S;630Hz3S;800Hz3S", s2_val.ToString(), "dB"));
                        //slow values of the bands from 1 kHz
                        StringBuilder i_val = new StringBuilder();
                        // Reads columns 53, 56, … 92. At 71 and 77 it takes the column before, 70
                        // and 76, so for 4KHz3 and 6.3KHz3 this string and the one above hold each
                        // other's columns.
                        for (int j = 53; j <= 92; j += 3)
                        {
                            if (j == 71 || j == 77)
                            {
                                i_val.Append(Trim(entry[j - 1]));
                            }
                            else
                            {
                                i_val.Append(Trim(entry[j]));
                            }
                            i_val.Append(';');
                        }
                        i_val.Length -= 1;
                        mr.Add(new AcousticValue("1KHz3S;1.25KHz3S;1.6KHz3S;2KHz3S;2.5KHz3S;3.15KHz3S;4KHz3S;5KHz3S;6.3KHz3S;8KHz3S;10KHz3S;12.5KHz3S;16KHz3S;20KHz3S", i_val.ToString(), "dB"));
                        //impulsevalues
                        StringBuilder i2_val = new StringBuilder();
                        // Reads columns 3, 6, … 51, the third value of each of the 17 lower
                        // triplets.
                        for (int j = 3; j <= 51; j += 3)
                        {
                            i2_val.Append(Trim(entry[j]));
                            i2_val.Append(';');
                        }
                        i2_val.Length -= 1;
                        mr.Add(new AcousticValue("20Hz3I;25Hz3I;31.5Hz3I;40Hz3I;50Hz3I;63Hz3I;80Hz3I;100Hz3I;125Hz3I;160Hz3I;200Hz3I;250Hz3I;315Hz3I;400Hz3I;500Hz3I;630Hz3I;800Hz3I", i2_val.ToString(), "dB"));
                        StringBuilder i3_val = new StringBuilder();
                        // Reads columns 54, 57, … 93, the third value of each of the 14 upper
                        // triplets, with no columns exchanged.
                        for (int j = 54; j <= 93; j += 3)
                        {
                            i3_val.Append(Trim(entry[j]));
                            i3_val.Append(';');
                        }
                        i3_val.Length -= 1;
                        mr.Add(new AcousticValue("1KHz3I;1.25KHz3I;1.6KHz3I;2KHz3I;2.5KHz3I;3.15KHz3I;4KHz3I;5KHz3I;6.3KHz3I;8KHz3I;10KHz3I;12.5KHz3I;16KHz3I;20KHz3I", i3_val.ToString(), "dB"));

                        // Range is in column 103. The recalibration date, instrument, place and
                        // notes follow in columns 104, 105, 108 and 109.
                        mr.Add(new AcousticValue("Range", Trim(entry[103]).Split(new Char[] { ' ' })[0], "dB"));

                        core.AddInstrument(Trim(entry[105]), "Unknown", null);
                    }
                    catch (FormatException)
                    {
                        parseFail = true;
                        continue;
                    }

                    if (!parseFail)
                    {
                        ml.Add(mr);
                    }
                }

                sr.Close();
                sr.Dispose();
            }

            DBConnection dbc = core.MainDatabase;
            dbc.Open();

            foreach (Measurement mr in ml)
            {
                MeasurementManager.QuickStore(mr, dbc, false);
            }

            dbc.Close();
            dbc.Dispose();
        }


        /// <summary>
        /// Header, continuation and database handling match the other imports, but each record is a
        /// calibration check rather than a measurement.
        /// </summary>
        public static void ImportCalibrations(GoldfishCore core, String filename, Boolean skip)
        {
            List<Measurement> ml = new List<Measurement>();

            if (File.Exists(filename))
            {
                StreamReader sr = File.OpenText(filename);

                //records can span more than 1 line....
                List<String[]> stuff = new List<String[]>();

                while (!sr.EndOfStream)
                {
                    String[] line = sr.ReadLine().Split(new char[] { ';' });

                    if (skip)
                    {
                        skip = false;
                    }
                    else
                        if (line.Length == 1 || line.Length == 2)
                        {
                            //cocktail field
                            String[] last = stuff[stuff.Count - 1];
                            last[last.Length - 1] += Environment.NewLine + line[0];
                        }
                        else
                        {
                            stuff.Add(line);
                        }
                }

                foreach (String[] entry in stuff)
                {
                    BasicMeasurement mr = new BasicMeasurement();
                    // Stored as "Calibration" and given no "Type" value, unlike the measurement
                    // imports.
                    mr.TypeName = "Calibration";

                    Boolean parseFail = false;

                    try
                    {
                        // The date in column 4 and the time in column 5 give a single Time. A
                        // calibration has no duration and so no EndTime.
                        DateTime date = DateTime.Parse(Trim(entry[4])).Add(TimeSpan.Parse(Trim(entry[5])));

                        mr.Add(new BasicValue("Time", date));
                        // In this layout the recalibration date is the first column.
                        mr.Add(new BasicValue("RecalDue", DateTime.Parse(Trim(entry[0]))));
                        mr.Add(new BasicValue("Instrument", Trim(entry[1])));

                        mr.Add(new BasicValue("Notes", Trim(entry[7])));
                        String place = Trim(entry[6]);
                        if (place.Length > 0)
                        {
                            mr.Add(new BasicValue("Place", core.FindCreatePlace(place)));
                        }

                        // The calibrator level and the instrument offset are in columns 2 and 3,
                        // both stored in dB.
                        mr.Add(new AcousticValue("Level", Trim(entry[2]), "dB"));
                        mr.Add(new AcousticValue("Offset", Trim(entry[3]), "dB"));

                        core.AddInstrument(Trim(entry[1]), "Unknown", null);
                    }
                    catch (FormatException)
                    {
                        parseFail = true;
                        continue;
                    }

                    if (!parseFail)
                    {
                        ml.Add(mr);
                    }
                }

                sr.Close();
                sr.Dispose();
            }

            DBConnection dbc = core.MainDatabase;
            dbc.Open();

            foreach (Measurement mr in ml)
            {
                MeasurementManager.QuickStore(mr, dbc, false);
            }

            dbc.Close();
            dbc.Dispose();
        }

        /// <summary>
        /// Quotes are removed first and whitespace second, so quotes come off only when they are
        /// the outermost characters. A value like ' "5" ' keeps its quotes after the spaces are
        /// trimmed.
        /// </summary>
        private static String Trim(String value)
        {
            return value.Trim(new char[] { '"', '\'' }).Trim();
        }
    }
}
