/*
 * Copies one measurement between two databases by exporting it with ToFile to a fixed temp file,
 * then importing that file with FromFile into the destination. Source and destination are indexes
 * into core.Databases, where -1 means the main database file. They come from the three-argument
 * constructor or from setUp, and must be set before copy.
 */
using System;
using System.Collections.Generic;
using SolvoZo.Goldfish.Client.Transferring;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Data;
using System.IO;
using SolvoZo.Betta.Database;

namespace SolvoZo.Goldfish.Client.Transferring
{
    class DatabaseToDatabase
    {
        int source;
        int destination;
        GoldfishCore core;
        ToFile tf;
        FromFile ff;
        public List<String> ids = new List<String>();

        /// <summary>
        /// With this constructor, source and destination stay 0 until setUp is called.
        /// </summary>
        public DatabaseToDatabase(GoldfishCore pcore)
        {
            core = pcore;
            tf = new ToFile(core);
            ff = new FromFile(core);
        }

        public DatabaseToDatabase(GoldfishCore pcore, int sourceIndex, int destinationIndex)
        {
            core = pcore;
            destination = destinationIndex;
            source = sourceIndex;
            tf = new ToFile(core);
            ff = new FromFile(core);
        }

        public void setUp(int sourceId, int destinatiionId)
        {
            destination = destinatiionId;
            source = sourceId;
        }

        public void copy(int id)
        {
            DatabaseInfo source2;
            if (source == -1)
            {
                source2 = new DatabaseInfoOverload(core.MainDatabase.DatabaseFile);

            }
            else
            {
                // Entries of core.Databases are cast to DatabaseInfo to reach their Path.
                source2 = (DatabaseInfo)core.Databases[source];
            }
            DBConnection db = new DBConnection(source2.Path,false);
            GoldfishMeasurement measurement = core.LoadMeasurement(id, db);
            List<GoldfishMeasurement> me = new List<GoldfishMeasurement>();
            me.Add(measurement);
            try
            {
                // Clears any leftover from an earlier copy; delete errors are ignored, so a
                // missing file does not stop the copy.
                File.Delete(Path.Combine(Path.GetTempPath(), "copyDatabaseToDatabase.mtp"));
            }
            catch (Exception)
            { }

            // The exported file holds only the one measurement loaded above.
            tf.export(Path.Combine(Path.GetTempPath(), "copyDatabaseToDatabase.mtp"), db, me);
            db.Dispose();


            DatabaseInfo destination2;
            if (destination == -1)
            {
                destination2 =  new DatabaseInfoOverload(core.MainDatabase.DatabaseFile);

            }
            else
            {
                destination2 = (DatabaseInfo)core.Databases[destination];
            }
            DBConnection db2 = new DBConnection(destination2.Path,false);
            ff.importToDatabase(db2, Path.Combine(Path.GetTempPath(), "copyDatabaseToDatabase.mtp"));
            db2.Dispose();
            try
            {
                // The temp file is removed again once the destination has imported it.
                File.Delete(Path.Combine(Path.GetTempPath(), "copyDatabaseToDatabase.mtp"));
            }
            catch (Exception)
            { }
        }
    }
}
