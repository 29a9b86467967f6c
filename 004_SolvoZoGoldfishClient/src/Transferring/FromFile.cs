/*
 * Imports Mtp2 measurement files into a database, and can also use a database as a staging area.
 * ListOfMeasurements must come first: it stores the connection in db and configures mtp, and the
 * later methods reuse both. getMeasurementsIndatabase and importToAnotherFile note the highest
 * Measurement ID, run the import and read back the rows above it. getMeasurementsIndatabase then
 * keeps only the selected measurements; importToAnotherFile exports the selected ones to a second
 * file and deletes every row it imported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;

namespace SolvoZo.Goldfish.Client.Transferring
{
    class FromFile
    {
        /// <summary>
        /// Shared by every method; its file and database come from the latest SetupImport call.
        /// </summary>
        Mtp2File mtp;
        GoldfishCore core;
        /// <summary>
        /// Set by ListOfMeasurements and reopened by the later methods, which close and dispose it
        /// after each use.
        /// </summary>
        DBConnection db;
        AdapterDatabase ad;

        public FromFile(GoldfishCore pcore)
        {
            mtp = new Mtp2File();
            core = pcore;
            ad = new AdapterDatabase(core);
        }

        /// <summary>
        /// The file, database and audio folder of the next import; groups, organisation and audio
        /// come with it.
        /// </summary>
        void SetupImport(String fileName, DBConnection database)
        {
            mtp.FileName = fileName;
            mtp.Database = database;
            mtp.AudioPath = core.AudioPath;
            mtp.IncludeGroups = true;
            mtp.IncludePPP = true;
            mtp.IncludeAudio = true;
        }

        /// <summary>
        /// Returns the file's preview list, or an empty list if the preview raises
        /// ArgumentNullException; in both cases pdb is then disposed but stays stored in db.
        /// </summary>
        public List<SolvoZo.Betta.Data.ImportExport.MeasurementPreview> ListOfMeasurements(DBConnection pdb, String fileName)
        {
            db = pdb;
            List<SolvoZo.Betta.Data.ImportExport.MeasurementPreview> previewInfo= new List<SolvoZo.Betta.Data.ImportExport.MeasurementPreview>();
            try
            {
                SetupImport(fileName, pdb);
                previewInfo = mtp.ReadPreview().ToList();
            }
            catch (ArgumentNullException)
            {}
            pdb.Dispose();
            return previewInfo;
        }

        /// <summary>
        /// Imports the file set up by ListOfMeasurements and keeps only the measurements named in
        /// measu. Returns false if no Measurement rows lie above the previous maximum, and true
        /// otherwise.
        /// </summary>
        public bool getMeasurementsIndatabase(List<TransferMeasurementDisplay> measu)
        {
            bool finished = false;
            int max = -1;
            db.Open();
            DBCommand cmd = new DBCommand();
            cmd.CommandText = "SELECT max(ID) FROM Measurement";
            DBReader reader = db.ExecuteReader(cmd);
            ForeignReferenceObtainer foren = new ForeignReferenceObtainer(db.DatabaseFile);
            // With "*" the columns are the Measurement schema names; the one-field max(ID) result
            // fills only the first of them, which is why ItemArray[0] is read.
            ad.SetUp(db.DatabaseFile, foren.GetMeasurementTableRefereace(), "*");
            DataRow[] previewValues = ad.GetCompleteTable(reader).Select();
            reader.Dispose();
            db.Close();
            db.Dispose();
            // An empty table gives a NULL maximum and leaves max at -1, so the later query reads
            // every row. With IDs 1 to 40 stored, max is 40 and only rows above 40 are read back.
            if (!(previewValues[0].ItemArray[0] is DBNull))
            {
                max = Convert.ToInt32(previewValues[0].ItemArray[0]);
            }
            // DoImport has already returned when finished is set, so the wait loop does not run.
            mtp.DoImport();
            finished = true;
            while (!finished)
            {
                Thread.Sleep(100);
            }
            db.Open();
            cmd = new DBCommand();
            cmd.CommandText = "SELECT * FROM Measurement WHERE ID > " + max;
            reader = db.ExecuteReader(cmd);
            // SetUp clears the previous table and reloads the schema names for this full-row read.
            ad.SetUp(db.DatabaseFile, foren.GetMeasurementTableRefereace(), "*");
            previewValues = ad.GetCompleteTable(reader).Select();
            
            db.Close();
            db.Dispose();
            if (previewValues.Count() == 0)
            {
                return false;
            }
            
            for (int i = 0; i < previewValues.Count(); i++)
            {
                bool found = false;
                // The Name and Instrument columns are compared with each selected entry's name and
                // instrument.
                string name2 = previewValues[i]["Name"].ToString();
                string instru2 = previewValues[i]["Instrument"].ToString();
                for (int j = 0; j < measu.Count; j++)
                {
                    if (measu[j].name == name2 && measu[j].Instrument == instru2)
                    {
                        found = true;
                        break;
                    }
                }

                // An unselected row is deleted along with its rows in Audio, MeasurementValue,
                // THAudioMarker and TimeHistory; ItemArray[0], the first schema column, is taken
                // as its ID.
                if (found == false)
                {
                    long measurementId = Convert.ToInt64(previewValues[i].ItemArray[0]);
                    db.Open();
                    cmd = new DBCommand();
                    cmd.CommandText = "DELETE FROM Measurement WHERE ID=" + measurementId;
                    db.ExecuteReader(cmd);
                    cmd = new DBCommand();
                    cmd.CommandText = "DELETE FROM Audio WHERE Measurement=" + measurementId;
                    db.ExecuteReader(cmd);
                    cmd = new DBCommand();
                    cmd.CommandText = "DELETE FROM MeasurementValue WHERE Measurement=" + measurementId;
                    db.ExecuteReader(cmd);
                    cmd = new DBCommand();
                    cmd.CommandText = "DELETE FROM THAudioMarker WHERE Measurement=" + measurementId;
                    db.ExecuteReader(cmd);
                    cmd = new DBCommand();
                    cmd.CommandText = "DELETE FROM TimeHistory WHERE Measurement=" + measurementId;
                    db.ExecuteReader(cmd);
                    db.Close();
                    db.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Imports the whole file into the given connection, which shadows the db field; mtp keeps
        /// this connection and file afterwards.
        /// </summary>
        public void importToDatabase(DBConnection db, String fileName)
        {
            bool finished = false;
            SetupImport(fileName, db);
            mtp.DoImport();
            finished = true;
            while (!finished)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Imports the file set up by ListOfMeasurements, exports the imported measurements that
        /// match measu to fileName2, then deletes every imported row. Returns false when nothing
        /// above the previous maximum remains.
        /// </summary>
        public bool importToAnotherFile(String fileName2, List<TransferMeasurementDisplay> measu)
        {
            bool finished = false;
            List<int> max = new List<int>();
            db.Open();
            DBCommand cmd = new DBCommand();
            cmd.CommandText = "SELECT MAX(ID) FROM Measurement";
            DBReader reader = db.ExecuteReader(cmd);
            ForeignReferenceObtainer foren = new ForeignReferenceObtainer(db.DatabaseFile);
            // This column list is not "*", so it is split on commas; with none present, the single
            // name "SELECT ID FROM Measurement" labels the one max column, and max gets one entry,
            // or -1 for an empty table.
            ad.SetUp(db.DatabaseFile, foren.GetMeasurementTableRefereace(), "SELECT ID FROM Measurement");
            DataRow[] previewValues = ad.GetCompleteTable(reader).Select();
            db.Close();
            db.Dispose();
            for (int i = 0; i < previewValues.Count(); i++)
            {
                max.Add(previewValues[i].ItemArray[0] is DBNull ? -1 : Convert.ToInt32(previewValues[i].ItemArray[0]));
            }

            mtp.DoImport();
            finished = true;
            while (!finished)
            {
                Thread.Sleep(100);
            }
            db.Open();
            cmd = new DBCommand();
            ad.SetUp(db.DatabaseFile, foren.GetMeasurementTableRefereace(), "*");
            cmd.CommandText = "SELECT * FROM Measurement WHERE ID > " + max[0];
            reader = db.ExecuteReader(cmd);
            ad.SetUp(db.DatabaseFile, foren.GetMeasurementTableRefereace(), "*");
            previewValues = ad.GetCompleteTable(reader).Select();
            List<DataRow> values = previewValues.ToList();
            
            List<int> found = new List<int>();
            // Drops rows whose ID equals the maximum recorded at the same position; removing from
            // the back keeps the earlier indexes valid.
            for (int i = 0; i < max.Count && i < previewValues.Count(); i++)
            {
                if (Convert.ToInt32(previewValues[i].ItemArray[0]) == max[i])
                {
                    found.Add(i);
                }
            }
            for (int i = found.Count - 1; i >= 0; i--)
            {
                values.RemoveAt(found[i]);
            }
            
            if (values.Count() == 0)
            {
                return false;
            }
            List<GoldfishMeasurement> measu2 = new List<GoldfishMeasurement>();
            for (int i = 0; i < values.Count(); i++)
            {
                string name2 = values[i]["Name"].ToString();
                string instru2 = values[i]["Instrument"].ToString();
                for (int j = 0; j < measu.Count; j++)
                {
                    // For each selection matching a row's Name and Instrument, the row is found
                    // again in previewValues by ID text. Its measurement is then loaded through db
                    // and queued for export; a null StartTime, EndTime or LastFactoryCal makes its
                    // cast throw.
                    if (measu[j].name == name2 && measu[j].Instrument == instru2)
                    {
                        GoldfishMeasurement measuOLD = new GoldfishMeasurement();
                        for (int k = previewValues.Count() - 1; k >= 0; k--)
                        {
                            string dsf = previewValues[k].ItemArray[0].ToString();
                            if (values[i].ItemArray[0].ToString() == dsf)
                            {
                                DateTime start = (DateTime)previewValues[k]["StartTime"];
                                DateTime tSampleStart = (DateTime)previewValues[k]["EndTime"];
                                String instru = previewValues[k]["Instrument"].ToString();
                                DateTime end = (DateTime)previewValues[k]["LastFactoryCal"];
                                String jobName = previewValues[k]["Instrument"].ToString();
                                String name = previewValues[k]["Name"].ToString();
                                int id = Convert.ToInt32(previewValues[k].ItemArray[0].ToString());
                                TransferMeasurementDisplay trans1 = new TransferMeasurementDisplay(name, instru, start, tSampleStart, id, end, jobName);
                                measuOLD= core.LoadMeasurement(id, db);
                                measu2.Add(measuOLD);
                                break;
                            }
                        }
                    }
                }

            }
            ToFile to = new ToFile(core);
            // The export must come before the deletions below, which remove every imported row,
            // selected or not.
            to.export(fileName2, db, measu2);

            db.Close();
            db.Dispose();

            for (int i = 0; i < values.Count(); i++)
            {
                // The matching previewValues row supplies the ID; the same five tables are cleared
                // as in getMeasurementsIndatabase.
                for (int k = previewValues.Count() - 1; k >= 0; k--)
                {
                    string dsf = previewValues[k].ItemArray[0].ToString();
                    if (values[i].ItemArray[0].ToString() == dsf)
                    {
                        long measurementId = Convert.ToInt64(previewValues[k].ItemArray[0]);
                        db.Open();
                        cmd = new DBCommand();
                        cmd.CommandText = "DELETE FROM Measurement WHERE ID=" + measurementId;
                        db.ExecuteReader(cmd);
                        cmd = new DBCommand();
                        cmd.CommandText = "DELETE FROM Audio WHERE Measurement=" + measurementId;
                        db.ExecuteReader(cmd);
                        cmd = new DBCommand();
                        cmd.CommandText = "DELETE FROM MeasurementValue WHERE Measurement=" + measurementId;
                        db.ExecuteReader(cmd);
                        cmd = new DBCommand();
                        cmd.CommandText = "DELETE FROM THAudioMarker WHERE Measurement=" + measurementId;
                        db.ExecuteReader(cmd);
                        cmd = new DBCommand();
                        cmd.CommandText = "DELETE FROM TimeHistory WHERE Measurement=" + measurementId;
                        db.ExecuteReader(cmd);
                        db.Close();
                        db.Dispose();
                        break;
                    }
                }
            }//endfor
            return true;
        }
    }
}
