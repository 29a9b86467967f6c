/*
 * Keeps the core's instrument lists in step with the database and a remote lookup service, and
 * reads the stored time histories, audio snippets and calibrations of measurements. Reads open a
 * fresh read-only connection from MainDatabaseReadOnly and writes a fresh one from MainDatabase,
 * and each method closes its connection before returning. Database exceptions are mostly logged or
 * swallowed, so callers get empty lists or defaults rather than errors. CheckRemoteInstruments
 * merges allInstruments, remoteInstruments and linkedInstruments into one lookup and writes the
 * results back into remoteInstruments. Disconnecting an instrument can trigger that remote search
 * again.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Data;
using SolvoZo.SMS;
using Error = SolvoZo.SMS.Error;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;
using System.Xml.Serialization;


namespace SolvoZo.Goldfish
{
    public partial class GoldfishCore : Core
    {
        /// <summary>
        /// Rebuilds remoteInstruments: drops entries that can be reached locally, queries ODLookup
        /// for every serial still needing an address, then updates or appends the results.
        /// Instruments flagged remote but absent from remoteInstruments are collected in
        /// removeInstruments, and local instruments whose serial already appears remotely are
        /// collected in localInstruments.
        /// </summary>
        private void CheckRemoteInstruments()
        {
            List<GoldfishInstrument> removeInstruments = new List<GoldfishInstrument>();
            List<GoldfishInstrument> localInstruments = new List<GoldfishInstrument>();
            foreach (var pair in allInstruments)
            {
                if (pair.Value.remote)
                {
                    //instruments marked as remote that are not in the remote list still need looking up
                    if (!remoteInstruments.Any(x => x.serial == pair.Value.serial))
                        removeInstruments.Add(pair.Value);
                }
                else
                {
                    //check to see if this local instrument is in the remote instrument list
                    foreach (var i in remoteInstruments)
                    {
                        if (i.serial == pair.Value.serial)
                        {
                            localInstruments.Add(pair.Value);
                            break;
                        }
                    }
                }
            }

            //remove local instruments that match (we can connect to these directly, and dont want to show as remote)
            foreach (GoldfishInstrument i in localInstruments)
                remoteInstruments.RemoveAll(ri => ri.serial == i.serial);

            //build a list of instruments that are marked as remote but are not in the remote list, we need to look up ip addresses for
            //these still
            List<RemoteInstrument> lookup = new List<RemoteInstrument>();
            // These entries carry only serial and cpuId; type is copied back from the
            // GoldfishInstrument when a result returns.
            foreach (var i in removeInstruments)
                lookup.Add(new RemoteInstrument(i.serial, i.cpuId));

            //add the remote instruments, local instruments found above have already been removed
            foreach (var i in remoteInstruments)
                lookup.Add(i);

            //add linked instruments that are not already in either list
            if (linkedInstruments != null)
                foreach (var i in linkedInstruments)
                    if (!remoteInstruments.Any(x => x.serial == i) && !removeInstruments.Any(x => x.serial == i))
                        lookup.Add(new RemoteInstrument(i, null));

            // ODLookup is only called when there is at least one serial to resolve.
            if (lookup.Count > 0)
            {
                foreach (var i in ODLookup(lookup))
                {
                    // An instrument already in remoteInstruments is updated in place, so
                    // references held by callers see the new addresses and key.
                    RemoteInstrument match = remoteInstruments.FirstOrDefault(x => x.serial == i.serial);
                    if (match != null)
                    {
                        match.ipAddress = i.ipAddress;
                        match.ipAddress2 = i.ipAddress2;
                        match.authKey = i.authKey;
                        match.LastUpdated = i.LastUpdated;
                    }
                    else
                    {
                        // A result not already known is dropped if its LastUpdated is more than 10
                        // days old; for example, one updated 12 days ago is skipped and never
                        // added.
                        if (DateTime.Now.Subtract(i.LastUpdated).TotalDays > 10)
                            continue;

                        //cpuid and type came from the local list
                        var gi = removeInstruments.FirstOrDefault(x => x.serial == i.serial);
                        if (gi != null)
                        {
                            i.cpuId = gi.cpuId;
                            i.type = gi.type;
                            remoteInstruments.Add(i);
                        }
                        else
                        {
                            remoteInstruments.Add(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point for a remote search; Disconnect calls it after removing an instrument
        /// unless told not to.
        /// </summary>
        public void ForceRemoteSearch()
        {
            CheckRemoteInstruments();
        }

        
        /// <summary>
        /// Returns a new array, so the caller can iterate it while instruments are connected or
        /// disconnected.
        /// </summary>
        public override SLM[] ConnectedInstrumentsList
        {
            get { return connectedInstruments.ToArray(); }
        }

        /// <summary>
        /// New array copy of remoteInstruments, which CheckRemoteInstruments rebuilds in place.
        /// </summary>
        public RemoteInstrument[] RemoteInstrumentsList
        {
            get { return remoteInstruments.ToArray(); }
        }

        /// <summary>
        /// Returns an empty string for a serial not in allInstruments, instead of throwing.
        /// </summary>
        public string GetInstrumentType(string serial)
        {
            if (allInstruments.ContainsKey(serial))
                return (allInstruments[serial].type);
            else
                return "";
        }

        /// <summary>
        /// Same query as the full overload, with the parameter data thrown away.
        /// </summary>
        public override IList<Tuple<DateTime, IList<float>>> GetTimeHistory(MeasurementBase meas, string type, out double sampleRate, IList<Marker> markers)
        {
            string param;
            return GetTimeHistory((GoldfishMeasurement)meas, type, out sampleRate, markers, out param);
        }

        /// <summary>
        /// The cast throws InvalidCastException if meas is not a GoldfishMeasurement.
        /// </summary>
        public override IList<Tuple<DateTime, IList<float>>> GetTimeHistory(MeasurementBase meas, string type, out double sampleRate, IList<Marker> markers, out string parameterData)
        {
            return GetTimeHistory((GoldfishMeasurement)meas, type, out sampleRate, markers, out parameterData); 
        }

        /// <summary>
        /// Returns one (start time, levels) pair per stored time-history row of the given name,
        /// leaving out octave-band rows; levels are decoded by ConvertTimeHistoryData, which also
        /// receives the markers list. parameterData and sampleRate come from the last row read, and
        /// they keep their defaults "TimeHistory" and 1 when no row is found.
        /// </summary>
        public IList<Tuple<DateTime, IList<float>>> GetTimeHistory(GoldfishMeasurement meas, string type, out double sampleRate, IList<Marker> markers, out string parameterData)
        {
            List<Tuple<DateTime, IList<float>>> results = new List<Tuple<DateTime, IList<float>>>();
            sampleRate = 1;
            parameterData = "TimeHistory";

            DBConnection con = MainDatabaseReadOnly;
            try
            {
                con.Open();
                DBCommand command = new DBCommand();
                // The LIKE pattern '%octave%' leaves out rows whose ParameterData mentions octave;
                // GetAvailableOctaveTimeHistory lists those rows instead.
                command.CommandText = "SELECT StartTime, EndTime, Data, Name, Units, ParameterData, ID, StorageRate FROM TimeHistory WHERE Measurement = @Measurement AND Name = @Name AND NOT(ParameterData LIKE @Param)";
                command.AddParameter("@Measurement", meas.Id);
                command.AddParameter("@Name", type);
                command.AddParameter("@Param", "%octave%");
                
                DBReader result = con.ExecuteReader(command);
                while (result.Read())  
                {
                    DateTime startTime = result.GetDateTime(0);
                    DateTime endTime = result.GetDateTime(1);
                    string name = result.GetString(3) + " (" + result.GetString(4) + ")";
                    parameterData = result.GetString(5);
                    try
                    {
                        // sampleRate is 1000 divided by StorageRate, so a StorageRate of 100 gives
                        // 10 and one of 1000 gives 1. A NullReferenceException while reading it
                        // leaves the previous value.
                        sampleRate = 1000f / result.GetFloat(7);
                    }
                    catch (NullReferenceException) { }

                    byte[] data = (byte[])result[2];
                    IList<float> levels = new List<float>();
                    // sampleRate is set before this call, so each row is decoded at its own stored
                    // rate.
                    ConvertTimeHistoryData(data, parameterData, levels, markers, startTime, sampleRate);
                    results.Add(Tuple.Create(startTime, levels));
                }
                result.Close();
                result.Dispose();
            }
            catch (DBException e)
            {
                Error.Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                con.Close();
                con.Dispose();
            }
            // A zero or negative rate is reset to 1 so callers can always divide by it.
            if (sampleRate <= 0)
                sampleRate = 1;

            // When exactly two LAeq rows share a start time, only the first is kept; with three or
            // more rows nothing is removed.
            if (type == "LAeq" && results.Count == 2 && results[0].Item1 == results[1].Item1) results.RemoveAt(1);
            return results;
        }

        /// <summary>
        /// Runs the GetTimeHistory query but reads only ParameterData from the first matching row,
        /// returning "TimeHistory" when there is none or the query fails.
        /// </summary>
        public string GetTimeHistoryParameters(GoldfishMeasurement meas, string type)
        {
            string parameterData = "TimeHistory";
            DBConnection con = MainDatabaseReadOnly;
            try
            {
                con.Open();
                DBCommand command = new DBCommand();
                command.CommandText = "SELECT StartTime, EndTime, Data, Name, Units, ParameterData, ID, StorageRate FROM TimeHistory WHERE Measurement = @Measurement AND Name = @Name AND NOT(ParameterData LIKE @Param)";
                command.AddParameter("@Measurement", meas.Id);
                command.AddParameter("@Name", type);
                command.AddParameter("@Param", "%octave%");

                DBReader result = con.ExecuteReader(command);
                if (result.Read())
                    parameterData = result.GetString(5);

                result.Close();
                result.Dispose();
            }
            catch (DBException e)
            {
                Error.Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                con.Close();
                con.Dispose();
            }
            return parameterData;
        }

        /// <summary>
        /// Treats any level of 256 or more as carrying an overload flag: it subtracts 256 in place
        /// and returns one marker per run of flagged samples. Sample i is at refTime plus i /
        /// samplesPerSec seconds. For example, levels [80, 300, 310, 90] at 1 sample per second
        /// become [80, 44, 54, 90], with one marker from refTime+1s to refTime+3s.
        /// </summary>
        public static List<Marker> CheckOverload(ref IList<float> octLevels, DateTime refTime, double samplesPerSec)
        {
            List<Marker> markers = new List<Marker>();
            Marker current = null;
            for (int i = 0; i < octLevels.Count; i++)
            {
                if (octLevels[i] >= 256)
                {
                    octLevels[i] = octLevels[i] - 256;
                    if (current == null)
                    {
                        current = new Marker();
                        current.Start = refTime.AddSeconds(i / samplesPerSec);
                        current.Name = Squid.Languages.Language.Overload;
                        current.MarkerType = Marker.Type.Time;
                        current.Colour = System.Drawing.Color.FromArgb(140, System.Drawing.Color.Red);
                    }
                }
                else
                {
                    // A run ends at the first unflagged sample, so the marker's End is that
                    // sample's time and not the time of the last flagged one.
                    if (current != null)
                    {
                        current.End = refTime.AddSeconds(i / samplesPerSec);
                        markers.Add(current);
                        current = null;
                    }
                }
            }
            // A run still open at the end of the data is closed at the time of the last sample,
            // Count-1.
            if (current != null)
            {
                current.End = refTime.AddSeconds((octLevels.Count - 1d) / samplesPerSec);
                markers.Add(current);
            }
            return markers;
        }

        /// <summary>
        /// Repeats each value so the series is at the required rate. steps is the number of extra
        /// copies per value, truncated to an integer: actual 1 and required 4 give steps 3, so each
        /// value appears 4 times; actual 3 and required 4 give steps 0 and an unchanged copy. A
        /// required rate below the actual one makes steps negative, and the capacity passed to List
        /// then throws ArgumentOutOfRangeException.
        /// </summary>
        public static float[] PadTimeHistory(float[] values, float actualSamplesPerSec, float requiredSamplesPerSec)
        {
            int steps = (int)((requiredSamplesPerSec - actualSamplesPerSec) / actualSamplesPerSec);
            List<float> newSet = new List<float>(values.Length * steps);
            foreach (float f in values)
            {
                newSet.Add(f);
                for (int i = 0; i < steps; i++)
                    newSet.Add(f);
            }
            return newSet.ToArray();
        }

        /// <summary>
        /// Same query as the four-argument overload, with the LeqT1 and LeqT2 parameter data thrown
        /// away.
        /// </summary>
        public override IList<string> GetAvailableTimeHistory(MeasurementBase measurement, out double sampleRate)
        {
            string leqt1, leqt2;
            return GetAvailableTimeHistory(measurement, out sampleRate, out leqt1, out leqt2);
        }
        /// <summary>
        /// Lists the time histories of every measurement in the group, keyed by measurement ID,
        /// each entry paired with its own rate (1000 / StorageRate). Octave rows are named
        /// "Name,ParameterData" and other rows by Name only. Unlike the per-measurement methods, a
        /// rate that cannot be read stays 0 and is not reset to 1.
        /// </summary>
        public IDictionary<int, IList<Tuple<string, double>>> GetAvailbleTimeHistoryViaGroup(int groupId, out string leqt1ParamData, out string leqt2ParamData)
        {
            Dictionary<int, IList<Tuple<string, double>>> names = new Dictionary<int, IList<Tuple<string, double>>>();
            leqt1ParamData = null;
            leqt2ParamData = null;
            DBConnection con = MainDatabaseReadOnly;
            try
            {
                con.Open();
                // The DISTINCT also covers ParameterData and StorageRate, so one name can show up
                // more than once for a measurement if those columns differ.
                DBCommand command = new DBCommand("SELECT DISTINCT Measurement, Name, ParameterData, StorageRate FROM TimeHistory WHERE Measurement IN(SELECT DISTINCT Measurement FROM GroupLink WHERE GroupID = @Group)");
                command.AddParameter("@Group", groupId);
                using (DBReader result = con.ExecuteReader(command))
                {
                    
                    while (result.Read())
                    {
                        int mid = result.GetInt(0);
                        string name = result.GetString(1);
                        string paramdata = result.GetString(2);
                        double sampleRate = 0;
                        try
                        {
                            sampleRate = 1000f / result.GetFloat(3);
                        }
                        catch (NullReferenceException) { }

                        if (!names.ContainsKey(mid))
                            names.Add(mid, new List<Tuple<string, double>>());
                        if (paramdata.Contains("octave"))
                            names[mid].Add(Tuple.Create(name + "," + paramdata, sampleRate));
                        else
                        {
                            names[mid].Add(Tuple.Create(name, sampleRate));
                            // The LeqT parameter data is shared across the whole group, so a later
                            // measurement's row overwrites an earlier one.
                            if (name == "LeqT1")
                                leqt1ParamData = paramdata;
                            else if (name == "LeqT2")
                                leqt2ParamData = paramdata;
                        }
                    }
                }
            }
            catch (DBException e)
            {
                Error.Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                con.Close();
                con.Dispose();
            }
            return names;
        }

        /// <summary>
        /// Returns the distinct names of the measurement's non-octave time histories. It also gives
        /// the parameter data of the LeqT1 and LeqT2 rows and a single sample rate.
        /// </summary>
        public override IList<String> GetAvailableTimeHistory(MeasurementBase measurement, out double sampleRate, out string leqt1ParamData, out string leqt2ParamData)
        {
            GoldfishMeasurement meas = (GoldfishMeasurement)measurement;
            List<String> names = new List<String>();
            leqt1ParamData = null;
            leqt2ParamData = null;
            sampleRate = 0; //default 0 because we will search amongst all time histories and the sampling rate will be
                            //unknown if all available names have octave parameter data - which is to say the sampling rate is not shared
                            //and cannot be worked out in these cases
                            //-if sampling rate is 0, we will default to 1 later if no results were found to have information about it.
            DBConnection con = MainDatabaseReadOnly;
            try
            {
                con.Open();
                DBCommand command = new DBCommand();
                command.CommandText = "SELECT DISTINCT Name, ParameterData, StorageRate FROM TimeHistory WHERE Measurement = @Measurement";
                command.AddParameter("@Measurement", meas.Id);
                DBReader result = con.ExecuteReader(command);
                
                // Only rows without "octave" in ParameterData are used here; the rest go to
                // GetAvailableOctaveTimeHistory.
                while (result.Read())
                {
                    string otherparams = result.GetString(1);
                    if (!otherparams.Contains("octave"))
                    {
                        string name = result.GetString(0);
                        names.Add(name);
                        if (name == "LeqT1")
                            leqt1ParamData = otherparams;
                        if (name == "LeqT2")
                            leqt2ParamData = otherparams;
                        // The first non-octave row with a readable StorageRate fixes the rate, and
                        // later rows cannot change it.
                        if (sampleRate == 0)
                        {
                            try
                            {
                                sampleRate = 1000f / result.GetFloat(2);
                            }
                            catch (NullReferenceException) { }
                        }
                    }
                }
                result.Close();
                result.Dispose();
            }
            catch (DBException e)
            {
                Error.Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                con.Close();
                con.Dispose();
            }
            if (sampleRate <= 0)
                sampleRate = 1;
            // Distinct is needed because the query is distinct over Name, ParameterData and
            // StorageRate, so one name can come back on several rows.
            return names.Distinct().ToList();
        }

        /// <summary>
        /// Counterpart of GetAvailableTimeHistory for octave-band rows. It returns each as
        /// "Name,ParameterData" so the band settings stay with the name, and the rate comes from
        /// the first octave row with a readable StorageRate.
        /// </summary>
        public override IList<string> GetAvailableOctaveTimeHistory(MeasurementBase measurement, out double sampleRate)
        {
            GoldfishMeasurement meas = (GoldfishMeasurement)measurement;
            List<String> names = new List<String>();
            sampleRate = 0; //default 0 because we will search amongst all time histories and the sampling rate will be
                            //unknown if all available names have octave parameter data - which is to say the sampling rate is not shared
                            //and cannot be worked out in these cases
                            //-if sampling rate is 0, we will default to 1 later if no results were found to have information about it.
            DBConnection con = MainDatabaseReadOnly;
            try
            {
                con.Open();
                DBCommand command = new DBCommand();
                command.CommandText = "SELECT DISTINCT Name, ParameterData, StorageRate FROM TimeHistory WHERE Measurement = @Measurement";
                command.AddParameter("@Measurement", meas.Id);
                DBReader result = con.ExecuteReader(command);
                while (result.Read())
                {
                    string otherparams = result.GetString(1);
                    if (otherparams.Contains("octave"))
                    {
                        names.Add(result.GetString(0) + "," + otherparams);
                        if (sampleRate == 0)
                        {
                            try
                            {
                                sampleRate = 1000f / result.GetFloat(2);
                            }
                            catch (NullReferenceException) { }
                        }
                    }
                }
                result.Close();
                result.Dispose();
            }
            catch (DBException e)
            {
                Error.Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                con.Close();
                con.Dispose();
            }
            if (sampleRate <= 0)
                sampleRate = 1;
            return names.Distinct().ToList();
        }

        /// <summary>
        /// Builds an AudioSnippet for each Audio row of the measurement, with the stored path cut
        /// down to its file name. A thumbnail is attached only if the Thumbnail column holds bytes
        /// that decode to an AudioThumbnail with a value.
        /// </summary>
        public IList<AudioSnippet> GetAudioSnippets(GoldfishMeasurement meas)
        {
            List<AudioSnippet> snippets = new List<AudioSnippet>();
            DBConnection con = MainDatabaseReadOnly;
            try
            {
                con.Open();
                DBCommand command = new DBCommand();
                command.CommandText = "SELECT StartTime, EndTime, FileName, ID, Thumbnail, BitDepth, SampleRate FROM Audio WHERE Measurement = @Measurement";
                command.AddParameter("@Measurement", meas.Id);
                DBReader result = con.ExecuteReader(command);
                while (result.Read())
                {
                    AudioSnippet snippet = new AudioSnippet();
                    snippet.StartTime = result.GetDateTime(0);
                    snippet.EndTime = result.GetDateTime(1);
                    snippet.FileName = Path.GetFileName(result.GetString(2));
                    snippet.Id = result.GetInt(3);
                    snippet.BitsPerSample = result.GetInt(5);
                    snippet.SampleRate = result.GetInt(6);
                    // The Thumbnail column may be null or of another type, so it is only decoded
                    // when it is a byte array.
                    var obj = result[4];
                    if (obj != null && obj is byte[])
                    {
                        AudioThumbnail t = null;
                        // The stored thumbnail is GZip-compressed binary serialization, read
                        // through AudioThumbnail's own DeserializationBinder. Only DBException is
                        // caught, so a corrupt blob raises its exception to the caller.
                        using (GZipStream decompressionStream = new GZipStream(new MemoryStream((byte[])obj), System.IO.Compression.CompressionMode.Decompress))
                        {
                            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            bf.Binder = new AudioThumbnail.DeserializationBinder();
                            t = (AudioThumbnail)bf.Deserialize(decompressionStream);
                        }
                        if (t != null && t.value != null)
                        {
                            snippet.Thumbnail = t;
                            // IsCached marks snippets that already have a thumbnail.
                            snippet.IsCached = true;
                        }
                    }
                    snippets.Add(snippet);
                }
                result.Close();
                result.Dispose();
            }
            catch (DBException e)
            {
                Error.Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                con.Close();
                con.Dispose();
            }
            return snippets;
        }

        public void Connect(int id)
        {

        }

        /// <summary>
        /// Works on a copy because Disconnect(c, false) removes each instrument from
        /// connectedInstruments during the loop. Passing false skips the remote search for each
        /// instrument, and none runs afterwards either.
        /// </summary>
        public override void Disconnect()
        {
            var instruments = connectedInstruments.ToList();
            foreach (var c in instruments)
            {
                Disconnect(c, false);
            }

        }

        /// <summary>
        /// Disconnects the instrument itself first, then removes it from connectedInstruments and
        /// from every container. Containers left with no used slots are removed and dropped from
        /// InstrumentContainers. An ArgumentException during this cleanup is ignored, and the
        /// remote search then runs by default.
        /// </summary>
        public override void Disconnect(SLM instrument, bool refeshRemote = true)
        {
            instrument.Disconnect();
            try
            {
                connectedInstruments.Remove(instrument);
                // Iterates a copy because empty containers are removed from InstrumentContainers
                // inside the loop.
                foreach(var container in InstrumentContainers.ToList())
                {
                    container.RemoveInstrument(instrument);
                    if (container.UsedSlotCount == 0)
                    {
                        container.Remove();
                        InstrumentContainers.Remove(container);
                    }
                }
                
            }
            catch (ArgumentException)
            {

            }

            if(refeshRemote)
                ForceRemoteSearch();
        }

        /// <summary>
        /// Runs a non-query command on the writable database and returns the value from Execute.
        /// Nothing is caught here, so database errors go to the caller.
        /// </summary>
        public int ExecuteQuery(DBCommand command)
        {
            DBConnection con = MainDatabase;
            con.Open();
            int ret = con.Execute(command);
            con.Close();
            con.Dispose();
            return ret;
        }

        /// <summary>
        /// Loads calibrations whose time falls between start and end, ordered by time. The join
        /// gives one row per CalibrationValue, and rows are folded into one Calibration per
        /// Calibration.ID. Any DBException is swallowed and the calibrations built so far are
        /// returned.
        /// </summary>
        public IList<Calibration> LoadCalibrations(DateTime start, DateTime end)
        {
            DBConnection con = MainDatabaseReadOnly;
            List<Calibration> calibrations = new List<Calibration>();
            try
            {
                con.Open();
                DBCommand command = new DBCommand();
                command.CommandText = "SELECT Instrument, [Time], Notes, Place, Name, Value, Calibration.ID FROM Calibration INNER JOIN CalibrationValue ON Calibration.ID = CalibrationValue.Measurement WHERE [Time] BETWEEN @Start AND @End";
                command.CommandText += " ORDER BY [Time]";
                command.AddParameter("@Start", start);
                command.AddParameter("@End", end);
                DBReader result = con.ExecuteReader(command);
                // An Id of 0 marks a Calibration not yet filled. A row with a different ID saves
                // the current object and starts a new one, so the rows of one calibration must
                // arrive one after another.
                Calibration c = new Calibration();
                while (result.Read())
                {
                    if (c.Id != result.GetInt(6) && c.Id != 0)
                    {
                        calibrations.Add(c);
                        c = new Calibration();
                    }
                    // Header fields are taken from the first row of each calibration only, because
                    // the same columns repeat on its other rows.
                    if (c.Instrument == null)
                    {
                        c.Instrument = result.GetString(0);
                        c.Time = result.GetDateTime(1);
                        c.Notes = result.GetString(2);
                        c.Place = FindPlace(result.GetInt(3));
                        c.Id = result.GetInt(6);
                    }
                    if (result.GetString(4) == "Level")
                    {
                        c.Level = result.GetFloat(5);
                    }
                    else if (result.GetString(4) == "Offset")
                    {
                        // Offset is rounded to two decimals, so 1.237 is stored as 1.24; Level is
                        // kept as read.
                        c.Offset = (float)Math.Round(result.GetFloat(5), 2);
                    }
                }
                // Saves the last calibration, which the loop only adds when a new ID follows it;
                // with no rows, Id is still 0 and nothing is added.
                if (c.Id != 0)
                {
                    calibrations.Add(c);
                }
                result.Close();
                result.Dispose();
                con.Close();
                con.Dispose();
            }
            catch (DBException)
            {
                
            }
            return calibrations;
        }

        /// <summary>
        /// Stores a new serial in allInstruments and in the Instrument table as not remote. For a
        /// known serial, it updates either the type or the cpuId, never both in one call. The type
        /// branch wins when both differ, and type "Unknown" or a null cpuId never replaces a stored
        /// value. Database errors are ignored, so the in-memory record can differ from the table.
        /// </summary>
        public override void AddInstrument(string serial, string type, string cpuId = null, bool register = false)
        {
            if (!allInstruments.ContainsKey(serial))
            {
                allInstruments.Add(serial, new GoldfishInstrument(serial, type, false, cpuId));
                DBCommand query = new DBCommand("INSERT INTO Instrument (Serial, Type, Remote, CpuId) VALUES (@Serial, @Type, false, @CpuId)");
                query.AddParameter("@Serial", serial);
                query.AddParameter("@Type", type);
                query.AddParameter("@CpuId", cpuId);
                DBConnection con = MainDatabase;
                try
                {
                    con.Open();
                    con.Execute(query);
                }
                catch (DBException)
                {
                }
                finally
                {
                    con.Close();
                    con.Dispose();
                }
            }
            else if (allInstruments[serial].type != type && type != "Unknown")
            {
                allInstruments[serial].type = type;
                DBConnection con = MainDatabase;
                DBCommand query = new DBCommand("UPDATE Instrument SET Type = @Type WHERE Serial = @Serial");
                query.AddParameter("@Serial", serial);
                query.AddParameter("@Type", type);
                try
                {
                    con.Open();
                    con.Execute(query);
                }
                catch (DBException)
                {
                }
                finally
                {
                    con.Close();
                    con.Dispose();
                }
            }
            else if (allInstruments[serial].cpuId != cpuId && cpuId != null)
            {
                allInstruments[serial].cpuId = cpuId;
                DBConnection con = MainDatabase;
                DBCommand query = new DBCommand("UPDATE Instrument SET CpuId = @CpuId WHERE Serial = @Serial");
                query.AddParameter("@Serial", serial);
                query.AddParameter("@CpuId", cpuId);
                try
                {
                    con.Open();
                    con.Execute(query);
                }
                catch (DBException)
                {
                }
                finally
                {
                    con.Close();
                    con.Dispose();
                }
            }

            // Registration is only sent when asked for and when the cloud account is valid and
            // connected.
            if (register && CloudAccount != null && CloudAccount.IsValid && CloudAccount.IsConnected)
            {
                string productType = "slm";
                // The product label sent is picked from the instrument type's prefix, with "slm"
                // when no listed prefix matches.
                if (type.StartsWith("CR:15") || type.StartsWith("CR:16") || type.StartsWith("CR:17") || type.StartsWith("CR:19")) //brand as optimus
                    productType = "optimus";
                else if (type.StartsWith("CR:12"))
                    productType = "dosebadge";
                else if (type.StartsWith("CR:11"))
                    productType = "dosimeter";

                var client = new RestClient("https://cloud.example");
                client.UserAgent = "NoiseTools";
                client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(CloudAccount.Token.AccessToken, CloudAccount.Token.TokenType);
                var request = new RestRequest("/nth", Method.POST);
                request.AddQueryParameter("a", "vri");
                // The body is the serial and product as JSON, then Base64-encoded as plain text.
                string json = JsonConvert.SerializeObject(new { serial = serial, product = productType });
                string encoded = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)); //avoid security measures that examine url encoded strings to prevent xss, sql injection etc
                request.AddParameter("text/plain", encoded, ParameterType.RequestBody);
                var response = client.Execute(request);
                // Transport failures and non-OK status codes are only logged as warnings;
                // AddInstrument does not report them to the caller.
                if (response.ErrorException != null)
                {
                    Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Error sending instrument to server");
                }
                else if (response.StatusCode != HttpStatusCode.OK)
                {
                    Error.Logger.Warning("OptimusCloud", "Error sending instrument to server");
                }
            }
        }

        /// <summary>
        /// Writes every instrument's in-memory remote flag to the Instrument table over one
        /// connection. A DBException stops the remaining updates and is swallowed.
        /// </summary>
        public void UpdateRemoteInstruments()
        {
            try
            {
                using (DBConnection con = MainDatabase)
                {
                    con.Open();
                    //repeat in case of null access exceptions because this function is called from measurement threads
                    //ignoring exceptions could lead to local instruments being locked as remote
                    foreach (var v in allInstruments.ToArray()) 
                    {
                        DBCommand command = new DBCommand("UPDATE Instrument SET Remote = @Remote WHERE Serial = @Serial");
                        command.AddParameter("@Serial", v.Value.serial);
                        command.AddParameter("@Remote", v.Value.remote);
                        con.Execute(command);
                    }
                }
            }
            catch (DBException)
            {
            }
        }

        /// <summary>
        /// Reads the Favourite flag from the database and not from the measurement object. It
        /// returns false when no row matches or when a DBException or NullReferenceException
        /// occurs.
        /// </summary>
        public bool GetFavourite(GoldfishMeasurement measurement)
        {
            try
            {
                using (DBConnection con = MainDatabase)
                {
                    con.Open();
                    DBCommand command = new DBCommand("SELECT Favourite FROM Measurement WHERE ID = @measurement");
                    command.AddParameter("@measurement", measurement.Id);
                    using (DBReader result = con.ExecuteReader(command))
                    {
                        if (result.Read())
                        {
                            return result.GetBool(0);
                        }
                    }
                }
            }
            catch (DBException e)
            {

            }
            catch (NullReferenceException e)
            {

            }
            return false;
        }

        /// <summary>
        /// Does nothing when the value is unchanged. Otherwise it sets the in-memory flag, writes
        /// it to the Measurement table, and passes it to CloudSync even if the database write
        /// failed.
        /// </summary>
        public void SetFavourite(GoldfishMeasurement measurement, bool value)
        {
            if (measurement.Favourite != value)
            {
                measurement.Favourite = value;
                try
                {
                    using (DBConnection con = MainDatabase)
                    {
                        con.Open();
                        DBCommand command = new DBCommand("UPDATE Measurement SET Favourite = @Favourite WHERE ID = @ID");
                        command.AddParameter("@ID", measurement.Id);
                        command.AddParameter("@Favourite", measurement.Favourite);
                        con.Execute(command);
                    }
                }
                catch (DBException e)
                {

                }

                CloudSync.SetFavourite(measurement, value);
            }
        }

    }
}
