/*
 * Walks measurements in a database and rewrites the names of their stored integrated values and
 * time-history channels, replacing numbered names with names built from each item's integrator
 * settings. The two public entry points choose the measurements and report progress, and the
 * private per-measurement overload does the work. It loads MeasurementValue and TimeHistory rows
 * into the instance lists and renames them through RenameValue and RenameTimeHistory, where
 * CheckDuplicate drops names that would clash. It then applies the queued deletes and updates as
 * SQL commands and clears all six lists. Because that state lives on the instance, one instance
 * must handle one measurement at a time.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Database;
using SolvoZo.SMS.Error;

namespace SolvoZo.Goldfish.Data
{
    internal class IntegratorNameConverter
    {
        #region Internal Classes

        /// <summary>
        /// One MeasurementValue row, where Name and Value are parallel semicolon-separated lists:
        /// item i of Name labels item i of Value. For example, Name "Leq2;Lmax" goes with Value
        /// "80.1;95.3".
        /// </summary>
        private class MeasurementValue
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }
            public string Units { get; set; }
            public string ParameterData { get; set; }
            public int Measurement { get; set; }

            /// <summary>
            /// Splits Name again on every get. A Name without ';' gives a one-item list, and an
            /// empty Name gives a list holding one empty string.
            /// </summary>
            public IList<string> NameList
            {
                get { return Name.Split(';'); }
            }

            /// <summary>
            /// Renames an item
            /// </summary>
            /// <param name="oldName">Old name</param>
            /// <param name="newName">New name</param>
            public void RenameItem(string oldName, string newName)
            {
                // Only Name changes, and the new item takes the old one's position so it still
                // lines up with its entry in Value. IndexOf gives -1 when oldName is absent, and
                // RemoveAt(-1) throws, so callers pass only names they have already found through
                // NameList.
                var nameItems = new List<string>(Name.Split(';'));
                int sel = nameItems.IndexOf(oldName);
                nameItems.RemoveAt(sel);
                nameItems.Insert(sel, newName);
                Name = string.Join(";", nameItems);
            }

            /// <summary>
            /// Remove an item
            /// </summary>
            /// <param name="name">Name to remove</param>
            public void RemoveItem(string name)
            {
                // Removes the same position from both lists so they stay aligned. For example,
                // with Name "A;B;C" and Value "1;2;3", removing "B" leaves "A;C" and "1;3".
                var nameItems = new List<string>(Name.Split(';'));
                var valueItems = new List<string>(Value.Split(';'));
                int sel = nameItems.IndexOf(name);
                nameItems.RemoveAt(sel);
                valueItems.RemoveAt(sel);
                Name = string.Join(";", nameItems);
                Value = string.Join(";", valueItems);
            }
        }

        /// <summary>
        /// One TimeHistory row. Unlike a MeasurementValue, its Name is matched and replaced as a
        /// single whole string.
        /// </summary>
        private class MeasurementTimeHistory
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Units { get; set; }
            public string ParameterData { get; set; }
            public int Measurement { get; set; }
        }

        #endregion Internal Classes

        #region Members

        /// <summary>
        /// Working set for the measurement being processed: every value row loaded, rows queued for
        /// DELETE, and rows queued for UPDATE.
        /// </summary>
        private List<MeasurementValue> values;
        private List<MeasurementValue> toRemove;
        private List<MeasurementValue> toUpdate;

        /// <summary>
        /// The same three roles for the TimeHistory rows of the current measurement.
        /// </summary>
        private List<MeasurementTimeHistory> timeHistory;
        private List<MeasurementTimeHistory> toRemoveTH;
        private List<MeasurementTimeHistory> toUpdateTH;

        #endregion Members

        #region Public Properties

        /// <summary>
        /// Optional. When set, it is called after each measurement with false, the percentage
        /// finished so far and a status text.
        /// </summary>
        public Action<bool, double, string> ReportProgress { get; set; }

        #endregion Public Properties

        /// <summary>
        /// Initializes a new instance of the IntegratorNameConverter class
        /// </summary>
        public IntegratorNameConverter()
        {
            values = new List<MeasurementValue>();
            toRemove = new List<MeasurementValue>();
            toUpdate = new List<MeasurementValue>();

            timeHistory = new List<MeasurementTimeHistory>();
            toRemoveTH = new List<MeasurementTimeHistory>();
            toUpdateTH = new List<MeasurementTimeHistory>();
        }

        /// <summary>
        /// Renames all the integrated values in a database
        /// </summary>
        /// <param name="connection">Database connection</param>
        internal void RenameIntegratedValues(DBConnection connection)
        {
            // The total comes from a separate COUNT query before the ID loop. For 4 measurements,
            // progress is reported as 25, 50, 75 and then 100.
            int count = 0, done = 0;

            var countCmd = new DBCommand("SELECT COUNT(ID) FROM Measurement");
            using (DBReader reader = connection.ExecuteReader(countCmd))
            {
                if (reader.Read())
                {
                    count = reader.GetInt(0);
                }
            }

            var getCmd = new DBCommand("SELECT ID FROM Measurement");
            using (DBReader reader = connection.ExecuteReader(getCmd))
            {
                while (reader.Read())
                {
                    int measId = reader.GetInt(0);
                    // Each measurement is loaded, renamed and written back before the next ID is
                    // read.
                    RenameIntegratedValues(connection, measId);

                    done++;
                    if (ReportProgress != null)
                        ReportProgress(false, ((double)done / (double)count) * 100.0, Goldfish.Languages.Language.RenamingIntegratedValues);
                }
            }
        }

        /// <summary>
        /// Renames all the integrated values in the given measurements
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="measurementIDs">Measurement IDs</param>
        internal void RenameIntegratedValues(DBConnection connection, IList<int> measurementIDs)
        {
            // For an empty list the loop never runs, so nothing is reported and there is no
            // division by zero.
            int count = measurementIDs.Count;
            int done = 0;

            foreach (var measId in measurementIDs)
            {
                RenameIntegratedValues(connection, measId);

                done++;
                if (ReportProgress != null)
                    ReportProgress(false, ((double)done / (double)count) * 100.0, Goldfish.Languages.Language.RenamingIntegratedValues);
            }
        }

        /// <summary>
        /// Renames all integrated values in a single measurement
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="measId">Measurement ID</param>
        private void RenameIntegratedValues(DBConnection connection, int measId)
        {
            // Used only for the "CR:112A" overrides below. It is "Unknown" when no instrument row
            // joins to the measurement.
            var instType = GetInstrumentType(connection, measId);

            // Rows are appended to values, which relies on the lists having been cleared at the
            // end of the previous call.
            var valCmd = new DBCommand("SELECT ID, Name, Value, Units, ParameterData, Measurement FROM MeasurementValue WHERE Measurement = @ID");
            valCmd.AddParameter("@ID", measId);
            using (DBReader reader = connection.ExecuteReader(valCmd))
            {
                while (reader.Read())
                {
                    values.Add(new MeasurementValue
                    {
                        Id = reader.GetInt(0),
                        Name = reader.GetString(1),
                        Value = reader.GetString(2),
                        Units = reader.GetString(3),
                        ParameterData = reader.GetString(4),
                        Measurement = reader.GetInt(5),
                    });
                }
            }

            // For older Type 2 instruments:
            if (values.Any(x => x.NameList.Contains("Leq2") || x.NameList.Contains("Leq3")))
            {
                // The one-argument RenameValue takes the new name from the item's own parameter
                // data. Each call renames only the first value whose list holds that name.
                RenameValue("Leq2");
                RenameValue("Leq3");
            }

            // For older NoIse Pro databases:
            if (values.Any(x => x.NameList.Contains("Lavg1") || 
                                x.NameList.Contains("TWA1") || 
                                x.NameList.Contains("LEPd1") ||
                                x.NameList.Contains("LAE1") ||
                                x.NameList.Contains("Exposure1") || 
                                x.NameList.Contains("Dose1") || 
                                x.NameList.Contains("EstExposure1") || 
                                x.NameList.Contains("EstDose1")))
            {
                // The integrator for the derived metrics comes from the Lavg1 item, or else LAeq,
                // or else defaults to ISO_LAEQ, and a CR:112A instrument is forced to MSHA_HC. The
                // lookup must happen before Lavg1 is renamed below, or it would not be found.
                var lavg = values.FirstOrDefault(x => x.NameList.Contains("Lavg1"));
                if (lavg == null) lavg = values.FirstOrDefault(x => x.NameList.Contains("LAeq"));
                Integrator t = Integrator.ISO_LAEQ;
                if (lavg != null) t = Integrator.FromDBParamData(lavg.ParameterData);
                if (instType == "CR:112A") t = Integrator.MSHA_HC;

                // Lavg1 is renamed from its own parameters, and the other suffix-1 metrics become
                // their base name plus t.AppendTypeString. For example, "TWA1" becomes "TWA"
                // followed by that type string.
                RenameValue("Lavg1");
                RenameValue("LEPd1", "LEPd", t);
                RenameValue("TWA1", "TWA", t);
                RenameValue("LAE1", "LAE", t);
                RenameValue("Exposure1", "Exposure", t);
                RenameValue("Dose1", "Dose", t);
                RenameValue("EstExposure1", "EstExposure", t);
                RenameValue("EstDose1", "EstDose", t);
            }

            // Run twice for instruments which had SEL-2 and SEL-3 based metrics
            if (values.Any(x => x.NameList.Contains("LAeq2") ||
                                x.NameList.Contains("Lavg2") ||
                                x.NameList.Contains("TWA2") ||
                                x.NameList.Contains("LEPd2") ||
                                x.NameList.Contains("LAE2") ||
                                x.NameList.Contains("Exposure2") ||
                                x.NameList.Contains("Dose2") ||
                                x.NameList.Contains("EstExposure2") ||
                                x.NameList.Contains("EstDose2")))
            {
                // Same scheme for the suffix-2 metrics, with Lavg2 then LAeq2 as the source and
                // MSHA_PEL as the CR:112A override.
                var lavg = values.FirstOrDefault(x => x.NameList.Contains("Lavg2"));
                if (lavg == null) lavg = values.FirstOrDefault(x => x.NameList.Contains("LAeq2"));
                Integrator t = Integrator.ISO_LAEQ;
                if (lavg != null) t = Integrator.FromDBParamData(lavg.ParameterData);
                if (instType == "CR:112A") t = Integrator.MSHA_PEL;

                RenameValue("Lavg2");
                RenameValue("LAeq2");
                RenameValue("LEPd2", "LEPd", t);
                RenameValue("TWA2", "TWA", t);
                RenameValue("LAE2", "LAE", t);
                RenameValue("Exposure2", "Exposure", t);
                RenameValue("Dose2", "Dose", t);
                RenameValue("EstExposure2", "EstExposure", t);
                RenameValue("EstDose2", "EstDose", t);
            }

            // Clean up duplicate MaxCount values
            var mc2 = values.FirstOrDefault(x => x.Name == "MaxCount2");
            // Matches the whole Name exactly, so a MaxCount2 inside a longer list is untouched.
            // Only the first such row is queued for deletion.
            if (mc2 != null) toRemove.Add(mc2);
            
            var mc3 = values.FirstOrDefault(x => x.Name == "MaxCount3");
            if (mc3 != null) toRemove.Add(mc3);

            // Clean up any empty names
            foreach (var value in toUpdate.ToList())
            {
                // A value whose every item was removed by CheckDuplicate ends with Name "" because
                // joining an empty list gives "". Such rows are moved from the update queue to the
                // delete queue. Iterating over a ToList copy lets the loop change toUpdate.
                if (value.Name == "")
                {
                    toUpdate.Remove(value);
                    toRemove.Add(value);
                }
            }

            // Time-history rows are loaded only after the value renaming, using the same pattern
            // and the same measurement ID.
            var thCmd = new DBCommand("SELECT ID, Name, Units, ParameterData, Measurement FROM TimeHistory WHERE Measurement = @ID");
            thCmd.AddParameter("@ID", measId);
            using (DBReader reader = connection.ExecuteReader(thCmd))
            {
                while (reader.Read())
                {
                    timeHistory.Add(new MeasurementTimeHistory
                    {
                        Id = reader.GetInt(0),
                        Name = reader.GetString(1),
                        Units = reader.GetString(2),
                        ParameterData = reader.GetString(3),
                        Measurement = reader.GetInt(4),
                    });
                }
            }

            // For older Type 2 instruments:
            if (timeHistory.Any(x => x.Name == "Leq2" || x.Name == "Leq3"))
            {
                // Each time-history name is compared as a whole string, unlike the list matching
                // used for values.
                RenameTimeHistory("Leq2");
                RenameTimeHistory("Leq3");
            }

            // For older NoIse Pro databases:
            if (timeHistory.Any(x => x.Name == "Lavg" || x.Name == "TWA"))
            {
                // Time-history ParameterData first goes through GetIntegratorParams to pick out
                // its N= item, whereas value ParameterData goes to FromDBParamData whole.
                var lavg = timeHistory.FirstOrDefault(x => x.Name == "Lavg");
                Integrator t = Integrator.ISO_LAEQ;
                if (lavg != null) t = Integrator.FromDBParamData(GetIntegratorParams(lavg.ParameterData));
                if (instType == "CR:112A") t = Integrator.MSHA_HC;

                RenameTimeHistory("Lavg");
                // "TWA" keeps its base name and gains the integrator's type string, so it no
                // longer equals "TWA".
                RenameTimeHistory("TWA", "TWA", t);
            }

            // Run twice for instruments which had SEL-2 and SEL-3 based metrics
            if (timeHistory.Any(x => x.Name == "Lavg2" ||
                                     x.Name == "TWA2"))
            {
                var lavg = timeHistory.FirstOrDefault(x => x.Name == "Lavg2");
                Integrator t = Integrator.ISO_LAEQ;
                if (lavg != null) t = Integrator.FromDBParamData(GetIntegratorParams(lavg.ParameterData));
                if (instType == "CR:112A") t = Integrator.MSHA_PEL;

                RenameTimeHistory("Lavg2");
                RenameTimeHistory("TWA2", "TWA", t);
            }

            #region OLN Fix

            // Rows already queued for deletion are skipped. Replacing "NoOLN=" with "NoOL;N="
            // splits one item into two, e.g. "NoOLN=3" becomes "NoOL;N=3". A row that was also
            // renamed is queued only once.
            foreach (var th in timeHistory)
            {
                if (!toRemoveTH.Contains(th))
                {
                    if (th.ParameterData.Contains("NoOLN="))
                    {
                        th.ParameterData = th.ParameterData.Replace("NoOLN=", "NoOL;N=");
                        if (!toUpdateTH.Contains(th))
                            toUpdateTH.Add(th);
                    }
                }
            }

            #endregion

            #region Update and Delete

            // Delete old and invalid data

            foreach (var val in toRemove)
            {
                // A failed delete is logged and skipped so the remaining rows are still processed.
                // No transaction wraps these commands, so the changes that succeed stay.
                try
                {
                    var deleteCmd = new DBCommand("DELETE FROM MeasurementValue WHERE ID = @ID");
                    deleteCmd.AddParameter("@ID", val.Id);
                    connection.Execute(deleteCmd);
                }
                catch (DBException xx)
                {
                    Logger.Information(xx, "IntegratorNameConverter", "Failed to delete record", "MeasurementValue: " + val.Id.ToString());
                }
            }

            // Update renamed values

            foreach (var val in toUpdate)
            {
                try
                {
                    // Both Name and Value are written because RemoveItem may have shortened Value
                    // as well as Name.
                    var updCmd = new DBCommand("UPDATE MeasurementValue SET Name = @Name, Value = @Value WHERE ID = @ID");
                    updCmd.AddParameter("@ID", val.Id);
                    updCmd.AddParameter("@Name", val.Name);
                    updCmd.AddParameter("@Value", val.Value);
                    connection.Execute(updCmd);
                }
                catch (DBException xx)
                {
                    Logger.Information(xx, "IntegratorNameConverter", "Failed to update record", "MeasurementValue: " + val.Id.ToString());
                }
            }

            // Delete old and invalid data after renaming

            foreach (var th in toRemoveTH)
            {
                try
                {
                    // Deletes run before updates, as for values. A row in toRemoveTH is never also
                    // in toUpdateTH, because the rename methods add each row to only one of the
                    // two.
                    var deleteCmd = new DBCommand("DELETE FROM TimeHistory WHERE ID = @ID");
                    deleteCmd.AddParameter("@ID", th.Id);
                    connection.Execute(deleteCmd);
                }
                catch (DBException xx)
                {
                    Logger.Information(xx, "IntegratorNameConverter", "Failed to delete record", "TimeHistory: " + th.Id.ToString());
                }
            }

            // Update renamed timehistories

            foreach (var th in toUpdateTH)
            {
                try
                {
                    // ParameterData is written along with Name so the OLN rewrite is saved too.
                    var updCmd = new DBCommand("UPDATE TimeHistory SET Name = @Name, ParameterData = @ParamData WHERE ID = @ID");
                    updCmd.AddParameter("@ID", th.Id);
                    updCmd.AddParameter("@Name", th.Name);
                    updCmd.AddParameter("@ParamData", th.ParameterData);
                    connection.Execute(updCmd);
                }
                catch (DBException xx)
                {
                    Logger.Information(xx, "IntegratorNameConverter", "Failed to update record", "TimeHistory: " + th.Id.ToString());
                }
            }

            #endregion Update and Delete

            // Clearing leaves the instance ready for the next measurement, whose rows are appended
            // to these same lists.
            values.Clear();
            toRemove.Clear();
            toUpdate.Clear();

            timeHistory.Clear();
            toRemoveTH.Clear();
            toUpdateTH.Clear();
        }

        /// <summary>
        /// Gets the instrument type for the measurement
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="measId">Measurement ID</param>
        /// <returns>Instrument type or Unknown</returns>
        private static string GetInstrumentType(DBConnection connection, int measId)
        {
            // Takes the type from the first row returned, if any.
            var thCmd = new DBCommand("SELECT Instrument.Type FROM Instrument JOIN Measurement ON Instrument.Serial = Measurement.Instrument WHERE Measurement.ID = @ID");
            thCmd.AddParameter("@ID", measId);
            using (DBReader reader = connection.ExecuteReader(thCmd))
            {
                if (reader.Read())
                {
                    return reader.GetString(0);
                }
            }
            return "Unknown";
        }

        #region Integrator Renaming

        /// <summary>
        /// Renames the value with its integrator type
        /// </summary>
        /// <param name="name">Value name</param>
        private void RenameValue(string name)
        {
            // Takes only the first value whose list contains name. The new name is the
            // LeqTypeString of an Integrator built from that row's whole ParameterData.
            var mv = values.FirstOrDefault(x => x.NameList.Contains(name));
            if (mv != null)
            {
                var item = Integrator.FromDBParamData(mv.ParameterData);
                mv.RenameItem(name, item.LeqTypeString);
                // CheckDuplicate may strip the new name and its value again if another row already
                // has it. The row is still queued so that the removal gets written, or, if Name
                // ends empty, the row is deleted.
                CheckDuplicate(mv, item.LeqTypeString);

                if (!toUpdate.Contains(mv)) toUpdate.Add(mv);
            }
        }

        /// <summary>
        /// Renames the value with its integrator type
        /// </summary>
        /// <param name="name">Value name</param>
        /// <param name="newName">New name without integrator type</param>
        /// <param name="integ">Integrator type</param>
        private void RenameValue(string name, string newName, Integrator integ)
        {
            var mv = values.FirstOrDefault(x => x.NameList.Contains(name));
            if (mv != null)
            {
                // The new name is newName plus integ.AppendTypeString, so every metric in a block
                // shares the integrator chosen by the caller.
                mv.RenameItem(name, newName + integ.AppendTypeString);
                CheckDuplicate(mv, newName + integ.AppendTypeString);

                if (!toUpdate.Contains(mv)) toUpdate.Add(mv);
            }

        }

        /// <summary>
        /// Renames the item in the time history with the integrator type
        /// </summary>
        /// <param name="name">Time history name</param>
        private void RenameTimeHistory(string name)
        {
            // Only the first row with exactly this name is renamed. The new name is the
            // LeqTypeString of the integrator parsed from its N= item.
            var th = timeHistory.FirstOrDefault(x => x.Name == name);
            if (th != null)
            {
                var item = Integrator.FromDBParamData(GetIntegratorParams(th.ParameterData));
                th.Name = item.LeqTypeString;
                // If another row already has the new name, this row is queued for deletion instead
                // of being updated. Either way, its in-memory Name has already changed.
                if (!CheckDuplicate(th))
                    toUpdateTH.Add(th);
            }
        }

        /// <summary>
        /// Renames the item in the time history with the integrator type
        /// </summary>
        /// <param name="name">Time history name</param>
        /// <param name="newName">New name without integrator type</param>
        /// <param name="integ">Integrator type</param>
        private void RenameTimeHistory(string name, string newName, Integrator integ)
        {
            var th = timeHistory.FirstOrDefault(x => x.Name == name);
            if (th != null)
            {
                // Same as above, but the name is set by the caller instead of being derived from
                // the row.
                th.Name = newName + integ.AppendTypeString;
                if (!CheckDuplicate(th))
                    toUpdateTH.Add(th);
            }
        }

        #endregion Integrator Renaming

        #region Duplicate Checking

        /// <summary>
        /// Checks to see if a name exists twice in a single measurement
        /// </summary>
        /// <param name="val">Current measurement value</param>
        /// <param name="name">New name to use</param>
        private void CheckDuplicate(MeasurementValue val, string name)
        {
            // Compares against every other value of the measurement, including ones not yet
            // renamed. The duplicate is removed from val, the row just renamed, never from the
            // other row.
            if (values.Any(x => x != val && x.NameList.Contains(name)))
            {
                val.RemoveItem(name);
            }
        }

        /// <summary>
        /// Checks to see if the name already exists in the time history
        /// </summary>
        /// <param name="th">Time history item</param>
        private bool CheckDuplicate(MeasurementTimeHistory th)
        {
            // Uses reference inequality, so only a different row with the same Name counts. The
            // row is added to toRemoveTH here, and a true result tells the caller not to queue it
            // for update.
            if (timeHistory.Any(x => x != th && x.Name == th.Name))
            {
                toRemoveTH.Add(th);
                return true;
            }
            return false;
        }

        #endregion Duplicate Checking
        
        /// <summary>
        /// Returns the first ';'-separated item that starts with "N=" after every "NoOL" is
        /// removed, or "" if there is none. For "NoOLN=3;X=1", "NoOL" is removed to give "N=3",
        /// which is returned.
        /// </summary>
        private string GetIntegratorParams(string parameterData)
        {
            foreach (var item in parameterData.Split(';'))
            {
                var mod = item.Replace("NoOL", "");
                if (mod.StartsWith("N="))
                    return mod;
            }
            return "";
        }
    }
}
