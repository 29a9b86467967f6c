/*
 * Persists and reads measurement data through database connections and a background storage queue.
 * StoreMeasurements sorts an incoming batch by TypeName into per-type lists. It puts normal
 * measurements into currentDownload, enqueues the other lists on measurementStorageQueue, and
 * raises one notification event per kind. RunStoreMeasurements is an endless polling loop that
 * dequeues one list at a time, rewrites instrument-side measurement numbers to database IDs
 * through the currentDownloadIdList mapping, and stores the list. Only the "Measurement" branch
 * fills that mapping, so dependent voice tags, time histories and audio are remapped only after
 * such a batch has run. Further methods read octave and third-octave time-history blobs, keep
 * favourite, deleted and preview state, load hearing defenders and compute the assumed level
 * behind each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta;
using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Instrument;
using System.Timers;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Data;

namespace SolvoZo.Goldfish
{
    public partial class GoldfishCore : Core
    {
        /// <summary>
        /// Returns the Favourite column of the group's GroupTab row. It returns false when no row
        /// matches and also when a DBException or NullReferenceException occurs, so a stored false
        /// and a failed read look the same to the caller.
        /// </summary>
        public bool GetFavourite(GoldfishGroup group)
        {
            try
            {
                // The using block disposes the connection on every exit, including the early
                // return from inside the reader loop.
                using (DBConnection conn = MainDatabase)
                {
                    conn.Open();
                    DBCommand dbCommand = new DBCommand("SELECT Favourite FROM GroupTab WHERE ID = @Group");
                    dbCommand.AddParameter("@Group", group.Id);
                    using (DBReader reader = conn.ExecuteReader(dbCommand))
                    {
                        // Only the first row is read; the ID is expected to match at most one row.
                        if (reader.Read())
                        {
                            return reader.GetBool(0);
                        }
                    }
                }
            }
            catch (DBException)
            {
            }
            catch (NullReferenceException)
            {
                // no favourite
            }

            // Reached when no row matched or when one of the caught exceptions was thrown.
            return false;
        }

        /// <summary>
        /// Acts only when the value actually changes, so a repeated call with the current value
        /// touches neither the database nor CloudSync. The in-memory flag is updated first, then
        /// the GroupTab row, then the cloud copy.
        /// </summary>
        public void SetFavourite(GoldfishGroup group, bool value)
        {
            if (group.Favourite != value)
            {
                // Set before the command is built because @Favourite is read back from
                // group.Favourite.
                group.Favourite = value;

                try
                {
                    using (DBConnection conn = MainDatabase)
                    {
                        conn.Open();
                        DBCommand dbCommand = new DBCommand("UPDATE GroupTab SET Favourite = @Favourite WHERE ID = @ID");
                        dbCommand.AddParameter("@ID", group.Id);
                        // Parameters are added by name, so adding @ID before @Favourite does not
                        // matter for the statement.
                        dbCommand.AddParameter("@Favourite", group.Favourite);
                        conn.Execute(dbCommand);
                    }
                }
                catch (DBException)
                {
                }

                // Sits outside the try block, so the cloud update runs whether or not the database
                // write raised a DBException.
                CloudSync.SetFavourite(group, value);
            }
        }

        /// <summary>
        /// When disposing, instrument search is paused and its timer stopped together while holding
        /// instrumentSearchLock. Every connected instrument is then disconnected and cloud sync is
        /// stopped before the base class disposes.
        /// </summary>
        public override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (instrumentSearchLock)
                {
                    instrumentSearchPaused = true;
                    instrumentSearchTimer.Stop();
                }

                // Iterates a ToList copy so the loop does not depend on connectedInstruments
                // staying unchanged while instruments disconnect.
                foreach (SLM slm in connectedInstruments.ToList())
                {
                    slm.Disconnect();
                }

                CloudSync.Stop();
            }

            // The base dispose runs for both disposing values.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Routes each measurement by TypeName. Calibration, TH audio markers, time histories,
        /// voice tags and audio lists are enqueued for the storage thread in that order. Normal
        /// measurements instead replace the contents of currentDownload. Each non-calibration kind
        /// raises its own event and clears sendMeasurementCalled. If nothing cleared it, the method
        /// still clears currentDownload and raises StoreMeasurementCalled. For example, a batch of
        /// two calibrations, or a null batch, ends with an empty currentDownload and one
        /// StoreMeasurementCalled event.
        /// </summary>
        public override void StoreMeasurements(IList<Measurement> measurements)
        {
            // Stays true unless some branch other than calibration had entries; it drives the
            // fallback at the end of the method.
            bool sendMeasurementCalled = true;

            var calibrationMeasurements = new List<Measurement>();
            var timeHistoryMeasurements = new List<Measurement>();
            var normalMeasurements = new List<Measurement>();
            var thOctaveMarkers = new List<Measurement>();
            var fftMeasurements = new List<Measurement>();
            var voiceTagMeasurements = new List<Measurement>();

            if (measurements != null)
            {
                foreach (Measurement meas in measurements)
                {
                    // "FakeMoreMeasurement" is treated like "Measurement"; any TypeName not listed
                    // here is dropped without being stored.
                    if (meas.TypeName == "Calibration")
                    {
                        calibrationMeasurements.Add(meas);
                    }
                    else if (meas.TypeName == "Measurement" || meas.TypeName == "FakeMoreMeasurement")
                    {
                        normalMeasurements.Add(meas);
                    }
                    else if (meas.TypeName == "TimeHistory")
                    {
                        timeHistoryMeasurements.Add(meas);
                    }
                    else if (meas.TypeName == "THAudioMarker")
                    {
                        thOctaveMarkers.Add(meas);
                    }
                    else if (meas.TypeName == "Audio")
                    {
                        fftMeasurements.Add(meas);
                    }
                    else if (meas.TypeName == "VoiceTag")
                    {
                        voiceTagMeasurements.Add(meas);
                    }
                }

                if (calibrationMeasurements.Count > 0)
                {
                    // Enqueuing calibrations leaves sendMeasurementCalled true, so a
                    // calibration-only batch also reaches the fallback.
                    measurementStorageQueue.Enqueue(calibrationMeasurements);
                }

                // Normal measurements are not enqueued here; they become the new contents of
                // currentDownload, and StoreMeasurementCalled tells listeners the list is ready.
                if (normalMeasurements.Count > 0)
                {
                    try
                    {
                        // If Clear throws IndexOutOfRangeException, the error is logged and
                        // currentDownload is replaced by a new empty list, so the AddRange below
                        // always has a list to fill.
                        currentDownload.Clear();
                    }
                    catch (IndexOutOfRangeException x)
                    {
                        SMS.Error.Logger.Exception(x, LOGGER_CATEGORY_ERROR);
                        Console.WriteLine("Caught error clearing currentDownload.");
                        currentDownload = new List<Measurement>();
                    }

                    currentDownload.AddRange(normalMeasurements);

                    if (StoreMeasurementCalled != null)
                    {
                        // Raised after currentDownload has been filled, so handlers see the new
                        // batch.
                        StoreMeasurementCalled(this, EventArgs.Empty);
                    }

                    sendMeasurementCalled = false;
                }

                if (thOctaveMarkers.Count > 0)
                {
                    // Markers are enqueued before time histories; each list becomes its own queue
                    // item, and the storage thread dispatches on the first element's TypeName.
                    measurementStorageQueue.Enqueue(thOctaveMarkers);
                    sendMeasurementCalled = false;
                }

                if (timeHistoryMeasurements.Count > 0)
                {
                    measurementStorageQueue.Enqueue(timeHistoryMeasurements);

                    if (StoreTimeHistoryCalled != null)
                    {
                        StoreTimeHistoryCalled(this, EventArgs.Empty);
                    }

                    sendMeasurementCalled = false;
                }

                if (voiceTagMeasurements.Count > 0)
                {
                    measurementStorageQueue.Enqueue(voiceTagMeasurements);

                    if (StoreVoiceTagCalled != null)
                    {
                        StoreVoiceTagCalled(this, EventArgs.Empty);
                    }

                    sendMeasurementCalled = false;
                }

                if (fftMeasurements.Count > 0)
                {
                    measurementStorageQueue.Enqueue(fftMeasurements);

                    if (StoreAudioCalled != null)
                    {
                        StoreAudioCalled(this, EventArgs.Empty);
                    }

                    sendMeasurementCalled = false;
                }
            }

            // Fallback for batches that were null, empty, calibration-only or made only of
            // unrouted types: listeners still get StoreMeasurementCalled, with currentDownload
            // emptied.
            if (sendMeasurementCalled)
            {
                try
                {
                    // Same recovery as above: on IndexOutOfRangeException the list is logged and
                    // replaced rather than left half-cleared.
                    currentDownload.Clear();
                }
                catch (IndexOutOfRangeException x)
                {
                    SMS.Error.Logger.Exception(x, LOGGER_CATEGORY_ERROR);
                    Console.WriteLine("Caught error clearing currentDownload.");
                    currentDownload = new List<Measurement>();
                }

                if (StoreMeasurementCalled != null)
                {
                    StoreMeasurementCalled(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Enqueues a single placeholder with TypeName "FakeTimeHistory" and raises
        /// StoreTimeHistoryCalled. The storage thread writes nothing for it; it clears
        /// this.measurements and reports "TimeHistory" through StoringComplete.
        /// </summary>
        public override void StoreFakeTimeHistory()
        {
            BasicMeasurement fake = new BasicMeasurement();
            fake.TypeName = "FakeTimeHistory";

            measurementStorageQueue.Enqueue((new Measurement[] { fake }));

            if (StoreTimeHistoryCalled != null)
            {
                StoreTimeHistoryCalled(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Enqueues the array as one item without sorting by type, so the storage thread treats the
        /// whole array according to its first element's TypeName. An empty array is ignored, and a
        /// null array throws on Length.
        /// </summary>
        public void StoreMeasurementsNow(Measurement[] measurements)
        {
            if (measurements.Length > 0)
            {
                measurementStorageQueue.Enqueue(measurements);
            }
        }

        /// <summary>
        /// Runs forever, handling at most one queued list per pass and sleeping one second after
        /// every pass. Each list is dispatched on logs[0].TypeName. Any exception is logged,
        /// reported as not stored, followed by a five-second pause, and still ends with
        /// StoringComplete. An empty dequeued list raises no event.
        /// </summary>
        protected override void RunStoreMeasurements()
        {
            while (true)
            {
                if (measurementStorageQueue.Count > 0)
                {
                    // Declared outside the try so the catch block can still report the batch type
                    // to StoringComplete.
                    string data = "";
                    try
                    {
                        DBConnection conn = MainDatabase;
                        IList<Measurement> logs = measurementStorageQueue.Dequeue();

                        if (logs.Count > 0)
                        {
                            data = logs[0].TypeName;

                            if (data == "Measurement")
                            {
                                // Sequence numbers are collected in the same order as logs, so
                                // position x here lines up with key x of dictToIDs. The cast
                                // requires each SequenceNum value to be a boxed int.
                                List<int> measurements = new List<int>(logs.Count);

                                foreach (BasicMeasurement t in logs)
                                {
                                    measurements.Add((int)t.Get("SequenceNum").Value);
                                }

                                // Filled by MeasurementManager.Store and read below by position
                                // 0..Count-1. A positive value is the new database ID; any other
                                // value marks that measurement as unresolved.
                                Dictionary<int, int> dictToIDs = new Dictionary<int, int>();

                                MeasurementManager.Store(conn, logs, this, true, ref dictToIDs);

                                // The mapping is rebuilt for every "Measurement" batch, so it only
                                // holds the most recent download.
                                currentDownloadIdList.Clear();

                                List<int> missing = new List<int>();

                                // Example: SequenceNum values 7, 8, 9 with dictToIDs {0:101, 1:0,
                                // 2:103} map 7→101 and 9→103 and leave 8 in missing for the lookup
                                // below.
                                for (int x = 0; x < dictToIDs.Count; x++)
                                {
                                    if (dictToIDs[x] > 0)
                                    {
                                        currentDownloadIdList.Add(measurements[x], dictToIDs[x]);
                                    }
                                    else
                                    {
                                        missing.Add(measurements[x]);
                                    }
                                }

                                if (missing.Count > 0)
                                {
                                    // Unresolved sequence numbers are looked up in the database by
                                    // their SequenceNum column, and the found pairs are added to
                                    // the same mapping.
                                    foreach (KeyValuePair<int, int> kvp in MeasurementManager.FindMeasurementNumbers(conn, logs, missing, "SequenceNum"))
                                    {
                                        currentDownloadIdList.Add(kvp.Key, kvp.Value);
                                    }
                                }
                            }
                            else if (data == "VoiceTag")
                            {
                                // Voice tags refer to their measurement by instrument number.
                                // Mapped numbers are replaced by database IDs; unmapped ones keep
                                // their original value and are used as an ID as is.
                                Dictionary<int, int> dict = CurrentDownloadIdList;

                                foreach (BasicMeasurement m in logs)
                                {
                                    int id = (int)m.Get("Measurement").Value;

                                    if (dict.ContainsKey(id))
                                    {
                                        // The value is replaced by Remove followed by Add, with
                                        // the same name and the new ID.
                                        m.Remove("Measurement");
                                        m.Add(new BasicValue("Measurement", dict[id]));
                                    }
                                }

                                // This branch runs its own SQL, so it opens the connection itself
                                // and closes it in finally. A DBException stops the remaining
                                // updates of the batch without reaching the outer catch.
                                try
                                {
                                    conn.Open();

                                    foreach (BasicMeasurement m in logs)
                                    {
                                        int id = (int)m.Get("Measurement").Value;
                                        byte[] imageData = (byte[])m.Get("Data").Value;
                                        // The leading ";" separates the appended text, and
                                        // COALESCE turns a NULL column into an empty string before
                                        // concatenation. For example, existing "a=1" plus ";b=2"
                                        // becomes "a=1;b=2", and NULL becomes ";b=2".
                                        string parameterData = ";" + m.ParameterData;
                                        DBCommand dbc = new DBCommand();
                                        dbc.CommandText = "UPDATE Measurement SET VoiceTag = @VoiceTag, ParameterData = COALESCE(ParameterData, '') + @ParamData WHERE ID = @ID";
                                        dbc.AddParameter("@ID", id);
                                        dbc.AddParameter("@VoiceTag", imageData);
                                        dbc.AddParameter("@ParamData", parameterData);
                                        conn.Execute(dbc);
                                    }
                                }
                                catch (DBException)
                                {
                                }
                                finally
                                {
                                    conn.Close();
                                }
                            }
                            else if (data == "TimeHistory" || data == "THAudioMarker" || data == "Audio")
                            {
                                // Applies the same number-to-ID rewrite to three shapes.
                                // BasicMeasurement keeps the reference in a "Measurement" value,
                                // while TimeHistoryMeasurement and AudioMeasurement keep it in
                                // MeasurementID. Other types pass through unchanged.
                                Dictionary<int, int> dict = CurrentDownloadIdList;

                                foreach (Measurement baseMeasure in logs)
                                {
                                    if (baseMeasure is BasicMeasurement)
                                    {
                                        BasicMeasurement meas = (BasicMeasurement)baseMeasure;
                                        int id = (int)meas.Get("Measurement").Value;

                                        if (dict.ContainsKey(id))
                                        {
                                            meas.Remove("Measurement");
                                            meas.Add(new BasicValue("Measurement", dict[id]));
                                        }
                                    }
                                    else if (baseMeasure is TimeHistoryMeasurement)
                                    {
                                        TimeHistoryMeasurement meas = (TimeHistoryMeasurement)baseMeasure;

                                        if (dict.ContainsKey(meas.MeasurementID))
                                        {
                                            meas.MeasurementID = dict[baseMeasure.MeasurementID];
                                        }
                                    }
                                    else if (baseMeasure is AudioMeasurement)
                                    {
                                        AudioMeasurement meas = (AudioMeasurement)baseMeasure;

                                        if (dict.ContainsKey(meas.MeasurementID))
                                        {
                                            meas.MeasurementID = dict[baseMeasure.MeasurementID];
                                        }
                                    }
                                }

                                // For audio, each wave file is registered with the AudioManager
                                // before the rows are stored. The full path goes to am.Add, while
                                // the stored FileName keeps only the file name; for example
                                // "C:\rec\a.wav" is stored as "a.wav".
                                if (data == "Audio")
                                {
                                    InvokeStorageStatusChanged(Languages.Language.StoringAudio, -1f);

                                    Betta.Audio.AudioManager am = new Betta.Audio.AudioManager(AudioPath, MainDatabaseReadOnly);
                                    am.Open();

                                    foreach (Measurement m in logs)
                                    {
                                        if (m is BasicMeasurement)
                                        {
                                            BasicMeasurement bm = (BasicMeasurement)m;

                                            try
                                            {
                                                string fn = (string)bm.Get("FileName").Value;
                                                // The FileName value is rewritten before am.Add, so
                                                // it stays shortened even if adding that file then
                                                // fails.
                                                bm.Remove("FileName");
                                                bm.Add(new BasicValue("FileName", System.IO.Path.GetFileName(fn)));
                                                am.Add(fn);
                                            }
                                            catch (System.IO.IOException)
                                            { // skip

                                            }
                                            catch (UnauthorizedAccessException)
                                            { // skip

                                            }
                                            catch (ArgumentException)
                                            { // skip

                                            }
                                        }
                                        else if (m is AudioMeasurement)
                                        {
                                            AudioMeasurement am2 = (AudioMeasurement)m;

                                            try
                                            {
                                                am.Add(am2.WaveFileName);
                                            }
                                            catch (System.IO.IOException)
                                            { // skip

                                            }
                                            catch (UnauthorizedAccessException)
                                            { // skip

                                            }
                                            catch (ArgumentException)
                                            { // skip

                                            }
                                        }
                                    }

                                    // Closed before MeasurementManager.Store runs, so the rows are
                                    // written after all files were handed over.
                                    am.Close();
                                }

                                MeasurementManager.Store(conn, logs, this, true);
                            }
                            else if (data == "FakeTimeHistory")
                            {
                                // The placeholder is not written. The measurements field is
                                // cleared, and the reported type is changed so StoringComplete
                                // announces "TimeHistory".
                                this.measurements.Clear();

                                data = "TimeHistory";
                            }
                            else
                            {
                                // Every other type that reaches the queue, such as calibrations,
                                // is stored without remapping.
                                MeasurementManager.Store(conn, logs, this, true);
                            }

                            // Errors while disposing the connection are ignored so that
                            // StoringComplete is still raised for a stored batch.
                            try
                            {
                                conn.Dispose();
                            }
                            catch (Exception)
                            {
                            }

                            StoringComplete?.Invoke(data);
                        }
                    }
                    catch (Exception x)
                    {
                        SMS.Error.Logger.Exception(x, LOGGER_CATEGORY_ERROR);
                        Console.WriteLine("Store measurements thread.");
                        InvokeStorageStatusChanged(Squid.Languages.Language.MeasurementsNotStored, 100f);
                        System.Threading.Thread.Sleep(5000);

                        StoringComplete?.Invoke(data);
                    }
                }

                // Polling interval: the loop waits one second after every pass, whether or not a
                // list was processed.
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Has an empty body, so calls to it change nothing here.
        /// </summary>
        public override void UpdateMeasurementIndex(int instrument, string type, DateTime day)
        {
        }


        /// <summary>
        /// The handler receives the TypeName of the finished batch, with "FakeTimeHistory" reported
        /// as "TimeHistory".
        /// </summary>
        public delegate void StoringCompleteHandler(string type);
        public event StoringCompleteHandler StoringComplete;

        /// <summary>
        /// Reads the octave band time history of one measurement. Only rows named "LZeq" or "Leq"
        /// whose ParameterData starts with "octave" are used. Each blob is read by a second query
        /// on the same connection while the outer reader is still open. The last matching row sets
        /// parameterData and sampleRate, which default to "octave" and 1. The cast throws for
        /// anything that is not a GoldfishMeasurement.
        /// </summary>
        public override IList<Tuple<DateTime, byte[]>> GetOctaveTimeHistory(MeasurementBase measurement, out double sampleRate, out string parameterData)
        {
            GoldfishMeasurement m = (GoldfishMeasurement)measurement;

            List<Tuple<DateTime, byte[]>> data = new List<Tuple<DateTime, byte[]>>();
            sampleRate = 1;
            parameterData = "octave";

            DBConnection conn = MainDatabaseReadOnly;

            try
            {
                conn.Open();
                DBCommand dbc = new DBCommand("SELECT ID, StartTime, EndTime, Name, Units, ParameterData, StorageRate FROM TimeHistory WHERE Measurement = @Measurement");
                dbc.AddParameter("@Measurement", m.Id);
                using (DBReader reader = conn.ExecuteReader(dbc))
                {
                    while (reader.Read())
                    {
                        int id = reader.GetInt(0);
                        DateTime startTime = reader.GetDateTime(1);
                        string name = reader.GetString(3);
                        string param = reader.GetString(5);

                        if (name == "LZeq" || name == "Leq")
                        {
                            // "thirdoctave" does not start with "octave", so third-octave rows are
                            // not picked up here.
                            if (param.StartsWith("octave"))
                            {
                                parameterData = param;

                                try
                                {
                                    // StorageRate appears to be a period in milliseconds; for
                                    // example, 100 gives a sample rate of 1000 / 100 = 10. When
                                    // the column is empty, the caught exception keeps the previous
                                    // rate.
                                    sampleRate = 1000 / reader.GetFloat(6);
                                }
                                catch (NullReferenceException)
                                {
                                    // there is no storage rate in parameter data, so the database value is empty
                                }

                                DBCommand dbc2 = new DBCommand("SELECT Data FROM TimeHistory WHERE ID = @ID");
                                dbc2.AddParameter("@ID", id);

                                using (DBReader reader2 = conn.ExecuteReader(dbc2))
                                {
                                    if (reader2.Read())
                                    {
                                        byte[] readData = (byte[])reader2[0];
                                        data.Add(Tuple.Create(startTime, readData));
                                    }

                                    reader2.Close();
                                }
                            }
                        }
                    }
                    reader.Close();
                }

            }
            catch (DBException x)
            {
                SMS.Error.Logger.Exception(x, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                conn.Close();
            }

            // Results that are zero or negative fall back to 1.
            if (sampleRate <= 0)
            {
                sampleRate = 1;
            }

            return data;
        }

        /// <summary>
        /// Works like the octave reader but keeps rows whose ParameterData starts with
        /// "thirdoctave" and defaults parameterData to "thirdoctave".
        /// </summary>
        public override IList<Tuple<DateTime, byte[]>> GetThirdOctaveTimeHistory(MeasurementBase measurement, out double sampleRate, out string parameterData)
        {
            GoldfishMeasurement m = (GoldfishMeasurement)measurement;

            List<Tuple<DateTime, byte[]>> data = new List<Tuple<DateTime, byte[]>>();
            sampleRate = 1;
            parameterData = "thirdoctave";

            DBConnection conn = MainDatabaseReadOnly;

            try
            {
                conn.Open();
                DBCommand dbc = new DBCommand("SELECT ID, StartTime, EndTime, Name, Units, ParameterData, StorageRate FROM TimeHistory WHERE Measurement = @Measurement");
                dbc.AddParameter("@Measurement", m.Id);
                using (DBReader reader = conn.ExecuteReader(dbc))
                {
                    while (reader.Read())
                    {
                        int id = reader.GetInt(0);
                        DateTime startTime = reader.GetDateTime(1);
                        string name = reader.GetString(3);
                        string param = reader.GetString(5);

                        if (name == "LZeq" || name == "Leq")
                        {
                            if (param.StartsWith("thirdoctave"))
                            {
                                parameterData = param;

                                try
                                {
                                    // Same conversion as for octaves: for example, a StorageRate
                                    // of 200 gives 5; an empty column keeps the previous rate.
                                    sampleRate = 1000 / reader.GetFloat(6);
                                }
                                catch (NullReferenceException)
                                {
                                    // there is no storage rate in parameter data, so the database value is empty
                                }

                                DBCommand dbc2 = new DBCommand("SELECT Data FROM TimeHistory WHERE ID = @ID");
                                dbc2.AddParameter("@ID", id);

                                using (DBReader reader2 = conn.ExecuteReader(dbc2))
                                {
                                    if (reader2.Read())
                                    {
                                        byte[] readData = (byte[])reader2[0];
                                        data.Add(Tuple.Create(startTime, readData));
                                    }

                                    reader2.Close();
                                }
                            }
                        }
                    }
                    reader.Close();
                }

            }
            catch (DBException x)
            {
                SMS.Error.Logger.Exception(x, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                conn.Close();
            }

            if (sampleRate <= 0)
            {
                sampleRate = 1;
            }

            return data;
        }

        /// <summary>
        /// Reads octave and third-octave blobs in one pass over the TimeHistory rows and sorts each
        /// blob into its list by ParameterData prefix. sampleRate is shared, so the last matching
        /// row of either kind sets it. Each kind keeps its own ParameterData text.
        /// </summary>
        public void GetOctaveAndThirdTimeHistory(MeasurementBase measurement, out IList<Tuple<DateTime, byte[]>> octaveList, out IList<Tuple<DateTime, byte[]>> thirdList, out double sampleRate, out string parameterDataOctave, out string parameterDataThird)
        {
            GoldfishMeasurement m = (GoldfishMeasurement)measurement;

            octaveList = new List<Tuple<DateTime, byte[]>>();
            thirdList = new List<Tuple<DateTime, byte[]>>();
            sampleRate = 1;
            parameterDataOctave = "octave";
            parameterDataThird = "thirdoctave";

            DBConnection conn = MainDatabaseReadOnly;

            try
            {
                conn.Open();
                DBCommand dbc = new DBCommand("SELECT ID, StartTime, EndTime, Name, Units, ParameterData, StorageRate FROM TimeHistory WHERE Measurement = @Measurement");
                dbc.AddParameter("@Measurement", m.Id);
                using (DBReader reader = conn.ExecuteReader(dbc))
                {
                    while (reader.Read())
                    {
                        int id = reader.GetInt(0);
                        DateTime startTime = reader.GetDateTime(1);
                        string name = reader.GetString(3);
                        string param = reader.GetString(5);

                        if (name == "LZeq" || name == "Leq")
                        {
                            if (param.StartsWith("octave") || param.StartsWith("thirdoctave"))
                            {
                                // The two prefixes cannot both match, because "thirdoctave" does
                                // not start with "octave", so each row fills exactly one of the
                                // two strings.
                                if (param.StartsWith("octave"))
                                {
                                    parameterDataOctave = param;
                                }
                                else if (param.StartsWith("thirdoctave"))
                                {
                                    parameterDataThird = param;
                                }

                                try
                                {
                                    // 1000f keeps the division in floating point even if
                                    // GetFloat's result were widened; for example, a StorageRate
                                    // of 125 gives 8.
                                    sampleRate = 1000f / reader.GetFloat(6);
                                }
                                catch (NullReferenceException)
                                {
                                    // there is no storage rate in parameter data, so the database value is empty
                                }

                                DBCommand dbc2 = new DBCommand("SELECT Data FROM TimeHistory WHERE ID = @ID");
                                dbc2.AddParameter("@ID", id);

                                using (DBReader reader2 = conn.ExecuteReader(dbc2))
                                {
                                    if (reader2.Read())
                                    {
                                        byte[] readData = (byte[])reader2[0];

                                        if (param.StartsWith("octave"))
                                        {
                                            octaveList.Add(Tuple.Create(startTime, readData));
                                        }
                                        else if (param.StartsWith("thirdoctave"))
                                        {
                                            thirdList.Add(Tuple.Create(startTime, readData));
                                        }
                                    }

                                    reader2.Close();
                                }
                            }
                        }
                    }
                    reader.Close();
                }

            }
            catch (DBException x)
            {
                SMS.Error.Logger.Exception(x, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                conn.Close();
            }

            if (sampleRate <= 0)
            {
                sampleRate = 1;
            }
        }

        /// <summary>
        /// Returns measurements flagged Deleted. The LEFT JOIN keeps measurements without a group
        /// row, and a measurement linked to several groups appears once per link. Not(VoiceTag IS
        /// NULL) supplies a has-voice-tag column instead of the tag data. Database errors are not
        /// caught here.
        /// </summary>
        public IList<GoldfishMeasurement> GetDeletedMeasurements()
        {
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand dbc = new DBCommand("SELECT ID, Name, StartTime, EndTime, Place, Person, Favourite, GroupID, Type, Project, Instrument, Notes, Instrument2, Not(VoiceTag IS NULL), SequenceNum, IntegrationDuration, LastModified FROM Measurement LEFT JOIN GroupLink ON Measurement.ID = GroupLink.Measurement WHERE Deleted = TRUE");
            DBReader reader = conn.ExecuteReader(dbc);
            IList<GoldfishMeasurement> measurements = ReadMeasurements(reader);
            conn.Close();

            return measurements;
        }

        /// <summary>
        /// Sets or clears the Deleted flag, so passing false restores a measurement deleted
        /// earlier. Database errors propagate to the caller.
        /// </summary>
        public void DeleteMeasurement(GoldfishMeasurement measurement, bool delete)
        {
            using (DBConnection conn = MainDatabase)
            {
                conn.Open();
                DBCommand dbc = new DBCommand();

                dbc.CommandText = "UPDATE Measurement SET Deleted = @Deleted WHERE ID = @ID";
                dbc.AddParameter("@ID", measurement.Id);
                dbc.AddParameter("@Deleted", delete);
                conn.Execute(dbc);
                conn.Close();
            }
        }

        /// <summary>
        /// Writes the preview image bytes to the measurement row; a DBException is ignored, leaving
        /// the previous preview in place.
        /// </summary>
        public void SetPreviewImage(GoldfishMeasurement measurement, byte[] imageData)
        {
            DBConnection conn = MainDatabase;

            try
            {
                conn.Open();
                DBCommand dbCommand = new DBCommand();
                dbCommand.CommandText = "UPDATE Measurement SET Preview = @Preview WHERE ID=@ID";
                dbCommand.AddParameter("@ID", measurement.Id);
                dbCommand.AddParameter("@Preview", imageData);
                conn.Execute(dbCommand);
                conn.Close();
            }
            catch (DBException)
            {
            }
        }

        /// <summary>
        /// Loads every row of the Defender table from the settings database. Columns are read by
        /// position: five text fields, ten attenuation values from 31 Hz to 16000 Hz, and the
        /// favourite flag. On a DBException the rows read so far are still returned, and the
        /// connection is closed and disposed in every case.
        /// </summary>
        public List<HearingDefender> LoadHearingDefenders()
        {
            List<HearingDefender> defenders = new List<HearingDefender>();
            DBConnection conn = SettingsDatabase;

            try
            {
                conn.Open();
                DBCommand dbc = new DBCommand("SELECT Manufacturer, Name, Type, Approval, Notes, APV31, APV63, APV125, APV250, APV500, APV1000, APV2000, APV4000, APV8000, APV16000, Favourite FROM Defender");
                DBReader reader = conn.ExecuteReader(dbc);

                while (reader.Read())
                {
                    HearingDefender d = new HearingDefender();
                    d.Manufacturer = reader.GetString(0);
                    d.Name = reader.GetString(1);
                    d.Type = reader.GetString(2);
                    d.Approval = reader.GetString(3);
                    d.Notes = reader.GetString(4);
                    d.Apv31 = reader.GetFloat(5);
                    d.Apv63 = reader.GetFloat(6);
                    d.Apv125 = reader.GetFloat(7);
                    d.Apv250 = reader.GetFloat(8);
                    d.Apv500 = reader.GetFloat(9);
                    d.Apv1000 = reader.GetFloat(10);
                    d.Apv2000 = reader.GetFloat(11);
                    d.Apv4000 = reader.GetFloat(12);
                    d.Apv8000 = reader.GetFloat(13);
                    d.Apv16000 = reader.GetFloat(14);
                    d.Favourite = reader.GetBool(15);

                    defenders.Add(d);
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            return defenders;
        }

        /// <summary>
        /// Updates AssumedLevel on each defender in place using the same measured spectrum and
        /// modifier.
        /// </summary>
        public static void CalculateAssumedLevels(List<HearingDefender> defenders, DefenderResult measured, bool useModifier, float modifier)
        {
            foreach (HearingDefender d in defenders)
            {
                CalculateAssumedLevel(d, measured, useModifier, modifier);
            }
        }

        /// <summary>
        /// Computes the level assumed behind a defender. For each of the ten bands it takes
        /// measured level + A_WEIGHTING − attenuation, skipping bands with attenuation 999. The
        /// band values are combined with Converter.LeqSum and the result is rounded to one decimal.
        /// The optional modifier is added after rounding, and negative results are clamped to 0.
        /// For example, a band at 90 dB with weighting −3.2 and attenuation 20 contributes 66.8.
        /// </summary>
        public static void CalculateAssumedLevel(HearingDefender item, DefenderResult measured, bool useModifier, float modifier)
        {
            List<float> adjusted = new List<float>();

            // calculate the assumed level
            for (int x = 0; x < 10; x++)
            {
                if (item[x] != 999)
                { // ignore 999 attenuations
                    adjusted.Add(measured[x] + A_WEIGHTING[x] - item[x]);
                }
            }

            // When every band is marked 999 there is nothing to combine, so the level is set to 0
            // and the modifier is not applied.
            if (adjusted.Count == 0)
            {
                item.AssumedLevel = 0;
                return;
            }

            // Only element 0 of LeqSum's result is used; Math.Round with one decimal uses the
            // default to-even rule at midpoints.
            item.AssumedLevel = (float)Math.Round(Converter.LeqSum(adjusted.ToArray(), adjusted.Count, 0, adjusted.Count)[0], 1);

            if (useModifier)
            {
                item.AssumedLevel += modifier;
            }

            if (item.AssumedLevel < 0)
            {
                item.AssumedLevel = 0;
            }
        }
    }
}
